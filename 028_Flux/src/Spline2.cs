using System;
using System.Collections.Generic;
using System.Linq;

using static Flux.MiscExtensions1;

namespace Flux {
	/// <summary>
	/// Class representing a general Nonuniform Rational B-Spline in 2D.
	/// </summary>
	public class Spline2 {
		public const double MinPitch = 0.1;
		public const double MaxPitch = 999999;
		public const double MinDeviation = 0.001;
		public const double MaxDeviation = 999999;
		private Point2[] mCtrl; // Control Points
		private double[] mWeight;
		private SplineImp mImp;
		private EFlags mFlags;

		/// <summary>
		/// Construct a Spline from a set of Control Points, knot vector and weight vector.
		/// </summary>
		/// <param name="ctrl"></param>
		/// <param name="knot"></param>
		/// <param name="weight"></param>
		/// <param name="fStartT">Optional start of domain</param>
		/// <param name="fEndT">Optional end of domain</param>
		public Spline2( IEnumerable<Point2> ctrl, IEnumerable<double> knot, IEnumerable<double> weight = null,
				double fStartT = double.NaN, double fEndT = double.NaN) {
			mCtrl = ctrl.ToArray();
			if( mCtrl.Length < 2)
				throw new ArgumentException("Need 2 control points for Spline");
			mImp = new SplineImp(mCtrl.Length, knot, fStartT, fEndT);
			// FullSpan is set only when the drawn domain equals the whole knot range. Start and
			// End then return the end control points directly.
			if( mImp.StartT.EQ(mImp.Knot[0]) && mImp.EndT.EQ(mImp.Knot.Final()))
				mFlags |= EFlags.FullSpan; 
			if( weight == null)
				mWeight = BA.MakeArray(1.0, mCtrl.Length);
			else
				mWeight = weight.ToArray();
			if (mWeight.Length != mCtrl.Length)
				throw new ArgumentException("SplineImp: Weight vector length incorrect");
		}

		/// <summary>
		/// Determine if the control-point weights in a NURBS spline are all equal, and the spline therefore not rational
		/// </summary>
		/// <returns>True if the NURBS is not RATIONAL (all weights are equal), false if its rational.</returns>
		public bool IsRational {
			// This returns true when any weight differs from 1.
			get { return mWeight.Any(a => !a.EQ(1)); }
		}

		private Spline2() {
		}

		/// <summary>
		/// Control points of this Spline. First and last points represent just the hard constraints on tangents at both ends
		/// </summary>
		public IEnumerable<Point2> Ctrl { 
			get { return mCtrl; }
		}

		/// <summary>
		/// Number of Segments (unique piecewise-bezier parts) this Spline consists of
		/// </summary>
		public int CSegs {
			 // For a clamped knot vector, the count of polynomial spans is control points minus
			 // degree. For example, 7 cubic control points give 4 segments.
			 get { return (mCtrl.Length - mImp.Degree); }
		}

		// End of the Spline
		public Point2 End {
			get {
				if ( !IsFullSpan)
					return Evaluate(mImp.EndT); // c.f. end control pt
				return mCtrl.Final();
			}
		}

		/// <summary>
		/// Produce the Normalized Vector of the tangent at the end of the Spline
		/// </summary>
		public Vector2 EndT {
			get {
				Point2 ctrl = mCtrl[mCtrl.Length-1];
				return (ctrl - mCtrl[mCtrl.Length-2]).Normalized();
			}
		}
		
		/// <summary>
		/// Set/Get whether this Spline is closed or not
		/// </summary>
		public bool IsClosed {
			get { return (mFlags & EFlags.Closed) != 0; }
			set {
				if (value)
					mFlags |= EFlags.Closed;
				else
					mFlags &= ~EFlags.Closed;
			}
		}

		/// <summary>
		/// True if the full domain of the Spline in its knot vector is drawn
		/// </summary>
		public bool IsFullSpan {
			get { return (mFlags & EFlags.FullSpan) != 0; }
		}

		/// <summary>
		/// Get the parameter Knot Vector for this Spline
		/// </summary>
		public IEnumerable<double> Knot {
			get { return mImp.Knot; }
		}

		// Start of the Spline
		public Point2 Start {
			get {
				if (!IsFullSpan)
					return Evaluate(mImp.StartT); // c.f. start control pt
				return mCtrl[0];
			}
		}

