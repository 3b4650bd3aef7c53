/*
 * Describes a repeatable nesting cell of one or two placed units: its footprint (XBound, YBound),
 * the pitch between copies (XButt, YButt) and optional half-cell extensions. GetColsAndRows fits a
 * grid of copies into an area, and GetSize reports that grid's extent. PostProcess sets the
 * half-cell step of pair cells from their placed units. CompareTo gives a sort order, while Rank
 * compares two cells by dominance over bounds and array spans. Each cell takes a fresh UID from
 * its owner.
 */
using System;
using System.Linq;
using System.Text;
namespace Flux {

/// <summary>
/// The main tool of Nest, a ready-to-instantiate nesting unit.
/// </summary>
public class NestCell : IComparable<NestCell> {
	public enum EKind {
		Singleton,
		Array,
		Pair,
		/// <summary>
		/// Two parts as a mirrored pair in array
		/// </summary>
		PairArray
	}
	
	public struct Unit {
		private double mAngle;
		public Vector2 Shift;

		/// <summary>
		/// Stores the inverse of the given transform: angle negated and normalized, shift negated.
		/// </summary>
		public Unit(double invAngle, Point2 invShift) {
			mAngle = Geo.NormalizeAngle(-invAngle);
			Shift = -(Vector2)invShift;
		}

		public double Angle {
			get => mAngle;
			set => mAngle = Geo.NormalizeAngle(value);
		}
	}

	public struct ColsRows {
		public short Cols, Rows, Mask;
	}

	public NestCell(NestData owner, double xBound, double yBound, double payload, EKind kind, bool kw) {
		mOwner = owner;
		mUID = ++owner.NextUID;
		XBound = XButt = xBound;
		YBound = YButt = yBound;
		Payload = payload;
		// Span of an 11-copy array, bound plus ten pitches; the pitch equals the bound here, so
		// bound 5 gives 55.
		XArray = XBound * 11;
		YArray = YBound * 11;
		mKind = kind;
		KW = kw;
	}

	/// <summary>
	/// for NestCell( XBound, YBound, XButt, YButt, KW )
	/// </summary>
	public NestCell(NestData owner, double xBound, double yBound, double xButt, double yButt, double payload, EKind kind, bool kw) {
		mOwner = owner;
		mUID = ++owner.NextUID;
		XBound = xBound;
		YBound = yBound;
		XButt = xButt;
		YButt = yButt;
		Payload = payload;
		
		// E.g. bound 5 and pitch 4 give a span of 45.
		XArray = XBound + 10 * XButt;
		YArray = YBound + 10 * YButt;
		mKind = kind;
		KW = kw;
	}


	private NestCell() { }

	public Bound2d Bound => new(0d, 0d, XBound, YBound);
	/// <summary>
	/// 99999 means no half cell; the checks test against 99998.
	/// </summary>
	[AuDefault(99999d)]
	public double DXHalfCell = 99999d;
	[AuDefault(99999d)]
	public double DYHalfCell = 99999d;

	public EKind Kind => mKind;
	public NestData Owner => mOwner;
	public int UID => mUID;
	public int UnitCount { get { return Kind == EKind.Singleton || Kind == EKind.Array ? 1 : 2; } }
	public readonly double XBound;
	public readonly double YBound;
	public readonly double XButt;
	public readonly double YButt;
	public readonly double Payload;
	private readonly double XArray;
	private readonly double YArray;
	private EKind mKind;
	private NestData mOwner;
	private int mUID;
	public Unit[] Units;
	public readonly bool KW;
	public float CommonlineLength;

	/// <summary>
	/// Orders by kind, then first-unit angle (1e-6 tolerance), then height, width and array area;
	/// Units must be set.
	/// </summary>
	public int CompareTo(NestCell other) {
		if (Kind != other.Kind) return Kind - other.Kind;
		var da = Units[0].Angle - other.Units[0].Angle;
		var sg = DoubleExtensions.Sign(da, 1e-6); 
		if (sg != 0) return sg;
		if (YBound < other.YBound - 1e-6) return -1;
		if (YBound > other.YBound + 1e-6) return 1;
		if (XBound < other.XBound - 1e-6) return -1;
		if (XBound > other.XBound + 1e-6) return 1; // pick up the thinner one
		if (XArray * YArray < other.XArray * other.YArray - 1e-3) return -1;
		if (XArray * YArray > other.XArray * other.YArray + 1e-3) return 1;
		return 0;
	}
	
	const double DIFF_MAT_CALC = 0.001;

	/// <summary>
	/// Truncates (area − bound)/pitch + 1 with 0.001 slack, e.g. area 100, bound 10, pitch 9 gives
	/// 11 (10 + 10·9 = 100); mask bits 1 and 2 mark an extra half cell that still fits in X or Y.
	/// </summary>
	public bool GetColsAndRows(double xArea, double yArea, out ColsRows ccr) {
		ccr.Cols = (short)((xArea - XBound) / XButt + 1d + DIFF_MAT_CALC / XButt);
		ccr.Rows = (short)((yArea - YBound) / YButt + 1d + DIFF_MAT_CALC / YButt);
		ccr.Mask = 0;
		if (DXHalfCell < 99998) {
			var nW = XBound + (ccr.Cols - 1) * XButt;
			if (nW + DXHalfCell < xArea + 1e-3) ccr.Mask |= 1;
		}
		if (DYHalfCell < 99998) {
			var nH = YBound + (ccr.Rows - 1) * YButt;
			if (nH + DYHalfCell < yArea + 1e-3) ccr.Mask |= 2;
		}
		return ccr.Cols > 0 && ccr.Rows > 0;
	}
	/// <summary>
	/// Bound plus (count − 1) pitches, plus the half cell for each set mask bit.
	/// </summary>
	internal Size2 GetSize(ColsRows ccr) {
		var size = new Size2(XBound + (ccr.Cols - 1) * XButt, YBound + (ccr.Rows - 1) * YButt);
		if ((ccr.Mask & 1) != 0)
			size.X += (float)DXHalfCell;
		if ((ccr.Mask & 2) != 0)
			size.Y += (float)DYHalfCell;
		return size;
	}

