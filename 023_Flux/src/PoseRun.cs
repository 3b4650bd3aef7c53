/*
 * Rewrites the start and end wrist poses of a command sequence so that consecutive poses join up
 * in swivel. SubPoseRun turns n commands into n+1 poses and tags each pose with the
 * vertical-planar offset range its command's mid offset falls in, then groups equal tags into
 * runs. Tagged runs are anchored at their steepest pose; untagged runs go through PoseRun. The
 * runs are then swivel-aligned in order, each to the last pose of the run before it, and written
 * back as command pose ranges.
 */
namespace Flux
{
	/// <summary>
	/// Represents a sequence of <see cref="WristPose"/> which can be identified by a constant
	/// <see cref="WristPose.IsAbsVertical"/> </summary>
	class SubPoseRun
	{
		/// <summary>
		/// Poses of this run in sequence order; alignment returns a new instance and leaves this
		/// list as it is.
		/// </summary>
		readonly List<WristPose> mPoses;

		/// <summary>
		/// Needs a non-empty cmdSeq, which is enumerated more than once. The first command's start
		/// pose seeds the alignment chain, and each aligned run's last pose becomes the reference
		/// for the next run.
		/// </summary>
		public static IEnumerable<FanCmd> PoseNormalized(IEnumerable<FanCmd> cmdSeq, IList<DRange> verticalPlanarCmdRanges)
		{
			var prevPose = cmdSeq.First().PoseRange.Start;

			var poses = new List<WristPose>();
			foreach (var run in Create(cmdSeq, verticalPlanarCmdRanges))
			{
				var run0 = run.AlignedSubRun(prevPose);
				prevPose = run0.LastPose;
				poses.AddRange(run0.mPoses);
			}

			// Create emits each of the n+1 poses once across its runs, so command i gets poses[i]
			// to poses[i+1]; with 3 commands, 4 poses are built and command 2 gets poses[2] and
			// poses[3].
			var fancmds = cmdSeq.Select((a, cmdIdx) => a.PoseRangeUpated(new WristPoseRange(poses[cmdIdx], poses[cmdIdx + 1])));
			return fancmds.ToList();
		}

		static IEnumerable<SubPoseRun> Create(IEnumerable<FanCmd> cmdSeq, IList<DRange> verticalPlanarCmdRanges)
		{
			var indexedPoses = new List<(WristPose, int)>();
			// Holds the range index of the previous command itself, not the index it inherited, so
			// inheritance reaches at most one command.
			var lastNx = -1;

			foreach (var cmd in cmdSeq)
			{
				var planarNx = -1;
				for (var vx = 0; vx < verticalPlanarCmdRanges.Count; vx++)
				{
					var verticalRange = verticalPlanarCmdRanges[vx];
					if (verticalRange.Contains((double)cmd.Offsets.Mid))
					{
						planarNx = vx;
						break;
					}
				}

				// A command outside every range, directly after an in-range command, inherits that
				// index because its start pose is that command's end. Example: commands 1 and 2 in
				// range 0 and 3 and 4 outside give tags 0, 0, 0, -1.
				var effPosNx = -1;
				if (planarNx != -1)
					effPosNx = planarNx;
				else if (lastNx != -1)
					effPosNx = lastNx;

				indexedPoses.Add((cmd.PoseRange.Start, effPosNx));

				lastNx = planarNx;
			}

			// The final end pose takes the last command's own range index.
			indexedPoses.Add((cmdSeq.Last().PoseRange.End, lastNx));

			var curNx = indexedPoses.First().Item2;

			var poses = new List<WristPose>();
			foreach (var (pose, nx) in indexedPoses)
			{
				// A change of tag closes the current run, so two adjacent ranges with different
				// indices give separate runs even though both are vertical-planar.
				if (curNx != nx)
				{
					yield return CreateSubPoseRun(poses, curNx != -1);
					poses.Clear();
					curNx = nx;
				}

				poses.Add(pose);
			}

			// The last group always holds at least the final end pose.
			yield return CreateSubPoseRun(poses, curNx != -1);
		}

		SubPoseRun(IEnumerable<WristPose> poses, bool isVerticalPlanar)
		{
			mPoses = poses.ToList();
			IsVerticalPlanar = isVerticalPlanar;
		}

		static SubPoseRun CreateSubPoseRun(IEnumerable<WristPose> poses, bool isVerticalPlanar)
		{
			if (!isVerticalPlanar)
				return CreateNormalSubPoseRun(poses);

			return CreateVerticalPlanarSubPoseRun(poses);
		}

