/*
 * Builds a cyclic sequence of fan commands from a command-intent contour placed by a mount
 * transform and tilt, applies optional per-slice wrist pose overrides, and then re-chains the
 * poses so that each command starts where the one before it ends. Every offset-based query (entry,
 * escape, approach and rolled command sequences) first goes through GetCmdSafeSliceInfo, which
 * turns a contour offset into a command index and a local offset. That helper moves offsets away
 * from command ends and does not slice short commands. SwingIssueRanges and NonSwingIssueRanges
 * stay null until UpdateSwingProximityStatusTask runs.
 */
using System.Threading;

namespace Flux
{
	// ReSharper disable InconsistentNaming
	// ReSharper disable PossibleMultipleEnumeration

	// NOTE: FanCmdContour supports swivel rotation (360 degree) only (and hence not dedicated to just triaxial
	internal class FanCmdContour
	{
		//======================================================================================
		// Flag non-triangle intention span capable of producing attitude instability and/or reorientation issues
		public static readonly double VerticalAttitudePlaneThreshold = 0.08726646259971647;
		public static readonly double HorizontalAttitudePlaneThreshold = 0.08726646259971647;

		private readonly CmdIntentContour mIntent;
		private readonly Matrix3 mMountXfm;
		private readonly double mAttitudeTilt;
		private readonly Dictionary<int, WristPose> mPoseIntentMap;
		private readonly bool mUsingAltSwivel;

		// Worker
		readonly List<FanCmd> mFanCmds;

		public FanCmdContour(TrimTech tech, CmdIntentContour intent,
							 Matrix3 mountXfm,
							 double attitudeTilt, Dictionary<int, WristPose> poseIntentMap,
							 bool useAltSwivel = false)
		{
			Tech = tech;
			mIntent = intent;
			mMountXfm = mountXfm;
			mAttitudeTilt = attitudeTilt;
			mPoseIntentMap = poseIntentMap;
			mUsingAltSwivel = useAltSwivel;

			// The fields are assigned before this check, but any true value throws.
			// GetAltSwivelVersion on an instance built with false passes true, so it ends up here.
			if (useAltSwivel)
				throw new NotImplementedException("AltSwivel hint not yet supported");

			// The intents are materialized into a list so that single slices can be replaced by
			// index below.
			var mountedFanCmdIntentSeq = intent.RecreateCmdIntents(mountXfm, attitudeTilt).ToList();
			if (poseIntentMap != null)
				foreach (var (sliceIdx, pose) in poseIntentMap)
				{
					Vector3 att = Tech.TrimMachine.OffsetWristXform.ReconstructAttitude(pose);

					// The previous slice wraps around the contour: with 8 intents, slice 0 has
					// previous (0-1+8)%8 = 7. The override attitude becomes that slice's end and
					// this slice's start, so both sides of the boundary agree.
					var prev = (sliceIdx - 1 + mountedFanCmdIntentSeq.Count) % mountedFanCmdIntentSeq.Count;
					mountedFanCmdIntentSeq[prev] = mountedFanCmdIntentSeq[prev].EndAttitudeUpdated(att);
					mountedFanCmdIntentSeq[sliceIdx] = mountedFanCmdIntentSeq[sliceIdx].StartAttitudeUpdated(att);
				}

			mFanCmds = mountedFanCmdIntentSeq.Select(a => new FanCmd(tech, a, null)).ToList();

			// Only coplanar entries whose angle is exactly 0 are kept, and only their offset
			// ranges are stored.
			mVerticalPlanarCmdRanges = intent.GetCoplanarInfo(mountXfm)
											 .Where(a => a.angle == 0)
											 .Select(a => a.offsets)
											 .ToList();
			// Re-infer poses (with two neighborhood knowledge)
			{
				// N commands give N+1 endpoints: every start plus the end of the last command.
				var poseEndPoints = mFanCmds.Select(a => a.PoseRange.Start).ToList();
				poseEndPoints.Add(mFanCmds.Last().PoseRange.End);

				var adjustedPoses = new List<WristPose> { poseEndPoints.First() };   // Keep the first (start) one
				// AddRange adds items one at a time while the lazy Select runs, so Last() returns
				// the pose adjusted just before. Each endpoint is therefore chosen as the variant
				// nearest to its adjusted predecessor.
				adjustedPoses.AddRange(poseEndPoints.Skip(1).Select(a => a.GetNearestPoseDescVariant(adjustedPoses.Last())));

				// It should be noted that mFanCmds[].Pose.End is not part of the 'basic' parsed data
				for (var i = 0; i < mFanCmds.Count; i++)
				{
					var from = adjustedPoses[i];
					var to = adjustedPoses[i + 1];
					// Command i spans adjustedPoses[i] to adjustedPoses[i+1], so neighbouring
					// commands share the same adjusted boundary pose.
					mFanCmds[i] = mFanCmds[i].EndPoseUpdated(to).StartPoseUpdated(from);
				}

				mFanCmds = SubPoseRun.PoseNormalized(mFanCmds, mVerticalPlanarCmdRanges).ToList();
			}
		}

