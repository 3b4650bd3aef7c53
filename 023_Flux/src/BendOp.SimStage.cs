/*
 * Implements the simulation-stage side of a bend: it reacts to tool mounts being added to or
 * removed from the setup, keeps cached status bits and display values (cells, icons, steps) until
 * they are invalidated, builds robot poses and part bounds, and writes the bend's cell code.
 * Status works as a pair of bit fields, mStat/mCState for values and mValid/mCValid for which bits
 * are current, so clearing a valid bit forces the next read to recompute it. BOpState snapshots
 * the op's cached geometry, mounts, colliders and gauges, so a caller can change the op and later
 * put it back by calling Restore on the same snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;

namespace Flux
{
    public sealed partial class BendOp : ISheafSite, IBSimStage
    {
		/// <summary>
		/// Shifts the full X span by the mapping point's X and returns a bit mask: 1 if it reaches
		/// below zero, 2 if above zero, 3 for both. For example, span [-10, 30] with mapping X 5
		/// becomes [-5, 35] and yields 3, while [2, 8] yields 2.
		/// </summary>
		internal static int SpanSides(BendOp op) {
			DRange xSpan = op.XFullSpan.Translated(op.MappingPt.X);
			return (xSpan.Min < 0 ? 1 : 0) | (xSpan.Max > 0 ? 2 : 0);
		}
		bool IsRefBendCandidate(BendOp a) => a.CanUseAsRefBendFor(this,false);
		/// <summary>
		/// Same shift by MappingPt.X as SpanSides, applied to any span.
		/// </summary>
		DRange ToMachineSpan(DRange a) => a.Translated(MappingPt.X);
		(CoordSystem, CoordSystem) GetBendingWristCSs() {
			// Pose 0 uses the zero pose sheet and pose 1 the one pose sheet, so the pair gives the
			// wrist coordinate systems at the start and the end of the bend.
			BRobotPose rpos = new(this, EGripStage.Bending, 0) { PartXfm = ZeroPoseSheet.XfmToMC };
			CoordSystem csFrom = rpos.WristCS;
			rpos = new BRobotPose(this, EGripStage.Bending, 1) { PartXfm = OnePoseSheet.XfmToMC };
			CoordSystem csTo = rpos.WristCS;
			return (csFrom, csTo);
		}
		/// <summary>
		/// Rotates cs by angle quarter turns (1 is 90 degrees) about the point offset by shift2 in
		/// cs's own frame: move by -shift2, rotate about the new origin, then move back by shift2
		/// taken in the rotated frame. The result replaces the hold transform and the cached
		/// mGripperArgs is discarded.
		/// </summary>
		void SetRotatedGripperHold(int angle, CoordSystem cs, Vector2 shift2) {
			cs = cs * Matrix3.Translation(-shift2 * cs);
			cs = cs * Matrix3.ZRotation(cs.Org, angle * Math.PI / 2.0);
			cs = cs * Matrix3.Translation(shift2 * cs);
			_gripperHoldXfm = cs;
			mGripperArgs = null;
		}

		/// <summary>
		/// Maps a unit step along each candidate in sVecs through prefix * xfm * suffix and keeps
		/// the one whose image points most along target. The start value -2 is below any cosine, so
		/// the first candidate always wins the first comparison; ties keep the earlier one, and
		/// XAxis is returned only if sVecs is empty.
		/// </summary>
		internal static Vector3 PickClosestAxis(Matrix3 prefix, Matrix3 xfm, Matrix3 suffix, Vector3 target) {
			Point3 p0 = Point3.Zero * (prefix * xfm * suffix);
			double bestCosine = -2;
			Vector3 bestAxis = Vector3.XAxis;
			foreach (Vector3 vector in sVecs) {
				Point3 p1 = Point3.Zero * (prefix * (xfm * Matrix3.Translation(vector)) * suffix);
				double cosine = target.CosineTo(p1 - p0);
				if (cosine > bestCosine) {
					bestCosine = cosine;
					bestAxis = vector;
				}
			}
			return bestAxis;
		}
		(E3Flex?, E3Flex?) FindAdjacentFlexes() {
			// Returns the first pair where one flex's Windward contains another's Leeward; the
			// inner loop also visits the same flex, so a flex can be paired with itself. (null,
			// null) means no pair matched.
			foreach (E3Flex flex in Flexes) {
				foreach (E3Flex flex2 in Flexes) {
					if (flex.Windward.Contains(flex2.Leeward)) return (flex, flex2);
				}
			}
			return (null, null);
		}

		/// <summary>
		/// A tool was added over the bend: the bend kind follows it (a coining tool makes an air bend
		/// a coining bend, a plain tool turns a coining bend whose flex is not coined back into an
		/// air bend) and the radius at the opening is computed again.
		/// </summary>
		void ApplyVOpening(bool coining) {
			// Normal is upgraded to Coining like AirBend; only the first flex decides whether a
			// coining bend may fall back. Setting _radiusAt0 to NaN marks it as not yet computed.
			if (coining && (mKind == EBendKind.Normal || mKind == EBendKind.AirBend)) mKind = EBendKind.Coining;
			else if (!coining && mKind == EBendKind.Coining && !_flexes[0].IsCoining) mKind = EBendKind.AirBend;
			_radiusAt0 = float.NaN;
		}

		/// <summary>
		/// Handles add and delete events on the setup's mount list. It watches or unwatches the
		/// mount's properties, then collects the EBStatus, EBDirty and EBCStatus bits that the
		/// changed tool can affect: upper mounts touch ram and punch collision bits, lower mounts
		/// table and die bits.
		/// </summary>
		private void OnSetupMountsChanged(object sender, AListEventArgs e) {
			var bm = mSetup!.Mounts[e.Index];
			switch (e.Action) {
				case AListAction.Add:
					bm.PWatch(MountPropChanged); break;
				case AListAction.Del:
					bm.PUnwatch(MountPropChanged); break;
				default:
					// Any list action other than Add or Del is reported as unexpected.
					Except.Unexpected();
					break;
			}
			var xSpan = Bound.XSpan;
			var stat = EBStatus.PunchDieCrash;
			var cStat = EBCStatus.OK;
			var stat2 = EBDirty.UsedMounts | EBDirty.OpenStroke;
			if (bm.IsUpper) cStat |= EBCStatus.RobotRam | EBCStatus.RobotPunch | EBCStatus.GripperRam | EBCStatus.GripperPunch;
			else cStat |= EBCStatus.RobotTable | EBCStatus.RobotDie | EBCStatus.GripperTable | EBCStatus.GripperDie;
			// True when any of the op's X spans overlaps the bound's X span by more than TOL; only
			// then does an added punch or die change the bend kind.
			bool overlap = XSpans.Select(a => a.MaxOverlap(xSpan)).Any(a => a > MiscExtensions.TOL);

			if (bm.Tool is BPunch punch) {
				stat |= EBStatus.PunchCrash | EBStatus.PunchSpan | EBStatus.PunchProcess | EBStatus.SensorOnEdge | EBStatus.SensorsTooClose | EBStatus.PunchOverload | EBStatus.PunchExcess | EBStatus.PunchOverhang | EBStatus.RamCrash | EBStatus.ToolTooShort | EBStatus.BGPunchCrash | EBStatus.ClampCrash | EBStatus.ToolNotClamped;
				stat2 |= EBDirty.DiskACBReset;
				if (overlap && e.Action == AListAction.Add) ApplyVOpening(punch.IsCoining);
				cStat |= EBCStatus.WidePunchOB;
			}
			else if (bm.Tool is BDie die) {
				stat |= EBStatus.DieCrash | EBStatus.DieSpan | EBStatus.FlangeTooNarrow | EBStatus.DieProcess | EBStatus.DieOverload | EBStatus.DieExcess | EBStatus.DieOverhang | EBStatus.BedCrash | EBStatus.MCOverload | EBStatus.FloorCrash | EBStatus.BGDieCrash | EBStatus.BGDieWingCrash;
				if (die.IsSpringHemDie) stat |= EBStatus.BGCrash;
				// Any die change clears a positive mVNumber back to zero.
				if (mVNumber > 0) mVNumber = 0;
				if (overlap && e.Action == AListAction.Add) ApplyVOpening(die.IsCoining);
				cStat |= EBCStatus.WideDieOB;
			}
			else if (bm.Tool is BAdapter) {
				if (bm.IsUpper) stat |= EBStatus.PunchCrash | EBStatus.PunchExcess | EBStatus.PunchOverhang | EBStatus.RamCrash | EBStatus.ToolTooShort | EBStatus.ClampCrash | EBStatus.ToolNotClamped | EBStatus.AdapterGap;
				else {
					stat |= EBStatus.DieCrash | EBStatus.DieExcess | EBStatus.DieOverhang | EBStatus.BedCrash | EBStatus.FloorCrash;
					// Lower adapters reset cached axis limits to NaN so they are derived again
					// from the new tooling.
					if (bm.Tool.IsDVHolder) mIAxisPosition = double.NaN; // IAxisMin needs to be re-calculated since this adapter doesn't restrict the axis
					if (bm.Tool.IsPneumaticHemHolder) _pneumaticHemDZ = float.NaN; // No restriction
				}
			}
			if (IsHem) stat2 |= EBDirty.ProcessCS; // Hem Prebend positions

			// On delete, when the owner's owner is active, the status bits are not dirtied here;
			// cleanup of the mount, its robot tool and, for a gauge die, the BG and gauge is
			// posted to run later.
			if (e.Action == AListAction.Del && Owner.Owner.IsActive) {
				// Make sure that cell code is ready
				BA.Post(()=> {
					mSetup!.RemoveBendMount(bm);
					Tech.Cell?.UnloadRobotTool(bm);
					var die = bm.Tool as BDie;
					if (die?.IsGauge ?? false) {
						Tech.Cell?.UnloadBG();
						Tech.Cell?.UnloadGauge();
					}
				});
				// When the simulation uses the mount right after removal, but before this
				// command has been executed, bad things happen...
				if (BA.Testing) {
					if (PunchMounts.Contains(bm)) _punchMounts = [.. PunchMounts.Except(bm)];
					if (DieMounts.Contains(bm)) _dieMounts = [.. DieMounts.Except(bm)];
				}
			}
			else {
				Dirty(stat, stat2);
			}
			// In a robotic cell every die add or delete also posts unloading of gauge 0.
			if (Owner.Robotic) {
				if (bm.Tool is BDie) BA.Post(()=> {
					Tech.Cell?.UnloadGauge(0);
				});
			}
			// Clearing these bits from mCValid makes the matching collision states recompute on
			// the next Set(EBCStatus, ...).
			mCValid &= ~cStat;
		}
		/// <summary>
		/// Each Set stores the bit's value and marks it valid, so the cache check IsValid sees it
		/// as computed until the next invalidation.
		/// </summary>
		void Set(EBStatus flag, bool value) { if (value) mStat |= flag; else mStat &= ~flag; mValid |= flag; }
		void Set(EBCStatus bit, bool value) { if (value) mCState |= bit; else mCState &= ~bit; mCValid |= bit; }
		/// <summary>
		/// Skipped bends never report missing. Otherwise true only when at least one position is
		/// enabled and every enabled one is missing; the Any guard keeps an empty set from counting
		/// as all missing.
		/// </summary>
		bool BAMissing {
			get {
				if (IsSkipped) return false;
				if (!IsValid(EBStatus.BAMissing)) {
					bool b = BAPos.Any(a => a.Enabled) && BAPos.Where(a => a.Enabled).All(a => a.Missing);
					Set(EBStatus.BAMissing, b);
				}
				return (mStat & EBStatus.BAMissing) != 0;
			}
		}
		/// <summary>
		/// Like BAMissing, a skipped bend returns false without reading or filling the cache.
		/// </summary>
		bool BAPoor {
			get {
				if (IsSkipped) return false;
				if (!IsValid(EBStatus.BAPoor)) {
					// Averages the best NOptimal support fractions of the enabled positions, and counts
					// below 0.49 as poor. For example, 0.8, 0.3 and 0.2 with NOptimal 2 average
					// 0.55, which is not poor. With nothing enabled the value defaults to 1.
					double B = BAPos.Any(a => a.Enabled) ? BAPos.Where(a => a.Enabled).Select(a => a.GetSupportFraction()).OrderByDescending(a => a).Take(BAPlacer.NOptimal).Average() : 1;
					Set(EBStatus.BAPoor, B < 0.49);
				}
				return (mStat & EBStatus.BAPoor) != 0;
			}
		}
		/// <summary>
		/// Without a setup a new empty list is returned; otherwise the setup's live mount list.
		/// </summary>
		IList<BendMount> MountsOfInterest {
			get {
				if (mSetup == null) return new List<BendMount>();
				return mSetup.Mounts;
			}
		}
		/// <summary>
		/// Built once and cached in _cells. Rows for equipment the machine lacks are dropped, a
		/// skipped bend keeps only Part, and robotic cells then append Robot, Gripper and Cell, so
		/// a skipped robotic bend has Part, Robot, Gripper, Cell.
		/// </summary>
		public DorlaNiaCell[] Cells {
			get {
				if (_cells == null) {
					var cellRows = new List<ESRow> { ESRow.Punch, ESRow.Die, ESRow.Gauge, ESRow.Machine, ESRow.ACB, ESRow.BendAid, ESRow.SSTable, ESRow.Clamp, ESRow.Part };
					var m = Owner.BMachine;
					if (!m.HasAnyACB) cellRows.Remove(ESRow.ACB);
					if (!m.HasBendAids) cellRows.Remove(ESRow.BendAid);
					if (!m.HasSSTable) cellRows.Remove(ESRow.SSTable);
					if (!m.HasPunchClamps) cellRows.Remove(ESRow.Clamp);
					if (IsSkipped) {
						cellRows.Clear();
						cellRows.Add(ESRow.Part);
					}
					if (Owner.Robotic) {
						cellRows.Add(ESRow.Robot);
						cellRows.Add(ESRow.Gripper);
						cellRows.Add(ESRow.Cell);
					}
					_cells = cellRows.Select(a=>new BSimCell(this, a)).ToArray();
				}
				return _cells;
			}
		}
		/// <summary>
		/// The result, empty or not, is cached in _leftIcon. The station group holding the first
		/// punch mount gives the index, clamped to 0..3, so icons run stn-1 to stn-4; a mount found
		/// in no group falls back to stn-1.
		/// </summary>
		public string LeftIcon {
			get {
				if (_leftIcon != null) return _leftIcon;
				if (Setup == null) return _leftIcon = "";
				var sgrps = Setup.StationGroups;
				if (sgrps.Count < 2) return _leftIcon = "";
				if (PunchMounts.Length == 0) return _leftIcon = "";
				var grp = sgrps.FirstOrDefault(a => a.Contains(PunchMounts[0]));
				int idx = (grp != null ? sgrps.IndexOf(grp) : 0).Clamp(0, 3);
				return _leftIcon = "stn-" + (idx + 1);
			}
		}
		public string Name { get => "Bend".X(SeqNo + 1); }
		/// <summary>
		/// One-based sequence number, with R appended when a regrip is embedded: SeqNo 2 with a
		/// regrip gives 3R.
		/// </summary>
		public string NavTag => (SeqNo + 1) + (EmbedRegrip == null ? "" : "R");
		public void OnClick() => BHub.Selection = this;
		/// <summary>
		/// Picks the first match in priority order skipped, Z-bend, double sheet, then prebend
		/// relations, then coining, and caches it in _rightIcon. A bend that has a prebend uses
		/// that prebend's suffix, a hem as hembend and otherwise postbend.
		/// </summary>
		public string RightIcon {
			get {
				if (_rightIcon != null) return _rightIcon;
				if (IsSkipped) _rightIcon = "skipped-bend"; 
				else if (IsZBend) _rightIcon = "z-bend"; 
				else if (IsDoubleSheet) _rightIcon = "double-sheet";
				else {
					var prebend = Prebend;
					if (prebend != null) _rightIcon = IsHem ? $"hembend-{prebend.PrebendSuffix}" : $"postbend-{prebend.PrebendSuffix}";
					else if (IsPrebend) _rightIcon = $"prebend-{PrebendSuffix}";
					else if (IsCoining) _rightIcon = $"coining";
					else _rightIcon = "";
				}
				return _rightIcon;
			}
		}
		public object? Section { get => Setup; }
		public ImmutableArray<DorlaNiaStep> ISteps => ImmutableArray<DorlaNiaStep>.CastUp(Steps);
		/// <summary>
		/// True once Steps has filled _steps; reading ISteps or Steps forces the computation.
		/// </summary>
		public bool StepsComputed => !_steps.IsDefault;
		/// <summary>
		/// Computed once into _steps. Without a robot the list starts as EBPhase values 0 to 9 in
		/// order and phases are inserted before named anchors, so each insertion lands relative to
		/// whatever is already there; for example OverBending goes directly before PressHold. Each
		/// phase becomes one step via BendOpStep.Make1 with index 0.
		/// </summary>
		public ImmutableArray<IBSimStep> Steps {
			get {
				if (_steps.IsDefault) {
					if (!Owner.Robotic) {
						var l = IntExtensions.Generate(10).Select(p => (EBPhase)p).ToList();
						if (NeedsOverbending) l.Insert(l.IndexOf(EBPhase.PressHold), EBPhase.OverBending);
						if (InsertBeforeBG) l.Insert(l.IndexOf(EBPhase.DownMute), EBPhase.LowerToDie);
						if (!SpringHemDZ.IsZero()) {
							if (!IsHem) l.Insert(l.IndexOf(EBPhase.Bending), EBPhase.SpringDown);
							else {
								// A hem with a spring or pneumatic offset drops both down phases;
								// List.Remove just returns false when the phase is already gone,
								// so both checks can run.
								l.Remove(EBPhase.DownPinch);
								l.Remove(EBPhase.DownMute);
							}
						}
						if (IsHem && !PneumaticHemDZ.IsZero()) {
							l.Remove(EBPhase.DownPinch);
							l.Remove(EBPhase.DownMute);
						}
						if (IsBAEnabled) {
							var method = Settings.BAMethod;
							if (method is Sheaf.EBAMethod.ProductTilt or Sheaf.EBAMethod.ReturnInUDP) {
								// BAReturn comes before PartExtract for both methods, and
								// ProductTilt also adds BATilt before UpOpen.
								l.Insert(l.IndexOf(EBPhase.PartExtract), EBPhase.BAReturn);
								if (method is Sheaf.EBAMethod.ProductTilt) l.Insert(l.IndexOf(EBPhase.UpOpen), EBPhase.BATilt);
							}
						}
						_steps = l.Select(a => (IBSimStep)BendOpStep.Make1(this, a, 0)).ToIArray();
					}
					else {
						// Robotic steps come from BendOpStepComputer; when InsertCustom adds user
						// waypoint steps, the array is rebuilt from the updated result.
						var res = new BendOpStepComputer(this).Compute();
						_steps = res.ToIArray();
						if (res.InsertCustom(this, mUWaypoints)) _steps = res.ToIArray();  // Because of new BSimSteps!
					}
				}
				return _steps;
			}
		}
		public object? Tooltip { get => Hub.MakeTooltip(this); }
		/// <summary>
		/// Returns the largest distance from the wrist point to any outer point of the part in its
		/// one-pose sheet. Squared distances are compared and the root taken once at the end. With
		/// a jaw gripper the result is at least 20 and is measured from the pose's wrist point;
		/// otherwise it is measured from the origin of a frame built from the handle, hold and
		/// wrist-to-tip transforms.
		/// </summary>
		public double GetBubbleRadius(BRobotPose rpose) {
			double maxDist_Sq = 0;
			Matrix3 partXfm;
			Point3f wristPt;
			if (Owner.Cell.UsingJawGripper) {
				maxDist_Sq = 20.0.Sq();
				wristPt = (Point3f)rpose.WristPt;
				partXfm = rpose.PartXfm;
			}
			else {
				wristPt = new Point3f(0, 0, 0);
				partXfm = Owner.Cell.Tech.Model.FromHandleCS * rpose.GripperHoldXfm * rpose.WristToTip;
			}
			foreach (var entry in OnePoseSheet.Entries) {
				var xfm = entry.Xfm * partXfm;
				foreach (Point3f pt in entry.Ent.OuterPoints) {
					maxDist_Sq = Math.Max(maxDist_Sq, (pt * xfm).DistToSq(wristPt));
				}
			}
			return Math.Sqrt(maxDist_Sq);
		}
		/// <summary>
		/// Any nonzero lie, such as 0.5, uses the one-pose sheet. Only plane entries contribute,
		/// and with none the bound stays empty.
		/// </summary>
		public Bound3 GetPartBound(BRobotPose rpose, double lie) {
			var bound = Bound3.Empty;
			var sheet = lie.IsZero() ? ZeroPoseSheet : OnePoseSheet;
			foreach (var entry in sheet.PlaneEntries) {
				var xfm = entry.Xfm * rpose.PartXfm;
				foreach (Point3f pt in entry.Ent.OuterPoints) bound.Union(pt * xfm);
			}
			return bound;
		}
		public BRouting Routing {
			// Created on first read; assigning null makes the next read build a new one, which
			// Restore relies on.
			get => mRouting ??= new BRouting(this);
			set => mRouting = value;
		}
		/// <summary>
		/// Pose at the start of bending with the part shifted by the simulated bending shift. When
		/// the regrip happens at the clamp and the previous stage is a BCRegrip, the hold, plane
		/// and gripper args from before that regrip are used instead of this op's own.
		/// </summary>
		public BRobotPose RPClamping0 {
			get {
				PoseSheet sheet = ZeroPoseSheet;

				GetBendTarget(0, sheet, out double bLie, false);
				var shift = GetSimPartShift(EBPhase.Bending, 0, bLie);
				var xfm = sheet.XfmToMC * Matrix3.Translation(shift);

				Matrix3 holdXfm = GripperHoldXfm;
				E3Plane plane = GripperPlane;
				ImmutableArray<double> gargs = GripperArgs;
				if (RegripAtClamp) {
					if (PrevStage is BCRegrip regrip) {
						holdXfm = regrip.GripperHoldXfmBefore;
						plane = regrip.GripperPlaneBefore;
						gargs = regrip.Op0.GripperArgs;
					}
				}
				return new(this, EGripStage.Bending, 0) { Holding = true, GripperHoldXfm = holdXfm, GripperPlane = plane, PartXfm = xfm, GripperArgs = gargs };
			}
		}
		public BRobotPose RPFrontOfStation {
			get {
				var r = Routing;
				// Places the part 20 in front of the planner's front line: YFront 500 and
				// Bound.YMax 300 give dy 180.
				double dy = Tech.Cell.RPathPlanner.YFront - Bound.YMax - 20;
				int liftRise = r.PartInsertLift;
				double spread = r.DXPartInsert;
				var rpose = RPClamping0.Moved(spread, dy, liftRise);
				rpose.CGBend = this.SeqNo - 1;
				return rpose;
			}
		}
		public void RemoveWaypoint(EBPhase phase) {
			// Only an existing waypoint removal marks the waypoint input and the cell code dirty.
			if (mUWaypoints != null && mUWaypoints.Remove(phase)) {
				IDirty(EBInput.Waypoint);
				Tech.CodeDirty = true;
			}
		}
		public Dictionary<EBPhase, BWaypoint> Waypoints {
			// Reading this creates the dictionary on demand, so mUWaypoints is non-null
			// afterwards.
			get => mUWaypoints ??= new();
		}
		public Matrix3 GripperXfmAtInsert {
			get {
				if (RegripAtClamp) return PrevOp.GripperHoldXfm;
				return GripperHoldXfm;
			}
		}
		public void AppendCode(StringBuilder sb) {
			// Each step's BCPoint is cleared before any step writes code. The BEND_STEP line is
			// left out when regripping at the clamp, and the work number is padded to three
			// digits, so SeqNo 4 writes Work005.
			Steps.ForEach(a => a.BCPoint = null);
			if (SeqNo > 0) sb.AppendLine("// ..........");
			sb.AppendLine($"// Bending {SeqNo + 1}");
			if (!RegripAtClamp) sb.AppendLine($"BEND_STEP (Work{SeqNo + 1:000});");
			Steps.ForEach(a => a.AppendCode(sb));
		}
		struct COBTest { 
			public readonly bool IsPlane;
			/// <summary>
			/// IsPlane is fixed at construction from the entity's type.
			/// </summary>
			public COBTest(E3Thick entity, Collider collider, Vector3 normal, bool iFixed, bool neighbor) { Entity = entity; Collider = collider; Normal = normal; Fixed = iFixed; Neighbor = neighbor; IsPlane = entity is E3Plane; }
			public readonly Collider Collider; public readonly Vector3 Normal; public readonly bool Fixed; public readonly bool Neighbor; public readonly E3Thick Entity; }
		struct CrashPhase {
			public readonly bool OnlyRobot;
			public CrashPhase(EBPhase phase, double lie, ECrashTest mask, bool onlyRobot = false) {
				// Idx starts at -1 for every new phase.
				Phase = phase; Lie = lie; Mask = mask; Idx = -1; OnlyRobot = onlyRobot;
			}
			public override string ToString() => $"{Phase}|{Lie} => {Mask}";
			public EBPhase Phase; public double Lie; public ECrashTest Mask; public int Idx;
			/// <summary>
			/// True for DownMute and DownPinch at any lie, GaugeRetract only at lie 0, and
			/// BendingHold only at lie 1.
			/// </summary>
			public bool FlexBGTest => Phase is EBPhase.DownMute or EBPhase.DownPinch || Phase is EBPhase.GaugeRetract && Lie.IsZero() || Phase is EBPhase.BendingHold && Lie.EQ(1);
			public bool FlexToolTest => Phase == EBPhase.Bending && (Lie.IsZero() || Lie.EQ(1)); // Coining or not, it's a 2-spot test
			/// <summary>
			/// Phases before bending map to 0 and phases after it to 1. Bending passes Lie through
			/// the bending step's mapping when ACB insertion happens mid-bend, and OverBending
			/// derives its value from 1.0 and the simulated springback lie.
			/// </summary>
			public double BendLie(BendOp op) {
				if (Phase == EBPhase.Bending) {
					if (op.ACBInsertDuringBending) return op[EBPhase.Bending].BendLie(Lie); // Go compensate for ACB insert in mid-bend
					else return Lie;
				}
				else if (Phase == EBPhase.OverBending) {
					double amt = op.SimSpringbackLie;
					return Lie.Along(1.0, amt);
				}
				else if (Phase.BeforeBending(op)) return 0;
				return 1;
			}
        }
        /// <summary>
        /// Captures the op's cached status, spans, bounds, pose sheets, mounts and colliders by
        /// reference, and the gauges as clones. The pose sheets' ProcessCS and MappingPt are
        /// recorded separately, since those values live on the sheet objects and Restore writes
        /// them back onto the same sheets.
        /// </summary>
        class BOpState {
            BendOp mOp;
            BendSetup mSetup;
            Point3 mMappingPt;
            EBStatus mStat;
            EBStatus mValid;
            BendOp.EFlags mFlags;
            EBCStatus mCState;
            EBCStatus mCValid;
            DRange[] mXSpans;
            DRange mXFullSpan;
            DRange[] mUnmergedXSpans;
            Bound3 mBound, mBound0, mBound1;
            Bound3 mForeBoundAt0, mForeBoundAt1;
            PoseSheet mZeroPoseSheet, mOnePoseSheet;
            CoordSystem mZeroCS, mOneCS;
            Point3 mZeroMapping, mOneMapping;
            BendMount[] mDieMounts;
            BendMount[] mPunchMounts;
            Collider[] mDieColliders, mPunchColliders, mUnbiasedPunchColliders;
            double[] mPunchColliderBias;
            BendMount[] mPunchesOfInterest, mDiesOfInterest;
            bool[] mUserSidePlanes;
            BGPos[] mBGPos;
            internal BOpState(BendOp op) {
                mOp = op;
                mSetup = op.Setup;
                mMappingPt = op.MappingPt;
                mStat = op.mStat;
                mValid = op.mValid;
                mFlags = op.mFlags;
                mCState = op.mCState;
                mCValid = op.mCValid;
                mXSpans = op.mXSpans!;
                mXFullSpan = op._XFullSpan!;
                mUnmergedXSpans = op.mUnmergedXSpans;
                mSetup = op.mSetup;
                mBound = op._bound!;
                mBound0 = op._boundAt0!;
                mBound1 = op._boundAt1!;
                mZeroPoseSheet = op._zeroPoseSheet!;
                mOnePoseSheet = op._onePoseSheet!;
                if (mZeroPoseSheet != null) {
                    mZeroCS = mZeroPoseSheet.ProcessCS;
                    mZeroMapping = mZeroPoseSheet.MappingPt;
                }
                if (mOnePoseSheet != null) {
                    mOneCS = mOnePoseSheet.ProcessCS;
                    mOneMapping = mOnePoseSheet.MappingPt;
                }
                mDieMounts = op._dieMounts!;
                mPunchMounts = op._punchMounts!;
                mDieColliders = op._dieColliders!;
                mPunchColliders = op._punchColliders!;
                mUnbiasedPunchColliders = op._unbiasedPunchColliders!;
                mPunchColliderBias = op._punchColliderBias!;
                mUserSidePlanes = op._userSidePlanes!;
                mDiesOfInterest = op._diesOfInterest!;
                mPunchesOfInterest = op._punchesOfInterest!;
                mForeBoundAt0 = op._foreBoundAt0!;
                mForeBoundAt1 = op._foreBoundAt1!;
                // Gauges are cloned so later edits to the op's gauges do not alter the snapshot.
                mBGPos = op.Gauges.Select(a => a.Clone()).ToArray();
            }
            internal void Restore() {
                BendOp op = mOp;
                op.Setup = mSetup;
                op.mMappingPt = mMappingPt;
                op.mStat = mStat;
                op.mValid = mValid;
                op.mFlags = mFlags;
                op.mCState = mCState;
                op.mCValid = mCValid;
                op.mXSpans = mXSpans;
                op._XFullSpan = mXFullSpan;
                op.mUnmergedXSpans = mUnmergedXSpans;
                op.mSetup = mSetup;
                op._bound = mBound;
                op._boundAt0 = mBound0;
                op._boundAt1 = mBound1;
                op._foreBoundAt0 = mForeBoundAt0;
                op._foreBoundAt1 = mForeBoundAt1;
                op._zeroPoseSheet = mZeroPoseSheet;
                op._onePoseSheet = mOnePoseSheet;
                // Values that depend on the captured state are reset here: the Y0 shadow is
                // cleared and the maximum pullback set to NaN so each is derived again.
                op._Y0Shadow = null;
				op.mMaxPullback = double.NaN;
				op._dieColliders = op._punchColliders = op._unbiasedPunchColliders = null;
                if (mZeroPoseSheet != null) {
                    mZeroPoseSheet.ProcessCS = mZeroCS;
                    mZeroPoseSheet.MappingPt = mZeroMapping;
                }
                if (mOnePoseSheet != null) {
                    mOnePoseSheet.ProcessCS = mOneCS;
                    mOnePoseSheet.MappingPt = mOneMapping;
                }
                op._dieMounts = mDieMounts;
                op._punchMounts = mPunchMounts;
                op._punchColliders = mPunchColliders;
                op._dieColliders = mDieColliders;
                op._unbiasedPunchColliders = mUnbiasedPunchColliders;
                op._punchColliderBias = mPunchColliderBias;
                op._diesOfInterest = mDiesOfInterest;
                op._punchesOfInterest = mPunchesOfInterest;
                // Copies the saved gauges back into the op's existing gauge objects by index,
                // which needs the op to still have at least as many gauges.
                for (int i = 0; i < mBGPos.Length; ++i) mBGPos[i].CopyTo(mOp.Gauges[i]);
                // Model, flex and pose caches are emptied so they are rebuilt against the restored
                // geometry.
                op._modelColliders.Clear();
                op._modelNonAdjacentColliders.Clear();
                op._bentFlexCollider?.Clear();
                if (op._flexColliders0 != null) {
                    op._flexColliders0.Clear();
                    op._flexColliders1.Clear();
                }
                op._flatFlexColliders = null;
                op._userSidePlanes = mUserSidePlanes;
                op._centPoses.Clear();

                // Routing and part flips are reset; neighbours are reset only when NextOp has a
                // higher and PrevOp a lower sequence number.
                op.mRouting = null;
                op.PartFlip = EHandlingFlip.Unknown;
                if (op.NextOp.SeqNo > op.SeqNo) op.NextOp.PartFlip = EHandlingFlip.Unknown;
                if (op.PrevOp.SeqNo < op.SeqNo) op.PrevOp.PartFlip = EHandlingFlip.Unknown;
            }
        }
    }
}
