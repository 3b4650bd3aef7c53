/*
 * Represents an ellipse as two radii in a local frame held by a matrix. It evaluates (rx cos t, ry
 * sin t, 0) in that frame and maps the point through the matrix.
 */
using System;

namespace Flux
{
	public sealed class Ellipse3 : Curve3
	{
		public Ellipse3(CoordSystem cs, double xradius, double yradius)
			: this(Matrix3.To(cs),xradius,yradius)
		{ }

		public Ellipse3(Matrix3 xfm, double xradius, double yradius)
		{
			mXfm = xfm;
			mXRadius = xradius;
			mYRadius = yradius;

			mFlags |= EFlags.LineChecked|EFlags.ArcChecked;

			// The circle tolerance is 1e-6 or a thousandth of the x radius, whichever is smaller,
			// so small ellipses get a tighter test.
			var dTol = Math.Min(1e-6,xradius / 1000);
			if (xradius.EQ(yradius, dTol))
				mFlags |= EFlags.Arc;
		}

		[Used]
		Ellipse3()
		{ }

		public Point3 Center => Point3.Zero * mXfm;


		public Matrix3 Xfm => mXfm;

		public override Point3 Evaluate(double t)
		{
			var tPt = new Point3(mXRadius * Math.Cos(t),mYRadius * Math.Sin(t),0);
			return tPt * mXfm;
		}

		public override void Xform(Matrix3 mat)
		{
			// The frame is rebuilt from the transformed origin and axis directions; any scaling in
			// mat is applied to the radii separately below.
			var tOrg = Point3.Zero * mXfm * mat;
			var tXAxi = Vector3.XAxis * mXfm * mat;
			var tYAxi = Vector3.YAxis * mXfm * mat;
			mXfm = Matrix3.To(tOrg,tXAxi,tYAxi);

			if (mat.HasScaling)
			{
				var dScale = mat.ScaleFactor;
				mXRadius *= dScale;
				mYRadius *= dScale;
			}
		}

		public override string ToString()
		{
			return $"Ellipse Cen:{Center} XRad:{mXRadius} YRad:{mYRadius}";
		}

		double mXRadius;
		double mYRadius;
		Matrix3 mXfm;
	}
}