		public FanCmdContour Updated(TrimTech tech, CmdIntentContour intent,
									 Matrix3 mountXfm, double attitudeTilt, Dictionary<int, WristPose> poseIntentMap,
									 bool useAltSwivel = false)
		{
			// No state of this instance is reused; the result is built only from the arguments.
			return new FanCmdContour(tech, intent, mountXfm, attitudeTilt, poseIntentMap, useAltSwivel);
		}


		public TrimTech Tech { get; }

		//===========================================================================
		public List<DRange> SwingIssueRanges { get; private set; }
		public List<DRange> NonSwingIssueRanges { get; private set; }

		//===========================================================================
		public FanCmdContour GetAltSwivelVersion()
		{
			return new FanCmdContour(Tech, mIntent, mMountXfm, mAttitudeTilt, mPoseIntentMap, !mUsingAltSwivel);
		}

		//===========================================================================
		public IEnumerable<FanCmd> GetFanCmds() => mFanCmds;
		//===========================================================================
		// Generate (or rather compose) approach intents as TrimHead cmd stream
		internal IEnumerable<FanCmdIntentBase> ComposeApproachIntentSeq(double offset,
																		(double tiltAngle, double sScale, double zLength) approachParams)
		{
			var (startStance, endStance) = GetSimpleApproachEndStances(offset, approachParams);
			// Approaches shorter than 1.0 produce no intent at all. Otherwise a single line intent
			// spans local range 0 to zLength.
			if (startStance.Position.DistTo(endStance.Position) < 1.0)
				yield break;

			yield return new FanLineCmdIntent(null, new DRange(0, approachParams.zLength),
											  startStance, endStance);
		}

		//===========================================================================
		internal Stance GetApproachStartStance(double offset,
											   (double tiltAngle, double sScale, double zLength) approachInfo)
		{
			var (startStance, _) = GetSimpleApproachEndStances(offset, approachInfo);
			return startStance;
		}

		internal Point3 GetContourEntryPosition(double offset)
		{
			(var cmdIdx, var startOffset) = GetCmdSafeSliceInfo(mFanCmds, offset);
			var cmd = mFanCmds[cmdIdx];

			var posture = cmd.GetOffsetPosture(startOffset);

			return posture.Position;
		}

		internal Stance GetEscapeEndStance(double offset)
		{
			(var cmdIdx, var startOffset) = GetCmdSafeSliceInfo(mFanCmds, offset);
			var cmd = mFanCmds[cmdIdx];

			var posture = cmd.GetOffsetPosture(startOffset);

			return posture.ReconstuctStance(Tech.TrimMachine.OffsetWristXform);
		}


		/// <summary>
		/// Example with lengths [20, 6, 30]. Offset 23 lands in the 6-long command at local offset
		/// 3, which is below 5, so the result is (1,0). Offset 25 gives local 5 there, so the
		/// result jumps to (2,0). Offset 40 gives (2,14). Offset 52 gives 26, which is snapped to
		/// (2,25). Offset 54 gives 28, which wraps to (0,0).
		/// </summary>
		static (int cmdIdx, double startOffset) GetCmdSafeSliceInfo(IList<FanCmd> contourFanCmds, double contourOffset)
		{
			var cmdIdx = -1; // unassigned

			var chk = contourOffset;
			// Remaining offset over command lengths
			var totLen = 0.0;
			for (var i = 0; i < contourFanCmds.Count; i++)
			{
				var cmd = contourFanCmds[i];
				totLen += cmd.Length;

				if (chk < cmd.Length)
				{
					cmdIdx = i;
					// Commands at least 10.000001 long may be sliced. Shorter ones are never
					// sliced: the result is their own start or the next command's start.
					if (cmd.Length >= 10.000001)
						break;
					// Fall through bad Command but reset offset
					if (chk < 5)
						return (cmdIdx, 0);
					return ((cmdIdx + 1) % contourFanCmds.Count, 0);
				}

				chk -= cmd.Length;
			}

			// No command was reached: the offset is at or past the total length, or the list is
			// empty.
			if (cmdIdx == -1)
				return (0, 0);

			Debug.Assert(contourFanCmds[cmdIdx].Length > 9.999999,
						 "Dev check: GetCmdSafeSliceInfo");

			// Offsets within 5 of the start snap to 0 or 5. Offsets within 5 of the end snap to
			// length-5, or to the next command's start when within 2.5 of the end.
			if (chk < 5)
				chk = chk < 2.5 ? 0 : 5;
			else if (chk > contourFanCmds[cmdIdx].Length - 5)
			{
				if (chk < contourFanCmds[cmdIdx].Length - 2.5)
					chk = contourFanCmds[cmdIdx].Length - 5;
				else
				{
					cmdIdx = (cmdIdx + 1) % contourFanCmds.Count;
					chk = 0;
				}
			}

			return (cmdIdx, chk);
		}

