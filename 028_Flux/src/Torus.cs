using System;

namespace Flux
{
	/// <summary>
	/// Torus used for trimming
	/// </summary>
	public sealed class Torus : CSSurf
	{
		/// <summary>
		/// Major radius
		/// </summary>
		double mRMajor;

		/// <summary>
		/// Minor radius
		/// </summary>
		double mRMinor;

		public Torus(CoordSystem cs, double major, double minor) : base(cs)
		{
			mRMajor = major;
			mRMinor = minor;
			// Both angles wrap a full turn: u goes around the axis and v goes around the tube.
			Domain = new UVDomain(0, 0, 2 * System.Math.PI, 2 * System.Math.PI);
			mFlags |= EFlags.VWrap2PI | EFlags.UWrap2PI | EFlags.UCircular | EFlags.VCircular;
		}

		/// <summary>
		/// Deserializing constructor
		/// </summary>
		[Used]
		private Torus() { }

		/// <summary>
		/// Evaluate
		/// </summary>
		public override Point3 Evaluate(double u, double v)
		{
			// Distance from the axis at tube angle v, ranging from major - minor to major + minor.
			// Example: major 10, minor 2 and v = pi give r = 8.
			double r = mRMajor + mRMinor * System.Math.Cos(v);
			return new Point3
			   (
				   r * System.Math.Cos(u),
				   r * System.Math.Sin(u),
				   mRMinor * System.Math.Sin(v)
			   ) * mTo;
		}

		/// <summary>
		/// Override
		/// </summary>
		public override Vector3 EvalNormal(double u, double v)
		{
			double r = mRMajor + mRMinor * System.Math.Cos(v);
			double cos = System.Math.Cos(u);
			double sin = System.Math.Sin(u);
			Point3 sph = new Point3(r * cos, r * sin, mRMinor * System.Math.Sin(v));
			Point3 cy = new Point3(mRMajor * cos, mRMajor * sin, 0);
			// Direction from the tube's center circle to the surface point.
			Vector3 n = (sph - cy).Normalized() * mTo;
			return InvertedNormal ? -n : n;
		}

		/// <summary>
		/// Override
		/// </summary>
		public override Point2 GetUV(Point3 pt)
		{
			pt *= mFrom;
			double u = System.Math.Atan2(pt.Y, pt.X);
			if (u < 0) u += 2 * System.Math.PI;
			pt = pt.Rotate(EAxis.Z, -u);
			// Moving the origin onto the tube center lets Atan2 return the tube angle. Atan2 yields
			// u and v in (-pi, pi]; a negative one is lifted by 2pi into the domain's [0, 2pi].
			pt.X -= mRMajor;
			double v = System.Math.Atan2(pt.Z, pt.X); // rotating gives y=0, and consequently no info;
			if (v < 0) v += 2 * System.Math.PI;
			return new Point2(u, v);
		}

		/// <summary>
		/// Transforms
		/// </summary>
		public override void Xform(Matrix3 xfm)
		{
			base.Xform(xfm);
			if (xfm.HasScaling)
			{
				// The radii are kept apart from the frame, so both are scaled by the same factor.
				double s = xfm.ScaleFactor;
				mRMajor *= s;
				mRMinor *= s;
			}
		}
	}
}
