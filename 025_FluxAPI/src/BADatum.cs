using Reportable;
using Flux;

namespace Flux.API
{
    /// <summary>
    /// describes a bend aid position corresponding to one of the paired bend aids attached to an op.
    /// </summary>
    public class BADatum
    {
        private readonly BendOp mOp;
        private readonly int N;
        readonly BendAidPos mPos;

        internal BADatum(BendOp op, int n)
        {
            mOp = op;
            N = n;
            // The position is captured when this object is made, so later changes to BAPos are not
            // seen through it.
            mPos = mOp.BAPos[N];
        }


        /// <summary>
        /// Axis position of bend aid set.
        /// </summary>
        [RepAttribute(2016, AutoInclude = true, Semantics = ESemantics.Position)]
        public double Z
        {
            // Stored X is shifted by the NC X centre to give the axis value in machine
            // coordinates.
            get { return mPos.X + mOp.Q.Owner.BMachine.NCXCenter; }
        }

        /// <summary>
        /// radial position of bend aid set.
        /// </summary>
        [RepAttribute(2017, AutoInclude = true, Semantics = ESemantics.Position)]
        public double R
        {
            get { return mPos.Z; }
        }

        /// <summary>
        /// if enabled, true. if disabled, false.
        /// </summary>
        [RepAttribute(2018, AutoInclude = true)]
        public bool Enabled
        {
            get { return mPos.Enabled; }
        }
    }
}
