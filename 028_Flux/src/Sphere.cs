using System;

namespace Flux
{
	/// <summary>
	/// Sphere is used to make trimming spheres
	/// </summary>
	public sealed class Sphere : CSSurf
	{
		/// <summary>
		/// Radius
		/// </summary>
		double mRadius;

		public Sphere(CoordSystem cs, double radius) : base(cs)
		{
			mRadius = radius;
			// v is latitude from -pi/2 to pi/2, so Sin(v) gives the height and Cos(v) the ring
			// radius.
			Domain = new UVDomain(0, -System.Math.PI / 2, 2 * System.Math.PI, System.Math.PI / 2);
			mFlags |= EFlags.UWrap2PI | EFlags.UCircular | EFlags.VCircular;
		}
		
		/// <summary>
		/// Deserializing constructor
		/// </summary>
		[Used]
		private Sphere() { }
		
		/// <summary>
		/// Evaluate
		/// </summary>
		public override Point3 Evaluate(double u, double v)
		{
			double cosv = System.Math.Cos(v);
			return new Point3
			   (
				   mRadius * cosv * System.Math.Cos(u),
				   mRadius * cosv * System.Math.Sin(u),
				   mRadius * System.Math.Sin(v)
			   ) * mTo;
		}

		/// <summary>
		/// Override
		/// </summary>
		public override Vector3 EvalNormal(double u, double v)
		{
			double cosv = System.Math.Cos(v);
			Vector3 n = new Vector3(cosv * System.Math.Cos(u), cosv * System.Math.Sin(u), System.Math.Sin(v)).Normalized() * mTo;
			return InvertedNormal ? -n : n;
		}

		/// <summary>
		/// Override
		/// </summary>
		public override Point2 GetUV(Point3 pt)
		{
			pt *= mFrom;
			// Atan2 yields u in (-pi, pi]; a negative u is lifted by 2pi into the domain's [0, 2pi].
			double u = System.Math.Atan2(pt.Y, pt.X);
			if (u < 0) u += 2 * System.Math.PI;
			pt = pt.Rotate(EAxis.Z, -u);
			// After rotating by -u the point has y near 0 and x >= 0, so v lands in [-pi/2, pi/2].
			double v = System.Math.Atan2(pt.Z, pt.X); // rotating gives y=0, and consequently no info;
			return new Point2(u, v);
		}

		/// <summary>
		/// Transforms
		/// </summary>
		public override void Xform(Matrix3 xfm)
		{
			base.Xform(xfm);
			// The radius is kept apart from the frame, so a scaling transform must also scale it.
			if (xfm.HasScaling) mRadius *= xfm.ScaleFactor;
		}
	}
}