		/// <summary>
		/// Produce the Normalized Vector of the tangent at the start of the Spline
		/// </summary>
		public Vector2 StartT {
			get { return (mCtrl[1] - mCtrl[0]).Normalized(); }
		}

		/// <summary>
		/// Discretize the Spline into a Polyline of near-Linear Segments such that the deviation between the Polyline
		/// and the actual spline is no more than fError.
		/// </summary>
		/// <param name="fError">Max Deviation to use</param>
		/// <returns>List of points representing the discretized polyline</returns>
		public List<Point2> DiscretizeLineBounded(double fError) {
			fError = fError.Clamp(MinDeviation, MaxDeviation);

			// let's cache the t values that correspond to the input points
			var evaldPts = new List<Point2>();
			var stack = new Stack<Eval>();
			// Seeds the stack with mCtrl.Length+1 evenly spaced parameters from StartT to EndT.
			// Pushing from the highest index down leaves StartT on top. With 4 control points the
			// seeds are at 0, 1/4, 1/2, 3/4 and 1 of the domain.
			for (int i = mCtrl.Length; i >= 0; --i) {
				double at = ((double)i / mCtrl.Length).Along(mImp.StartT, mImp.EndT);
				stack.Push(new Eval(at, this));
			}

			var evalSplits = new[] { 0.25, 0.5, 0.75 };
			var errSq = fError * fError;
			const int maxBudget = 6;
			int strikes = maxBudget;
			while (stack.Count > 1) {
				var e0 = stack.Pop();
				var e1 = stack.Peek();
				var es = evalSplits.Select(lie => Evaluate(lie.Along(e0.A, e1.A))).ToArray();
				// Adaptive subdivision: accept the chord from e0 to e1 when the samples at 1/4,
				// 1/2 and 3/4 of the span lie within fError of it, else split at the midpoint.
				// Each split costs one strike, so after six splits in a row the current chord is
				// accepted regardless. Each accepted chord earns one strike back, capped at six.
				if (strikes == 0 || es.All(p => p.DistToLineSq(e0.Pt, e1.Pt) < errSq)) {
					evaldPts.Add(e0.Pt);
					strikes = (strikes + 1).Clamp(0, maxBudget);
				} else {
					// Try splitting at the midpoint
					stack.Push(new Eval { A = 0.5.Along(e0.A, e1.A), Pt = es[1] });
					stack.Push(e0);
					--strikes;
				}
			}
			// The last stack entry is the end of the domain, which is never added inside the loop
			// because only the popped start of each span is added.
			evaldPts.Add(stack.Pop().Pt);
			return evaldPts;
		}

		/// <summary>
		/// Discretize the Spline into a Polyline of near-Tangentially-Continuous Arcs and Lines such that the deviation between the Polyline
		/// and the actual spline is no more than fError.
		/// </summary>
		/// <param name="fError">Max Deviation to use</param>
		/// <returns>List of points representing the discretized polyline</returns>
		public List<Point2> DiscretizeArcBounded(double fError) {
			fError = fError.Clamp(MinDeviation, MaxDeviation);

			// let's cache the t values that correspond to the input points
			var evaldPts = new List<Point2>();
			var stack = new Stack<Eval>();
			for (int i = mCtrl.Length; i >= 0; --i) {
				double at = ((double)i / mCtrl.Length).Along(mImp.StartT, mImp.EndT);
				stack.Push(new Eval(at, this));
			}

			var evalSplits = new[] { 0.25, 0.75 };
			var errSq = fError * fError;
			const int maxBudget = 6;
			int strikes = maxBudget;
			while (stack.Count > 1) {
				var eA = stack.Pop();
				var eB = stack.Peek();
				var tMid = 0.5 * (eA.A + eB.A);
				var pMid = Evaluate(tMid);
				var es = evalSplits.Select(lie => Evaluate(lie.Along(eA.A, eB.A))).ToArray();
				Point2 cen = Geo.Get3PCircleCenter(eA.Pt, pMid, eB.Pt);
				double r = cen.DistTo(eA.Pt);
				// An arc through eA, pMid and eB is accepted when the 1/4 and 3/4 samples lie
				// within fError of its circle. A nil center (collinear points) is taken as a
				// straight line, and only eA is emitted for it. Otherwise pMid is also emitted, so
				// the output alternates start point and arc midpoint.
				if (strikes == 0 || cen.IsNil || es.All(p => p.DistToCircle(cen, r) < fError)) {
					// within bounds, add to list
					evaldPts.Add(eA.Pt);
					if (!cen.IsNil)
						evaldPts.Add(pMid);
					strikes = (strikes + 1).Clamp(0, maxBudget);
				} else {
					// Try splitting at the midpoint
					stack.Push(new Eval { A = tMid, Pt = pMid });
					stack.Push(eA);
					--strikes;
				}
			}
			evaldPts.Add(stack.Pop().Pt);
			return evaldPts;
		}

