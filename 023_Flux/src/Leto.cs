/*
 * Estimates how long a machine takes to cut along a polyline or to traverse between points,
 * modelling jerk-limited motion with per-axis velocity, acceleration and jerk limits. A public
 * entry point wraps the path in a Contour. The Contour first writes the programmed speed and
 * acceleration into the shared Leto fields Vprog and AProg. It then asks each Segment for its
 * limits and blends corner speeds between neighbouring segments. Finally it lowers start or end
 * speeds that a segment is too short to reach, and sums the times SegTimer computes for a
 * seven-phase profile on each segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux {
	public partial class Leto {
		public double Vprog;
		public double AProg;
		/// <summary>
		/// Caps every segment's velocity limit; left at double.MaxValue it never wins the minimum.
		/// </summary>
		public double VSheetLimit = double.MaxValue;

		private double AX = 18;
		private double AY = 18;
		private double JX = 600;
		private double JY = 600;
		private double JPath = 1200;
		private double JTransX = 1200;
		private double JTransY = 1200;
		private double JTrans = 1200;
		private double VX = 2.833;
		private double VY = 3.333;
		private double CEoP = 0.8;
		private double OvlX = 1.2;
		private double OvlY = 1.2;
		private double Tipo = 0.003;
		private double VwDLimit = 0.5;
		private double AwDLimit = 12;

		/// <summary>
		/// Copies the table dynamics over the field initializers, so every limit below reflects
		/// this machine.
		/// </summary>
		public Leto(CutMachine machine)
		{
			var d = machine.Table.Dynamics;
			this.AX = d.X.Acceleration;
			this.AY = d.Y.Acceleration;
			this.JX = d.X.Jerk;
			this.JY = d.Y.Jerk;
			this.JPath = d.PathJerk;
			// JTrans is what the corner-blending loop uses, so the X path transition jerk limit
			// governs both axes there.
			this.JTrans = this.JTransX = d.X.PathTransJerkLimit;
			this.JTransY = d.Y.PathTransJerkLimit;
			this.VX = d.X.Velocity;
			this.VY = d.Y.Velocity;
			this.CEoP = d.CurveEffectOnPathAccel;
			this.OvlX = d.X.AccelOvlFactor;
			this.OvlY = d.Y.AccelOvlFactor;
			this.Tipo = d.IpoCycleTime;
			this.VwDLimit = d.VLimitWithDistanceRegulation;
			this.AwDLimit = d.ALimitWithDistanceRegulation;
		}

		public double ComputeCuttingTime(Pline trace, LaserCondition cc)
		{
			// Speed is divided by 60 (a per-minute value becomes per-second) before it becomes the
			// programmed velocity.
			var c = new Contour(cc.Speed / 60, cc.Owner.AccelerationLimit,
				trace.Segs.Select(a => Segment.FromPlineSegment(a)).ToList(), this);
			return c.TotalTime;
		}

		public double ComputeTraverseTime(Point2 start, Point2 end, bool headDown = false)
		{
			// With the head up both programmed limits are double.MaxValue, so only the axis limits
			// constrain the move; head down uses the distance-regulation limits.
			var c = new Contour(headDown ? this.VwDLimit : double.MaxValue,
				headDown ? this.AwDLimit : double.MaxValue,
				new List<Segment> { new Segment(start, end) }, this);
			return c.TotalTime;
		}

		public double ComputeTraverseTime(IEnumerable<Point2> pts, bool headDown)
		{
			// One straight segment per pair that ForEachPair yields; if the list ends up empty,
			// Contour skips ComputeDynamics and the time returned is 0.
			var segs = new List<Segment>();
			pts.ForEachPair((a, b) => segs.Add(new Segment(a, b)));
			var c = new Contour(headDown ? this.VwDLimit : double.MaxValue,
				headDown ? this.AwDLimit : double.MaxValue,
				segs, this);
			return c.TotalTime;
		}

		private static double Min(double a, double b, double c)
		{
			if (b < a) a = b;
			if (c < a) a = c;
			return a;
		}

		private static double Min(double a, double b, double c, double d)
		{
			if (b < a) a = b;
			if (c < a) a = c;
			if (d < a) a = d;
			return a;
		}

		private static double Min(double a, double b, double c, double d, double e)
		{
			if (b < a) a = b;
			if (c < a) a = c;
			if (d < a) a = d;
			if (e < a) a = e;
			return a;
		}

		/// <summary>
		/// Takes the root of the absolute value, so a slightly negative argument from rounding
		/// gives a real result instead of NaN.
		/// </summary>
		private static double Sqrt(double x)
		{
			return Math.Sqrt(x < 0 ? -x : x);
		}

		private partial class Segment {
			/// <summary>
			/// Radius breakpoints and matching factors for curved segments; radii between
			/// breakpoints are interpolated linearly and radii outside the range take the end
			/// value.
			/// </summary>
			private static double[] KKey = { 30, 40, 50, 60, 70, 80, 90, 100, 150 };
			private static double[] KVal = { 0.865, 0.8, 0.62, 0.5, 0.37, 0.30, 0.25, 0.2, 0 };

			public readonly Point2 A;
			public readonly Point2 B;
			public readonly Point2 Cen;
			public readonly bool IsCurved;
			public readonly bool IsCCW;
			public readonly bool IsCircle;
			public double Velocity;
			public double Acceleration;
			public double Jerk;
			public double Time;
			public double VStart;
			public double VEnd;

			public Segment(Point2 a, Point2 b)
			{
				this.A = a;
				this.B = b;
			}

			public Segment(Point2 a, Point2 b, Point2 cen, bool ccw, bool fullCircle = false)
			{
				this.A = a;
				this.B = b;
				this.Cen = cen;
				this.IsCurved = true;
				this.IsCCW = ccw;
				this.IsCircle = fullCircle;
			}

			public static Segment FromPlineSegment(Flux.Segment seg)
			{
				if (!seg.IsCurved)
					return new Segment(seg.A, seg.B);
				return new Segment(seg.A, seg.B, seg.Center, seg.IsCCW, seg.IsCircle);
			}

			/// <summary>
			/// A full circle reports 2π directly, because its start and end angles coincide.
			/// </summary>
			public double AngularSpan {
				get {
					if (IsCircle)
						return 2 * Math.PI;
					GetStartAndEndAngles(out var a, out var b);
					return Math.Abs(b - a);
				}
			}

			public double ComputeAccelerationLimit(Leto dyn)
			{
				if (this.IsCurved) {
					var last = KKey.Length - 1;
					var r = Radius;
					double k = 0;
					if (r <= KKey[0])
						k = KVal[0];
					else if (r >= KKey[last])
						k = KVal[last];
					else
						for (int i = 1; i <= last; ++i) {
							if (r <= KKey[i]) {
								// Linear interpolation, e.g. r = 45 lies between keys 40 and 50,
								// so c = 0.5 and k = 0.8·0.5 + 0.62·0.5 = 0.71.
								var c = (r - KKey[i - 1]) / (KKey[i] - KKey[i - 1]);
								k = KVal[i - 1] * (1.0 - c) + KVal[i] * c;
								break;
							}
						}
					// A larger factor leaves less acceleration, e.g. k = 0.71, CEoP = 0.8 and AX =
					// AY = 18 give (1 − 0.568)·18 ≈ 7.78.
					var q = (1.0 - (k * dyn.CEoP)) * Math.Min(dyn.AX, dyn.AY);
					return Math.Min(q, dyn.AProg);
				}
				else {
					var ab = this.B - this.A;
					// Axis-parallel lines are handled apart, which also keeps the slope ratios
					// below from dividing by zero.
					if (ab.X.IsZero())
						return Math.Min(dyn.AY, dyn.AProg);
					if (ab.Y.IsZero())
						return Math.Min(dyn.AX, dyn.AProg);
					var tx = ab.Y / ab.X;
					// AX·√(1 + (dy/dx)²) equals AX/|cos θ|, the path acceleration at which the X
					// component reaches AX, e.g. 18·√2 ≈ 25.5 at 45°.
					var mx = dyn.AX * Math.Sqrt(1.0 + (tx * tx));
					var ty = ab.X / ab.Y;
					var my = dyn.AY * Math.Sqrt(1.0 + (ty * ty));
					return Min(mx, my, dyn.AProg);
				}
			}

			public double ComputeJerkLimit(Leto dyn)
			{
				if (this.IsCurved) {
					// Arcs change direction continuously, so they take the smallest of both axis
					// jerks and the path jerk.
					return Min(dyn.JX, dyn.JY, dyn.JPath);
				}
				else {
					var ab = this.B - this.A;
					if (ab.X.IsZero())
						return Math.Min(dyn.JY, dyn.JPath);
					if (ab.Y.IsZero())
						return Math.Min(dyn.JX, dyn.JPath);
					// Same projection as the acceleration limit: each axis jerk is scaled up by
					// 1/|cos| of that axis.
					var tx = ab.Y / ab.X;
					var mx = dyn.JX * Math.Sqrt(1.0 + (tx * tx));
					var ty = ab.X / ab.Y;
					var my = dyn.JY * Math.Sqrt(1.0 + (ty * ty));
					return Min(mx, my, dyn.JPath);
				}
			}

			public double ComputeVelocityLimit(Leto dyn)
			{
				if (this.IsCurved) {
					// Limits centripetal acceleration v²/r to CEoP times the weaker axis
					// acceleration, with the radius divided by 1000.
					var vLim = Math.Sqrt(Math.Min(dyn.AX, dyn.AY) * dyn.CEoP * Radius / 1000);
					return Min(vLim, dyn.VX, dyn.VY, dyn.VSheetLimit, dyn.Vprog);
				}
				else {
					var ab = this.B - this.A;
					if (ab.X.IsZero())
						return Min(dyn.VY, dyn.VSheetLimit, dyn.Vprog);
					if (ab.Y.IsZero())
						return Min(dyn.VX, dyn.VSheetLimit, dyn.Vprog);
					var tx = ab.Y / ab.X;
					var mx = dyn.VX * Math.Sqrt(1.0 + (tx * tx));
					var ty = ab.X / ab.Y;
					var my = dyn.VY * Math.Sqrt(1.0 + (ty * ty));
					return Min(mx, my, dyn.VSheetLimit, dyn.Vprog);
				}
			}

			/// <summary>
			/// Finds the speed allowed across the joint with next: no higher than either segment's
			/// velocity, no higher than each axis overload acceleration allows, and no higher than
			/// the speed at which the jump in direction per interpolation cycle equals JTrans·Tipo.
			/// </summary>
			public double ComputeTransitionVelocity(Segment next, Leto dyn)
			{
				double v = Math.Min(this.Velocity, next.Velocity);
				// Unit tangents at the end of this segment and the start of next.
				var c = Vector2.UnitVec(this.GetSlopeAt(1.0));
				var n = Vector2.UnitVec(next.GetSlopeAt(0.0));
				var curv = Vector2.Zero;
				if (this.IsCurved) {
					// The tangent is turned left for counter-clockwise arcs and right for
					// clockwise arcs; straight segments keep a zero normal.
					if (this.IsCCW)
						curv = new Vector2(-c.Y, c.X);
					else
						curv = new Vector2(c.Y, -c.X);
				}
				var curv2 = Vector2.Zero;
				if (next.IsCurved) {
					if (next.IsCCW)
						curv2 = new Vector2(-n.Y, n.X);
					else
						curv2 = new Vector2(n.Y, -n.X);
				}
				double rth = this.IsCurved ? this.Radius / 1000.0 : 0.0;
				double rth2 = next.IsCurved ? next.Radius / 1000.0 : 0.0;
				var vc = Vector2.Zero;
				if (this.IsCurved)
					vc -= curv / rth;
				if (next.IsCurved)
					vc += curv2 / rth2;

				// Velocity change per cycle caused by the change in tangent, plus the difference
				// in centripetal acceleration between the two curvatures.
				var d = (n - c) * (v / dyn.Tipo) + vc * v * v;
				var dm = d.Length;
				double xj = 0;
				if (next.IsCurved)
					xj += curv2.X / rth2;
				if (this.IsCurved)
					xj -= curv.X / rth;

				double xa = (n.X - c.X) / dyn.Tipo;
				// The X acceleration at the joint is set to the overload limit, with the sign of
				// the X change, and solved for speed below.
				double xb = -(Geo.Sign(d.X) * dyn.OvlX * dyn.AX);
				double vx = v;
				if (Math.Abs(xj) > 1.0e-9)
					vx = (-xa + Geo.Sign(d.X) * Sqrt(xa * xa - 4.0 * xj * xb)) / (2.0 * xj);
				else if (Math.Abs(xa) > 1.0e-9)
					vx = -xb / xa;

				double yj = 0;
				if (next.IsCurved)
					yj += curv2.Y / rth2;
				if (this.IsCurved)
					yj -= curv.Y / rth;

				double ya = (n.Y - c.Y) / dyn.Tipo;
				double yb = -(Geo.Sign(d.Y) * dyn.OvlY * dyn.AY);
				double vy = v;
				if (Math.Abs(yj) > 1.0e-9)
					vy = (-ya + Geo.Sign(d.Y) * Sqrt(ya * ya - 4.0 * yj * yb)) / (2.0 * yj);
				else if (Math.Abs(ya) > 1.0e-9)
					vy = -yb / ya;

				int pass = 0;
				double feedrateMaximizer = v;
				// Rescales the speed by √(target/|d|) until |d| is within 0.001 of JTrans·Tipo, at
				// most 64 passes; the result can rise above v, so it is capped by the final
				// minimum.
				while (++pass <= 64 && Math.Abs(dm - dyn.JTrans * dyn.Tipo) > 0.001) {
					feedrateMaximizer = Sqrt((dyn.JTrans * dyn.Tipo) / dm) * feedrateMaximizer;
					d = (n - c) * (feedrateMaximizer / dyn.Tipo) + vc * feedrateMaximizer * feedrateMaximizer;
					dm = d.Length;
				}
				double fm = feedrateMaximizer;
				return Math.Min(Math.Min(Math.Min(v, Math.Abs(vx)), Math.Abs(vy)), fm);
			}

			/// <summary>
			/// start and end are positions along this segment as passed to GetPointAt; a curved
			/// slice keeps centre and direction but is never flagged as a full circle.
			/// </summary>
			public Segment GetSlice(double start, double end)
			{
				Point2 a = GetPointAt(start);
				Point2 b = GetPointAt(end);
				if (this.IsCurved)
					return new Segment(a, b, this.Cen, this.IsCCW);
				else
					return new Segment(a, b);
			}
		}

		private partial class Contour {
			private readonly double mVelocity;
			private readonly double mAcceleration;
			private readonly List<Segment> Segs;

			private double mTotalContourLength;
			private double mTotalTime;

			public Contour(double velocity, double acceleration, List<Segment> segs, Leto dyn)
			{
				this.mVelocity = velocity;
				this.mAcceleration = acceleration;
				this.Segs = segs;
				// The segment count is checked after Simplify, so a list that is empty at that
				// point leaves the total time at 0.
				Simplify();
				if (Segs.Count > 0)
					ComputeDynamics(dyn);
			}

			public double TotalContourLength {
				get { return mTotalContourLength; }
			}

			public double TotalTime => mTotalTime;

			private void ComputeDynamics(Leto dyn, double startVelocity = 0, double endVelocity = 0)
			{
				// Must come first: the per-segment limit methods read Vprog and AProg from the
				// shared Leto.
				dyn.Vprog = this.mVelocity;
				dyn.AProg = this.mAcceleration;
				foreach (var seg in Segs) {
					seg.Velocity = seg.ComputeVelocityLimit(dyn);
					seg.Acceleration = seg.ComputeAccelerationLimit(dyn);
					seg.Jerk = seg.ComputeJerkLimit(dyn);
				}

				int ns = Segs.Count - 1;
				// The contour starts and ends at rest by default; every interior joint gets the
				// blended transition speed.
				Segs[0].VStart = startVelocity;
				Segs[ns].VEnd = endVelocity;
				for (int i = 1; i <= ns; ++i) {
					var sa = Segs[i - 1];
					var ea = Segs[i];
					sa.VEnd = ea.VStart = sa.ComputeTransitionVelocity(ea, dyn);
				}

				for (int i = 0; i < Segs.Count; ++i) {
					var s = Segs[i];
					double sv = s.VStart;
					double ev = s.VEnd;
					double jerk = s.Jerk;
					// Peak acceleration a jerk-limited change of |ev − sv| can reach, capped by
					// the segment's limit.
					double a = Math.Min(s.Acceleration, Math.Sqrt(Math.Abs(ev - sv) * jerk));
					double l = s.Length / 1000.0;
					double max_run_time = 0;
					if (a > 0) {
						// Distance needed for the speed change: the average speed times the ramp
						// time |Δv|/a + a/jerk.
						max_run_time = (ev + sv) / 2 * (Math.Abs(ev - sv) / a + a / jerk);
						bool reverse_start = ev > sv;

						// If the segment is too short, the higher end speed is pulled toward the
						// lower one. For example sv = 0, ev = 0.2, jerk = 100 and a limit of 5
						// give a ≈ 4.47 and a distance ≈ 0.0089. A length of 0.005 then scales ev
						// to about 0.112. The 0.9999 cap ensures each pass lowers the speed.
						while (max_run_time > l) {
							double reduction_factor = Math.Min(l / max_run_time, 0.9999);

							if (reverse_start)
								ev = (ev - sv) * reduction_factor + sv;
							else
								sv = (sv - ev) * reduction_factor + ev;

							a = Math.Min(s.Acceleration, Math.Sqrt(Math.Abs(ev - sv) * jerk));
							max_run_time = (ev + sv) / 2 * (Math.Abs(ev - sv) / a + a / jerk);
						}

						// The adjusted speed is copied to the neighbour that shares this joint, so
						// both sides agree.
						if (reverse_start) {
							s.VEnd = ev;
							if (i < ns)
								Segs[i + 1].VStart = ev;
						}
						else {
							s.VStart = sv;
							if (i > 0)
								Segs[i - 1].VEnd = sv;
						}
					}
				}

				// One timer is reused; Init resets its state for each segment.
				var timer = new SegTimer();
				for (int i = 0; i < Segs.Count; ++i) {
					InitSegTimer(timer, i, dyn);
					Segs[i].Time = timer.ComputeTime();
				}
				mTotalTime = Segs.Sum(a => a.Time);
			}

			public void ConcatAndSet(Contour pre, Contour post)
			{
				Segs.Clear();
				Segs.AddRange(pre.Segs);
				Segs.AddRange(post.Segs);
				this.mTotalTime = pre.mTotalTime + post.mTotalTime;
			}

			private Point2 GetPointAtLength(double len)
			{
				foreach (var s in Segs) {
					double l = s.Length;
					if (len < l) {
						return s.GetPointAt(len / l);
					}
					len -= l;
				}
				// Lengths at or beyond the total resolve to the last segment's end point.
				return Segs[Segs.Count - 1].B;
			}

			private double GetLengthFromTime(Leto dyn, double time)
			{
				if (time <= 0)
					return 0;
				if (time >= mTotalTime)
					return mTotalContourLength;
				double d = 0;
				for (int i = 0; i < Segs.Count; ++i) {
					var s = Segs[i];
					double t = s.Time;
					if (t <= time) {
						d += Segs[i].Length;
						time = time - t;
					}
					else {
						SegTimer st = new SegTimer();
						InitSegTimer(st, i, dyn);
						// SegTimer works on lengths divided by 1000, so its partial distance is
						// scaled back here.
						d += st.ComputePartialDist(time) * 1000.0;
						break;
					}
				}
				return d;
			}

			public double GetTimeForLength(Leto dyn, double len)
			{
				if (len <= 0)
					return 0;
				if (len >= mTotalContourLength)
					return mTotalTime;
				double t = 0;
				for (int i = 0; i < Segs.Count; ++i) {
					var s = Segs[i];
					double l = s.Length;
					if (l <= len) {
						len = len - l;
						t += s.Time;
					}
					else {
						SegTimer st = new SegTimer();
						InitSegTimer(st, i, dyn);
						t += st.ComputePartialTime(len / 1000.0);
						break;
					}
				}
				return t;
			}


			private double GetLieFromLength(double length)
			{
				for (int i = 0, n = Segs.Count; i < n; ++i) {
					double l = Segs[i].Length;
					// Returns the segment index plus the fraction into it; the clamp keeps the
					// fraction below 1 so the integer part stays that segment's index.
					if (length < l)
						return i + (length / l).Clamp(0.0, 0.9999999999);
					length -= l;
				}
				return Segs.Count - 0.0000000001;
			}

			private double GetVelocityAtLength(Leto dyn, double len)
			{
				if (len <= 0 || len >= mTotalContourLength)
					return 0.0;
				for (int i = 0; i < Segs.Count; ++i) {
					var s = Segs[i];
					double l = s.Length;
					if (l <= len)
						len = len - l;
					else {
						var t = new SegTimer();
						InitSegTimer(t, i, dyn);
						return t.ComputeVelocityAt(len / 1000.0);
					}
				}
				return 0.0;
			}
			
			private void InitSegTimer(SegTimer st, int n, Leto a)
			{
				Segment seg = Segs[n];
				// Passes the segment's blended start and end speeds and its limits, with the
				// length divided by 1000.
				st.Init(seg.VStart, seg.VEnd, seg.Velocity, seg.Acceleration, seg.Jerk, seg.Length / 1000.0);
			}
		}

		/// <summary>
		/// Models one segment as seven phases: jerk up for T0, constant acceleration for T1, jerk
		/// down for T0, cruise for T3, then T6, T5 and T6 mirrored for deceleration.
		/// </summary>
		private class SegTimer {
			double V0;
			double V1;
			double VM;
			double AM;
			double J;
			double Dist;
			double T0;
			double T1;
			double T3;
			double T5;
			double T6;
			double Time;
			double VAct;
			double T0A;
			double T0ASquare;

			public void Init(double v0, double v1, double vmax, double amax, double jerk, double dist)
			{
				this.V0 = v0;
				this.V1 = v1;
				this.VM = vmax;
				this.AM = amax;
				this.J = jerk;
				this.Dist = dist;
				// Clearing Time makes the partial-motion queries recompute the phase durations
				// lazily.
				this.Time = 0;
			}

			public double ComputeTime()
			{
				// distribute the path distance over 7 intervals
				T0A = AM / J;
				T0ASquare = T0A * T0A;
				double d = GetFirstHalfDist(V0, VM) + GetSecondHalfDist(V1, VM);
				// If accelerating to VM and back down fits, the rest of the length is cruised at
				// VM.
				if (d <= Dist) {
					// constant velocity dynamics
					T3 = (Dist - d) / VM;
					VAct = VM;
					Time = T0 + T1 + T0 + T3 + T6 + T5 + T6;
					return Time;
				}
				T3 = 0;
				// Bisection over peak speed: emin starts at VM and emax at the higher end speed.
				// Too long a distance moves emin down, so after 16 halvings the peak speed lies
				// within 1/65536 of the starting range. The phase durations left are those of the
				// last midpoint tried.
				double emin = VM;
				double emax = V0 > V1 ? V0 : V1;

				for (int iter = 0; iter < 16; ++iter) {
					double e = (emin + emax) / 2;
					d = GetFirstHalfDist(V0, e) + GetSecondHalfDist(V1, e);
					if (d > Dist)
						emin = e;
					else
						emax = e;
				}
				VAct = (emin + emax) / 2;
				Time = T0 + T1 + T0 + T6 + T5 + T6;
				return Time;
			}

			public double ComputePartialDist(double time)
			{
				// Time doubles as a computed flag, so a profile whose total time is 0 is
				// recomputed on each call.
				if (Time == 0)
					ComputeTime();
				double td0 = Math.Min(time, T0);
				double d0 = td0 * td0;
				// Each phase adds its distance and returns as soon as the requested time is used
				// up.
				double d = V0 * td0 + J * td0 * d0 / 6;
				time -= td0;
				if (time <= 0)
					return d;
				// v0 is the speed at the end of the first jerk phase.
				double v0 = V0 + J * d0 / 2;
				double j0 = J * T0;
				td0 = Math.Min(time, T1);
				if (td0 > 0) {
					d += v0 * td0 + j0 * td0 * td0 / 2;
					time -= td0;
					if (time <= 0)
						return d;
				}
				double v1 = v0 + j0 * T1;
				td0 = Math.Min(time, T0);
				d0 = td0 * td0;
				// Falling acceleration: start speed times t, plus the held acceleration term,
				// minus the jerk term.
				d += v1 * td0 + j0 * d0 / 2 - J * td0 * d0 / 6;
				time -= td0;
				if (time <= 0)
					return d;
				td0 = Math.Min(time, T3);
				if (td0 > 0) {
					d += td0 * VAct;
					time -= td0;
					if (time <= 0)
						return d;
				}
				// Deceleration mirrors the start, with acceleration now falling to −J·T6 and held
				// there through T5.
				j0 = J * T6;
				td0 = Math.Min(time, T6);
				d0 = td0 * td0;
				d += VAct * td0 - J * td0 * d0 / 6;
				time -= td0;
				if (time <= 0)
					return d;
				double v5 = VAct - J * d0 / 2;
				td0 = Math.Min(time, T5);
				if (td0 > 0) {
					d += v5 * td0 - j0 * td0 * td0 / 2;
					time -= td0;
					if (time <= 0)
						return d;
				}
				double v6 = v5 - j0 * T5;
				double jerk5 = J * T6;
				td0 = Math.Min(time, T6);
				d0 = td0 * td0;
				d += v6 * td0 - jerk5 * d0 / 2 + J * td0 * d0 / 6;
				return d;
			}

			/// <summary>
			/// Inverts ComputePartialDist by bisecting over [0, Time]; 16 halvings leave an error
			/// of Time/65536.
			/// </summary>
			public double ComputePartialTime(double dist)
			{
				if (Time == 0)
					ComputeTime();
				double emin = 0;
				double emax = Time;

				for (int iter = 0; iter < 16; ++iter) {
					double e = (emax + emin) / 2;
					double res2 = ComputePartialDist(e);
					if (res2 > dist)
						emax = e;
					else
						emin = e;
				}
				return (emin + emax) / 2;
			}

			/// <summary>
			/// Finds the time first, then adds each phase's velocity change up to that time.
			/// </summary>
			public double ComputeVelocityAt(double dist)
			{
				double time = ComputePartialTime(dist);
				double d0 = Math.Min(time, T0);
				double v = V0 + J * d0 * d0 / 2;
				time -= d0;
				if (time <= 0)
					return v;
				double j0 = J * T0;
				d0 = Math.Min(time, T1);
				v += j0 * d0;
				time -= d0;
				if (time <= 0)
					return v;
				d0 = Math.Min(time, T0);
				v += j0 * d0 - J * d0 * d0 / 2;
				time -= d0;
				if (time <= 0)
					return v;
				d0 = Math.Min(time, T3);
				time -= d0;
				if (time <= 0)
					return v;
				j0 = J * T6;
				d0 = Math.Min(time, T6);
				v -= J * d0 * d0 / 2;
				time -= d0;
				if (time <= 0)
					return v;
				d0 = Math.Min(time, T5);
				v -= j0 * d0;
				time -= d0;
				if (time <= 0)
					return v;
				d0 = Math.Min(time, T6);
				v -= j0 * d0 - J * d0 * d0 / 2;
				return v;
			}

			/// <summary>
			/// Distance to go from vstart to v, setting T0 and T1. If x = Δv/J is below T0A², the
			/// acceleration never reaches AM and both jerk phases last √x. For example vstart = 0,
			/// v = 0.1 and J = 100 give td0 ≈ 0.0316 and a distance ≈ 0.00316.
			/// </summary>
			private double GetFirstHalfDist(double vstart, double v)
			{
				double x = (v - vstart) / J;
				if (x < T0ASquare) {
					double td0 = Math.Sqrt(x);
					double d0 = td0 * td0;
					double ve0 = vstart + J * d0 / 2;
					double je0 = J * td0;
					T0 = td0;
					T1 = 0;
					return (vstart + ve0) * td0 + je0 * d0 / 2;
				}
				else {
					double td0 = T0A;
					double d0 = td0 * td0;
					// Otherwise both jerk phases last T0A and the rest of the speed change happens
					// at constant AM for td1.
					double td1 = (v - vstart - J * d0) / AM;
					double ve0 = vstart + J * d0 / 2;
					double ve1 = ve0 + AM * td1;
					T0 = td0;
					T1 = td1;
					return (vstart + ve1) * td0 + ve0 * td1 + AM * (td1 * td1 + d0) / 2;
				}
			}

			/// <summary>
			/// Mirror of GetFirstHalfDist for slowing from v to vend; it sets T6 and T5 instead.
			/// </summary>
			private double GetSecondHalfDist(double vend, double v)
			{
				double x = (v - vend) / J;
				if (x < T0ASquare) {
					double td0 = Math.Sqrt(x);
					double d0 = td0 * td0;
					double ve0 = vend + J * d0 / 2;
					double je0 = J * td0;
					T6 = td0;
					T5 = 0;
					return (vend + ve0) * td0 + je0 * d0 / 2;
				}
				else {
					double td0 = T0A;
					double d0 = td0 * td0;
					double td1 = (v - vend - J * d0) / AM;
					double ve0 = vend + J * d0 / 2;
					double ve1 = ve0 + AM * td1;
					T6 = td0;
					T5 = td1;
					return (vend + ve1) * td0 + ve0 * td1 + AM * (td1 * td1 + d0) / 2;
				}
			}
		}
	}
}
