/*
 * Wraps a trim contour's fan commands for pose editing. It snapshots the commands and creates one
 * presenter per command index on first access. Reads go to the snapshot, and writes or resets go
 * to the contour.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Flux
{
	/// <summary>
	/// Models the manual adjustment of trim pose commands along a trim contour.
	/// A pose presenter is created per command pose.
	/// </summary> 
	internal class TrimContourCorrection : SelectableObjBase
	{
		private List<TrimPosePresenter> _posePresenters;
		private readonly TrimContourCAM mContour;
		private List<FanCmd> mCmds;

		public TrimContourCorrection(TrimContourCAM contour)
		{
			mCmds = contour.CmdContour.GetFanCmds().ToList();
			mContour = contour;
		}

		public TrimTech Tech => mCmds.First().Tech;

		public IList<TrimPosePresenter> PosePresenters
		{
			get
			{
				if (_posePresenters == null)
				{
					_posePresenters = Enumerable.Range(0, mCmds.Count)
						.Select(a => new TrimPosePresenter(this, a))
						.ToList();
				}

				return _posePresenters;
			}
		}


		public WristPose GetNthPose(int idx)
		{
			return mCmds[idx].PoseRange.Start;
		}

		public bool IsNthPoseOverridden(int idx)
		{
			return mContour.IsPoseOverridden(idx);
		}

		/// <summary>
		/// A null pose clears the override at that index instead of setting one.
		/// </summary>
		public void SetNthPose(int idx, WristPose? pose)
		{
			if(pose == null)
			{
				mContour.ResetPose(idx);
				return;
			}

			mContour.SetPose(idx, pose.Value);
		}

		public Stance GetNthPosePegStance(int idx)
		{
			var cmd = mCmds[idx];
			var pose = cmd.PoseRange.Start;
			var pt = cmd.GetStartPosition();
			// Pairs the command's start position with the attitude rebuilt from its start pose.
			return new Stance(pt, Tech.TrimMachine.OffsetWristXform.ReconstructAttitude(pose));
		}

		/// <summary>
		/// Refills the snapshot list in place, then asks every presenter to redraw.
		/// </summary>
		public void Refresh()
		{
			mCmds.Clear();
			mCmds.AddRange(mContour.CmdContour.GetFanCmds());

			PosePresenters.ForEach(a => a.InvalidateVisual());
		}
	}
}
