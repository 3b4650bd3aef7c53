/*
 * Represents a rational B-spline from control points, knots and optional weights, leaving basis
 * functions to a SplineImp. Evaluation finds the knot span holding t and blends the degree+1
 * affected control points by basis times weight. It then divides the sum by the total weight.
 */
using System;
using System.Collections.Generic;

namespace Flux
{
	public sealed class NurbCurve3 : Curve3
	{
		public NurbCurve3(Point3[] ctrl, IList<double> knot, double[] weight = null)
		{
			mCtrl = ctrl;
			Domain = new TDomain(knot[0],knot.Final());
			// Missing weights default to 1 for every control point, which makes the curve
			// non-rational.
			mWeight = weight ?? BA.MakeArray(1.0,mCtrl.Length);

			if (mWeight.Length != mCtrl.Length)
				throw new ArgumentException("SplineImp: Weight vector length incorrect");

			mImp = new SplineImp(ctrl.Length,knot,double.NaN,double.NaN);

			// Two control points can only span a straight segment, so the line flag is set without
			// testing.
			if (ctrl.Length == 2)
				mFlags |= EFlags.Line|EFlags.LineChecked;
		}

		[Used]
		NurbCurve3()
		{ }

		public Point3[] Ctrl => mCtrl;

		public double[] Knot => mImp.Knot;

		public double[] Weight => mWeight;

		protected override bool IsSpecialShape(EFlags flags,double tolerance)
		{
			switch (flags)
			{
			case EFlags.Line:
				return Geo.AreLinear(mCtrl,tolerance);

			case EFlags.Arc:
				// Samples number twice the control count, plus one; fewer than three control
				// points give under six samples, and the curve is never reported as an arc.
				var iLim = mCtrl.Length * 2;
				if (iLim >= 6)
				{
					var pt = Domain;
					var pts = new Point3[iLim + 1];
					for (var k = 0; k <= iLim; k++)
						pts[k] = Evaluate(((double)k / iLim).Along(pt.T0,pt.T1));
					// UV-space curves use their own base error; either base error is widened
					// fourfold.
					return Geo.AreCircular(pts,(IsUVCurve ? Geo.UVErr : Geo.TessErr) * 4);
				}
				break;
			}

			return false;
		}

		public override Point3 Evaluate(double t)
		{
			// Parameters at or beyond the ends return the end control points directly, skipping
			// basis evaluation.
			if (t <= mImp.StartT)
				return mCtrl[0];

			if (t >= mImp.EndT)
				return mCtrl.Final();

			// get knot range containing t
			int iEnd = mImp.ComputeBasis(t);
			int iDeg = mImp.Degree;
			Point3 pt = Geo.P3(0,0,0);
			double dSum = 0;
			for (var i = 0; i <= iDeg; i++)
			{
				// Basis i maps to control index iEnd - degree + i; degree 3 at span 5 uses
				// controls 2 through 5.
				var iIdx = iEnd - iDeg + i;
				var dArea = mImp._N[i] * mWeight[iIdx];
				pt += mCtrl[iIdx] * dArea;
				dSum += dArea;
			}
			return pt * (1 / dSum);
		}

		public override void Xform(Matrix3 mat)
		{
			mat.Transform(mCtrl);
		}

		readonly SplineImp mImp;
		readonly Point3[] mCtrl;

		readonly double[] mWeight;
	}
}
