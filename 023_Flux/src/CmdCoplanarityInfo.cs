/*
 * CmdCoplanarityInfo stores a trim technology, an owning contour, an offset range and an angle,
 * but keeps no commands of its own. Each call asks the contour again for the fan commands in that
 * range, so the command count, posture interpreter, sweep mesh and peg lines always follow the
 * contour's current commands. The presenter wraps one info object, and Reset swaps it and redraws.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
	/// <summary>
	/// Presenter for the <see cref="CmdCoplanarityInfo" /> of a trim contour.
	/// </summary>
	internal class CmdCoplanarityInfoPresenter : SelectableObjBase
	{
		private readonly TrimContourCAM mContour;

		public CmdCoplanarityInfoPresenter(TrimContourCAM contour, CmdCoplanarityInfo coplanarityInfo)
		{
			mContour = contour;
			CoplanarityInfo = coplanarityInfo;
		}

		public CmdCoplanarityInfo CoplanarityInfo { get; private set; }

		public void Reset(CmdCoplanarityInfo coplanarityInfo)
		{
			CoplanarityInfo = coplanarityInfo;
			InvalidateVisual();
		}
	}

	internal class CmdCoplanarityInfo
	{
		private readonly DRange mRange;

		public CmdCoplanarityInfo(TrimTech tech, TrimContourCAM contour, DRange offsets, double angle)
		{
			Tech = tech;
			Owner = contour;
			mRange = offsets;
			Angle = angle;
		}

		public TrimTech Tech { get; }
		public TrimContourCAM Owner { get; }
		public double Angle { get; }
		public int CmdCount => GetCoplanarFanCmdSubSeq().Count();

		public FanCmdSeqPostureIntr GetSimPostureIntr() => new(Tech, GetCoplanarFanCmdSubSeq());

		public Mesh3 CreateMesh(double startHeight, double height) =>
			FanCmd.CreateCmdSweepMesh(GetCoplanarFanCmdSubSeq(), startHeight, height);

		public IEnumerable<Point3> GetCmdExtentPegLines(double startHeight, double height) =>
			FanCmd.GetCmdExtentPegLines(GetCoplanarFanCmdSubSeq(), startHeight, height);

		/// <summary>
		/// This runs on every use. CmdCount enumerates the whole ranged sub-sequence only to count
		/// it.
		/// </summary>
		private IEnumerable<FanCmd> GetCoplanarFanCmdSubSeq() => Owner.GetRangedFanCmds(mRange);
	}
}
