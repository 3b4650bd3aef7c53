using System.Globalization;
using System.Text;

namespace Dradetor.Internal
{
    /// <summary>
    /// One token of the curl text format:
    /// "(Class)" a class name, "name:" a key, "{ }" an object, "[ ]" a list, "&lt; &gt;" a dictionary
    /// with "key = value" pairs, "#..." base64 data, and plain or "quoted" strings. A file may start
    /// with a "&lt;ns1, ns2&gt;" namespace header.
    /// </summary>
    public sealed class AuToken
    {
        public enum EKind
        {
            EndOfFile,
            BareString,
            Key,
            Classname,
            OpenCurly,
            CloseCurly,
            OpenSquare,
            CloseSquare,
            OpenAngle,
            CloseAngle,
            Equals,
            B64String,
        }

        public AuToken(EKind kind, object data = null)
        {
            Kind = kind;
            Data = data;
        }

        public EKind Kind { get; }
        public object Data { get; }

        public override string ToString() => $"{Kind} {Data}";
    }

    /// <summary>
    /// Reads the tokens of a curl text and keeps the context of the objects being loaded.
    /// </summary>
    public sealed class AuLoadState
    {
        private readonly string mText;
        private int mPos;
        private readonly Stack<AuToken> mPushed = new Stack<AuToken>();

        public AuLoadState(string text, string filename)
        {
            mText = text ?? "";
            Filename = filename;
            LineNo = 1;
            ColNo = 1;
        }

        public string Filename { get; }
        public int LineNo { get; private set; }
        public int ColNo { get; private set; }

        /// <summary>The objects being loaded, outermost first.</summary>
        public List<object> Objects { get; } = new List<object>();

        /// <summary>The fields being loaded, innermost on top.</summary>
        public Stack<AuField> Fields { get; } = new Stack<AuField>();

        /// <summary>Class names are handed on as text, without looking up their types.</summary>
        public bool AnyClass { get; set; }

        /// <summary>Namespaces the class names are looked up in.</summary>
        public List<string> Namespaces { get; } = new List<string>(PX.DefaultNamespaces);

        public void Error(string fmt, params object[] args) => throw new FileParseException(Filename, LineNo, ColNo, fmt, args);

        public void Unget(AuToken t) => mPushed.Push(t);

        public AuToken Next()
        {
            if (mPushed.Count > 0)
                return mPushed.Pop();

            bool first = mPos == 0;
            SkipBlanks();
            if (mPos >= mText.Length)
                return new AuToken(AuToken.EKind.EndOfFile);

            char ch = mText[mPos];
            if (first && ch == '<')
            {
                // The namespace header
                var end = mText.IndexOf('>', mPos);
                if (end < 0)
                    Error("Expecting >");
                var s = mText.Substring(mPos + 1, end - mPos - 1);
                Advance(end + 1 - mPos);
                return new AuToken(AuToken.EKind.BareString, s);
            }
            switch (ch)
            {
                case '{': Advance(1); return new AuToken(AuToken.EKind.OpenCurly);
                case '}': Advance(1); return new AuToken(AuToken.EKind.CloseCurly);
                case '[': Advance(1); return new AuToken(AuToken.EKind.OpenSquare);
                case ']': Advance(1); return new AuToken(AuToken.EKind.CloseSquare);
                case '<': Advance(1); return new AuToken(AuToken.EKind.OpenAngle);
                case '>': Advance(1); return new AuToken(AuToken.EKind.CloseAngle);
                case '=': Advance(1); return new AuToken(AuToken.EKind.Equals);
                case '(':
                {
                    var end = mText.IndexOf(')', mPos);
                    if (end < 0)
                        Error("Expecting )");
                    var name = mText.Substring(mPos + 1, end - mPos - 1).Trim();
                    Advance(end + 1 - mPos);
                    if (AnyClass)
                        return new AuToken(AuToken.EKind.Classname, name);
                    var type = FindType(name);
                    if (type == null)
                        Error("Unknown class {0}", name);
                    return new AuToken(AuToken.EKind.Classname, type);
                }
                case '#':
                {
                    Advance(1);
                    int start = mPos;
                    while (mPos < mText.Length && !char.IsWhiteSpace(mText[mPos]) && (!AuCurl.IsSpl(mText[mPos]) || mText[mPos] == '='))
                        Advance(1);
                    return new AuToken(AuToken.EKind.B64String, mText.Substring(start, mPos - start));
                }
                case '"':
                {
                    var s = ReadQuoted();
                    return AfterString(s);
                }
            }
            if (AuCurl.IsSpl(ch))
                Error("Unexpected '{0}'", ch);
            int st = mPos;
            while (mPos < mText.Length && !AuCurl.IsSpl(mText[mPos]))
                Advance(1);
            return AfterString(mText.Substring(st, mPos - st));
        }

