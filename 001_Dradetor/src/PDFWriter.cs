/*
 * Builds a PDF file incrementally in a main stream, which is either memory or a file. Page
 * contents, images and 3D data are gathered in nested in-memory streams (BeginStream/EndStream);
 * each finished stream is written straight away as a numbered object, with its offset recorded in
 * mXRefs. Graphics-state setters emit operators into the current page stream only when a value
 * changes, while font and dash choices are deferred until text or shapes are drawn. Callers use
 * StartDoc, then StartPage/EndPage pairs around the drawing calls, then EndDoc or GetBytes.
 * WriteEpilogue then adds the page objects, font resources, page tree, catalog and a
 * cross-reference stream.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Media;

using Dradetor.Internal;


namespace Dradetor;

public sealed class PDFWriter : IPageDevice
{
	public PDFWriter()
	{
		// mStm is the stream currently written to. BeginStream redirects it to a buffer, and
		// EndStream sets it back.
		mMainStm = mStm = new MemoryStream();
	}

	public PDFWriter(string file)
	{
		mMainStm = mStm = File.Create(file);
	}

	public ETextAlign Alignment
	{
		set => mAlignment = value;
	}

	public bool Bold
	{
		set
		{
			if (mBold != value)
			{
				mBold = value;
				// Resetting midFont makes the next GetFont call resolve the font again for the new
				// style.
				midFont = -1;
			}
		}
	}

	public bool CanRenderU3D => true;

	public Color32 FillColor
	{
		set => mFillColor = value;
	}

	public string FillTexture
	{
		set
		{
		}
	}

	public string FontFamily
	{
		set
		{
			if (mFontFamily != value)
			{
				mFontFamily = value;
				midFont = -1;
			}
		}
	}

	public float FontSize
	{
		set => mFontSize = value;
	}

	public bool Italic
	{
		set
		{
			if (mItalic != value)
			{
				mItalic = value;
				midFont = -1;
			}
		}
	}

	public ELCap LineCap
	{
		set
		{
			if (mLineCap != value)
			{
				// The operator is written immediately into the current content stream. StartPage
				// writes the cached value again for each new page.
				WStr("{0} J\n", (int)(mLineCap = value));
			}
		}
	}

	public ELJoin LineJoin
	{
		set
		{
			if (mLineJoin != value)
			{
				WStr("{0} j\n", (int)(mLineJoin = value));
			}
		}
	}

	public ELType LineType
	{
		set
		{
			if (mLType != value)
			{
				mLType = value;
				// The dash pattern is not written here; OutputDashArray emits it at the next shape
				// draw.
				miOutputDashArray = true;
			}
		}
	}

	public EImgInterp ImgInterp
	{
		set { }
	}

	/// <summary>
	/// The scale is taken from M11 of the accumulated transform. DrawText uses it to scale the font
	/// size.
	/// </summary>
	public double CurrentScale => mXfm.M11;

	public float StrokeWidth
	{
		set
		{
			// Dash lengths are multiples of the stroke width, so any non-continuous pattern must
			// be re-emitted after a width change.
			if (mStrokeWidth.EQ(value))
			{
				return;
			}
			WStr("{0} w\n", F(mStrokeWidth = value));
			if (mLType != ELType.Continuous)
			{
				miOutputDashArray = true;
			}
		}
	}

	public Color32 StrokeColor
	{
		set
		{
			if (mStrokeColor != value)
			{
				WStr("{0} RG\n", Clr(mStrokeColor = value));
			}
		}
	}

	public Color32 TextColor
	{
		set => mTextColor = value;
	}

	public Bound2 UsableRect { get; set; }

	public int ZLevel
	{
		set { }
	}

	public int PageNo
	{
		get => mPageNo;
		set => mPageNo = value;
	}

	public double PageHeight => myPage;

	public double PageWidth
	{
		get;
		private set;
	}

	public bool IsPaginatingDocument => true;

	public event EventHandler? PageChanged;

	public void FirePageChanged()
	{
		PageChanged?.Invoke(null, EventArgs.Empty);
	}

	public void DrawFigure(Figure figure, Bound2 dest)
	{
		dest *= mXfm;

		if (figure.Fmt == Figure.EFmt.U3D)
		{
			DrawU3D(figure, dest);
			return;
		}

		int width = figure.Width;
		int height = figure.Height;
		int stride = figure.Stride;
		var dict = NewDict("Type", "/XObject", "Subtype", "/Image", "ColorSpace", "/DeviceRGB",
			"BitsPerComponent", 8, "Width", width, "Height", height);
		BeginStream(dict, true);
		// Output rows always use 3 bytes per pixel. The source advances 4 bytes per pixel for
		// RGBA, dropping alpha, and 3 otherwise. For example, a 2-pixel RGBA row gives wid 6 and
		// reads source offsets 0 and 4.
		int wid = width * 3, bpp = (figure.Fmt == Figure.EFmt.PixelRGBA) ? 4 : 3;
		byte[] line = new byte[wid];
		byte[] image = figure.Data;
		for (int y = 0; y < height; y++)
		{
			int src = y * stride;
			int n = 0;
			for (int i = 0; i < wid; i += 3)
			{
				// swap R and B
				line[i] = image[src + n + 2];
				line[i + 1] = image[src + n + 1];
				line[i + 2] = image[src + n];
				n += bpp;
			}
			mStm.Write(line, 0, wid);
		}
		// The image becomes its own object while the page stream stays open. The IMn name maps it
		// into the XObject resources written by WriteEpilogue.
		int id = EndStream();
		string name = $"IM{++mcImages}";
		mImgXObjects[name] = id;
		// The cm matrix stretches the unit image square to dest. Its origin is FY(dest.YMax)
		// because the top-down bottom edge becomes the PDF bottom.
		WStr("q {0} 0 0 {1} {2} {3} cm /{4} Do Q\n", F(dest.Width), F(dest.Height), F(dest.XMin), FY(dest.YMax), name);
	}

	public void Dispose()
	{
		if (mDisposed.Set(true))
		{
			// A nested stream still open at disposal is disposed together with the main stream.
			if (mMainStm != mStm)
			{
				mStm.Dispose();
			}
			mMainStm.Dispose();
		}
	}

	public void DrawRectangle(Bound2 b)
	{
		DrawShape(new RectangleGeometry(ToRect(b)));
	}

	public void DrawShape(Geometry shape)
	{
		DrawShapes([shape]);
	}

	public void DrawShape(Geometry shape, string? title)
	{
		DrawShapes([shape], title);
	}

	public void DrawShapes(IEnumerable<Geometry> shapes, string? title = null)
	{
		var paths = shapes.Select(g => g.GetFlattenedPathGeometry()).ToList();
		if (paths.IsBlank())
		{
			return;
		}
		OutputDashArray();
		// Fill needs a non-nil fill colour; stroke needs a non-nil colour and a positive width.
		// With neither, nothing is painted, although a pending dash array may already have been
		// written.
		bool fill = !mFillColor.IsNil, stroke = !mStrokeColor.IsNil && mStrokeWidth > 0;
		if (!(fill || stroke))
		{
			return;
		}
		OutFillColor = mFillColor;
		// All paths form one PDF path, so a single even-odd painting operator (B*, f* or S)
		// applies to them all.
		foreach (var path in paths)
		{
			OutputPath(path);
		}
		if (fill && stroke)
		{
			WStr("B*\n");
		}
		else if (fill)
		{
			WStr("f*\n");
		}
		else
		{
			WStr("S\n");
		}
	}

	void OutputPath(PathGeometry p)
	{
		var xfm = mXfm;
		var figs = p.Figures.Cast<PathFigure>();
		var open = figs.Where(a => !a.IsClosed).ToList();
		var close = figs.Where(a => a.IsClosed).ToList();
		// Closed figures are written first, then open ones. Each figure begins with a move to its
		// transformed start point.
		for (int i = 0; i < 2; i++)
		{
			var figures = (i == 0) ? close : open;
			if (figures.Count == 0)
			{
				continue;
			}
			foreach (var f in figures)
			{
				var prev = xfm.Transform(f.StartPoint);
				WStr("{0} {1} m\n", F(prev.X), FY(prev.Y));

				foreach (var segment in f.Segments)
				{
					if (segment is ArcSegment)
					{
						throw new NotSupportedException();
					}
					else
					if (segment is LineSegment l)
					{
						var pt = xfm.Transform(l.Point);
						WStr("{0} {1} l\n", F(pt.X), FY(pt.Y));
					}
					else
					if (segment is PolyLineSegment pl)
					{
						for (int j = 0, m = pl.Points.Count; j < m; j++)
						{
							var pt = xfm.Transform(pl.Points[j]);
							WStr("{0} {1} l\n", F(pt.X), FY(pt.Y));
							prev = pt;
						}
					}
				}
				if (f.IsClosed)
				{
					WStr("h\n");
				}
			}
		}
	}

	public void DrawText(string text, Bound2 rect0)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return;
		}
		// rect is in page units for the layout below, but the clip uses rect0 because OutputPath
		// applies mXfm itself.
		var rect = rect0 * mXfm;
		int imfont = GetFont();
		var font = mFonts[imfont];
		double fsize = mFontSize * CurrentScale;
		double width = font.GetWidth(text, fsize), left, baseln;
		// The alignment value minus 1 gives the column (remainder by 3) and the row (quotient by
		// 3). For example, a value of 5 gives 4 % 3 = 1 (centred) and 4 / 3 = 1 (middle baseline).
		switch (((int)mAlignment - 1) % 3)
		{
			case 1:
				left = (rect.XMin + rect.XMax - width) / 2;
				break;
			case 2:
				left = rect.XMax - width;
				break;
			default:
				left = rect.XMin;
				break;
		}
		switch (((int)mAlignment - 1) / 3)
		{
			case 0:
				baseln = rect.YMin + font.Ascender * fsize;
				break;
			case 1:
				baseln = (rect.YMin + rect.YMax + font.CapsHeight * fsize) / 2;
				break;
			case 2:
				baseln = rect.YMax - font.Descender * fsize;
				break;
			default:
				baseln = rect.YMax;
				break;
		}
		OutFillColor = mTextColor;
		// q/Q limit the rectangle clip (W n) to this one text run. The font name /Fn matches the
		// keys built in WriteEpilogue.
		WStr("q ");
		OutputPath(new RectangleGeometry(ToRect(rect0)).GetPathGeometry());
		WStr("W n ");
		WStr("BT /F{0} {1} Tf {2} {3} Td {4} Tj ET\n", imfont, F(fsize), F(left), FY(baseln), mFonts[imfont].Encode(text));
		WStr("Q ");
	}

	static Rect ToRect(Bound2 b)
	{
		return new Rect(b.XMin, b.YMin, b.Width, b.Height);
	}

	public void EndDoc()
	{
		WriteEpilogue();
		Dispose();
	}

	public byte[] GetBytes(bool enddoc = true)
	{
		// Closing the current page and the document first makes the bytes a complete file. Only
		// the memory-backed constructor yields bytes; a file-backed writer returns an empty array.
		if (enddoc)
		{
			EndPage();
			EndDoc();
		}
		if (mStm is MemoryStream memory)
		{
			return memory.ToArray();
		}
		return [];
	}

	public void EndItem()
	{
	}

	public void EndPage()
	{
		// The page's content stream is finished and its object id is written back into the last
		// page record.
		var p = mPages.Final();
		p.Content = EndStream();
		mPages[^1] = p;
	}

	public void PushMatrix(Matrix mat)
	{
		mXfmStack.Push(mXfm);
		// The new matrix is applied to points before the outer transform. PopMatrix restores the
		// saved one.
		mXfm = mat * mXfm;
	}
	public void PopMatrix()
	{
		mXfm = mXfmStack.Pop();
	}

	public void StartDoc(string signature, string fontFamily, float fontSize)
	{
		WStr("%PDF-1.7\n%");
		if (!fontFamily.IsBlank())
		{
			FontFamily = fontFamily;
		}
		if (fontSize > 0)
		{
			FontSize = fontSize;
		}
	}

	public void StartItem(object item)
	{
		mItem = item;
	}

	public object? CurrentItem => mItem;

	public void StartPage(float x, float y)
	{
		// Records this page's size, which FY uses for flipping, and opens a compressed content
		// stream for it.
		mPageNo++;
		myPage = y;
		PageWidth = x;
		mPages.Add(new PDFPage { DXPage = x, DYPage = y });
		BeginStream(new Dictionary<string, object>(), true);
		WStr("% PAGE {0} CONTENTS\n", mPages.Count);
		// Each content stream starts with the default graphics state, so the cached line state
		// is written again and the fill colour cache returns to the default.
		WStr("{0} J {1} j {2} w\n", (int)mLineCap, (int)mLineJoin, F(mStrokeWidth));
		if (!mStrokeColor.IsNil)
		{
			WStr("{0} RG\n", Clr(mStrokeColor));
		}
		mOutFillColor = Color32.Black;
		if (mLType != ELType.Continuous)
		{
			miOutputDashArray = true;
		}
		FirePageChanged();
	}

	/// <summary>
	/// The offset recorded is the position in the current stream, so objects must be started while
	/// mStm is the main stream, as EndStream and WriteEpilogue do.
	/// </summary>
	internal int BeginObj(int id = 0)
	{
		if (id == 0)
		{
			id = ReserveObj();
		}
		var xref = new PDFXRef(mStm.Position);
		WStr("{0} 0 obj\n", id);
		mXRefs[id] = xref;
		return id;
	}

	internal void BeginStream(Dictionary<string, object> dict, bool iCompress)
	{
		// Saving the current stream and dictionary lets streams nest: an image stream can be
		// opened while a page stream is open.
		mStmStack.Push((mStm, mStreamDict));
		if (iCompress)
		{
			dict["Filter"] = "/FlateDecode";
		}
		mStreamDict = dict;
		mStm = new MemoryStream();
	}

	static string Clr(Color32 rgb)
	{
		// Channels are scaled to 0..1; for example, (255, 128, 0) gives "1 0.501961 0".
		return $"{F(rgb.R / 255.0)} {F(rgb.G / 255.0)} {F(rgb.B / 255.0)}";
	}

	void DrawU3D(Figure figure, Bound2 dest)
	{
		var color = mFillColor;
		// The 3D data becomes a stream object with one default view whose background is the fill
		// colour. The annotation dictionary is kept on the current page and written as an object
		// in WriteEpilogue.
		var ldict = NewDict("Type", "/3DLightingScheme", "Subtype", "/CAD");
		var rdict = NewDict("Type", "/3DRenderMode", "Subtype", "/SolidOutline");
		byte[] data = figure.Data;
		string bgClr = "[" + Clr(color) + "]";
		var bgdict = NewDict("Type", "/3DBG", "C", bgClr);
		var dict = NewDict("Type", "/3DView", "XN", "(Default View)", "IN", "(Default View)", "MS", "/U3D",
			"LS", ldict, "BG", bgdict, "RM", rdict);
		var vlist = new List<Dictionary<string, object>> { dict };
		dict = NewDict("Type", "/3D", "Subtype", "/U3D", "VA", vlist, "DV", "(Default View)",
			"Length", data.Length);
		BeginStream(dict, true);
		mStm.Write(data, 0, data.Length);
		int stm = EndStream();

		string rect = $"[{F(dest.XMin)} {FY(dest.YMax)} {F(dest.XMax)} {FY(dest.YMin)}]";
		var adict = NewDict("A", "/PV", "TB", "false", "NP", "false");
		dict = NewDict("Type", "/Annot", "Subtype", "/3D", "Rect", rect, "Contents", "(A 3D View)",
			"3DA", adict, "3DD", R(stm));
		mPages.Final().Annots.Add(dict);
	}

	internal void EndObj()
	{
		WStr("endobj\n");
	}

	internal int EndStream()
	{
		// Compression happens here, before Length is set, so Length is the compressed size. The
		// object is then written to the main stream and the enclosing stream is restored.
		byte[] content = ((MemoryStream)mStm).ToArray();
		if (mStreamDict.ContainsKey("Filter"))
		{
			content = FlateCompress(content);
		}
		mStreamDict["Length"] = content.Length;
		mStm = mMainStm;
		int id = BeginObj();
		OutDict(mStreamDict);
		WStr("stream\n");
		mStm.Write(content, 0, content.Length);
		WStr("\nendstream\n");
		EndObj();
		(mStm, mStreamDict) = mStmStack.Pop();
		return id;
	}

	static string F(double f)
	{
		// Fixed six decimals in the invariant culture, with trailing zeros and a bare dot trimmed:
		// 2.5 becomes "2.5" and 3.0 becomes "3".
		string s = f.ToString("F6", CultureInfo.InvariantCulture);
		if (s.Contains('.'))
		{
			s = s.TrimEnd('0');
			if (s.EndsWith("."))
			{
				s = s[..^1];
			}
		}
		return s;
	}

	string FY(double f)
	{
		// Converts the top-down y used by callers into the bottom-up PDF y, using the page height.
		return F(myPage - f);
	}

	static byte[] FlateCompress(byte[] data)
	{
		using var mem = new MemoryStream();
		// FlateDecode expects zlib-wrapped data, so two header bytes precede the raw Deflate
		// output of DeflateStream.
		mem.WriteByte(120); //0x78
		mem.WriteByte(94); // 0x5E
		using (var comp = new DeflateStream(mem, CompressionMode.Compress))
		{
			comp.Write(data, 0, data.Length);
		}
		return mem.ToArray();
	}

	int GetFont()
	{
		if (midFont == -1)
		{
			var style = PDFFont.EStyle.Regular;
			if (mBold)
			{
				style |= PDFFont.EStyle.Bold;
			}
			if (mItalic)
			{
				style |= PDFFont.EStyle.Italic;
			}
			// Reuses an existing font with the same family and style; otherwise adds one. The
			// index becomes the font's resource name.
			for (midFont = 0; midFont < mFonts.Count; midFont++)
			{
				var font = mFonts[midFont];
				if (font.Family == mFontFamily && font.Style == style)
				{
					return midFont;
				}
			}
			midFont = mFonts.Count;
			mFonts.Add(new PDFFont(mFontFamily, style));
		}
		return midFont;
	}

	internal static Dictionary<string, object> NewDict(params object[] kvps)
	{
		var dict = new Dictionary<string, object>();
		// Arguments alternate key then value; a repeated key keeps its last value.
		for (int i = 0; i < kvps.Length; i += 2)
		{
			var key = (string)kvps[i];
			dict[key] = kvps[i + 1];
		}
		return dict;
	}

	internal void OutDict(Dictionary<string, object> dict)
	{
		WStr("<< ");
		foreach (var kvp in dict)
		{
			WStr("/" + kvp.Key + " ");
			WObj(kvp.Value);
			WStr("\n");
		}
		WStr(">> ");
	}

	void OutDicts(List<Dictionary<string, object>> dicts)
	{
		WStr("[ ");
		foreach (var dict in dicts)
		{
			OutDict(dict);
			WStr("\n");
		}
		WStr("] ");
	}

	void OutputDashArray()
	{
		if (!miOutputDashArray)
		{
			return;
		}
		// The flag is cleared first so the pattern is written only once per change. Lengths scale
		// by stroke width, so Dash at width 2 becomes [6 6].
		miOutputDashArray = false;
		double[] dash = mLType switch
		{
			ELType.Dot => [1.0, 1],
			ELType.Dash => [3.0, 3],
			ELType.DashDot => [3.0, 2, 1, 2],
			ELType.DashDotDot => [3.0, 2, 1, 2, 1, 2],
			ELType.Center => [6.0, 2, 2, 2],
			ELType.Dash2 => [6.0, 6],  // dash-dash space-space
			ELType.Border => [6.0, 1],
			ELType.Phantom => [6.0, 1, 3, 1],  // longer dash-tiny space-short dash-tiny space-space
			_ => BA.NoDoubles,
		};
		// note that the pattern is one element per dash, alternating dash and space
		for (int i = 0; i < dash.Length; i++)
		{
			// scale by pen width
			dash[i] *= mStrokeWidth;
		}
		WStr("[{0}] 0 d\n", string.Join(" ", dash.Select(F)));
	}

	internal static string R(int n)
	{
		return $"{n} 0 R";
	}

	/// <summary>
	/// Object numbers are list indexes. Entry 0 is the free-list head with generation 65535, so
	/// real objects start at 1.
	/// </summary>
	readonly List<PDFXRef> mXRefs = [new PDFXRef(0, 65535) { Type = 0 }];

	int ReserveObj()
	{
		int objNumber = mXRefs.Count;
		mXRefs.Add(new());
		return objNumber;
	}

	void WriteEpilogue()
	{
		// The page tree number is reserved first so every page can name its parent before the tree
		// object is written.
		int pid = ReserveObj();
		var kids = new List<int>();
		Dictionary<string, object> dict;
		foreach (var page in mPages)
		{
			dict = NewDict("Type", "/Page", "Parent", R(pid),
				"Contents", R(page.Content), "MediaBox", $"[0 0 {F(page.DXPage)} {F(page.DYPage)}]");
			var sbAnnots = new StringBuilder();
			foreach (var adict in page.Annots)
			{
				// Annotations become separate objects written before their page, which refers to
				// them by reference.
				int n = BeginObj();
				OutDict(adict);
				EndObj();
				sbAnnots.Append(R(n) + " ");
			}
			if (sbAnnots.Length > 0)
			{
				dict["Annots"] = "[ " + sbAnnots + "]";
			}
			kids.Add(BeginObj());
			OutDict(dict);
			EndObj();
		}
		var fonts = new Dictionary<string, object>();
		for (int i = 0; i < mFonts.Count; i++)
		{
			int fid = mFonts[i].Write(this);
			fonts["F" + i] = R(fid);
		}
		// Fonts and images are gathered once into resources on the page tree, which every page
		// inherits.
		var resources = NewDict("Font", fonts, "ProcSet", "[ /PDF /Text /ImageB /ImageC /ImageI ]");
		if (mImgXObjects.Count > 0)
		{
			var xobj = new Dictionary<string, object>();
			foreach (var name in mImgXObjects)
			{
				xobj[name.Key] = R(name.Value);
			}
			resources["XObject"] = xobj;
		}
		string kidlist = "[ ";
		foreach (int kid in kids)
		{
			kidlist += R(kid) + "\n";
		}
		kidlist += "] ";
		dict = NewDict("Type", "/Pages", "Count", kids.Count, "Resources", resources, "Kids", kidlist);
		BeginObj(pid);
		OutDict(dict);
		EndObj();
		dict = NewDict("Type", "/Catalog", "PageLayout", "/SinglePage", "Pages", R(pid));
		int rid = BeginObj();
		OutDict(dict);
		EndObj();
		// A placeholder row makes Size and Length count the cross-reference stream's own entry. It
		// is removed before EndStream, whose BeginObj reserves that same number and records the
		// real offset.
		mXRefs.Add(new PDFXRef(mStm.Length));
		dict = NewDict("Type", "/XRef", "Size", mXRefs.Count, "Root", R(rid),
			"W", "[1 4 4]", "Length", mXRefs.Count * (1 + 4 + 4));
		BeginStream(dict, false);
		foreach (var xref in mXRefs)
		{
			mStm.WriteByte((byte)xref.Type);
			WIntMSB((uint)xref.StmID);
			WIntMSB((uint)xref.ObjNo);
		}
		mXRefs.RemoveLast();
		int xid = EndStream();
		// startxref gives the byte offset of the cross-reference stream object.
		WStr("startxref\n{0}\n%%EOF\n", mXRefs[xid].Offset);
	}

	void WObj(object value)
	{
		if (value is Dictionary<string, object> dict)
		{
			OutDict(dict);
			return;
		}
		if (value is List<Dictionary<string, object>> dicts)
		{
			OutDicts(dicts);
			return;
		}
		// Other values, such as "/Page", "3 0 R" or numbers, are written as their text.
		WStr(value.ToString());
	}

	internal void WData(byte[] data)
	{
		mStm.Write(data, 0, data.Length);
	}

	internal void WStr(string text)
	{
		// Text is encoded as ASCII, so any non-ASCII character becomes '?'.
		byte[] bytes = Encoding.ASCII.GetBytes(text);
		mStm.Write(bytes, 0, bytes.Length);
	}

	void WStr(string fmt, params object[] args)
	{
		WStr(string.Format(fmt, args));
	}

	/// <summary>
	/// Fields are written big-endian, as cross-reference stream rows require.
	/// </summary>
	void WIntMSB(uint n)
	{
		mStm.WriteByte((byte)(n >> 24));
		mStm.WriteByte((byte)(n >> 16));
		mStm.WriteByte((byte)(n >> 8));
		mStm.WriteByte((byte)n);
	}

	Matrix mXfm = Matrix.Identity;
	readonly Stack<Matrix> mXfmStack = new();

	int midFont = -1;

	Color32 mOutFillColor = Color32.Black;

	/// <summary>
	/// Emits rg only on change. StartPage resets the cache to black, the PDF default, because each
	/// content stream starts fresh.
	/// </summary>
	Color32 OutFillColor
	{
		set
		{
			if (value == mOutFillColor)
			{
				return;
			}
			WStr("{0} rg\n", Clr(mOutFillColor = value));
		}
	}

	bool mBold, mItalic;
	ELCap mLineCap;
	ELJoin mLineJoin;
	ELType mLType;
	bool miOutputDashArray;
	int mPageNo;
	int mcImages;
	ETextAlign mAlignment = ETextAlign.TopLeft;
	Color32 mFillColor = Color32.Nil;
	string mFontFamily = "Times New Roman";
	float mFontSize = 10;
	float mStrokeWidth = 1;
	Color32 mStrokeColor = Color32.Black, mTextColor = Color32.Black;
	readonly List<PDFFont> mFonts = [];
	readonly Dictionary<string, int> mImgXObjects = new();
	readonly Stack<(Stream stm, Dictionary<string, object> dict)> mStmStack = new();
	readonly List<PDFPage> mPages = [];
	bool mDisposed;
	object? mItem;
	double myPage;
	readonly Stream mMainStm;
	Stream mStm;
	/// <summary>
	/// Holds the dictionary of the stream currently open; BeginStream assigns it.
	/// </summary>
	Dictionary<string, object> mStreamDict;
}
