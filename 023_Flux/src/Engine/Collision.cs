using System;
using System.Collections.Generic;

namespace Flux;

/// <summary>
/// Collision tests between two colliders (one link of each chain): their bounding-volume trees
/// are walked together, and triangle pairs whose boxes overlap are tested edge against face.
/// One instance per thread (It); the chalk of the last check (the points where the two surfaces
/// cut each other) is kept for GatherChalk.
/// </summary>
public class Collision
{
	[ThreadStatic] static Collision sIt;
	public static Collision It => sIt ??= new Collision();

	readonly List<Point3f> mChalk = new();
	readonly Stack<(int, int)> mStack = new();
	Collider mA, mB;
	Matrix3 mAtoB;
	bool mFirstOnly;

	/// <summary>
	/// Whether the two colliders touch. With firstOnly the walk stops at the first hit; otherwise
	/// every crossing is found and its points are kept for GatherChalk.
	/// </summary>
	public bool Check(Collider a, Collider b, bool firstOnly)
	{
		mChalk.Clear();
		mStack.Clear();
		if (a == null || b == null || a.IsEmpty || b.IsEmpty || a.mNodes.Length < 2 || b.mNodes.Length < 2)
			return false;
		mA = a;
		mB = b;
		mFirstOnly = firstOnly;
		// a's local space into b's local space
		mAtoB = a.World * b.InvWorld;
		var hit = false;
		mStack.Push((-1, -1));
		while (mStack.Count > 0)
		{
			var (ra, rb) = mStack.Pop();
			GetBoxA(ra, out var amin, out var amax);
			GetBoxB(rb, out var bmin, out var bmax);
			if (amax.X < bmin.X || amin.X > bmax.X || amax.Y < bmin.Y || amin.Y > bmax.Y || amax.Z < bmin.Z || amin.Z > bmax.Z)
				continue;
			if (ra >= 0 && rb >= 0)
			{
				if (TriTri(ra, rb))
				{
					hit = true;
					if (firstOnly) return true;
				}
				continue;
			}
			// Split the node side; when both are nodes, the larger box
			var splitA = rb >= 0 || (ra < 0 && Size(amin, amax) >= Size(bmin, bmax));
			if (splitA)
			{
				var n = a.mNodes[-ra];
				mStack.Push((n.Left, rb));
				if (n.Right != n.Left) mStack.Push((n.Right, rb));
			}
			else
			{
				var n = b.mNodes[-rb];
				mStack.Push((ra, n.Left));
				if (n.Right != n.Left) mStack.Push((ra, n.Right));
			}
		}
		return hit;
	}

	/// <summary>Adds the crossing points of the last Check (world space) to chalk.</summary>
	public void GatherChalk(List<Point3f> chalk) => chalk.AddRange(mChalk);

	static double Size(Point3 min, Point3 max) => (max.X - min.X) + (max.Y - min.Y) + (max.Z - min.Z);

	/// <summary>Box of a node or triangle of A, in B's space.</summary>
	void GetBoxA(int r, out Point3 min, out Point3 max)
	{
		min = Geo.P3(double.MaxValue, double.MaxValue, double.MaxValue);
		max = Geo.P3(double.MinValue, double.MinValue, double.MinValue);
		if (r < 0)
		{
			var n = mA.mNodes[-r];
			for (var i = 0; i < 8; i++)
			{
				var p = Geo.P3(n.Center.X + ((i & 1) != 0 ? n.Extent.X : -n.Extent.X),
					n.Center.Y + ((i & 2) != 0 ? n.Extent.Y : -n.Extent.Y),
					n.Center.Z + ((i & 4) != 0 ? n.Extent.Z : -n.Extent.Z)) * mAtoB;
				Grow(ref min, ref max, p);
			}
		}
		else
		{
			mA.GetTriangle(r, out var p0, out var p1, out var p2);
			Grow(ref min, ref max, ToB(p0));
			Grow(ref min, ref max, ToB(p1));
			Grow(ref min, ref max, ToB(p2));
		}
	}

