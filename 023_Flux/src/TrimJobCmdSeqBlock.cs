using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Flux
{
	/// <summary>
	///     Aggregation of <see cref="TrimCmdSeqBlock" />, interspaced with <see cref="TraversalCmdSeqBlock" /> instances.
	///     Represents the commands necessary for robot posture-motion traversal to execute trimming all offsets along
	///     <see cref="CurveObj" /> seam instances (i.e. <see cref="TrimAddress" /> objects).
	///     In response to updates in trim cut <see cref="Flux.TrimCutCAM" /> objects, this collection of trim-traversal
	///     command must be rebuilt.
	/// </summary>
	internal class TrimJobCmdSeqBlock : SelectableObjBase
	{
		/// <summary>
		/// After a rebuild, traversal block i runs before trim block i, and one extra traversal
		/// block follows the last trim. That makes the traversal count the trim count plus one (none
		/// when there is no trim), and EnumCmdSeqBlocks and EnumAllCmds index by that rule.
		/// </summary>
		private readonly List<TrimCmdSeqBlock> mTrimBlocks = new();
		private readonly List<TraversalCmdSeqBlock> mTraversalBlocks = new();
		/// <summary>
		/// Presenters are kept across rebuilds and reused by index through SetCmdSeq, so bound
		/// views keep their presenter objects.
		/// </summary>
		private readonly List<TrimCmdSeqPresenter> mTrimPresenters = new();
		private readonly List<TraversalCmdSeqPresenter> mTraversalPresenters = new();

		public TrimJobCmdSeqBlock(TrimTech tech)
		{
			Tech = tech;
			SimplyRebuild(CancellationToken.None);
		}

		public TrimTech Tech { get; }

		public IEnumerable<TrimCmdSeqPresenter> TrimPresenters => mTrimPresenters;

		public IEnumerable<TraversalCmdSeqPresenter> TraversalPresenters => mTraversalPresenters;


		public void Rebuild(CancellationToken cancel) { SimplyRebuild(cancel); }

		public ProgOutput GenTrimCode()
		{
			PartInfo partInfo = Tech.Owner.Info;

			// A blank source filename gives an empty directory, so Path.Combine yields a bare file
			// name relative to the current working directory.
			string path = BStringExtensions.IsBlank(partInfo.SrcFilename)
				? string.Empty
				: System.IO.Path.GetDirectoryName(partInfo.SrcFilename);
			string stem = System.IO.Path.GetFileNameWithoutExtension(partInfo.RootFileName);

			string file = System.IO.Path.Combine(path, stem + ".din");
			File.WriteAllText(file, new RefWristTrimNcGen(this, 1_000).GenTrimCode());

			return new ProgOutput(ProgOutput.EKind.TrimCode) { OutputFile = file };
		}


		/// <summary>
		/// The order is traversal, trim, traversal, trim, and so on, ending with the final reset
		/// traversal. This matches the motion order in EnumAllCmds.
		/// </summary>
		public IEnumerable<OffsetWristCmdSeqBlockBase> EnumCmdSeqBlocks()
		{
			for(int i = 0; i < mTrimBlocks.Count; i++) {
				yield return mTraversalBlocks[i];
				yield return mTrimBlocks[i];
			}

			foreach(TraversalCmdSeqBlock block in mTraversalBlocks.TakeLast(1)) {
				yield return block;
			}
		}

		public FanCmdSeqPostureIntr GetSimPostureIntr() => new(Tech, EnumAllCmds());
		public FanCmdSeqPostureIntr GetSimPostureIntr(TrimCutCAM cut) =>
			mTrimBlocks.Where(a => a.Owner == cut).First().GetSimPostureIntr();


		public double ComputeLength(TrimCutCAM cut) =>
			mTrimBlocks.Where(a => a.Owner == cut).First().Length;

		public void GenNcToFile(string file)
		{
			File.WriteAllText(file, new RefWristTrimNcGen(this, 1_000).GenTrimCode());
		}


		/// <summary>
		/// Generate new <see cref="Flux.TrimCmdSeqBlock" /> and <see cref="Flux.TraversalCmdSeqBlock" /> collections to 
		/// correspond with new trim update state.  Rebuilds aggregate trim-traversal command structure, and 
		///  updates <see cref="TrimCmdSeqPresenter" /> and <see cref="TraversalCmdSeqPresenter" /> collections.
		/// </summary>
		private void SimplyRebuild(CancellationToken cancel)
		{
			mTrimBlocks.Clear();
			mTraversalBlocks.Clear();

			//
			// generate all cuts and trim cmd invocations and builds presenters
			//

			WristPose endPose = WristPose.Vertical;
			// Each trim block is seeded with the previous block's end pose, so wrist orientation
			// carries on from cut to cut. The first cut starts from the vertical pose.
			foreach( (TrimCutCAM cut, int idx) in QuickSequenceCuts(Tech).Select((a, idx) => (a, idx))) {
				TrimCmdSeqBlock block = new(cut, endPose);
				WristPose poseStart = block.PoseRange.Start;

				// A large swivel jump between consecutive cuts is only reported. The block is
				// still added.
				if(Math.Abs(poseStart.Swivel - endPose.Swivel) > 1.5882496193148399) {
					FX.Out(EOut.Error, "Condition fail: SimplyRebuild");
				}

				mTrimBlocks.Add(block);


				endPose = block.PoseRange.End;

				// A new presenter is added only when the index passes the existing ones. Otherwise
				// the existing presenter is repointed at the new block.
				if(idx == mTrimPresenters.Count) {
					mTrimPresenters.Add(new TrimCmdSeqPresenter(block));
				} else {
					mTrimPresenters[idx].SetCmdSeq(block);
				}


				// If cancelled here, the block lists are left partly rebuilt.
				cancel.ThrowIfCancellationRequested();
			}

			mTrimPresenters.RemoveRange(mTrimBlocks.Count, mTrimPresenters.Count - mTrimBlocks.Count);

			//
			// sequence infill traversals and build presenters
			// 
			WristPosture endPosture = null;
			foreach( (TrimCmdSeqBlock block, int idx) in mTrimBlocks.Select((a, idx) => (a, idx))) {
				WristPosture startPosture = block.GetFirstPosture();

				// Before the first cut, the traversal starts at the terminal position nearest the
				// first trim start, with a vertical pose.
				if(endPosture == null) {
					Debug.Assert(idx == 0, "Condition fail: TrimJobCmdSeqBlock.SimplyRebuild");

					Point3 posture = Tech.GetNearestTerminalPosition(startPosture.Position);
					endPosture = new WristPosture(posture, WristPose.Vertical);
				}

				mTraversalBlocks.Add(new TraversalCmdSeqBlock(
					Tech, endPosture, startPosture, idx == 0 ? true : null));

				// The next traversal starts where this trim block ends.
				endPosture = block.GetLastPosture();


				if(idx == mTraversalPresenters.Count) {
					mTraversalPresenters.Add(new TraversalCmdSeqPresenter(mTraversalBlocks.Last()));
				} else {
					mTraversalPresenters[idx].SetCmdSeq(mTraversalBlocks.Last());
				}


				cancel.ThrowIfCancellationRequested();
			}


			// With no cuts there is nothing to traverse, so no traversal block is left.
			if(endPosture == null) {
				mTraversalPresenters.Clear();
				return;
			}

			// final reset traversal
			WristPose resetCachedPose = WristPose.Vertical;
			// The reset pose is the vertical pose with the 360-degree-equivalent swivel nearest
			// the last posture's swivel, so the wrist does not unwind a full turn on the way back.
			WristPose resetPose = resetCachedPose.GetNearestSwivel360Pose(endPosture.Pose.Swivel);
			WristPosture resetPosture = new(Tech.GetNearestTerminalPosition(endPosture.Position), resetPose);

			mTraversalBlocks.Add(new TraversalCmdSeqBlock(Tech, endPosture, resetPosture, false));

			// The final traversal sits at index trim count. Its presenter is appended only if an
			// earlier rebuild did not already create one.
			if(mTraversalBlocks.Count > mTraversalPresenters.Count) {
				mTraversalPresenters.Add(new TraversalCmdSeqPresenter(mTraversalBlocks.Last()));
			} else {
				mTraversalPresenters[mTraversalBlocks.Count - 1].SetCmdSeq(mTraversalBlocks.Last());
				mTraversalPresenters.RemoveRange(mTraversalBlocks.Count, mTraversalPresenters.Count - mTraversalBlocks.Count);
			}
		}

		/// <summary>
		/// Yields the commands in the same traversal, trim, final traversal order as
		/// EnumCmdSeqBlocks.
		/// </summary>
		private IEnumerable<FanCmd> EnumAllCmds()
		{
			for(int i = 0; i < mTrimBlocks.Count; i++) {
				foreach(FanCmd cmd in mTraversalBlocks[i].FanCmds) {
					yield return cmd;
				}

				foreach(FanCmd cmd in mTrimBlocks[i].FanCmds) {
					yield return cmd;
				}
			}

			foreach(FanCmd cmd in mTraversalBlocks.TakeLast(1).SelectMany(a => a.FanCmds)) {
				yield return cmd;
			}
		}

		/// <summary>
		/// Orders cuts greedily, working backwards from the last cut of all contours. Each step
		/// picks the remaining cut whose escape end lies nearest the approach starts of the last
		/// one or two ordered cuts. For example, distances of 3 and 5 give a score of 8, and the
		/// lowest score wins. With no cuts the sequence is empty.
		/// </summary>
		private static IEnumerable<TrimCutCAM> QuickSequenceCuts(TrimTech tech)
		{
			List<TrimCutCAM> everything =
				[.. tech.QuickActiveContoursAll.SelectMany(a => a.Cuts)];
			if(everything.Count == 0) {
				return everything;
			}

			List<TrimCutCAM> ordered = [everything.RemoveLast()];


			while(everything.Any()) {
				double bestScore = double.MaxValue;
				TrimCutCAM best = null;

				foreach(TrimCutCAM cut in everything) {
					double candidateScore =
						ordered.TakeLast(2).Sum(a =>
							cut.ComputeEscapeEndStance().Position.DistTo(a.ComputeApproachStartStance()
								.Position));

					if(candidateScore < bestScore) {
						bestScore = candidateScore;
						best = cut;
					}
				}

				ordered.Add(best);
				everything.Remove(best);
			}

			// The chain was built backwards, so reversing it gives the machining order, where each
			// cut's escape end leads to the next cut's approach start.
			return ordered.Reversed();
		}
	}
}
