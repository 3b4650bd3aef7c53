using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;

/// <summary>
/// Oriented bounding boxes of a 2D point set or of plines: one box for each edge direction of
/// the convex hull (rotating calipers); OBB is the one of least area.
/// </summary>
public class OBBComputer
{
	readonly List<OBBox> mBoxes = new();
	readonly OBBox mBest;

	public OBBComputer(IEnumerable<Point2> pts)
	{
		var hull = ConvexHull(pts);
		if (hull.Count == 0) return;
		for (var i = 0; i < hull.Count; i++)
		{
			var a = hull[i];
			var b = hull[(i + 1) % hull.Count];
			if (a.EQ(b) && hull.Count > 1) continue;
			var ang = hull.Count == 1 ? 0 : Math.Atan2(b.Y - a.Y, b.X - a.X);
			double c = Math.Cos(ang), s = Math.Sin(ang);
			double xmin = double.MaxValue, xmax = double.MinValue, ymin = double.MaxValue, ymax = double.MinValue;
			foreach (var p in hull)
			{
				// p in the frame of the edge
				var u = p.X * c + p.Y * s;
				var v = -p.X * s + p.Y * c;
				xmin = Math.Min(xmin, u); xmax = Math.Max(xmax, u);
				ymin = Math.Min(ymin, v); ymax = Math.Max(ymax, v);
			}
			var org = new Point2(xmin * c - ymin * s, xmin * s + ymin * c);
			mBoxes.Add(new OBBox(org, xmax - xmin, ymax - ymin, ang));
		}
		mBest = mBoxes.OrderBy(a => a.Width * a.Height).FirstOrDefault();
	}

	/// <param name="tol">Chord tolerance for arcs.</param>
	public OBBComputer(Pline pline, double tol) : this(pline == null ? Enumerable.Empty<Point2>() : pline.Discretize(tol)) { }

	public OBBComputer(IEnumerable<Pline> plines, double tol = 0.1) : this(plines.SelectMany(a => a.Discretize(tol))) { }

	/// <summary>One box per hull edge direction.</summary>
	public IList<OBBox> Boxes => mBoxes;

	/// <summary>The least-area box as a closed counter-clockwise rectangle (null for no points).</summary>
	public Pline OBB
	{
		get
		{
			if (mBest == null) return null;
			double c = Math.Cos(mBest.Angle), s = Math.Sin(mBest.Angle);
			var o = mBest.Org;
			var pts = new[]
			{
				o,
				new Point2(o.X + mBest.Width * c, o.Y + mBest.Width * s),
				new Point2(o.X + mBest.Width * c - mBest.Height * s, o.Y + mBest.Width * s + mBest.Height * c),
				new Point2(o.X - mBest.Height * s, o.Y + mBest.Height * c),
			};
			return new Pline(pts).Close();
		}
	}

	/// <summary>Size of the least-area box, the longer side as X.</summary>
	public Size2 OBBSize => mBest == null ? new Size2(0, 0)
		: new Size2(Math.Max(mBest.Width, mBest.Height), Math.Min(mBest.Width, mBest.Height));

	/// <summary>Convex hull, counter-clockwise (Andrew's monotone chain).</summary>
	static List<Point2> ConvexHull(IEnumerable<Point2> input)
	{
		var pts = input.Distinct().OrderBy(a => a.X).ThenBy(a => a.Y).ToList();
		if (pts.Count < 3) return pts;
		var hull = new Point2[2 * pts.Count];
		var k = 0;
		static double Cross(Point2 o, Point2 a, Point2 b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
		for (var i = 0; i < pts.Count; i++)
		{
			while (k >= 2 && Cross(hull[k - 2], hull[k - 1], pts[i]) <= 0) k--;
			hull[k++] = pts[i];
		}
		for (int i = pts.Count - 2, t = k + 1; i >= 0; i--)
		{
			while (k >= t && Cross(hull[k - 2], hull[k - 1], pts[i]) <= 0) k--;
			hull[k++] = pts[i];
		}
		return hull.Take(k - 1).ToList();
	}
}