		/// <summary>
		/// The pose with the largest absolute swing is the anchor; strict comparison keeps the
		/// earliest one on ties.
		/// </summary>
		static SubPoseRun CreateVerticalPlanarSubPoseRun(IEnumerable<WristPose> poses)
		{
			var listPoses = poses.ToList();
			var maxPitchNx = -1;
			var maxPitch = double.MinValue;

			for (var i = 0; i < listPoses.Count; i++)
			{
				var pose = listPoses[i];
				var pitch = Math.Abs(pose.Swing);

				if (pitch > maxPitch)
				{
					maxPitch = pitch;
					maxPitchNx = i;
				}
			}

			// A peak swing under one degree is only reported, and the run is still built around
			// it.
			if (maxPitch < Math.PI / 180)
			{
				FX.Out(EOut.Error, "Error: VerticalPlanerPoseSubRun");
			}

			// Walks backward from the anchor, fitting each pose to its already fitted neighbour on
			// the anchor side.
			var prevPose = listPoses[maxPitchNx];
			for (var i = maxPitchNx - 1; i >= 0; i--)
			{
				var newPose = listPoses[i].GetNearestPoseDescVariant(prevPose); // don't infuse poorly.
				prevPose = newPose;
				listPoses[i] = newPose;
			}

			// Starts again from the anchor for the forward walk.
			prevPose = listPoses[maxPitchNx];
			for (var i = maxPitchNx + 1; i < listPoses.Count; i++)
			{
				var newPose = listPoses[i].GetNearestPoseDescVariant(prevPose); // don't infuse poorly.
				prevPose = newPose;
				listPoses[i] = newPose;
			}

			return new SubPoseRun(listPoses, isVerticalPlanar:true);
		}

		static SubPoseRun CreateNormalSubPoseRun(IEnumerable<WristPose> poses) =>
			new SubPoseRun(PoseRun.PoseSeqNormalized(poses.ToList()), false);

		//================================================
		public SubPoseRun AlignedSubRun(WristPose refPose)
		{
			// Untagged runs made only of vertical poses take the reference swivel outright; tagged
			// runs shift in 180 steps; other runs shift in 360 steps.
			if (!IsVerticalPlanar)
			{
				if (mPoses.None(a => !a.IsAbsVertical))
				{
					return new SubPoseRun(mPoses.Select(a => a.Swivelled(refPose.Swivel)), false);
				}
			}

			if (IsVerticalPlanar)
			{
				return new SubPoseRun(WristPose.SwivelShiftedPoseSeq180(mPoses, refPose.Swivel), IsVerticalPlanar);
			}

			var poses = WristPose.SwivelShiftedPoseSeq360(mPoses, refPose.Swivel).ToList();
			return new SubPoseRun(poses, IsVerticalPlanar);
		}

		//================================================
		public bool IsVerticalPlanar { get; }

		//================================================
		public WristPose LastPose => mPoses.Last();
	}

	class PoseRun
	{
		readonly IReadOnlyList<WristPose> mPoses;

		/// <summary>
		/// Ignores verticalPlanarCmdRanges and normalizes the whole sequence as one list, with the
		/// same n+1 pose layout.
		/// </summary>
		[Obsolete("Use SubPoseRun")]
		public static IEnumerable<FanCmd> PoseNormalized(IEnumerable<FanCmd> cmdSeq, IList<DRange> verticalPlanarCmdRanges)
		{
			var poses = cmdSeq.Select(a => a.PoseRange.Start).ToList();
			poses.Add(cmdSeq.Last().PoseRange.End);

			poses = PoseSeqNormalized(poses).ToList();

			return cmdSeq.Select((a, cmdIdx) => a.PoseRangeUpated(new WristPoseRange(poses[cmdIdx], poses[cmdIdx + 1])));
		}

		PoseRun(IList<WristPose> poses)
		{
			mPoses = poses.ToList();
		}

		/// <summary> Check if the first pose is vertical </summary>
		public bool IsVertical => mPoses.First().IsAbsVertical;

		/// <summary>
		/// Splits poses into maximal runs of equal IsAbsVertical, so vertical and non-vertical runs
		/// alternate. The passes below must keep their order, because vertical runs read their
		/// neighbours' final poses. An empty input gives an empty result.
		/// </summary>
		public static IEnumerable<WristPose> PoseSeqNormalized(IList<WristPose> poses)
		{
			bool? isVertical = null;
			var curRunPoses = new List<WristPose>();
			var runs = new List<PoseRun>();

			foreach (var pose in poses)
			{
				var isVerticalCur = pose.IsAbsVertical;

				// The first pose sets the flag, so no run is split off before it.
				isVertical ??= isVerticalCur;

				if (isVertical != isVerticalCur)
				{
					if (curRunPoses.Any())
					{
						runs.Add(new PoseRun(curRunPoses));
						curRunPoses.Clear();
					}

					isVertical = isVerticalCur;
				}

				curRunPoses.Add(pose);
			}

			if (curRunPoses.Any())
				runs.Add(new PoseRun(curRunPoses));

			// -------------------------------------------------
			for (var i = 0; i < runs.Count; i++)
			{
				var run = runs[i];
				if (run.IsVertical)
					continue;

				runs[i] = NormalizedNonVerticalPoseRun(run);
			}

			// ------------------------------------------------- infuse swivel overall
			PoseRun prevNonVerticalRun = null;
			for (var i = 0; i < runs.Count; i++)
			{
				var run = runs[i];
				if (run.IsVertical)
					continue;

				// The first non-vertical run keeps its swivel; each later one is shifted to the
				// previous non-vertical run's last pose, across any vertical run in between.
				if (prevNonVerticalRun != null)
				{
					run = run.SwivelShiftedNonVerticalPoseRun(prevNonVerticalRun.mPoses.Last());
					runs[i] = run;
				}

				prevNonVerticalRun = run;
			}

			// ------------------------------------------------- infuse swivel overall
			for (var i = 0; i < runs.Count; i++)
			{
				var run = runs[i];
				if (run.IsVertical)
				{
					var prev = i == 0 ? null : runs[i - 1];
					var next = i == runs.Count - 1 ? null : runs[i + 1];

					// The neighbours are non-vertical runs that are already final.
					runs[i] = NormalizedVerticalPoseRun(run, prev?.mPoses.Last(), next?.mPoses.First());
				}
			}

			return runs.SelectMany(a => a.mPoses);
		}

