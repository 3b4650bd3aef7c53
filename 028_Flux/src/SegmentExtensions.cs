namespace Flux {
	public static class SegmentExtensions {
		/// <summary>The vector rotated by angle (radians) about the origin, as a point.</summary>
		public static Point2 Rotate(this Vector2 v, double angle) => new Point2(v.X, v.Y).Rotate(angle);

		/// <summary>
		/// The point of an arc with the given X: of the two points of its circle there, the one
		/// lying on the arc (the nearer to the arc's midpoint when both or neither do).
		/// </summary>
		public static Vector2 PointAt(this Segment seg, double x) {
			if (!seg.IsCurved) {
				double lie = (seg.B.X - seg.A.X).IsZero() ? 0 : (x - seg.A.X) / (seg.B.X - seg.A.X);
				return new Vector2(x, seg.A.Y + (seg.B.Y - seg.A.Y) * lie);
			}
			Point2 c = seg.Center;
			double r = seg.Radius, dx = x - c.X;
			double dy = Math.Sqrt(Math.Max(0, r * r - dx * dx));
			Point2 p1 = new Point2(x, c.Y + dy), p2 = new Point2(x, c.Y - dy), mid = seg.Midpoint;
			bool on1 = OnArc(seg, p1), on2 = OnArc(seg, p2);
			Point2 p = on1 != on2 ? (on1 ? p1 : p2) : (p1.DistTo(mid) <= p2.DistTo(mid) ? p1 : p2);
			return new Vector2(p.X, p.Y);
		}

		/// <summary>
		/// Ends of the two pieces an arc splits into at its leftmost point: o1 = start, o2 = end,
		/// both Nil when the leftmost point is not inside the arc.
		/// </summary>
		public static void GetMonotonePieces(this Segment seg, out Point2 o1, out Point2 o2) {
			var left = new Point2(seg.Center.X - seg.Radius, seg.Center.Y);
			if (seg.IsCurved && OnArc(seg, left) && !left.EQ(seg.A) && !left.EQ(seg.B)) {
				o1 = seg.A;
				o2 = seg.B;
			} else
				o1 = o2 = Point2.Nil;
		}

		static bool OnArc(Segment seg, Point2 p) {
			double a0 = seg.Center.AngleTo(seg.A), ap = seg.Center.AngleTo(p);
			double span = seg.AngularSpan, d = seg.IsCCW ? ap - a0 : a0 - ap;
			d %= 2 * Math.PI;
			if (d < 0) d += 2 * Math.PI;
			return d <= span + 1e-9;
		}
	}

	public static class CloneExtensions {
		/// <summary>Deep copy through the Au cloner.</summary>
		public static T Clone<T>(this T obj) where T : class => BA.Clone(obj);
	}
}
