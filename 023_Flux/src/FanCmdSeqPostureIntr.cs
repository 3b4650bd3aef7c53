using System.Collections.Generic;
using System.Linq;

namespace Flux
{
	/// <summary>
	/// Interpreter fulfilling oriented point queries over a fan command sequence
	/// for purposes of simulation or generating discretized gouge fences. 
	/// </summary>
	internal class FanCmdSeqPostureIntr
	{
		private RangeBlockSearch _ranges;
		private readonly List<FanCmd> mCmds;

		public FanCmdSeqPostureIntr(TrimTech tech, IEnumerable<FanCmd> fanCmds)
		{
			Tech = tech;
			// The sequence is copied so it is enumerated only once, and the block search built
			// from it stays valid.
			mCmds = fanCmds.ToList();
		}

		public TrimTech Tech { get; }
		public IEnumerable<FanCmd> CoreCmds => mCmds;
		/// <summary>
		/// The length is summed again on every access.
		/// </summary>
		public double Length => mCmds.Sum(f => f.Length);

		public WristPosture GetOffsetPosture(double offset)
		{
			(int blockIdx, double rangeStart, double _) = Ranges.GetBlockInfo(offset);
			return mCmds[blockIdx].GetOffsetPosture(offset - rangeStart);
		}

		/// <summary>
		/// The block search is built on first use from the command lengths.
		/// </summary>
		private RangeBlockSearch Ranges => _ranges ??= new RangeBlockSearch(mCmds.Select(a => a.Length));
	}
}
