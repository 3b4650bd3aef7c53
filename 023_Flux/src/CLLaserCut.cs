/*
 * Models one laser cut along a frozen path, which may be an outer contour, an island, a common
 * line shared between parts, or another listed kind. The Trace property lazily joins an optional
 * approach lead, the path with corners rounded except at junction nodes, and an optional escape
 * lead. It caches the result until Dirty clears it, and bounds, length, start, end and estimates
 * all read that cache. GenCode walks the same cache to emit pierce, approach and cutting moves,
 * breaking segments at nanojoint positions. Those positions are kept as sorted fractional segment
 * indices on the path: the integer part picks a segment and the fraction a point along it.
 */
using static System.Math;

using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Flux {

	/// <summary>
	/// A laser cut for commonline
	/// </summary>
	public class CLLaserCut : LaserPathCut {
		/// <summary>
		/// Island paths are rolled to start at a junction, CommonLine cuts get leads from their
		/// approach angles, and Outer and PartwiseStart get a standard approach. Only CommonLine,
		/// Outer and PartwiseStart pierce.
		/// </summary>
		public enum EType { Outer, Island, CommonLine, PartwiseStart, Partwise, ContinueAfterPrecut, PartIslandWithGap, Free }

		/// <summary>
		/// path(0) and path(-1) are cutting segments.  StdApp(null) means there is no app or esc
		/// </summary>
		public CLLaserCut(E2Pline host, CutConfig config, Pline path, EType type, ushort partIdx, CLGroup cg) : base(host, config) {
			// Approach angles start as NaN and approach limits at float.MaxValue, so a CommonLine
			// built here gets no approach lead. A closed Island path is rotated so segment 0
			// starts at a junction node, which is the start the Warnings property checks for. The
			// cutting condition is the first Cut condition of the laser page.
			mPath = path.Freeze();
			Type = type;
			mCG = cg;
			mPartIdx = partIdx;
			if (Type == EType.Island && mPath.IsClosed) {
				mPath = RollPlineToStartOnJunctionNode(mPath);
			}
			CCId = config.LaserPage.GetCCs(ECut.Cut).First().Id;
			mAppAngleA = mAppAngleB = float.NaN;
		}

		/// <summary>
		/// Commonline only
		/// </summary>
		public CLLaserCut(E2Pline host, CutConfig config, Pline openPath, float a1, float a2, CLGroup cg) : base(host, config) {
			// If only the second angle is set, the angles are swapped and the path reversed, so
			// the lead angle always belongs to the path start. That is the only end
			// CreateLeadsForCommonCut uses.
			mNanoJointLies = ImmutableArray.Create<float>();     
			mAppLenLimitA = float.MaxValue;
			mAppLenLimitB = float.MaxValue;
			mPath = openPath.Freeze();
			Type = EType.CommonLine;
			mCG = cg;
			CCId = config.LaserPage.GetCCs(ECut.Cut).First().Id;
			mAppAngleA = a1;
			mAppAngleB = a2;
			if (float.IsNaN(mAppAngleA) && !float.IsNaN(mAppAngleB)) {
				BA.Swap(ref mAppAngleA, ref mAppAngleB);
				mPath = ReversePline(mPath);
			}
			mPath.Freeze();
			mPartIdx = ushort.MaxValue;
		}

		/// <summary>
		/// For PathFilter/CodeGen
		/// </summary>
		CLLaserCut() { }

	  public Pline App {
			get { return mApp; }
		}
		public float AppAngleA {
			get { return mAppAngleA; }
		}
		public float AppAngleB {
			get { return mAppAngleB; }
		}

		public bool HasPierce {
			get { return Type == EType.CommonLine || Type == EType.Outer || Type == EType.PartwiseStart; }
		}

		public ushort PartIdx {
			get { return mPartIdx; }
		}

		public Pline Path {
			get { return mPath; }
		}

		/// <summary>
		/// The condition is cached after the first lookup. When the pierce setting is None, null is
		/// returned and nothing is cached, so the setting is read again next time.
		/// </summary>
		public LaserCondition PierceCondition {
			get {
				if (_PC == null) {
					var pm = Settings.Pierce;
					if (pm == EPierce.None) {
						return null;
					}
					_PC = Config.LaserPage.GetPC(pm);
				}
				return _PC;
			}
		}

		/// <summary>
		/// Built on first read and kept until Dirty. mApp and mEsc are rebuilt with it, so App is
		/// only set after Trace has been read, which is why Warnings and GenCode touch Trace first.
		/// Leads are appended with a 1e-6 join tolerance.
		/// </summary>
		public Pline Trace {
			get {
				if (mTrace == null) {
					mApp = mEsc = null;
					if (Type == EType.PartwiseStart || Type == EType.Outer) {
						mApp = CreateStdApproach().Freeze();
					}
					else if (Type == EType.CommonLine) {
						(mApp, mEsc) = CreateLeadsForCommonCut();
					}
					if (mApp != null) {
						mTrace = mApp.Clone();
						mTrace.Append(GetPathWithRounding(), 1e-6);
						if (mEsc != null) {
							mTrace.Append(mEsc, 1e-6);
						}
					}
					else {
						mTrace = GetPathWithRounding();
					}
				}
				return mTrace;
			}
		}

		/// <summary>
		/// Removes the approach and escape segments by count from a copy of the trace, leaving the
		/// rounded path, then closes it counterclockwise.
		/// </summary>
		public Pline TraceOnHost {
			get {
				var p = Trace.Clone();
				var a = mApp == null ? 0 : mApp.Count;
				var e = mEsc == null ? 0 : mEsc.Count;
				if (a > 0 || e > 0) {
					p = p.Slice(a, p.Count - e, true, false, false);
				}
				return p.CloseCCW();
			}
		}

		[System.Flags]
		public enum EWarnings {
			None = 0,
			ClosedOpen = 0x1,
			PierceOnContour = 0x2,
			StartingOnUncutPoint = 0x4,
			PierceOnContourForMicrojoint = 0x08,
		}

		/// <summary>
		/// Reading Trace first makes mApp reflect the current leads before it is tested. For a
		/// CommonLine, a missing approach means piercing on the contour. Outer and Island are
		/// checked for open/closed mismatch, and islands also for whether segment 0 starts on a
		/// junction.
		/// </summary>
		public EWarnings Warnings {
			get {
				_ = Trace;
				var flags = EWarnings.None;
				switch (Type) {
				case EType.CommonLine:
					if (mPath.IsClosed) {
						flags |= EWarnings.ClosedOpen;
					}
					if (mApp == null) {
						flags |= EWarnings.PierceOnContour;
					}
					if (!mNanoJointLies.IsDefaultOrEmpty && Config.MicrojointType != Sheaf.EMicrojointType.Nano && !Config.LaserPage.ProcOptions.HasFlag(ELaserProcessOptions.FlyLine)) {
						flags |= EWarnings.PierceOnContourForMicrojoint;
					}
					break;
				case EType.Outer:
					if (mPath.IsOpen) {
						flags |= EWarnings.ClosedOpen;
					}
					break;
				case EType.Island:
					if (mPath.IsOpen) {
						flags |= EWarnings.ClosedOpen;
					}
					if (!mPath[0].IsTagged) {
						flags |= EWarnings.StartingOnUncutPoint;
					}
					break;
				}
				return flags;
			}
		}

		/// <summary>
		/// Only Island and Outer cuts can be converted; others throw. Tagged segments become
		/// slowdown corner overrides on the new cut. When the entity's pline has winding 0, it is
		/// swapped in the drawing for a reversed copy. Corner indices are then mapped the way
		/// ReversePline moves tags: index 0 stays 0 and index i becomes count - i, so with four
		/// segments a tag on 1 lands on 3.
		/// </summary>
		public PlineCut ReplaceWithPlineCut(CLGroup clg) {
			if (Type != EType.Island && Type != EType.Outer) {
				throw new System.Exception("Coding error");
			}
			clg.Remove(this);
			var e = EntityPline;
			var contra = false;
			if (e.Pline.Winding == 0) {
				// Need to reverse it - convention is [0] segment winding defines the Real winding
				clg.Dwg.Entities.Remove(e);
				var p = ReversePline(e.Pline);
				p.IsOuter = e.Pline.IsOuter;
				e = new E2Pline(p);
				clg.Dwg.Entities.Add(e);
				contra = true;
			}
			var plc = new PlineCut(e, Config) { BeamOffset = PlineCut.EBeamOffset.None };
			var count = mPath.Count;
			for (var i = 0; i < count; i++) {
				if (mPath[i].IsTagged) {
					if (contra)
						plc.AddCornerData(new CornerTreatmentOverride(new CornerData(i == 0 ? 0 : count - i, ECornerTreatment.Slowdown), Settings));
					else
						plc.AddCornerData(new CornerTreatmentOverride(new CornerData(i, ECornerTreatment.Slowdown), Settings));
				}
			}
			clg.Add(plc);
			return plc;
		}

		/// <summary>
		/// Lies within EQ tolerance of an existing one are ignored. The array is kept sorted
		/// because GenCode consumes the lies in order as a queue.
		/// </summary>
		public void AddNanojoint(double lie) {
			if (!mNanoJointLies.Any(f => lie.EQ(f))) {
				NanojointLies = NanojointLies.Add((float)lie).Sort();
			}
		}

		/// <summary>
		/// Open paths only. iStart follows the longest segment since the last active junction.
		/// Reaching the next active junction adds that segment's midpoint and restarts there, while
		/// an inactive junction drops the run. Example: with junctions at nodes 0 and 3 and segment
		/// lengths 2, 5, 3, iStart becomes 1 at node 1, is unchanged at node 2, and a lie of 1.5 is
		/// added at node 3.
		/// </summary>
		public void AutoNanjoints(bool onlyEntombedSections, bool treatJunctionPointsOnOuterAsEntombed) {
			bool IsActNode(Point2 junctionNode) {
				return !onlyEntombedSections || mCG.IsEntombedNode(junctionNode) || treatJunctionPointsOnOuterAsEntombed && mCG.IsOuterNode(junctionNode);
			}
			if (mPath.IsClosed) {
				return;
			}
			// The field is written directly, bypassing the NanojointLies setter, so the change
			// events are raised explicitly at the end.
			mNanoJointLies = mNanoJointLies.Clear();
			var iStart = -1;
			// i runs to n inclusive so the end node of the open path is also examined as a
			// junction.
			for (int i = 0, n = mPath.Count; i <= n; i++) {
				var nd = mPath.GetNode(i);
				if (iStart >= 0) {
					if (mCG.IsJunctionPoint(nd)) {
						if (IsActNode(nd)) {
							mNanoJointLies = mNanoJointLies.Add(iStart + 0.5f);
							iStart = i;
						}
						else {
							iStart = -1;
						}
					}
					else if (mPath.GetSegLength(i) > mPath.GetSegLength(iStart)) {
						iStart = i;
					}
				}
				else if (mCG.IsJunctionPoint(nd) && IsActNode(nd)) {
					iStart = i;
				}
			}
			PFire(EProp.NojointLies);
			PFire(EProp.Path);
		}

		public void ClearNanojoints() {
			NanojointLies = NanojointLies.Clear();
		}

		public override bool IsWirejointed {
			get { return !mNanoJointLies.IsBlank(); }
		}

		public IEnumerable<Point2> NanojointPts {
			get {
				return mNanoJointLies.Select(f => mPath.GetPointAt(f));
			}
		}

		/// <summary>
		/// ImmutableArray inequality compares the underlying array reference, so events fire
		/// whenever a different array is assigned.
		/// </summary>
		public ImmutableArray<float> NanojointLies {
			get { return mNanoJointLies; }
			private set {
				if (mNanoJointLies != value) {
					mNanoJointLies = value;
					PFire(EProp.NojointLies);
					PFire(EProp.Path);
				}
			}
		}

		/// <summary>
		/// Matches by point position, not by lie value, and removes only the first match.
		/// </summary>
		public bool RemoveNanojoint(Point2 pt) {
			var index = mNanoJointLies.IndexOf(f => mPath.GetPointAt(f).EQ(pt));
			if (index >= 0) {
				NanojointLies = NanojointLies.RemoveAt(index);
				return true;
			}
			return false;
		}

		// nanojoints are always inside, including on open
		// loop trough the junction points looking for start/end, carrying the longest segment
		// then midpoint that segment

		const double ESCLEN = 0;
		const double MINAPPLEN = 1;

		/// <summary>
		/// Keeps the smallest nonzero limit for each end, and zero is ignored. A new limit takes
		/// effect when Trace is next rebuilt.
		/// </summary>
		internal void SetApproachLengthLimit(double t, bool atStart) {
			if (t.IsZero()) return;
			if (atStart) {
				if (t < mAppLenLimitA) {
					mAppLenLimitA = (float)t;
				}
			}
			else {
				if (t < mAppLenLimitB) {
					mAppLenLimitB = (float)t;
				}
			}

		}

	  /// <summary>
	  /// Pierces are counted unless the atom is cut-only. Lengths are stored as integer
	  /// thousandths, so a trace perimeter of 12.3456 adds 12345. The cut length is the trace
	  /// perimeter and so includes the approach, while cutting time uses the bare path moved by the
	  /// atom's transform.
	  /// </summary>
	  public override void AccumulateEst(EstAccumulator eacc) {
			if (!eacc.Atom.CutOnly && HasPierce && PierceCondition != null) {
				var p = eacc.Est;
				var e = PierceCondition.IsMarking ? EST.EngravingPierces : EST.VizionPierces;
				p[e]++;
				eacc.Est.AccumulateTime(PierceCondition.IsMarking ? EST.EngravingPierceTime : EST.VizionPierceTime, PierceCondition.PierceTime);
			}

			if (!eacc.Atom.PierceOnly && CC != null) {
				eacc.Est.AccumulateTime(EST.CutTime, eacc.Dyn.ComputeCuttingTime(Path.Clone().Xform(eacc.Atom.Xfm), CC));
				var i = (int)(CutLength * 1000);
				var est = eacc.Est;
				var j = CC.IsMarking ? EST.EngravingLength : (CC.IsVaporize) ? EST.VaporizeLength : EST.CutLength;
				est[j] += i;
				// Cuts whose host pline is closed also count toward the outer cut length.
				if (EntityPline.Pline.IsClosed) {
					eacc.Est[EST.OuterCutLength] += i;
				}
				if (!IsMarking || Settings.VaporizeMarking) {
					switch (Config.Vaporize) {
					case Sheaf.EVaporization.PierceAndApproach:
						if (App != null) {
							eacc.Est.AccumulateTime(EST.VaporizeTime, eacc.Dyn.ComputeCuttingTime(App, Config.LaserPage.VaporizeCond));
							eacc.Est.AccumulateTime(EST.TraverseTime, eacc.Dyn.ComputeTraverseTime(App.P2, App.P1, true));
							eacc.Est[EST.VaporizeLength] += (int)(App.Perimeter * 1000);
							est = eacc.Est;
							est[EST.TraverseLength] += (int)(App.P2.DistTo(App.P1) * 1000);

						}
						break;
					case Sheaf.EVaporization.FullPath:
						eacc.Est[EST.VaporizeLength] += (int)(Trace.Perimeter * 1000);
						eacc.Est.AccumulateTime(EST.VaporizeTime, eacc.Dyn.ComputeCuttingTime(Trace, Config.LaserPage.VaporizeCond));
						break;
					}
				}
			}
		}

		public override Bound2 Bound {
			get { return Trace.Bound; }
		}

		public override double CutLength {
			get { return Trace.Perimeter; }
		}

		public override void Dirty() {
			mTrace = null;
			PFire(EProp.Tag);
			PFire(EProp.Path);
		}

		public override double DistTo(Point2 pt) {
			return Trace.DistTo(pt);
		}

		public override Point2 End {
			get { return Trace.P2; }
		}

		/// <summary>
		/// A cut of this kind never reverses.
		/// </summary>
		public override bool Flip(bool really) {
			return false;
		}

		/// <summary>
		/// The code generator's outer semantic model is this:
		/// TurnLaserOn:  heater on, beam not yet
		/// MoveBy:  move, beam is on and cutting
		/// TurnLaserOff:  beam off
		/// 
		/// This assumes your code isn't clipping anywhere.  
		/// 
		/// You may actually have multiple Move commands within a TurnLaserOn (this is common at part boundaries), but semantically its easier
		/// to pretend its One Move
		/// </summary>
		public override void GenCode(ICodeGenerator cg) {
			var s = Settings;
			_ = Trace;
			// In full-path vaporization mode the whole trace is vaporized and no cutting code
			// follows.
			if (cg.InFullPathVaporizationMode) {
				if (HasPierce && s.VaporizePtRadius > 0.001) {
					cg.VaporizePoint(Trace.P1, s.VaporizePtRadius);
				}
				cg.VaporizePline(Trace);
				return;
			}
			var vapMode = Config.Vaporize;
			// Marking conditions skip vaporization unless the settings allow vaporizing markings.
			if (CC.IsMarking && !s.VaporizeMarking) {
				vapMode = Sheaf.EVaporization.None;
			}
			switch (vapMode) {
			case Sheaf.EVaporization.Pierce:
				cg.VaporizePoint(Trace.P1, s.VaporizePtRadius);
				break;
			case Sheaf.EVaporization.PierceAndApproach:
				if (s.VaporizePtRadius > 0.001) {
					cg.VaporizePoint(Trace.P1, s.VaporizePtRadius);
				}
				if (App != null) {
					cg.VaporizePline(App);
					// After vaporizing the approach, the beam is switched off and the head goes
					// back to the trace start, where the pierce below happens.
					cg.TurnLaserOff(ICodeGenerator.ELaserOffType.HeadDown, 0, false);
					cg.LinearMoveTo(Trace.P1, ICodeGenerator.ESegmentPurpose.Traverse);
				}
				break;
			}
			// Reduced speed needs a pierce, a straight first approach segment, a nonzero
			// ReducedApp and a start limit above 2. That is the same threshold below which
			// CreateLeadsForCommonCut builds no approach.
			bool reduced = HasPierce && PierceCondition != null && App != null && s.ReducedApp > 1e-6 && !App[0].IsCurved && mAppLenLimitA > 2;
			if (HasPierce && PierceCondition != null) {
				cg.TurnLaserOn(PierceCondition, CC, ICodeGenerator.EKerfCorrection.None, reduced ? ICodeGenerator.ELaserOnFlags.ReducedSpeed : ICodeGenerator.ELaserOnFlags.Default, Sheaf.ELevel.Normal);
			}
			else {
				cg.TurnLaserOn(null, CC, ICodeGenerator.EKerfCorrection.None, ICodeGenerator.ELaserOnFlags.Default, Sheaf.ELevel.Normal);
			}
			// istart skips the approach segments and iEndTrace excludes the escape, so the loop
			// below covers only the rounded path.
			int istart = 0, iEndTrace = mEsc?.Count ?? 0;
			if (App != null) {
				if (reduced) {
					// The first approach segment is split at ReducedApp. The first piece runs with
					// the reduced-speed flag, and the condition then switches to normal cutting.
					var s2 = App[0].Split(s.ReducedApp).ToArray();
					cg.MoveAlong(s2[0], ICodeGenerator.ESegmentPurpose.Approach);
					cg.ChangeCuttingCondition(CC, ICodeGenerator.ELaserOnFlags.Default, Sheaf.ELevel.Normal);
					if (s2.Length > 1) {
						cg.MoveAlong(s2[1], ICodeGenerator.ESegmentPurpose.Approach);
					}
					foreach (var seg in App.Segs.Skip(1)) {
						cg.MoveAlong(seg, ICodeGenerator.ESegmentPurpose.Approach);
					}
				}
				else {
					foreach (var seg in App.Segs) {
						cg.MoveAlong(seg, ICodeGenerator.ESegmentPurpose.Approach);
					}
				}
				istart = App.Count;
			}
			bool cut = Type == EType.CommonLine || Type == EType.Island || Type == EType.Outer;
			// The dwell for sharp corners depends on gas and thickness t. With oxygen it is 0.070
			// * t - 0.050 but at least 0.010; otherwise it is 0.040 * t. For t = 2 these give 0.09
			// and 0.08.
			var preJointGap = (float)(Config.LaserPage.GasType == EGasTypes.O2 ? Max(0.010f, 0.070 * Config.Thickness - 0.050) : 0.040 * Config.Thickness);
			var iswidth = Config.Settings.WirejointWidth;
			var sbit = new Queue<float>(mNanoJointLies);
			for (int i = istart, n = mTrace.Count - iEndTrace; i < n; i++) {
				var seg = mTrace[i];
				var sflags = ICodeGenerator.ESegmentFlags.None;
				// The first path segment's tag is not turned into a slowdown flag.
				if (cut && seg.IsTagged && i > istart) {  // only trust the tag internally
					sflags |= ICodeGenerator.ESegmentFlags.FromSlowdownJunction;
				}
				// A lie's integer part is compared with the segment index counted from the path
				// start. Several lies on one segment are consumed in turn, each splitting what
				// remains.
				while (sbit.Count > 0 && (int)sbit.Peek() == i - istart) {
					// we just did a new nanojoint
					var s5 = seg.Split(seg.GetLie(mPath.GetPointAt(sbit.Dequeue()))).ToArray();
					// A joint is made only when the piece after the split is longer than 1.5 times
					// the wirejoint width. Otherwise the lie is consumed and the segment is cut
					// whole.
					if (s5.Length == 2 && s5[1].Length > iswidth * 1.5) {
						// Nano joints only flag the split and continue. Other types leave an uncut
						// gap one wirejoint width long, crossed either by a FlyLine move or by
						// switching the beam off, traversing and piercing again, optionally with a
						// reduced-speed start.
						if (Config.MicrojointType == Sheaf.EMicrojointType.Nano) {
							cg.MoveAlong(s5[0], ICodeGenerator.ESegmentPurpose.CommonlineCut, sflags | ICodeGenerator.ESegmentFlags.PreLopsidedJunction);
							seg = s5[1];
						}
						else {
							cg.MoveAlong(s5[0], ICodeGenerator.ESegmentPurpose.CommonlineCut, sflags);
							var s6 = s5[1].Split(iswidth / s5[1].Length).ToArray();
							if (s6.Length == 2) {
								if (Config.LaserPage.ProcOptions.HasFlag(ELaserProcessOptions.FlyLine)) {
									cg.LinearMoveTo(s6[1].A, ICodeGenerator.ESegmentPurpose.StitchCutTraverse);
									seg = s6[1];
								}
								else {
									cg.TurnLaserOff(ICodeGenerator.ELaserOffType.HeadDown, 0, false);
									cg.LinearMoveTo(s6[1].A, ICodeGenerator.ESegmentPurpose.Traverse);
									if (s.ReducedApp > 1e-6) {
										cg.TurnLaserOn(PierceCondition, CC, ICodeGenerator.EKerfCorrection.None, ICodeGenerator.ELaserOnFlags.ReducedSpeed, Sheaf.ELevel.Normal);
										var s7 = s6[1].Split(Min(s.ReducedApp, s.AppLength / seg.Length)).ToArray();
										cg.MoveAlong(s7[0], ICodeGenerator.ESegmentPurpose.Approach);
										cg.ChangeCuttingCondition(CC, ICodeGenerator.ELaserOnFlags.Default, Sheaf.ELevel.Normal);
										seg = s7[1];
									}
									else {
										cg.TurnLaserOn(PierceCondition, CC, ICodeGenerator.EKerfCorrection.None, ICodeGenerator.ELaserOnFlags.Default, Sheaf.ELevel.Normal);
										seg = s6[1];
									}
								}
							}
						}
						// After a joint, the continuing piece no longer starts at a junction.
						sflags &= ~ICodeGenerator.ESegmentFlags.FromSlowdownJunction;
					}
				}
				var dwell = false;
				// If the next segment is tagged, the move slows down into the junction. Otherwise,
				// a turn of about 90 degrees or more into the next segment adds a dwell after this
				// move.
				if (i < n - 1) {
					if (cut && mTrace[i + 1].IsTagged) {
						sflags |= ICodeGenerator.ESegmentFlags.ToSlowdownJunction;
					}
					else if (Abs(mTrace.GetTurnAngle(i + 1)) > PI / 2 - 1e-6) {
						dwell = true;
					}
				}
				else if (mEsc == null) {
					// The last segment, when there is no escape, suppresses automatic microjoints.
					sflags |= ICodeGenerator.ESegmentFlags.SupressAutoMJ;
				}
				cg.MoveAlong(seg, ICodeGenerator.ESegmentPurpose.CommonlineCut, sflags);
				if (dwell) {
					cg.Dwell(preJointGap, false);
				}
			}
			if (mEsc != null) {
				foreach (var seg in mEsc.Segs) {
					cg.MoveAlong(seg, ICodeGenerator.ESegmentPurpose.Escape);
				}
			}
		}

		/// <summary>
		/// Uses the bare path, unlike Bound, which includes the approach.
		/// </summary>
		public override Bound2 GetBound(Matrix2 xfm) {
			return Path.GetBound(xfm);
		}

		/// <summary>
		/// Approach and escape are yielded first, then the profile left after slicing them off.
		/// </summary>
		public override IEnumerable<(Pline, EContourType)> GetToolingPlines() {
			var profile = Trace;
			if (App != null) {
				profile = profile.Slice(App.Count, profile.Count, false, true);
				yield return (App, EContourType.Approach);
			}
			if (mEsc != null) {
				profile = profile.Slice(0, profile.Count - mEsc.Count, false, true);
				yield return (mEsc, EContourType.Escape);
			}
			yield return (profile, EContourType.LaserTooling);
		}

		/// <summary>
		/// These settings change the rounded path or the approach, so they discard the cached
		/// trace.
		/// </summary>
		public override void OnSheafModified(SH name) {
			base.OnSheafModified(name);
			switch (name) {
			case SH.CornerRoundingRadius:
			case SH.CornerRoundingTolerance:
			case SH.AppLength:
				Dirty();
				break;
			}
		}

		public override Point2 Start {
			get { return Trace.P1; }
		}

		/// <summary>
		/// A corner rounding is computed at node i + 1 unless it is the last node, the group is
		/// null or the node is a junction. The rounding is added before the next segment, which
		/// then starts at the rounding's end, keeping its arc center and direction if curved. Tags
		/// are copied only for segments with no preceding rounding, and the final node is added at
		/// the end.
		/// </summary>
		private Pline GetPathWithRounding() {
			var p = new Pline();
			var cr = Settings.CornerRoundingRadius;
			var ctol = Settings.CornerRoundingTolerance;
			var pncar = Settings.NoCornerProcAngle.D2R();
			Segment? cross = null;
			for (int i = 0, n = mPath.Count; i < n; i++) {
				if (cross != null) {
					p.Add(cross.Value);
				}
				var s = mPath[i];
				if (cross != null) {
					if (s.IsCurved) {
						p.Add(cross.Value.B, s.Center, s.IsCCW);
					}
					else {
						p.Add(cross.Value.B);
					}
				}
				else {
					p.Add(s);
					if (s.IsTagged) {
						p.TagLastSegment();
					}
				}
				if (i < n - 1 && mCG != null && !mCG.IsJunctionPoint(s.B)) {
					cross = CornerData.GetCornerRounding(mPath, i + 1, cr, ctol, pncar);
				}
				else {
					cross = null;
				}
			}
			p.Add(mPath.P2);
			return p;
		}

		/// <summary>
		/// A closed Outer path whose start turn is under 5 degrees gets a normal approach from
		/// TraceCut, built on the reversed first segment when winding is 0. A sharper start corner
		/// gets a straight lead of AppLength back along the first segment's tangent. Other paths
		/// get a straight lead ending at the start. Its direction is nudged 5 degrees when the
		/// first segment's signed direction lies outside 45 to 135 degrees, so direction 0 with CCW
		/// outers becomes 5 degrees.
		/// </summary>
		private Pline CreateStdApproach() {
			var s = Settings;
			if (mPath.IsClosed && Type == EType.Outer) {
				if (Abs(mPath.GetTurnAngle(0)) < 5.D2R()) {
					// straight line
					if (mPath.Winding == 0) { // consider entire cut to be CCW inside
						var seg = mPath[0];
						return TraceCut.MakeNormalApp(seg.Reversed(), 1, mPath, true, s.AppLength, s.AppRadius, s.AppAngle);
					}
					else {
						return TraceCut.MakeNormalApp(mPath[0], 0, mPath, false, s.AppLength, s.AppRadius, s.AppAngle);
					}
				}
				else {  // curve path, we approach straight
					var dir = mPath[0].GetSlopeAt(0) + PI;
					return Pline.MakeLine(mPath.P1.RadialMove(s.AppLength, dir), mPath.P1);
				}
			}
			else {
				var dir = mPath[0].GetSlopeAt(0);
				var win = Settings.OuterCCW ? 1 : -1;
				var adjust = 5.D2R() * win;
				if (dir * win > PI * 3 / 4 + 1e-6) {
					dir -= adjust;
				}
				else if (dir * win < PI / 4 - 1e-6) {
					dir += adjust;
				}
				var theEnd = mPath.P1.RadialMove(s.AppLength, dir + PI);
				return Pline.MakeLine(theEnd, mPath.P1);
			}
		}

		/// <summary>
		/// Only the start gets a lead, and only when angle A is set and the start limit exceeds 2.
		/// Its length is AppLength capped at the limit minus 1, so AppLength 5 with limit 3 gives
		/// 2. No escape is built.
		/// </summary>
		private (Pline app, Pline esc) CreateLeadsForCommonCut() {
			var s = Settings;
			Pline app = null, esc = null;
			if (!float.IsNaN(mAppAngleA)) {
				if (mAppLenLimitA > 2) {
					app = Pline.MakeLine(mPath.P1.RadialMove(Min(s.AppLength, mAppLenLimitA - 1), mAppAngleA), mPath.P1);
				}
			}
			// no escape lead
			return (app, esc);
		}

		/// <summary>
		/// This is to aid in printing - and may not handle oddly tagged areas very well
		/// input should not be a part, in which case path(0) is known to not be tagged
		/// </summary>
		private Pline RollPlineToStartOnJunctionNode(Pline pline) {
			// Returns the pline unchanged when segment 0 is tagged. Otherwise it rotates the pline
			// to begin at the first tagged segment, so four segments with the tag on 2 become 2,
			// 3, 0, 1. If none is tagged, j ends at the last index.
			if (pline.IsOpen) {
				Except.Unexpected();
			}
			if (pline.Segs.First().IsTagged) {
				return pline;
			}
			var c = pline.Count;
			var j = -1;
			foreach (var s in pline.Segs) {
				j++;
				if (s.IsTagged) {
					break;
				}
			}
			var pl = new Pline();
			for (int i = 0; i < c; i++) {
				var s = pline[(i + j) % c];
				pl.Add(s);
				if (s.IsTagged) {
					pl.TagLastSegment();
				}
			}
			pl.IsClosed = true;
			pl.IsOuter = pline.IsOuter;
			return pl;
		}

		/// <summary>
		/// Walks the segments backward, starting each from its old end and flipping arc direction.
		/// A tag moves to the segment that now starts at the same node: each output segment takes
		/// the tag of the input segment after it, and the first output takes segment 0's tag on
		/// closed plines.
		/// </summary>
		private Pline ReversePline(Pline pline) {
			var p = new Pline();
			var tagNext = pline.IsClosed && pline[0].IsTagged;
			for (int i = pline.Count - 1; i >= 0; i--) {
				var s = pline[i];
				if (s.IsCurved) {
					p.Add(s.B, s.Center, !s.IsCCW);
				}
				else {
					p.Add(s.B);
				}
				if (tagNext) {
					p.TagLastSegment();
				}
				tagNext = s.IsTagged;
			}
			if (pline.IsOpen) {
				p.Add(pline.P1);
			}
			else {
				p.IsClosed = true;
			}
			p.IsOuter = pline.IsOuter;
			return p;
		}

		/// <summary>
		/// mTrace caches approach, rounded path and escape; mApp and mEsc are set alongside it.
		/// </summary>
		private Pline mApp, mPath, mTrace;
		private LaserCondition _PC;
		private float mAppAngleA, mAppAngleB;
		private ImmutableArray<float> mNanoJointLies = ImmutableArray.Create<float>();
		/// <summary>
		/// Approach length limits for each end; float.MaxValue means unlimited.
		/// </summary>
		private float mAppLenLimitA = float.MaxValue, mAppLenLimitB = float.MaxValue;

		public readonly EType Type;
		private CLGroup mCG;
		private Pline mEsc;
		private ushort mPartIdx;
	}
}
