/*
 * Represents a polyline whose parameter counts vertices: integer t lands on vertex t, and
 * fractions interpolate linearly along the following segment.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
	public sealed class Polyline3 : Curve3
	{
		public Polyline3(IEnumerable<Point3> pts)
		{
			mPts = pts.ToArray();
			Domain = new TDomain(0,mPts.Length - 1);
		}

		[Used]
		Polyline3()
		{ }

		public IReadOnlyList<Point3> Pts => mPts;

		public override void Discretize(List<Point3> pts, double fTolerance, bool iAddLast)
		{
			// The vertices are the exact discretization, so the tolerance is unused; a reversed
			// domain emits them back to front.
			pts.AddRange(Domain.Reversed ? mPts.Reversed() : mPts);

			if (!iAddLast)
				pts.RemoveLast();
		}

		public override Point3 Evaluate(double t)
		{
			// Parameters beyond either end return that end vertex, so the curve never
			// extrapolates.
			if (t < 0) return mPts[0];
			if (t >= mPts.Length - 1) return mPts.Final();

			var j = (int)t;
			var a = t - j;
			return a.Along(mPts[j],mPts[j + 1]);
		}

		protected override bool IsSpecialShape(EFlags flags,double tolerance)
		{
			// Segment midpoints are inserted so that a two-vertex polyline still supplies three
			// points to the shape tests.
			var pts = new List<Point3> { mPts[0] };
			for (var i = 1; i < mPts.Length; i++)
			{
				pts.Add(mPts[i - 1].Midpoint(mPts[i]));
				pts.Add(mPts[i]);
			}

			return flags switch
			{
				EFlags.Line => Geo.AreLinear(pts,tolerance),
				EFlags.Arc => Geo.AreCircular(pts,tolerance * 2),
				_ => false
			};
		}

		public override void Xform(Matrix3 mat)
		{
			mat.Transform(mPts);
		}

		public override Vector3 EvalTangent(double t)
		{
			// The upper clamp sits just below the last index, so t at the end still selects the
			// final segment instead of reading past the array.
			t = t.Clamp(0,mPts.Length - 1.00000001);
			int i = (int)t;
			var v = (mPts[i + 1] - mPts[i]).Normalized();
			if (Domain.Reversed)
				return -v;
			return v;
		}

		readonly Point3[] mPts;
	}
}