		/// <summary>
		/// Discretize the entire Spline into a Polyline of linear segments that have a max Pitch of fPitch - easily learned from user for long long splines.
		/// </summary>
		/// <param name="fPitch">The max Pitch.</param>
		/// <returns></returns>
		public Pline DiscretizeToLines(double fPitch) {
			// A pitch near zero is taken to mean one step per segment, until the length exceeds
			// MaxPitch.
			if (fPitch < 1e-6)
				fPitch = 999999;
			fPitch = fPitch.Clamp(MinPitch, MaxPitch);
			Pline ret = new Pline();
			for (int nSeg = 0; nSeg < CSegs; ++nSeg)
				for (int i = (int)Math.Ceiling(GetSegLength(nSeg) / fPitch), j = 0; j < i; ++j)
					ret.Add(Evaluate(nSeg, j * 1.0 / i));
			ret.Add(Evaluate(CSegs - 1, 1)); // Add the final point of the spline
			ret.IsClosed = IsClosed;
			ret.Cleanup(true);
			return ret;
		}

		/// <summary>
		/// Discretize the entire Polineto a continuous Polyline of arcs and lines that has a max Pitch of fPitch - easily learned from user for long long splines.
		/// </summary>
		/// <param name="fPitch">The max Pitch.</param>
		/// <returns></returns>
		public Pline DiscretizeToArcs(double fPitch) {
			if (fPitch < 1e-6)
				fPitch = 999999;
			fPitch = fPitch.Clamp(MinPitch, MaxPitch);
			Pline ret = new Pline();
			for (int nSeg = 0; nSeg < CSegs; ++nSeg) {
				for (int i = (int)Math.Ceiling(GetSegLength(nSeg) / fPitch), j = 0; j < i; ++j) {
					double lie = j / (double)i;
					double lieP1 = (j + 1) / (double)i;
					Point2 p0 = Evaluate(nSeg, lie);
					Point2 p2 = Evaluate(nSeg, lieP1);
					Point2 pMid = Evaluate(nSeg, (lie + lieP1) / 2);
					Point2 cen = Geo.Get3PCircleCenter(p0, pMid, p2);
					// Falls back to a straight line when the three points give no center, the
					// radius exceeds 10000, or the points are collinear. Otherwise an arc from p0
					// through pMid to p2 is added.
					if (cen.IsNil || cen.DistTo(p0) > 10000 || p2.Side(p0, pMid) == 0) {
						ret.Add(p0);
						continue;
					}
					ret.Add(p0, pMid, p2);
				}
			}
			ret.Add(Evaluate(CSegs - 1, 1)); // Add the final point of the spline
			ret.IsClosed = IsClosed;
			ret.Cleanup(true);
			return ret;
		}

		private struct Eval
		{
			public double A;
			public Point2 Pt;
			public Eval(double a, Spline2 sp) {
				A = a;
				// Assigns A and evaluates the spline at that parameter.
				Pt = sp.Evaluate(A=a);
			}
		};

		private Point2 Evaluate(double t) {
			// On a full span, parameters at or beyond the ends snap to the end control points.
			// This relies on a clamped knot vector, where the curve passes through those points.
			if( IsFullSpan) {
				if (t <= mImp.StartT)
					return mCtrl[0];
				if (t >= mImp.EndT)
					return mCtrl.Final();
			}
			int k = mImp.ComputeBasis(t);
			int d = mImp.Degree;

			// Numerator
			Point2 Numr = new Point2(0, 0);
			double Denom = 0.0;
			for (int j = 0; j <= d; ++j) {
				// Only the Degree+1 basis functions that are nonzero at t contribute. They
				// correspond to control points k-d through k, where k is the span index from
				// ComputeBasis.
				int im2 = k - d + j;
				var k2 = mImp._N[j] * mWeight[im2];
				Numr += (Vector2)(mCtrl[im2] * k2);
				Denom += k2;
			}
			// Dividing by the weighted basis sum makes the result a rational combination. With all
			// weights 1, Denom is the basis sum.
			return Numr * (1/Denom);
		}

