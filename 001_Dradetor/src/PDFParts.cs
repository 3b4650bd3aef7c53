using System.Text;

namespace Dradetor;

/// <summary>
/// One entry of the PDF cross-reference stream: Type 1 is an object at a byte offset (ObjNo then
/// holds its generation), Type 0 a free entry.
/// </summary>
internal sealed class PDFXRef
{
	public PDFXRef() { }

	public PDFXRef(long offset, int generation = 0)
	{
		Offset = offset;
		Generation = generation;
	}

	public int Type = 1;
	public long Offset;
	public int Generation;

	/// <summary>Second field of the entry: the byte offset.</summary>
	public long StmID => Offset;

	/// <summary>Third field of the entry: the generation number.</summary>
	public int ObjNo => Generation;
}

/// <summary>
/// A page being written: its size in points, its content stream object and its annotations.
/// </summary>
internal sealed class PDFPage
{
	public float DXPage, DYPage;
	public int Content;
	public List<Dictionary<string, object>> Annots = [];
}

/// <summary>
/// A font of the document: one of the standard PDF fonts (Helvetica, Times, Courier) in the
/// requested style, with WinAnsi encoding and Helvetica character widths.
/// </summary>
internal sealed class PDFFont
{
	[Flags]
	public enum EStyle { Regular = 0, Bold = 1, Italic = 2 }

	public PDFFont(string family, EStyle style)
	{
		Family = family;
		Style = style;
	}

	public readonly string Family;
	public readonly EStyle Style;

	/// <summary>Heights above and below the baseline, as fractions of the font size.</summary>
	public double Ascender => 0.718;
	public double CapsHeight => 0.718;
	public double Descender => 0.207;

	// Helvetica widths (1/1000 em) of the characters 32..126.
	static readonly short[] sWidths = {
		278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
		556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
		1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
		667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
		333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
		556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584 };

	bool IsMono => Family?.IndexOf("Courier", StringComparison.OrdinalIgnoreCase) >= 0;

	/// <summary>The width of text at the given font size.</summary>
	public double GetWidth(string text, double fsize)
	{
		double w = 0;
		foreach (char c in text)
			w += IsMono ? 600 : (c >= 32 && c <= 126 ? sWidths[c - 32] : 556);
		if (Style.HasFlag(EStyle.Bold) && !IsMono)
			w *= 1.06;
		return w * fsize / 1000;
	}

	/// <summary>The text as a PDF string literal; characters outside Latin-1 become '?'.</summary>
	public string Encode(string text)
	{
		var sb = new StringBuilder("(");
		foreach (char c in text)
		{
			if (c == '(' || c == ')' || c == '\\')
				sb.Append('\\').Append(c);
			else if (c < 32)
				sb.Append(' ');
			else if (c > 255)
				sb.Append('?');
			else
				sb.Append(c);
		}
		return sb.Append(')').ToString();
	}

	string BaseFont
	{
		get
		{
			bool bold = Style.HasFlag(EStyle.Bold), italic = Style.HasFlag(EStyle.Italic);
			if (Family?.IndexOf("Times", StringComparison.OrdinalIgnoreCase) >= 0)
				return bold && italic ? "Times-BoldItalic" : bold ? "Times-Bold" : italic ? "Times-Italic" : "Times-Roman";
			var name = IsMono ? "Courier" : "Helvetica";
			return bold && italic ? name + "-BoldOblique" : bold ? name + "-Bold" : italic ? name + "-Oblique" : name;
		}
	}

	/// <summary>Writes the font object and returns its object number.</summary>
	public int Write(PDFWriter w)
	{
		int id = w.BeginObj();
		w.OutDict(PDFWriter.NewDict("Type", "/Font", "Subtype", "/Type1", "BaseFont", "/" + BaseFont, "Encoding", "/WinAnsiEncoding"));
		w.EndObj();
		return id;
	}
}
