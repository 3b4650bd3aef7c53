/*
 * Exposes internal Flux tool objects through public wrapper types, each holding a reference (Q or
 * P) to the Flux object and forwarding properties and calls to it, with enums cast by number
 * between the API and Flux namespaces. BTool.GetTool builds a new parametric punch, die or adapter
 * from a string argument dictionary, wraps it through the matching subclass Wrap, then fills name,
 * load, group, penalty, flags, guid and catalog pieces on the wrapped object. Equality and hash
 * codes of the wrappers defer to the wrapped Flux object. Piece and CatalogPiece are value structs
 * converted to and from their Flux counterparts, and BToolList, BSensorPair and BGPathData follow
 * the same wrapping pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Collections.Immutable;
using System.IO;

namespace Flux.API
{
	public class BTool
	{
		public const float SZBINSTALLHEIGHT = 15;

		/// <summary>
		/// The wrapped Flux tool; every property, export and save on this wrapper reads or writes
		/// through it.
		/// </summary>
		internal readonly Flux.BTool	Q;

		/// <summary>
		/// Picks the wrapper subtype from the runtime type of the Flux tool; a null or unrecognised
		/// tool falls to the discard arm and yields null, whereas Wrap throws for an unrecognised
		/// type.
		/// </summary>
		internal static BTool GetTool(Flux.BTool tool)
		{
			return tool switch
			{
				Flux.BPunch p => BPunch.Wrap(p),
				Flux.BDie d => BDie.Wrap(d),
				Flux.BAdapter a => BAdapter.Wrap(a),
				_ => null
			};
		}

		/// <summary>
		/// Numeric arguments read through GetF are optional and default to 0, but Kind, Name,
		/// Pieces, Priority, Robust and the valency keys of the chosen kind use the dictionary
		/// indexer, which throws KeyNotFoundException when the key is absent.
		/// </summary>
		public static BTool GetTool(BParametric.EType type, Dictionary<string, string> args, List<BParamPiece> profiles = null)
		{
			BTool ret = null;
			float GetF(string key) { return args.SafeGet(key).ToFloat(0); }
			float angle = GetF("Angle");
			float radius = GetF("Radius");
			float height = GetF("Height");
			BTool.EKind kind;
			// An unparsable Kind falls back to a punch.
			if (!Enum.TryParse(args["Kind"], out kind))
				kind = EKind.Punch;
			switch (kind)
			{
				case EKind.Punch:
					EBValency topval;
					// If TopValency does not parse, topval keeps the enum's default (zero) value.
					Enum.TryParse(args["TopValency"], out topval);
					Flux.BPunch punch = new Flux.BPunch { Angle = angle, Radius = radius };
					((Flux.BTool)punch).Height = height;
					((Flux.BTool)punch).TopValency = topval;
					ret = BPunch.Wrap(punch);
					// An angle of 180 marks a flat punch; EQ is used rather than == on the float
					// angle.
					if (180d.EQ(angle))
						ret.Q.SplFlavor = (Flux.BTool.ESplFlavor)ESplFlavor.FlatPunch;
					break;
				case EKind.Die:
					EBValency botval;
					Enum.TryParse(args["BotValency"], out botval);
					Flux.BDie die = new Flux.BDie { Angle = angle, VWidth = GetF("VWidth"), Radius = radius };
					((Flux.BTool)die).Height = height;
					((Flux.BTool)die).BottomValency = botval;
					ret = BDie.Wrap(die);
					// A hem die takes the spring hem flavour and its SplParams from a comma list,
					// e.g. "1,2,5" gives three floats; the Height getter later reads the third of
					// these.
					if (type == BParametric.EType.HemDie)
					{
						ret.Q.SplFlavor = (Flux.BTool.ESplFlavor)ESplFlavor.SpringHem;
						ret.Q.SplParams = args["Params"].Split(',').Select(BA.ParseF).ToArray();
					}
					// Checked after the hem branch, so a 180 degree hem die ends up flavoured
					// FlatDie while keeping the SplParams set above.
					if (180d.EQ(angle))
						ret.Q.SplFlavor = (Flux.BTool.ESplFlavor)ESplFlavor.FlatDie;
					break;
				// Both holder kinds build an adapter; IsUpperAdapter is true only for PunchHolder.
				case EKind.PunchHolder:
				case EKind.DieHolder:
					EBValency tv, bv;
					Enum.TryParse(args["TopValency"], out tv);
					Enum.TryParse(args["BotValency"], out bv);
					Flux.BAdapter adap = new Flux.BAdapter { IsUpperAdapter = kind == EKind.PunchHolder, TopValency = tv, BottomValency = bv };
					((Flux.BTool)adap).Height = height;
					ret = BAdapter.Wrap(adap);
					break;
			}
			// Set after the switch so every kind gets parametric info owned by the new Flux tool,
			// with the type cast by number.
			ret.Q.ParametricInfo = new Flux.BParametric(ret.Q) { Type = (Flux.BParametric.EType)type };
			ret.Q.Name = args["Name"];
			ret.Q.MaxLoad = GetF("MaxLoad");
			ret.Q.Group = args.SafeGet("Group", "Custom");
			// Priority is stored one lower as the penalty, e.g. Priority "3" gives NPenalty 2.
			ret.Q.NPenalty = GetI("Priority") - 1;
			if (GetI("Robust") == 1)
				ret.Q.Flags |= (Flux.BTool.EFlags)EFlags.Coining;
			// BA.Testing gives Guid.Empty; otherwise each call gets a fresh Guid.
			ret.Q.Guid = BA.Testing ? Guid.Empty : Guid.NewGuid();
			int GetI(string key) { return BStringExtensions.ToInt(args[key]); }
			// GetPieces is a local function declared further down, which C# allows to be called
			// here.
			List < Flux.BTool.CatalogPiece > pieces = GetPieces(args["Pieces"]);
			ret.Q.ParametricInfo.Profiles = profiles != null ? profiles.Select(a => a.P).ToList() : null;
			// Profile pieces are appended after the numeric pieces parsed from Pieces.
			if (profiles != null)
				pieces.AddRange(profiles.Select(a => a.P.Piece));
			// Splits on commas, upper-cases each entry and drops those BA.TryParse rejects,
			// walking backwards so RemoveAt does not skip the next entry. For "1000,x,500", if "X"
			// fails to parse, the result is two Std pieces of length 1000 and 500, each with
			// quantity 1.
			List<Flux.BTool.CatalogPiece> GetPieces(string str)
			{
				List<string> tmp = str.Split(',').ToList();
				double parsed = 0;
				for (int i = tmp.Count - 1; i >= 0; i--)
				{
					tmp[i] = tmp[i].ToUpper();
					if (BA.TryParse(tmp[i], out parsed))
						continue;
					tmp.RemoveAt(i);
				}
				return tmp.Select(a => new Flux.BTool.CatalogPiece { Length = a.ToFloat(0), Kind = Flux.BTool.EPiece.Std, Qty = 1 }).ToList();
			}
			ret.Q.CatalogSet = pieces.ToArray();
			return ret;
		}

		#region Project
		/// <summary>
		/// Builds fresh API copies on each read, so changing the returned array does not alter the
		/// tool.
		/// </summary>
		public CatalogPiece[] CatalogSet { get { return Q.CatalogSet.Select(a => new CatalogPiece(a)).ToArray(); } }
		#endregion

		#region Tools
		/// <summary>
		/// With BA.RightAngle the stored height is returned unchanged. Otherwise an RHolder punch
		/// holder or RShaft punch with SplParams reports SplParams[0], and a spring hem die reports
		/// its height less SplParams[2]: height 100 with SplParams[2] of 5 gives 95.
		/// </summary>
		[Rep(EGTag.R3)] public double Height {
			get {
				if (BA.RightAngle)
					return Q.Height;
				if (Kind == EKind.PunchHolder && SplFlavor == ESplFlavor.RHolder && Q.SplParams != null)
					return Q.SplParams[0];
				if (Kind == EKind.Punch && SplFlavor == ESplFlavor.RShaft && Q.SplParams != null)
					return Q.SplParams[0];
				return Q.Height - (Q.IsSpringHemDie ? Q.SplParams[2] : 0);
			} }
		/// <summary>
		/// Returns a new wrapper on each read; its constructor also sets the Flux parametric owner
		/// to this tool.
		/// </summary>
		public BParametric Parametric {
			get {
				return Q.ParametricInfo != null ? new BParametric(Q.ParametricInfo, this) : null; }
			}
		/// <summary>
		/// Null when the Flux tool has no shape, otherwise one wrapped polyline per Flux polyline.
		/// </summary>
		public Pline[] Shape { get {
				Flux.Pline[] shape = Q.Shape;
				return shape == null ? null : shape.Select(a => new Pline(a)).ToArray();
			} }
		public int NPenalty { get { return Q.NPenalty; } set { Q.NPenalty = value; } }
		public BToolLibrary Owner { get { return BToolLibrary.Wrap(Q.Owner); } }
		public EFlags Flags { get { return (Flux.API.BTool.EFlags)Q.Flags; } }
		#endregion

		public void ExportDXF(string fileName) {
			BToolDXFWriter writer = new BToolDXFWriter(Q);
			writer.Export(fileName);
		}
		public void ExportARV(string filename) {
			var writer = new ToolARVWriter();
			writer.Add(Q);
			writer.Save(filename);
		}

		public void Save(string filename) {
			AuCurl.Save(Q, filename);
		}
		public void Save(TextWriter tw) {
			AuCurl.Save(Q, tw);
		}

		protected internal BTool(Flux.BTool q) {
			Q = q;
		}
		/// <summary>
		/// Null maps to null; any Flux tool type other than punch, die or adapter throws.
		/// </summary>
		internal static BTool Wrap(Flux.BTool q) {
			return q == null ? null : q switch {
				Flux.BPunch a => BPunch.Wrap(a),
				Flux.BDie a => BDie.Wrap(a),
				Flux.BAdapter a => BAdapter.Wrap(a),
				_ => throw new Exception("Unmapped type " + q.GetType().FullName)
			};
		}
		public override string	ToString() { return Q.ToString(); }
		public override int GetHashCode() { return Q.GetHashCode(); }
		/// <summary>
		/// Two wrappers are equal when their Flux tools are equal, regardless of wrapper instance.
		/// </summary>
		public override bool Equals(object obj) { return obj is BTool a && a.Q.Equals(Q); }
		public bool		CanFlip				{ get { return Q.CanFlip; } }
		public string	Group				{ get { return Q.Group; } }
		public Guid		Guid				{ get { return Q.Guid; } }
		public float	InstallHeight		{ get { return Q.InstallHeight; } }
		public float	MaxLoad				{ get { return Q.MaxLoad; } }
		public string	Name				{ get { return Q.Name; } }
		public string	OrderNo				{ get { return Q.OrderNo; } }
		public ESplFlavor	SplFlavor			{ get { return (Flux.API.BTool.ESplFlavor)Q.SplFlavor; } }
		public float[]	SplParams			{ get { return Q.SplParams; } }
		public string		ToolGroup			{ get { return Q.ToolGroup; } }
		public string		AltToolGroup		{ get { return Q.AltToolGroup; } }
		public EBValency	BottomValency		{ get { return Q.BottomValency; } }
		public bool			FlipTogether		{ get { return Q.FlipTogether; } set { Q.FlipTogether = value; } }
		public bool		IsCoining			{ get { return Q.IsCoining; } }
		public bool		IsExtender			{ get { return Q.IsExtender; } }
		public bool		IsUpper				{ get { return Q.IsUpper; } }
		public EKind	Kind				{ get { return (Flux.API.BTool.EKind)Q.Kind; } }
		public string	ShortName			{ get { return Q.ShortName; } }
		public EBValency	TopValency		{ get { return Q.TopValency; } }
		public short	WZGTyp				{ get { return Q.WZGTyp; } }

		/// <summary>
		/// A null argument passes a null Flux tool on to IsSameAs.
		/// </summary>
		public bool IsSameAs(BTool b) { return Q.IsSameAs(b?.Q); }

		public enum EFinish { None, Gunmetal, Nickel, Hardening, Lacquered, Plasma, Gas, HardenZn, HardenFe, HardenVa, HardenAl, HardenZnD, PTFE }
		/// <summary>
		/// Bit values combined with |; GetTool sets Coining when Robust is 1, and casts to the Flux
		/// flags keep the number, not the name.
		/// </summary>
		[Flags] public enum EFlags { SwingFolding = 0x0001, Coining = 0x0002, FlipTogether = 0x0008 }
		/// <summary>
		/// PushDown and DownPush are aliases sharing the numbers of DieHolder and PunchHolder, so
		/// they compare equal to them.
		/// </summary>
		public enum EKind { Punch, Die, PunchHolder, DieHolder, PushDown = DieHolder, DownPush = PunchHolder }
		public enum EPiece : short { Std, LeftEar, RightEar, Gauging, Custom, Grooved, MachLck, MachLckLeft, MachLckRight }
		public enum EPriority { High=4, Normal=3, Low=2, Manual=1 }
		/// <summary>
		/// Values are cast by number to and from the Flux flavour enum, so the explicit numbers
		/// carry the meaning.
		/// </summary>
		public enum ESplFlavor { None, HemPunch = 2, HemBlock = 10, ZBendDie = 11, ZBendPunch = 12, RShaft = 13, RHolder = 14, I0HemDie = 15, I0HemPunch = 16, WingDie = 17, DVHolder = 18, FlatPunch = 19, FlatDie = 20, SelfHemDie = 21, DoubleV = 22, SpringHem = 23, SwivelHem = 24, SwivelUnit = 25, FormPunch = 26, FormDie = 27, FoldPunch = 28, FoldDie = 29, ProfilePunch = 30, ProfileDie = 31, PneumaticHemHolder = 32 }

		/// <summary>
		/// Equality and ordering convert both sides to Flux pieces and use their CompareTo; the
		/// hash uses only Length and Kind.
		/// </summary>
		public readonly struct Piece : IComparable<Piece> {
			public readonly short WZGArt;
			public readonly EPiece Kind;
			[Rep(EGTag.R3)] public readonly float Length;

			public Piece(float length, EPiece kind = EPiece.Std, short wzgArt = 0) { Kind = kind; Length = length; WZGArt = wzgArt; }
			internal Piece(Flux.BTool.Piece piece) { Kind = (Flux.API.BTool.EPiece)piece.Kind; Length = piece.Length; WZGArt = piece.WZGArt; }

			internal Flux.BTool.Piece P {
				get {
					return new Flux.BTool.Piece { Kind = (Flux.BTool.EPiece)Kind, Length = Length, WZGArt = WZGArt };
				} }
			public override bool Equals(object obj) {
				return obj is Piece p && P.CompareTo(p.P) == 0;
			}
			public override int GetHashCode() { return Length.GetHashCode() + 31 * Kind.GetHashCode(); }
			public int CompareTo(Piece other) { return P.CompareTo(other.P); }
			public List<Pline> GetFrontView(BTool tool, double x) {
				return P.GetFrontView(tool.Q, x).Select(b => Pline.Wrap(b)).ToList();
			}
		}

		/// <summary>
		/// The internal constructor copies only the first Flux shape into Shape and leaves Shapes,
		/// Finish and CustomCounter at their defaults, while CreateFCatalogPiece rebuilds Flux
		/// shapes from Shapes[0] alone, so a piece copied from Flux and converted back carries no
		/// shapes.
		/// </summary>
		public readonly struct CatalogPiece {
			public readonly EPiece Kind;
			[Rep(EGTag.R3)] public readonly float Length;
			[Rep(EGTag.R3)] public readonly float InsertLength;
			[Rep(1107)] public readonly int Qty;
			public readonly Pline Shape;
			[Rep(1108)] public readonly string OrderNo;
			public readonly short WZGArt;
			public readonly EFinish Finish;
			public readonly int CustomCounter;
			public readonly Pline[] Shapes;

			/// <summary>
			/// InsertLength starts equal to Length; Qty and the other fields stay at their
			/// defaults, so Qty is 0.
			/// </summary>
			public CatalogPiece(float length) { Length = length; InsertLength = length; }
			internal CatalogPiece(Flux.BTool.CatalogPiece piece) {
				Kind = (Flux.API.BTool.EPiece)piece.Kind; Length = piece.Length; InsertLength = piece.InsertLength; Qty = piece.Qty; Shape = piece.Shapes == null ? null : new Pline(piece.Shapes[0]); OrderNo = piece.OrderNo; WZGArt = piece.WZGArt;
			}
			internal static Flux.BTool.CatalogPiece CreateFCatalogPiece(CatalogPiece piece) {
				return new Flux.BTool.CatalogPiece {
					Kind = (Flux.BTool.EPiece)piece.Kind, Length = piece.Length, InsertLength = piece.InsertLength, Qty = piece.Qty, Shapes = piece.Shapes.IsBlank() ? null : new Flux.Pline[] { new Flux.Pline(piece.Shapes[0].Q.Segs) }, OrderNo = piece.OrderNo, WZGArt = piece.WZGArt
				};
			}
			/// <summary>
			/// Chains to the length constructor so InsertLength is set before kind and type are
			/// added.
			/// </summary>
			public CatalogPiece(float length, EPiece kind, short wzgart) : this(length) {
				Kind = kind; WZGArt = wzgart;
			}
		}
	}

	public class BParametric
	{
		internal Flux.BParametric		P;

		public BParametric(BTool tool, EType type) {
			P = new Flux.BParametric(tool.Q) { Type = (Flux.BParametric.EType)type };
		}
		/// <summary>
		/// Rebinds the Flux parametric data to the given tool as its owner.
		/// </summary>
		internal BParametric(Flux.BParametric p, BTool tool) {
			P = p;
			P.Owner = tool.Q;
		}

		public Dictionary<string, float> Args {
			get {
				return P.Args;
			} set {
				P.Args = value;
			} }
		public EType Type {
			get {
				return (Flux.API.BParametric.EType)P.Type;
			} }

		public static Pline[] GetValencyPline(EBValency valency) { return Flux.BParametric.GetValencyPline(valency).Select(a => new Pline(a)).ToArray(); }
		public static bool IsShoulderValency(EBValency valency) { return Flux.BParametric.IsShoulderValency(valency); }

		public Pline[] Build() {
			return P.Build().Select(a => new Pline(a)).ToArray();
		}

		/// <summary>
		/// DownLap, UpLap, Force and SlideMove alias existing values, and the type is cast by
		/// number to the Flux enum.
		/// </summary>
		public enum EType { Punch0, Punch1, Punch2, Die, HemDie, PunchHolder, DieHolder, DownLap = Die, UpLap = Punch0, Force = Punch1, SlideMove = Punch2 }
	}

	public class BParamPiece
	{
		internal FBParamPiece P;

		public BParamPiece(BTool.EPiece kind) {
			P = new FBParamPiece((Flux.BTool.EPiece)kind);
		}
		internal BParamPiece(FBParamPiece piece) {
			P = piece;
		}

		public Dictionary<string, float> Args {
			get {
				return P.Args;
			}
			set {
				P.Args = value;
			}
		}
	}

	public class BToolList {
		internal readonly Flux.BToolList	Q;

		/// <summary>
		/// The pieces are converted to Flux pieces through a lazy Select, so they are enumerated
		/// only when the Flux list reads them.
		/// </summary>
		public void			SetInventory(BTool tool, IEnumerable<BTool.Piece> pieces) { Q.SetInventory(tool.Q, pieces.Select(a=>a.P)); }
		public IEnumerable<BTool.Piece>		GetInventory(BTool tool) { return Q.GetInventory(tool.Q).Select(a=>new BTool.Piece(a)); }

		protected internal BToolList(Flux.BToolList q) {
			Q = q;
		}
		internal static BToolList Wrap(Flux.BToolList q) {
			return q == null ? null : new BToolList(q);
		}
		public override string	ToString() { return Q.ToString(); }
		public override int GetHashCode() { return Q.GetHashCode(); }
		public override bool Equals(object obj) { return obj is BToolList a && a.Q.Equals(Q); }

		public BToolList() { Q = new Flux.BToolList(); }
		/// <summary>
		/// Each enum collection is copied into an immutable array with its element type converted.
		/// </summary>
		public ImmutableArray<EFilm> Films { get { return Q.Films.ToIArrayFast<Sheaf.EFilm, EFilm>();	} }
		public Guid		Guid				{ get { return Q.Guid; } }
		public ImmutableArray<string> Machines	{ get { return Q.Machines.ToIArrayFast(); } }
		public ImmutableArray<string>	Materials			{ get { return	Q.Materials.ToIArrayFast();	} }
		public float	MaxRadius			{ get { return Q.MaxRadius; } }
		public float	MaxThick			{ get { return Q.MaxThick; } }
		public float	MinRadius			{ get { return Q.MinRadius; } }
		public float	MinThick			{ get { return Q.MinThick; } }
		public string	Name				{ get { return Q.Name; } }
		public ImmutableArray<ESurface> Surfaces { get { return Q.Surfaces.ToIArrayFast<Sheaf.ESurface, ESurface>(); } }
		public string Tags { get { return Q.Tags; } }
		/// <summary>
		/// Wraps lazily; an unmapped Flux tool type makes Wrap throw during enumeration, not when
		/// this property is read.
		/// </summary>
		public IEnumerable<BTool>	Tools				{ get { return Q.Tools.Select(BTool.Wrap); } }
		public ImmutableArray<ETreatment>	Treatments			{ get { return Q.Treatments.ToIArrayFast<Sheaf.ETreatment, ETreatment>();	} }

		/// <summary>
		/// A null tool is forwarded as a null Flux tool.
		/// </summary>
		public void		Add(BTool tool) {													Q.Add(tool?.Q); }
		public void Flush() { Q.Flush(); }
		public int GetPenalty(BTool tool) { return Q.GetPenalty(tool?.Q); }
		public bool Has(BTool tool) { return Q.Has(tool?.Q); }
		public void	Remove(BTool tool) {												Q.Remove(tool?.Q); }
		public void SetPenalty(BTool tool, int n) { Q.SetPenalty(tool?.Q, n); }
	}

	public class BSensorPair {
		internal readonly Flux.BSensorPair	Q;

		/// <summary>
		/// Wraps every range into a new array on each read.
		/// </summary>
		public Range[] Ranges { get { return Q.Ranges.Select(Range.Wrap).ToArray(); } }

		protected internal BSensorPair(Flux.BSensorPair q) {
			Q = q;
		}
		internal static BSensorPair Wrap(Flux.BSensorPair q) {
			return q != null ? new BSensorPair(q) : null;
		}
		public override string ToString() { return Q.ToString(); }
		public override int GetHashCode() { return Q.GetHashCode(); }
		public override bool Equals(object obj) { return obj is BSensorPair a && a.Q.Equals(Q); }

		public string Disk1 { get { return Q.Disk1; } }
		public string Disk2 { get { return Q.Disk2; } }
		public string Name { get { return Q.Name; } }
		public short WzgArt { get { return Q.WzgArt; } }

		public readonly struct FlangeLen {
			internal readonly Flux.BSensorPair.FlangeLen	Q;

			internal FlangeLen(Flux.BSensorPair.FlangeLen q) {
				Q = q;
			}
			public override string ToString() { return Q.ToString(); }

			public FlangeLen(float angle, float length) {
				Q = new Flux.BSensorPair.FlangeLen(angle, length);
			}
			public float	Angle				{ get { return Q.Angle; } }
			public float	Length			{ get { return Q.Length; } }
		}

		public class Range
		{
			internal readonly Flux.BSensorPair.Range Q;

			protected internal Range(Flux.BSensorPair.Range q) {
				Q = q;
			}
			internal static Range Wrap(Flux.BSensorPair.Range q) {
				return q != null ? new Range(q) : null;
			}
			public override string ToString() { return Q.ToString(); }
			public override int GetHashCode() { return Q.GetHashCode(); }
			public override bool Equals(object obj) { return obj is Range a && a.Q.Equals(Q); }

			/// <summary>
			/// The DRange arguments are passed on as their internal Flux values.
			/// </summary>
			public Range(float tensile, DRange thick, DRange angle, string punch, int punchNo) {
				Q = new Flux.BSensorPair.Range(tensile, thick.Q, angle.Q, punch, punchNo);
			}

			/// <summary>
			/// Returns a new wrapper around the Flux empty range on each read.
			/// </summary>
			public static Range Empty {
				get {
					return Wrap(Flux.BSensorPair.Range.Empty);
				} }
			public string Punch { get { return Q.Punch; } }
			public int PunchNo { get { return Q.PunchNo; } }
			public float Tensile { get { return Q.Tensile; } }
			public DRange	Angle		{ get { return new DRange(Q.Angle); } }
			public DRange	Thickness				{ get { return new DRange(Q.Thickness);	} }
		}
	}

	public readonly struct BGPathData
	{
		internal readonly	Flux.BGPathData	Q;

		/// <summary>
		/// The machine system value is cast by number to the Flux bend machine enum.
		/// </summary>
		public BGPathData(double safetyY, double safetySpeedY, double safetyZPos, double smallRDelta, EBGSystem bgSystem) {
			Q = new Flux.BGPathData(safetyY, safetySpeedY, safetyZPos, smallRDelta, (Flux.BendMachine.EBGSystem)bgSystem);
		}
	}
}
