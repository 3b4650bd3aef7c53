namespace Flux
{
    /******************************************************************************/
    /*   Sweep between two curves                                                 */
    /******************************************************************************/
    public sealed class RuledSurface : Surface
    {
        /// <summary>
        /// Bottom curve
        /// </summary>
        readonly Curve3 mBottom;

        /// <summary>
        /// Top curve. It is evaluated with the bottom curve's parameters, so both curves should
        /// share one parameter range.
        /// </summary>
        readonly Curve3 mTop;

        /******************************************************************************/
        /*   Constructor                                                              */
        /******************************************************************************/

        public RuledSurface(Curve3 bottom, Curve3 top)
        {
            // Can only promise linear flags in ONE direction, the ruling (U)
            mFlags |= EFlags.ULinear;

            // if both curves are lines, this entire surface is linear
            if (bottom.IsLine && top.IsLine) mFlags |= EFlags.VLinear;

            // the domain is defined and fixed
            Domain = new UVDomain(0, bottom.Domain.T0, 1, bottom.Domain.T1);

            mBottom = bottom;
            mTop = top;
        }

        /// <summary>
        /// Deserializing constructor
        /// </summary>
        [Used]
        private RuledSurface() { }

        /// <summary>
        /// Override
        /// </summary>
        public override Point3 Evaluate(double u, double v)
        {
            // Both curves are sampled at the same v, and u in 0..1 moves along the straight ruling
            // between those two points.
            return u.Along(mBottom.Evaluate(v), mTop.Evaluate(v));
        }

        /// <summary>
        /// Simplify if possible
        /// </summary>
        public override Surface GetSimplified(double tolerance)
        {
            return TryCommonSimplifications(tolerance) ?? this;
        }

        /// <summary>
        /// Override
        /// </summary>
        public override void Xform(Matrix3 xfm)
        {
            // The two curves are all the geometry this surface holds, so both must follow the
            // transform.
            base.Xform(xfm);
            mBottom.Xform(xfm);
            mTop.Xform(xfm);
        }
    }
}
