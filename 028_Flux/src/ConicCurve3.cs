/*
 * Builds a planar conic arc from a flat coefficient array and evaluates it in closed form. The
 * constructor reduces the array to two axis factors, a fixed height and a start and end parameter.
 * The form code then selects the formula: form 1 traces an ellipse with cos and sin, form 2 a
 * hyperbola branch with sec and tan, and form 3 a parabola with t and t². An optional matrix,
 * composed by Xform, is applied to every evaluated point.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
	public sealed class ConicCurve3 : Curve3
	{
		public ConicCurve3(IEnumerable<double> vals, int nForm, Matrix3 xfm = null)
		{
			mV = vals.ToArray();
			mForm = nForm;
			mXfm = xfm;

			// A form code of 0 is treated as form 1, the ellipse case.
			if (mForm == 0)
				mForm = 1;

			// Index 1 is not read; e acts as the constant term, f,g as the start point and h,i as
			// the end point.
			var a = mV[0];
			var b = mV[2];
			var c = mV[3];
			var d = mV[4];
			var e = mV[5];
			mZ = mV[6];
			var f = mV[7];
			var g = mV[8];
			var h = mV[9];
			var i = mV[10];

			mFlags |= EFlags.LineChecked | EFlags.ArcChecked;

			switch (mForm)
			{
			case 1:
				// For form 1, a x² + b y² + e = 0 gives the semi-axes; a=1, b=4, e=-4 yields 2 and
				// 1. Equal axes mark the curve as a circular arc.
				mA = (-e / a).Sqrt();
				mB = (-e / b).Sqrt();
				if (mA.EQ(mB))
					mFlags |= EFlags.Arc;

				// The start point is scaled onto the unit circle, and its angle is wrapped into
				// [0, tau).
				mT1 = Point2.Zero.AngleTo(new Point2(f / mA, g / mB));
				if (mT1 < 0) mT1 += Geo.kTau;

				mT2 = Point2.Zero.AngleTo(new Point2(h / mA, i / mB));
				if (mT2 < 0) mT2 += Geo.kTau;

				// An end angle not past the start is pushed one turn forward, so the span is
				// always positive; equal angles give a full turn.
				if (mT2 <= mT1) mT2 += Geo.kTau;
				break;

			case 2:
				// The sign of e*a picks the branch orientation. Case 0 evaluates x as mA/cos t,
				// case 1 evaluates y as mB/cos t, and the limits come from sin t = tan/sec ratio
				// of the given points.
				if (e * a < 0f)
				{
					mCase = 0;
					mA = (-e / a).Sqrt();
					mB = (e / b).Sqrt();
					mT1 = Geo.Asin(mA * g / (mB * f));
					mT2 = Geo.Asin(mA * i / (mB * h));
				}
				else
				{
					mCase = 1;
					mA = (e / a).Sqrt();
					mB = (-e / b).Sqrt();
					mT1 = Geo.Asin(mB * f / (mA * g));
					mT2 = Geo.Asin(mB * h / (mA * i));
				}
				// When the end angle is below the start, the sign of the tangent axis and both
				// limits are flipped, so mT1 stays at or below mT2.
				if (mT1 > mT2)
				{
					if (mCase == 0) mB = -mB; else mA = -mA;
					mT1 *= -1;
					mT2 *= -1;
				}
				break;

			case 3:
				// Case 0 gives y = (-a/d)·x² with t running along x; otherwise x = (-b/c)·y² with
				// t running along y.
				if (!a.IsZero() && !d.IsZero())
				{
					mCase = 0;
					mA = 1.0;
					mB = -a / d;
					mT1 = f;
					mT2 = h;
					// A start beyond the end negates the parameter axis and both limits, so mT1
					// stays below mT2.
					if (f > h)
					{
						mA = -1.0;
						mT1 *= -1;
						mT2 *= -1;
					}
				}
				else
				{
					mCase = 1;
					mA = -b / c;
					mB = 1.0;
					mT1 = g;
					mT2 = i;
					if (g > i)
					{
						mB = -1.0;
						mT1 *= -1;
						mT2 *= -1;
					}
				}
				break;
			}

			Domain = new TDomain(mT1, mT2);
		}

		[Used]
		ConicCurve3()
		{ }

		public override Point3 Evaluate(double t)
		{
			Point3 pt;
			switch (mForm)
			{
			case 1:
				pt = new Point3(mA * t.Cos(), mB * t.Sin(), mZ);
				break;

			case 2:
				// Hyperbola limits are flipped upward when built; t is negated only for a domain
				// that still runs downward.
				if (mT1 > mT2) t *= -1;
				if (mCase == 0)
					pt = new Point3(mA / t.Cos(), mB * t.Tan(), mZ);
				else
					pt = new Point3(mA * t.Tan(), mB / t.Cos(), mZ);
				break;

			case 3:
				if (mCase == 0)
					pt = new Point3(mA * t, mB * t * t, mZ);
				else
					pt = new Point3(mA * t * t, mB * t, mZ);
				break;

			default:
				pt = new Point3(0, 0, mZ);
				break;
			}

			if (mXfm != null)
				pt = pt * mXfm;

			return pt;
		}

		public override void Xform(Matrix3 mat)
		{
			// The first transform is stored as is; later ones are multiplied onto it in call
			// order.
			if (mXfm == null)
				mXfm = mat;
			else
				mXfm *= mat;
		}

		readonly int mForm;
		readonly int mCase;

		readonly double[] mV;
		readonly double mA;
		readonly double mB;
		readonly double mZ;
		readonly double mT1;
		readonly double mT2;
		Matrix3 mXfm;

	}
}
