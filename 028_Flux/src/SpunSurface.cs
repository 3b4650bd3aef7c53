using System;
using System.Linq;

namespace Flux
{
	/// <summary>
	/// A spun surface is built by spinning a generator curve about the Z axis. As the curve is best defined in the XZ plane,
	/// we have three coordinate system: up which is the one of the entity, and two to the the rotation/genetrix (called rot/gen).
	/// </summary>
	public sealed class SpunSurface : CSSurf
	{
		/// <summary>
		/// The generator curve
		/// </summary>
		readonly Curve3 mGenetrix;

		/// <summary>
		/// Constructor. The genetrix, like all other geometry, must be in the CS's ACS.
		/// </summary>
		/// <param name="cs">CoordSystem</param>
		/// <param name="genetrix">Generator curve (in the CS's ACS)</param>
		public SpunSurface(CoordSystem cs, Curve3 genetrix) : base(cs)
		{
			mGenetrix = genetrix;
			
			// u=angle,v=span
			Domain = new UVDomain(0, genetrix.Domain.T0, 2 * System.Math.PI, genetrix.Domain.T1);
			if (genetrix.IsLine) mFlags |= EFlags.VLinear;
			mFlags |= EFlags.UWrap2PI | EFlags.UCircular;
		}
		
		/// <summary>
		/// Deserializing constructor
		/// </summary>
		[Used]
		private SpunSurface() { }

		/// <summary>
		/// Utility constructor
		/// </summary>
		public static SpunSurface Make(Point3 org, Vector3 dir, Curve3 curve)
		{
			// Find the point that is maximally away from the center. We do that because
			// this gives stability (otherwise, the vector we use is either ~(0,0,0), or
			// complete crap due to floating inaccuracies
			Point3[] samples = { curve.Start, curve.Midpoint, curve.End };
			// Of start, middle and end, take the point farthest from the axis; its foot on the
			// axis gives the radial direction.
			Point3 farthest = samples.MaxBy(a => a.DistToLine(org, org + dir));
			Point3 foot = farthest.SnapToLine(org,org+dir);

			// make the cs
			Vector3 z = (farthest - foot).Normalized();
			// Crossing the axis direction with the radial direction gives the third frame
			// direction, perpendicular to both.
			Vector3 y = (dir * z).Normalized();
			CoordSystem cs = new CoordSystem(org, z, y);

			// the curve is assumed to be defined in the entity ACS, transform it into the CS's acs
			Matrix3 tobig = Matrix3.From(cs);
			// Cloned so the caller's curve is left untransformed.
			curve = curve.Clone();
			curve.Xform(tobig);

			// go
			return new SpunSurface(cs, curve);
		}

		/// <summary>
		/// Evalauate the point at UV
		/// </summary>
		public override Point3 Evaluate(double u, double v)
		{
			// The genetrix lives in the local frame. Spinning it about local Z by u and then
			// applying mTo gives world coordinates.
			return mGenetrix.Evaluate(v).Rotate(EAxis.Z, u) * mTo;
		}

		/// <summary>
		/// Override
		/// </summary>
		public override Vector3 EvalNormal(double u, double v)
		{
			// get the rotated tangent vector
			// v gets the spun tangent vector
			Vector3 tangentv = mGenetrix.EvalTangent(v) * Matrix3.Rotation(EAxis.Z, u);

			// take the direction of the spin at the point's u
			double deltau = u + System.Math.PI / 2;
			// (cos(u + pi/2), sin(u + pi/2)) equals (-sin u, cos u), the unit tangent of the spin
			// circle at angle u.
			Vector3 normv = new Vector3(System.Math.Cos(deltau), System.Math.Sin(deltau), 0);

			// cross product
			Vector3 normpt = normv * tangentv * mTo;
			return InvertedNormal ? -normpt : normpt;
		}

		/// <inheritdoc />
		/// <summary>
		/// Simplify if possible
		/// </summary>
		public override Surface GetSimplified(double tolerance)
		{
			CheckRectangularTrim(); // rect trim may still be pending recomputed from lofted xyz trims

			// we can only be simpler than we are is we do nont hasve uv trims
			if (!NoUVTrims) return this;

			// catch-all for simplified lathed lines
			if (NoUVTrims && mGenetrix.IsLine)
			{
				// find the dir and axis orientation
				Point3 a = mGenetrix.Start, b = mGenetrix.End;
				// Equal X and Y at both ends, within 0.001, means the line is parallel to local Z,
				// so spinning it gives a cylinder.
				if (a.X.EQ(b.X, 0.001) && a.Y.EQ(b.Y, 0.001))
				{
					const double longenough = 100;
					// Any second point on the Z axis works for the snap; the length only defines
					// the line.
					Point3 org = a.SnapToLine(Point3.Zero, new Point3(0, 0, longenough));
					// Radial direction from the axis to the line. A line lying on the axis gives a
					// zero radius here.
					Vector3 dir = (a - org).Normalized();
					Vector3 span = (b - a).Normalized();
					Vector3 x = span * dir;
					// The radius is the axis-to-line distance, and the frame is mapped into world
					// space by mTo.
					Cylinder c = new Cylinder(new CoordSystem(org, dir, x) * mTo, org.DistTo(a));
					// return copy, if always trimmed, we are loosing geometry
					return CopyToSimplified(c, tolerance);
				}
			}

			return this;
		}

		/// <summary>
		/// Override
		/// </summary>
		public override void Xform(Matrix3 xfm)
		{
			base.Xform(xfm);
			// only scale, no transforms, ours is one around Z only
			if (xfm.HasScaling) mGenetrix.Xform(Matrix3.Scaling(xfm.ScaleFactor));
		}
	}
}
