/*
 * Describes punch tools and the libraries that hold them. A PTool keeps a shape id and parameter
 * array, and from them builds, on first read, its outline geometry, area, symmetry and size. Two
 * string tables indexed by the shape's integer value turn the parameters into readable text and
 * short codes. PToolRange picks a display colour from its position in its system. PToolSystem
 * loads one library per id, caches it, and after loading numbers its ranges and recovers standard
 * shapes for tools stored only as geometry.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;

using static System.Math;


namespace Flux {
/// <summary>
/// Geometry, Area and Symmetry are cached on first read, so later edits to Shape or Params do not
/// reach a value that is already cached.
/// </summary>
public class PTool : IComparable<PTool> {
  public ShapeId		Shape;
  private double		mArea;
  public Guid			Guid;
  public byte[]		DBytes;
  private short		mSymmetry;
  public double[]		Params;
  public PToolRange	Range;
  public float			MaxLength;
  public float			MinLength;
  public Flag			Flags;
  public double[]		Keys;
  public double[]		Slots;
  private Pline[]		mGeometry;
  public Pline		Stripper;
  public string		Name;

  /// <summary>
  /// Squares give Params[0], rectangles Params[1], and other shapes the height of the geometry's
  /// bounding box.
  /// </summary>
  public double TWidth {
    get {
      GetLenAndWid(out var dummy, out var val);
      return val;
    }
  }

  /// <summary>
  /// Zero doubles as the not-yet-computed marker, so a tool whose outlines sum to an area of 0 is
  /// summed again on every read.
  /// </summary>
  public double Area => mArea == 0f ? mArea = Geometry.Sum(a => a.Area) : mArea;
  
  #region Flags

  public bool Nibbling {
    get { return GetFlag(Flag.Nibbling); }
    set { SetFlag(Flag.Nibbling, value); }
  }
  public bool Slitting {
    get { return GetFlag(Flag.Slitting); }
    set { SetFlag(Flag.Slitting, value); }
  }
  public bool OnlyNibbling {
    // GetFlag tests for any overlapping bit, so this reads true if either OnlyNibbling or
    // OnlyTracing is set; writing sets or clears both together.
    get { return GetFlag(Flag.OnlyNibbling | Flag.OnlyTracing); }
    set { SetFlag(Flag.OnlyNibbling | Flag.OnlyTracing, value); }
  }
  public bool OnlySinglePunch {
    get { return GetFlag(Flag.OnlySinglePunch); }
    set { SetFlag(Flag.OnlySinglePunch, value); }
  }

  public bool FinalProcess {
    get { return GetFlag(Flag.FinalProcess); }
    set { SetFlag(Flag.FinalProcess, value); }
  }
  public bool FormingUp {
    get { return GetFlag(Flag.FormingUp); }
    set { SetFlag(Flag.FormingUp, value); }
  }
  public bool FormingDown {
    get { return GetFlag(Flag.FormingDown); }
    set { SetFlag(Flag.FormingDown, value); }
  }
  /// <summary>
  /// Forming is 0x0800 | 0x1000, so this is true when either FormingUp or FormingDown is set.
  /// </summary>
  public bool Forming	=> GetFlag(Flag.Forming);
  public bool Preliminary	{
    get { return GetFlag(Flag.Preliminary); }
    set { SetFlag(Flag.Preliminary, value); }
  }
  public bool OnlyInner {
    get { return GetFlag(Flag.OnlyInner); }
    set { SetFlag(Flag.OnlyInner, value); }
  }
  public bool OnlyOuter {
    get { return GetFlag(Flag.OnlyOuter); }
    set { SetFlag(Flag.OnlyOuter, value); }
  }

  private bool GetFlag(Flag f) {
    return (Flags & f) != 0;
  }
  private void SetFlag(Flag f, bool value) {
    if (value)
      Flags |= f;
    else
      Flags &= ~f;
  }
  #endregion

  public short Symmetry {
    get {
      // Zero means not computed yet. A negative result is stored, so it is not recomputed, but it
      // reads as 0. Setting 0 forces a new computation.
      if (mSymmetry == 0) {
        mSymmetry	= (short)Geo.GetSymmetry(Shape, Params);
      }
      return mSymmetry < 0 ? (short)0 : mSymmetry;
    }
    set {
      mSymmetry	= value;
    }
  }
  
  /// <summary>
  /// For shapes other than squares and rectangles this reads Geometry, which builds the outline if
  /// it has not been made yet.
  /// </summary>
  public void GetLenAndWid(out double len, out double wid) {
    switch (Shape) {
    case ShapeId.Square:
      len = wid = Params[0];
      return;
    case ShapeId.Rectangle:
      len		= Params[0];
      wid		= Params[1];
      return;
    default:
    var b = new Bound2(Geometry);
      len	= b.Width;
      wid	= b.Height;
      return;
    }
  }

  /// <summary>
  /// Built once through ShapeMaker from a copy of Params. For a circle, Params[0] is halved before
  /// the call, so 10 is passed as 5 while Params keeps 10. An assigned value replaces the cache.
  /// </summary>
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  public Pline[] Geometry {
    get {
      if (mGeometry == null) {
        var p	= Params.ToList();
        switch (Shape) {
        case ShapeId.Circle:
          p[0]	/= 2f;
          break;
        }
        mGeometry	= new[] {ShapeMaker.Make(Shape, p.ToArray())};
      }
      return mGeometry;
    }
    set { mGeometry = value; }
  }

  /// <summary>
  /// Indexed by (int)Shape, so the order must follow the ShapeId numbering. Each {n} receives
  /// Params[n] after unit conversion and rounding.
  /// </summary>
  static string[] sDesc = {
    "?"					// Unknown           , 
    , "{0}"				// Circle            , 
    , "{0}"				// Square            , 
    , "{0} x {1}"			// Rectangle         , 
    , "{0} x {1}"			// Oval              , 
    , "{0} x {1}, R {2}"	// Racetrack         , 
    , "{0} x {1}"			// Diamond           , 
    , "{0} x {1}"			// Dimple            , 
    , "B {0} x T {1} x W {2}"	// TaperLoft         , 
    , "{0} x {1}, R {2}"	// Radius            , 
    , "{0} x {1}"			// Triangle          , 
    , "{0} x {1}"			// U Notch           , 
    , "{0} x {1}, C {2}"	// Corner notch      , 
    , "R {0}, T {1}, A {2}"	// Arc
    , "{0} x {1}, N {2}"	// V-Notch           , 
    , "{0} x {1}, T {2}"	// Slug Spacer       , 
    , "I {0}, {1} O"		// SemiCircle        , 
    , "{0} SQ, R {1}, {2}, {3}, {4}"	// Square With Semicicular Slug    , 
    , "{0} SQ, R {1}, {2}, {3}, {4}"	// Square With 3 Semicicular Slug    , 
    , "{0}"       		// Concave Triangle  , 
    , "{0}"      		// Chain Triangle    , 
    , "{0}"     		// Tri-Punch         , 
    , "{0}"       		// Vent          , 
    , "{0}"       		// Batwing       , 
    , "{0}"       		// Tapered Square    , 
    , "W {0} x TW {1}, H1 {2}, H2 {3}"  // Tapered Round     , 
    , "W {0}, H1 {1}, H2 {2}"		// Angle Strip       , 
    , "{0} SQ, R {1}"		// Rounded Square    , 
    , "D1 {0}, D2 {1}"		// Fillet            , 
    , "D {0}"				// Attach Nut        , 
    , "D {0}"				// Flux Nut        , 
    , "D1 {0}, D2 {1}"		// Chanmfer          , 
    , "D1 {0}, D2 {1}"		// Countersink       , 
    , "{0} x {1}, B {2}, CL {3}"// Louver        , 
    , "{0} x {1}, A {2}"	// Waffle            , 
    , "{0} SQ, R {1}, {2}, {3}"// Bending-Line      , 
    , "R {0}, T {1}, A {0}"// SplittingArc
  };
  /// <summary>
  /// Indexed like sDesc. GetShortName returns "??" for any value outside the array.
  /// </summary>
  static string[] sShortName = {
    "SP"	// U// Unknown           , 
    , "CI"	// { 0} //Circle            , 
    , "SQ"	// { 0} //Square            , 
    , "OB"	// { 0} x { 1} //Rectangle         , 
    , "RE"	// { 0} x { 1} //Oval              , 
    , "RRE"	// { 0} x { 1}, R {1 }	// Racetrack         , 
    , "SD"	// { 0} x { 1} //Diamond           , 
    , "DD"	// { 0} x { 1} //Dimple            , 
    , "TRZ"	// B { 0} x T { 1} x W {2}	// TaperLoft         , 
    , "CRD"	// { 0} x { 1}, R {2}	// Radius            , 
    , "TR"	// { 0} x { 1} //Triangle          , 
    , "RTR"	// { 0} x { 1} //U Notch           , 
    , "CRE"	// { 0} x { 1}, C {2}	// Corner notch      , 
    , "AS"	// R {0}, T {1}, A {2}
    , "DJ"	// { 0} x { 1}, N {2 }	// V-Notch           , 
    , "HS"	// { 0} x { 1}, T {2 }	// Slug Spacer       , 
    , "FW"	// I { 0}, { 1} O			// SemiCircle        , 
    , "FR"	// { 0} SQ, R {1}, { 2}, {3}, {4}	// Square With Semicicular Slug    , 
    , "QFR"	// { 0} SQ, R {1}, { 2}, {3}, {4}	// Square With 3 Semicicular Slug    , 
    , "CPU"	// Concave Triangle  , 
    , "CPD"	// Chain Triangle    , 
    , "BRU"	// Tri-Punch         , 
    , "BRD"	// Vent          , 
    , "TPU"	// Batwing       , 
    , "TPD"	// Tapered Square    , 
    , "LAN"	// Tapered Round     , 
    , "LOU"	// W {  0 } x TW {  1 }, H1 {2}, H2 {3	// Angle Strip       , 
    , "SRD"	// { 0} SQ, R {1 }	// Rounded Square    , 
    , "ROS"	// D1 {0}, D2 {1	// Fillet            , 
    , "HSU"	// D { 0 }	// Attach Nut        , 
    , "HSD"	// D { 0 }	// Flux Nut        , 
    , "EMU"	// D1 {0}, D2 {1	// Chanmfer          , 
    , "EMD"	// D1 {0}, D2 {1	// Countersink       , 
    , "SLT"	// { 0} x { 1}, B {2}, CL {3}// Louver        , 
    , "PRL"	// { 0} x { 1}, A {2 }	// Waffle            , 
    , "TRI"	// { 0} SQ, R {1}, { 2}, {3}// Bending-Line    , 
    , "SAS"	// R {0}, T {1}, A {0}// SplittingArc
    };

  /// <summary>
  /// A Params array shorter than the number of '{' in the format is padded with zeros so every
  /// placeholder has a value. In inches, each linear value is divided by 25.4, and every value is
  /// rounded to 3 places: a rectangle with Params {50, 20} gives "1.969 x 0.787". When there is no
  /// shape name, parameter or name, the result is "[&lt;noname&gt;]".
  /// </summary>
  public string GetDescription(bool iIncludeShape, EUnit unit) {
    var sd = new StringBuilder();
    if (iIncludeShape)
      sd.Append(GetShapeName(Shape) + " ");

    if (Params != null && Params.Length > 0) {
      var p  = Params.ToList();
      var fmt = sDesc[(int)Shape];
      var cnt	= fmt.Count(c => c == '{');
      while (p.Count < cnt)
        p.Add(0);
      for (int i = 0; i < p.Count; i++) {
        if (unit == EUnit.Inch && IsLinearParam(i))
          p[i] /= 25.4;
        p[i] = Round(p[i], 3);
      }
      var text = sDesc[(int)Shape];
      sd.AppendFormat(text, p.OfType<object>().ToArray());
    }
    if (!string.IsNullOrWhiteSpace(Name))
      sd.AppendFormat(" [{0}]", Name);
    if(sd.Length==0)
      sd.Append("[<noname>]");
    return sd.ToString();
  }
  /// <summary>
  /// Index 2 of Arc and TablerDie is left unconverted (the "A" field in the Arc format). Every
  /// other index counts as a length.
  /// </summary>
  private bool IsLinearParam(int n) {
    if (Shape == ShapeId.Arc || Shape == ShapeId.TablerDie)
      if (n == 2)
        return false;
    return true;
  }

  static Dictionary<string, string>	sShapeNames;
  /// <summary>
  /// The table is read on the first call and kept in a static for all later calls. The enum
  /// member's name is the lookup key.
  /// </summary>
  static private string GetShapeName(ShapeId s) {
    if (sShapeNames == null) {
      using (var sm = BA.OpenRead("wad:core/punch/toolshapes.txt"))
        sShapeNames	= FX.MakeStringTable(sm.ReadAllLines());
    }
    return sShapeNames.Xlate(s.ToString());
  }
  
  static private string GetShortName(ShapeId s) {
    var n = (int)s;
    if (n >= 0 && n < sShortName.Length)
      return sShortName[n];
    return "??";
  }
  public override string ToString() {
    return GetShortName(Shape) + " " + GetDescription(false, EUnit.MM);
  }

  public string ShapeName => GetShapeName(Shape);
  public string ShapeCode => GetShortName(Shape);

  /// <summary>
  /// Item1 is a range name, and the second-to-last element of Item2 must be the owning PToolSystem.
  /// The first range with that name is taken, or the system's last range when none matches.
  /// </summary>
  private Tuple<string, List<object>> RangeName {
    set {
      var args	= value.Item2;
      var sys	= (PToolSystem)args[args.Count - 2];
      Range	= sys.Ranges.FirstOrDefault(a => a.Name == value.Item1) ?? sys.Ranges.Last();
    }
  }
  /// <summary>
  /// Orders by shape name, then parameter by parameter over the shorter array, then by Name when
  /// both tools have one, and finally by Guid. Tools with equal descriptions still get a fixed
  /// order this way.
  /// </summary>
  public int CompareTo(PTool other) {
    var a = GetShapeName(this.Shape);
    var b = GetShapeName(other.Shape);
    var c = a.CompareTo(b);
    if (c != 0)
      return c;
    if (this.Params != null && other.Params != null) {
    for (int i = 0; i < Min(this.Params.Length, other.Params.Length); i++) {
      c = this.Params[i].CompareTo(other.Params[i]);
      if (c != 0)
        return c;
      }
    }
    if (this.Name != null && other.Name != null) {
      c = this.Name.CompareTo(other.Name);
      if (c != 0)
        return c;
    }
    return this.Guid.CompareTo(other.Guid);
  }


  [Flags]
  public enum Flag {
    Nibbling			= 0x0000_0001,
    Slitting			= 0x0000_0002,
    AirBlow				= 0x0000_0004,
    ExternalProcess		= 0x0000_0008,
    PierceProcess		= 0x0000_0010,
    OVSProcess			= 0x0000_0020,
    OnlyNibbling		= 0x0000_0040,
    OnlySinglePunch		= 0x0000_0080,
    FinalProcess		= 0x0000_0100,
    FormingUp			= 0x0000_0800,
    FormingDown			= 0x0000_1000,
    Forming				= 0x0000_1800,
    Preliminary			= 0x0000_2000,
    OnlyTracing			= 0x0000_4000,
    OnlyInner			= 0x0001_0000,
    OnlyOuter			= 0x0002_0000,
    ForceAffinity		= 0x0010_0000,
    SimpleDie			= 0x0020_0000,
    ComplexDie			= 0x0040_0000,
  }
}

public class PToolRange {
  public string	Name;
  public double	MaxDia;
  public double	StripperDia;
  public Margin2	Deadzone;
  
  public int	Index;
  /// <summary>
  /// Cycles through ten colours, so Index 12 shares the colour of Index 2.
  /// </summary>
  public Color32 Color	=> sColors[Index % 10];

  private static Color32[] sColors = new[] {
      BA.Clr(0xC0_A8D08D), BA.Clr(0xC0_9CC3E5), BA.Clr(0xC0_F4B183)
    , BA.Clr(0xC0_F2CD60), BA.Clr(0xC0_ADB9CA), BA.Clr(0xC0_EDA6A6)
    , BA.Clr(0xC0_9DE0DB), BA.Clr(0xC0_E29CCB), BA.Clr(0xC0_D8D599)
    , BA.Clr(0xC0_BBB2FF)
  };
}
public class PToolSystem {
  private PToolSystem() {}
  public PToolSystem(int id, string name) {
    mId		= id;
    mName	= name;
  }

  int mId;
  string mName;
  public PToolRange[]	Ranges;
  public List<PTool>	Tools	= new List<PTool>();
  
  static Dictionary<int, PToolSystem> sDict = new Dictionary<int, PToolSystem>();
  /// <summary>
  /// Reads the file only on the first request for an id. A missing file, or a loaded object of
  /// another type, leaves null. That null is cached too, so later calls return null without reading
  /// again.
  /// </summary>
  public static PToolSystem ById(int id) {
    if (!sDict.TryGetValue(id, out var tls)) {
      using (var s = BA.OpenRead($"home:PunchTools/{id}/punchtools.curl")) {
        if (s != null)
          tls	= AuCurl.Load(s) as PToolSystem;
      }
      sDict[id] = tls;
    }
    return tls;
  }
  public int	Id		=> mId;
  public string	Name	=> mName;
  
  public PTool this[Guid id] => Tools.FirstOrDefault(a => a.Guid == id);


  /// <summary>
  /// Numbers the ranges by position for PToolRange.Color. A tool with Unknown shape and a single
  /// outline takes the recognized standard shape and its args, but only when that outline sits at
  /// the origin with zero angle.
  /// </summary>
  [PostLoad]
  private void PostLoad() {
    for (var i = 0; i < Ranges.Length; i++) {
      Ranges[i].Index	= i;
    }
    foreach (var t in Tools) {
      if (t.Shape == ShapeId.Unknown && t.Geometry.Length == 1) {
        var g	= t.Geometry[0].ShapeDesc;
        if (g.Id != ShapeId.Unknown && g.Cen.EQ(Point2.Zero) && g.Angle.EQ(0)) {
          t.Shape	= g.Id;
          t.Params	= g.Args.ToArray();
        }
      }
    }
  }
}
}
