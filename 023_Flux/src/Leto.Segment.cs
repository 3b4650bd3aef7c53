using System;
using System.Collections.Generic;

namespace Flux {
	public partial class Leto {
		private partial class Segment {
			/// <summary>Arc radius (distance from the centre to the start point); 0 for a line.</summary>
			public double Radius => IsCurved ? Cen.DistTo(A) : 0;

			/// <summary>Path length: chord for a line, radius times angular span for an arc.</summary>
			public double Length => IsCurved ? Radius * AngularSpan : A.DistTo(B);

			/// <summary>Angles of the start and end points seen from the centre; the end follows the start in the arc's direction.</summary>
			void GetStartAndEndAngles(out double start, out double end)
			{
				start = Math.Atan2(A.Y - Cen.Y, A.X - Cen.X);
				end = Math.Atan2(B.Y - Cen.Y, B.X - Cen.X);
				if (IsCCW) { while (end < start) end += 2 * Math.PI; }
				else { while (end > start) end -= 2 * Math.PI; }
			}

			/// <summary>Point at parameter t (0 = A, 1 = B), proportional to length.</summary>
			public Point2 GetPointAt(double t)
			{
				if (!IsCurved)
					return new Point2(A.X + (B.X - A.X) * t, A.Y + (B.Y - A.Y) * t);
				double ang = StartAngle + Sweep * t, r = Radius;
				return new Point2(Cen.X + r * Math.Cos(ang), Cen.Y + r * Math.Sin(ang));
			}

			/// <summary>Direction of travel (radians) at parameter t.</summary>
			public double GetSlopeAt(double t)
			{
				if (!IsCurved)
					return Math.Atan2(B.Y - A.Y, B.X - A.X);
				double ang = StartAngle + Sweep * t;
				return ang + (IsCCW ? Math.PI / 2 : -Math.PI / 2);
			}

			double StartAngle => Math.Atan2(A.Y - Cen.Y, A.X - Cen.X);
			double Sweep => AngularSpan * (IsCCW ? 1 : -1);
		}

		private partial class Contour {
			/// <summary>Drops zero-length pieces and joins consecutive collinear lines, so the dynamics see no spurious corners.</summary>
			void Simplify()
			{
				for (int i = Segs.Count - 1; i >= 0; i--)
					if (Segs[i].Length < 1e-9 && !Segs[i].IsCircle) Segs.RemoveAt(i);
				for (int i = Segs.Count - 1; i > 0; i--) {
					Segment a = Segs[i - 1], b = Segs[i];
					if (a.IsCurved || b.IsCurved) continue;
					double cross = (a.B.X - a.A.X) * (b.B.Y - b.A.Y) - (a.B.Y - a.A.Y) * (b.B.X - b.A.X);
					double dot = (a.B.X - a.A.X) * (b.B.X - b.A.X) + (a.B.Y - a.A.Y) * (b.B.Y - b.A.Y);
					if (Math.Abs(cross) < 1e-9 * a.Length * b.Length && dot > 0) {
						Segs[i - 1] = new Segment(a.A, b.B);
						Segs.RemoveAt(i);
					}
				}
			}
		}
	}
}
