using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Flux;

/// <summary>
/// Splits a region into convex pieces. The region is cut into horizontal bands at every vertex
/// height; inside a band no vertex lies, so each piece of the region there is a convex trapezoid.
/// Neighbouring pieces are then joined again wherever their union stays convex.
/// Arcs are discretized first; results are closed counter-clockwise plines.
/// </summary>
public static class Convexifier
{
	const double Scale = 1e4, Tess = 0.01;

	/// <summary>Convex pieces of the area inside one closed pline.</summary>
	public static IList<Pline> Convexify(Pline pline) => Convexify(new[] { pline });

	/// <summary>Convex pieces of the region the plines bound together (even-odd: a loop inside another is a hole).</summary>
	public static IList<Pline> Convexify(IEnumerable<Pline> plines)
	{
		var paths = new Paths64();
		foreach (var pl in plines.Where(p => p != null)) {
			var path = new Path64(pl.Discretize(Tess).Select(p => new Point64(Math.Round(p.X * Scale), Math.Round(p.Y * Scale))));
			if (path.Count >= 3) paths.Add(path);
		}
		var region = Clipper.Union(paths, FillRule.EvenOdd);
		if (region.Count == 0) return new List<Pline>();

		var ys = region.SelectMany(p => p).Select(p => p.Y).Distinct().OrderBy(y => y).ToList();
		var b = Clipper.GetBounds(region);
		var pieces = new List<List<Point2>>();
		for (int i = 0; i + 1 < ys.Count; i++) {
			var rect = new Path64 { new Point64(b.left - 1, ys[i]), new Point64(b.right + 1, ys[i]), new Point64(b.right + 1, ys[i + 1]), new Point64(b.left - 1, ys[i + 1]) };
			var band = Clipper.Intersect(region, new Paths64 { rect }, FillRule.NonZero);
			foreach (var p in band)
				if (Math.Abs(Clipper.Area(p)) > 0)
					pieces.Add(p.Select(q => new Point2(q.X / Scale, q.Y / Scale)).ToList());
		}
		var hulls = pieces.Select(Hull).ToList();
		Merge(hulls);
		return hulls.Select(h => new Pline(h) { IsClosed = true }).ToList();
	}

	/// <summary>Joins pairs of pieces whose convex hull has no more area than the two together.</summary>
	static void Merge(List<List<Point2>> hulls)
	{
		for (bool merged = true; merged;) {
			merged = false;
			for (int i = 0; i < hulls.Count && !merged; i++)
				for (int j = i + 1; j < hulls.Count && !merged; j++) {
					if (!Touch(hulls[i], hulls[j])) continue;
					var h = Hull(hulls[i].Concat(hulls[j]).ToList());
					double a = Area(h), ai = Area(hulls[i]), aj = Area(hulls[j]);
					if (a <= (ai + aj) * (1 + 1e-9) + 1e-9) {
						hulls[i] = h;
						hulls.RemoveAt(j);
						merged = true;
					}
				}
		}
	}

	/// <summary>Convex hull, counter-clockwise (monotone chain).</summary>
	static List<Point2> Hull(List<Point2> pts)
	{
		var p = pts.OrderBy(a => a.X).ThenBy(a => a.Y).ToList();
		if (p.Count < 3) return p;
		var h = new List<Point2>();
		for (int pass = 0; pass < 2; pass++) {
			int start = h.Count;
			foreach (var q in p) {
				while (h.Count >= start + 2 && Cross(h[h.Count - 2], h[h.Count - 1], q) <= 0) h.RemoveAt(h.Count - 1);
				h.Add(q);
			}
			h.RemoveAt(h.Count - 1);
			p.Reverse();
		}
		return h;
	}

	static bool Touch(List<Point2> a, List<Point2> b)
	{
		const double e = 1e-6;
		return a.Min(p => p.X) <= b.Max(p => p.X) + e && b.Min(p => p.X) <= a.Max(p => p.X) + e &&
			a.Min(p => p.Y) <= b.Max(p => p.Y) + e && b.Min(p => p.Y) <= a.Max(p => p.Y) + e;
	}

	static double Cross(Point2 o, Point2 a, Point2 b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

	static double Area(List<Point2> h)
	{
		double s = 0;
		for (int i = 0; i < h.Count; i++) { var a = h[i]; var c = h[(i + 1) % h.Count]; s += a.X * c.Y - c.X * a.Y; }
		return Math.Abs(s) / 2;
	}
}
