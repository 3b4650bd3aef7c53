using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;

/// <summary>
/// Slices a slab-shaped contour into rectangular punch hits.
/// The contour must be made of axis-parallel lines only. It is cut into horizontal bands at every
/// vertex height; runs that are equal in consecutive bands are joined into one rectangle. A side
/// of a rectangle is free (open to the outside) when it lies on a tagged segment of the contour,
/// i.e. on the line that closes a notch across the sheet edge.
/// </summary>
public class PunchSlabSlicer
{
	[Flags] public enum EFree { None = 0, Left = 1, Right = 2, Up = 4, Down = 8 }

	const double Eps = 1e-6;
	readonly Pline mInput;

	public PunchSlabSlicer(Pline input) => mInput = input;

	/// <summary>The rectangles with their free sides, filled by Slice.</summary>
	public List<(Bound2d, EFree)> Rects { get; } = new();

	/// <summary>Slices the contour; false when it is not a closed rectilinear contour.</summary>
	public bool Slice()
	{
		Rects.Clear();
		var segs = mInput.Segs.ToList();
		if (!mInput.IsClosed || segs.Count < 4) return false;
		if (segs.Any(s => s.IsCurved || (Math.Abs(s.A.X - s.B.X) > Eps && Math.Abs(s.A.Y - s.B.Y) > Eps)))
			return false;

		var verticals = segs.Where(s => Math.Abs(s.A.X - s.B.X) <= Eps && Math.Abs(s.A.Y - s.B.Y) > Eps).ToList();
		var ys = segs.Select(s => s.A.Y).OrderBy(y => y).ToList();
		var levels = new List<double>();
		foreach (var y in ys)
			if (levels.Count == 0 || y - levels[levels.Count - 1] > Eps) levels.Add(y);

		// open rectangles from the band below: (x0, x1) -> y0
		var open = new List<(double X0, double X1, double Y0)>();
		var done = new List<Bound2d>();
		for (int i = 0; i + 1 < levels.Count; i++) {
			double y0 = levels[i], y1 = levels[i + 1], ym = (y0 + y1) / 2;
			var xs = verticals.Where(v => Math.Min(v.A.Y, v.B.Y) < ym && Math.Max(v.A.Y, v.B.Y) > ym)
				.Select(v => v.A.X).OrderBy(x => x).ToList();
			var runs = new List<(double, double)>();
			for (int k = 0; k + 1 < xs.Count; k += 2) runs.Add((xs[k], xs[k + 1]));
			var next = new List<(double X0, double X1, double Y0)>();
			foreach (var (x0, x1) in runs) {
				int m = open.FindIndex(o => Math.Abs(o.X0 - x0) <= Eps && Math.Abs(o.X1 - x1) <= Eps);
				if (m >= 0) { next.Add(open[m]); open.RemoveAt(m); }
				else next.Add((x0, x1, y0));
			}
			foreach (var o in open) done.Add(new Bound2d(o.X0, o.Y0, o.X1, y0));
			open = next;
		}
		if (levels.Count > 0)
			foreach (var o in open) done.Add(new Bound2d(o.X0, o.Y0, o.X1, levels[levels.Count - 1]));

		var tagged = segs.Where(s => s.IsTagged).ToList();
		foreach (var r in done) {
			var free = EFree.None;
			if (OnTagged(tagged, r.XMin, r.YMin, r.XMin, r.YMax)) free |= EFree.Left;
			if (OnTagged(tagged, r.XMax, r.YMin, r.XMax, r.YMax)) free |= EFree.Right;
			if (OnTagged(tagged, r.XMin, r.YMax, r.XMax, r.YMax)) free |= EFree.Up;
			if (OnTagged(tagged, r.XMin, r.YMin, r.XMax, r.YMin)) free |= EFree.Down;
			Rects.Add((r, free));
		}
		return Rects.Count > 0;
	}

	/// <summary>The side (x0,y0)-(x1,y1) lies on a tagged segment.</summary>
	static bool OnTagged(List<Segment> tagged, double x0, double y0, double x1, double y1)
	{
		foreach (var s in tagged) {
			if (Math.Abs(x0 - x1) <= Eps) {
				if (Math.Abs(s.A.X - x0) <= Eps && Math.Abs(s.B.X - x0) <= Eps &&
					Math.Min(s.A.Y, s.B.Y) <= y0 + Eps && Math.Max(s.A.Y, s.B.Y) >= y1 - Eps) return true;
			} else if (Math.Abs(s.A.Y - y0) <= Eps && Math.Abs(s.B.Y - y0) <= Eps &&
				Math.Min(s.A.X, s.B.X) <= x0 + Eps && Math.Max(s.A.X, s.B.X) >= x1 - Eps) return true;
		}
		return false;
	}
}