		private Point2 Evaluate(int nSeg, double fLie) {
			// starting t for this segment
			double segStart = mImp.Knot[nSeg + mImp.Degree]; 
			double segEnd = mImp.Knot[nSeg + 1 + mImp.Degree];
			return Evaluate(fLie.Along(segStart, segEnd));
		}

		/// <summary>
		/// Given 4-6 points on ArcFit polylines in a plane, compute a cubic NURBS going through those pts.
		/// </summary>
		/// <param name="pts">Enumerable that represents the spline good through.</param>
		/// <returns>Spline object representing the cardinal 4/5/6 point closed cubic spline.</returns>
		public static Spline2 FromFitPline(IList<Point2> pts) {
			int cPts = pts.Count;
			var v = new List<Point2>(pts);
			// Both slopes are folded into [0, 2π) so that their average at the bisector line below
			// is taken on the same branch.
			double startSlope = (v[1].AngleTo(v[0]));
			double endSlope = (v[1].AngleTo(v[2]));
			if (startSlope < 0)
				startSlope += 2 * Math.PI;
			if (endSlope < 0)
				endSlope += 2 * Math.PI;

			// move the end points out in the direction
			// that gets parallel to the fit line we want
			double startLen = (v[1].DistTo(v[0])) / 3;
			double endLen = (v[1].DistTo(v[2])) / 3;
			var ptMid = v[1];
			var ctrl1 = ptMid.RadialMove(startLen, startSlope);
			var ctrl2 = ptMid.RadialMove(endLen, endSlope);
			Point2 ctrlPreStart = v[0];
			// The new start control point is where the line ctrl1–ctrl2 meets the line from v[1]
			// along the mean slope direction.
			Geo.LineXLine(ctrl1, ctrl2, ptMid.RadialMove(1.0, (startSlope + endSlope) / 2), ptMid, out Point2 ctrlStartP);
			v[0] = ctrlStartP;
			v[1] = ctrl2;
			v.Add(ctrlPreStart);
			v.Add(ctrl1);
			v.Add(ctrlStartP);

			// With three input points, v[1] is duplicated to give the spline one more control
			// point.
			if (cPts == 3)
				v.Insert(1, v[1]); // leave this hack to discretizer

			var p = Spline2.GetEqSpacedKnots(3, v.Count);
			return new Spline2(v, p, null,  /* start, end */double.NaN, double.NaN){IsClosed = true};
		}

		public static IEnumerable<double> GetEqSpacedKnots(int degr, int cCPts) {
			for (int i = 0; i <= degr; ++i)
				yield return 0;
			for (int i = degr + 1; i < cCPts; ++i)
				yield return (i - degr) / 1;
			for (int i = 0; i <= degr; ++i)
				yield return cCPts - degr;
		}

		/// <summary>
		/// Approximate the length of a segment by summing chords
		/// </summary>
		/// <param name="nSeg"> which segment (1 bet 0 & nsegs-1)</param>
		/// <param name="steps"> how accurate should we be (prob dont need it) in steps</param>
		/// <returns></returns>
		private double GetSegLength(int nSeg, int steps = 100) {
			int nSegs = CSegs;
			if (nSeg < 0 || nSeg >= nSegs)
				return 0;
			double len = 0;
			Point2 prev = Evaluate(nSeg, 0);
			for (int i = 1; i <= steps; ++i) {
				Point2 p = Evaluate(nSeg, i / (double)steps);
				len += p.DistTo(prev);
				prev = p;
			}
			return len;
		}

