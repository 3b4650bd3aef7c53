using System;
using System.Collections.Generic;

namespace Flux;

/// <summary>
/// A press-brake tool of a tool library: punch (BPunch), die (BDie) or holder/adapter (BAdapter),
/// with its profile, valencies and the pieces (segment lengths) it comes in.
/// </summary>
public abstract partial class BTool
{
	public string Name;
	/// <summary>The tool's short name: its name where the library keeps none (stored null when the two are equal).</summary>
	public string ShortName { get => mShortName ?? Name; set => mShortName = value; }
	string mShortName;
	public string OrderNo;
	public string Group;
	public string ToolGroup;
	public string AltToolGroup;
	public Guid Guid;
	[AuIgnoreDefault] public float Height;
	[AuIgnoreDefault] public float InstallHeight;
	[AuIgnoreDefault] public float MaxLoad;
	[AuIgnoreDefault] public EBValency TopValency;
	[AuIgnoreDefault] public EBValency BottomValency;
	[AuIgnoreDefault] public ESplFlavor SplFlavor;
	[AuIgnoreDefault] public float[] SplParams;
	[AuIgnoreDefault] public EFlags Flags;
	[AuIgnoreDefault] public short WZGTyp;
	[AuIgnoreDefault] public int NPenalty;
	[AuIgnoreDefault] public bool IsExtender;
	public Pline[] Shape;
	public CatalogPiece[] CatalogSet;

	public string AltOrderNo;
	/// <summary>The library the tool belongs to; null for a loose tool.</summary>
	public BToolLibrary Owner;

	public abstract EKind Kind { get; }

	public bool IsDVHolder => SplFlavor == ESplFlavor.DVHolder;
	public bool IsHemBlock => SplFlavor == ESplFlavor.HemBlock;
	public bool IsPneumaticHemHolder => SplFlavor == ESplFlavor.PneumaticHemHolder;
	public bool IsHemPunch => SplFlavor == ESplFlavor.HemPunch;
	public bool IsWingDie => SplFlavor == ESplFlavor.WingDie;
	public bool IsSpringHemDie => SplFlavor == ESplFlavor.SpringHem;
	public bool IsSelfHemDie => SplFlavor == ESplFlavor.SelfHemDie;
	public bool IsI0HemPunch => SplFlavor == ESplFlavor.I0HemPunch;
	public bool IsI0HemDie => SplFlavor == ESplFlavor.I0HemDie;
	public bool IsZBendPunch => SplFlavor == ESplFlavor.ZBendPunch;
	public bool IsZBendDie => SplFlavor == ESplFlavor.ZBendDie;
	public bool IsFlatPunch => SplFlavor == ESplFlavor.FlatPunch;
	public bool IsFlatDie => SplFlavor == ESplFlavor.FlatDie;
	public bool IsDoubleVDie => SplFlavor == ESplFlavor.DoubleV;
	public bool IsRadiusHolder => SplFlavor == ESplFlavor.RHolder;

	public bool IsUpper => Kind == EKind.Punch || Kind == EKind.PunchHolder;

	public bool IsCoining
	{
		get => (Flags & EFlags.Coining) != 0;
		set => Flags = value ? Flags | EFlags.Coining : Flags & ~EFlags.Coining;
	}

	public bool FlipTogether
	{
		get => (Flags & EFlags.FlipTogether) != 0;
		set => Flags = value ? Flags | EFlags.FlipTogether : Flags & ~EFlags.FlipTogether;
	}

	public override string ToString() => Name;

	/// <summary>
	/// A length that pieces of a set can make up: the total, and the index of the shorter total it
	/// was built on by adding one piece (-1 when it is a single piece).
	/// </summary>
	public struct GenLength
	{
		public short Length;
		public int Basis;
	}

	/// <summary>
	/// Every distinct total up to maxLen that a sub-set of the given pieces adds up to, each piece
	/// used at most once. Each total is kept once, with the first way found to make it.
	/// </summary>
	public static GenLength[] GenerateLengths(IReadOnlyList<short> pieces, int maxLen)
	{
		var gens = new List<GenLength>();
		var seen = new HashSet<int>();
		foreach (var p in pieces)
		{
			int count = gens.Count;
			if (p <= maxLen && seen.Add(p))
				gens.Add(new GenLength { Length = p, Basis = -1 });
			for (int i = 0; i < count; i++)
			{
				int len = gens[i].Length + p;
				if (len <= maxLen && seen.Add(len))
					gens.Add(new GenLength { Length = (short)len, Basis = i });
			}
		}
		return gens.ToArray();
	}

