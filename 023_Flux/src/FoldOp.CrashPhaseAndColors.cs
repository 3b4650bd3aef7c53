/*
 * Works out which machine parts and workpiece entities collide at a given fold phase and position,
 * and records the result as red flags and per-entity collision marks. SetCollisionColors is the
 * main path: it looks up the crash tests for the phase in TestsByPhase, builds a CrashPhase and
 * pose sheet, then runs each enabled test against colliders taken from the lazily built properties
 * at the end. Those collider properties place machine geometry from _cPhase, so CPhase and the
 * pose sheet are set before any of them is read. MungCrashTestMask shares mStat and mValid and
 * trims a test mask to the tests not yet validated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Flux.Hula;
namespace Flux;

public sealed partial class FoldOp : FSimStage, ISheafSite
{
  /// <summary>
  /// Returns the phase and lie of the crash found for the requested tests, or null when nullOK is
  /// set and the result sits at the Fold phase with a lie matching 0.01 under EQ.
  /// </summary>
  public Tuple<EFPhase, double> GetCrashPhase(ECrashTest crash, bool nullOK = false) {
    // Bits outside ECrashTest.All are dropped before the mask is handed to CrashTest.
    ECrashTest mask = crash & ECrashTest.All;
    CrashPhase cp = CrashTest(mask, true);
    if (nullOK && cp.Phase == EFPhase.Fold && cp.Lie.EQ(0.01)) {
      return null;
    }
    // The phase returned comes from cp.Step, not cp.Phase, so it can differ from the phase tested
    // in the null check above.
    return Tuple.Create(cp.Step.Phase, cp.Lie);
  }
  /// <summary>
  /// Places every machine collider at the current simulation frame and returns them all in one
  /// list, with the entity colliders first.
  /// </summary>
  public IEnumerable<Collider> GetEntireCrashStage() {
    CrashPhase cp = new(this, mTech.SimFrame.Step.Phase, mTech.SimFrame.Lie, ECrashTest.All);
    // The pose sheet and CPhase are set before any collider property below is read, because those
    // properties position geometry from the current crash phase.
    SimPoseSheet = Tech.CreatePoseSheet(SeqNo, cp.FoldLie);
    CPhase = cp;
    List<Collider> retn = [];
    retn.AddRange(EntColliders.Select(a => a.Coll));
    retn.Add(UpperJawCollider);
    retn.Add(ENWToolCollider);
    retn.Add(ENWPlateCollider);
    retn.AddRange(ZBWFrameColliders);
    retn.AddRange(ZBWColliders);
    retn.AddRange(FGColliders);
    retn.Add(BladeCollider);
    retn.Add(OtherBladeCollider);
    retn.AddRange(BGColliders);
    retn.Add(RotorCollider);
    retn.Add(RFrameCollider);
    return retn;
  }
  /// <summary>
  /// Trims a crash-test mask against mValid and resets the matching status bits in mStat, so each
  /// test is done once until its valid bit is cleared elsewhere.
  /// </summary>
  ECrashTest MungCrashTestMask(ECrashTest mask) {
    // drop tests already validated, otherwise clear their status and mark them valid
    void Update(EFStatus stat) {
      // EFStatus and ECrashTest values are compared as raw ulong bits, so a status only counts
      // here when it shares bits with the requested mask.
      if (((ulong)mask & (ulong)stat) == 0) {
        return;
      }
      // Already validated: the test is removed from the returned mask. For example, if mValid
      // holds BGCrash, the mask comes back without the BGCrash bits.
      if ((mValid & stat) != 0) {
        mask &= (ECrashTest)~(ulong)stat;
        return;
      }
      // Not yet validated: the old crash result is cleared and the status is marked valid, and the
      // test stays in the mask.
      mStat &= ~stat;
      mValid |= stat;
    }
    // Same as Update, but it also clears and validates a companion status (the overbend variant)
    // along with the main one.
    void Update2(EFStatus stat, EFStatus clear) {
      if (((ulong)mask & (ulong)stat) == 0) {
        return;
      }
      if ((mValid & stat) != 0) {
        mask &= (ECrashTest)~(ulong)stat;
        return;
      }
      mStat &= ~(clear | stat);
      mValid |= clear | stat;
    }
    Update(EFStatus.PartPartCrash);
    Update(EFStatus.BGCrash);
    Update(EFStatus.FGCrash);
    Update2(EFStatus.UJawCrash, EFStatus.UJawCrashOverbend);
    Update2(EFStatus.LJawCrash, EFStatus.LJawCrashOverbend);
    Update2(EFStatus.ENWCrash, EFStatus.ENWCrashOverbend);
    Update2(EFStatus.ENWPlateCrash, EFStatus.ENWPlateCrashOverbend);
    Update(EFStatus.BladeCrash);
    Update(EFStatus.CFrameCrash);
    Update(EFStatus.RotorCrash);
    Update(EFStatus.RFrameCrash);
    Update(EFStatus.GripperCrash);
    Update(EFStatus.ZBWBladeCrash);
    Update(EFStatus.ZBWFrameCrash);
    Update(EFStatus.ZBWGaugingCrash);
    Update(EFStatus.TableCrash);
    Update(EFStatus.GripENWCrash2);
    Update(EFStatus.HornCrash);
    return mask;
  }
  /// <summary>
  /// Runs every crash test enabled for the phase against the colliders at this lie, marks colliding
  /// entities, and sets the red flags on the simulation mechanism. Any exception is caught and
  /// ignored, so flags set before it stay as they were.
  /// </summary>
  public override void SetCollisionColors(EFPhase phase, double lie) {
    try {
      // A skipped operation only clears the entity collision marks and leaves the mechanism flags
      // as they were.
      if (IsSkipped) {
        mTech.Ents.ForEach(a => a.IsColliding = false);
        return;
      }
      bool bumpBend = IsRadiusBend;
      // A phase missing from the table leaves mask at zero, so no masked test runs, but the
      // gripper checks below still do.
      TestsByPhase.TryGetValue(phase, out ECrashTest mask);
      FoldMachine m = mTech.FMachine;
      bool isRot = m.Rotary;
      // Gauging pulls in the ZBW-or-frame tests, and a small second Z-bend then removes them
      // again, so IsSmallZBend2 wins over gauging.
      if ((mask & ECrashTest.ZBWGauging) != 0) {
        mask |= ECrashTest.ZBWOrFrame;
      }
      if (IsSmallZBend2) {
        mask &= ~ECrashTest.ZBWOrFrame;
      }
      // set up the pose sheet and colliders in the crash test
      CrashPhase cp = new(this, phase, lie, ECrashTest.All);
      SimPoseSheet = Tech.CreatePoseSheet(SeqNo, cp.FoldLie);
      CPhase = cp;
      EntCollider[] cols = EntColliders;
      // ents is indexed by each collider's Index, and the loop over Tech.Ents below assumes that
      // it also matches the entity order.
      bool[] ents = new bool[cols.Length];
      // part/part
      if ((mask & ECrashTest.PartPart) != 0) {
        // Only pairs with one collider on flange A and the other on flange B are tested, so the
        // two sides of a pair both turn red.
        foreach (EntCollider ea in cols.Where(a => a.ForFlangeA)) {
          foreach (EntCollider eb in cols.Where(a => a.ForFlangeB)) {
            if (Collider.Crash(ea.Coll, eb.Coll, false)) {
              ents[ea.Index] = ents[eb.Index] = true;
            }
          }
        }
      }
      // part/table
      bool tableCrash = false;
      if ((mask & ECrashTest.TablePart) != 0) {
        for (int i = 0; i < cols.Length; i++) {
          // The pose-sheet entries are read by the same index i as the colliders, so both arrays
          // must be in the same entity order.
          PoseSheet.Entry ps = _simPoseSheet.Entries[i];
          // shim planes don't crash, and any moving entites
          if (ps.Ent is E3Flex || ps.Ent.IsShimPlane) continue;
          if (IsMoving(i)) continue;
          // ignore any part not below the effective table
          Bound3 b = ps.Bound;
          // An entity counts as resting on the table only when its bound reaches below Z -3, below
          // Y -1 and past the table front. A part with ZMin -2 is skipped.
          if (b.ZMin > -3 || b.YMin > -1 || b.YMax < m.TableFrontY) {
            continue;
          }
          ents[i] = true;
          tableCrash = true;
        }
      }
      // part/bg
      bool[] bg = [false, false];
      if ((mask & ECrashTest.BGPart) != 0) {
        Collider[] bgColls = BGColliders;
        // a fixed blank gauge
        foreach (EntCollider ea in cols) {
          for (int i = 0; i < bgColls.Length; i++) {
            if (ea.ForBG && Collider.Crash(ea.Coll, bgColls[i], false)) {
              ents[ea.Index] = bg[i] = true; 
            }
          }
        }
        // or a moving df flange
        if (phase == EFPhase.Insert || phase == EFPhase.Recenter) {
          EntCollider[] f = FlexColliders;
          foreach (EntCollider ec in f) {
            for (int i = 0; i < bgColls.Length; i++) {
              if (Collider.Crash(ec.Coll, bgColls[i], false)) {
                ents[ec.Index] = bg[i] = true;
              }
            }
          }
        }
      }
      // part/fg
      bool[] fg = [false, false];
      if ((mask & ECrashTest.FGPart) != 0) {
        Collider[] fgColls = FGColliders;
        foreach (EntCollider ea in cols) {
          for (int i = 0; i < fgColls.Length; i++) {
            if (ea.ForBG && Collider.Crash(ea.Coll, fgColls[i], false)) {
              ents[ea.Index] = fg[i] = true;
            }
          }
        }
      }
      // part/UJ
      bool ujc = false;
      if ((mask & ECrashTest.UJawPart) != 0) {
        Collider cjCol = UpperJawCollider;
        // The entity filter takes the crash phase, so which entities meet the upper jaw depends on
        // the phase.
        foreach (EntCollider ea in cols.Where(a => a.ForUpperJaw(cp.Phase))) {
          if (Collider.Crash(ea.Coll, cjCol, false)) {
            ents[ea.Index] = ujc = true;
          }
        }
        // In the Fold phase the base form colliders are also tested against the upper jaw.
        if (phase == EFPhase.Fold) {
          foreach (FormCollider ec in BaseFormCollider) {
            if (Collider.Crash(ec.Coll, cjCol, false)) {
              ents[ec.Index] = ujc = true;
            }
          }
        }
      }
      // part/LJ
      bool ljc = false;
      if ((mask & ECrashTest.LJawPart) != 0) {
        Collider cjCol = mTech.FMachine.LowerJaw.Collider;
        foreach (EntCollider ea in cols.Where(a => a.ForLowerJaw(cp.Phase,cp.Lie))) {
          if (Collider.Crash(ea.Coll, cjCol, false)) {
            ents[ea.Index] = ljc = true;
          }
        }
      }
      // part/enw
      bool enwc = false, enwpc = false, enwgc = false;
      // ENW tests run only when the operation uses the ENW tool, even if the phase mask asks for
      // them.
      if (UsesENWTool && (mask & ECrashTest.ENWPart) != 0) {
        Collider enwCol = ENWToolCollider;
        foreach (EntCollider ea in cols.Where(a => a.ForENW(cp.Phase, cp.Lie))) {
          if (Collider.Crash(ea.Coll, enwCol, false)) {
            ents[ea.Index] = enwc = true;
          }
        }
        if (phase == EFPhase.Fold) {
          foreach (FormCollider ec in BaseFormCollider) {
            if (Collider.Crash(ec.Coll, enwCol, false)) {
              ents[ec.Index] = enwc = true;
            }
          }
        }
      }
      // part/ENW plate
      if (UsesENWTool && (mask & ECrashTest.ENWPlatePart) != 0) {
        Collider enwpCol = ENWPlateCollider;
        foreach (EntCollider ea in cols) {
          if (Collider.Crash(ea.Coll, enwpCol, false)) {
            ents[ea.Index] = enwpc = true;
          }
        }
      }
      // grip/enw
      if (UsesENWTool && (mask & ECrashTest.GripENW2) != 0) {
        // A tool-against-gripper hit marks no entity; it only turns the ENW tool and gripper red.
        if (Collider.Crash(ENWToolCollider, GripperCollider, false)) {
          enwc = enwgc = true;
        }
      }
      // part/blade
      bool bc = false, ofts = false, cfrmc = false;
      if ((mask & ECrashTest.BladePart) != 0) {
        // Pass x = 0 tests the lead blade (BladeCollider) and x = 1 the other blade.
        for (int x = 0; x < 2; ++x) {
          // When exclude is true the blade of this pass is tested. Outside FoldSecondHalf only
          // pass 0 is set by the first term, and inside it only pass 1; the listed phases and
          // manual moves turn on both.
          bool exclude = ((phase == EFPhase.FoldSecondHalf) == (x == 1)) ||
                          phase == EFPhase.ScanACB ||
                          phase == EFPhase.GripperOut ||
                          phase == EFPhase.JawOpenForENWIn ||
                          phase == EFPhase.JawOpenForENWOut ||
                          cp.IsManualMove;
          // With the ZBW tool in the Fold phase, or at GripInAtSideEnd, both blades are tested.
          if ((UsesZBWTool && phase == EFPhase.Fold) ||
              phase == EFPhase.GripInAtSideEnd) exclude = true;
          if (exclude) {
            Collider ocol = x == 0 ? BladeCollider : OtherBladeCollider;
            foreach (EntCollider ea in cols.Where(a => a.ForBlade(cp.Phase, cp.Lie, bumpBend))) {
              if (Collider.Crash(ea.Coll, ocol, false)) {
                ents[ea.Index] = true;
                if (x == 0) bc = true;
                else ofts = true;
              }
            }
          }
        }
      }
      // part/cframe
      if ((mask & ECrashTest.CFramePart) != 0) {
        Collider cfrmCol = CFrameCollider;
        foreach (EntCollider ea in cols.Where(a => a.ForCFrame)) {
          if (Collider.Crash(ea.Coll, cfrmCol, false)) {
            ents[ea.Index] = cfrmc = true;
          }
        }
      }
      // blade/cj
      bool bujc = false, uljc = false, ljbc = false, bljc = false, uuljc = false, buljc = false;
      // For manual moves, the jaws are tested against both blades and the ZBW colliders directly,
      // with no entity involved; the results only colour machine parts.
      if (cp.IsManualMove) {
        if ((mask & (ECrashTest.PartPart | ECrashTest.UJawPart | ECrashTest.RFramePart)) != 0) {
          Collider ujawCol = UpperJawCollider;
          Collider ljawCol = mTech.FMachine.LowerJaw.Collider;
          uljc = Collider.Crash(ujawCol, BladeCollider, false);
          ljbc = Collider.Crash(ljawCol, BladeCollider, false);
          uuljc = Collider.Crash(ujawCol, OtherBladeCollider, false);
          buljc = Collider.Crash(ljawCol, OtherBladeCollider, false);
          // zbw/jaw
          if (Op.UsesZBWTool) {
            bujc = ZBWColliders.Any(a => Collider.Crash(a, ujawCol, false));
            bljc = ZBWColliders.Any(a => Collider.Crash(a, ljawCol, false));
          }
        }
      }
      // frame/zbw
      bool fzbwc = false;
      if ((mask & ECrashTest.ZBWFramePart) != 0) {
        foreach (EntCollider ea in cols) {
          foreach (Collider z in ZBWFrameColliders) {
            if (ea.ForBG && Collider.Crash(ea.Coll, z, false)) {
              ents[ea.Index] = fzbwc = true;
            }
          }
        }
      }
      // zbw/part
      bool zbwc = false;
      if ((mask & ECrashTest.ZBWPart) != 0) {
        foreach (EntCollider ea in cols) {
          foreach (Collider z in ZBWColliders) {
            if (ea.ForZBW && Collider.Crash(ea.Coll, z, false)) {
              ents[ea.Index] = zbwc = true;
            }
          }
        }
        Collider oz = OtherZBWCollider;
        foreach (EntCollider ea in cols) {
          if (ea.ForOtherZBW && Collider.Crash(ea.Coll, oz, false)) {
            ents[ea.Index] = zbwc = true;
          }
        }
      }
      // gripper & any overtravel
      bool gripc = mTech.DoesGripperOvertravel(_cPhase.Step, _cPhase.Lie, out bool jrc, out bool jlc, out bool hitChute);
      bool applyGrip = true;
      // n is the position of the current phase in Steps, used to decide whether the section-level
      // gripper crashes apply here.
      int n = Steps.IndexOf(a => a.Phase == phase);
      if (IsSectionStart) {
        // At a section start the gripper crashes are ignored for steps before the Fold step.
        if (n < Steps.IndexOf(a => a.Phase == EFPhase.Fold)) {
          applyGrip = false;
        }
      }
      // at fold end check the extractions for any crash w/gripper
      if (IsSectionEnd && n > Steps.IndexOf(a => a.Phase == (Section.NeedsManualExtract ? EFPhase.ManualAxisMove4 : EFPhase.ExtractRouteMove))) {
        applyGrip = false;
      }
      if (applyGrip) {
        // any part in gripper area along the way
        bool[] gripc2 = Section.GripperPartCrash;
        for (int i = 0; i < cols.Length; i++) {
          if (gripc2[i]) {
            ents[i] = enwgc = true;
          }
        }
      }
      // part/rotor
      bool rc = false, rfc = false;
      // The rotor and rotor-frame tests run only on a rotary machine. The flex colliders are also
      // tested against the rotor.
      if ((mask & ECrashTest.RotorPart) != 0 && isRot) {
        Collider rotColl = RotorCollider;
        foreach (EntCollider ea in cols) {
          if (Collider.Crash(ea.Coll, rotColl, false)) {
            ents[ea.Index] = rc = true; 
          }
        }
        EntCollider[] f = FlexColliders;
        foreach (EntCollider ea in f) {
          if (Collider.Crash(ea.Coll, rotColl, false)) {
            ents[ea.Index] = rc = true;
          }
        }
      }
      // part/rframe
      if ((mask & ECrashTest.RFramePart) != 0 && isRot) {
        Collider rotColl = RFrameCollider;
        foreach (EntCollider ea in cols) {
          if (Collider.Crash(ea.Coll, rotColl, false)) {
            ents[ea.Index] = rfc = true;
          }
        }
      }
      // issue colors
      bool anyC = ents.AnyTrue() || bg[0] || bg[1] || ujc || enwc || enwpc || bc || tableCrash || 
                  zbwc || ofts || gripc || enwgc || jrc || jlc || rc || rfc;
      mTech.FrameColliding = anyC;
      for (int i = 0; i < ents.Length; i++) {
        Tech.Ents[i].IsColliding = ents[i];
      }
      FoldMechanism mech = Tech.SimMechanism;
      mech.CFrameRed = cfrmc;
      // A ZBW frame hit turns both blank gauges red, since the frame is not tied to one gauge.
      mech.BG0Red = bg[0] || fzbwc;
      mech.BG1Red = bg[1] || fzbwc;
      mech.FG0Red = fg[0];
      mech.FG1Red = fg[1];
      // The upper jaw turns red from its own entity crash, the overtravel jaw flag, or the
      // manual-move jaw tests.
      mech.UpperJawRed = ujc || jlc || bujc || uljc || uuljc; // with ent crash
      mech.LowerJawRed = jrc || ljc || bljc || ljbc || buljc;
      mech.GripperRed = gripc || enwgc || jrc || jlc || hitChute;
      mech.ENWToolRed = enwc || hitChute;
      mech.ENWPlateRed = enwpc;
      mech.ENWGuideRed = enwpc;
      mech.RotorRed = rc;
      mech.RFrameRed = rfc;
      // The lead blade (bc) is the upper blade on a down fold and the lower blade otherwise,
      // matching the blade chosen in BladeCollider.
      if (IsDownFold) {
        mech.LowerBladeRed = ofts || uuljc || buljc;
        mech.UpperBladeRed = bc || uljc || ljbc;
      } else {
        mech.UpperBladeRed = ofts || uuljc || buljc;
        mech.LowerBladeRed = bc || uljc || ljbc;
      }
      mech.TableRed = tableCrash;
      mech.ZBWRed = zbwc || fzbwc || bujc;
    }
    catch (Exception) {
    }
  }
  /// <summary>
  /// Maps each phase to the crash tests it needs and is built on first read. Phases missing from
  /// the table get no masked tests.
  /// </summary>
  static Dictionary<EFPhase, ECrashTest> TestsByPhase {
    get {
      if (sTestsByPhase == null) {
        sTestsByPhase = new Dictionary<EFPhase, ECrashTest>() {
          { EFPhase.Insert,                     ECrashTest.BGPart | ECrashTest.FGPart | ECrashTest.ZBWGauging },
          { EFPhase.ErgoCentering,              ECrashTest.BGPart | ECrashTest.ZBWGauging }, 
          { EFPhase.Recenter,                   ECrashTest.BGPart | ECrashTest.UJawPart | ECrashTest.ZBWGauging | ECrashTest.ZBWFramePart },
          { EFPhase.RearPlierGrip,              ECrashTest.FGPart },
          { EFPhase.BGRetract,                  ECrashTest.BGPart | ECrashTest.FGPart | ECrashTest.ENWPart | ECrashTest.ZBWGauging | ECrashTest.TablePart },
          { EFPhase.GripperBackForGaugeRetract, ECrashTest.ZBWGauging },

          { EFPhase.BladeTouch,                 ECrashTest.BladePart | ECrashTest.ZBWPart | ECrashTest.TablePart },
          { EFPhase.Fold,                       ECrashTest.PartPart | ECrashTest.BGPart | ECrashTest.UJawPart | ECrashTest.LJawPart | ECrashTest.ENWPart | ECrashTest.ENWPlatePart | ECrashTest.BladePart | ECrashTest.CFramePart | ECrashTest.ZBWPart | ECrashTest.TablePart | ECrashTest.ZBWFramePart },
          { EFPhase.BladeLiftAfterBend,         ECrashTest.ZBWFramePart},
          { EFPhase.FoldSecondHalf,             ECrashTest.UJawPart | ECrashTest.LJawPart | ECrashTest.ENWPart | ECrashTest.ENWPlatePart | ECrashTest.BladePart | ECrashTest.CFramePart | ECrashTest.ZBWPart | ECrashTest.TablePart },
          { EFPhase.FoldSecondHalfXFeed,        ECrashTest.UJawPart | ECrashTest.LJawPart | ECrashTest.ENWPart | ECrashTest.ENWPlatePart | ECrashTest.BladePart | ECrashTest.CFramePart | ECrashTest.ZBWPart | ECrashTest.TablePart },
          { EFPhase.BladeRetract,               ECrashTest.UJawPart | ECrashTest.LJawPart | ECrashTest.ENWPart | ECrashTest.ENWPlatePart | ECrashTest.TablePart },
          { EFPhase.OtherBladeRetract,          ECrashTest.UJawPart | ECrashTest.LJawPart | ECrashTest.ENWPart | ECrashTest.ENWPlatePart | ECrashTest.TablePart },

          // ========= ZBW ========
          { EFPhase.PartBladeAvoid,             ECrashTest.UJawPart | ECrashTest.ENWPart | ECrashTest.ENWPlatePart | ECrashTest.BladePart | ECrashTest.TablePart },
          { EFPhase.ZBWBladeSlideReposition,    ECrashTest.ZBWFramePart },
          { EFPhase.ZBWBladeSlideEngage,        ECrashTest.ZBWOrFrame },
          { EFPhase.ZBWBladeSlideDisengage,     ECrashTest.ZBWOrFrame },

          // ========= off-line, data only for simulation ========
          { EFPhase.JawOpenForENWIn,            ECrashTest.BladePart },
          { EFPhase.JawOpenForENWOut,           ECrashTest.BladePart },
          { EFPhase.JawClamp,                   ECrashTest.UJawPart | ECrashTest.ENWPart },
          { EFPhase.GripperGrip,                ECrashTest.GripENW2 },
          { EFPhase.GripInAtSideEnd,            ECrashTest.UJawPart | ECrashTest.ENWPart | ECrashTest.ENWPlatePart | ECrashTest.BladePart },
          { EFPhase.GripInToFolding,            ECrashTest.ENWPart | ECrashTest.ZBWPart },
          { EFPhase.GripInToClearJaw,           ECrashTest.UJawPart | ECrashTest.ENWPart | ECrashTest.ENWPlatePart },
          { EFPhase.GripperOut,                 ECrashTest.UJawPart | ECrashTest.BladePart | ECrashTest.RFramePart },
          { EFPhase.GripOutForHem,              ECrashTest.LJawPart },
          { EFPhase.JawOpenExtractRoute,        ECrashTest.UJawPart | ECrashTest.ENWPart },
          { EFPhase.ENWPrebend,                 ECrashTest.ENWPart },
          { EFPhase.JawOpenBladeFixed,          ECrashTest.UJawPart | ECrashTest.ENWPart },
          { EFPhase.JawUngrip,                  ECrashTest.UJawPart | ECrashTest.ENWPart },
          { EFPhase.Extricate,                  ECrashTest.UJawPart | ECrashTest.ENWPart },
          { EFPhase.Extricate1,                 ECrashTest.UJawPart | ECrashTest.ENWPart },
          { EFPhase.Extricate2,                 ECrashTest.UJawPart | ECrashTest.ENWPart },
          { EFPhase.JawToHemOpen,               ECrashTest.UJawPart },
          { EFPhase.JawToHemClose,              ECrashTest.UJawPart },
          { EFPhase.PartRotate,                 ECrashTest.RotorPart | ECrashTest.RFramePart },
          { EFPhase.PrepareForACB,              ECrashTest.ZBWFramePart },
          { EFPhase.BeginACB,                   ECrashTest.ZBWFramePart },
          { EFPhase.ScanACB,                    ECrashTest.BladePart | ECrashTest.ZBWFramePart },
        };
        // all manual
        for (EFPhase i = EFPhase.ManualAxisMove1; i <= EFPhase.ROBOReturnFromEnd; ++i) {
          sTestsByPhase.Add(i, ECrashTest.PartPart | ECrashTest.UJawPart | ECrashTest.LJawPart | ECrashTest.BladePart | ECrashTest.CFramePart | ECrashTest.GripLJ | ECrashTest.GripUJ | ECrashTest.RotorPart | ECrashTest.RFramePart);
        }
      }
      return sTestsByPhase;
    }
  }
  /// <summary>
  /// Marks the windward and leeward entities of each flex that lie wholly on one side of Y = 0, and
  /// fills _overhang as a side effect. Both arrays are rebuilt when the entity count changes.
  /// </summary>
  bool[] AdjacentPlanes {
    get {
      if (_adjacentPlanes == null || _adjacentPlanes.Length != Tech.Ents.Length) {
        _adjacentPlanes = new bool[Tech.Ents.Length];
        _overhang = new bool[Tech.Ents.Length];
        PoseSheet ps = ZeroPoseSheet;
        bool hasOverhang = false;
        // If any flex has wing length 2 or 3 above 0.1, every windward and leeward entity of every
        // flex is marked as overhang.
        foreach (E3Flex f in _flexes) {
          double[] wls = f.WingLengths;
          if (wls[2] > 0.1 || wls[3] > 0.1) {
            hasOverhang = true;
          }
        }
        foreach (E3Flex f in _flexes) {
          foreach (E3Thick e in f.Windward.Concat(f.Leeward)) {
            Bound3 b = ps[e].Bound;
            int idx = Tech.Ents.IndexOf(e);
            // The product of YMin and YMax is not negative when the bound does not cross Y = 0.
            // YMin -5 with YMax -1 gives 5, which is adjacent, while YMin -2 with YMax 3 gives -6,
            // which is not. Entities missing from Tech.Ents are skipped.
            if (b.YMin * b.YMax >= 0 && idx != -1) {
              _adjacentPlanes[idx] = true;
            }
            if (hasOverhang && idx != -1) {
              _overhang[idx] = true;
            }
          }
        }
      }
      return _adjacentPlanes;
    }
  }
  /// <summary>
  /// The operation other that the current operation's blade.
  /// </summary>
  Collider OtherBladeCollider {
    get {
      // Built once from _cPhase and reused while the field stays non-null.
      if (_otherBladeCollider == null) {
        FoldMachine m = mTech.FMachine;
        // The other blade is the lower blade on a down fold and the upper blade otherwise, the
        // opposite of BladeCollider.
        FoldMachine.BladeData dm = IsDownFold ? m.LowerBlade : m.UpperBlade;
        Flux.Internal.FoldStep fs = _cPhase.Step;
        Vector3 v = (Vector3)fs.BladePos(_cPhase.Lie);
        if (IsDownFold) {
          v.Z -= 0.5;
        } else {
          // On an up fold it sits above the blade gap. With blade Z 10 and gap 2 it lands at Z
          // 12.5; on a down fold it drops to 9.5. Y gets 0.5 plus YShiftForCrash.
          v.Z += m.BladeGapZ + 0.5;
        }
        v.Y += 0.5 + YShiftForCrash;
        // The collider length comes from the table length cut down to an int.
        _otherBladeCollider = dm.GetCollider((int)m.TableLength).Xformed(v);
      }
      return _otherBladeCollider;
    }
  }
  /// <summary>
  /// The machine c-frame collider.
  /// </summary>
  Collider CFrameCollider {
    get {
      // Built once and moved to the blade position of the current step and lie.
      if (_cframeCollider == null) {
        FoldMachine m = mTech.FMachine;
        Point3 bp = _cPhase.Step.BladePos(_cPhase.Lie);
        _cframeCollider = m.CFrame.Collider.Xformed(bp);
      }
      return _cframeCollider;
    }
  }
  /// <summary>
  /// The machine rotor frame collider.
  /// </summary>
  Collider RFrameCollider {
    get {
      // Not cached. On a C-type rotor it follows the rotor position with X forced to 0; otherwise
      // the machine's collider is used unmoved.
      Collider retn = mTech.FMachine.RFrameCollider;
      if (mTech.FMachine.HasCTypeRotor) {
        Point3 bp = _cPhase.Step.Rotor(_cPhase.Lie).WithX(0);
        return retn.Xformed(bp);
      }
      return retn;
    }
  }
  /// <summary>
  /// The machine rotor collider.
  /// </summary>
  Collider RotorCollider {
    get {
      FoldMachine m = mTech.FMachine;
      // Non-rotary machines get an empty collider, so rotor tests find nothing.
      if (!m.Rotary) 
        return Collider.Empty;
      Point3 rp = _cPhase.Step.Rotor(_cPhase.Lie);
      // move out to the wall - same as mech
      rp.X = 0;
      // The rotor is kept above the sheet. With thickness 1 and rotor Z 0.5, Z becomes 1.1.
      rp.Z = Math.Max(rp.Z, mTech.Thickness + 0.1); // move up away from the part
      return m.RotorCollider.Xformed(rp);
    }
  }
  /// <summary>
  /// The lead blade collider - always the current operation's blade.
  /// </summary>
  Collider BladeCollider {
    get {
      // Built once and reused. A down fold uses the upper blade lifted by the blade gap plus 0.1,
      // and an up fold uses the lower blade dropped by 0.1.
      if (_bladeCollider == null) {
        FoldMachine m = mTech.FMachine;
        FoldMachine.BladeData dm = IsDownFold ? m.UpperBlade : m.LowerBlade;
        Flux.Internal.FoldStep fs = _cPhase.Step;
        Vector3 v = (Vector3)fs.BladePos(_cPhase.Lie);
        if (IsDownFold) {
          v.Z += m.BladeGapZ + 0.1;
        } else {
          v.Z -= 0.1;
        }
        v.Y += YShiftForCrash;
        _bladeCollider = dm.GetCollider((int)m.TableLength).Xformed(v);
      }
      return _bladeCollider;
    }
  }
  /// <summary>
  /// The machine z-bend gauge collider.
  /// </summary>
  Collider[] ZBWColliders {
    get {
      if (_zbwBladeColliders == null) {
        // Four slots start empty: slots 0 and 2 go to gauge 0 and slots 1 and 3 to gauge 1.
        _zbwBladeColliders = BA.MakeArray(Collider.Empty, 4);
        Flux.Internal.FoldStep fs = _cPhase.Step;
        Point2[] bg = fs.BGaugePos(_cPhase.Lie);
        // With no gauge positions the four empty colliders are cached and returned, so ZBW tests
        // find nothing.
        if (bg == null) {
          return _zbwBladeColliders;
        }
        Point3 bp = fs.BladePos(_cPhase.Lie);
        // The gauges sit 0.1 above the blade position on a down fold and 0.1 below it otherwise.
        bp.Z += 0.1 * (IsDownFold ? 1 : -1);
        bool mRot = this.Tech.Rotary;
        Vector3 v0 = Geo.V3(bg[0].X, bp.Y, bp.Z);
        Vector3 v1 = Geo.V3(bg[1].X, bp.Y, bp.Z);
        if (mRot) {
          int vsb = fs.ZBWVisible(_cPhase.Lie);
          // On a rotary machine a gauge is hidden, by setting its X to NaN, when neither of its
          // bits is set. With vsb = 2, 2 & 5 is 0, so gauge 0 is hidden, and 2 & 10 is 2, so gauge
          // 1 is kept.
          if ((vsb & 5) == 0) {
            v0.X = double.NaN;
          }
          if ((vsb & 10) == 0) {
            v1.X = double.NaN;
          }
        }
        // A hidden gauge leaves its two slots as Collider.Empty.
        if (!v0.X.IsNaN()) {
          _zbwBladeColliders[0] = mTech.ZBWBladeColliders[0].Xformed(v0);
          _zbwBladeColliders[2] = mTech.ZBWBladeColliders[2].Xformed(v0);
        } 
        if (!v1.X.IsNaN()) {
          _zbwBladeColliders[1] = mTech.ZBWBladeColliders[1].Xformed(v1);
          _zbwBladeColliders[3] = mTech.ZBWBladeColliders[3].Xformed(v1);
        }
      }
      return _zbwBladeColliders;
    }
  }
}
