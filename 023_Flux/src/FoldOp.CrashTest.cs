/*
 * Checks the part and machine for collisions over each simulated crash phase and records every
 * crash as a flag in mStat. For each phase in CPhases whose mask overlaps the requested tests, a
 * pose sheet is built or reused from _poses and made current through SimPoseSheet and CPhase. The
 * entity colliders are then tested against the jaws, blades, gauges, tools, table, rotor and
 * frames in a fixed order. In find-first mode the first hit returns its phase. Otherwise all
 * phases run, and at the end some overbend flags are dropped when the matching plain crash is also
 * set.
 */
using System.Collections.Immutable;
using static Flux.FSimStage;
namespace Flux
{
	/// <summary>
	/// Simulate operation of folding machine
	/// </summary>
	public sealed partial class FoldOp : FSimStage, ISheafSite
	{
		#region CRASH DETECTION

		#region CrashTest

		/// <summary>
		/// Test crashes of moving parts at specified lie values and override lie in story if crash occured
		/// </summary>
		private CrashPhase CrashTest(ECrashTest crashMask, bool findFirstCrash = false)
		{
			// The phase of a crash is returned only when findFirstCrash is true. Every other path
			// falls through to the fixed CrashPhase at the end, including an exception thrown
			// anywhere in the loop, which is caught and ignored. In full-scan mode the caller
			// therefore sees crashes only through mStat.
			try
			{
				// IsRadiusBend is read once here and passed as bumpBend to every ForBlade filter.
				// The upper jaw and ENW tests below read IsRadiusBend again directly.
				var bumpBend = IsRadiusBend;
				// Only a full scan reshapes the mask through MungCrashTestMask; find-first mode
				// uses the caller's mask as given.
				if (!findFirstCrash)
					crashMask = MungCrashTestMask(crashMask);
				var machine = mTech.FMachine;
				for (var i = 0; i < CPhases.Count; i++)
				{
					var cp = CPhases[i];
					// cc holds the tests still pending for this phase and is rebuilt for each
					// phase. Clearing a bit after a crash therefore only skips later checks that
					// test that bit within the same phase, while mStat keeps accumulating across
					// phases. Example: a phase mask of PartPart|BGPart with crashMask PartPart
					// gives cc = PartPart, so only the part-to-part test runs.
					var cc = (cp.Mask & crashMask);
					if (cc == 0) continue;
					// set pose sheet
					if (_poses[i] is null)
					{
						// Pose sheets are built lazily and cached by phase index, so repeated
						// calls reuse them. A lie of exactly zero or one takes the shared
						// ZeroPoseSheet or OnePoseSheet instead of asking Tech for a new sheet.
						var lie = cp.FoldLie;
						if (lie.IsZero()) _poses[i] = ZeroPoseSheet;
						else if (lie.EQ(1)) _poses[i] = OnePoseSheet;
						else _poses[i] = Tech.CreatePoseSheet(SeqNo, lie);
					}
					// The pose sheet and the current phase are set before EntColliders is read.
					// The resulting ecs snapshot is then reused by every test below for this
					// phase.
					SimPoseSheet = _poses[i];
					CPhase = cp;
					var ecs = EntColliders;

					// Blade-against-jaw tests run only for post bends. Each hit sets both the jaw
					// crash bit and the blade crash bit.
					if (IsPostBend)
					{
						if ((cc & ECrashTest.BladeUJ) != 0) // test union jaw with blade
						{
							var ujc = UpperJawCollider;
							// Both blades are tested, and the ZBW check after the loop still runs
							// after a hit, because neither the loop nor that check rechecks cc.
							for (var a = 0; a < 2; a++)
							{
								var b = a == 0 ? BladeCollider : OtherBladeCollider;
								if (Collider.Crash(ujc, b))
								{
									cc &= ~ECrashTest.BladeUJ;
									mStat |= EFStatus.UJawCrash | EFStatus.BladeCrash;
									if (findFirstCrash)
										return cp;
								}
							}
							if (Op.UsesZBWTool 
								&& ZBWColliders.Any(a => Collider.Crash(a, ujc)))
							{
								cc &= ~ECrashTest.BladeUJ;
								mStat |= EFStatus.UJawCrash | EFStatus.BladeCrash;
								if (findFirstCrash)
									return cp;
							}
						}
						if ((cc & ECrashTest.BladeLJ) != 0) // test lower jaw with blade
						{
							var ljc = mTech.FMachine.LowerJaw.Collider;
							for (var a = 0; a < 2; a++)
							{
								var b = a == 0 ? BladeCollider : OtherBladeCollider;
								if (Collider.Crash(ljc, b))
								{
									cc &= ~ECrashTest.BladeLJ;
									mStat |= EFStatus.LJawCrash | EFStatus.BladeCrash;
									if (findFirstCrash)
										return cp;
								}
							}
							if (Op.UsesZBWTool
								&& ZBWColliders.Any(a => Collider.Crash(a, ljc)))
							{
								cc &= ~ECrashTest.BladeLJ;
								mStat |= EFStatus.LJawCrash | EFStatus.BladeCrash;
								if (findFirstCrash)
									return cp;
							}

						}
					}

					if ((cc & ECrashTest.PartPart) != 0) // test internal part crashes
					{
						// Colliders marked for flange A are tested against colliders marked for
						// flange B.
						if (ecs.Where(a => a.ForFlangeA).Select(a => a.Coll)
							.CollidesWith(ecs.Where(a => a.ForFlangeB).Select(a => a.Coll)))
						{
							cc &= ~ECrashTest.PartPart;
							mStat |= EFStatus.PartPartCrash;
							if (findFirstCrash)
								return cp;
						}
					}
					if ((cc & ECrashTest.TablePart) != 0) // test table crashes
					{
						var ps = _simPoseSheet;
						for (var a = 0; a < ps.Entries.Count; a++)
						{
							var ett = ps.Entries[a];
							// Because && binds tighter than ||, a manual move tests every entry.
							// Other phases test only entries that are not moving, not E3Flex and
							// not a shim plane.
							if (cp.IsManualMove || !IsMoving(a) && !(ett.Ent is E3Flex) && !ett.Ent.IsShimPlane)
							{
								var b = ett.Bound;
								// An entry's bound counts as a table crash when it reaches down to
								// Z ≤ -3, back to Y ≤ -164 and forward to at least TableFrontY.
								// For example, ZMin -5, YMin -200 and YMax equal to TableFrontY is
								// a crash, while ZMin -2 is not.
								if (b.ZMin <= -3f && b.YMin <= -164f && b.YMax >= machine.TableFrontY)
								{
									cc &= ~ECrashTest.TablePart;
									mStat |= EFStatus.TableCrash;
									// In a full scan one table hit per phase is enough, so the
									// entry loop stops. In find-first mode the phase is returned.
									if (!findFirstCrash)
										break;
									return cp;
								}
							}
						}
					}
					if ((cc & ECrashTest.BGPart) != 0) // test backgauge crashes
					{
						if (ecs.Where(a => a.ForBG).Select(a => a.Coll).CollidesWith(BGColliders))
						{
							cc &= ~ECrashTest.BGPart;
							mStat |= EFStatus.BGCrash;
							if (findFirstCrash)
								return cp;
						}
						// During Move5 and Recenter the flex colliders are also tested against the
						// backgauge.
						if (cp.Phase == EFPhase.Move5 || cp.Phase == EFPhase.Recenter)
						{
							if (FlexColliders.Select(a => a.Coll).CollidesWith(BGColliders))
							{
								cc &= ~ECrashTest.BGPart;
								mStat |= EFStatus.BGCrash;
								if (findFirstCrash)
									return cp;
							}
						}
					}
					if ((cc & ECrashTest.FGPart) != 0) // test frontgauge crashes
					{
						if (ecs.Where(a => a.ForBG).Select(a => a.Coll).CollidesWith(FGColliders))
						{
							cc &= ~ECrashTest.FGPart;
							mStat |= EFStatus.FGCrash;
							if (findFirstCrash)
								return cp;
						}
					}
					if ((cc & ECrashTest.ZBWFramePart) != 0) // test zbw frame crashes
					{
						if (ecs.Where(a => a.ForBG).Select(a => a.Coll).CollidesWith(ZBWFrameColliders))
						{
							cc &= ~ECrashTest.ZBWFramePart;
							mStat |= EFStatus.ZBWFrameCrash;
							if (findFirstCrash)
								return cp;
						}
					}
					if ((cc & ECrashTest.HornPart) != 0) // test horn crashes
					{
						var hc = HornCollider;
						// When there is no horn collider, the horn test is skipped.
						if (hc != null)
						{
							if (ecs.Select(a => a.Coll).CollidesWith(hc))
							{
								cc &= ~ECrashTest.HornPart;
								mStat |= EFStatus.HornCrash;
								if (findFirstCrash)
									return cp;
							}
						}
					}
					if ((cc & ECrashTest.UJawPart) != 0) // test union jaw crashes
					{
						var ujc = UpperJawCollider;
						// For radius bends, overhanging colliders are tested against the upper jaw
						// in addition to the phase-dependent set chosen by ForUpperJaw.
						if (IsRadiusBend)
						{
							if (ecs.Where(a => a.IsOverhanging).Select(a => a.Coll).CollidesWith(ujc))
							{
								cc &= ~ECrashTest.UJawPart;
								mStat |= EFStatus.UJawCrash;
								if (findFirstCrash)
									return cp;
							}
						}
						if (ecs.Where(a => a.ForUpperJaw(cp.Phase)).Select(a => a.Coll).CollidesWith(ujc))
						{
							cc &= ~ECrashTest.UJawPart;
							// A lie just above one, within 0.001, still counts as a plain crash.
							// For example, lie 1.0005 sets UJawCrash while lie 1.01 sets
							// UJawCrashOverbend; either one ends a find-first search.
							if (cp.Lie > 1.001)
								mStat |= EFStatus.UJawCrashOverbend;
							else
								mStat |= EFStatus.UJawCrash;
							if (findFirstCrash)
								return cp;
						}
						// At zero lie in the Fold phase, the base form colliders are also tested
						// against the upper jaw. In Recenter, every entity collider is tested
						// against it.
						if (cp.Phase == EFPhase.Fold && cp.Lie.IsZero())
						{
							if (BaseFormCollider.Select(a => a.Coll).CollidesWith(ujc))
							{
								cc &= ~ECrashTest.UJawPart;
								mStat |= EFStatus.UJawCrash;
								if (findFirstCrash)
									return cp;
							}
						}
						if (cp.Phase == EFPhase.Recenter)
						{
							if (ecs.Select(a => a.Coll).CollidesWith(ujc))
							{
								cc &= ~ECrashTest.UJawPart;
								mStat |= EFStatus.UJawCrash;
								if (findFirstCrash)
									return cp;
							}						
						}
					}
					if (UsesENWTool && (cc & ECrashTest.ENWPart) != 0) // test ENW crashes
					{
						var enwc = ENWToolCollider;
						// As with the upper jaw, radius bends add the overhanging colliders to the
						// ENW test.
						if (IsRadiusBend)
						{
							if (ecs.Where(a => a.IsOverhanging).Select(a => a.Coll).CollidesWith(enwc))
							{
								cc &= ~ECrashTest.ENWPart;
								mStat |= EFStatus.ENWCrash;
								if (findFirstCrash)
									return cp;
							}
						}
						if (ecs.Where(a => a.ForENW(cp.Phase, cp.Lie)).Select(a => a.Coll).CollidesWith(enwc))
						{
							cc &= ~ECrashTest.ENWPart;
							// A crash beyond lie 1.001 only records the overbend flag and does not
							// end a find-first search. Only the plain ENWCrash returns the phase.
							if (cp.Lie > 1.001)
								mStat |= EFStatus.ENWCrashOverbend;
							else
							{
								mStat |= EFStatus.ENWCrash;
								if (findFirstCrash)
									return cp;
							}
						}
						if (cp.Phase == EFPhase.Fold && cp.Lie.IsZero())
						{
							if (BaseFormCollider.Select(a => a.Coll).CollidesWith(enwc))
							{
								cc &= ~ECrashTest.UJawPart;
								mStat |= EFStatus.UJawCrash;
								if (findFirstCrash)
									return cp;
							}
						}
					}
					if (UsesENWTool && (cc & ECrashTest.ENWPlatePart) != 0) // test ENW crashes
					{
						// Every entity collider is tested against the ENW plate, with the same
						// overbend split as the ENW tool: only a plain plate crash ends a
						// find-first search.
						if (ecs.Select(a => a.Coll).CollidesWith(ENWPlateCollider))
						{
							cc &= ~ECrashTest.ENWPlatePart;
							if (cp.Lie > 1.001)
								mStat |= EFStatus.ENWPlateCrashOverbend;
							else
							{
								mStat |= EFStatus.ENWPlateCrash;
								if (findFirstCrash)
									return cp;
							}
						}
					}
					if ((cc & ECrashTest.BladePart) != 0) // test blade crashes
					{
						// Blade A is tested in every phase except FoldSecondHalf, and blade B only
						// in the listed phases or during manual moves. The ForBlade filter
						// receives the phase, the lie and bumpBend.
						for (var a = 0; a < 2; a++)
						{
							var b = false;
							if (a == 0) // blade A cant touch part during second half of fold cycle
							{
								b = cp.Phase != EFPhase.FoldSecondHalf;
							}
							if (a == 1) // blade B cant touch part during first half of fold cycle (except sec. front has part in gripper)
							{
								b = cp.Phase == EFPhase.OtherBladeTouch
									|| cp.Phase == EFPhase.ScanACB
									|| cp.Phase == EFPhase.FoldSecondHalf
									|| cp.Phase == EFPhase.GripInAtSideEnd
									|| cp.Phase == EFPhase.JawOpenForENWIn
									|| cp.Phase == EFPhase.JawOpenForENWOut
									|| cp.IsManualMove;
							}
							if (b)
							{
								var blade = a == 0 ? BladeCollider : OtherBladeCollider;                                                            
								if (ecs.Where(c => c.ForBlade(cp.Phase, cp.Lie, bumpBend))
									.Select(c => c.Coll)
									.CollidesWith(blade))
								{
									cc &= ~ECrashTest.BladePart;
									mStat |= EFStatus.BladeCrash;
									if (findFirstCrash)
										return cp;
								}
							}
						}
					}
					// The blade loop above clears BladePart on a hit. This extra blade B test,
					// against all entity colliders, therefore runs only when the ZBW tool is used,
					// no blade crash was found above in this phase, and the phase is not
					// FoldSecondHalf.
					if (UsesZBWTool && (cc & ECrashTest.BladePart) != 0 && cp.Phase != EFPhase.FoldSecondHalf) // test blade crashes (blade B test only)
					{
						var bb = OtherBladeCollider;
						if (ecs.Select(a => a.Coll).CollidesWith(bb))
						{
							cc &= ~ECrashTest.BladePart;
							mStat |= EFStatus.BladeCrash;
							if (findFirstCrash)
								return cp;
						}
					}
					if ((cc & ECrashTest.LJawPart) != 0) // test lower jaw crashes
					{
						var ljc = mTech.FMachine.LowerJaw.Collider;
						// Colliders are chosen by ForLowerJaw from the phase and lie. A crash
						// beyond lie 1.001 is recorded as an overbend, and both kinds end a
						// find-first search.
						if (ecs.Where(a => a.ForLowerJaw(cp.Phase, cp.Lie)).Select(a => a.Coll).CollidesWith(ljc))
						{
							cc &= ~ECrashTest.LJawPart;
							if (cp.Lie > 1.001)
								mStat |= EFStatus.LJawCrashOverbend;
							else mStat |= EFStatus.LJawCrash;
							if (findFirstCrash)
								return cp;
						}
					}
					if ((cc & ECrashTest.CFramePart) != 0) // test cframe crashes
					{
						if (ecs.Where(a => a.ForCFrame).Select(a => a.Coll).CollidesWith(CFrameCollider))
						{
							cc &= ~ECrashTest.CFramePart;
							mStat |= EFStatus.CFrameCrash;
							if (findFirstCrash)
								return cp;
						}
					}
					if ((cc & ECrashTest.ZBWGauging) != 0) // test zbw gauging crashes with front gauges
					{
						{
							// ForBG colliders are tested against both the ZBW tool and the ZBW
							// frame. Either hit sets the same ZBWGaugingCrash flag.
							if (ecs.Where(a => a.ForBG).Select(a => a.Coll).CollidesWith(ZBWColliders))
							{
								cc &= ~ECrashTest.ZBWGauging;
								mStat |= EFStatus.ZBWGaugingCrash;
								if (findFirstCrash)
									return cp;
							}
							if (ecs.Where(a => a.ForBG).Select(a => a.Coll).CollidesWith(ZBWFrameColliders))
							{
								cc &= ~ECrashTest.ZBWGauging;
								mStat |= EFStatus.ZBWGaugingCrash;
								if (findFirstCrash)
									return cp;
							}
						}
					}
					if (UsesZBWTool && (cc & ECrashTest.ZBWPart) != 0) // test zbw blade and zbw gauging parts crashes
					{
						// Colliders selected by ForZBW are tested against ZBWColliders, and
						// colliders selected by ForOtherZBW against OtherZBWCollider. Both report
						// ZBWBladeCrash.
						if (ecs.Where(a => a.ForZBW).Select(a => a.Coll).CollidesWith(ZBWColliders))
						{
							cc &= ~ECrashTest.ZBWPart;
							mStat |= EFStatus.ZBWBladeCrash;
							if (findFirstCrash)
								return cp;
						}
						if (ecs.Where(a => a.ForOtherZBW).Select(a => a.Coll).CollidesWith(OtherZBWCollider))
						{
							cc &= ~ECrashTest.ZBWPart;
							mStat |= EFStatus.ZBWBladeCrash;
							if (findFirstCrash)
								return cp;
						}
					}
					if ((cc & ECrashTest.GripLJ) != 0) // test enw and lj crashes with gripper
					{
						var og = ErrGripperOverrun;
						// The GripLJ bit is cleared before the check, and no mStat flag is set
						// here. The block only decides whether a find-first search stops, which
						// happens when ErrGripLJCrash, ErrGripUJCrash or ErrGripENWCrash is true.
						cc &= ~ECrashTest.GripLJ;
						if (ErrGripLJCrash || ErrGripUJCrash || ErrGripENWCrash)
						{
							if (findFirstCrash)
								return cp;
						}
					}
					if ((cc & ECrashTest.GripENW2) != 0) // test ENW crashes with gripper
					{
						// The ENW tool is tested against the gripper only when the ENW tool is
						// used; otherwise GripENW2 is never flagged.
						if (UsesENWTool && Collider.Crash(ENWToolCollider, GripperCollider))
						{
							cc &= ~ECrashTest.GripENW2;
							mStat |= EFStatus.GripENWCrash2;
							if (findFirstCrash)
								return cp;
						}
					}
					if ((cc & ECrashTest.GripperPart) != 0) // test gripper joint crashes
					{
						// Gripper joint crashes come from the section's GripperPartCrash values;
						// any true entry counts as a crash.
						if (mSection.GripperPartCrash.AnyTrue())
						{
							cc &= ~ECrashTest.GripperPart;
							mStat |= EFStatus.GripperCrash;
							if (findFirstCrash)
								return cp;
						}
					}
					if ((cc & ECrashTest.RotorPart) != 0) // test rotor crashes
					{
						// The rotor is tested first against the entity colliders and then against
						// the flex colliders. Both hits report RotorCrash.
						if (ecs.Select(a => a.Coll).CollidesWith(RotorCollider))
						{
							cc &= ~ECrashTest.RotorPart;
							mStat |= EFStatus.RotorCrash;
							if (findFirstCrash)
								return cp;
						}
						var fc = FlexColliders;
						if (fc.Select(a => a.Coll).CollidesWith(RotorCollider))
						{
							cc &= ~ECrashTest.RotorPart;
							mStat |= EFStatus.RotorCrash;
							if (findFirstCrash)
								return cp;
						}
					}
					if ((cc & ECrashTest.RFramePart) != 0) // test rotor frame crashes
					{
						// Every entity collider is tested against the rotor frame.
						if (ecs.Select(a => a.Coll).CollidesWith(RFrameCollider))
						{
							cc &= ~ECrashTest.RFramePart;
							mStat |= EFStatus.RFrameCrash;
							if (findFirstCrash)
								return cp;
						}
					}
				}
				// This step is reached after a full scan, or in find-first mode when nothing was
				// returned. Each of these blocks keeps only its listed flags and clears every
				// other bit. The lists differ in one overbend flag: ENWPlateCrash drops
				// ENWPlateCrashOverbend, UJawCrash drops UJawCrashOverbend, and LJawCrash drops
				// LJawCrashOverbend.
				if ((mStat & EFStatus.ENWPlateCrash) != 0) // erase less important faults if more important ones have occured
				{
					mStat &= EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash | EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash | EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort;
				}
				// For example, UJawCrash from one phase and UJawCrashOverbend from another leave
				// only UJawCrash.
				if ((mStat & EFStatus.UJawCrash) != 0) // erase less important faults if more important ones have occured
				{
					mStat &= EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash | EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash | EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort;
				}
				if ((mStat & EFStatus.ENWPlateCrash) != 0) // erase less important faults if more important ones have occured
				{
					mStat &= EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash | EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash | EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort;
				}
				// With LJawCrash present, the list omits LJawCrashOverbend, so the overbend
				// variant of a lower jaw crash is erased.
				if ((mStat & EFStatus.LJawCrash) != 0) // erase less important faults if more important ones have occured
				{
					mStat &= EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash | EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash | EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort;
				}
			}
			catch (Exception)
			{
			}
			// This fixed phase is returned after a full scan, after a find-first search that found
			// nothing, or after a caught exception. It is Fold with lie .01 and all tests,
			// whatever crashes were recorded.
			return new CrashPhase(this, EFPhase.Fold, .01, ECrashTest.All);
		}
		#endregion
		#endregion
	}
}
