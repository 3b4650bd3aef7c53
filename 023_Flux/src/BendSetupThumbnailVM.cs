/*
 * Builds a thumbnail view of a bend setup. Lower mounts form one group at identity, and upper
 * mounts form another group raised by punch height plus die top plus 50. Draw adds a numbered
 * label for each mount, and the two groups are exposed as children.
 */
using System.Linq;

namespace Flux
{
    class BendSetupThumbnailVM : VModel
    {
        private BendSetup mSetup;
        private XfmVModel mPunches;
        private XfmVModel mDies;

        private double mNumberSize;

        public BendSetupThumbnailVM(BendSetup setup, double numberSize = 0) : base(null)
        {
            mSetup = setup;
            mNumberSize = numberSize;

            // Create punches
            Matrix3 punchesMx = Matrix3.Identity;
            Matrix3 diesMx = Matrix3.Translation(0, 0, setup.PunchHeight + setup.DieTop + 50);
            mDies = new("D",
                Matrix3.Identity,
                new GroupVModel("D", setup.Mounts.Where(m => !m.IsUpper).Select(m => new BendMountVM(m)))
            );
            mPunches = new("P", diesMx, new GroupVModel("D", setup.Mounts.Where(m => m.IsUpper).Select(m => new BendMountVM(m))));

            IsThumbnailing = true;
        }

        public override void Draw()
        {
            // A zero number size, the constructor default, turns labelling off.
            if (mNumberSize.IsZero()) return;

            var hiPl = mSetup.PunchHeight + mSetup.DieTop + 50;
            for (int i = 0; i < mSetup.Mounts.Count; i++)
            {
                var mount = mSetup.Mounts[i];
                var p = mount.MountPt;
                // Upper labels use the same raise as the upper group, less half the tool height.
                // Lower labels rise by half the tool height.
                if (mount.IsUpper) p.Z += hiPl - mount.Tool.Height / 2;
                else p.Z += mount.Tool.Height / 2;
                Lux.Layer = ELayer.UI_15;
                Lux.Color = Color32.Gray(216);
                Lux.DrawBillboardCircle(p, mNumberSize * 1.25);

                Lux.Layer = ELayer.UI_16;
                Lux.Color = Color32.Black;
                // Labels are 1-based, so the first mount shows "1" inside a circle 1.25 times the
                // text size.
                Lux.DrawBillboardText((i + 1).ToString(), p, (float)mNumberSize);
            }
        }

        public override VModel GetChildVM(int n)
        {
            // Indexes other than 0 and 1 return null.
            return n == 0 ? mPunches :
            n == 1 ? mDies : null;
        }
    }
}
