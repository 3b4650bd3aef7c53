/*
 * Small extension helpers for fold code: they sort grip kinds and ZBW placements into yes/no
 * answers, turn status bits into a long, find a fold step's hub through its pose's XfmToMC
 * transform, and pick an axis number for a fold op.
 */
using Flux.Internal;
using static Flux.FZCode;
using static Flux.Sheaf;

namespace Flux
{
    public static class FoldExtensions
    {
        public static bool CanSlip(this EGrip grip)
            => grip switch
            {
                EGrip.Bottom => true,
                EGrip.Std => true,
                EGrip.Rotor => true,
                _ => false
            };

        /// <summary>
        /// This is not the opposite of CanSlip: Bottom counts as both slippable and non-standard.
        /// </summary>
        public static bool NonStd(this EGrip grip) => grip != EGrip.Std && grip != EGrip.Rotor;

        /// <summary>The status bits as a signed number, for bit arithmetic with long masks.</summary>
        public static long Lower(this EFStatus status) => unchecked((long)status);

        public static bool IsTop(this EZBW zbw)
            => zbw is (EZBW.TopLeft or EZBW.TopRight or EZBW.TopBoth or EZBW.ExtTopRight or EZBW.ExtTopLeft);

        public static bool UsesLeft(this EZBW zbw)
            => zbw is (EZBW.BotBoth or EZBW.TopBoth or EZBW.BotLeft or EZBW.TopLeft or EZBW.ExtBotLeft or EZBW.ExtTopLeft);

        public static bool UsesRight(this EZBW zbw)
            => zbw is (EZBW.BotBoth or EZBW.TopBoth or EZBW.BotRight or EZBW.TopRight or EZBW.ExtBotRight or EZBW.ExtTopRight);
        public static bool UsesBoth(this EZBW zbw)
            => zbw is (EZBW.BotBoth or EZBW.TopBoth);

        /// <summary>
        /// FoldLie converts the lie first to pick the pose. The part shift is applied before the
        /// baseplane's XfmToMC, and the result is the origin of the transformed centering center.
        /// </summary>
        public static Point3 HubPositionEx(this Flux.Internal.FoldStep step, double lie)
        {
            FPartCentering centering = step.Op.Tech.Centering;
            E3Plane baseplane = step.Op.Tech.Owner.Model.Baseplane;
            PoseSheet pose = step.Op.GetPoseSheet(step.FoldLie(lie));
            return (centering.Center * (pose[baseplane].XfmToMC
                * step.PartShift(lie))).Org;
        }

        public static int GetFZ31AxisX(this FoldOp op)
            => op.Tech.FMachine.HasCTypeRotor && op.Section.HoldWithRotor ? 22 : 6;
    }
}
