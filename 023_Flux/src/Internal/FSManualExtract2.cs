using Flux;
using static Flux.MiscExtensions;
using static Flux.Geo;
using static Flux.DoubleExtensions;
using static Flux.Matrix3;

namespace Flux.Internal
{
    /// <summary>Moves the part to the back and up to give room for manual extraction (2014.238).</summary>
    class FSManualExtract2 : FoldStep
    {
        private double mzLift;
        private double mxShift;

        public FSManualExtract2(FoldOp op)
            : base(op, EFPhase.ManualExtract2)
        {
            // Lifts by the depth the fully folded part reaches below zero.
            mzLift = -mOp.FullFoldedBound.ZMin;
            // Moves back so the part's largest Y ends 400 behind zero.
            mxShift = -400 - mOp.FullFoldedBound.YMax;
        }


        public override Point3 GripperPosEx(double lie)
        {
            return GripperPos(lie);
        }

        /// <summary>Applies the fold cycle's final transformations.</summary>
        public override CoordSystem HubPosition(double lie)
        {
            // The first half holds still, then the hub jumps to the final transform with no
            // interpolation.
            if (lie < 0.5) return mPrev.HubPosition(1);
            else
                return mOp.HubAt1 * Translation(0, mxShift, mzLift);
        }


        /// <summary>The final transformations are in the formula.</summary>
        public override Matrix3 PartShift(double lie)
        {
            // The part jumps at lie=0.5, matching the hub.
            if (lie < 0.5) return mPrev.PartShift(1);
            return Translation(0, mxShift, mzLift);
        }
    }
}