		/// <returns>Swivel-shifted non-vertical PoseRun</returns>
		PoseRun SwivelShiftedNonVerticalPoseRun(WristPose refPose)
		{
			Debug.Assert(mPoses.None(a => a.IsAbsVertical),
						 "Dev: ShiftedNonVerticalPoseRun: Expecting all non-vertical pose run");

			var poses = WristPose.SwivelShiftedPoseSeq360(mPoses, refPose.Swivel).ToList();
			return new PoseRun(poses);
		}

		/// <summary>
		/// Neighbour poses are added as temporary user-defined anchors. Each anchor snaps to the
		/// 360 variant nearest the running swivel and becomes the new reference, and plain poses
		/// copy the reference. The anchors are removed afterwards. With no neighbours and no
		/// user-defined pose, the run is returned unchanged.
		/// </summary>
		static PoseRun NormalizedVerticalPoseRun(PoseRun verticalPoseRun, WristPose? prevPose, WristPose? nextPose)
		{
			Debug.Assert(verticalPoseRun.mPoses.All(a => a.IsAbsVertical), "Dev: Expecting all vertical pose run");

			if (prevPose.HasValue || nextPose.HasValue || verticalPoseRun.mPoses.Any(a => a.IsUserDefined))
			{
				var poses = verticalPoseRun.mPoses.ToList();

				if (prevPose.HasValue)
					poses.Insert(0, prevPose.Value.MarkedUserDefined(true));
				if (nextPose.HasValue)
					poses.Add(nextPose.Value.MarkedUserDefined(true));

				var refSwivel = poses.Where(a => a.IsUserDefined).First().Swivel;
				for (var i = 0; i < poses.Count; i++)
				{
					var pose = poses[i];
					if (pose.IsUserDefined)
					{
						pose = pose.GetNearestSwivel360Pose(refSwivel);
						poses[i] = pose;
						refSwivel = pose.Swivel;
					}
					else
					{
						poses[i] = pose.Swivelled(refSwivel);
					}
				}

				if (prevPose.HasValue)
					poses.RemoveAt(0);
				if (nextPose.HasValue)
					poses.RemoveLast();

				return new PoseRun(poses);
			}

			Debug.Assert(verticalPoseRun.mPoses.None(a => a.IsUserDefined),
						 "Dev: Expecting all (default) vertical pose run");
			return verticalPoseRun;
		}

		/// <summary>
		/// The first user-defined pose anchors the run, with poses before it fitted backward and
		/// poses after it fitted forward. Later user-defined poses only snap their swivel by 360
		/// steps. Without one, the first pose anchors the run.
		/// </summary>
		static PoseRun NormalizedNonVerticalPoseRun(PoseRun nonVerticalPoseRun)
		{
			Debug.Assert(nonVerticalPoseRun.mPoses.None(a => a.IsAbsVertical),
						 "Dev: NormalizedNonVerticalPoseRun: Expecting all non-vertical pose run");

			var postures = nonVerticalPoseRun.mPoses.ToList();
			if (nonVerticalPoseRun.mPoses.Any(a => a.IsUserDefined))
			{
				var savedNx = postures.IndexOf(a => a.IsUserDefined);

				for (int i = savedNx - 1; i >= 0; i--)
				{
					postures[i] = postures[i].GetNonVerticalContinuousPose(postures[i + 1]);
				}

				for (int i = savedNx + 1; i < postures.Count; i++)
				{
					var pose = postures[i];
					var prev = postures[i - 1];

					postures[i] = pose.IsUserDefined
						? pose.GetNearestSwivel360Pose(prev.Swivel)
						: pose.GetNonVerticalContinuousPose(prev);
				}
			}
			else
			{
				for (var i = 1; i < postures.Count; i++)
				{
					var pose = postures[i];
					var prev = postures[i - 1];
					postures[i] = pose.GetNonVerticalContinuousPose(prev);
				}
			}

			return new PoseRun(postures);
		}
	}
}
