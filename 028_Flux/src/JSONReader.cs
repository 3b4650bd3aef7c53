/*
 * Parses JSON text, read from a file or given as a string, into a tree of JSObject values.
 * GetToken turns characters into tokens, skipping whitespace and // line comments and counting
 * newlines for error messages. Read dispatches on the first token and recurses through ReadDict
 * and ReadList for nested containers. The cursor mn, the line counter and a one-token pushback
 * slot are shared by every parsing method, so each reader instance parses its text once. Syntax
 * errors go through Fatal, which throws a FileParseException.
 */
namespace Flux;
public class JSONReader {
	/// <summary>
	/// Tokens without data use the shared static instances below, and the parsers compare Kind
	/// rather than references.
	/// </summary>
	private class Token {
		private Token(EToken kind) {
			Kind = kind;
		}
		public Token(EToken kind, object data) {
			Kind = kind;
			Data = data;
		}
		public EToken Kind;
		public object Data;
		public override string ToString() {
			return $"{Kind} {Data}";
		}

		public static Token Dict = new(EToken.Dict);
		public static Token EndDict = new(EToken.EndDict);
		public static Token List = new(EToken.List);
		public static Token EndList = new(EToken.EndList);
		public static Token Colon = new(EToken.Colon);
		public static Token Comma = new(EToken.Comma);
		public static Token Null = new(EToken.Null);
		public static Token True = new(EToken.Bool, true);
		public static Token False = new(EToken.Bool, false);
	}

	private enum EToken {
		Dict, EndDict, List, EndList, Colon, Comma, Integer, Double, String,
		Bool, Null
	}

	private JSONReader(string file) {
		mFile = file;
		mText = File.ReadAllText(file);
		mnMax = mText.Length;
	}

	/// <summary>
	/// The unused bool only tells this overload apart from the file-path constructor, so errors
	/// from string input carry an empty file name.
	/// </summary>
	private JSONReader(string body, bool _) {
		mFile = "";
		mText = body;
		mnMax = mText.Length;
	}

	public static JSObject Read( string file ) {
		return new JSONReader(file).Read();
	}

	public static JSObject ReadString(string textBody) {
		return new JSONReader(textBody, true).Read();
	}

	/// <summary>
	/// Always throws, so the return statements after calls to it are never reached. The column is
	/// always 1, and mLine counts the newlines consumed so far, starting at zero.
	/// </summary>
	private void Fatal(string fmt, params object[] args) {
		throw new FileParseException(mFile, mLine, 1, string.Format(fmt, args));
	}

	private Token GetToken() {
		// A token pushed back by UngetToken is returned before any more text is read.
		if ( mUngot != null ) {
			var nt = mUngot;
			mUngot = null;
			return nt;
		}

		while ( true ) {
			char ch = mText[ mn++ ];
			if ( ch == '\n' ) ++mLine;
			if ( char.IsWhiteSpace(ch) ) continue;

			switch ( ch ) {
				case '/':
					// Only // comments are recognised. The loop consumes up to and including the
					// newline, so the line count is bumped here rather than by the whitespace
					// check above.
					ch = mText[ mn++ ];
					if ( ch != '/' ) Fatal("Expecting /");
					for ( ; ch != '\n' ; ch = mText[ mn++ ] ) {
					}
					++mLine;
					continue;

				case '{': return Token.Dict;
				case '}': return Token.EndDict;
				case '[': return Token.List;
				case ']': return Token.EndList;
				case ':': return Token.Colon;
				case ',': return Token.Comma;
				case '"': return GetStringToken();
				case 't':
					// mn already points past the 't', so the literal is compared from mn - 1 and
					// the remaining three letters are skipped.
					if ( mText.Substring(mn - 1, 4) == "true" ) {
						mn += 3;
						return Token.True;
					} else
						Fatal("Unexpected 't'");
					break;

				case 'f':
					if ( mText.Substring(mn - 1, 5) == "false" ) {
						mn += 4;
						return Token.False;
					} else
						Fatal("Unexpected 'f'");
					break;

				case 'n':
					if ( mText.Substring(mn - 1, 4) == "null" ) {
						mn += 3;
						return Token.Null;
					} else
						Fatal("Unexpected 'n'");
					break;

				default:
					if ( ch == '+' || ch == '-' || ch >= '0' && ch <= '9' )
						return GetNumberToken();
					Fatal("Unexpected '{0}'", ch);
					break;
			}
		}
	}

	static System.Text.RegularExpressions.Regex sNumber = new(@"(\+|-)?\d+(\.\d+)?([eE](\+|-)?\d+)?",
		System.Text.RegularExpressions.RegexOptions.CultureInvariant |
		System.Text.RegularExpressions.RegexOptions.Compiled);

