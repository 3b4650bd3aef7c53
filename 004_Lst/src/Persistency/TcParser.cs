/*
 * Tokenizes lst text with one character of lookahead held in mChar: each read method consumes
 * characters and leaves its result in Token, while LineNumber counts the line breaks passed so
 * errors can name a line. TcReader and the table readers drive it, skipping comment lines and
 * reading whole lines, quoted strings or bare values between field separators. IsOk turns false
 * once the underlying reader returns -1, and every read loop stops there.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using static Lst.Persistency.TcConstants;

namespace Lst.Persistency {
	internal class TcParser {
		private readonly StreamReader mStreamReader;
		private string mToken;
		private int mChar;
		private int mLineNumber;

		public TcParser(IEnumerable<string> lines) {
			var encoding = Encoding.Default;
			// Each line is encoded with Encoding.Default and given CR LF, so a list of lines
			// parses like a file opened through the stream constructor.
			var lineEnd = encoding.GetBytes(new char[] { '\r', '\n' });

			var stream = new MemoryStream();
			foreach (var line in lines) {
				var bytes = encoding.GetBytes(line);
				stream.Write(bytes, 0, bytes.Length);
				stream.Write(lineEnd, 0, lineEnd.Length);
			}
			stream.Seek(0, SeekOrigin.Begin);
			mStreamReader = new StreamReader(stream, encoding);
			// mChar starts at 0 so that IsOk holds and the ReadNextChar below really loads the
			// first character.
			mChar = 0;
			mLineNumber = 1;
			ReadNextChar();
		}

		public TcParser(Stream stream, Encoding encoding) {
			mStreamReader = new StreamReader(stream, encoding);
			mChar = 0;
			mLineNumber = 1;
			ReadNextChar();
		}

		public bool IsOk => mChar != -1;

		public bool IsAtLineEnd => (Char == '\r') || (Char == '\n');

		public char Char => (char)mChar;

		public string Token => mToken;

		public int LineNumber => mLineNumber;

		public bool TryReadContentLine() {
			TrySkipWhiteSpacesCommentsOrLineEnd();
			return TryReadLine();
		}

		public bool TryReadLine() {
			// The result only says whether input remained before the line, so an empty last line
			// still returns true.
			var isOk = IsOk;
			var token = new StringBuilder();
			while (IsOk && !IsAtLineEnd) {
				token.Append(Char);
				ReadNextChar();
			}
			if (IsOk) {
				ReadNextChar();
			}
			mToken = token.ToString();
			return isOk;
		}

		public void TrySkipWhiteSpacesCommentsOrLineEnd() {
			// A line whose first non-blank character is 'C' is a comment and is read away whole,
			// repeatedly for consecutive comment lines.
			do {
				TrySkipWhiteSpacesOrLineEnd();
			} while (
				IsOk &&
				(Char == 'C') &&
				TryReadLine() && IsOk
			);
			// never return a comment
			mToken = "";
		}

		public void TrySkipWhiteSpacesOrLineEnd() {
			while (IsOk && char.IsWhiteSpace(Char)) {
				ReadNextChar();
			}
		}

		public void TrySkipWhiteSpaces() {
			while (IsOk && !IsAtLineEnd && char.IsWhiteSpace(Char)) {
				ReadNextChar();
			}
		}

		public bool TryReadValueOrString() {
			TrySkipWhiteSpaces();
			if (!IsOk) {
				return false;
			}
			if (Char == TcTable.STRING_SEPARATOR) {
				ReadString();
			} else if (Char == TcTable.FIELD_SEPARATOR) {
				// A field separator right here means an empty field, which is reported as a null
				// Token.
				mToken = null;
			} else {
				ReadValue();
			}
			return true;
		}

		public void ReadValue() {
			TrySkipWhiteSpaces();
			var value = new StringBuilder();
			while (IsOk && (Char != TcTable.FIELD_SEPARATOR) && !char.IsWhiteSpace(Char)) {
				value.Append(Char);
				ReadNextChar();
			}
			mToken = value.ToString();
		}

		public void ReadString() {
			TrySkipWhiteSpaces();
			if (Char != TcTable.STRING_SEPARATOR) {
				throw TcReadException.CorruptString(this);
			}
			ReadNextChar();
			var value = new StringBuilder();
			while (IsOk && (Char != TcTable.STRING_SEPARATOR)) {
				value.Append(Char);
				ReadNextChar();
			}
			if (!IsOk) {
				throw TcReadException.CorruptString(this);
			}
			ReadNextChar();
			mToken = value.ToString();
		}

		public bool TryReadFieldSeparator() {
			TrySkipWhiteSpaces();
			if (Char != TcTable.FIELD_SEPARATOR) {
				return false;
			}
			ReadNextChar();
			return true;
		}

		public void ReadNextChar() {
			if (IsOk) {
				var nextChar = mStreamReader.Read();
				// Increment line number
				if (IsAtLineEnd) {
					// IsAtLineEnd still tests the character being left, so the count rises once
					// per break, and a CR directly followed by LF is merged into a single break.
					++mLineNumber;
					// support \r\n
					if ((Char == '\r') && (nextChar == '\n')) {
						nextChar = mStreamReader.Read();
					}
				}
				mChar = nextChar;
			}
		}
	}
}
