/*
 * Reads a DXF drawing, text or binary, into a Drawing2 and fills a key dictionary with part data
 * such as name, material, thickness and unit. Next fetches one group code and value at a time.
 * Load gathers each object's groups into mDict until the next code-0 group, then passes the
 * finished object to MakeObject, which turns it into entities, layers, blocks, text styles or
 * dimension styles. AddEntity and AddPline apply visibility, extrusion mirroring, color, layer and
 * block ownership, and stitch consecutive plines. When reading ends, Load multiplies inch drawings
 * by 25.4, turns bend annotations into bendlines and runs the clean-up passes that the keys ask
 * for.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Flux
{
	public sealed class DXFReader : IDisposable
	{	Drawing2				mDwg;
		/// <summary>
		/// Text reader; it stays null for binary files, which use mBinStm instead.
		/// </summary>
		TextReader				mStm;
		readonly string			mFilename;
		BinaryReader			mBinStm;
		/// <summary>
		/// Group values of the object being read, keyed by group code. Repeating codes of
		/// multi-vertex entities hold a List; other codes hold the last value read. Load clears it
		/// at every code-0 group.
		/// </summary>
		Dictionary<int, object> mDict = new Dictionary<int, object>();
		/// <summary>
		/// Holds a POLYLINE's own groups while its VERTEX records are read, so that SEQEND can
		/// restore them for the closed flag, layer and color.
		/// </summary>
		Stack<Dictionary<int, object>>
								mDictStack = new Stack<Dictionary<int, object>>();
		/// <summary>
		/// Thickness given to bendlines. THK: text or outline-layer text sets it, and bend
		/// processing forces it to 1 while it is still below 1e-6.
		/// </summary>
		double					mThickness;
		/// <summary>
		/// Dimension overrides read from a DSTYLE extended-data block, keyed by DIMSTYLE group
		/// number. Load clears it together with mDict at each object.
		/// </summary>
		Dictionary<int, object> mDStyleDict = new Dictionary<int, object>();
		/// <summary>
		/// Color-index table shared by all readers, filled on the first ConvertACADColor call.
		/// </summary>
		static Color32[]		sACADColors;
		Dictionary<string, DStyle>	mDimStyles = new Dictionary<string, DStyle>();
		CancellationToken		mCancel;
		/// <summary>
		/// Value text of the current group. Binary values are turned into strings as well, so both
		/// formats go through the same parsing.
		/// </summary>
		string					mValue;
		/// <summary>
		/// Count of lines read, used in parse error messages. Only text mode advances it, by two
		/// for each group.
		/// </summary>
		int						mnLines;
		/// <summary>
		/// When set, the next call to Next returns the group already held in mnGroup and mValue
		/// instead of reading a new one.
		/// </summary>
		bool					miUnget;
		int						mnGroup;
		bool					miBinary;
		bool					miMacintosh;
		enum DType : byte		{ Bool, Int16, Int32, Int64, Double, String };
		/// <summary>
		/// Matches bend text of the form A&lt;angle&gt; R&lt;radius&gt; K&lt;factor&gt;. For
		/// example, "A90.00 R1.00 K0.25" yields groups 90.00, 1.00 and 0.25. Only the angle may
		/// carry a sign.
		/// </summary>
		static readonly Regex	sBend = new Regex(@"A([-+]?[0-9]*\.?[0-9]+)\s*R([0-9]*\.?[0-9]+)\s*K([0-9]*\.?[0-9]+)",
										RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
		/// <summary>
		/// Value type of each binary group code, filled by the static constructor. Codes that are
		/// not listed keep the enum's zero value, Bool.
		/// </summary>
		static readonly DType[]	GroupCodeTable = new DType[1072];
		List<Vertex>			mVertex = new List<Vertex>();
		Dictionary<string, Style>
								mStyles = new Dictionary<string, Style>();
		/// <summary>
		/// Set when a 1000 string reads DSTYLE, so that the next "{" in a 1002 group starts reading
		/// override pairs.
		/// </summary>
		bool					miDStyleOverride;
		/// <summary>
		/// No block is created for these names, so the entities inside them go to the top-level
		/// list.
		/// </summary>
		static readonly HashSet<string>	sSkipBlocks = new HashSet<string> {
											"*Model_Space",
											"*Paper_Space",
											"*Paper_Space0",
										};

		// Styles override non-dimensioning text style parameters	
		struct Style
		{	public string	Typeface;
			public double	Height;
			public double	Oblique;
			public double	XScale;	
		}

		// Vertex used for plines that turn out to be translated/temporary
		// dimension geometry
		struct Vertex
		{	public Point2		Pt;
			public int			Flags;
			public double		Bulge;
		}

		/// <summary>
		/// A dimension style. It is either a DIMSTYLE entry kept in mDimStyles or a default built
		/// from drawing settings; StylizeDim copies its values onto a dimension entity.
		/// </summary>
		class DStyle
		{	public string		Name;
			public int			LinDecimals, AngDecimals;
			public double		ArrowSize, Extend, Offset, TxtSize;
			public string		FontName;
			public Sheaf.EDimTextPos	TxtPos;

			/// <summary>
			/// Without settings, the global drawing settings supply the defaults. Name starts
			/// empty, and FontName keeps the settings font because DIMSTYLE records never set it.
			/// </summary>
			public DStyle(DimSettings set = null)
			{	if( set == null )
					 set = FX.Settings.Dwg.Dim;
				LinDecimals = set.DimLinDecimals;
				AngDecimals = set.DimAngDecimals;
				ArrowSize = set.DimArrowSize;
				Extend = set.DimExtend;
				Offset = set.DimOffset;
				TxtSize = set.DimTxtSize;
				FontName = set.DimFontname;
				TxtPos = set.DimTxtPos;
				Name = "";
			}

			public void			StylizeDim(E2Dimension ed)
			{	ed.ArrowSize = ArrowSize;
				ed.Extend = Extend;
				ed.Offset = Offset;
				ed.LinDecimals = LinDecimals;
				ed.AngDecimals = AngDecimals;
				ed.TxtSize = TxtSize;
				ed.FontName = FontName;
				ed.TxtPos = TxtPos;
			}
		}

	//	End of declarations -------------------
	public DXFReader(string file, Dictionary<string, object> keys)
	:	this(File.OpenRead(file), keys)
	{
	}

	/// <summary>
	/// The order matters: the options are first read from keys into readonly fields, then the
	/// stream format is probed, and only then does Init use the chosen reader.
	/// </summary>
	public DXFReader(Stream stm, Dictionary<string, object> keys)
	{	mFilename = stm.GetFilename();
		// A null dictionary gets only a stitch threshold of 0.03. That is above the 1e-6 limit in
		// Init, so stitching is on by default.
		if( keys == null )
			keys = new Dictionary<string, object> {
				["StitchThreshold"] = 0.03f,
			};
		mKeys = keys;

		mWhiteToBlack = mKeys.Get<bool>("WhiteToBlack");
		mDarkenColors = mKeys.Get<bool>("DarkenColors");
		mStitchThreshold = mKeys.Get<float>("StitchThreshold");
		mPtTreatment = mKeys.Get<Sheaf.EPtEntityImport>("DXFImportPtTreatment");
		mSplineConversionMode = mKeys.Get<Sheaf.ESplineConvert>("SplineConversionMode");
		mSplineConversionStyle = mKeys.Get<Sheaf.ESplineDecurveStyle>("SplineConversionStyle");
		mSplineDecurvePitchErr = mKeys.Get<float>(mSplineConversionStyle == Sheaf.ESplineDecurveStyle.Fine 
													? "SplineDecurvePitch" 
													: "SplineDecurveError");
		mInteriorAngle = mKeys.Get<bool>("DXFInteriorAngle");
		mDXFUnit = mKeys.Get<EUnit>("DXFUnit");
		mIgnoreLayers = mKeys.Get<bool>("IgnoreLayers");
		mRotateHorizontal = mKeys.Get<bool>("RotateHorizontal");

		// Outside testing, the material starts as "NONE" so that MATERIAL: bend data can replace
		// it later.
		if( !BA.Testing )
			keys["MatlName"] = "NONE";

		// A seekable stream is probed first. If its first 18 bytes match the binary DXF signature,
		// binary mode is used and reading resumes at offset 22; otherwise the stream is rewound
		// and read as text.
		if( stm.CanSeek )
		{	byte[]	buf = new byte[18];
			stm.Read(buf, 0, buf.Length);
			if( Encoding.ASCII.GetString(buf) == "AutoCAD Binary DXF" )
			{	miBinary = true;
				mBinStm = new BinaryReader(stm);
				mBinStm.BaseStream.Seek(22, SeekOrigin.Begin);
			}
			else
			{	stm.Position = 0;
				// leaveOpen is true, so disposing this probe reader leaves stm usable. The probe
				// reads three lines. An empty second line followed by SECTION marks a file with a
				// blank line after every code and value, and Next then skips those lines.
				using( var r = new StreamReader(stm, Encoding.Default, false, 1024, true) )
					{	r.ReadLine();
						string	s = r.ReadLine(),
								s2 = r.ReadLine();
						miMacintosh = s == "" && s2 == "SECTION";
					}
				stm.Position = 0;

				mStm = new StreamReader(stm, false);
			}
		}
		else
			mStm = new StreamReader(stm, false);

		Init();
	}
	
	/// <summary>
	/// Each pair of numbers given to Set is an inclusive range. For example, 290, 299 marks ten
	/// codes as Bool.
	/// </summary>
	static DXFReader()
	{	Set(DType.Bool,		290, 299);
		Set(DType.Int16,	60, 79, 170, 179, 270, 289,
							370, 389, 400, 409, 1060, 1070);
		Set(DType.Int32,	90, 99, 420, 429, 440, 449, 1071, 1071);
		Set(DType.Int64,	160, 169, 450, 459);
		Set(DType.Double,	10, 59, 110, 149, 210, 220, 230, 239,
							460, 469, 1010, 1059);
		Set(DType.String,	0, 9, 300, 369, 390, 399, 410, 419,
							430, 439, 470, 481, 999, 1009, 100, 100, 102, 102, 105, 105);
	}

	/// <summary>
	/// Convert an AutoCAD color index to an RGB value
	/// </summary>
	public static Color32 ConvertACADColor(int nColor, bool whiteToBlack, bool darken)
	{	if( nColor.In(-2, -1) )
			return Color32.Nil;

		// For example, -7 becomes 7, so a negative layer color still finds its entry. Values above
		// 255 wrap through the mask, so 256 becomes 0.
		nColor = Math.Abs(nColor) & 0xff;	//	0..255
		// The table is read from a resource on first use. Each line is parsed as a hex number and
		// OR-ed with 0xFF000000 to make it opaque; lines past 256 are ignored.
		if( sACADColors == null )
		{	sACADColors = new Color32[256];
			using( Stream stm = BA.OpenRead("wad:io/dxf/acadcolors.txt") )
			{	List<string>	lines = stm.ReadAllLines();
				for( int i = 0; i < lines.Count; i++ )
				{	if( i == 256 )
						break;
					uint	u = uint.Parse(lines[i], System.Globalization.NumberStyles.HexNumber) | 0xFF000000;
					sACADColors[i] = new Color32(u);
				}
			}
		}

		Color32	clr = sACADColors[nColor];
		// White turns black only when asked, and darkening runs after that step, so white can end
		// up as a darkened black.
		if( clr == Color32.White && whiteToBlack )
			clr = Color32.Black;
		if( darken )
			clr = clr.Darkened();

		return clr;
	}

	/// <summary>
	/// Disposes whichever reader the constructor created. Load calls it before returning.
	/// </summary>
	public void Dispose()
	{	mStm?.Dispose();
		mBinStm?.Dispose();
	}

	/// <summary>
	/// The token is kept so that Load can stop at the next code-0 group and return null. It also
	/// goes to StartNew, so a token that is already cancelled keeps the task from starting.
	/// </summary>
	public Task<Drawing2> LoadAsync(CancellationToken cancel)
	{	mCancel = cancel;
		return Task.Factory.StartNew<Drawing2>(Load, cancel);
	}

	public Drawing2 Load()
	{	mDwg = new Drawing2();
		// Unless layers are ignored, the drawing's layers are cleared so that the file's LAYER
		// records define them. If the file gives none, layer "0" is added after reading.
		if( !mIgnoreLayers )
			mDwg.Layers.Clear();
		string	type = null;
		// An object is built only when the next code-0 group arrives, so MakeObject always sees a
		// complete record. The last object before an entity-section ENDSEC is built when that
		// ENDSEC is reached.
		while( Next() )
		{	if( mnGroup == 0 )
			{	if( mCancel.IsCancellationRequested )
					return null;
				if( type != null )
					MakeObject(type);	
				type = mValue;
				mDict.Clear();
				mDStyleDict.Clear();
				if( miEntitySection && type == "ENDSEC" )
					miFinished = true;
				if( miFinished )
					break;
			}
			else
				switch( mnGroup )
				{	case 47:		//	AutoCAD 2018
					case 48:		//	AutoCAD 2018
					// Codes 47, 48 and 140 are stored only inside DIMSTYLE records, where 140
					// becomes the style's text size.
					case 140:		//	For DIMSTYLE
						if( type == "DIMSTYLE" )
							mDict[mnGroup] = GetD();
						break;
					case 1:
					case 2:
					case 3:
					case 6:
					case 7:
						mDict[mnGroup] = mValue;
						// ProcessHeader consumes the HEADER and leaves its closing code-0 group
						// for this loop. type becomes null, so no SECTION object is built for the
						// header.
						if( type == "SECTION" && mValue == "HEADER" )
						{	ProcessHeader();
							type = null;
							mDict.Clear();
						}
						// ENTITIES clears mBlock, so the entities that follow go to the top-level
						// list rather than into the last block.
						if( type == "SECTION" && mValue == "ENTITIES" )
							mBlock = null;
						break;
					case 8:
						mDict[8] = DXFTextCleaner.Clean(mValue);
						break;
					case 62: // Layer
						// BYLAYER and BYBLOCK become -1 and -2, which ConvertACADColor maps to
						// Color32.Nil. Any other text is parsed as an integer.
						mDict[mnGroup] = mValue switch {
							"BYLAYER" => -1,
							"BYBLOCK" => -2,
							_ => mnValue
						};
						break;
					case 60:
					case 70:
					case 71:
					case 74:
					case 75:
					case 77:  // Added by AutoCAD 2018
						mDict[mnGroup] = mnValue;
						break;
					// In a HATCH, 72 and 73 repeat for each loop or edge. They are collected into
					// lists that MakeObject consumes from the front.
					case 72:
					case 73:
						if( type == "HATCH" )
						{	if( !Have(mnGroup) )
								mDict[mnGroup] = new List<int>();
							Get<List<int>>(mnGroup).Add(mnValue);
						}
						else
							mDict[mnGroup] = mnValue;
						break;
					case 10:
					case 11:
					case 20:
					case 21:
					case 42:
						// For these entities, coordinates and bulges are collected in order.
						// Before each new 10 is stored, the bulge list is padded with zeros so
						// that a vertex without its own 42 still gets a slot. For example, with
						// vertex A lacking a bulge and vertex B having 0.5, B's 10 pads the 42
						// list to [0], and B's bulge then makes it [0, 0.5].
						if( type.In("LWPOLYLINE", "LEADER", "SPLINE", "HATCH") )
						{	if( !Have(mnGroup) )
								mDict[mnGroup] = new List<double>();
							if( mnGroup == 10 )
								NormalizeBulges();
							Get<List<double>>(mnGroup).Add(mfValue);
						}
						else
							mDict[mnGroup] = GetD();
						break;
					case 40:
					case 41:
						// Spline knots and weights, and hatch radii or axis ratios, repeat, so
						// they are collected into lists.
						if( type.In("SPLINE", "HATCH") )
						{	if( !Have(mnGroup) )
								mDict[mnGroup] = new List<double>();
							Get<List<double>>(mnGroup).Add(mfValue);
						}
						else
							mDict[mnGroup] = GetD();
						break;
					case 12:
					case 13:
					case 14:
					case 15:
					case 16:
					case 17:
					case 22:
					case 23:
					case 24:
					case 25:
					case 26:
					case 27:
					case 43:
					case 44:
					case 45:
					case 53:	//	Dimension rotation (degrees)
					case 210:
					case 220:
					case 230:
						mDict[mnGroup] = GetD();
						break;
					case 50: // Angle
					case 51: // Angle
						// Each hatch arc or ellipse edge carries its own start and end angles,
						// collected in order.
						if( type == "HATCH" )
						{	if( !Have(mnGroup) )
								mDict[mnGroup] = new List<double>();
							Get<List<double>>(mnGroup).Add(mfValue);
						}
						else
							mDict[mnGroup] = GetD();
						break;
					case 49:	//	Repeated doubles (only for knowns)
						if( !Have(49) )
							mDict[49] = new List<double>();
						Get<List<double>>(49).Add(mfValue);
						break;

					case 91:
					case 92:
					case 93:
						// A hatch gives a boundary type (92) and a count (93) for each of its
						// loops, so these are gathered into lists.
						if( type == "HATCH" && mnGroup != 91 )
						{	if( !Have(mnGroup) )
								mDict[mnGroup] = new List<int>();
							Get<List<int>>(mnGroup).Add(mValue.ToInt());
						}
						else
							mDict[mnGroup] = mValue.ToInt();
						break;

					// Subclass markers are kept only for DIMENSION, where they select the
					// dimension kind.
					case 100:
						if( type == "DIMENSION" )
						{	if( !Have(mnGroup) )
								mDict[mnGroup] = new List<string>();
							Get<List<string>>(mnGroup).Add(mValue);
						}
						break;
			
					case 1000:
						// Extended-data strings accumulate here. AttachBendData later reads them
						// as BEND_ANGLE:, THICKNESS: and similar entries.
						if( !Have(mnGroup) )
							mDict[mnGroup] = new List<string>();
						Get<List<string>>(mnGroup).Add(mValue);
						if( mValue == "DSTYLE" )
							miDStyleOverride = true;
						break;

					case 1002:
						// The DSTYLE block is read straight from the stream. Groups alternate
						// between an integer key and its value until a "}" value appears. The
						// value's type follows its group code: 1040 gives a double, 1070 an
						// integer, anything else text. A key that is not an integer throws
						// FileParseException.
						if( miDStyleOverride && mValue == "{" )
						{	bool	bKeyNotValue = true;
							int		key=-1;
							while( true )
							{	Next();
								if( mValue == "}" )
									break;
								if( bKeyNotValue )
								{	if( !int.TryParse(mValue, out key) )
										throw new FileParseException(mFilename, mnLines, 0, "Expected integer");
								}
								else
									mDStyleDict[key] = mnGroup switch {
										1040 	=> mValue.ToDouble(),
										1070    => mValue.ToInt(),
										_		=> mValue
									};
								bKeyNotValue = !bKeyNotValue;
							}
							miDStyleOverride = false;
						}
						break;
				}
		}
		if( mScaleFactor != 1 )
		{	var xfm = Matrix2.Scaling(mScaleFactor);
			foreach( Entity2 ent in mEntities )
				ent.XForm(xfm);
		}

		if( mDwg.Layers.Count == 0 )
			mDwg.Layers.Add(new Layer2("0", Color32.Black));

		// Thumbnails skip bend detection and every clean-up pass. Bend text is searched only when
		// ProcessCycad added no bendline.
		bool	bThumb = mKeys.Get<bool>("Thumbnail");
		if( !bThumb )
		{	if( !ProcessCycad() )
				ProcessBendText();
		}
		// Bend processing edits mEntities directly, so it runs before the entities join the
		// drawing.
		mDwg.Entities.AddRange(mEntities);

		if( !bThumb )
		{	if( mKeys.Get<bool>("ExplodeBlock2D") )
				mDwg.ExplodeAllBlocks();
			if( mKeys.Get<bool>("DeleteOverlaps") )
				mDwg.RemoveDuplicates();
			if( mStitching )
				mDwg.StitchEntities(false);
			if( mPtTreatment == Sheaf.EPtEntityImport.SkipPtOnPlines )
				mDwg.RemovePointsOnPline(epsilon:.001);
			if( mKeys.Get<bool>("RemoveNarrowSlits") )
				mDwg.RemoveSlits();
		}

		// When only one layer is used, the first entity's layer becomes the current layer.
		if( !mDwg.MultipleLayersUsed && mDwg.Entities.Count > 0 && mDwg.Entities[0].Layer != null )
			mDwg.CurrentLayer = mDwg.Entities[0].Layer;

		if( mRotateHorizontal )
			mDwg.RotateHorizontal(afterImport:true);

		Dispose();

		// A Thickness key always exists afterward; it is 0 when nothing set it.
		if( !mKeys.ContainsKey("Thickness") )
			mKeys["Thickness"] = 0d;
		return mDwg;
	}
		
	/// <summary>
	/// Load a drawing from a DXF file
	/// </summary>
	public static Drawing2 Load(string filename, Dictionary<string, object> keys=null)
	{	using( var dxfr = new DXFReader(filename, keys) )
			return dxfr.Load();
	}

	/// <summary>
	/// Inch drawings are multiplied by 25.4; every other unit keeps the values as read.
	/// </summary>
	double mScaleFactor
	{	get
		{	if( mDXFUnit == EUnit.Inch )
				return 25.4;
			return 1;
		}
	}

	/// <summary>
	/// An entity with group 60 equal to 1 is dropped. An extrusion Z of -1 in group 230 gets a
	/// horizontal mirror unless the caller already applied it. With layers ignored, every entity
	/// goes black onto the first layer. Otherwise the color comes from 62, defaulting to -1 (which
	/// gives Nil), and GetLayer supplies the layer by name. While a block definition is open, the
	/// entity joins that block.
	/// </summary>
	void AddEntity(Entity2 ent, bool iAlreadyMirrored=false)
	{	if( Get<int>(60) == 1 )	//	Invisible
			return;

		if(	!iAlreadyMirrored
		&&	Get<double>(230).EQ(-1) )
			ent.XForm(Matrix2.HMirror);

		if( mIgnoreLayers )
		{	ent.Color = Color32.Black;
			ent.Layer = mDwg.Layers[0];
		}
		else
		{	ent.Color = ConvertACADColor(Get(62,-1), mWhiteToBlack, mDarkenColors);
			string	layer = Get<string>(8);
			if( layer == null )
				ent.Layer = mDwg.Layers[0];
			else
				ent.Layer = mDwg.GetLayer(layer, ent.Color);
		}
		if( mBlock != null )
			mBlock.Entities.Add(ent);
		else
			mEntities.Add(ent);
	}

	/// <summary>
	/// Add a text entity and pick up part data written as text
	/// </summary>
	void AddText(E2Text text)
	{	if( string.IsNullOrWhiteSpace(text.Text) )
			return;
		AddEntity(text);
		string	str = text.Text;
		double	thick = 0;
		// The prefixes PN:, RM:, RV:, GANG:, NM: and THK: set part keys. For example, "GANG:0"
		// stores 1 because the count is kept at least 1. "THK:0.125" is below 0.5, so it is taken
		// as inches and stored as 3.175.
		if( str.StartsWith("PN:") )
			mKeys["Name"] = str.Substring(3, str.Length - 3).Trim();
		if( str.StartsWith("RM:") )
			mKeys["MatlName"] = str.Substring(3, str.Length - 3).Trim();
		if( str.StartsWith("RV:") )
			mKeys["Revision"] = str.Substring(3, str.Length - 3).Trim();
		if( str.StartsWith("GANG:") )
			mKeys["GangCount"] = Math.Max(str.Substring(5, str.Length - 5).ToInt(), 1);
		if( str.StartsWith("NM:") )
			mKeys["Author"] = str.Substring(3, str.Length - 3).Trim();
		if( str.StartsWith("THK:") )
		{	thick = str.Substring(4, str.Length - 4).ToDouble();
			if( thick < 0.5 )	//	Inches
				thick *= 25.4;
		}
		if( thick > 0 )
			mKeys["Thickness"] = mThickness = thick;
	}

	/// <summary>
	/// Top-level entities. They join the drawing only after bend processing.
	/// </summary>
	List<Entity2>			mEntities = new List<Entity2>();
	int						mcPoints;
	/// <summary>
	/// miEntitySection is true inside the ENTITIES section; miFinished stops Load once that section
	/// ends.
	/// </summary>
	bool					miEntitySection, miFinished;
	bool					mStitching;
	EUnit					mDXFUnit;
	readonly double			mStitchThreshold;
	readonly bool			mIgnoreLayers;
	readonly bool			mWhiteToBlack;
	readonly bool			mInteriorAngle;
	readonly bool			mDarkenColors;
	readonly bool			mRotateHorizontal;
	Pline					mPline;
	/// <summary>
	/// Block that receives new entities while a BLOCK definition is open; null otherwise.
	/// </summary>
	Block2					mBlock;
	readonly Sheaf.EPtEntityImport	mPtTreatment;
	readonly Sheaf.ESplineConvert	mSplineConversionMode;
	readonly Sheaf.ESplineDecurveStyle	mSplineConversionStyle;
	readonly double			mSplineDecurvePitchErr;
	readonly Dictionary<string, object>	mKeys;

	void AddPline(E2Pline pline, bool iAlreadyMirrored = false)
	{	//	This hack detects bad geometry from Revit. Revit writes some
		//	very long vertex runs in a LWPOLYLINE.
		Bound2	b = pline.Pline.Bound;
		if( b.XMin > 1e+15 || b.XMax < -1e+15 || b.YMin > 1e+15 || b.YMax < -1e+15 )
			return;

		// With stitching on, mirroring is applied here before AddEntity, so the comparison uses
		// the final shape. The new pline is added first. If the entity before it in the same list
		// is a pline with the same layer and color, TryAppend tries to join the new one onto it,
		// and on success the new entry is removed again.
		if( mStitching )
		{	IList<Entity2>	ents = (mBlock == null) ? mEntities : mBlock.Entities;
			E2Pline			prev = ents.Count > 0 ? ents.Final() as E2Pline : null;

			if(	!iAlreadyMirrored
			&&	Get<double>(230).EQ(-1) )
				pline.XForm(Matrix2.HMirror);
			AddEntity(pline, true);
			if( prev != null && prev.Layer == pline.Layer && prev.Color == pline.Color  )
			{	prev.Pline.IsFrozen = false;
				if( prev.Pline.TryAppend(pline.Pline, 1e-6, 1e-3) )
					ents.RemoveLast();
				prev.Pline.IsFrozen = true;
			}
		}
		else
			AddEntity(pline, iAlreadyMirrored);
	}

	/// <summary>
	/// Add spec'd data onto a bendline basis
	/// </summary>
	E2Bendline AttachBendData(Pline p)
	{	if( Have(1000) )
		{	List<string>	strs = Get<List<string>>(1000);
			// Returns null unless some 1000 string starts with BEND_ANGLE: or TC_BEND_ANGLE:. In
			// that case the two end points become a bendline with zero angle, the current
			// thickness and NaN for the last two values, and each string then fills in one
			// property.
			if( strs.Any(a => a.StartsWith("BEND_ANGLE:")
						   || a.StartsWith("TC_BEND_ANGLE:")) )
			{	Point2[]	pts = { p.P1, p.P2 };
				var			bdl = new E2Bendline(pts, 0, mThickness, double.NaN, double.NaN);
				foreach( string _str in strs )
				{	string	str = _str;
					// Stripping TC_ makes its entries go through the same checks as the plain
					// ones.
					if( str.StartsWith("TC_") )
						str = str.Substring(3, str.Length - 3);

					if( str.StartsWith("BEND_ANGLE:") )
					{	double onion = str.Substring(11, str.Length - 11)
											.ToDouble();
						// Angles outside ±360 are divided by 3600. For example, 324000 becomes 90
						// degrees.
						if( onion < -360 || onion > 360 )
							onion /= 3600;
						bdl.Angle = onion.D2R();
						// Interior mode replaces the angle with its supplement and keeps the sign:
						// 60 degrees becomes 120, and -60 becomes -120.
						if( mInteriorAngle )
							bdl.Angle = (Math.PI - Math.Abs(bdl.Angle)) 
										* Geo.Sign(bdl.Angle);
						}
					if( str.StartsWith("MATERIAL:") )
					{	string	matl = mKeys.Get<string>("MatlName");
						// A material that is already known is kept; only a blank or "NONE"
						// material is replaced.
						if( matl.IsBlank() || matl.EqualsIC("NONE") )
							mKeys["MatlName"] = str.Substring(9, str.Length - 9).Trim();
					}
					else if( str.StartsWith("THICKNESS:") )
                    {	if( !mKeys.ContainsKey("Thickness") )
							mKeys["Thickness"] = str.Substring(10, str.Length - 10).ToDouble()
													* mScaleFactor;
						// Each bendline keeps its own scaled thickness, while the part key just
						// above is set only by the first THICKNESS: entry.
						bdl.Thickness = str.Substring(10, str.Length - 10).ToDouble() * mScaleFactor;
					}
					else if( str.StartsWith("BEND_RADIUS:") )
						 bdl.Radius = str.Substring(12, str.Length - 12).ToDouble() * mScaleFactor;
                    else if( str.StartsWith("BEND_FACTOR:") )
						bdl.Deduction = Math.Abs(str.Substring(12, str.Length - 12).ToDouble()) * mScaleFactor;
                    else if( str.StartsWith("BEND_DIE_ID:") )
						 bdl.DieName = str.Substring(12, str.Length - 12).Trim();
					else if( str.StartsWith("BEND_PISTON_ID:") )
						bdl.PunchName = str.Substring(15, str.Length - 15).Trim();
                    else if( str.StartsWith("K_FACTOR:") )
						bdl.KFactor = str.Substring(9, str.Length - 9).ToDouble();
					else if( str.StartsWith("BUMP_COUNT:") )
						bdl.BumpCount = (short)str.Substring(11, str.Length - 11).ToInt();
					else if( str.StartsWith("PUNCH:") )
						bdl.PunchName = str.Substring(6, str.Length - 6);
					else if( str.StartsWith("DIE:") )
						bdl.DieName = str.Substring(4, str.Length - 4);
                }
				return bdl;
            }
        }
		return null;
    }

    // Methods for retrieving value for a given group code

	double GetD()
	{	return mValue.ToDouble();
	}

	// Method to retrieve a 2D point spread across two keys
	Point2 GetP(int n)
	{	return new Point2(Get<double>(n),
						  Get<double>(n + 10));
	}

	/// <summary>
	/// Returns default(T) both when the code is absent and when it holds another type. For example,
	/// Get&lt;double&gt; on a code stored as a List&lt;double&gt; gives 0.
	/// </summary>
	T Get<T>(int n)
	{	if( !mDict.TryGetValue(n, out object val) )
			return default(T);
		return val is T t ? t : default(T);
	}

	/// <summary>
	/// The fallback applies only when the code is absent. A value that is present but cannot be
	/// cast to T gives default(T), not the fallback.
	/// </summary>
	T Get<T>(int n, T fallback)
	{	if( !mDict.TryGetValue(n, out object val) )
			return fallback;
		try
		{	return (T)val;
		}
		catch
		{	return default(T);
		}
	}

	bool Have(int n)
	{	return mDict.ContainsKey(n);
	}

	/// <summary>
	/// Additional variable initialization
	/// </summary>
	void Init()
	{	string	filename = mStm == null ? mBinStm.GetFilename() : mStm.GetFilename();
		// The filename comes from whichever reader the constructor created, so Init runs after the
		// format probe.
		mKeys["SrcFilename"] = filename;
		mKeys["Src3D"] = false;
		mKeys["SrcTimestamp"] = FX.GetFileTime(filename);
		mKeys["Name"] = Path.GetFileNameWithoutExtension(FX.SanitizeFilename(filename));

		// Stitching is enabled for any threshold above 1e-6.
		mStitching = mStitchThreshold > 1e-6;
	}

	// Decode an object group
	void MakeObject(string type)
	{	if( type == null )
			return;
		// Builds the object whose groups are held in mDict. GetP(n) pairs code n as X with code n
		// + 10 as Y. Unknown types are ignored.
		switch( type )
		{	case "ARC":
			{	var pt = GetP(10);
				var rad = Get<double>(40);
				var p1 = pt.RadialMove(rad, Get<double>(50).D2R());
				var p2 = pt.RadialMove(rad, Get<double>(51).D2R());
				var p = new Pline();
				p.Add(p1, pt, true).Add(p2);
				AddPline(new E2Pline(p));
				break;
			}

			// Entities that follow go into mBlock until ENDBLK. A skipped name leaves mBlock
			// unchanged.
			case "BLOCK":
			{	string	blockName = Get<string>(2);
				if( sSkipBlocks.Contains(blockName) )
					break;
				mBlock = new Block2(Get<string>(2), GetP(10), null);
				mDwg.Blocks.Add(mBlock);
				break;
			}

			case "CIRCLE":
			{	var c = Pline.MakeCircle(GetP(10), Get<double>(40));
				AddPline(new E2Pline(c));
				break;
			}

			// A named dimension first becomes a block-based E2Dimension. If the block is unknown,
			// it is built from the name alone; a known but empty block gives no dimension.
			case "DIMENSION":
			{	var dimname = Get<string>(2);
				E2Dimension		dim = null;
				if( dimname != null )
				{	var block = mDwg.GetBlock(dimname);
					if( block == null )
						dim = new E2Dimension(dimname, GetP(12));
					else if( block.Entities.Count > 0 )
						dim = new E2Dimension(block) {
								InsPt = GetP(12),
							};
				}
				var codes = Get<List<string>>(100);
				// With the AcDbFluxDim marker present, the other subclass markers choose a
				// specific dimension type that replaces the block-based one. For the angular type,
				// flag 75 equal to 1 selects the three-point form; otherwise points 16 and 17 are
				// used as well.
				if( (codes != null) && codes.Contains("AcDbFluxDim") )
				{	string	val = Get<string>(1);
					if( val != null )
						val = DXFTextCleaner.Clean(val).Replace('~', '|');  //	Pipe character cannot be used
					foreach( var code in codes )
						switch( code )
						{	case "AcDb3PointAngularDimension":
								if( Get<int>(75) == 1 )
									dim = new E2DimAngle(GetP(15),
										GetP(13), GetP(14),
										GetP(11),
										val, true, true);
								else
									dim = new E2DimAngle(GetP(15),
										GetP(13), GetP(14), GetP(16),
										GetP(17), GetP(11),
										val, false, true);
								break;
							case "AcDbRotatedDimension":
								dim = new E2Dim2P(GetP(13), GetP(14),
													GetP(11),
													Get<double>(50).D2R(),
													val);
								break;
							case "AcDbOrdinateDimension":
								dim = new E2DimOrd(GetP(14), GetP(13), GetP(11), Get<double>(53).D2R(),
													val, ETextAlign.CenterCenter);
								break;
							case "AcDbCalloutDimension":
								dim = new E2DimCallout(GetP(13), GetP(14), val);
								break;
							case "AcDbRadialDimension":
							case "AcDbDiametricDimension":
							{	bool	isDiameter = code == "AcDbDiametricDimension";
								// For a diameter the center is the midpoint of 10 and 15; for a
								// radius it is 10. The leader points outward when 11 lies beyond
								// the radius. For example, center (0,0), 15 at (5,0) and 11 at
								// (8,0) give radius 5, an outward leader and an end point at
								// (6,0).
								var kind = isDiameter ? E2DimRad.EKind.Diameter
														 : E2DimRad.EKind.Radius;
								var pt0 = GetP(15);
								var pt2 = isDiameter ? GetP(10).Midpoint(pt0)
													    : GetP(10);
								var rad = pt2.DistTo(pt0);
								bool radleader = pt2.DistTo(GetP(11)) > rad+1e-6;
								var endpt = pt0.RadialMove(radleader ? 1 : -1,
										pt2.AngleTo(pt0));
								dim = new E2DimRad(pt2, rad, endpt, kind,
										val,
										Get<int>(75) == 1);
							}
								break;
						}
				}
				if( dim == null )
					break;
				//Style stuff
				DStyle style = new DStyle(mDwg.DimSettings);
				// Styling starts from the drawing's settings, or from the DIMSTYLE named in group
				// 3. DSTYLE overrides, keyed by DIMSTYLE group numbers, then replace single
				// values.
				if( Get<string>(3) != null )
					style = mDimStyles[Get<string>(3)];
        
				if( mDStyleDict.Count > 0 )
				{	var _styles = mDStyleDict;
					if( _styles.ContainsKey(41) ) 
						style.ArrowSize = BA.Convert<double>(_styles[41]);
					if( _styles.ContainsKey(42) )
						style.Offset = BA.Convert<double>(_styles[42]);
					if( _styles.ContainsKey(44) )
						style.Extend = BA.Convert<double>(_styles[44]);
					if( _styles.ContainsKey(77) )
						style.TxtPos = (Sheaf.EDimTextPos)BA.Convert<int>(_styles[77]);
					if( _styles.ContainsKey(271) )
						style.LinDecimals = BA.Convert<int>(_styles[271]);
					if( _styles.ContainsKey(179) )
						style.AngDecimals = BA.Convert<int>(_styles[179]);
					if( _styles.ContainsKey(140) )
						style.TxtSize = BA.Convert<double>(_styles[140]);
				}

				style.StylizeDim(dim);

				AddEntity(dim);
				break;
			}

			// Stored by name for later dimensions. Fields missing from the record read as zero.
			case "DIMSTYLE":
			{	var _style = new DStyle() {	Name = Get<string>(2),
											ArrowSize	= Get<double>(41),
											Offset		= Get<double>(42),
											Extend		= Get<double>(44),
											LinDecimals	= Get<int>(271),
											AngDecimals	= Get<int>(179),
											TxtSize		= Get<double>(140),
                							TxtPos		= Get<Sheaf.EDimTextPos>(77),
                                            };
				mDimStyles[_style.Name] = _style;
				break;
			}

			case "ELLIPSE":
			{	var cen = GetP(10);
				var majend = GetP(11);
				var endpt = majend.Move(cen.X, cen.Y);
				var majrad = Get<double>(41);
				var startAngle = Get<double>(42);
				var majlen = cen.DistTo(endpt);
				var minrad = majlen * Get<double>(40);
				bool flip = Get<double>(230).EQ(-1);

				// End parameters below the start are raised by 2π until they pass the start. The
				// step count is the span divided by 5 degrees, with at least 4: a span of π gives
				// 36 steps.
				while( startAngle < majrad )
					startAngle += 2 * Math.PI;
				int	steps = (int) Math.Max(4, (startAngle - majrad) / (Math.PI / 36));  //5 deg
				double inc = (startAngle - majrad) / steps;
				double ang = cen.AngleTo(endpt);
				Pline	pl = new Pline();
				// Each point lies on an axis-aligned ellipse, with Y negated when the extrusion Z
				// is -1. It is then rotated by the major axis angle and moved to the center, and
				// the pline is passed on as already mirrored. For example, center (0,0), major end
				// (10,0), ratio 0.5 and parameters 0 to π give 37 points, from (10,0) through
				// (0,5) to (-10,0).
				for( int l = 0; l <= steps; l++ )
				{   double angle = majrad + (inc * l);
					majend = new Point2(majlen * Math.Cos(angle),
											minrad * Math.Sin(angle) * (flip ? -1 : 1));
					endpt = majend.Rotate(ang);
					endpt = endpt.Move(cen.X, cen.Y);
					pl.Add(endpt);
				}
				AddPline(new E2Pline(pl), true);
				break;
			}

			case "ENDBLK":	//	End of a block
				// Entities after this go to the top-level list again.
				mBlock = null;
				break;

			case "ENDSEC":	//	End of a section
				if( !miEntitySection )
					break;
				miFinished = true;
				break;

			// Group 91 gives the loop count, and the first collected 10/20 pair is dropped before
			// the loops take their points. Each loop's 92 flags and 93 count are read by loop
			// index. The 72, 73, 40, 50 and 51 lists are consumed from the front across all loops.
			case "HATCH":
			{	int nloops = Get<int>(91);
				// The points are read once for all loops; each loop takes its own from the front.
				List<Point2>	endPts = Get<List<double>>(10).Zip(Get<List<double>>(20),
															(x, y) => new Point2(x, y))
														.ToList();
				List<Point2>	ctlPts = Have(11)
									   ? Get<List<double>>(11).Zip(Get<List<double>>(21),
													(x, y) => new Point2(x, y))
																.ToList()
									   : null;
				endPts.RemoveFirst();
				for( int i = 0; i < nloops; i++ )
				{	var angle1 = Get<List<double>>(40, null);
					var angle2 = Get<List<double>>(50, null);
					var angle3 = Get<List<double>>(51, null);
					var isCCW  = Get<List<int>>(73, null);
					// Bit 2 of the 92 flags marks a polyline loop: it takes its closed flag from
					// 73 and its vertices from the next 93 points. For example, with 93 = 4, four
					// points are taken and removed. Other loops are edge lists, where 93 counts
					// the edges and 72 gives each edge's type.
					if( (Get<List<int>>(92)[i] & 2) != 0 )
					{	Get<List<int>>(72).RemoveFirst();	// its has-bulge flag
						var p = new Pline { IsClosed = isCCW.RemoveFirst() == 1 };
						int k = Get<List<int>>(93)[i];
						if( k < 0 || k > endPts.Count )
							throw new FileParseException(mFilename, mnLines, 0, "Invalid vertex count");
						p.AddM(endPts.Take(k));
						endPts.RemoveRange(0, k);
						AddPline(new E2Pline(p));
					}
					else
					{	var datatypes = Get<List<int>>(72);
						int datacount = Get<List<int>>(93)[i];
						// A line pairs the next 10 point with the next 11 point. An arc uses a 10
						// center, a 40 radius, 50 and 51 angles in degrees and a 73 direction. An
						// ellipse uses a 10 center, an 11 major end, a 40 ratio and 50/51 angles.
						// A spline takes 95 knots from the 40 list and 96 control points from the
						// 10 points.
						for( int datum = 0; datum < datacount; datum++ )
						{	var datatype = datatypes.RemoveFirst();
							switch( datatype )
							{	case 1:	//line
									if( !Have(11) )
										break;
									AddEntity(new E2Pline(Pline.MakeLine(endPts.RemoveFirst(),
																		 ctlPts.RemoveFirst()))
										);
									break;
								case 2:	//arc
								{	if( !Have(40) || !Have(50) || !Have(51) || !Have(73) || angle1.Count <= 0 )
										break;
									var c  = endPts.RemoveFirst();
									var r  = angle1.RemoveFirst();
									var p1 = c.RadialMove(r, angle2.RemoveFirst().D2R());
									var p2 = c.RadialMove(r, angle3.RemoveFirst().D2R());
									AddEntity(new E2Pline(Pline.MakeArc(p1, c, p2, isCCW.RemoveFirst() == 1)));
									break;
								}
								case 3:  // elliptical edge
								{	if( !Have(11) || !Have(50) || !Have(51) || !Have(73) )
										break;
									var cen = endPts.RemoveFirst();
									var majend = ctlPts.RemoveFirst();
									var endpt = majend.Move(cen.X, cen.Y);
									var majwid = cen.DistTo(endpt);
									var startAngle = angle2.RemoveFirst().D2R();
									var endAngle = angle3.RemoveFirst().D2R();
									var minwid = angle1.RemoveFirst() * majwid;
									while( endAngle < startAngle )
										endAngle += Math.PI;
									int	steps = (int) Math.Max(4, (endAngle - startAngle) / (Math.PI / 36));  //5 deg
									double inc = (endAngle - startAngle) / steps;
									double hang = cen.AngleTo(endpt);
									Pline	pl = new Pline();
									for( int l = 0; l <= steps; l++ )
									{	double angle = startAngle + (inc * l);
										majend = new Point2(majwid * Math.Cos(angle),
																minwid * Math.Sin(angle));
										endpt = majend.Rotate(hang);
										endpt = endpt.Move(cen.X, cen.Y);
										pl.Add(endpt);
									}
									AddPline(new E2Pline(pl), true);
									break;
								}
								case 4:
									// spline
									if( Have(40) && Have(95) && Have(96) )
									{	var nVals = Get<int>(95);
										var nPts = Get<int>(96);
										// Counts that exceed the remaining lists throw
										// FileParseException instead of reading past the end.
										if( nVals < 0 || nVals > angle1.Count || nPts < 0 || nPts > endPts.Count )
											throw new FileParseException(mFilename, mnLines, 0, "Invalid spline count");
										var knots = angle1.Take(nVals).ToList();
										angle1.RemoveRange(0, nVals);
										var cPts = endPts.Take(nPts).ToList();
										endPts.RemoveRange(0, nPts);
										// The weights, if present, are the whole 42 list.
										var wts = (Have(42)) ? Get<List<double>>(42) : null;
										var spline = new Spline2(cPts, knots, wts);
										AddEntity(new E2Spline(spline));
									}
									break;
							}
						}
					}
				}
				break;
			}

			case "INSERT":
			{	string blockname = Get<string>(2);
				if( blockname == null )
					break;
				// Missing scales default to 1, and the angle is converted from degrees.
				var	ins = new E2Insert(blockname) {
									Pt = GetP(10),
									XScale	= Get<double>(41, 1),
									YScale	= Get<double>(42, 1),
									Angle	= Get<double>(50).D2R(),
								};
				AddEntity(ins);
				break;
			}

			// A negative color index hides the layer, while ConvertACADColor still uses its
			// absolute value. Line type names match regardless of case, and any unknown name
			// becomes continuous. Bit 4 of group 70 locks the layer.
			case "LAYER":
			{	var index = Get<int>(62);
				var name = DXFTextCleaner.Clean(Get<string>(2));
				var color = ConvertACADColor(index, mWhiteToBlack, mDarkenColors);
				var layer = new Layer2(name, color);

				// Read optional LINE TYPE
				var linetype = Get<string>(6) ?? "";
				layer.LineType =
					linetype.ToUpper() switch {
		    			"HIDDEN"    => ELType.Hidden,
		    			"DASH"      => ELType.Dashed,
		    			"DASH2"     => ELType.Dash2,
		    			"CENTER"    => ELType.Center,
		    			"BORDER"    => ELType.Border,
		    			"PHANTOM"   => ELType.Phantom,
		    			"DASHDOT"   => ELType.DashDot,
		    			"DASH2DOT"  => ELType.Divide,
		    			"DIVIDE"    => ELType.Divide,
		    			"DOT"		=> ELType.Dot,
		    			"DOTTED"	=> ELType.Dot,
		    			"DASHDOTDOT" => ELType.Divide,
		    			_			=> ELType.Continuous,
					};

				if( index < 0 )
					layer.Visible = false;

				if( (Get<int>(70) & 4) != 0 )
					layer.Locked = true;

				mDwg.Layers.Add(layer);
				break;
			}

			// With 75 above zero and at least three points, the second-to-last point is moved to
			// the last point shifted horizontally by DimExtend. The shift goes left when the
			// third-to-last point lies left of the last one. Group 71 above zero is passed as the
			// leader's flag.
			case "LEADER":
			{	var points = Get<List<double>>(10).Zip(Get<List<double>>(20),
											(x, y) => new Point2(x, y)).ToArray();
				if( Get<int>(75) > 0 && points.Length >= 3 )
				{	var firstpt = points[points.Length - 1];
					var secondpt = points[points.Length - 3];
					double	extend = FX.Settings.Dwg.Dim.DimExtend;
					points[points.Length - 2] = firstpt.MoveX(extend * ((secondpt.X < firstpt.X) ? -1 : 1));
				}
				AddEntity(new E2Leader(points, Get<int>(71) > 0));
				break;
			}

			// The line becomes a bendline when its extended data carries bend entries. Either way
			// it is passed as already mirrored, so group 230 is not applied to it.
			case "LINE":
			{	var line = new Pline();
				line.Add(GetP(10)).Add(GetP(11));

				var bend = AttachBendData(line);
				if( bend == null )
					AddPline(new E2Pline(line), true);
				else
					AddEntity(bend, true);
				break;
			}

			// Pads the bulges of trailing vertices that had none. Each vertex's bulge shapes the
			// segment to the next vertex, and the last one wraps to the first. Bit 1 of group 70
			// closes the pline, and only a pline that IsLine can become a bendline.
			case "LWPOLYLINE":
			{	NormalizeBulges();

				var points = Get<List<double>>(10).Zip(Get<List<double>>(20),
												(x, y) => new Point2(x, y)).ToList();
				
				var pline = new Pline();
				var bulges = Get<List<double>>(42);
				for( int i = 0; i < points.Count; i++ )
					pline.AddB(points[i], points[(i + 1) % points.Count], bulges[i]);

				if( (Get<int>(70) & 1) != 0 )
					pline.IsClosed = true;

				var bend = pline.IsLine ? AttachBendData(pline) : null;
				if( bend == null )
					AddPline(new E2Pline(pline));
				else
					AddEntity(bend);
				break;
			}

			// The rotation comes from 50 in degrees, or from the 11/21 direction vector when both
			// are present; for example, (0,1) gives π/2.
			case "MTEXT":
			{	double angle = Get<double>(50).D2R();
				if( Have(11) && Have(21) )
					angle = Math.Atan2(Get<double>(21), Get<double>(11));
        
				var mtext = Get<string>(1);
				string typeFace = "simplex";
				mtext = DXFTextCleaner.Clean(mtext);
				double mheight = 10;
				double soblique = 0;
				double xscale = 1;
				// Style 7, defaulting to Standard, supplies typeface, height, oblique and X scale;
				// without a matching style these are simplex, 10, 0 and 1. A 40 height of zero, or
				// a missing one, falls back to the style height.
				if( mStyles.TryGetValue(Get<string>(7) ?? "Standard", out Style style) )
				{	typeFace = style.Typeface;
					mheight = style.Height;
					soblique = style.Oblique;
					xscale = style.XScale;
				}
				double height = Get<double>(40);
				if( height == 0 )
					height = mheight;
				var align = (ETextAlign)Get<int>(71);
				var mtexts = E2Text.GetMTexts(mtext, GetP(10), align, height, typeFace).ToArray();
				// GetMTexts returns groups of texts. In a group of more than one, every text moves
				// left by half the width of the bounds of all texts after the first.
				foreach( var etexts in mtexts )
					if( etexts.Length > 1 )
					{	var bound = new Bound2(etexts.Skip(1).Select(e => e.Bound));
						etexts.ForEach(e => e.Pt = e.Pt.MoveX(-(bound.Width / 2)));
					}
				mtexts.SelectMany(e => e)
					  .ForEach(e =>
					  {	e.Oblique = soblique;
	 					e.XScale = xscale;
						e.Angle = angle;
						AddText(e);
					});
				break;
			}

			// Points are tagged P1, P2 and so on in the order read.
			case "POINT":
			{	if( mPtTreatment == Sheaf.EPtEntityImport.SkipAll )
					break;

				var pt = new E2Point(GetP(10)) {
							Tag = "P" + (++mcPoints)
							};
				AddEntity(pt);
				break;
			}

			case "POLYLINE":
				// The POLYLINE's own groups are pushed aside and replaced by a fresh dictionary.
				// Load clears that fresh one, the VERTEX records then fill it, and SEQEND restores
				// the saved groups.
				mPline = new Pline();
				PushDict();
				break;

			case "SECTION":	//	Start of a section
			{	string secty = Get<string>(2);
				miEntitySection = secty == "ENTITIES";
				break;
			}

			case "SEQEND":
				// If any vertex has bit 8 set, only those vertices are kept. After PopDict, the
				// closed flag, and through AddEntity the layer and color, come from the POLYLINE
				// record rather than from SEQEND.
				if( mVertex.Count > 0 && mPline != null )
				{	if( mVertex.Any(a => (a.Flags & 8) != 0) )
						mVertex = mVertex.Where(a => (a.Flags & 8) != 0).ToList();
					for( int i = 0; i < mVertex.Count; i++ )
						mPline.AddB(mVertex[i].Pt,
							mVertex[(i + 1) % mVertex.Count].Pt, mVertex[i].Bulge);
					PopDict();
					if( (Get<int>(70) & 1) != 0 )
						mPline.IsClosed = true;
					var bend = mPline.IsLine ? AttachBendData(mPline) : null;
					if( bend == null )
						AddPline(new E2Pline(mPline));
					else
						AddEntity(bend);
				}
				else
					PopDict();

				mVertex.Clear();
				mPline = null;
				break;

			case "SPLINE":
			{	Spline2	spline;
				// With 10/20 and 40 present, the 10/20 pairs (held in knots), the 40 values (held
				// in ctlPts) and the 41 values go to Spline2 in that order. Otherwise fit points
				// in 11/21 build the spline, and a record with neither throws
				// NotImplementedException.
				if( Have(10) && Have(40) )
				{	var knots = Get<List<double>>(10).Zip(Get<List<double>>(20),
													(x, y) => new Point2(x, y)).ToList();
					var ctlPts = Get<List<double>>(40);
					var wts = Get<List<double>>(41);
					spline = new Spline2(knots, ctlPts, wts);
					if( (Get<int>(70) & 1) != 0 )
						spline.IsClosed = true;
				}
				else if( Have(11) && Have(21) )
				{	var cntrl = Get<List<double>>(11).Zip(Get<List<double>>(21),
													(x, y) => new Point2(x, y)).ToList();
					spline = Spline2.FromFitPline(cntrl);
					if( (Get<int>(70) & 1) != 0 )
						spline.IsClosed = true;
				}
				else
					throw new NotImplementedException();

				// The mode picks the output: the spline itself, or lines or arcs built with the
				// pitch (Fine style) or the error (other styles) read in the constructor. Any
				// other mode adds nothing.
				switch( mSplineConversionMode )
				{	case Sheaf.ESplineConvert.Off:
						AddEntity(new E2Spline(spline));
						break;

					case Sheaf.ESplineConvert.Lines:
					{	Pline	p;
						if( mSplineConversionStyle == Sheaf.ESplineDecurveStyle.Fine )
							 p = spline.DiscretizeToLines(mSplineDecurvePitchErr);
						else p = new Pline(spline.DiscretizeLineBounded(mSplineDecurvePitchErr));
						AddPline(new E2Pline(p));
						break;
					}

					case Sheaf.ESplineConvert.Arcs:
					{	Pline	p;
						if( mSplineConversionStyle == Sheaf.ESplineDecurveStyle.Fine )
							 p = spline.DiscretizeToArcs(mSplineDecurvePitchErr);
						else p = new Pline(spline.DiscretizeArcBounded(mSplineDecurvePitchErr));
						AddPline(new E2Pline(p));
						break;
					}

					default:
						break;
				}
				break;
			}

			case "STYLE":
			{	//	https://www.autodesk.com/techpubs/autocad/acad2000/dxf/styles_table_dxf_06.htm
				// Stored under the name in group 2 for later TEXT and MTEXT lookups; the oblique
				// angle is converted from degrees.
				var style = new Style {	Typeface = Get<string>(3),
										Height = Get<double>(40),
										Oblique = Get<double>(50).D2R(),
										XScale = Get<double>(41),
									};
				// 0 maps to 1
				if( style.XScale == 0 )
					style.XScale = 1;
				mStyles[Get<string>(2)] = style;
				break;
			}

			// An ATTRIB with bit 1 of flag 70 set is skipped.
			case "ATTRIB":
			case "TEXT":
			{	if( type == "ATTRIB" && (Get<int>(70) & 1) != 0 )
					break;
				var text = Get<string>(1);
				string typeface = "simplex";
				double height = 10;
				double oblique = 0;
				double xscale = 1;
				if( mStyles.TryGetValue(Get<string>(7) ?? "Standard", out var tstyle) )
				{	typeface = tstyle.Typeface;
					height = tstyle.Height;
					oblique = tstyle.Oblique;
					xscale = tstyle.XScale;
				}
				// A 40 height overrides the style height; when it is absent, the style height (or
				// 10) applies.
				var textheight = Get<double>(40, height);
				var txt = new E2Text(text, GetP(10), textheight, typeface,
									 Get<double>(50).D2R()) {
											Oblique = (float)oblique,
											XScale = (float)xscale,
									};

				int horzAlign = Get<int>(72);
				int vertAlign = Get<int>(73);
				// Horizontal values 3 and 5 become 0, and 4 becomes 1 with vertical 2. Any nonzero
				// alignment moves the point to 11/21, keeping the 10/20 value for a missing
				// coordinate. The lookup key is vertical × 10 + horizontal; for example,
				// horizontal 2 and vertical 3 give 32, TopRight.
				if( horzAlign == 3 || horzAlign == 5 )  //AUTOCAD 2021
					horzAlign = 0;
				if( horzAlign == 4 )
				{	horzAlign = 1;
					vertAlign = 2;
				}
				if( horzAlign != 0 || vertAlign != 0 )
					txt.Pt = new Point2(Get<double>(11, txt.Pt.X), Get<double>(21, txt.Pt.Y));
				ETextAlign	theAlign;
				if( sTextAligns.TryGetValue(vertAlign * 10 + horzAlign, out theAlign) )
					txt.Alignment = theAlign;
				// Values on the entity itself override the style's X scale and oblique.
				if( Have(41) )
					txt.XScale = (float)Get<double>(41);
				if( Have(51) )
					txt.Oblique = (float)Get<double>(51).D2R();
				AddText(txt);
				break;
			}

			// A fourth corner exists only when group 13 is present. Corners come from codes 10 to
			// 13, with Y in 20 to 23.
			case "SOLID":
			case "TRACE":
			{	int nPts = Have(13) ? 4 : 3;
				var pts = new Point2[nPts];
				for( int i = 0; i < nPts; i++ )
					pts[i] = GetP(10 + i);
				var solid = new E2Solid(pts);
				AddEntity(solid);
				break;
			}

			case "VERTEX":
			{	//	https://www.autodesk.com/techpubs/autocad/acad2000/dxf/special_vertex_flags.htm
				// Flags with 128 set and 64 clear mark a face record. Its groups 71 to 74 are
				// 1-based vertex indices with zeros dropped, and each edge becomes a line between
				// consecutive indices, wrapping around. An edge whose start index is negative or
				// out of range is skipped, while a negative end index is used by its absolute
				// value. Any other record is stored as a vertex for SEQEND.
				var flags = Get<int>(70);
				if( ((flags & (128 + 64)) == 128) )
				{	var pindices = 4.Generate()
										.Select(n => Get<int>(71 + n))
										.Where(n => n != 0).ToArray();
					for( int idx = 0; idx < pindices.Length; idx++ )
					{	var pfirst = pindices[idx];
						var psec = Math.Abs(pindices[(idx + 1) % pindices.Length]);
						if( pfirst < 0 || --pfirst >= mVertex.Count )
								continue;
						if( --psec >= mVertex.Count )
							continue;
						AddPline(new E2Pline(Pline.MakeLine(mVertex[pfirst].Pt, mVertex[psec].Pt)));
						mPline = null;
					}
				}
				else
					mVertex.Add(new Vertex { Pt = GetP(10),
											 Bulge = Get<double>(42),
											 Flags = flags });
				break;
			}

			default:
				break;
		}
	}

	//	Key is <vAlign> * 10 + <hAlign>
	static readonly Dictionary<int, ETextAlign> sTextAligns = new Dictionary<int, ETextAlign> {
		{ 30, ETextAlign.TopLeft        },
		{ 31, ETextAlign.TopCenter      },
		{ 32, ETextAlign.TopRight       },
		{ 20, ETextAlign.CenterLeft     },
		{ 21, ETextAlign.CenterCenter   },
		{ 22, ETextAlign.CenterRight    },
		{ 10, ETextAlign.BottomLeft     },
		{ 11, ETextAlign.BottomCenter   },
		{ 12, ETextAlign.BottomRight    },
		{ 00, ETextAlign.BaselineLeft   },
		{ 01, ETextAlign.BaselineCenter },
		{ 02, ETextAlign.BaselineRight  },
	};

	/// <summary>
	/// Ensure there are as many bulges as points
	/// </summary>
	void NormalizeBulges()
	{	if( !Have(42) )
			mDict[42] = new List<double>();
		// Runs as each vertex's 10 arrives and again when the LWPOLYLINE is built, so bulges line
		// up with points by index.
		while( Get<List<double>>(42).Count < Get<List<double>>(10).Count )
			Get<List<double>>(42).Add(0);
	}

	// Read the next group code and value from the file

    bool Next()
	{	if( miUnget )
		{	miUnget = false;
			return true;
		}
		// Returns false only at the binary EOF marker or on a null text value. Running out of text
		// lines where a group code is expected throws FileParseException instead.
		if( miBinary )
		{	mnGroup = mBinStm.ReadInt16();
			if( mnGroup < 0 || mnGroup >= GroupCodeTable.Length )
				throw new FileParseException(mFilename, mnLines, 0, "Unexpected group code");
			DType	dt = GroupCodeTable[mnGroup];
			switch( dt )
			{	case DType.Bool:
					mValue = mBinStm.ReadBoolean().ToString();
					break;
				case DType.Double:
					// Doubles are formatted with the invariant culture, so the text never uses a
					// locale's decimal comma.
					mValue = mBinStm.ReadDouble().ToString(BA.InvariantCulture);
					break;
				case DType.Int16:
					mValue = mBinStm.ReadInt16().ToString();
					break;
				case DType.Int32:
					mValue = mBinStm.ReadInt32().ToString();
					break;
				case DType.Int64:
					mValue = mBinStm.ReadInt64().ToString();
					break;
				case DType.String:
				{	StringBuilder	sb = new StringBuilder();
					while( true )
					{	char	c = mBinStm.ReadChar();
						if( c == '\0' )
							break;
						sb.Append(c);
					}
					mValue = sb.ToString();
				}
					break;
			}
			//	There's an end symbol
			if( mValue == "EOF" )
				return false;
		}
		else
		{	string	str = mStm.ReadLine();
			if( str == null )
				throw new FileParseException(mFilename, mnLines, 0, "Unexpected end of file");
			if( !int.TryParse(str, out mnGroup) )
				throw new FileParseException(mFilename, mnLines, 1, "Expected integer");
			if( miMacintosh )
				mStm.ReadLine();	//	Skip the interleaved blank line
			mValue = mStm.ReadLine();
			if( miMacintosh )
				mStm.ReadLine();	//	Skip the interleaved blank line
			mnLines += 2;
		}
		return mValue != null;
    }
	/// <summary>
	/// Parse the current value text on each access.
	/// </summary>
	double mfValue => mValue.ToDouble();
	int mnValue => mValue.ToInt();

	// Set a bunch of group codes to one data type

	static void Set(DType type, params int[] ranges)
	{	for( int i = 0; i < ranges.Length; i += 2 )
			for( int j = ranges[i]; j <= ranges[i + 1]; j++ )
				GroupCodeTable[j] = type;
	}

	/// <summary>
	/// Decode export header.
	/// </summary>
	void ProcessHeader()
	{	string	type = "";
		double scalefactor = mScaleFactor;
		bool	bHadInsunits = false;
		while( Next() )
		{	if( mnGroup == 0 )	//A new section? (EOX)
			{	miUnget = true; //Resend to calling method for processing
				return;
			}
			if( mnGroup == 9 )
			{	type = mValue;
				continue;
			}
			switch( type )
			{	case "$DIMASZ":	//Arrowhead size
					mDwg.DimSettings.DimArrowSize = (float) (mfValue * scalefactor);
					break;
				case "$DIMEXE":	//Extension line overshoot
					mDwg.DimSettings.DimExtend = (float) (mfValue * scalefactor);
					break;
				// $DIMSCALE multiplies the scale only for sizes read after it, so order matters.
				// For example, with inch units and $DIMSCALE 2, a later $DIMASZ of 0.18 becomes
				// 9.144.
				case "$DIMSCALE":
					scalefactor *= mfValue;
					break;
				case "$MEASUREMENT":
					// $INSUNITS 1 selects inches and 4 millimetres; once it has set the unit,
					// $MEASUREMENT (0 for inches, anything else for millimetres) is ignored. Both
					// are skipped when BA.Fennoza or the forced-unit flag is on. The chosen unit
					// also sets the PartUnit key and mScaleFactor.
					if( BA.Fennoza || Experimental.ForceDXFImportUnit || bHadInsunits )
						break;
					mKeys["PartUnit"] = mDXFUnit = mnValue == 0 ? EUnit.Inch : EUnit.MM;
					break;
				case "$INSUNITS":
				{	if( BA.Fennoza || Experimental.ForceDXFImportUnit )
						break;
					int	nVal = mnValue;
					if( nVal == 1 || nVal == 4 )
					{	mKeys["PartUnit"] = mDXFUnit = (mnValue == 1 ? EUnit.Inch : EUnit.MM);
						bHadInsunits = true;
					}
				}
					break;
			}
		}
	}

	/// <summary>
	/// A text matching sBend, unless it starts with "BEND #", turns the nearest open pline whose
	/// Count is 1, within 6 units, into a bendline, and both are removed. For example, "A90 R1
	/// K0.6" gives angle π/2, radius 1 times mScaleFactor, and K 0.3, since values above 0.501 are
	/// halved.
	/// </summary>
	void ProcessBendText()
	{	List<Entity2>	todo = null;
		List<Entity2>	garbage = null;
		foreach( E2Text e2t in mEntities.OfType<E2Text>() )
		{//	"BEND #1  A90.00  R1.00  K0.25  L84.48mm\P(T1)  L1   W75.00mm"
			if( e2t.Text.StartsWith("BEND #") )  //Format from SolidWorks
				continue;
			var	m = sBend.Match(e2t.Text);
			if( !m.Success )
				continue;

			var	line = mEntities.OfType<E2Pline>()
								.Where(a => a.Pline.IsOpen && a.Pline.Count == 1)
								.MinByOrDefault(a => a.DistTo(e2t.Pt));
			if( line == null || line.DistTo(e2t.Pt) > 6 )
				continue;

			if( todo == null )
			{	todo = new List<Entity2>();
				garbage = new List<Entity2>();
			}
			garbage.Add(line);
			garbage.Add(e2t);
			// Bendlines need a thickness, so 1 is used when none was found.
			if( mThickness < 1e-6 )
				mThickness = 1;
			double	angle = m.Groups[1].Value.ToDouble().D2R();
			if( mInteriorAngle )
				angle = (Math.PI - Math.Abs(angle)) * Geo.Sign(angle);
			// The clamp runs after the interior-angle step, keeping the angle within −π to π.
			angle = angle.Clamp(-Math.PI, Math.PI);
			double	radius = m.Groups[2].Value.ToDouble() * mScaleFactor;
			double	kfactor = m.Groups[3].Value.ToDouble();
			if( kfactor > 0.501 )
				kfactor /= 2;
			var	bdl = new E2Bendline(new Point2[]{line.Pline.P1,line.Pline.P2},
				angle, mThickness, radius, double.NaN)
				{	KFactor = kfactor,
				};
			todo.Add(bdl);
		}
		if( garbage != null )
		{	mEntities.RemoveRange(garbage);
			mEntities.AddRange(todo);
		}
	}

	/// <summary>
	/// Cycad files use special layers to store bend and thiickness data
	/// </summary>
	bool ProcessCycad()
	{	double	bendAngle = 0;

		//	Find layers used by Cycad
		var	cycadTxt = mEntities.OfType<E2Text>().Where(a => a.Text.StartsWith("CYCAD"))
																 .ToList();
		// A "CYCAD:BENDS" text (spaces ignored) must name the bend layer. A "CYCAD:OUTLINE" text
		// may name a layer whose "THICK=" and "NAME=" texts set those keys.
		if( cycadTxt.Count == 0 )
			return false;
		var	outLayer = cycadTxt.Where(a => a.Text.Replace(" ", "") == "CYCAD:OUTLINE")
							   .Select(a => a.Layer)
							   .FirstOrDefault();
		var	bendLayer = cycadTxt.Where(a => a.Text.Replace(" ", "") == "CYCAD:BENDS")
							   .Select(a => a.Layer)
							   .FirstOrDefault();
		if( bendLayer == null )
			return false;

		//	Outline layer entities have thickness and name data
		if( outLayer != null )
		{	var	outTxt = mEntities.OfType<E2Text>().Where(a => a.Layer == outLayer)
													   .ToList();
			foreach( var txt in outTxt )
			{	string[]	spl = txt.Text.Split(new char[]{'='}, 2);
				if( spl.Length == 2 )
					switch( spl[0].Trim().ToUpper() )
					{	case "THICK":
							mKeys["Thickness"] = mThickness = spl[1].ToDouble();
							break;
						case "NAME":
							mKeys["Name"] = spl[1];
							break;
					}
			}
		}

		if( mThickness < 1e-6 )
			mThickness = 1;

		//	Create bend lines
		bool	retVal = false;
		var	bendTxt = mEntities.OfType<E2Text>().Where(a => a.Layer == bendLayer)
													.ToList();
		var	lines = mEntities.OfType<E2Pline>().Where(a => a.Layer == bendLayer)
												   .ToList();
		// Each bend-layer text becomes a bendline on the bend-layer segment nearest to it. The
		// text splits on '/': the first part is the angle in degrees, and later "R=" and "K="
		// parts give the radius and a halved K factor. For example, "60/R=2/K=0.8" gives angle
		// 2π/3, radius 2 and K 0.4. A text whose first part is not a number adds nothing.
		foreach( var ann in bendTxt )
		{	if( lines.Count == 0 )
				break;
			var	seg = lines.SelectMany(a => a.Pline.Segs).MinBy(s => s.DistTo(ann.Pt, false));
			var	bdl = new E2Bendline(new Point2[]{seg.A,seg.B}, Math.PI,
				mThickness, double.NaN, double.NaN);
			var	strs = ann.Text.Split('/');
			if( BA.TryParse(strs[0].Trim(), out bendAngle) )
			{	bdl.Angle = (Math.PI - Math.Abs(bendAngle.D2R())) * Geo.Sign(bendAngle);
				foreach( var str in strs )
				{	var	toks = str.Split('=');
					if( toks.Length == 2 )
					switch( toks[0].Trim().ToUpper() )
					{	case "R":
							bdl.Radius = toks[1].ToDouble();
							break;
						case "K":
							bdl.KFactor = toks[1].ToDouble() / 2;
							break;
					}
				}
				mEntities.Add(bdl);
				retVal = true;
			}
		}

		// Every bend-layer pline and text is removed, used or not. The method returns true only
		// when at least one bendline was added.
		lines.ForEach(a => mEntities.Remove(a));
		bendTxt.ForEach(a => mEntities.Remove(a));
		return retVal;
	}

    // Group dictionary stack operations

	void PushDict()
	{	mDictStack.Push(mDict);
		mDict = new Dictionary<int, object>();
	}

    /// <summary>
    /// With an empty stack the current dictionary stays, for example on a SEQEND with no POLYLINE
    /// before it.
    /// </summary>
    void PopDict()
	{	if( mDictStack.Count > 0 )
			mDict = mDictStack.Pop();
	}

	//	Return the n'th vertex index group (71 + n)
	int VertexIndex(int n)
	{	return Get<int>(71 + n);
	}
}	//	end class DXFReader
}
