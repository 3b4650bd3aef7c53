using System.Text;

namespace Flux.Internal {
	/// <summary>
	/// One token of the curl text format read by AuCurl: punctuation, a key ("name:"), a class
	/// name ("(Type)"), a plain or quoted value, a base-64 block ("[=...]") or the namespace header.
	/// </summary>
	public struct AuToken {
		public enum EKind {
			EndOfFile, Keyword, Classname, Key, BareString, String, B64String,
			OpenCurly, CloseCurly, OpenSquare, CloseSquare, OpenAngle, CloseAngle, Equals,
			// Short names of the kinds above
			OCurl = OpenCurly, CCurl = CloseCurly, Id = Key,
		}
		public EKind Kind;
		public object Data;
		public int Line, Column;
		public AuToken(EKind kind, object data, int line, int col) { Kind = kind; Data = data; Line = line; Column = col; }
		public override string ToString() => $"{Kind} {Data}";
	}

	/// <summary>
	/// Reading state of AuCurl.Load: the tokenizer over the whole text, the namespaces class names
	/// are looked up in, and the stacks of objects and fields being filled.
	/// </summary>
	public class AuLoadState {
		readonly string mText;
		int mPos, mLine, mLineStart;
		bool mStarted;
		readonly Stack<AuToken> mPushed = new Stack<AuToken>();
		public readonly string Filename;
		public readonly List<string> Namespaces = new List<string>(BA.DefaultNamespaces);
		public readonly List<object> Objects = new List<object>();
		public readonly Stack<AuField> Fields = new Stack<AuField>();

		public AuLoadState(string text, string filename) {
			mText = text ?? "";
			Filename = filename;
		}

		public int LineNo => mLine;
		public int ColNo => mPos - mLineStart;

		public void GetLocation(out int line, out int pos) {
			line = mLine;
			pos = mPos - mLineStart;
		}

		public void Error(string msg, params object[] args) => throw new FileParseException(Filename, mLine, mPos - mLineStart, string.Format(msg, args));

		public void Unget(AuToken token) => mPushed.Push(token);

		char Peek(int ofs = 0) => mPos + ofs < mText.Length ? mText[mPos + ofs] : '\0';

		void SkipBlank() {
			for (; mPos < mText.Length; ) {
				char ch = mText[mPos];
				if (ch == ';' || ch == '#') {
					while (mPos < mText.Length && mText[mPos] != '\n') mPos++;
				} else if (ch == '\n') {
					mPos++; mLine++; mLineStart = mPos;
				} else if (char.IsWhiteSpace(ch)) mPos++;
				else break;
			}
		}

		public AuToken Next() {
			if (mPushed.Count > 0) return mPushed.Pop();
			bool first = !mStarted;
			mStarted = true;
			SkipBlank();
			int line = mLine, col = mPos - mLineStart;
			AuToken Tok(AuToken.EKind k, object d = null) => new AuToken(k, d, line, col);
			if (mPos >= mText.Length) return Tok(AuToken.EKind.EndOfFile);
			char ch = mText[mPos];
			switch (ch) {
			case '{': mPos++; return Tok(AuToken.EKind.OpenCurly);
			case '}': mPos++; return Tok(AuToken.EKind.CloseCurly);
			case ']': mPos++; return Tok(AuToken.EKind.CloseSquare);
			case '>': mPos++; return Tok(AuToken.EKind.CloseAngle);
			case '=': mPos++; return Tok(AuToken.EKind.Equals);
			case '[':
				mPos++;
				if (Peek() != '=') return Tok(AuToken.EKind.OpenSquare);
				mPos++;
				var b64 = new StringBuilder();
				for (; mPos < mText.Length && mText[mPos] != ']'; mPos++) {
					if (mText[mPos] == '\n') { mLine++; mLineStart = mPos + 1; }
					if (!char.IsWhiteSpace(mText[mPos])) b64.Append(mText[mPos]);
				}
				if (mPos >= mText.Length) Error("Unterminated base-64 block");
				mPos++;
				return Tok(AuToken.EKind.B64String, b64.ToString());
			case '<':
				mPos++;
				if (!first) return Tok(AuToken.EKind.OpenAngle);
				// The header "<ns1, ns2>" at the very start lists extra namespaces.
				int close = mText.IndexOf('>', mPos);
				if (close < 0) Error("Unterminated namespace list");
				string ns = mText.Substring(mPos, close - mPos);
				mPos = close + 1;
				return Tok(AuToken.EKind.Keyword, ns);
			case '(': {
				mPos++;
				int depth = 1, start = mPos;
				for (; mPos < mText.Length; mPos++) {
					if (mText[mPos] == '(') depth++;
					else if (mText[mPos] == ')' && --depth == 0) break;
				}
				if (mPos >= mText.Length) Error("Unterminated class name");
				string name = mText.Substring(start, mPos - start).Trim();
				mPos++;
				Type t = ResolveType(name);
				if (t == null) Error("Unknown class {0}", name);
				return Tok(AuToken.EKind.Classname, t);
			}
			case '"': {
				mPos++;
				var sb = new StringBuilder();
				for (; ; mPos++) {
					if (mPos >= mText.Length) Error("Unterminated string");
					char c = mText[mPos];
					if (c == '"') { mPos++; break; }
					if (c == '\\' && mPos + 1 < mText.Length) {
						c = mText[++mPos];
						c = c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', '0' => '\0', _ => c };
					} else if (c == '\n') { mLine++; mLineStart = mPos + 1; }
					sb.Append(c);
				}
				return Tok(AuToken.EKind.String, sb.ToString());
			}
			default: {
				int start = mPos;
				while (mPos < mText.Length && !AuCurl.IsSpl(mText[mPos])) mPos++;
				if (mPos == start) Error("Unexpected character '{0}'", ch);
				string word = mText.Substring(start, mPos - start);
				if (Peek() == ':') { mPos++; return Tok(AuToken.EKind.Key, word); }
				return Tok(AuToken.EKind.BareString, word);
			}
			}
		}

