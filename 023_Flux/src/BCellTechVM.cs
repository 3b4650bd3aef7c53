/*
 * Pushes the current simulation step onto the cell's components on each Update. It reads the
 * tech's step and the position within it (lie). It then sets regrip station positions, dispenser
 * lift, gripper joint args, cup colours and leaky-cup flags. The part transform is returned
 * through the ref argument.
 */
using System.Collections.Immutable;
using System.Linq;

namespace Flux
{
    public class BCellTechVM : BCellVM
    {
        public BCellTechVM(BCellTech cell) : base(cell)
        {
        
        }
        public override void Update(ref Matrix3 partXfm)
        {
            var sim = mTech.SimStep;
            var lie = mTech.Frame.Lie;

            // At least one regrip station is assumed to exist; UpdateRegripStns positions up to two.
            if (mCell.RegripStns.At(0) != null)
            {
                UpdateRegripStns(sim.RegripStnPos(mTech.SimStage, lie));
            }

            var disp = mCell.Dispenser;
            if (disp != null)
            {
                var dargs = disp.Args;
                var dlift = sim.DispenserLift(lie);

                // The args array is copied, edited and reassigned only when the lift differs, so
                // the previous array is never modified in place.
                if (!dlift.EQ(dargs[0]))
                {
                    dargs = dargs.ToArray();
                    dargs[0] = dlift;
                    disp.Args = dargs;
                }
            }

            var pose = sim.RobotPose(lie);
            if (pose != null)
            {
                mCell.GripperBC.Args = pose.GripperArgs.ToArray();

                BCupGrip.UpdateCupColors(mCell.GripperBC.Mech, sim.GripConfig, false);

                // Leaky cups come from the current step while holding. At lie 0 they come from the
                // previous step, and at lie 1 from the next step, if that step's pose at 1 holds a
                // part. Otherwise they are empty.
                var lcups = ImmutableArray<bool>.Empty;

                if (pose.Holding || pose.SepHolding)
                {
                    lcups = sim.LeakyCups;
                }
                else if (lie.IsZero())
                {
                    var prev = mTech.GetPreviousStep(mTech.SimStage, sim);

                    if (prev != null && prev.RobotPose(1).Holding)
                        lcups = prev.LeakyCups;
                }
                else if (lie.EQ(1))
                {
                    var next = mTech.GetNextStep(mTech.SimStage, sim);

                    if (next != null && next.RobotPose(1).Holding)
                        lcups = next.LeakyCups;
                }

                mCell.GripperBC.LeakyCups = lcups;

                // When the step has no robot pose, partXfm is left as the caller passed it.
                partXfm = pose.PartXfm;
                mGripBC.Xfm = pose.WristXfm;
                mCell.Apply(pose.Axes);
            }
        }

        public void UpdateRegripStns(ImmutableArray<float> rgs)
        {
            // A default or empty position array falls back to the home positions.
            if (rgs.IsDefaultOrEmpty) rgs = mCell.RegripStnHome;
            
            var rgsC = mCell.RegripStns;
            var pt = ((BRegripStn)rgsC[0].Item).InstallPt;

            // Only X comes from the array. Y and Z come from the first station's install point and
            // are used for both stations.
            rgsC[0].Xfm = Matrix3.Translation(rgs[0], pt.Y, pt.Z);
            if (rgsC.At(1) != null)
                rgsC[1].Xfm = Matrix3.Translation(rgs[1], pt.Y, pt.Z);
        }
    }
}