		//===========================================================================
		internal IEnumerable<FanCmd> GetOffsetFanCmds(double contourOffset)
		{
			(var cmdIdx, var startOffset) = GetCmdSafeSliceInfo(mFanCmds, contourOffset);
			// When there is no local offset, no command needs slicing; the stored commands are
			// only rolled to start at cmdIdx.
			if (DoubleExtensions.IsZero(startOffset))
			{
				return mFanCmds.Rolled(cmdIdx);
			}

			var offsetTransformer = Tech.TrimMachine.OffsetWristXform;
			// The split command contributes its tail first and its head last. The rolled rest
			// comes between them, minus its final element, which is the split command.
			var (head, tail) = mFanCmds[cmdIdx].Sliced(startOffset, offsetTransformer);

			var offsetCmdSeq = new List<FanCmd> { tail };

			offsetCmdSeq.AddRange(mFanCmds.Rolled((cmdIdx + 1) % mFanCmds.Count));
			offsetCmdSeq.RemoveLast();

			offsetCmdSeq.Add(head);

			return offsetCmdSeq;
		}

		//======================================================================================
		internal IEnumerable<FanCmd> GetRangedFanCmds(DRange range)
		{
			// A command is selected by its midpoint only, so a command that straddles the range
			// edge counts only if its middle lies inside.
			return mFanCmds.Where(a => range.Contains((double)a.Offsets.Mid));
		}

		readonly List<DRange> mVerticalPlanarCmdRanges;
		// Refers to this.mFanCmds containers.
		public IEnumerable<DRange> GetVerticalPlanarCmdRanges() => mVerticalPlanarCmdRanges;

		//========================================================
		public void UpdateSwingProximityStatusTask(StanceProximityProbe proximityProbe, CancellationToken cancel)
		{
			SwingIssueRanges = ContinuumIssueRanger.ComputeSwingIssueRangesTask(new FanCmdSeqPostureIntr(Tech, mFanCmds),
																				proximityProbe, cancel).ToList();
			if (SwingIssueRanges.Any())
			{
				// The full contour length is the starting range. Subtracting each issue range
				// leaves the gaps between issues.
				var nonRanges = new List<DRange> { new DRange(0, mIntent.Contour.Length) };
				SwingIssueRanges.ForEach(a => DRange.Subtract(nonRanges, a));
				NonSwingIssueRanges = nonRanges;
			}
			else
			{
				// With no issues the range stops 1e-6 short of the contour length, which leaves
				// the closing endpoint out.
				NonSwingIssueRanges = new List<DRange> { new DRange(0, mIntent.Contour.Length - 1e-6) };
			}
		}

		//========================================================
		public void UpdateSwivelProximityStatusTask(PostureProximityProbe proximityProbe, CancellationToken cancel)
		{
		}

		//========================================================
		public void UpdateOvertravelStatusTask(CancellationToken cancel)
		{
		}

		//======================================================================
		private (Stance startStance, Stance endStance) GetSimpleApproachEndStances(double contourOffset,
																				   (double tiltAngle, double sScale, double zLength) approachParams
			)
		{
			(var cmdIdx, var startCmdOffset) = GetCmdSafeSliceInfo(mFanCmds, contourOffset);
			var cmd = mFanCmds[cmdIdx];

			var endPosture = cmd.GetOffsetPosture(startCmdOffset);
			// The approach ends at the contour entry stance, so the approach and contour entry
			// share one posture.
			var endStance = endPosture.ReconstuctStance(Tech.TrimMachine.OffsetWristXform);

			// The surface is sampled by fraction of the command: local offset 5 of length 20 gives
			// 0.25.
			var (surfaceNorm, surfaceTangentDir) = cmd.GetSurfaceInfo(startCmdOffset / cmd.Length); // unit vectors.
			var normToContour = surfaceTangentDir * surfaceNorm;
			if (Tech.OtherApproachSide)
				normToContour = -normToContour;

			// A tilt angle of π/2 gives zero rotation. The other approach side negates both the
			// direction and the tilt so that the approach is mirrored.
			double tiltRad = approachParams.tiltAngle - Math.PI / 2;
			if (Tech.OtherApproachSide)
				tiltRad = -tiltRad;
			Matrix3 rot = Matrix3.Rotation(surfaceNorm, tiltRad);
			normToContour *= rot;
			var approachRadius = approachParams.zLength;
			// The start lies zLength along the rotated direction from the entry point and is
			// oriented by the surface normal.
			var startStance = new Stance(endPosture.Position + normToContour * approachRadius, surfaceNorm);

			return (startStance, endStance);
		}
	} // end of class
}