	public enum EFinish { None, Gunmetal, Nickel, Hardening, Lacquered, Plasma, Gas, HardenZn, HardenFe, HardenVa, HardenAl, HardenZnD, PTFE }
	[Flags] public enum EFlags { SwingFolding = 0x0001, Coining = 0x0002, FlipTogether = 0x0008 }
	public enum EKind { Punch, Die, PunchHolder, DieHolder, Hem, SpringHem }
	/// <summary>Rib: the standard sections of a sectional (blade) set.</summary>
	public enum EPiece : short { Std, LeftEar, RightEar, Gauging, Custom, Grooved, MachLck, MachLckLeft, MachLckRight, Rib = Std }
	public enum ESplFlavor { None, HemPunch = 2, HemBlock = 10, ZBendDie = 11, ZBendPunch = 12, RShaft = 13, RHolder = 14, I0HemDie = 15, I0HemPunch = 16, WingDie = 17, DVHolder = 18, FlatPunch = 19, FlatDie = 20, SelfHemDie = 21, DoubleV = 22, SpringHem = 23, SwivelHem = 24, SwivelUnit = 25, FormPunch = 26, FormDie = 27, FoldPunch = 28, FoldDie = 29, ProfilePunch = 30, ProfileDie = 31, PneumaticHemHolder = 32, Parallel = 33, PermCollapse = 34, Spring = SpringHem, RollBend = 35 }

	/// <summary>One segment of a tool: its length and kind (standard piece, ear, gauging ...).</summary>
	public struct Piece : IComparable<Piece>
	{
		public short WZGArt;
		public EPiece Kind;
		public float Length;
		public EFinish Finish;
		/// <summary>Mounted turned end for end.</summary>
		public bool IsFlipped;
		/// <summary>Taken beyond what the inventory holds.</summary>
		public bool IsExcess;

		public Piece Flipped() => this with { IsFlipped = !IsFlipped };

		/// <summary>The piece seen from the other end: left and right ears swap.</summary>
		public Piece Mirrored() => this with { Kind = Kind.Mirror() };

		/// <summary>The front view (X along the mount, Z up) of the piece placed from x = start: its outline over the tool's height.</summary>
		public IEnumerable<Pline> GetFrontView(BTool tool, double start)
		{
			var b = new Bound2(tool.Shape);
			yield return Pline.MakeRectangle(start, b.YMin, start + Length, b.YMax);
		}

		public Piece WithWZGArt(short wzgArt) => this with { WZGArt = wzgArt };

		/// <summary>Same kind, length and finish.</summary>
		public bool EQ(Piece other) => Kind == other.Kind && Length.EQ(other.Length) && Finish == other.Finish;

		/// <summary>Same kind, length and finish as a catalogue piece.</summary>
		public bool EQ(CatalogPiece other) => Kind == other.Kind && Length.EQ(other.Length) && Finish == other.Finish;

		public Piece(float length, EPiece kind = EPiece.Std, short wzgArt = 0)
		{
			Length = length;
			Kind = kind;
			WZGArt = wzgArt;
		}

		public Piece(float length, short wzgArt, EFinish finish)
		{
			Length = length;
			WZGArt = wzgArt;
			Finish = finish;
		}

		public Piece(float length, EPiece kind, EFinish finish, short wzgArt)
		{
			Length = length;
			Kind = kind;
			Finish = finish;
			WZGArt = wzgArt;
		}

		public int CompareTo(Piece other)
		{
			var n = Length.CompareTo(other.Length);
			if (n == 0) n = Kind.CompareTo(other.Kind);
			if (n == 0) n = WZGArt.CompareTo(other.WZGArt);
			return n;
		}

		public override string ToString() => Kind == EPiece.Std ? Length.ToString() : $"{Length} {Kind}";

		/// <summary>The text form an inventory is saved in: "length" or "length kind".</summary>
		public string ToCurl() => Kind == EPiece.Std ? Length.ToString(System.Globalization.CultureInfo.InvariantCulture) : $"{Length.ToString(System.Globalization.CultureInfo.InvariantCulture)} {Kind}";

		/// <summary>A piece from its saved text form (see <see cref="ToCurl"/>).</summary>
		public Piece(string text)
		{
			var parts = (text ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			float.TryParse(parts.Length > 0 ? parts[0] : "0", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out Length);
			if (parts.Length > 1)
				Enum.TryParse(parts[1], true, out Kind);
		}
	}

	/// <summary>A piece as the tool catalogue lists it; catalogues are in order of kind, then length.</summary>
	public struct CatalogPiece : IComparable<CatalogPiece>
	{
		public EPiece Kind;
		public float Length;
		public float InsertLength;
		public int Qty;
		public Pline[] Shapes;
		public string OrderNo;
		public short WZGArt;
		public EFinish Finish;
		public int CustomCounter;

		/// <summary>A piece from its text form, as <see cref="ToString"/> writes it: "length" or "length kind".</summary>
		public CatalogPiece(string text)
		{
			var parts = (text ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			float.TryParse(parts.Length > 0 ? parts[0] : "0", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out Length);
			if (parts.Length > 1)
				Enum.TryParse(parts[1], true, out Kind);
		}

		public int CompareTo(CatalogPiece other)
		{
			var n = Kind.CompareTo(other.Kind);
			if (n == 0) n = Length.CompareTo(other.Length);
			return n;
		}

		/// <summary>Same kind, length and finish.</summary>
		public bool EQ(CatalogPiece other) => Kind == other.Kind && Length.EQ(other.Length) && Finish == other.Finish;

		public override string ToString() => Kind == EPiece.Std ? Length.ToString(System.Globalization.CultureInfo.InvariantCulture) : $"{Length.ToString(System.Globalization.CultureInfo.InvariantCulture)} {Kind}";
	}
}
