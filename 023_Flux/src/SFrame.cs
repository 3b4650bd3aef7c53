/*
 * Compact simulation position made of a stage index, a step index and a float offset, each
 * narrowed from a wider input; EQ compares stage and step exactly and the offset through the float
 * EQ.
 */
using System.Runtime.CompilerServices;

namespace Flux
{
	public readonly struct SFrame {
		public readonly short Stage;
		public readonly short Step;
		public readonly float Lie;
		public SFrame(int stage, int step, double lie) { Stage=(short)stage; Step=(short)step; Lie=(float)lie; }
		public SFrame(int stage) : this(stage,-1,0.0) { }
		public SFrame(IBSimStage stage, EBPhase phase, double lie) {
			// A stage that is not a BendOp is cast to BCStage, so any other stage type throws
			// here.
			if(stage is BendOp op) Stage=(short)op.SimIndex;
			else Stage=(short)((BCStage)stage).Index;
			Step=(short)stage.Steps.IndexOf(a => a.Phase==phase);
			Lie=(float)lie;
		}
		public bool EQ(SFrame a) { return Stage==a.Stage && Step==a.Step && Lie.EQ(a.Lie); }

	}
}
