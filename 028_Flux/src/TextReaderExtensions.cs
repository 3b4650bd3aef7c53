/*
 * Gives a file name for readers and streams backed by a FileStream, and "<noname>" otherwise. Also
 * provides a small tokenizer that reads ints, quoted strings and doubles one character at a time.
 * Each read skips leading whitespace and consumes only its own token, leaving the reader on the
 * next character.
 */
#nullable enable


namespace Flux;

public static class TextReaderExtensions
{
    public static string GetFilename(this TextReader tr)
    {
        if (tr is not StreamReader sr) return "<noname>";
        if (sr.BaseStream is FileStream fs) return fs.Name;
        return "<noname>";
    }

    public static string GetFilename(this BinaryReader br)
    {
        if (br.BaseStream is FileStream fs) return fs.Name;
        return "<noname>";
    }

    public static string GetFilename(this Stream stm)
    {
        if (stm is FileStream fs) return fs.Name;
        return "<noname>";
    }

    private static char ReadC(this TextReader tr) => (char)tr.Read();

    private static char PeekC(this TextReader tr) => (char)tr.Peek();

    /// <summary>
    /// Read digits, with an optional leading sign
    /// </summary>
    private static string ReadDigits(this TextReader tr, bool iIncludeSign)
    {
        string s = "";
        if (iIncludeSign)
        {
            char c = tr.PeekC();
            if (c == '+' || c == '-')
                s += tr.ReadC();
        }
        while (char.IsDigit(tr.PeekC())) 
            s += tr.ReadC();
        return s;
    }


    private static TextReader SkipWhitespace(this TextReader tr)
    {
        while (char.IsWhiteSpace(tr.PeekC())) 
            tr.Read();
        return tr;
    }

    /// <summary>
    /// tr must be at start of int
    /// </summary>
    public static int ReadInt(this TextReader tr)
    {
        string s = tr.SkipWhitespace().ReadDigits(true);
        // A sign with no digits, or no digits at all, gives "-", "+" or "", and int.Parse throws
        // FormatException.
        return int.Parse(s);
    }

    public static string ReadString(this TextReader tr)
    {
        if (tr.SkipWhitespace().PeekC() != '"') 
            Except.InvalidOp("Open quote expected");
        tr.Read();
        string s = "";
        // Reads until a closing quote or end of input; there is no escape, so the value cannot
        // contain a quote.
        while (tr.Peek() != -1 && tr.PeekC() != '"')
            s += tr.ReadC();
        // Consumes the closing quote so the next read starts after it.
        tr.Read();
        return s;
    }

    public static double ReadDouble(this TextReader tr)
    {
        string str = tr.SkipWhitespace().ReadDigits(true);
        // For " -1.5e3" this builds "-1.5e3": sign and integer digits, then the fraction, then an
        // exponent with its optional sign.
        if (tr.PeekC() == '.') str += tr.ReadC() + tr.ReadDigits(false);
        if (char.ToUpper(tr.PeekC()) == 'E') str += tr.ReadC() + tr.ReadDigits(true);
        BA.TryParse(str, out double value);
        return value;
    }
}
