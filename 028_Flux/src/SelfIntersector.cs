namespace Flux {
	/// <summary>Finds whether a closed straight-segment polyline crosses itself.</summary>
	public static class SelfIntersector {
		/// <summary>True when two segments that are not neighbours meet.</summary>
		public static bool Intersects(Pline pline) => FirstCrossing(pline.Segs.Select(s => s.A).ToList(), out _, out _, out _);

		/// <summary>
		/// Finds the first pair of non-neighbouring edges (i before j) of the closed point loop
		/// that meet, and where.
		/// </summary>
		internal static bool FirstCrossing(List<Point2> pts, out int i, out int j, out Point2 at) {
			int n = pts.Count;
			for (i = 0; i < n; i++)
				for (j = i + 2; j < n; j++) {
					if (i == 0 && j == n - 1) continue;
					if (Geo.LineSegXLineSeg(pts[i], pts[(i + 1) % n], pts[j], pts[(j + 1) % n], out at)) return true;
				}
			i = j = -1;
			at = Point2.Nil;
			return false;
		}
	}

	/// <summary>
	/// Removes self-intersection loops from a closed straight-segment polyline, keeping the
	/// largest loop that turns the same way as the whole.
	/// </summary>
	public class PlineUnlooper {
		public static Pline Unloop(Pline pline) {
			if (pline == null || pline.IsOpen || pline.Count < 3) return pline;
			var pts = pline.Segs.Select(s => s.A).ToList();
			double sign = Math.Sign(SignedArea(pts));
			bool changed = false;
			for (int guard = 0; guard < 1000 && SelfIntersector.FirstCrossing(pts, out int i, out int j, out Point2 at); guard++) {
				// Split at the crossing into the loop through edges i+1..j and the rest.
				var inner = new List<Point2> { at };
				inner.AddRange(pts.Skip(i + 1).Take(j - i));
				var outer = pts.Take(i + 1).ToList();
				outer.Add(at);
				outer.AddRange(pts.Skip(j + 1));
				double ai = SignedArea(inner) * sign, ao = SignedArea(outer) * sign;
				pts = Clean(ai > ao ? inner : outer);
				changed = true;
				if (pts.Count < 3) return pline;
			}
			return changed ? new Pline(pts).Close() : pline;
		}

		static List<Point2> Clean(List<Point2> pts) {
			var r = new List<Point2>();
			foreach (var p in pts)
				if (r.Count == 0 || !p.EQ(r[^1])) r.Add(p);
			if (r.Count > 1 && r[0].EQ(r[^1])) r.RemoveAt(r.Count - 1);
			return r;
		}

		static double SignedArea(List<Point2> pts) {
			double sum = 0;
			for (int k = 0; k < pts.Count; k++) {
				Point2 p = pts[k], q = pts[(k + 1) % pts.Count];
				sum += p.X * q.Y - q.X * p.Y;
			}
			return sum / 2;
		}
	}
}
