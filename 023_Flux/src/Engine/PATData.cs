using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux.Internal;

/// <summary>
/// Punch autotooling data for one contour: the contour and its segments, each segment's
/// direction (Flavor), and which segments the tools placed so far cover.
/// </summary>
public class PATData
{
	/// <summary>Direction of an axis-parallel straight segment; (value - 1) * 90 degrees is its angle.</summary>
	public enum EFlavor : byte { Other = 0, Right = 1, Up = 2, Left = 3, Down = 4 }

	public readonly PunchAutotooler PAT;
	public readonly E2Pline Ent;
	public readonly Segment[] Segs;
	public readonly EFlavor[] Flavor;
	readonly bool[] mCovered;

	public PATData(PunchAutotooler pat, E2Pline ent)
	{
		PAT = pat;
		Ent = ent;
		Segs = ent.Pline.Segs.ToArray();
		Flavor = Segs.Select(GetFlavor).ToArray();
		mCovered = new bool[Segs.Length];
	}

	public IStepCollection Tech => PAT.Tech;
	public Pline Pline => Ent.Pline;
	public PunchCAMSettings Settings => Tech.Config.SettingsPunchCAM;

	StdShapeDesc? mShape;
	/// <summary>The standard shape the contour is recognized as (Freeform when it is none).</summary>
	public StdShapeDesc Shape => mShape ??= new ShapeRecognizer(Pline).Recognize();

	/// <summary>Bounding box of the contour.</summary>
	public Bound2d Bound => new Bound2d(Pline.Bound);

	/// <summary>Length of segment seg.</summary>
	public double Len(int seg) => Segs[seg].Length;

	public bool IsCovered(int seg) => mCovered[seg];

	List<short> mCornerL, mRectNotch, mVNotch, mUNotch, mSemicircle, mFillets, mChamfers;

	/// <summary>Starts of two axis-parallel legs meeting at a concave right-angle corner.</summary>
	public List<short> CornerLSegs => mCornerL ??= Find(i => IsAxis(i) && IsAxis(i + 1) && IsRight(i) && IsConcave(i));
	/// <summary>Starts of three axis-parallel segments forming a rectangular notch (side, bottom, side).</summary>
	public List<short> RectNotchSegs => mRectNotch ??= Find(i => IsAxis(i) && IsAxis(i + 1) && IsAxis(i + 2) &&
		IsRight(i) && IsRight(i + 1) && IsConcave(i) && IsConcave(i + 1));
	/// <summary>Starts of two 45-degree lines meeting at a concave right angle (a V notch).</summary>
	public List<short> VNotchSegs => mVNotch ??= Find(i => Is45(i) && Is45(i + 1) && IsRight(i) && IsConcave(i));
	/// <summary>Starts of side, half-circle arc, side: a U notch.</summary>
	public List<short> UNotchSegs => mUNotch ??= Find(i => !S(i).IsCurved && IsHalfArc(i + 1) && !S(i + 2).IsCurved && IsArcConcave(i + 1));
	/// <summary>Half-circle arcs bulging into the material.</summary>
	public List<short> SemicircleSegs => mSemicircle ??= Find(i => IsHalfArc(i) && IsArcConcave(i));
	/// <summary>Quarter arcs rounding a convex corner.</summary>
	public List<short> Fillets => mFillets ??= Find(i => S(i).IsCurved && Math.Abs(S(i).AngularSpan - Math.PI / 2) < 1e-3 && !IsArcConcave(i));
	/// <summary>45-degree lines cutting a convex corner between two axis-parallel sides.</summary>
	public List<short> Chamfers => mChamfers ??= Find(i => Is45(i) && IsAxis(i - 1) && IsAxis(i + 1) && !IsConcave(i - 1) && !IsConcave(i));

