using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;

/// <summary>
/// A planar loop of a 3D model face, with its transform into the face plane, used by AltUnfolder.
/// Plane loops are placed in the flat on construction; flex loops (one half of a bend area) are
/// made in flex coordinates and placed by XForm. Segments shared between a plane and a flex are
/// marked dead (to be replaced by the flex excursion); the cut edges across a flex are tagged,
/// and these are where the planes on either side of a bend meet.
/// </summary>
class RPline
{
	/// <summary>The plane or flex the loop belongs to.</summary>
	public readonly E3Thick Ent;
	/// <summary>Contour number within the plane (-1 for flex loops).</summary>
	public readonly int Contour = -1;
	public readonly List<Segment> Segs = new();
	/// <summary>Loops this one shares an edge with.</summary>
	public HashSet<RPline> Neighbors;
	/// <summary>Indices of the flex edges that meet a plane (see TagH).</summary>
	public readonly List<int> BaseIdx = new();
	/// <summary>Set when the loop was merged into a plane loop.</summary>
	public bool AlreadyOutput;
	readonly double mDiscretize;

	public RPline(Pline pline, Matrix3 xfm, E3Plane ep, int contour, double discretize)
	{
		Ent = ep;
		Contour = contour;
		mDiscretize = discretize;
		AddSegs(pline);
		XForm(xfm);
	}

	public RPline(Pline pline, E3Flex ef, double discretize)
	{
		Ent = ef;
		mDiscretize = discretize;
		AddSegs(pline);
	}

	void AddSegs(Pline pline)
	{
		foreach (var seg in pline.Segs)
		{
			if (seg.IsCurved && mDiscretize > 0)
			{
				// Arcs become chords whose sagitta stays within the discretize tolerance.
				var r = seg.Radius;
				var step = r > mDiscretize ? 2 * Math.Acos(1 - mDiscretize / r) : Math.PI / 2;
				var n = Math.Max(1, (int)Math.Ceiling(seg.AngularSpan / step));
				var prev = seg.A;
				for (var i = 1; i <= n; i++)
				{
					var p = i == n ? seg.B : seg.GetPointAt((double)i / n);
					Segs.Add(new Segment(prev, p));
					prev = p;
				}
			}
			else
				Segs.Add(seg);
		}
	}

	public bool IsFlex => Ent is E3Flex;

	/// <summary>True when every segment is an arc.</summary>
	public bool OnlyArcs => Segs.All(a => a.IsCurved);

	/// <summary>Moves the loop by a transform that takes it into the flat (z = 0) plane.</summary>
	public void XForm(Matrix3 xfm)
	{
		for (var i = 0; i < Segs.Count; i++)
		{
			var s = Segs[i];
			var a = Flat(s.A * xfm);
			var b = Flat(s.B * xfm);
			var t = s.IsCurved ? new Segment(a, Flat(s.Midpoint * xfm), b) : new Segment(a, b);
			t.IsDead = s.IsDead;
			t.IsTagged = s.IsTagged;
			Segs[i] = t;
		}
	}

	static Point2 Flat(Point3 p) => Geo.P2(p.X, p.Y);

	/// <summary>
	/// Marks the straight edges lying along y (within e): base edges (meeting a plane) are noted
	/// in BaseIdx; the cut edges across the flex are tagged.
	/// </summary>
	public void TagH(double y, bool isBase, double e)
	{
		for (var i = 0; i < Segs.Count; i++)
		{
			var s = Segs[i];
			if (s.IsCurved || Math.Abs(s.A.Y - y) > e || Math.Abs(s.B.Y - y) > e || s.Length < e)
				continue;
			if (isBase)
			{
				if (!BaseIdx.Contains(i))
					BaseIdx.Add(i);
			}
			else
			{
				s.IsTagged = true;
				Segs[i] = s;
			}
		}
	}

	public void AddNeighbor(RPline other)
	{
		(Neighbors ??= new()).Add(other);
	}

	/// <summary>
	/// Splits segment s at lies u1 and u2 (0..1 along it) and marks the piece between as shared
	/// (dead). Base edge indices after s move along with the inserted pieces.
	/// </summary>
	public void MarkShared(int s, double u1, double u2)
	{
		var seg = Segs[s];
		var pieces = new List<Segment>();
		var rest = seg;
		if (u1 > 1e-6)
		{
			var sp = seg.Split(u1).ToList();
			if (sp.Count == 2) { pieces.Add(sp[0]); rest = sp[1]; }
		}
		var v = u1 > 1e-6 ? (u2 - u1) / (1 - u1) : u2;
		Segment mid = rest, tail = default;
		var hasTail = false;
		if (v < 1 - 1e-6)
		{
			var sp = rest.Split(v).ToList();
			if (sp.Count == 2) { mid = sp[0]; tail = sp[1]; hasTail = true; }
		}
		mid.IsDead = true;
		mid.IsTagged = seg.IsTagged;
		pieces.Add(mid);
		if (hasTail) pieces.Add(tail);
		Segs.RemoveAt(s);
		Segs.InsertRange(s, pieces);
		var added = pieces.Count - 1;
		var shared = s + (u1 > 1e-6 && pieces.Count > 1 ? 1 : 0);
		for (var i = 0; i < BaseIdx.Count; i++)
			if (BaseIdx[i] > s)
				BaseIdx[i] += added;
			else if (BaseIdx[i] == s)
				BaseIdx[i] = shared;
	}

	/// <summary>
	/// The path around this loop from a to b that leaves out its shared edge running from b to a
	/// (the edge a plane loop has in common with it); null when there is none.
	/// </summary>
	public List<Segment> GetExcursion(Point2 a, Point2 b, bool reverse)
	{
		const double tol = 0.001;
		for (var i = 0; i < Segs.Count; i++)
		{
			var s = Segs[i];
			if (!s.IsDead || !s.A.EQ(b, tol) || !s.B.EQ(a, tol))
				continue;
			var res = new List<Segment>();
			for (var k = 1; k < Segs.Count; k++)
				res.Add(Segs[(i + k) % Segs.Count]);
			if (reverse)
			{
				res.Reverse();
				res = res.Select(x => x.Reversed()).ToList();
			}
			return res;
		}
		return null;
	}

	/// <summary>Drops zero-length segments and joins straight pieces that were split but not shared.</summary>
	public void Cleanup()
	{
		Segs.RemoveAll(a => a.A.EQ(a.B) && !a.IsCircle);
		for (var i = Segs.Count - 1; i > 0 && Segs.Count > 1; i--)
		{
			var p = Segs[i - 1];
			var q = Segs[i];
			if (p.IsCurved || q.IsCurved || p.IsDead || q.IsDead || p.IsTagged || q.IsTagged)
				continue;
			if (q.B.DistToLineSq(p.A, p.B) > 1e-12 || !p.B.EQ(q.A))
				continue;
			// both run the same way along one line
			if ((p.B.X - p.A.X) * (q.B.X - q.A.X) + (p.B.Y - p.A.Y) * (q.B.Y - q.A.Y) <= 0)
				continue;
			Segs[i - 1] = new Segment(p.A, q.B);
			Segs.RemoveAt(i);
		}
	}

	public Pline ToPline() => new Pline(Segs);
}