		/// <summary>Finds a type by its written name, trying each namespace of the file in turn.</summary>
		public Type ResolveType(string name) {
			name = name.Trim();
			if (name.EndsWith("[]")) return ResolveType(name[..^2])?.MakeArrayType();
			int lt = name.IndexOf('<');
			if (lt > 0 && name.EndsWith(">")) {
				var args = SplitArgs(name.Substring(lt + 1, name.Length - lt - 2)).Select(ResolveType).ToArray();
				if (args.Any(a => a == null)) return null;
				var gen = ResolveType(name[..lt] + "`" + args.Length);
				return gen?.MakeGenericType(args);
			}
			foreach (var kvp in BA.NiceTypeNames)
				if (kvp.Value == name) return BA.FindType(kvp.Key);
			Type t = name.Contains('.') ? BA.FindType(name) : null;
			if (t != null) return t;
			foreach (var ns in Namespaces) {
				t = BA.FindType(ns + "." + name);
				if (t != null) return t;
			}
			return BA.FindType(name);
		}

		static IEnumerable<string> SplitArgs(string s) {
			int depth = 0, start = 0;
			for (int i = 0; i < s.Length; i++) {
				if (s[i] == '<') depth++;
				else if (s[i] == '>') depth--;
				else if (s[i] == ',' && depth == 0) { yield return s.Substring(start, i - start); start = i + 1; }
			}
			yield return s.Substring(start);
		}
	}

	/// <summary>
	/// Writing state of AuCurl.Save: the lines written so far, the indentation and the namespaces
	/// the class names written need.
	/// </summary>
	public class AuSaveState {
		const int cWrap = 100;
		public readonly List<string> Text = new List<string> { "" };
		public readonly HashSet<string> Namespaces = new HashSet<string>(BA.DefaultNamespaces);
		int mIndent;

		string Pad => new string(' ', mIndent * 2);

		/// <summary>Appends formatted text to the current line.</summary>
		public void Write(string fmt, params object[] args) {
			string s = args == null || args.Length == 0 ? fmt : string.Format(fmt, args);
			Text[^1] += s;
		}

		/// <summary>Appends a value, quoted when it is empty or holds a delimiter.</summary>
		public void WriteQ(string s) {
			s ??= "";
			bool quote = s.Length == 0 || s == "null" || s.Any(AuCurl.IsSpl);
			if (!quote) { Text[^1] += s; return; }
			var sb = new StringBuilder("\"");
			foreach (char c in s)
				sb.Append(c switch { '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t", '\0' => "\\0", _ => c.ToString() });
			Text[^1] += sb.Append('"').ToString();
		}

		/// <summary>Starts a new line at the current indentation.</summary>
		public void Writeln() => Text.Add(Pad);

		/// <summary>Appends to the last line written.</summary>
		public void AppendLast(string s) => Text[^1] += s;

		/// <summary>Writes an opening bracket and indents what follows.</summary>
		public void Indent(string fmt) {
			Write(fmt.Replace("{{", "{"));
			mIndent++;
		}

		/// <summary>Closes the indentation and writes the closing bracket.</summary>
		public void Outdent(string fmt) {
			mIndent--;
			Write(fmt.Replace("}}", "}"));
		}

		/// <summary>Breaks the line when it has grown past the wrap width.</summary>
		public void CBreak() {
			if (Text[^1].Length > cWrap) Writeln();
		}
	}
}
