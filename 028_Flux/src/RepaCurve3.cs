/*
 * Wraps another curve under a linear change of parameter, where inner t equals outer t times
 * factor plus offset. Evaluation, tangents, discretization and transforms are all forwarded to the
 * inner curve. Setting the domain passes the new range through the same mapping, so the two curves
 * stay in step.
 */
using System.Collections.Generic;

namespace Flux
{
	// Re-Parameterized curve: Create a curve with a new parameterization
	public sealed class RepaCurve3 : Curve3
	{
		public RepaCurve3(Curve3 curve, double factor, double offset)
		{
			var pt = curve.Domain;
			// The outer domain inverts the mapping; an inner domain of 10..20 with factor 5 and
			// offset 10 gives 0..2.
			Domain = new TDomain((pt.T0 - offset) / factor,(pt.T1 - offset) / factor);
			mCurve = curve;
			mFactor = factor;
			mOffset = offset;
		}

		[Used]
		RepaCurve3()
		{ }

		protected override bool IsSpecialShape(EFlags flags,double tolerance)
		{
			return flags switch
			{
				EFlags.Line => mCurve.IsLine,
				EFlags.Arc => mCurve.IsArc,
				_ => false
			};
		}

		public static Curve3 Wrap(Curve3 curve, double t0, double t1)
		{
			var dm = curve.Domain;
			// Solves for factor and offset so that t0..t1 maps onto the curve's domain; mapping
			// 0..1 onto 10..30 gives factor 20 and offset 10.
			var dFact = dm.TSpan / (t1 - t0);
			var dOff = dm.T0 - (t0 * dFact);
			return new RepaCurve3(curve,dFact,dOff);
		}

		public override TDomain Domain
		{
			get => base.Domain;
			set
			{
				base.Domain = value;
				// The constructor sets Domain before mCurve is assigned, so the pass-through is
				// skipped then.
				if (mCurve != null)
					mCurve.Domain = new TDomain((value.T0 * mFactor) + mOffset,(value.T1 * mFactor) + mOffset);
			}
		}

		public override void Discretize(List<Point3> pts, double fTolerance, bool iAddLast)
		{
			// The inner points are always taken with their last point, reversed when this domain
			// runs backward; the last point is dropped afterwards if unwanted.
			if (Domain.Reversed)
			{
				var pnts = new List<Point3>();
				mCurve.Discretize(pnts,fTolerance,true);
				pts.AddRange(pnts.Reversed());
			}
			else
				mCurve.Discretize(pts,fTolerance,true);

			if (!iAddLast)
				pts.RemoveLast();
		}

		public override Point3 Evaluate(double t)
		{
			return mCurve.Evaluate((t * mFactor) + mOffset);
		}

		public override Vector3 EvalTangent(double t)
		{
			var vt = mCurve.EvalTangent((t * mFactor) + mOffset);
			if (Domain.Reversed)
				return -vt;
			return vt;
		}

		public override void Xform(Matrix3 mat)
		{
			mCurve.Xform(mat);
		}

		public Curve3 Curve => mCurve;

		readonly Curve3 mCurve;
		readonly double mFactor;
		readonly double mOffset;
	}
}
