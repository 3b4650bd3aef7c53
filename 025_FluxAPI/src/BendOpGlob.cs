/*
 * Exposes grouping settings of one bend op (bumping, prebending, setup assignment, ungrouping) by
 * forwarding to an internal grouping object. That object is created on first use from the op, and
 * its UI elements are built into a fresh list before any value is read or set.
 */
using System.Collections.Generic;

namespace Flux.API
{
    public class BendOpGlob
    {
        public BendOpGlob(BendOp op) => mOp = op;

        private Flux.BendOpGlob mGlob;
        private BendOp mOp;

        public double BumpSteps { get => Glob.BumpSteps; set => Glob.BumpSteps = value; }
        public bool IsBumping { get => Glob.IsBumping; set => Glob.IsBumping = value; }
        public double PreBendAngle { get => Glob.PrebendAngle; set => Glob.PrebendAngle = value; }
        public bool PreBending { get => Glob.PreBending; set => Glob.PreBending = value; }

        public void AssignSetup(int setupNo, int stationNo = -1) => Glob.AssignSetup(setupNo, stationNo);
        public void UngroupBend() => Glob.UngroupBend();

        /// <summary>
        /// Builds the internal object from the op and calls GetUI with a new TempSet list on first
        /// access; later calls reuse the same object.
        /// </summary>
        Flux.BendOpGlob Glob
        {
            get
            {
                if (mGlob == null)
                {
                    mGlob = new Flux.BendOpGlob(mOp.Q);
                    mGlob.GetUI(mGlob.TempSet = new List<GElement>());
                }
                return mGlob;
            }
        }
    }
}
