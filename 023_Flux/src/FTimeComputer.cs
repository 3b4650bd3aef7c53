/*
 * Estimates a fold program's cycle time. It walks every section and op of a FoldTech and emits a
 * tagged timing event for each machine action: references, rotations, bends, blade and tool
 * changes, and unloading. It then prices these events with the machine's per-action TimingDict.
 * GetRawTiming builds the event list through the private add, which merges consecutive repeats.
 * GetSummary and GetTotal each rerun GetRawTiming and multiply each count by its unit time;
 * GetSummary groups the results by the hundreds of the tag value, and GetTotal sums everything.
 */
namespace Flux;

using Flux.Internal;

public class FTimeComputer {
  /// <summary>
  /// One timing event. Index is (section number + 1) × 100 for section-level actions, or the op's
  /// SeqNo + 1 inside ops. Count is how many units of Tag the event costs.
  /// </summary>
  public struct Datum { public int Index; public EFTime Tag; public int Count; }

  public static List<Datum> GetRawTiming(FoldTech tech) {
    var tL = double.NaN;
    var tR = double.NaN;
    var res = new List<Datum>();

    // Two NaN positions count as equal, because NaN compares unequal to itself; any other pair
    // goes through EQ.
    var same = (double a, double b) => a.IsNaN() && b.IsNaN() || a.EQ(b);

    #region INVOKE
    // blade holds the last fold direction: -1 for down, 1 for up, 0 before any fold. enw, core, tL
    // and tR carry over between ops and between sections; zbw is reset for each section.
    int blade = 0, index = 0;
    var enw = tech.AllOpsUseENW;
    var core = false;
    var rotary = tech.Rotary;

    var hasCRotor = tech.FMachine.HasCTypeRotor;

    void add0(EFTime key) => add(key, ref index, res);
    void add1(EFTime key, int n) => add(key, ref index, res, n);

    foreach (var (sect, j) in tech.Sections.Numbered()) {
      // Section-level events use index 100, 200, … for sections 0, 1, …. A skipped section still
      // sets the index but adds nothing.
      index = (j + 1) * 100;
      if (sect.IsSkipped) continue;

      var start = sect.PrevSide == null;
      var end = sect.NextSide == null;
      var startSplit = sect.StartsWithSplit;

      var zbw = -1;

      if (rotary) {
        // In a rotary job, only a first section that doesn't begin with a split is charged a
        // reference (ErgoCenter, BGReference, or FGReference plus an optional Regrip). Later
        // sections may instead pay for a recenter.
        if (start && !startSplit) {
          if (hasCRotor) {                         
            if (tech.ErgoCentering.Enabled) {
              add0(EFTime.ErgoCenter);
            } else
              add0(EFTime.BGReference);
          } else {
            add0(EFTime.FGReference);

            if (tech.Loading.UseRearPliers(false))
              add0(EFTime.Regrip);
          }
        } else if (sect.DoRecenter) {
          add0(EFTime.Recenter);
        }
      } else {
        // Without the rotary option, every section, including the first, pays a BGReference.
        add0(EFTime.BGReference);
      }

      if (!start) {
        if (rotary) {
          // For a section that starts with a split, a rotation is charged only on a machine with a
          // C-type rotor.
          if (!startSplit | hasCRotor) {
            if (sect.UseInterCenter) {
              add0(EFTime.Rotor3Stage);
            } else if (sect.NeedsTwoRotations) {
              add0(EFTime.Rotor2Stage);
            } else {
              add0(EFTime.RotorRotate);
            }
          }
          if (hasCRotor) {
            // An extra regrip is charged when the centering outline's diagonal reaches 1500, when
            // the rotation centre differs, or when the rotor doesn't hold the part.
            if (tech.Centering.Outline0.Bound.Diagonal >= 1500 || sect.RotCenterDifferent || !sect.HoldWithRotor)
              add0(EFTime.RotorX3Regrip);
          }
        } else {
          if (sect.NeedsOverturn) {
            add0(EFTime.PartFlip);
          }
          add0(EFTime.PartRotate);
        }
      }

      foreach (var op in sect.Ops) {
        var first = op == sect.Ops[0];
        var last = op == sect.Ops.Final();
        // From here on, events carry the op's SeqNo + 1. This index is kept for the section's
        // closing events after the loop.
        index = op.SeqNo + 1;

        var dir = op.IsDownFold ? -1 : 1;
        // A blade change is charged when an op that doesn't start a section folds in a different
        // direction from the previous op, e.g. an up fold (1) after a down fold (-1).
        if (!op.IsSectionStart && blade != dir) {
          add0(EFTime.BladeXChange);
        }

        // handle bumping as a separate op.
        if (op.IsRadiusBend) {
          // Radius bends are charged once per bump step, through the count overload.
          add1(EFTime.Bumping, op.BumpStepCount);
        } else {
          if (op.IsDownFold) {
            if (op.UsesENWForPreBend)
              add0(EFTime.ENWPrebend);
            if (op.IsTwoPhaseFold)
              add0(EFTime.DownBendAcute);
            else 
              add0(EFTime.DownBend);
          } else {
            if (op.IsTwoPhaseFold)
              add0(EFTime.UpBendAcute);
            else
              add0(EFTime.UpBend);
          }

          if (op.UseTwoStrokesForAirGap)
            add0(op.IsDownFold ? EFTime.DowntoolUse : EFTime.UptoolUse);

          if (op.IsTwoBladeFold) {
            blade = -dir;
            add0(EFTime.BladeXChange);
          }
        }

        if (op.UsesACB) add0(EFTime.ACBMeasure);

        blade = dir;
        if (op.IsHem) {
          if (op.IsDownFold) {
            add0(EFTime.DownHem);
          } else {
            add0(op.IsSectionStart ? EFTime.UphemSetback : EFTime.UphemNoSetback);
          }

          if (op.IsHeelHem) {
            add0(EFTime.AdjustBend);
          }
        }

        var rotScrib = rotary && first;
        // ENW time is charged only when the tool is newly needed. The previous op must not have
        // used it (at the very start, this means not all ops use ENW), and the op must not be the
        // first of a rotary section.
        if (!enw && op.UsesENWTool && !rotScrib)
          add0(EFTime.ENW);

        if (op.NewCore) {
          add0(EFTime.NewCore);
          core = true;
        }

        foreach (var step in op.Steps) { 
          if (step is FSSplitPack && !hasCRotor) {
            add0(EFTime.SplitPack);
          } else if (step is FSHornMove) {
            add0(EFTime.HornExpand);
          } else if (step is FSPartBladeAvoid) {
            add0(EFTime.HiddenBend);
          }
        }

        var newblade = op.UsesZBWTool ? op.ZBWBladeSide : -1;
        // Switching blade side, or taking the tool on or off, costs an insert. On the same side, a
        // move is charged only when either position differs. Because zbw starts at -1 in each
        // section, the first ZBW op of a section always pays an insert.
        if (zbw != newblade) {
          // this includes zbw going to none
          add0(EFTime.ZBWInsert);
        } else if (zbw >= 0) {
          if (!same(op.ZBWLeft, tL) || !same(op.ZBWRight, tR)) {
            add0(EFTime.ZBWMove);
          }
        }

        enw = op.UsesENWTool;
        zbw = newblade;
        tL = op.ZBWLeft;
        tR = op.ZBWRight;
      }
        
      if (rotary) {
        if (end) {
          if (tech.UsingKB40) {
            add0(EFTime.AutomaticLoadUnload);
          } else {
            add0(EFTime.PartDeposit);
          }
          // core is never reset, so once any op has needed a new core, every later final section
          // also charges NewCore.
          if (core)
            add0(EFTime.NewCore);

          // Extraction is charged when the folded part reaches more than 0.1 below the sheet. With
          // a thickness of 2, that means a ZMin under -2.1.
          if (sect.FoldedBound.ZMin < -tech.Thickness - 0.1)
            add0(EFTime.NegativeExtraction);
        }
      } else {                                  // rotobend
        if (sect.NeedsManualExtract)
          add0(EFTime.ManualExtract);
      }
    }
    #endregion

    return res;
  }