        /// <summary>
        /// A string directly followed by ':' is a key.
        /// </summary>
        private AuToken AfterString(string s)
        {
            if (mPos < mText.Length && mText[mPos] == ':')
            {
                Advance(1);
                return new AuToken(AuToken.EKind.Key, s);
            }
            return new AuToken(AuToken.EKind.BareString, s);
        }

        private string ReadQuoted()
        {
            var sb = new StringBuilder();
            Advance(1);
            while (mPos < mText.Length && mText[mPos] != '"')
            {
                char c = mText[mPos];
                if (c == '\\' && mPos + 1 < mText.Length)
                {
                    Advance(1);
                    c = mText[mPos];
                    c = c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => c };
                }
                sb.Append(c);
                Advance(1);
            }
            if (mPos >= mText.Length)
                Error("Expecting \"");
            Advance(1);
            return sb.ToString();
        }

        private void SkipBlanks()
        {
            while (mPos < mText.Length)
            {
                char c = mText[mPos];
                if (char.IsWhiteSpace(c) || c == '\0')
                    Advance(1);
                else if (c == ';' || (c == '/' && mPos + 1 < mText.Length && mText[mPos + 1] == '/'))
                {
                    // comment to the end of the line
                    while (mPos < mText.Length && mText[mPos] != '\n')
                        Advance(1);
                }
                else
                    break;
            }
        }

        private void Advance(int n)
        {
            for (int i = 0; i < n && mPos < mText.Length; i++, mPos++)
            {
                if (mText[mPos] == '\n')
                {
                    LineNo++;
                    ColNo = 1;
                }
                else
                    ColNo++;
            }
        }

        private Type FindType(string name)
        {
            var t = PX.FindType(name);
            if (t != null)
                return t;
            foreach (var ns in Namespaces)
            {
                t = PX.FindType(ns + "." + name);
                if (t != null)
                    return t;
            }
            return null;
        }
    }

    /// <summary>
    /// Collects the lines of a curl text being written.
    /// </summary>
    public sealed class AuSaveState
    {
        private readonly StringBuilder mLine = new StringBuilder();
        private int mIndent;

        public AuSaveState()
        {
            Namespaces = new List<string>(PX.DefaultNamespaces);
        }

        public bool IsTestFile;
        public IEnumerable<AuField> SerializableFields;

        /// <summary>The namespaces of the type names written (the defaults first).</summary>
        public List<string> Namespaces { get; }

        /// <summary>The lines written; the line being written is added by Writeln/CBreak.</summary>
        public List<string> Text { get; } = new List<string>();

        public void Write(string fmt, params object[] args)
        {
            if (mLine.Length == 0)
                mLine.Append(new string(' ', mIndent * 2));
            mLine.Append(args.Length == 0 ? fmt.Replace("{{", "{").Replace("}}", "}") : string.Format(CultureInfo.InvariantCulture, fmt, args));
        }

        /// <summary>Writes a value, quoted when it holds a delimiter or is empty.</summary>
        public void WriteQ(string s)
        {
            s ??= "";
            bool quote = s.Length == 0 || s.Any(AuCurl.IsSpl) || s.Any(char.IsWhiteSpace);
            if (quote)
                s = "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t") + "\"";
            Write(s.Replace("{", "{{").Replace("}", "}}"));
        }

        public void Writeln(string fmt = null, params object[] args)
        {
            if (fmt != null)
                Write(fmt, args);
            Text.Add(mLine.ToString());
            mLine.Clear();
        }

        /// <summary>Ends the current line if anything is on it.</summary>
        public void CBreak()
        {
            if (mLine.ToString().Trim().Length > 0)
                Writeln();
        }

        /// <summary>Writes the opener and indents what follows.</summary>
        public void Indent(string fmt, params object[] args)
        {
            Write(fmt, args);
            Writeln();
            mIndent++;
        }

        /// <summary>Ends the current line and writes the closer one level out.</summary>
        public void Outdent(string fmt, params object[] args)
        {
            CBreak();
            if (mIndent > 0)
                mIndent--;
            Write(fmt, args);
            Writeln();
        }
    }
}

namespace Dradetor
{
    /// <summary>
    /// A syntax error in a data file, with its place.
    /// </summary>
    public sealed class FileParseException : Exception
    {
        public FileParseException(string filename, int line, int col, string fmt, params object[] args)
            : base($"{filename}({line},{col}): " + (args.Length == 0 ? fmt : string.Format(fmt, args)))
        {
            Filename = filename;
            Line = line;
            Column = col;
        }

        public string Filename { get; }
        public int Line { get; }
        public int Column { get; }
    }
}