		/// <summary>
		/// Generate a Cubic Spline that goes throug the input points as well.
		/// </summary>
		/// <param name="pts">Points the curve should pass through</param>
		/// <param name="iOpen">Is the Polyline open?</param>
		/// <returns></returns>
		public static Spline2 FromThroughPoints(IList<Point2> pts, bool iOpen) {
			int cP = pts.Count;
			Vector2[] xt = new Vector2[cP];

			// Callendar slope estimator - adapted for segmented polylines
			var periT0 = /* T[n-1] */ iOpen ? pts[1].Scale(5) - pts[0].Scale(3) - (Vector2)pts[2].Scale(2) : pts[cP - 1] - pts[cP - 2];
			// On open input, chords are extrapolated past both ends so the end tangents have
			// neighbours to weigh against.
			var periT1 = /* T[n] */ iOpen ? pts[1].Scale(3) - pts[0].Scale(2) - (Vector2)pts[2] : pts[0] - pts[cP - 1];
			var periT2 = /* T[n+1] */ pts[1] - pts[0];
			var periT3 = /* T[n+2] */ pts[2] - pts[1];
			for (int i = 0; i < cP; ++i) {
				if (i > 0) {
					periT0 = periT1;
					periT1 = periT2;
					periT2 = periT3;
				}
				periT3 = pts[(i + 2) % cP] - pts[(i + 1) % cP];
				if (iOpen) {
					if (i == cP - 2)
						periT3 = pts[cP - 1].Scale(2) - pts[cP - 2].Scale(3) + (Vector2)pts[cP - 3];
					if (i == cP - 1)
						periT3 = pts[cP - 1].Scale(3) - pts[cP - 2].Scale(5) + (Vector2)pts[cP - 3].Scale(2);
				}

				// Each weight is the area spanned by a pair of neighbouring chords. Where the
				// turns on both sides are zero, the direction is the mean of the two chords,
				// unless the chords bend more than 30 degrees.
				double p1 = periT1.Length * periT0.Length * Math.Abs(Math.Sin(periT0.Slope - periT1.Slope));
				double p2 = periT2.Length * periT3.Length * Math.Abs(Math.Sin(periT2.Slope - periT3.Slope));
				double w1;
				if (!(p1 + p2).IsZero()) {
					var angleDiff = Math.Abs(periT1.Slope - periT2.Slope);
					if (angleDiff > Math.PI)
						angleDiff = 2 * Math.PI - angleDiff;
					// For a turn sharper than 90 degrees at the first or last point, the tangent
					// is taken from a single chord only.
					if (angleDiff > Math.PI / 2 && i == 0)
						w1 = 1;
					else if (angleDiff > Math.PI / 2 && i == cP - 1)
						w1 = 0;
					else
						w1 = p1 / (p1 + p2);
				} else {
					var angleDiff = 180 * Math.Abs(periT1.Slope - periT2.Slope) / Math.PI;
					if (angleDiff > 180)
						angleDiff = 360 - angleDiff;
					if (angleDiff > 30) {
						xt[i] = Vector2.Zero;
						continue;
					}
					w1 = 0.5;
				}
				xt[i] = (periT1 * (1 - w1) + periT2 * w1).Normalized();
			}

			// Implement Bezier segment "exploding" - thing
			List<Point2> ctrlPts = new List<Point2>();
			List<double> knots = new List<double>();
			for (int i = 0; i < 4; i++)
				knots.Add(0.0);

			// let's do it
			List<Point2> upResult = new List<Point2> { pts[0] };
			for (int i = 0; i < cP; ++i) {
				if (iOpen && i == cP - 1)
					break;
				var ro = pts[i];
				var rd = pts[(i + 1) % cP];
				var io = xt[i];
				var id = xt[(i + 1) % cP];
				// Solving this quadratic gives handle length rr, so each cubic Bezier piece runs
				// from ro to rd along tangents io and id. Its handles sit at rr/3.
				double t1 = 16 - (id + io).LengthSquared;
				double t2 = 12 * (rd - ro).Dot(io + id);
				double t3 = -36 * (rd - ro).LengthSquared;
				double rr = Geo.QuadEquationSolver(t1, t2, t3);
				var C1 = ro + io * (rr / 3);
				var C2 = rd - id * (rr / 3);
				upResult.AddM(C1, C2);
				// Each piece adds a double knot after its two inner control points, spaced by
				// three times the first handle length. The knots are then normalized to [0, 1].
				double L = knots.Final() + 3 * pts[i].DistTo(C1);
				knots.AddM(L, L);
			}

			if (iOpen)
				upResult.Add(pts[cP - 1]);
			else
				upResult.Add(pts[0]);
			// c.f. eSPL4
			for (int i = 0; i < knots.Count; i++)
				knots[i] /= knots.Final();
			// A NaN knot appears when the total knot length is zero, for example when all points
			// coincide. In that case null is returned.
			if (knots.Any(u => u.IsNaN()))
				return null;
			for (int i = 0; i < 2; ++i)
				knots.Add(1);
			return new Spline2(upResult, knots) { IsClosed = !iOpen };
		}

		public void XForm(Matrix2 m) {
			m.Transform(mCtrl);
		}
		
		public void XFormCPt(int i, Matrix2 m) {
			mCtrl[i] *= m;
		}

		[Flags]
		private enum EFlags {
			FullSpan = 1<<0,
			Closed = 1<<1,
		}
	}
}