	private Token GetNumberToken() {
		// Steps back onto the sign or first digit that GetToken consumed. A match that starts
		// later than mn means no number begins here.
		--mn;
		var match = sNumber.Match(mText, mn);
		if ( !match.Success || match.Index > mn ) Fatal("Expecting number");

		mn += match.Length;
		// Values that fit in an int become Integer. Anything else, such as 1.5, 2e3 or 3000000000,
		// goes to BA.TryParse as a Double.
		if ( int.TryParse(match.Value, out int intValue) )
			return new Token(EToken.Integer, intValue);

		if ( BA.TryParse(match.Value, out double doubleValue) )
			return new Token(EToken.Double, doubleValue);

		Fatal("Invalid number {0}", match.Value);
		return null;
	}

	System.Text.StringBuilder mSB = new();

	private Token GetStringToken() {
		// GetToken has already consumed the opening quote. The builder is shared between calls and
		// cleared here, and newlines inside a string are not counted in mLine.
		mSB.Clear();

		for ( ; ; ) {
			char ch = mText[ mn++ ];
			if ( ch == '"' )
				return new Token(EToken.String, mSB.ToString());

			if ( ch != '\\' ) {
				mSB.Append(ch);
				continue;
			}

			ch = mText[ mn++ ];
			switch ( ch ) {
				case 'b':   mSB.Append('\b');   break;
				case 'f':   mSB.Append('\f');   break;
				case 'n':   mSB.Append('\n');   break;
				case 'r':   mSB.Append('\r');   break;
				case 't':   mSB.Append('\t');   break;
				case 'u':
					var codeString = mText.Substring(mn,4);
					mn += 4;
					mSB.Append((char)int.Parse(codeString, System.Globalization.NumberStyles.HexNumber));
					break;

				case '\"':
				case '/':
				case '\\':
					mSB.Append(ch);
					break;

				// Unknown escapes are kept as written, so \q stays a backslash followed by q.
				default:
					mSB.Append('\\');
					mSB.Append(ch);
					break;
			}
		}
	}
	
	/// <summary>
	/// Reads one value starting at the next token. Containers come back through this method for
	/// each element.
	/// </summary>
	private JSObject Read() {
		var token = GetToken();
		switch ( token.Kind ) {
			case EToken.Dict:       return ReadDict();
			case EToken.List:       return ReadList();
			case EToken.Integer:    return new JSObject(JSObject.EKind.Integer, token.Data);
			case EToken.String:     return new JSObject(JSObject.EKind.String, token.Data);
			case EToken.Double:     return new JSObject(JSObject.EKind.Double, token.Data);
			case EToken.Bool:       return (bool)token.Data ? JSObject.True : JSObject.False;
			case EToken.Null:       return JSObject.Null;
		}
		Fatal("Unexpected {0}", token.Kind);
		return null;
	}

	private JSObject ReadDict() {
		var dict = new Dictionary<string, JSObject>();
		for ( ; ; ) {
			var token = GetToken();
			if ( token.Kind == EToken.EndDict ) break;

			if ( token.Kind != EToken.String )
				Fatal("Expecting key");

			if ( GetToken().Kind != EToken.Colon )
				Fatal("Expecting colon");

			string key = (string)token.Data;
			var val = Read();
			// A repeated key replaces the earlier value. After a comma the loop also accepts a
			// closing brace, so a trailing comma is allowed.
			dict[key] = val;

			token = GetToken();
			if ( token.Kind == EToken.EndDict ) break;

			if ( token.Kind != EToken.Comma )
				Fatal("Expecting comma");
		}

		return new JSObject(JSObject.EKind.Dict, dict);
	}

	private JSObject ReadList() {
		var list = new List<JSObject>();
		for ( ; ; ) {
			var token = GetToken();
			if ( token.Kind == EToken.EndList ) break;

			// The element's first token is pushed back so that Read sees it. A trailing comma
			// before ] is accepted, but an empty element such as [,] fails inside Read.
			UngetToken(token);
			var valObj = Read();
			list.Add(valObj);

			token = GetToken();
			if ( token.Kind == EToken.EndList ) break;

			if ( token.Kind != EToken.Comma )
				Fatal("Expecting comma");
		}

		return new JSObject(JSObject.EKind.List, list);
	}

	/// <summary>
	/// Holds only one token, which the Read call in ReadList takes straight back.
	/// </summary>
	private void UngetToken(Token tok) {
		mUngot = tok;
	}

	private Token mUngot;
	private string mText, mFile;
	private int mn, mnMax, mLine;
}