	void GetBoxB(int r, out Point3 min, out Point3 max)
	{
		if (r < 0)
		{
			var n = mB.mNodes[-r];
			min = Geo.P3(n.Center.X - n.Extent.X, n.Center.Y - n.Extent.Y, n.Center.Z - n.Extent.Z);
			max = Geo.P3(n.Center.X + n.Extent.X, n.Center.Y + n.Extent.Y, n.Center.Z + n.Extent.Z);
			return;
		}
		min = Geo.P3(double.MaxValue, double.MaxValue, double.MaxValue);
		max = Geo.P3(double.MinValue, double.MinValue, double.MinValue);
		mB.GetTriangle(r, out var p0, out var p1, out var p2);
		Grow(ref min, ref max, P(p0));
		Grow(ref min, ref max, P(p1));
		Grow(ref min, ref max, P(p2));
	}

	static Point3 P(Point3f p) => Geo.P3(p.X, p.Y, p.Z);
	Point3 ToB(Point3f p) => P(p) * mAtoB;

	static void Grow(ref Point3 min, ref Point3 max, Point3 p)
	{
		min = Geo.P3(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
		max = Geo.P3(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
	}

	/// <summary>Triangle ta of A against triangle tb of B: does an edge of one pass through the other?</summary>
	bool TriTri(int ta, int tb)
	{
		mA.GetTriangle(ta, out var a0f, out var a1f, out var a2f);
		mB.GetTriangle(tb, out var b0f, out var b1f, out var b2f);
		var a = new[] { ToB(a0f), ToB(a1f), ToB(a2f) };
		var b = new[] { P(b0f), P(b1f), P(b2f) };
		var hit = false;
		for (var k = 0; k < 3; k++)
		{
			if (SegTri(a[k], a[(k + 1) % 3], b, out var p) || SegTri(b[k], b[(k + 1) % 3], a, out p))
			{
				hit = true;
				if (mFirstOnly) return true;
				var w = p * mB.World;
				mChalk.Add(new Point3f((float)w.X, (float)w.Y, (float)w.Z));
			}
		}
		return hit;
	}

	/// <summary>Segment p-q against triangle t (Moller-Trumbore); the crossing point in hit.</summary>
	static bool SegTri(Point3 p, Point3 q, Point3[] t, out Point3 hit)
	{
		hit = p;
		double dx = q.X - p.X, dy = q.Y - p.Y, dz = q.Z - p.Z;
		double e1x = t[1].X - t[0].X, e1y = t[1].Y - t[0].Y, e1z = t[1].Z - t[0].Z;
		double e2x = t[2].X - t[0].X, e2y = t[2].Y - t[0].Y, e2z = t[2].Z - t[0].Z;
		// h = d x e2
		double hx = dy * e2z - dz * e2y, hy = dz * e2x - dx * e2z, hz = dx * e2y - dy * e2x;
		var det = e1x * hx + e1y * hy + e1z * hz;
		if (Math.Abs(det) < 1e-12) return false;
		var inv = 1 / det;
		double sx = p.X - t[0].X, sy = p.Y - t[0].Y, sz = p.Z - t[0].Z;
		var u = (sx * hx + sy * hy + sz * hz) * inv;
		if (u < 0 || u > 1) return false;
		// g = s x e1
		double gx = sy * e1z - sz * e1y, gy = sz * e1x - sx * e1z, gz = sx * e1y - sy * e1x;
		var v = (dx * gx + dy * gy + dz * gz) * inv;
		if (v < 0 || u + v > 1) return false;
		var s = (e2x * gx + e2y * gy + e2z * gz) * inv;
		if (s < 0 || s > 1) return false;
		hit = Geo.P3(p.X + dx * s, p.Y + dy * s, p.Z + dz * s);
		return true;
	}
}
