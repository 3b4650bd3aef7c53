/*
 * Reads integers, doubles and quoted strings from a TextReader by peeking and consuming one
 * character at a time, and names the file behind a reader or stream. Each reader skips leading
 * whitespace, gathers its characters into a string that is parsed at the end, and leaves the
 * reader just after the token.
 */
namespace Dradetor; 

using System.IO;

public static class TextReaderExtensions {
	public static string GetFilename(this TextReader tr) {
		if (tr is not StreamReader sr)
			return "<noname>";
		if (sr.BaseStream is FileStream fs)
			return fs.Name;
		return "<noname>";
		}

	public static string GetFilename(this Stream stm) {
		if (stm is FileStream fs)
			return fs.Name;
		return "<noname>";
		}
 
	private static char ReadC( this TextReader tr) 
		=> (char)tr.Read();

	/// <summary>
	/// At end of input Peek returns -1, which casts to U+FFFF; that is neither a digit nor
	/// whitespace, so the loops below stop there.
	/// </summary>
	private static char PeekC( this TextReader tr) 
		=> (char)tr.Peek();

	private static string ReadDigits( this TextReader tr, bool iIncludeSign) {  
		string s = "";
		if (iIncludeSign) {
			char c = tr.PeekC();
			if (c=='+' || c=='-') s += tr.ReadC();
			}

		while (char.IsDigit( tr.PeekC())) 
			s += tr.ReadC();

		return s;
		}

	private static TextReader SkipWhitespace( this TextReader tr) {
		while (char.IsWhiteSpace(tr.PeekC()))
			tr.Read();
		return tr;
		}

	/// <summary>
	/// With no digits the text is empty and int.Parse throws a FormatException.
	/// </summary>
	public static int ReadInt( this TextReader tr) 
		=> int.Parse( tr.SkipWhitespace().ReadDigits(iIncludeSign: true));


	public static string ReadString( this TextReader tr) {
		if (tr.SkipWhitespace().PeekC() != '\"')
			Except.InvalidOp("Open quote expected");
		tr.Read();
		string str="";
		while (tr.Peek() != -1 && tr.PeekC() != '\"') 
			str += tr.ReadC();
		// Consumes the closing quote; if input ended first, this Read just returns -1.
		tr.Read();
		return str;
		}

	public static double ReadDouble( this TextReader tr) {
		string str;
		str = tr.SkipWhitespace().ReadDigits(iIncludeSign: true);
		if (tr.PeekC() == '.') 
			str += tr.ReadC() + tr.ReadDigits(iIncludeSign: false);

		// E.g. "-1.5e3" is gathered as "-1", then ".5", then "e3".
		if (char.ToUpper(tr.PeekC()) == 'E')
			str += tr.ReadC() + tr.ReadDigits(iIncludeSign: true);

		double d;
		BA.TryParse(str, out d);
		return d;
		}
	}
