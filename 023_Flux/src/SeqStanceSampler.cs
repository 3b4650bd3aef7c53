/*
 * Samples stances and postures along a fan command sequence by path offset. Lookup goes to
 * FanCmdSeqPostureIntr, and a stance's attitude is rebuilt from the wrist pose through the
 * machine's offset wrist transform. GetRangedFenceStances turns each offset range into a fence of
 * stances spaced about 1 mm apart.
 */
using System.Collections.Generic;

namespace Flux
{
	/// <summary>
	/// Evaluator for continuous motion along the fan command sequence.
	/// Represents a path length domain of [0mm, <see cref="Length" />mm] offsets from the start of the command sequence.
	/// </summary>
	internal class CmdSeqStanceAndPostureSampler : IWristStanceSampler, IWristPostureSampler
	{
		private readonly FanCmdSeqPostureIntr mIntr;

		public CmdSeqStanceAndPostureSampler(OffsetWristCmdSeqBlockBase cmdSeq)
			: this(cmdSeq.Tech, new FanCmdSeqPostureIntr(cmdSeq.Tech, cmdSeq.FanCmds)) { }

		public CmdSeqStanceAndPostureSampler(TrimTech tech, FanCmdSeqPostureIntr intr)
		{
			Tech = tech;
			mIntr = intr;
			// Length is captured once here, because the interpreter sums every command length on
			// each read.
			Length = intr.Length;
		}

		public static IEnumerable<List<Stance>> GetRangedFenceStances(TrimTech tech, IEnumerable<FanCmd> cmdSeq,
			IEnumerable<DRange> ranges)
		{
			FanCmdSeqPostureIntr intr = new(tech, cmdSeq);
			CmdSeqStanceAndPostureSampler sampler = new(tech, intr);

			foreach(DRange range in ranges) {
				List<Stance> fence = new();

				fence.Add(sampler.GetOffsetStance(range.Min));

				// A range no longer than 1 mm plus a small tolerance gets only its two end
				// stances. A longer range gets segCount-1 interior samples at the stride from
				// ComputeActualStride.
				if(range.Max > range.Min + 1.0 + 1e-6) {
					(double stride, int segCount) =
						TrimUtil.ComputeActualStride(range.Length, 1.0);

					double stance = range.Min;
					for(int count = 0; count < segCount - 1; count++) {
						stance += stride;
						fence.Add(sampler.GetOffsetStance(stance));
					}
				}

				// The end is sampled 0.001 short of range.Max, so every fence has at least two
				// stances, even for an empty range.
				fence.Add(sampler.GetOffsetStance(range.Max - .001));

				yield return fence;
			}
		}

		public TrimTech Tech { get; }
		public double Length { get; }

		public Stance GetOffsetStance(double offset)
		{
			WristPosture posture = mIntr.GetOffsetPosture(offset);
			Vector3 attitude = Tech.TrimMachine.OffsetWristXform.ReconstructAttitude(posture.Pose);

			return new Stance(posture.Position, attitude);
		}

		public WristPosture GetOffsetPosture(double offset) => mIntr.GetOffsetPosture(offset);
	}
}