	/// <summary>
	/// Swaps X and Y bounds and pitches, copies the unit structs and turns them by 90°.
	/// </summary>
	internal NestCell MakeRotated90() {
		var n = new NestCell(mOwner, YBound, XBound, YButt, XButt, Payload, Kind, KW) { Units = Units.ToArray(), CommonlineLength = CommonlineLength };
		n.RotateUnits90();
		return n;
	}

	/// <summary>
	/// For pairs to find out the X- or Y- bound.
	/// </summary>
	public void PostProcess(Outline outline) {
		// Overlap of the two placed boxes in X (ox) and Y (oy), each relative to the first box; a
		// larger X overlap means the pair stacks vertically, so unit 0 becomes the lower one and
		// DYHalfCell is unit 0's top plus the pitch minus unit 1's top, and likewise along X
		// otherwise.
		if (Kind != EKind.PairArray && Kind != EKind.Pair) return;
		var pl1 = outline.RotateAndMove(Units[0].Angle, Units[0].Shift);
		var pl2 = outline.RotateAndMove(Units[1].Angle, Units[1].Shift);
		var b1 = pl1.Bound;
		var b2 = pl2.Bound;
		var ox = (b1.XMin < b2.XMin) ? (b1.XMax - b2.XMin) / b1.Width : (b2.XMax - b1.XMin) / b1.Width; // like 1”/53.5” to prioritize X-axis bound packing
		var oy = (b1.YMin < b2.YMin) ? (b1.YMax - b2.YMin) / b1.Height : (b2.YMax - b1.YMin) / b1.Height; // like .9”/11” to prioritize Y-axis bound packing
		var swap = false;
		if (ox > oy) {
			if (b1.YMin > b2.YMin) swap = true;
		}
		else {
			if (b1.XMin > b2.XMin)swap = true;
		}
		if (swap) {
			BA.Swap(ref b1, ref b2);
			BA.Swap(ref Units[0], ref Units[1]);
		}
		if (ox > oy) DYHalfCell = b1.YMax + YButt - b2.YMax;
		else DXHalfCell = b1.XMax + XButt - b2.XMax;
	}
	
	public int Rank(NestCell other, double discriminate) { // marking 1 for this to win, -1 vice versa, 0 for no meaning
		// Returns 1 when this cell is no larger in every bound and span, −1 for the reverse, 0 for
		// different unit counts or mixed results; phase 0 uses 0.001, phase 1 the discriminate,
		// and all-equal in phase 1 goes to commonline length.
		if (UnitCount != other.UnitCount) return 0;
		for (int dphase = 0; dphase < 2; ++dphase) {
			var pval = dphase == 0 ? 0.001 : discriminate;
			var eqs = new int[4];
			if (!XBound.EQ(other.XBound, pval))
				eqs[0] = XBound < other.XBound ? 1 : -1;
			if (!YBound.EQ(other.YBound, pval))
				eqs[1] = YBound < other.YBound ? 1 : -1;
			if (!XArray.EQ(other.XArray, pval * 10))
				eqs[2] = XArray < other.XArray ? 1 : -1;
			if (!YArray.EQ(other.YArray, pval * 10))
				eqs[3] = YArray < other.YArray ? 1 : -1;
			if (eqs.All(a => a == 0)) {
				if (dphase != 0) {
					if (other.CommonlineLength > CommonlineLength + 1) return -1;
					return 1;
				}
			}
			else {
				if (eqs.All(a => a >= 0)) return 1;
				if (eqs.All(a => a <= 0)) return -1;
			}
		}
		return 0;
	}

	/// <summary>
	/// rotate units to get, 0 and 90 only
	/// </summary>
	internal void RotateUnits90() {
		for (int i = 0; i < Units.Length; ++i) {
			var u = Units[i];
			// Turns the shift 90° counterclockwise, (x, y) → (−y, x), then adds the new XBound in
			// X.
			u.Shift = new Vector2(XBound - u.Shift.Y, u.Shift.X);
			u.Angle += Geo.HalfPI;
			Units[i] = u;
		}
	}

	internal void SetUnit(Unit unit) {
		Units = new[] { unit };
		// Replaces all units with one; KW cells recompute their commonline length from the owner.
		if (KW) CommonlineLength = mOwner.GetCommonlineLength(this);
	}
	public override string ToString() {
		var sb = new StringBuilder();
		sb.AppendFormat("{0} {1}x{2} ", Kind, XBound.ToS(1), YBound.ToS(1));
		foreach (var u in Units) {
			sb.AppendFormat("| {0}° {1}", u.Angle.R2D().ToS(1), u.Shift.ToS(1));
		}
		return sb.ToString();
	}
}
}
