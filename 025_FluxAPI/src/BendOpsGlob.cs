/*
 * Groups a set of bend ops by forwarding to an internal grouping object that is built on first use
 * from the ops.
 */
using System.Linq;
using System.Collections.Generic;

namespace Flux.API
{
    public class BendOpsGlob
    {
        public BendOpsGlob(BendOp[] ops) => mOps = ops;

        private Flux.BendOpsGlob mGlob;
        private BendOp[] mOps;

        public void GroupBends(bool zbend) => Glob.GroupBends(zbend);

        /// <summary>
        /// On first access, it creates the object from the ops' internal values and fills a new
        /// TempSet list through GetUI.
        /// </summary>
        Flux.BendOpsGlob Glob
        {
            get
            {
                if (mGlob == null)
                {
                    mGlob = new Flux.BendOpsGlob(mOps.Select(a => a.Q).ToArray());
                    mGlob.GetUI(mGlob.TempSet = new List<GElement>());
                }
                return mGlob;
            }
        }
    }
}
