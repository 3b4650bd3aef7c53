using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Flux;

/// <summary>
/// Writes a report as a PDF file. Coordinates arrive in points with Y running down the page, as
/// for HTMLWriter; text uses the standard Helvetica fonts, curves are drawn as polylines and
/// figures are embedded as uncompressed RGB or 1-bit images.
/// </summary>
public sealed class PDFWriter : IPageDevice, IDisposable
{
	public PDFWriter(string file) => mStm = File.Create(file);

	public void Dispose()
	{
		mStm?.Dispose();
		mStm = null;
	}

	public ETextAlign Alignment { set => mAlign = value; }
	public bool Bold { set => mBold = value; }
	public Color32 FillColor { set => mFill = value; }
	public string FillTexture { set { } }
	public string FontFamily { set { } }
	public float FontSize { set => mFontSize = value; }
	public bool Italic { set => mItalic = value; }
	public ELCap LineCap { set => mCap = value; }
	public ELJoin LineJoin { set => mJoin = value; }
	public ELType LineType { set { } }
	public Color32 StrokeColor { set => mStroke = value; }
	public float StrokeWidth { set => mStrokeWidth = value; }
	public Color32 TextColor { set => mTextColor = value; }
	public EImgInterp ImgInterp { set { } }
	public int ZLevel { set { } }
	public int PageNo { get; set; }
	public event EventHandler PageChanged;
	public bool IsPaginatingDocument => true;
	public bool CanRenderU3D => false;
	public object CurrentItem => mItem;
	public double CurrentScale => mXfm.M11;
	public Bound2 UsableRect { get; set; }
	public void FirePageChanged() => PageChanged?.Invoke(this, EventArgs.Empty);

	public void StartDoc(string signature, string fontFamily, float fontSize)
	{
		mSignature = signature;
		mFontSize = fontSize;
	}

	public void StartPage(float xPage, float yPage)
	{
		mPageW = xPage;
		mPageH = yPage;
		mPage = new StringBuilder();
		mPageImages = new List<int>();
		PageNo++;
		FirePageChanged();
	}

	public void EndPage()
	{
		if (mPage == null)
			return;
		mPages.Add((mPageW, mPageH, mPage.ToString(), mPageImages));
		mPage = null;
	}

	public void StartItem(object item) => mItem = item;
	public void EndItem() { }
	public void PushMatrix(Matrix2 mat) { mXfmStack.Push(mXfm); mXfm = mat * mXfm; }
	public void PopMatrix() => mXfm = mXfmStack.Pop();

	public void DrawRectangle(Bound2 rect) => DrawShapes(new[] { Pline.MakeRectangle(rect) });

	public void DrawShape(Pline pline) => DrawShapes(new[] { pline });

	public void DrawShapes(IEnumerable<Pline> plines)
	{
		var list = plines.ToList();
		bool fill = !mFill.IsNil && list.Any(a => a.IsClosed), stroke = !mStroke.IsNil && mStrokeWidth > 0;
		if (list.Count == 0 || (!fill && !stroke))
			return;
		Out("q {0} w {1} J {2} j", mStrokeWidth * mXfm.M11, (int)mCap, (int)mJoin);
		if (fill) Out("{0} rg", Rgb(mFill));
		if (stroke) Out("{0} RG", Rgb(mStroke));
		foreach (var pl in list)
		{
			var pts = pl.Discretize(0.1).Select(a => a * mXfm).ToList();
			for (int i = 0; i < pts.Count; i++)
				Out("{0} {1} {2}", N(pts[i].X), N(mPageH - pts[i].Y), i == 0 ? "m" : "l");
			if (pl.IsClosed)
				Out("h");
		}
		Out(fill && stroke ? "B* Q" : fill ? "f* Q" : "S Q");
	}

	public void DrawText(string text, Bound2 rect)
	{
		if (string.IsNullOrEmpty(text))
			return;
		if (!mXfm.IsIdentity)
			rect *= mXfm;
		double sz = mFontSize * mXfm.M11;
		int align = Math.Max(0, (int)mAlign - 1);
		// Helvetica glyphs average about half an em wide, which is enough to place the line.
		double width = text.Length * sz * 0.5;
		double x = (align % 3) switch { 1 => (rect.XMin + rect.XMax - width) / 2, 2 => rect.XMax - width, _ => rect.XMin };
		double y = (align / 3) switch { 1 => (rect.YMin + rect.YMax + sz * 0.7) / 2, 2 => rect.YMax - sz * 0.2, _ => rect.YMin + sz * 0.8 };
		int font = (mBold ? 1 : 0) + (mItalic ? 2 : 0);
		Out("BT /F{0} {1} Tf {2} rg {3} {4} Td ({5}) Tj ET", font, N(sz), Rgb(mTextColor.IsNil ? Color32.Black : mTextColor), N(x), N(mPageH - y), Escape(text));
	}

