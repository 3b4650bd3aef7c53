using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Flux;

/// <summary>
/// No-fit polygons: the region the reference point (origin) of a moving shape B must stay out of
/// so that B does not overlap a stationary shape A. That is the Minkowski sum A + (-B).
/// Arcs are discretized first. Compute sweeps B along A's edges: the result is the outer boundary
/// and, where B fits inside A, a hole (IsOuter false) holding the positions where B lies within A.
/// </summary>
public static class NFPComputer
{
	const double Scale = 1e4, Tess = 0.01;

	/// <summary>NFP of two convex shapes: the convex hull of all vertex differences a - b.</summary>
	public static Pline ConvexConvex(Pline a, Pline b)
	{
		var pa = a.Discretize(Tess).ToList();
		var pb = b.Discretize(Tess).ToList();
		var pts = new List<Point2>(pa.Count * pb.Count);
		foreach (var p in pa)
			foreach (var q in pb)
				pts.Add(new Point2(p.X - q.X, p.Y - q.Y));
		return new Pline(pts) { IsClosed = true }.GetConvexHull();
	}

	/// <summary>NFP of any two closed shapes (convex or not).</summary>
	public static List<Pline> Compute(Pline a, Pline b) => Compute(new[] { a }, new[] { b });

	/// <summary>NFP of every stationary shape against every moving shape, joined into one region.</summary>
	public static List<Pline> Compute(IEnumerable<Pline> stationary, IEnumerable<Pline> moving)
	{
		var all = new Paths64();
		var pats = moving.Where(m => m != null).Select(m => ToPath(m, -1)).Where(p => p.Count > 0).ToList();
		foreach (var s in stationary.Where(s => s != null)) {
			var path = ToPath(s, 1);
			if (path.Count == 0) continue;
			foreach (var pat in pats) {
				all.AddRange(Clipper.MinkowskiSum(pat, path, true));
			}
		}
		var union = Clipper.Union(all, FillRule.NonZero);
		return union.Select(FromPath).ToList();
	}

	static Path64 ToPath(Pline pl, int sign)
	{
		var path = new Path64();
		foreach (var p in pl.Discretize(Tess))
			path.Add(new Point64(Math.Round(sign * p.X * Scale), Math.Round(sign * p.Y * Scale)));
		if (path.Count > 1 && path[0] == path[path.Count - 1])
			path.RemoveAt(path.Count - 1);
		return path;
	}

	static Pline FromPath(Path64 path)
	{
		var pl = new Pline(path.Select(p => new Point2(p.X / Scale, p.Y / Scale))) { IsClosed = true };
		pl.IsOuter = Clipper.IsPositive(path);
		return pl;
	}
}