  static void add(EFTime key, ref int index, List<Datum> res) => add(key, ref index, res, 1);

  static void add(EFTime key, ref int index, List<Datum> res, int n) {
    // Merging happens only with the last entry. Adjacent events with the same index and tag add n
    // to its count, while repeats separated by another event stay separate.
    if (res.Count > 0) {
      var last = res.Final();
      if (last.Index == index && last.Tag == key) {
        // Datum is a struct, so last is a copy and must be written back into the list.
        last.Count += n;
        res[^1] = last;
        return;
      }
    }

    res.Add(new() { Index = index, Tag = key, Count = n});
  }
  
  public static Dictionary<EFTime, float> GetSummary(FoldTech tech) {
    var raw = GetRawTiming(tech);
    var catTime = tech.FMachine.TimingDict;
    var tagsTimes = new Dictionary<EFTime, float>();

    foreach (var datum in raw) {
      var key = datum.Tag;
      var fPer = catTime[key];
      var fTotal = fPer * datum.Count;

      var key2 = (int) key;
          // Rounds the tag value down to its hundred to form the category. For example, a tag of
          // 305 with unit time 2 and count 3 adds 6 to bucket 300.
          key2 -= key2 % 100;

      // For a new bucket, TryGetValue leaves fValue at 0, so the first amount starts from zero.
      tagsTimes.TryGetValue((EFTime)key2, out var fValue);
      tagsTimes[(EFTime)key2] = fValue + fTotal;
    }

    return tagsTimes;
  }

  /// <summary>
  /// Prices events the same way as GetSummary, but without grouping; an empty event list gives 0.
  /// </summary>
  public static float GetTotal(FoldTech tech) {
    var total = 0f;
    var raw = GetRawTiming(tech);
    var catTime = tech.FMachine.TimingDict;

    foreach (var datum in raw) {
      var fPer = catTime[datum.Tag];
      var fTotal = fPer * datum.Count;
      total += fTotal;
    }

    return total;
  }
}
