/*
 * Represents a curve built from cubic pieces, one per knot interval. Each piece holds twelve
 * coefficients: four each for x, y and z, in ascending powers of the local parameter. Evaluation
 * picks the piece and applies Horner's rule, then the optional matrix.
 */
using System.Collections.Generic;

namespace Flux
{
	public sealed class PiecewiseCubic3 : Curve3
	{
		public PiecewiseCubic3(double[] knots,double[] coeffs,Matrix3 xfm = null)
		{
			mK = knots;
			mV = coeffs;
			mXfm = xfm;
			Domain = new TDomain(mK[0],mK.Final());
		}

		[Used]
		PiecewiseCubic3()
		{ }

		public override Point3 Evaluate(double t)
		{
			int j;
			// Scans down for the last knot below t; t at or below the second knot falls to piece
			// 0, and t past the end stays on the last piece, so outside values extrapolate the end
			// pieces.
			for (j = mK.Length - 1 - 1; j > 0; j--)
			{
				if (t > mK[j])
					break;
			}

			// t becomes the offset from the piece's start knot, and j becomes the base index;
			// piece 2 reads mV[24..35].
			t -= mK[j];
			j *= 12;
			var pt = Geo.P3(mV[j] + t * (mV[j + 1] + t * (mV[j + 2] + t * mV[j + 3])),
												mV[j + 4] + t * (mV[j + 5] + t * (mV[j + 6] + t * mV[j + 7])),
												mV[j + 8] + t * (mV[j + 9] + t * (mV[j + 10] + t * mV[j + 11])));
			if (mXfm != null)
				pt = pt * mXfm;
			return pt;
		}

		protected override bool IsSpecialShape(EFlags flags,double tolerance)
		{
			// Generate a bunch of evenly spaced points.
			var pts = new List<Point3>();
			// Takes three samples per knot, plus one, spread evenly over the domain, so the shape
			// tests judge sampled points rather than the polynomials.
			var n = (mK.Length * 3);
			var pt = Domain;
			for (var k = 0; k <= n; k++)
				pts.Add(Evaluate(((double)k / n).Along(pt.T0,pt.T1)));

			// Check whether they're line/arc.
			switch (flags)
			{
			case EFlags.Line:
				return Geo.AreLinear(pts,tolerance);
			case EFlags.Arc:
				return Geo.AreCircular(pts,tolerance);
			default:
				return false;
			}
		}

		public override void Xform(Matrix3 mat)
		{
			if (mXfm == null)
				mXfm = mat;
			else
				mXfm *= mat;
		}

		readonly double[] mK;
		readonly double[] mV;
		Matrix3 mXfm;
	}
}
