/*
 * Builds candidate fold solutions for a FoldTech, one per usable base plane, expands them into
 * sequencing variants, prunes them and applies the cheapest one. Retool creates an FTooler and
 * calls DoTooling. DoTooling runs GatherSkipFlexes, then SelectBasePlanes, then
 * MakeSequencingVariants, then filters, then picks a winner by penalty cost or from the request.
 * mBases is rebuilt at each stage. SelectBasePlanes reads mSkipFlexes, so GatherSkipFlexes must
 * run first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Flux.Internal;


namespace Flux {

	public partial class FTooler {

		private FoldTech					mTech;
		/// <summary>
		/// Candidate solutions: one per base plane at first, then replaced by their sequencing and
		/// flipped variants, then pruned.
		/// </summary>
		private List<FTSolution>			mBases=new List<FTSolution>();
		internal Flux.Internal.FoldSeqRequest? SeqReq;
		/// <summary>
		/// Filled in the constructor with one FTEntity per entity of the tech.
		/// </summary>
		internal readonly Dictionary<E3Thick,FTEntity> EntData=new Dictionary<E3Thick,FTEntity>();

		readonly FoldMachine	mMC;
		Model3				mModel;
		readonly Part		mPart;
		EDoFlags			mDoFlags;
		E3Flex[]			mSkipFlexes;
		internal EDoFlags	DoFlags => mDoFlags;
		internal E3Flex[]	SkipFlexes => mSkipFlexes;  //	such flexes will not be formed, so any sequence is admissible

		internal FoldTech Tech => mTech;

		/// <summary>
		/// Cache for GetMasterFlex. Null results are stored as well, so a flex with no master is
		/// searched only once.
		/// </summary>
		readonly Dictionary<E3Flex,E3Flex>	mMasterFlexes=new Dictionary<E3Flex,E3Flex>();

		List<Pline>[,]? mZBWBladeSet;

		List<List<Pline>>? mENWToolSet=null!;
		/// <summary>
		/// Builds lazily one crash-profile set per ENW tool count. Index 0 holds only the upper jaw
		/// at height 0. Index n holds tool n-1, plus the plate and upper jaw raised by that tool's
		/// height plus the plate height. For example, a tool height of 50 and a plate height of 10
		/// give a lift of 60. Valid n runs from 0 to the tool count.
		/// </summary>
		internal List<Pline> GetENWToolSet(int n) {
			if (mENWToolSet==null) {
				IReadOnlyList<ENWTool> tools=mTech.FMachine.ENWTools;
				mENWToolSet=new();
				// The <= makes the list one longer than the tool list, to include the case with no
				// tool.
				for (int N_tools=0;N_tools<=tools.Count;N_tools++) {
					double y=0;
					List<Pline> plines=new();
					if (N_tools>0) {
						ENWTool tool=tools[N_tools-1];
						y=tool.Height+mMC.ENWPlateHeight;
						plines.Add(tool.CrashProfile);
						plines.Add(mMC.ENWPlateCrashProfile.Clone().Move(0,y));
					}
					plines.Add(mMC.UpperJaw.CrashProfile.Clone().Move(0,y));
					mENWToolSet.Add(plines);
				}
			}
			return mENWToolSet[n];
		}


		public FTooler(FoldTech tech) {
			mModel=(mTech=tech).Model;
			mMC=mTech.FMachine;
			mTech.Ents.ForEach(a => EntData[a]=new FTEntity(a));
			mPart=mTech.Owner;
		}

		internal static EResult Retool(FoldTech tech,Flux.Internal.FoldSeqRequest? newSeq,EDoFlags flags=EDoFlags.Default) {
			FTooler ftooler=new(tech);  //	necessary for accessing the FTSolution infrastructure
			tech.Centering=null; //	force recompute
			EResult res=ftooler.DoTooling(flags,newSeq);
			List<FoldSection> sections=tech.UnskippedSections;
			E3Plane lastGripPlane=sections[sections.Count-1].GripPlane;
			// Only rotary machines rerun the tooling, and only when the chosen base plane differs
			// from the last unskipped section's grip plane. While a solution is being applied,
			// ApplyingSolution is true and the rerun is skipped.
			if (tech.Rotary && tech.Model.Baseplane!=lastGripPlane && !tech.ApplyingSolution) {
				tech.Model.ResetBaseplane(lastGripPlane);
				tech.Centering=null; //	force recompute
				res=ftooler.DoTooling(flags,newSeq);
			}
			// On success, outputs and dependent properties are refreshed; on failure, error 269 is
			// reported.
			if (res==EResult.OK) {
				tech.ResetAllOutputs();
				tech.PFire(EProp.Geometry);
				tech.PFire(EProp.FoldQuality);
				tech.Redraw();
				if (tech.FMachine is FoldMachine7K) tech.Unloading?.Dirty(FUnloadInfo.EDirty.Sequence);
				BHub.ClearSelection();
			} else {
				FX.Out(EOut.Error,269);
			}
			return res;
		}

		public EResult DoTooling(EDoFlags flags,Flux.Internal.FoldSeqRequest? request=null) {
			mTech.PartSize=Size2.Zero;
			SeqReq=request;
			mDoFlags=flags;

			// All() is true for an empty set, so a model with no flexes also returns NoValidBends.
			if (mTech.Ents.OfType<E3Flex>().All(a => a.IsPreOrPostBent)) return EResult.NoValidBends;

			GatherSkipFlexes(request);

			SelectBasePlanes();
			MakeSequencingVariants(request);

			if (request!=null && request.ForceBaseplane!=null) {
				mBases.RemoveIf(a => a.Base!=request.ForceBaseplane);
			}

			// UIDs are numbered from 1 after the forced-baseplane filter. The debug value
			// "FoldSolution" selects a solution by this number, and 0 disables that filter.
			for (int i=0;i<mBases.Count;i++) mBases[i].UID=i+1;

			if (request!=null && mMC.Rotary) mBases.RemoveIf(a => a.NeedsOverturn);
			int uid=Debug.GetInt("FoldSolution");
			if (uid!=0) mBases.RemoveIf(a => a.UID!=uid);
			mBases.RemoveIf(a => a.Sections.Count==0);
			if (mBases.Count==0) return EResult.NoSolution;

			FTSolution? best=null;
			// A request with neither UseThisSolution nor ForceBaseplane supplies its own sequence,
			// so the solution is built from it instead of being chosen from mBases.
			if (request!=null && request.UseThisSolution==null && request.ForceBaseplane==null) {
				best=request.MakeSolution(this);
				if (best.IsSequenceInvalid) return EResult.InvalidSequence;
				best.GetPenalty(); //	must do this now, or we remain without C-frame values!
			} else {
				if (request!=null && request.UseThisSolution!=null) EliminateDissimilarSolutions();
				// Keeps the first solution with the lowest cost. Ties keep the earlier one, so
				// with costs 5, 3, 3 the second wins. Solutions without overturn were ordered
				// first.
				int min=int.MaxValue;
				foreach (FTSolution a in mBases) {
					FTPenalty penalty=a.GetPenalty();
					int cost=penalty.Cost(mMC);
					if (cost<min) {
						min=cost;
						best=a;
						if (cost==0) break; //	cannot improve
					}
				}
			}
			// ApplyingSolution is true during Apply, which makes a nested Retool skip its
			// base-plane rerun.
			using (new PropMemo(mTech,"ApplyingSolution",true)) {
				if (best==null || !best.Apply(SeqReq)) return EResult.NoSolution;
			}

			// Warnings are issued only for an active part and without the Quiet flag.
			if (mPart.IsActive && !flags.Has(EDoFlags.Quiet)) {
				if (mTech.Sections.Any(a => a.NeedsManualExtract)) FX.Out(EOut.Warning,607);
				if (mMC.Kind==FoldMachine.EKind.T7020 && mTech.Settings.TBCPusher==true) {
					FoldSection sec=mTech.Sections.First();
					if (mTech.ErgoCentering.Side==0 && sec.UsePusher!=true) FX.Out(EOut.Warning,4883);
				}
				if (mMC.Kind==FoldMachine.EKind.T7020 && SeqReq!=null) mTech.ErgoCentering.ResetCached();
			}

			mPart.Flags|=Part.EFlags.FoldPart;
			return EResult.OK;
		}

		private void EliminateDissimilarSolutions() {
			// Keeps every solution tied at the lowest dissimilarity to the current tech. The loop
			// runs backwards so that removals keep dissims indices aligned with mBases.
			int[] dissims=mBases.Select(a => a.ComputeDissimilarity(mTech)).ToArray();
			int minDissim=dissims.Min();
			for (int i=mBases.Count;--i>=0;) if (dissims[i]!=minDissim) mBases.RemoveAt(i);
		}

		/// <summary>
		/// Skips a flex when its shorter side wing or wing 2 is longer than the C-frame depth, or
		/// when its spine angle exceeds 200°. Flange-in-hole flexes are skipped only when bends are
		/// not user-sequenced. A request narrows the list to the flexes it reports as skipped.
		/// </summary>
		private void GatherSkipFlexes(Flux.Internal.FoldSeqRequest? request) {
			FoldMachine mc=mTech.FMachine;
			List<E3Flex> list=new();
			foreach (E3Flex a in mTech.Ents.OfType<E3Flex>()) {
				if (a.IsPreOrPostBent) continue;
				double[] wl=a.WingLengths;
				if (Math.Min(wl[0],wl[1])>mc.CFrame.Depth || wl[2]>mc.CFrame.Depth || a.Spine.Angle>200.D2R()) list.Add(a);
				else if (a.IsFlangeInHole && !mModel.AreBendsSequenced)  list.Add(a);
			}
			if (request!=null) list.RemoveIf(a => !request.IsSkipped(new E3Flex[] {a},out _));
			mSkipFlexes=list.ToArray();
		}

		private void MakeSequencingVariants(Flux.Internal.FoldSeqRequest? request) {
			bool isDone=false;
			if (mModel.AreBendsSequenced) {
				// Messages are given only for an interactive run: active part, not Quiet and no
				// request. 371 means the user sequence was used; 372 means it was numbered but
				// could not be followed.
				bool warn=mPart.IsActive && !mDoFlags.Has(EDoFlags.Quiet) && request==null;
				if (MakeUserDefinedSequence(request)) {
					if (warn) FX.Out(EOut.Warning,371);
					isDone=true;
				} else if (warn) FX.Out(EOut.Error,372);
			}
			// Automatic sequencing is used when there is no user sequence or it failed. Variants
			// whose base plane was vetoed during generation are dropped.
			if (!isDone) {
				List<E3Plane> vetoBasePlanes=new();
				mBases=mBases.SelectMany(a => a.MakeSequencingVariants(vetoBasePlanes)).ToList();
				mBases.RemoveIf(a => vetoBasePlanes.Contains(a.Base));

				// Shifted variants are collected before AddRange, so new variants are not shifted
				// again.
				List<FTSolution> more=mBases.Select(a => a.LastBendShiftedVariant()).NonNull().ToList();
				more.AddRange(mBases.Select(a => a.LastBendShiftedVariant(true)).NonNull());
				mBases.AddRange(more);
			}
			mBases=mBases.SelectMany(a => a.MakeFlippedVariants()).ToList();
			// Solutions that need no overturn are moved to the front; DoTooling's tie-breaking
			// relies on this order.
			mBases=mBases.Prioritized(a => !a.NeedsOverturn).ToList();
		}

		/// <summary>
		/// For a model whose bends carry a user sequence (every flex numbered), keeps only the
		/// sequencing variants that fold the flexes in the order of their numbers; false when
		/// there is no such sequence or no variant follows it.
		/// </summary>
		private bool MakeUserDefinedSequence(Flux.Internal.FoldSeqRequest? request) {
			if (mDoFlags.Has(EDoFlags.Ignore2DSeq)) return false;
			// A single unnumbered flex (SeqNo 0) that still has to be folded means there is no
			// user sequence.
			if (mModel.Flexes.Any(a => a.SeqNo==0 && !a.IsPreOrPostBent)) return false;
			List<E3Plane> vetoBasePlanes=new();
			List<FTSolution> variants=mBases.SelectMany(a => a.MakeSequencingVariants(vetoBasePlanes)).ToList();
			variants.RemoveIf(a => vetoBasePlanes.Contains(a.Base) || !FollowsSeqNos(a));
			if (variants.Count==0) return false;
			mBases=variants;
			return true;
		}

		/// <summary>True when the valid ops, section by section, never go back to a lower sequence number.</summary>
		private static bool FollowsSeqNos(FTSolution solution) {
			// Example: ops with flexes numbered {2,3} then {3} pass, because min 3 is not below
			// last 3. A following op numbered {1} fails.
			int last=int.MinValue;
			foreach (FTSection sec in solution.Sections) {
				foreach (FTOp op in sec.ValidOps) {
					int seq=op.Flexes.Min(a => (int)a.SeqNo);
					if (seq<last) return false;
					last=op.Flexes.Max(a => (int)a.SeqNo);
				}
			}
			return true;
		}

		/// <summary>
		/// Returns the first lower-UID flex that can be grouped with this one in the flat pose and
		/// whose windward side contains this flex's leeward entity; null if none is found.
		/// </summary>
		public E3Flex? GetMasterFlex(E3Flex flex) {
			if (!mMasterFlexes.TryGetValue(flex,out E3Flex? ret)) {
				foreach (E3Flex a in mModel.Flexes) {
					if (a.UID>=flex.UID) continue;
					if (!flex.CanGroupWith(a,mTech.FlatPose)) continue;
					if (!a.Windward.Contains(flex.Leeward)) continue;
					ret=a; break;
				}
				mMasterFlexes[flex]=ret;
			}
			return ret;
		}

		private void SelectBasePlanes() {
			IEnumerable<E3Plane> range=mModel.Entities.OfType<E3Plane>().Where(a => !a.IsFlangeInHole);
			if (mModel.IsExtrudedF) {  //	use any plane
				mBases=range.Select(a => new FTSolution(this,a)).ToList();
			} else {
				foreach (E3Plane a in range) {
					FTSolution fts=new(this,a);
					List<Vector3> outdirs=fts.GetUniqueOutDirs();
					// Planes with one outward direction or none are not used as bases, and neither
					// are planes whose two directions are nearly opposite.
					if (outdirs.Count<=1) continue;
					if (outdirs.Count==2) {
						//	do not add counterflat sets whose counterflat bend leeward must come before the counterflat bend windward
						if (outdirs[0].CosineTo(outdirs[1])<-0.9999847) continue;
					}
					mBases.Add(fts);
				}
				// The current baseplane is always added here, although later pruning can still
				// remove it.
				if (mBases.None(a => a.Base==mModel.Baseplane)) mBases.Add(new FTSolution(this,mModel.Baseplane));
				//	if the tool already exists for a rotation, use it
				if (mMC.Rotary) {
					FTSolution mbp=mBases.First(a => a.Base==mModel.Baseplane);
					// On rotary machines, a four-section baseplane solution is kept alone only if
					// no other candidate also has four sections.
					if (mbp.Sections.Count==4) {
						//	only treat baseplate as special if it is possible
						if (mBases.Except(mbp).None(a => a.Sections.Count==4)) mBases.RemoveIf(a => a.Base!=mModel.Baseplane);
					}
				}
			}
			if (mModel.FixFoldBaseplane) mBases.RemoveIf(a => a.Base!=mModel.Baseplane);
			mBases.RemoveIf(a => a.Base.Leeward is E3Flex flex && flex.IsHem);

			//	additional pruning
			double factor=mMC.Rotary ? 3 : 6; //	discretionary
			if (mMC.Rotary) {
				if (mModel.Entities.OfType<E3Flex>().Any(a => a.FlatLength>100 && a.Radius>300)) factor=6; //	discretionary
			}
			// Sorted by area, largest first; any plane more than factor times smaller than the
			// largest is removed. With factor 6 and a largest area of 600, an area of 90 is
			// removed (ratio 6.67) and 100 is kept (ratio 6).
			mBases.Sort((a,b) => b.Area.CompareTo(a.Area));
			for (int i=mBases.Count;--i>=0;) if (mBases[0].Area/mBases[i].Area>factor) mBases.RemoveAt(i);
			//	avoid any variants which have ski'ed counterflat bends we want to keep
			if (mSkipFlexes.Length>0) {
				for (int i=0;i<mBases.Count;i++) {
					for (int j=mBases.Count-1;j>i;j--) {
						E3Plane p1=mBases[i].Base;
						E3Plane p2=mBases[j].Base;
						if (p2.Windward.Contains(p1.Leeward) && mSkipFlexes.Contains(p1.Leeward) || p1.Windward.Contains(p2.Leeward) && mSkipFlexes.Contains(p2.Leeward)) mBases.RemoveAt(j);
					}
				}
			}

		}
	}
}
