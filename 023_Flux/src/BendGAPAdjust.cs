/*
 * Brings the bend radius, K-factor and deduction stored on a part's flexes or flat bendlines into
 * line with the values the chosen bending tools actually produce. Process only runs when
 * NeedsAdjustments finds a mismatch, and it wraps ApplyAdjustments in an undo frame.
 * ApplyAdjustments first settles a strategy through FixStrategy: keep the 3D size, keep the flat
 * size, or make no adjustment. FixStrategy may prompt the user with a table built by GetChanges
 * and Add. The chosen path is Adjust3D or AdjustFlat, after which mapping points and back gauges
 * are repositioned. mFlags is shared state: FixStrategy widens it and ApplyAdjustments reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

#nullable enable

namespace Flux;


internal class BendGAPAdjust
{
  /// <summary>
  /// Set only by GetChanges; Add dereferences it, so Add may only run after GetChanges has built
  /// the grid.
  /// </summary>
  UniformGrid?  mGrid;
  Brush?        mBrush;
  Part          mPart;
  BendTech      mTech;
  EDoFlags      mFlags;
  /// <summary>
  /// Cleared once the user has been prompted, which suppresses the closing warning in
  /// ApplyAdjustments.
  /// </summary>
  bool          mSilent = true;


  public BendGAPAdjust (Part part, EDoFlags flags = 0)
  {
    mPart  = part;
    mTech  = part.BendTech;
    mFlags = flags;

    // A part with a model but no drawing counts as a 3D source, which selects the BendGAP3D
    // setting and preselects the 3D option in the prompt.
    if (mPart.Model != null && mPart.Dwg == null)
      mPart.Info.IsSrc3D = true;
  }


  public void Process ()
  {
    // The flag marks the part for the whole run; the finally clears it on every exit path,
    // including the early returns.
    mPart.Flags |= Part.EFlags.GAPAdjusting;

    try
    {
      if (NeedsAdjustments())
      {
        using (new Undo.Frame(4890.XL()))
        {
          // For a first cut the total punch/die crash penalty is compared before and after
          // adjusting. For example, a sum of 2 rising to 3 sets TryRetooling.
          if ((mFlags & EDoFlags.FirstCut) != 0)
          {
            var sum = mTech.Ops.Sum(a => a.PenaltyPunchDieCrash);
            ApplyAdjustments();
            var sum2 = mTech.Ops.Sum(a => a.PenaltyPunchDieCrash);
            if (sum2 > sum)
            {
              mTech.TryRetooling = true;
              return;
            }
          }
          else
            ApplyAdjustments();
        }
        return;
      }
    }
    finally { mPart.Flags &= ~Part.EFlags.GAPAdjusting; }
  }


  /// <summary>
  /// Doubles are shown with three decimals, so 1.23456 becomes "1.235". Every cell draws its right
  /// and bottom edges; left and top edges are drawn only for the first column and the header row,
  /// so neighbouring cells never double a line.
  /// </summary>
  private void Add(object data, bool left = false, bool top = false)
  {
    if (data is double)
    {
      var value = (double) data;
      data = value.ToString("F3");
    }

    var border = new Border {BorderBrush = mBrush,
                             BorderThickness = Geo.Thk(left ? 0.5 : 0, top ? 0.5 : 0, 0.5, 0.5)};
    var txt = new TextBlock {Text = data.ToString(),  Foreground = mBrush,
                             HorizontalAlignment = HorizontalAlignment.Center,
                             TextAlignment = TextAlignment.Center,
                             Margin = Geo.Thk(8, 1, 8, 1)};
    border.Child = txt;
    mGrid!.Children.Add(border);
  }


  private bool Adjust3D(Dictionary<BendOp, double> bgYShifts)
  {
    // Each flex's restraint width is FlatLength/2 − R·tan(angle/2), captured before the model
    // changes. For example, length 10, radius 2 and angle π/2 give 5 − 2·1 = 3.
    var id2RestraintWidth = new Dictionary<int, double>();

    foreach (var fx in mPart.Model!.Flexes)
      id2RestraintWidth[fx.UID] = (fx.FlatLength/2) - fx.Spine.Radius*Math.Tan(fx.Spine.Angle/2);

    mPart.PrepareToGAPModel();   // prepare 3D flexes

    foreach (var op in mTech.Ops)
    {
      // Every op gets an entry, so later gauge shifting finds a value even for ops left unchanged.
      bgYShifts[op] = 0;

      if (NeedsAdjustment(op))
      {
        mPart.Flags |= Part.EFlags.GAPAdjusted;

        foreach (var fx in op.Flexes)
        {
          // Hem prebends only take over the op's deduction, and bumping ops only get a K-factor
          // derived from their bump steps; their radius is left alone.
          if (op.IsHemPrebend)
          {
            var hem = mTech.Ops.FirstOrDefault(a => a.IsHem && a.Prebend == op);
            fx.Deduction = op.Deduction;
            continue;
          }

          if (op.IsBumping)
          {
            fx.KFactor = Geo.GetBumpingKFactor(fx.Radius, op.EndTurnAngle, fx.Thickness,
                                               op.Deduction, op.BumpSteps);
            continue;
          }

          // Flat bends and flexes with a fixed radius keep their radius, but still receive the
          // tool's K-factor.
          if (!op.IsFlatBend && !fx.IsRadiusFixed)
            fx.Radius = op.ActualRadius;

          fx.KFactor = op.ActualKFactor;

          // 2025-01-27
          if (id2RestraintWidth.TryGetValue(fx.UID, out var oldRestraintWidth))
            bgYShifts[op] = (fx.FlatLength/2) - fx.Spine.Radius*Math.Tan(fx.Spine.Angle/2) - id2RestraintWidth[fx.UID];
        }
      }
    }

    // The cut technology and flat drawing are dropped because they were derived from the flexes
    // before adjustment.
    mPart.CutTech = null;
    mPart.Dwg     = null;
    mPart.Flags  |= Part.EFlags.GAPHonor3D;
    return true;
  }


  private bool AdjustFlat(Dictionary<BendOp, double> bgYShifts)
  {
    // Without a drawing the part is unfolded first; a failed unfold aborts with false so the
    // caller can restore state.
    if (mPart.Dwg == null && mPart.DoUnfold(mFlags | EDoFlags.Quiet).IsBad())
      return false;

    var bends = mPart.Dwg!.Bendlines.ToList();

    // Adjust2022
    foreach (var op in mTech.Ops)
    {
      bgYShifts[op] = 0;

      if (NeedsAdjustment(op))
      {
        mPart.Flags |= Part.EFlags.GAPAdjusted;

        foreach (var bl in bends)
        {
          var fx = bl.PairedFlex;
          if (fx == null || !op.Flexes.Contains(fx))
            continue;

          // The bump count is reset on every matched bendline and set again only for bumping ops.
          bl.BumpCount = 0;

          if (op.IsHemPrebend)
          {
            var hem = mTech.Ops.FirstOrDefault(a => a.IsHem && a.Prebend == op);
            // the deduction migh be lost and so we want to show the original deduction after GAP
            bl.Radius    = (hem?? op).ActualRadius;
            bl.Deduction = op.Deduction;
            continue;
          }

          if (op.IsBumping)
          {
            bl.BumpCount = (short) op.BumpSteps;
            bl.KFactor   = Geo.GetBumpingKFactor(bl.Radius, op.EndTurnAngle, op.Owner.Thickness,
                                                 op.Deduction, op.BumpSteps);
          }
          else
          {
            bl.Radius  = op.ActualRadius;
            bl.KFactor = op.ActualKFactor;
          }
        }
      }
    }

    // Ops are tied to bendlines through each flex's BendlineUID, because the refold below replaces
    // all flexes. A non-positive UID cannot be matched, so the whole flat adjustment fails;
    // bendlines that are not found are dropped.
    var id2bls = new Dictionary<BendOp, E2Bendline[]>();

    foreach (var op in mTech.Ops)    // Adjust2021                 
    {
      var ids = op.Flexes.Select(a => a.BendlineUID).ToArray();

      if (ids.Any(a => a <= 0))
        return false;

      id2bls.Add(op, ids.Select(id => bends.FirstOrDefault(bl => bl.UID == id)).NonNull().ToArray());
    }

    // The old model is discarded and the adjusted drawing is folded again. OriginalBendline2Copy
    // maps each original bendline to the copy used in the fold.
    mPart.Model = null;
    mPart.Dwg.PrepareForCAM(false);

    var OriginalBendline2Copy = new Dictionary<E2Bendline, E2Bendline>();

    if (mPart.DoFoldTo3D(mFlags | EDoFlags.Quiet, OriginalBendline2Copy).IsBad())
      return false;

    mPart.Model!.MarkFlexShared();
    mTech.Model = mPart.Model;

    var opsToFlip = new List<BendOp>();
    var tmpFlexes = new List<E3Flex>();

    // Each op is rebound to the new model's flexes; a bendline with no copy is looked up as
    // itself, and any missing flex aborts.
    foreach (var op in mTech.Ops)
    {
      tmpFlexes.Clear();
      foreach (var bl in id2bls[op])
      {
        if (bl == null)
          return false;

        if (!OriginalBendline2Copy.TryGetValue(bl, out var copyBendline))
          copyBendline = bl;

        var fx = copyBendline.PairedFlex;

        if (fx == null)
          return false;

        if (!tmpFlexes.Contains(fx))
          tmpFlexes.Add(fx);
      }

      if (tmpFlexes.Count == 0)
        return false;

      // An op whose flex count or total XSpans count changed after the refold is queued for a
      // double flip and setup reassignment.
      if (op.Flexes.Length != tmpFlexes.Count ||
          op.Flexes.Sum(a => a.XSpans.Count) != tmpFlexes.Sum(a => a.XSpans.Count))
        opsToFlip.Add(op);

      op.Flexes = tmpFlexes.ToArray();
    }

    foreach (var op in opsToFlip)
    {
      op.DoFlip(false); 
      op.DoFlip(false);
      op.DoAssignSetup(null, -1, false);
    }

    mPart.Flags |= Part.EFlags.GAPHonorFlat;
    return true;
  }


  private void ApplyAdjustments()
  {
    if (!FixStrategy())
      return;

    // Stays true on the 3D path; on the flat path it becomes false when AdjustFlat fails, which
    // skips all gauge work.
    var bChange = true;

    // Earlier strategy flags are cleared so that exactly the branch taken below sets its own flag.
    mPart.Flags &= ~(Part.EFlags.GAPHonor3D | Part.EFlags.GAPHonorFlat | Part.EFlags.GAPNoAdjust);

    var  bgYShifts = new Dictionary<BendOp, double>();
    // Filled only on the flat path: for each op, the mid of its full span plus its mapping X,
    // measured before the refold.
    var  xShifts   = new Dictionary<BendOp, double>();

    if (mFlags.Has(EDoFlags.Honor3DSize))
    {
      mPart.Flags |= Part.EFlags.GAPHonor3D;
      bChange = Adjust3D(bgYShifts);
    }
    else if (mFlags.Has(EDoFlags.HonorFlatSize))
    {
      mPart.Flags |= Part.EFlags.GAPHonorFlat;

      var dwg   = mPart.Dwg;
      var model = mPart.Model;
      // Snapshot of each bendline's bump count, radius and K-factor, so a failed AdjustFlat can be
      // rolled back together with the drawing, model and op flexes.
      var blState = dwg?.Bendlines.ToDictionary(bl => bl, bl => (bl.BumpCount, bl.Radius, bl.KFactor));

      var id2FlexArray = new Dictionary<BendOp, E3Flex[]>();

      foreach (var op in mTech.Ops)
      {
        id2FlexArray[op] = op.Flexes.ToArray();
        xShifts[op] = op.XFullSpan.Mid + op.MappingPt.X;
      }

      //--------- GAP Adjustment ---------------
      if (!(bChange = AdjustFlat(bgYShifts)))
      {
        mPart.Dwg   = dwg;
        mTech.Model = mPart.Model = model;

        if (blState != null)
          foreach (var kv in blState)
          {
            // BumpCount first, as it sets the allowed KFactor range; the deduction follows from
            // radius and KFactor. An unchanged radius is not set, so a default radius stays default.
            kv.Key.BumpCount = kv.Value.BumpCount;
            if (kv.Key.Radius != kv.Value.Radius)
              kv.Key.Radius = kv.Value.Radius;
            kv.Key.KFactor = kv.Value.KFactor;
          }

        foreach (var kv in id2FlexArray)
          kv.Key.Flexes = kv.Value;
      }
    }
    else
    {
      // Reached when FixStrategy returns true without a size strategy, for example after a prompt
      // answer above 2.
      mPart.Flags |= Part.EFlags.GAPNoAdjust;
      return;
    }

    if (bChange)
    {
      var gap2 = new BGPlacer(mTech, false);

      // redoing kfactor/deduction based on new calcs
      mTech.Ops.ForEach(a => a.KFactorChanged(false));

      foreach (var op in mTech.Ops)
      {
        bool bObserved = true;

        if (xShifts.TryGetValue(op, out var xShift))
        {
          // Restores the op's earlier horizontal position. For example, a span that measured 120
          // before and 118.5 after gives a shift of 1.5, which is added to the mapping X; shifts
          // within a tolerance of 1 are left alone.
          var shift = xShift - (op.XFullSpan.Mid + op.MappingPt.X);

          if (!shift.IsZero(1))
            op.SetMappingX(op.MappingPt.X + shift);
        }

        // The Y shift is applied only outside autotooling and for gauges engaged on the plane.
        // Full repositioning then follows only if the shifted gauges are not well placed; every
        // other op is always repositioned.
        if (!mTech.IsAutotooling && bgYShifts.TryGetValue(op, out var bgYShift)  // if (it can be adjusted)
            && op.IsBGPlanarEngaged)   // gauge is positioned possitively when the adjustment happens
        {
          op.Gauges.ForEach(a => a.ShiftY(bgYShift));  // after flat/3d flip
          bObserved = !op.IsBGWellPlaced;
        }

        if (bObserved)
          op.DoPositionGauges(gap2);
      }

      // heuristically done at the very end.
      if (mTech.BMachine.BGXManual)
        new BGPlacer2X(mTech).DoPlace();
      
      // The warning is shown only when no prompt was given, no bulk run is active and the owner is
      // active.
      if (mSilent && !FX.BulkWorkflowRunning && mTech.Owner.IsActive)
        FX.Out(EOut.Warning, 813);

      mTech.Regenerate();  // update tool alignment
    }
  }


  bool FixStrategy()
  {
    // When the caller passed no strategy, one already recorded on the part is reused.
    if (!mFlags.Has(EDoFlags.GAPStrategy) && (mPart.Flags & Part.EFlags.GAPFlags) != 0)
    {
      if (mPart.Flags.HasFlag(Part.EFlags.GAPHonor3D))
        mFlags |= EDoFlags.Honor3DSize;

      if (mPart.Flags.HasFlag(Part.EFlags.GAPHonorFlat))
        mFlags |= EDoFlags.HonorFlatSize;

      if (mPart.Flags.HasFlag(Part.EFlags.GAPNoAdjust))
        mFlags |= EDoFlags.NoGAPAdjust;
    }

    //---------------------------------------------
    // GAP flags in FLags when they are not there
    //--------------------------------------------

    if (!mFlags.Has(EDoFlags.GAPStrategy))
    {
      switch (mPart.Info.IsSrc3D ? mTech.Settings.BendGAP3D : mTech.Settings.BendGAP2D)   // 2025-01-06
      {
        case Sheaf.EGAPStrategy.Keep2D:    mFlags |= EDoFlags.HonorFlatSize; break;
        case Sheaf.EGAPStrategy.Keep3D:    mFlags |= EDoFlags.Honor3DSize;   break;
        case Sheaf.EGAPStrategy.NoAdjust:  mFlags |= EDoFlags.NoGAPAdjust;  break;
      }
    }

    //---------------------------------------------
    // workflow bulk - keep bulk flags
    //--------------------------------------------
    if (!mFlags.Has(EDoFlags.GAPStrategy) && FX.BulkWorkflowRunning)
      mFlags |= FX.BulkWorkflowFlags & EDoFlags.GAPStrategy;

    //---------------------------------------------
    // prompt user
    //---------------------------------------------
    if (!mFlags.Has(EDoFlags.GAPStrategy))
    {
      // Prompting happens whenever a main window exists, even if the caller did not ask for
      // interaction.
      if (BA.MainWin != null)
        mFlags |= EDoFlags.Interactive;

      if (mFlags.Has(EDoFlags.Interactive))
      {
        var hint = 803.XL();
        var options = new List<string>();
        for (var id = 336; id <= 341; id ++) options.Add(id.XL());
        
        // The default choice is index 1 for a 3D source and 0 otherwise. A result of -1 aborts
        // tooling, and only indices 0 to 2 set a strategy.
        int index = Hub.BigChooser.Invoke
          (342.XL(),  hint, options, mPart.Info.IsSrc3D ? 1 : 0, false, GetChanges());

        if (index == -1)
          mPart.Flags |= Part.EFlags.AbortTooling;

        switch (index)
        {
          case 0: mFlags |= EDoFlags.HonorFlatSize; mPart.Flags |= Part.EFlags.GAPHonorFlat; break;
          case 1: mFlags |= EDoFlags.Honor3DSize;   mPart.Flags |= Part.EFlags.GAPHonor3D;   break;
          case 2: mFlags |= EDoFlags.NoGAPAdjust;   mPart.Flags |= Part.EFlags.GAPNoAdjust;  break;
        }

        // The choice is stored for later parts in a bulk run, even when no bulk run is active.
        FX.BulkWorkflowFlags = mFlags & EDoFlags.GAPStrategy;
        mSilent              = false;
      }
      else
      {
        // Without an interface, the part's source decides: a 3D source keeps its 3D size, and a
        // flat source keeps its flat size.
        if (mPart.Info.IsSrc3D)
             mFlags |= EDoFlags.Honor3DSize;
        else mFlags |= EDoFlags.HonorFlatSize;
      }
    }

    //-----------
    // abort toolling
    //-----------
    if ((mPart.Flags & Part.EFlags.AbortTooling) != 0)
      return false;

    // no adjust
    return !mFlags.Has(EDoFlags.NoGAPAdjust);
  }


  private UIElement GetChanges()
  {
    // A new brush is built from the theme color's RGB channels only, so its alpha is fixed at full
    // opacity.
    var bs = Theme.MsgBoxTextColor;

    mBrush = new SolidColorBrush(Color.FromRgb(bs.R, bs.G, bs.B));
    mGrid  = new UniformGrid {HorizontalAlignment = HorizontalAlignment.Left};
    mGrid.Columns = 5;
    mGrid.Rows    = 1;

    Add(805.XL(), true, true);
    Add(806.XL(), false, true);
    Add(807.XL(), false, true);
    Add(808.XL(), false, true);
    Add(811.XL(), false, true);

    // Each op that needs adjustment adds one grid row: sequence number, angle, radius, K-factor
    // and deduction.
    foreach (var op in mTech.Ops)
    {
      if (NeedsAdjustment(op))
      {
        var r  = op.ActualRadius;
        var k  = op.ActualKFactor;
        var d  = op.Deduction;

        if (op.IsBumping)
        {
          r = op.Radius;
          k = Geo.GetBumpingKFactor(op.Radius,  op.EndTurnAngle,  op.Owner.Thickness, op.Deduction, op.BumpSteps);
          d = Geo.GetBendDeduction(op.Radius, op.EndTurnAngle, op.Owner.Thickness, k);
        }

        // The r0, k0 and d0 values hold the tool's values. r, k and d take a flex's differing
        // value, with the last differing flex winning, so cells read "current → after".
        var r0 = r;
        var k0 = k;
        var d0 = d;

        foreach (var fx in op.Flexes)
        {
          if (!fx.Radius.EQ(r0, 0.01))    r = fx.Radius;
          if (!fx.KFactor.EQ(k0, 0.001))  k = fx.KFactor;
          if (!fx.Deduction.EQ(d0, 0.001)) d = fx.Deduction;
        }

        mGrid.Rows ++;
        Add(op.SeqNo + 1, true);
        Add(op.IntAngle.R2D().ToString("F1") + "°");   // IntAngle

        var unit = mPart.Info.Unit;
        // Lengths are converted from millimetres for inch parts; the K-factor has no unit and
        // stays as it is.
        if (unit == EUnit.Inch) { r /= 25.4; r0 /= 25.4; d /= 25.4; d0 /= 25.4; }

        
        if (r.EQ(r0, 0.001))  Add($"{r:F3}");
        else              Add($"{r:F3} → {r0:F3}");

        if (k.EQ(k0))   Add($"{k:F3}");
        else        Add($"{k:F3} → {k0:F3}");

        if (d.EQ(d0, 0.001))  Add($"{d:F3}");
        else              Add($"{d:F3} → {d0:F3}");
      }
    }

    var scrollViewer          = new ScrollViewer();
    scrollViewer.Content      = mGrid;
    scrollViewer.MaxHeight    = 200;
    return scrollViewer;
  }


  /// <summary>
  /// The checks go from cheapest to costliest: part flag, caller flag, tech switch, the configured
  /// strategy for the source type, and finally a per-op comparison.
  /// </summary>
  bool NeedsAdjustments()
  {
    if ((mPart.Flags & Part.EFlags.GAPNoAdjust) != 0)
      return false;

    if ((mFlags & EDoFlags.NoGAPAdjust) != 0)
      return false;

    if (mTech.NoGAPAdjust)
      return false;

    var strategy = mPart.Info.IsSrc3D ? mTech.Settings.BendGAP3D : mTech.Settings.BendGAP2D; // 2025-01-06
    if (strategy == Sheaf.EGAPStrategy.NoAdjust)
      return false;

    return mTech.Ops.Any(a => NeedsAdjustment(a));
  }


  bool NeedsAdjustment(BendOp op)
  {
    // Skipped ops, hems, coining, double-sheet, flat and form bends, and prebends other than hem
    // prebends are never adjusted; an op also needs both a die and a punch mounted.
    if (op.IsSkipped || op.IsHem || op.IsCoining ||
        op.IsDoubleSheet || op.IsFlatBend || op.IsFormBend)
      return false;

    if (op.IsPrebend && !op.IsHemPrebend)
      return false;

    if (op.DieMounts.Length == 0 || op.PunchMounts.Length == 0)
      return false;

    // An op needs adjustment as soon as any flex differs from it: by deduction over 0.01 for hem
    // prebends, by derived K-factor over 0.001 for bumping, and otherwise by K-factor over 0.001
    // or unfixed radius over 0.01.
    foreach (var fx in op.Flexes)
    {
      if (op.IsHemPrebend)
      {
        if (!op.Deduction.EQ(fx.Deduction, 0.01))
          return true;
      }
      else
      if (op.IsBumping)
      {
        var k = Geo.GetBumpingKFactor(fx.Radius, op.EndTurnAngle, fx.Thickness, op.Deduction, op.BumpSteps);

        if (!k.EQ(fx.KFactor, 0.001))
          return true;
      }
      else
      {
        if (!op.ActualKFactor.EQ(fx.KFactor, 0.001))  // 0.001 mm = 0.0000394 in
          return true;

        if (!fx.IsRadiusFixed)
          if (!op.ActualRadius.EQ(fx.Radius, 0.01))
            return true;
      }
    }

    return false;
  }
}