	public void DrawFigure(Figure figure, Bound2 dest)
	{
		if (figure?.Data == null || figure.Width <= 0 || figure.Height <= 0)
			return;
		byte[] data;
		bool mono = figure.Fmt == Figure.EFmt.PixelMono;
		if (mono)
		{
			// Mono rows are stored bottom to top; PDF images run top to bottom.
			int rowBytes = (figure.Width + 7) / 8;
			data = new byte[rowBytes * figure.Height];
			for (int r = 0; r < figure.Height; r++)
				Array.Copy(figure.Data, (figure.Height - 1 - r) * figure.Stride, data, r * rowBytes, rowBytes);
		}
		else if (figure.Fmt is Figure.EFmt.PixelRGB or Figure.EFmt.PixelRGBA)
		{
			int bpp = figure.Fmt == Figure.EFmt.PixelRGB ? 3 : 4;
			data = new byte[figure.Width * figure.Height * 3];
			for (int r = 0; r < figure.Height; r++)
				for (int c = 0; c < figure.Width; c++)
					Array.Copy(figure.Data, r * figure.Stride + c * bpp, data, (r * figure.Width + c) * 3, 3);
		}
		else
			return;
		if (!mXfm.IsIdentity)
			dest *= mXfm;
		mImages.Add((figure.Width, figure.Height, mono, data));
		mPageImages?.Add(mImages.Count - 1);
		Out("q {0} 0 0 {1} {2} {3} cm /Im{4} Do Q", N(dest.Width), N(dest.Height), N(dest.XMin), N(mPageH - dest.YMax), mImages.Count - 1);
	}

	public void EndDoc()
	{
		EndPage();
		if (mStm == null)
			return;
		var offsets = new List<long>();
		void Obj(string body)
		{
			offsets.Add(mStm.Position);
			Write($"{offsets.Count} 0 obj\n{body}\nendobj\n");
		}
		void StreamObj(string dict, byte[] data)
		{
			offsets.Add(mStm.Position);
			Write($"{offsets.Count} 0 obj\n<< {dict} /Length {data.Length} >>\nstream\n");
			mStm.Write(data, 0, data.Length);
			Write("\nendstream\nendobj\n");
		}
		Write("%PDF-1.4\n");
		// Objects 1 and 2 are the catalog and page tree, 3 to 6 the fonts, then the images, then
		// a page and its content for each page.
		int firstImage = 7, firstPage = firstImage + mImages.Count;
		var kids = string.Join(" ", mPages.Select((_, i) => $"{firstPage + 2 * i} 0 R"));
		Obj("<< /Type /Catalog /Pages 2 0 R >>");
		Obj($"<< /Type /Pages /Kids [{kids}] /Count {mPages.Count} >>");
		foreach (var f in new[] { "Helvetica", "Helvetica-Bold", "Helvetica-Oblique", "Helvetica-BoldOblique" })
			Obj($"<< /Type /Font /Subtype /Type1 /BaseFont /{f} /Encoding /WinAnsiEncoding >>");
		foreach (var (w, h, mono, data) in mImages)
			StreamObj($"/Type /XObject /Subtype /Image /Width {w} /Height {h} /ColorSpace /{(mono ? "DeviceGray" : "DeviceRGB")} /BitsPerComponent {(mono ? 1 : 8)}", data);
		foreach (var (w, h, content, images) in mPages)
		{
			var xobj = string.Join(" ", images.Select(i => $"/Im{i} {firstImage + i} 0 R"));
			Obj($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(w)} {N(h)}] /Contents {offsets.Count + 2} 0 R /Resources << /Font << /F0 3 0 R /F1 4 0 R /F2 5 0 R /F3 6 0 R >> /XObject << {xobj} >> >> >>");
			StreamObj("", Encoding.GetEncoding(1252).GetBytes(content));
		}
		long xref = mStm.Position;
		var sb = new StringBuilder($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
		foreach (var o in offsets)
			sb.Append($"{o:D10} 00000 n \n");
		sb.Append($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R /Info << /Producer ({Escape(mSignature ?? "")}) >> >>\nstartxref\n{xref}\n%%EOF\n");
		Write(sb.ToString());
		mStm.Flush();
	}

	void Out(string fmt, params object[] args) => mPage?.AppendLine(string.Format(CultureInfo.InvariantCulture, fmt, args));
	void Write(string s) { var b = Encoding.GetEncoding(1252).GetBytes(s); mStm.Write(b, 0, b.Length); }
	static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
	static string Rgb(Color32 c) => $"{N(c.R / 255.0)} {N(c.G / 255.0)} {N(c.B / 255.0)}";
	static string Escape(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\r", "").Replace("\n", " ");

	Stream mStm;
	string mSignature;
	ETextAlign mAlign;
	bool mBold, mItalic;
	Color32 mFill, mStroke, mTextColor;
	ELCap mCap;
	ELJoin mJoin;
	float mFontSize = 10, mStrokeWidth = 1, mPageW, mPageH;
	object mItem;
	Matrix2 mXfm = Matrix2.Identity;
	readonly Stack<Matrix2> mXfmStack = new();
	StringBuilder mPage;
	List<int> mPageImages;
	readonly List<(float w, float h, string content, List<int> images)> mPages = new();
	readonly List<(int w, int h, bool mono, byte[] data)> mImages = new();
}
