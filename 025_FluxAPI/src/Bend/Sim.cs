/*
 * Extension methods that turn a simulation step into a ram Y position, two backgauge points and
 * robot axis values. The Y values are worked out from one bend op's heights and stroke settings.
 * GetYAxisPositionValdano picks a point by phase, and every point in BendOpPlbAddOn is built from
 * the uncorrected clamp point.
 */
namespace Flux.API.Bend {
    public static class SimStepExtension {
        /// <summary>
        /// A stage that is not a BendOp gives the highest upper dead point over all ops of its
        /// tech; an empty op list makes Max throw.
        /// </summary>
        public static double GetYAxisPositionValdano(this BSimStep step) {
            if(step.Stage is not BendOp op) {
                return step.Stage.Tech.Ops.Max(a => a.GetValdanoUpperDeadPoint());
            }
            switch(step.Phase) {
                case EBPhase.DownMute: return op.GetValdanoMutePoint();
                case EBPhase.DownPinch:
                case EBPhase.GaugeRetract: return op.GetValdanoCorrectedClampPoint();
                case EBPhase.Bending:
                case EBPhase.OverBending: return op.GetValdanoLowerDeadPoint();
                case EBPhase.Decompress: return op.GetValdanoDecompressionPoint();
                default: return op.GetValdanoUpperDeadPoint();
            }
        }

        /// <summary>
        /// Unless the phase is DownMute, the gauge positions come from the next step when one
        /// exists. The two points are reordered to (Y, Z, X), with X shifted by the machine's
        /// NCXCenter.
        /// </summary>
        public static Point3[] GetBackgaugePositionValdano(this BSimStep step) {
            var tech = step.Stage.Tech;
            var gaugeStep = step.Q;
            if(tech.Q.GetNextStep(step.Stage.Q0,step.Q) is not null&&step.Phase!=EBPhase.DownMute)
                gaugeStep = tech.Q.GetNextStep(step.Stage.Q0,step.Q)!;
            var pb1 = new Point3(gaugeStep.GaugePos(0)[0].Y,gaugeStep.GaugePos(0)[0].Z,gaugeStep.GaugePos(0)[0].X+tech.Machine.NCXCenter);
            var pb2 = new Point3(gaugeStep.GaugePos(0)[1].Y,gaugeStep.GaugePos(0)[1].Z,gaugeStep.GaugePos(0)[1].X+tech.Machine.NCXCenter);
            return new[] { pb1,pb2 };
        }

        public static double[] GetRobotAxesValdano(this BSimStep step) {
            var tech = step.Stage.Tech;
            // Cloned so the step's own axis array stays unchanged. Example: axis 100, NCXCenter
            // 1500 and TrackMinX 200 give 1400.
            var raxes = step.RobotAxes.Clone() as double[];
            raxes[0] = raxes[0]+tech.Machine.NCXCenter-tech.CellTech.Settings.TrackMinX;
            return raxes;
        }
    }

    static class BendOpPlbAddOn {
        /// <summary>
        /// Example: open height 500, thickness 2, punch 100 and die 80 give 318. The dead, mute and
        /// decompression points are all measured down from this value.
        /// </summary>
        internal static double GetValdanoUncorrectedClampPoint(this BendOp op)
            => op.Q.Tech.BMachine.OpenHeight-op.Q.Tech.Owner.Info.Thickness-op.Q.PunchHeight-op.Q.DieHeight;

        internal static double GetValdanoCorrectedClampPoint(this BendOp op)
            => GetValdanoUncorrectedClampPoint(op)+op.Q.Settings.RamPinchCorrect;

        internal static double GetValdanoUpperDeadPoint(this BendOp op)
            => GetValdanoUncorrectedClampPoint(op)-(op.Q.OpenStrokeTr-op.Q.SpringHemDZ);

        internal static double GetValdanoLowerDeadPoint(this BendOp op)
            => GetValdanoUncorrectedClampPoint(op)-(op.Q.GetBendTarget(1,op.Q.OnePoseSheet,out _,true)-op.Q.GetBendTarget(0,op.Q.ZeroPoseSheet,out _,true));

        internal static double GetValdanoMutePoint(this BendOp op)
            => GetValdanoUncorrectedClampPoint(op)-(op.Q.MutePosition+op.Q.SpringHemDZ);

        internal static double GetValdanoDecompressionPoint(this BendOp op)
            => GetValdanoLowerDeadPoint(op)-op.Q.Settings.RamZDecompress;
    }
}