	/// <summary>
	/// Runs of the contour that stand out from its bounding box: each entry packs the start segment
	/// (high 16 bits) and the end segment (low 16 bits) of a run between two axis-parallel
	/// segments that lie on the bounding box.
	/// </summary>
	public List<uint> SlabSegs
	{
		get
		{
			if (mSlab != null) return mSlab;
			mSlab = new List<uint>();
			var b = Bound;
			int n = Segs.Length;
			bool OnBox(int i) => Flavor[i] != EFlavor.Other && (
				(Math.Abs(Segs[i].A.X - b.XMin) < Geo.Epsilon && Math.Abs(Segs[i].B.X - b.XMin) < Geo.Epsilon) ||
				(Math.Abs(Segs[i].A.X - b.XMax) < Geo.Epsilon && Math.Abs(Segs[i].B.X - b.XMax) < Geo.Epsilon) ||
				(Math.Abs(Segs[i].A.Y - b.YMin) < Geo.Epsilon && Math.Abs(Segs[i].B.Y - b.YMin) < Geo.Epsilon) ||
				(Math.Abs(Segs[i].A.Y - b.YMax) < Geo.Epsilon && Math.Abs(Segs[i].B.Y - b.YMax) < Geo.Epsilon));
			for (int i = 0; i < n; i++) {
				if (!OnBox(i) || OnBox((i + 1) % n)) continue;
				for (int k = 2; k < n; k++) {
					int j = (i + k) % n;
					if (OnBox(j)) { if (k > 2) mSlab.Add(((uint)(i + 1) % (uint)n << 16) | (uint)((j + n - 1) % n)); break; }
				}
			}
			return mSlab;
		}
	}
	List<uint> mSlab;

	/// <summary>An inner contour of axis-parallel lines only, so it can be sliced into rectangles.</summary>
	public bool IsSlabHole => !Pline.IsOuter && Flavor.All(f => f != EFlavor.Other);

	Segment S(int i) => Segs[((i % Segs.Length) + Segs.Length) % Segs.Length];
	bool IsAxis(int i) => Flavor[((i % Segs.Length) + Segs.Length) % Segs.Length] != EFlavor.Other;
	bool Is45(int i)
	{
		var s = S(i);
		if (s.IsCurved) return false;
		double a = Math.Abs(Math.Atan2(s.B.Y - s.A.Y, s.B.X - s.A.X)) % (Math.PI / 2);
		return Math.Abs(a - Math.PI / 4) < 1e-6;
	}
	/// <summary>Segments i and i+1 meet at a right angle.</summary>
	bool IsRight(int i)
	{
		Segment a = S(i), b = S(i + 1);
		double dot = (a.B.X - a.A.X) * (b.B.X - b.A.X) + (a.B.Y - a.A.Y) * (b.B.Y - b.A.Y);
		return Math.Abs(dot) < 1e-6 * a.Length * b.Length;
	}
	/// <summary>The turn from segment i to i+1 goes against the contour's winding (a corner into the material).</summary>
	bool IsConcave(int i)
	{
		Segment a = S(i), b = S(i + 1);
		double cross = (a.B.X - a.A.X) * (b.B.Y - b.A.Y) - (a.B.Y - a.A.Y) * (b.B.X - b.A.X);
		return cross * Orientation < 0;
	}
	bool IsHalfArc(int i) => S(i).IsCurved && Math.Abs(S(i).AngularSpan - Math.PI) < 1e-3;
	bool IsArcConcave(int i) => (S(i).IsCCW ? 1 : -1) * Orientation < 0;
	/// <summary>+1 when the contour runs counter-clockwise, -1 when clockwise.</summary>
	int Orientation => mOrientation != 0 ? mOrientation : mOrientation = SignedArea() >= 0 ? 1 : -1;
	int mOrientation;
	double SignedArea()
	{
		var p = Pline.Discretize(0.01).ToList();
		double s = 0;
		for (int i = 0; i < p.Count; i++) { var a = p[i]; var b = p[(i + 1) % p.Count]; s += a.X * b.Y - b.X * a.Y; }
		return s / 2;
	}
	List<short> Find(Func<int, bool> test)
	{
		var l = new List<short>();
		for (int i = 0; i < Segs.Length; i++) if (test(i)) l.Add((short)i);
		return l;
	}
	public void SetCovered(int seg) => mCovered[seg] = true;
	bool mComplete;
	/// <summary>Every segment is covered, or a step took out the whole contour.</summary>
	public bool Complete
	{
		get => mComplete || mCovered.All(a => a);
		set => mComplete = value;
	}

	static EFlavor GetFlavor(Segment s)
	{
		if (s.IsCurved) return EFlavor.Other;
		double dx = s.B.X - s.A.X, dy = s.B.Y - s.A.Y;
		if (Math.Abs(dy) < Geo.Epsilon) return dx > 0 ? EFlavor.Right : EFlavor.Left;
		if (Math.Abs(dx) < Geo.Epsilon) return dy > 0 ? EFlavor.Up : EFlavor.Down;
		return EFlavor.Other;
	}
}
