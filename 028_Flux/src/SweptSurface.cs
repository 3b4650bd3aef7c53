using System;

namespace Flux
{
    /******************************************************************************/
    /*   Sweep along a ray                                                        */
    /******************************************************************************/
    public sealed class SweptSurface : Surface
    {
        readonly Curve3 mGenetrix;

        // non-readonly
        Vector3 mSweep;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="curve">Profile</param>
        /// <param name="sweep">Sweep vector</param>
        public SweptSurface(Curve3 curve, Vector3 sweep)
        {
            mGenetrix = curve;
            mSweep = sweep;

            // u - along genetrix, v=distance along sweep (arbitrary)
            Domain = new UVDomain(curve.Domain.T0, 0, curve.Domain.T1, 100);

            // two linear directions
            mFlags |= EFlags.VLinear;
            // A straight profile moved along a vector stays in one plane.
            if (curve.IsLine) mFlags |= EFlags.ULinear | EFlags.Planar;
        }

        /// <summary>
        /// Deserializing constructor
        /// </summary>
        [Used]
        private SweptSurface() { }

        public Vector3 Sweep { get { return mSweep; } }

        /// <summary>
        /// Override
        /// </summary>
        public override Point3 Evaluate(double u, double v)
        {
            return mGenetrix.Evaluate(u) + (mSweep * v);
        }

        /// <summary>
        /// Override
        /// </summary>
        public override Vector3 EvalNormal(double u, double v)
        {
            Vector3 tan = mGenetrix.EvalTangent(u);
            // Degenerate wherever the profile tangent is parallel to the sweep.
            Vector3 n = (tan * mSweep).Normalized();
            return InvertedNormal ? -n : n;
        }

        /// <summary>
        /// Simplify if possible
        /// </summary>
        public override Surface GetSimplified(double tolerance)
        {
            // maybe the ruler can help
            Surface simplified = TryCommonSimplifications(tolerance);
            // The common simplifications take precedence over the arc test below.
            if (simplified != null) return simplified;

            // maps to lathed surface?
            if (mGenetrix is Arc3 a && NoUVTrims)
            {
                // the local z needs to be parallel to our sweep
                double ovlap = System.Math.Abs(mSweep.CosineTo(Vector3.ZAxis * a.Xfm));
                // Abs accepts a sweep in either direction along the arc's axis. cos(0.1 deg) is
                // about 0.9999985.
                if (ovlap > .99999847) // about 0.1 deg between the two
                {
                    // The cylinder frame reuses the arc's own X and Y, so its axis is the arc's Z,
                    // which is parallel to the sweep.
                    Cylinder temp = new Cylinder(new CoordSystem(a.Center, Vector3.XAxis * a.Xfm, Vector3.YAxis * a.Xfm), a.Radius);
                    return CopyToSimplified(temp, tolerance);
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

            mGenetrix.Xform(xfm);
            // The sweep must follow the same transform as the profile, or Evaluate would mix
            // frames.
            mSweep *= xfm;
        }
    }
}
