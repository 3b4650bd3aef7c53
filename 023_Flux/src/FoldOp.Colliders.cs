/*
 * Builds the colliders that crash checks of one fold operation use at the current crash phase:
 * back and front gauges, ZBW frame and blades, ENW tool and plate, gripper, base forms, part
 * entities and flexes. Setting CPhase picks the step and lie and throws away or marks dirty nearly
 * every cached collider, so each getter rebuilds lazily for the new phase. CPhases builds the list
 * of phases to test once, and on every read it sizes or clears the matching _poses array. Entity
 * colliders also depend on SimPoseSheet, whose setter marks them dirty only when the sheet's Rung
 * changes. Jaw minders are created for a new core or a first operation; otherwise they are shared
 * with the previous operation.
 */
#nullable disable
using System;

#nullable enable

namespace Flux
{
  public sealed partial class FoldOp : FSimStage, ISheafSite
  {
    /// <summary>
    /// Left and right ZBW frame colliders, placed at each back-gauge X with the blade's Y and Z.
    /// They are rebuilt on every get, and only the two-slot array is reused. With no back-gauge
    /// positions the shared FX.NoColliders is returned.
    /// </summary>
    private Collider[] ZBWFrameColliders
    {
      get
      {
        Flux.Internal.FoldStep step = this._cPhase.Step;
        Point2[] po = step.BGaugePos(this._cPhase.Lie);
        if (po == null)
          return FX.NoColliders;
        if (this._zbwFrameColliders == null)
          this._zbwFrameColliders = new Collider[2];
        // Resets both slots first, so a side that is skipped below stays Empty rather than keeping
        // the previous phase's collider.
        this._zbwFrameColliders[0] = this._zbwFrameColliders[1] = Collider.Empty;
        Point3 bladePos = step.BladePos(this._cPhase.Lie);
        int zbwVisible = step.ZBWVisible(this._cPhase.Lie);
        for (int index = 0; index < 2; ++index)
        {
          Vector3 gaugeBladePos = Geo.V3(po[index].X, bladePos.Y, bladePos.Z);
          // A NaN gauge X means that side has no position. On a rotary machine, a zero ZBWVisible
          // leaves both sides empty.
          if (!gaugeBladePos.X.IsNaN() && (!this.mTech.Rotary || zbwVisible != 0))
            this._zbwFrameColliders[index] = this.mTech.FMachine.ZBWFrameColliders[index].Xformed(gaugeBladePos);
        }
        return this._zbwFrameColliders;
      }
    }

    /// <summary>
    /// Other ZBW blade colliders, concatenated per side at each back-gauge X. Down folds use blade
    /// colliders 0 and 1, other folds use 2 and 3. The result is cached until the CPhase setter
    /// resets it to null.
    /// </summary>
    private Collider OtherZBWCollider
    {
      get
      {
        if (this._otherZBWCollider == null)
        {
          // Caches Empty when no ZBW tool is used, so later gets return at once.
          if (!this.UsesZBWTool)
            return this._otherZBWCollider = Collider.Empty;
          Flux.Internal.FoldStep step = this._cPhase.Step;
          Point3 bladePos = step.BladePos(this._cPhase.Lie);
          Point2[] po = step.BGaugePos(this._cPhase.Lie);
          // The left blade needs both a real ZBWLeft and back-gauge positions. It is placed at the
          // first gauge's X.
          if (!this.ZBWLeft.IsNaN() && po != null)
          {
            Vector3 gaugeBladePos = Geo.V3(po[0].X, bladePos.Y, bladePos.Z);
            if (this.IsDownFold)
              Collider.Concat(ref this._otherZBWCollider, this.mTech.ZBWBladeColliders[0].Xformed(gaugeBladePos));
            else
              Collider.Concat(ref this._otherZBWCollider, this.mTech.ZBWBladeColliders[2].Xformed(gaugeBladePos));
          }
          if (!this.ZBWRight.IsNaN() && po != null)
          {
            Vector3 gaugeBladePos = Geo.V3(po[1].X, bladePos.Y, bladePos.Z);
            if (this.IsDownFold)
              Collider.Concat(ref this._otherZBWCollider, this.mTech.ZBWBladeColliders[1].Xformed(gaugeBladePos));
            else
              Collider.Concat(ref this._otherZBWCollider, this.mTech.ZBWBladeColliders[3].Xformed(gaugeBladePos));
          }
        }
        return this._otherZBWCollider;
      }
    }

    /// <summary>
    /// Forming colliders of stationary planes in the zero pose sheet that lie flat in the base
    /// slab. Each keeps its entry index. The array is built once and is not reset by the CPhase
    /// setter.
    /// </summary>
    private FoldOp.FormCollider[] BaseFormCollider
    {
      get
      {
        if (this._baseForms == null)
        {
          System.Collections.Generic.List<FoldOp.FormCollider> formColliderList = null;
          PoseSheet zeroPoseSheet = this.ZeroPoseSheet;
          for (int entryIndex = 0; entryIndex < zeroPoseSheet.Entries.Count; ++entryIndex)
          {
            PoseSheet.Entry entry = zeroPoseSheet.Entries[entryIndex];
            if (entry.Ent is E3Plane plane && !plane.FormingCollider.IsEmpty && !this.IsMoving(entryIndex))
            {
              Vector3 thickDir = plane.ThickVector.Normalized() * entry.XfmToMC;
              // Keeps only planes whose normalized thickness direction, in machine coordinates, is
              // almost parallel to Z. For example z = -1 passes and z = 0.7 is skipped.
              if (!(Math.Abs(thickDir.Z) < 0.999999))
              {
                Point3 center = plane.CenterPoint * entry.XfmToMC;
                // The plane's center must lie within the sheet thickness, with a 0.001 margin on
                // both sides. With Thickness 1.5, a center at Z 0.75 passes and one at Z 3 is
                // skipped.
                if (center.Z.Between(-0.001, this.Thickness + 0.001))
                {
                  if (formColliderList == null)
                    formColliderList = new System.Collections.Generic.List<FoldOp.FormCollider>();
                  FoldOp.FormCollider formCollider = new FoldOp.FormCollider(new Collider(plane.FormingCollider, entry.XfmToMC), entryIndex);
                  formColliderList.Add(formCollider);
                }
              }
            }
          }
          // An empty result becomes FormCollider.None rather than null, so the scan is not
          // repeated on the next get.
          this._baseForms = formColliderList == null ? FoldOp.FormCollider.None : formColliderList.ToArray();
        }
        return this._baseForms;
      }
    }

    /// <summary>
    /// Back-gauge finger colliders for the current phase. The CPhase setter clears the slots, and a
    /// null slot 0 triggers a rebuild. The rebuild poses the shared CheckMechanism and then reads
    /// its colliders, so the joints must be set before the colliders are read.
    /// </summary>
    private Collider[] BGColliders
    {
      get
      {
        Flux.Internal.FoldStep step = this._cPhase.Step;
        Point2[] po = step.BGaugePos(this._cPhase.Lie);
        if (po == null)
          return FX.NoColliders;
        if (this._bgColliders == null)
          this._bgColliders = new Collider[2];
        if (this._bgColliders[0] == null)
        {
          float bgxslack = this.Settings.BGXSlack;
          FoldMechanism checkMechanism = this.mTech.CheckMechanism;
          // Slack widens the gauges outward. With gauge X values 100 and 300 and BGXSlack 2, BG0
          // is set to 98 and BG1 to 302.
          checkMechanism.BG0.JValue = po[0].X - bgxslack;
          checkMechanism.BG1.JValue = po[1].X + bgxslack;
          checkMechanism.BG0Y.JValue = po[0].Y;
          checkMechanism.BG1Y.JValue = po[1].Y;
          Point3 bladePos = step.BladePos(this._cPhase.Lie);
          // The blade joint gets the same Y shift that EntColliders applies to the part, so gauges
          // and part stay aligned.
          checkMechanism.BladeY.JValue = bladePos.Y + this.YShiftForCrash;
          checkMechanism.BladeZ.JValue = bladePos.Z;
          this._bgColliders[0] = this._bgColliders[1] = Collider.Empty;
          // A side whose gauge X is NaN keeps the Empty set just above.
          if (!po[0].X.IsNaN())
            this._bgColliders[0] = checkMechanism.BG0Y.Collider;
          if (!po[1].X.IsNaN())
            this._bgColliders[1] = checkMechanism.BG1Y.Collider;
        }
        return this._bgColliders;
      }
    }

    /// <summary>
    /// Switching the phase to test. Cached colliders are cleared or marked dirty here so that every
    /// getter rebuilds for the new step and lie. BaseFormCollider and OtherBladeCollider's siblings
    /// outside this list keep their values.
    /// </summary>
    private FoldOp.CrashPhase CPhase
    {
      set
      {
        this._cPhase = value;
        // Clears the slots rather than dropping the arrays, so BGColliders and FGColliders see a
        // null slot 0 and rebuild while the arrays are reused.
        this._bgColliders.Clear<Collider>();
        this._fgColliders.Clear<Collider>();
        // Entity and flex colliders are flagged dirty rather than discarded, so their arrays
        // persist and each entry is rebuilt on the next get.
        if (this._entColliders != null)
          ((System.Collections.Generic.IEnumerable<FoldOp.EntCollider>) this._entColliders).ForEach<FoldOp.EntCollider>((System.Action<FoldOp.EntCollider>) (a => a.IsDirty = true));
        if (this._flexColliders != null)
          ((System.Collections.Generic.IEnumerable<FoldOp.EntCollider>) this._flexColliders).ForEach<FoldOp.EntCollider>((System.Action<FoldOp.EntCollider>) (a => a.IsDirty = true));
        this._bladeCollider = (Collider) null;
        this._otherBladeCollider = (Collider) null;
        this._otherZBWCollider = (Collider) null;
        this._zbwBladeColliders = (Collider[]) null;
        this._cframeCollider = (Collider) null;
        this._zbwFrameColliders = (Collider[]) null;
        this._enwToolCollider = this._enwPlateCollider = this._gripperCollider = (Collider) null;
      }
    }

    /// <summary>
    /// The list of crash phases to test, each a phase, a lie and a set of ECrashTest flags. The
    /// list is built once while _cPhasesValid is false, and a phase is only added when it has a
    /// step, except for the directly added Fold entries.
    /// </summary>
    private System.Collections.Generic.List<FoldOp.CrashPhase> CPhases
    {
      get
      {
        // Lies are given as percent strings, so "25,50,75" adds phases at lies 0.25, 0.5 and 0.75.
        // Phases with no step are skipped.
        void AddX(EFPhase phase, FoldOp.ECrashTest tests, string lies)
        {
          if (this[phase] == null)
            return;
          foreach (string lie in lies.Split(',', StringSplitOptions.None))
            this._cPhases.Add(new FoldOp.CrashPhase(this, phase, (double) lie.ToInt() / 100.0, tests));
        }

        if (!this._cPhasesValid)
        {
          this._cPhasesValid = true;
          this._cPhases.Clear();
          bool rotary = this.mTech.Rotary;
          // The full test set used for the finished fold at lie 1.0.
          FoldOp.ECrashTest tests1 = FoldOp.ECrashTest.PartPart | FoldOp.ECrashTest.UJawPart | FoldOp.ECrashTest.LJawPart | FoldOp.ECrashTest.ENWPart | FoldOp.ECrashTest.ENWPlatePart | FoldOp.ECrashTest.BladePart | FoldOp.ECrashTest.CFramePart | FoldOp.ECrashTest.ZBWPart | FoldOp.ECrashTest.ZBWFramePart | FoldOp.ECrashTest.GripperPart | FoldOp.ECrashTest.GripLJ | FoldOp.ECrashTest.GripENW2 | FoldOp.ECrashTest.RotorPart | FoldOp.ECrashTest.RFramePart;
          if (this.IsPostBend)
          {
            EFPhase phase = EFPhase.ManualAxisMove1;
            int index = 0;
            // Post-bend manual moves use consecutive EFPhase values starting at ManualAxisMove1,
            // one for each manual step. Each is tested with all checks.
            while (index < this.Op.ManualSteps.Count)
            {
              AddX(phase, FoldOp.ECrashTest.All, "2,5,10,15,20,35,50,75,100");
              ++index;
              ++phase;
            }
          }
          if (this.IsSmallZBend2)
            tests1 &= ~FoldOp.ECrashTest.BladePart;
          if (this.UsesZBWTool)
            tests1 |= FoldOp.ECrashTest.ZBWFramePart;
          this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.Fold, 1.0, tests1));
          // The test set for lies 0 and 0.5 adds TablePart and leaves out part-against-part
          // checks.
          FoldOp.ECrashTest tests2 = FoldOp.ECrashTest.UJawPart | FoldOp.ECrashTest.LJawPart | FoldOp.ECrashTest.ENWPart | FoldOp.ECrashTest.ENWPlatePart | FoldOp.ECrashTest.BladePart | FoldOp.ECrashTest.CFramePart | FoldOp.ECrashTest.ZBWPart | FoldOp.ECrashTest.TablePart | FoldOp.ECrashTest.ZBWFramePart | FoldOp.ECrashTest.GripperPart | FoldOp.ECrashTest.GripLJ | FoldOp.ECrashTest.GripENW2 | FoldOp.ECrashTest.RotorPart | FoldOp.ECrashTest.RFramePart;
          if (this.IsRadiusBend)
            tests2 &= ~(FoldOp.ECrashTest.UJawPart | FoldOp.ECrashTest.LJawPart);
          if (this.IsSmallZBend2)
            tests2 &= ~FoldOp.ECrashTest.BladePart;
          this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.Fold, 0.0, tests2));
          this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.Fold, 0.5, tests2));
          if (this.IsRadiusBend)
          {
            this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.Fold, 0.1, FoldOp.ECrashTest.UJawPart));
            this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.Fold, 0.25, FoldOp.ECrashTest.UJawPart | FoldOp.ECrashTest.LJawPart | FoldOp.ECrashTest.ENWPart));
            if (!this.IsSectionStart)
            {
              // Accumulates 0.05 steps, giving lies 0.05, 0.1, 0.15, 0.2 and 0.25. The 0.26 bound
              // leaves room for floating-point drift, so the loop still stops after 0.25.
              for (double lie = 0.05; lie <= 0.26; lie += 0.05)
                this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.Fold, lie, FoldOp.ECrashTest.BladePart));
            }
          }
          if (this.UsesENWTool && this.mSection.GripType.NonStd())
          {
            this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.GripperGrip, 0.333, FoldOp.ECrashTest.GripENW2));
            this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.GripperGrip, 0.5, FoldOp.ECrashTest.GripENW2));
            this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.GripperGrip, 0.666, FoldOp.ECrashTest.GripENW2));
          }
          FoldOp.ECrashTest tests3 = this.IsRadiusBend ? FoldOp.ECrashTest.BladePart : FoldOp.ECrashTest.None;
          FoldOp.ECrashTest tests4 = this.UsesZBWTool && !this.IsDownFold ? FoldOp.ECrashTest.ZBWFramePart : FoldOp.ECrashTest.None;
          // Jaw checks near the start of the fold. A down fold uses ENW when the ENW tool is in
          // use and the upper jaw otherwise; any other fold uses the lower jaw.
          FoldOp.ECrashTest tests5 = this.IsDownFold ? (this.UsesENWTool ? FoldOp.ECrashTest.ENWPart : FoldOp.ECrashTest.UJawPart) : FoldOp.ECrashTest.LJawPart;
          this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.Fold, 0.95, FoldOp.ECrashTest.PartPart | tests4));
          this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.Fold, 0.9, FoldOp.ECrashTest.PartPart | tests4));
          this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.Fold, 0.8, FoldOp.ECrashTest.PartPart | tests3 | tests4));
          this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.Fold, 0.6, FoldOp.ECrashTest.PartPart | tests3 | tests4));
          this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.Fold, 0.4, FoldOp.ECrashTest.PartPart | tests3 | tests4));
          this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.Fold, 0.2, FoldOp.ECrashTest.PartPart | FoldOp.ECrashTest.LJawPart | FoldOp.ECrashTest.ZBWPart | tests5 | tests3 | tests4));
          this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.Fold, 0.166, FoldOp.ECrashTest.LJawPart | tests4));
          this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.Fold, 0.1, FoldOp.ECrashTest.PartPart | FoldOp.ECrashTest.LJawPart | FoldOp.ECrashTest.ZBWPart | tests5 | tests3 | tests4));
          if (this.UsesZBWTool || this.UsesENWTool)
          {
            FoldOp.ECrashTest tests6 = FoldOp.ECrashTest.None;
            if (this.UsesZBWTool)
              tests6 |= FoldOp.ECrashTest.ZBWPart;
            if (this.UsesENWTool)
              tests6 |= FoldOp.ECrashTest.ENWPart;
            AddX(EFPhase.GripInToFolding, tests6, "10,25,40,55,70,85");
          }
          if (this.UsesZBWTool)
          {
            FoldOp.ECrashTest tests7 = FoldOp.ECrashTest.BladePart | FoldOp.ECrashTest.ZBWPart | FoldOp.ECrashTest.ZBWFramePart;
            if (this.IsSmallZBend2)
              tests7 &= ~FoldOp.ECrashTest.BladePart;
            // Lies 0.70, 0.72 up to 0.94, which gives 13 blade and ZBW checks near the end of the
            // fold.
            for (double lie = 0.7; lie < 0.95; lie += 0.02)
              this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.Fold, lie, tests7));
            AddX(EFPhase.ZBWBladeSlideEngage, FoldOp.ECrashTest.ZBWOrFrame, "25,50,75");
            AddX(EFPhase.ZBWBladeSlideDisengage, FoldOp.ECrashTest.ZBWOrFrame, "25,50,75");
            AddX(EFPhase.ZBWBladeSlideReposition, FoldOp.ECrashTest.ZBWOrFrame, "25,50,75");
            if (this.IsDownFold && this.UsesZBWTool)
              AddX(EFPhase.BladeLiftAfterBend, FoldOp.ECrashTest.ZBWFramePart, "25,50,75");
          }
          FoldOp.ECrashTest tests8 = this.UsesENWTool ? FoldOp.ECrashTest.ENWPart | FoldOp.ECrashTest.ENWPlatePart : FoldOp.ECrashTest.UJawPart;
          // tests8 picks ENW tool and plate checks when the ENW tool is used, and the upper jaw
          // otherwise. Jaw ungrip itself only checks the ENW tool or the upper jaw.
          AddX(EFPhase.JawUngrip, this.UsesENWTool ? FoldOp.ECrashTest.ENWPart : FoldOp.ECrashTest.UJawPart, "100");
          // Walks every phase whose enum value lies from Extricate through 57 inclusive, so the
          // enum's order defines which phases are included.
          for (EFPhase ph = EFPhase.Extricate; (int) ph <= 57; ++ph)
            AddX(ph, tests8, "2,5,10,15,20,35,50,75,100");
          if (this.UsesENWTool)
          {
            AddX(EFPhase.EngageENW, FoldOp.ECrashTest.BladePart, "0");
            if (this.UsesENWForPreBend)
            {
              AddX(EFPhase.ENWPrebend, FoldOp.ECrashTest.ENWPart, "100");
              AddX(EFPhase.ENWInForPrebend, FoldOp.ECrashTest.ENWPart, "100");
            }
            AddX(EFPhase.JawOpenForENWIn, FoldOp.ECrashTest.BladePart, "100");
            AddX(EFPhase.JawOpenForENWOut, FoldOp.ECrashTest.BladePart, "100");
          }
          AddX(EFPhase.PartBladeAvoid, tests8, "50");
          // The same phase is added a second time with a finer sweep for blade checks only, so lie
          // 0.5 appears twice with different tests.
          AddX(EFPhase.PartBladeAvoid, FoldOp.ECrashTest.BladePart, "5,10,15,20,25,30,35,40,45,50,55,60,65");
          AddX(EFPhase.GripInAtSideEnd, tests8 | FoldOp.ECrashTest.BladePart, "100");
          AddX(EFPhase.GripInToClearJaw, tests8, "100");
          if (!this.Section.NeedsManualExtract)
          {
            foreach (EFPhase phase in new EFPhase[2]
            {
              EFPhase.JawOpenExtractRoute,
              EFPhase.JawOpenBladeFixed
            })
            {
              if (this[phase] != null)
              {
                foreach (double lie in FoldOp.sLiftLie)
                {
                  FoldOp.ECrashTest tests9 = FoldOp.ECrashTest.UJawPart | FoldOp.ECrashTest.ENWPart;
                  // Only the midpoint lift of JawOpenBladeFixed also checks the horn.
                  if (lie.EQ(0.5) && phase == EFPhase.JawOpenBladeFixed)
                    tests9 |= FoldOp.ECrashTest.HornPart;
                  this._cPhases.Add(new FoldOp.CrashPhase(this, phase, lie, tests9));
                }
              }
            }
          }
          if (this[EFPhase.JawClamp] != null)
            AddX(EFPhase.JawClamp, FoldOp.ECrashTest.UJawPart, "10,20,30,40,50,60,70,80,90");
          // The first of the two second-half fold steps that exists supplies the phase for lies
          // 0.01, 0.5 and 0.99.
          Flux.Internal.FoldStep step1 = this[EFPhase.FoldSecondHalf] ?? this[EFPhase.FoldSecondHalfXFeed];
          if (step1 != null)
          {
            AddX(step1.Phase, FoldOp.ECrashTest.BladePart | FoldOp.ECrashTest.CFramePart, "1");
            AddX(step1.Phase, FoldOp.ECrashTest.BladePart, "50");
            AddX(step1.Phase, FoldOp.ECrashTest.BladePart | FoldOp.ECrashTest.CFramePart | tests8 | FoldOp.ECrashTest.LJawPart, "99");
            AddX(EFPhase.OtherBladeTouch, FoldOp.ECrashTest.BladePart, "80, 90, 95");
          }
          Flux.Internal.FoldStep step2 = this[EFPhase.GripOutForHem];
          if (step2 != null)
            AddX(step2.Phase, FoldOp.ECrashTest.LJawPart, "50");
          if (this.UsesACB)
          {
            if (this.UsesZBWTool)
            {
              AddX(EFPhase.PrepareForACB, FoldOp.ECrashTest.ZBWFramePart, "50,100");
              AddX(EFPhase.BeginACB, FoldOp.ECrashTest.ZBWFramePart, "25,50,100");
            }
            AddX(EFPhase.ScanACB, FoldOp.ECrashTest.BladePart, "0");
          }
          AddX(EFPhase.BGRetract, FoldOp.ECrashTest.ENWPart, "0");
          // Back-gauge retract is checked at lies 0.01 and 0.02.
          AddX(EFPhase.BGRetract, FoldOp.ECrashTest.BGPart, "1,2");
          if (rotary)
            AddX(EFPhase.Insert, FoldOp.ECrashTest.BGPart | FoldOp.ECrashTest.FGPart | FoldOp.ECrashTest.ZBWGauging, "65,100");
          else
            AddX(EFPhase.Insert, FoldOp.ECrashTest.BGPart | FoldOp.ECrashTest.ZBWGauging, "65,100");
          AddX(EFPhase.ErgoCentering, FoldOp.ECrashTest.BGPart | FoldOp.ECrashTest.ZBWFramePart, "10,20,30,40,50,60,70,80,90");
          if (this.IsSectionEnd)
          {
            FoldOp.ECrashTest tests10 = FoldOp.ECrashTest.UJawPart;
            if (rotary)
              tests10 |= FoldOp.ECrashTest.BladePart | FoldOp.ECrashTest.RFramePart;
            AddX(EFPhase.GripperOut, tests10, "5,10,20,25,30,35,40,60,80,100");
          }
          if (this.IsSectionStart)
            AddX(EFPhase.Recenter, FoldOp.ECrashTest.BGPart | FoldOp.ECrashTest.UJawPart | FoldOp.ECrashTest.ZBWGauging, "35,40,45,50,55,60,70,100");
          if (!this.IsHem && !this.IsRadiusBend)
          {
            // A lie beyond 1 covers overbending by the springback. With Springback 2 and Angle 90,
            // the lie is 1.0222.
            double lie = 1.0 + this.mTech.Springback / this.Angle;
            FoldOp.ECrashTest tests11 = FoldOp.ECrashTest.UJawPart | FoldOp.ECrashTest.ENWPart | FoldOp.ECrashTest.ENWPlatePart;
            if (this.IsDownFold)
              tests11 = FoldOp.ECrashTest.LJawPart;
            this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.Fold, lie, tests11));
          }
          if (this.IsHem)
          {
            // A fold that is not a down fold checks the horn and the upper jaw. A down fold checks
            // only the upper jaw.
            FoldOp.ECrashTest tests12 = (!this.IsDownFold ? FoldOp.ECrashTest.HornPart : FoldOp.ECrashTest.UJawPart) | FoldOp.ECrashTest.UJawPart;
            AddX(EFPhase.JawToHemOpen, tests12, "5,10,15,20,25,50,75,100");
            AddX(EFPhase.JawToHemClose, FoldOp.ECrashTest.UJawPart, "25,50,75,100");
          }
          if (rotary)
          {
            Flux.Internal.FoldStep step3 = this[EFPhase.PartRotate];
            if (step3 != null)
            {
              foreach (double lie in FoldOp.sRotCrashLies)
                this._cPhases.Add(new FoldOp.CrashPhase(this, EFPhase.PartRotate, lie, FoldOp.ECrashTest.RotorPart | FoldOp.ECrashTest.RFramePart));
            }
          }
          this._cPhasesValid = true;
        }
        // _poses holds one slot per crash phase. It is reallocated when the count changes and
        // cleared otherwise, so every read of CPhases starts with empty poses.
        if (this._poses == null || this._poses.Length != this._cPhases.Count)
          this._poses = new PoseSheet[this._cPhases.Count];
        else
          this._poses.Clear<PoseSheet>();
        return this._cPhases;
      }
    }

    /// <summary>
    /// ENW tool collider at the current phase, cached until the CPhase setter resets it. Without
    /// the ENW tool it stays Empty.
    /// </summary>
    private Collider ENWToolCollider
    {
      get
      {
        if (this._enwToolCollider == null)
        {
          this._enwToolCollider = Collider.Empty;
          ENWTool enwTool = this.mTech.ENWTool;
          if (this.UsesENWTool)
          {
            // The tool hangs below the jaw by its own height plus the plate height. With jaw 200,
            // height 50, plate 10 and an ENW Z offset of 5, the tool is placed at Z 145.
            double enwZ = this._cPhase.Step.JawPos(this._cPhase.Lie) - enwTool.Height - this.mTech.FMachine.ENWPlateHeight;
            Point3 enwPos = this._cPhase.Step.ENWPos(this._cPhase.Lie);
            this._enwToolCollider = this.mTech.ENWCollider.Xformed(Geo.V3(0.0, enwPos.Y, enwZ + enwPos.Z));
          }
        }
        return this._enwToolCollider;
      }
    }

    private Collider ENWPlateCollider
    {
      get
      {
        if (this._enwPlateCollider == null)
        {
          this._enwPlateCollider = Collider.Empty;
          if (this.UsesENWTool)
          {
            double jawZ = this._cPhase.Step.JawPos(this._cPhase.Lie);
            // The plate sits 0.1 above the jaw position at the current lie.
            this._enwPlateCollider = this.mTech.FMachine.ENWPlateCollider.Xformed(Geo.V3(0.0, 0.0, jawZ + 0.1));
          }
        }
        return this._enwPlateCollider;
      }
    }

    /// <summary>
    /// Front-gauge finger colliders, only on rotary machines and only when the step has front-gauge
    /// positions. They are cached like BGColliders until the CPhase setter clears the slots.
    /// </summary>
    private Collider[] FGColliders
    {
      get
      {
        if (!this.mTech.Rotary)
          return FX.NoColliders;
        Point2[] po = this._cPhase.Step.FGaugePos(this._cPhase.Lie);
        if (po == null)
          return FX.NoColliders;
        if (this._fgColliders == null)
          this._fgColliders = new Collider[2];
        if (this._fgColliders[0] == null)
        {
          float fgxslack = this.Settings.FGXSlack;
          FoldMechanism checkMechanism = this.mTech.CheckMechanism;
          checkMechanism.FG0X.JValue = po[0].X - fgxslack;
          checkMechanism.FG1X.JValue = po[1].X + fgxslack;
          // FG0Y takes the Y gap between the two gauges rather than an absolute position.
          checkMechanism.FG0Y.JValue = po[0].Y - po[1].Y;
          // Both fingers are moved 0.1 in negative Y after being read from the posed mechanism.
          this._fgColliders[0] = checkMechanism.FG0Finger.Collider.Xformed(Geo.V3(0.0, -0.1, 0.0));
          this._fgColliders[1] = checkMechanism.FG1Finger.Collider.Xformed(Geo.V3(0.0, -0.1, 0.0));
        }
        return this._fgColliders;
      }
    }

    private Collider GripperCollider
    {
      get
      {
        // Placed at the step's gripper position for the current lie and cached until the CPhase
        // setter resets it.
        return this._gripperCollider ?? (this._gripperCollider = this.mTech.GripperCollider.Xformed((Vector3) this._cPhase.Step.GripperPosEx(this._cPhase.Lie)));
      }
    }

    /// <summary>
    /// One collider per part entity for the current phase and sim pose. Only null or dirty entries
    /// are rebuilt, but the transform is worked out on every get.
    /// </summary>
    private FoldOp.EntCollider[] EntColliders
    {
      get
      {
        if (this._entColliders == null)
          this._entColliders = new FoldOp.EntCollider[this.Tech.Ents.Length];
        bool[] adjacentPlanes = this.AdjacentPlanes;
        bool holdWithRotor = this.HoldWithRotor;
        EFPhase phase = this._cPhase.Phase;
        int rotorPhase;
        switch (phase)
        {
          case EFPhase.Insert:
          case EFPhase.Recenter:
          case EFPhase.ZBWBladeSlideEngage:
          case EFPhase.PartRotate:
          case EFPhase.ErgoCentering:
            rotorPhase = 1;
            break;
          default:
            rotorPhase = 0;
            break;
        }
        // Phases where the rotor holds the part, and all post-bend phases, place the part relative
        // to the hub. Other phases use the sim pose's transform to machine coordinates followed by
        // the phase's part shift.
        if (rotorPhase != 0 || this.IsPostBend)
          holdWithRotor = true;
        Matrix3 xfm;
        if (holdWithRotor)
        {
          CoordSystem cs1 = this.mTech.Center * this._simPoseSheet[(E3Thick) this.mTech.Model.Baseplane].Xfm;
          CoordSystem cs2 = this._cPhase.HubPosition;
          // Maps the model center, as posed at the base plane, onto the phase's hub position.
          xfm = Matrix3.Between(cs1, cs2);
        }
        else
          xfm = this._simPoseSheet.XfmToMC * this._cPhase.PartShift;
        // A positive YShiftForCrash moves the part in Y, matching the blade shift in BGColliders.
        if (this.YShiftForCrash > 0.0)
          xfm *= Matrix3.Translation(0.0, this.YShiftForCrash, 0.0);
        for (int index = 0; index < this._entColliders.Length; ++index)
        {
          if (this._entColliders[index] == null || this._entColliders[index].IsDirty)
          {
            PoseSheet.Entry entry = this._simPoseSheet.Entries[index];
            bool hemBody = true;
            bool hemLeeward = false;
            Collider collider = Collider.Empty;
            if (entry.Ent is E3Plane plane)
            {
              hemBody = false;
              // A plane with nothing windward and a hem flex leeward is flagged as the hem's
              // leeward plane.
              if (plane.Windward.None<E3Thick>() && plane.Leeward is E3Flex leeward && leeward.IsHem)
                hemLeeward = true;
              collider = this._simPoseSheet.Entries[index].GetCollider(xfm, false);
            }
            else if (entry.Ent is E3Flex flex && entry.FlexLie.EQ(1.0) && !((System.Collections.Generic.IEnumerable<E3Flex>) this._flexes).Contains<E3Flex>(flex))
              collider = this._simPoseSheet.Entries[index].GetCollider(xfm, true);
            // Overhang counts only for moving entities.
            this._entColliders[index] = new FoldOp.EntCollider(this, collider, this.IsMoving(index), adjacentPlanes[index], this.IsDeforming(index), index, hemBody, this._overhang[index] && this.IsMoving(index), hemLeeward);
          }
        }
        return this._entColliders;
      }
    }

    /// <summary>
    /// Colliders for the flexes in _flexes. These are always placed relative to the hub and are
    /// flagged as deforming, not moving. Other entries hold Empty colliders.
    /// </summary>
    private FoldOp.EntCollider[] FlexColliders
    {
      get
      {
        if (this._flexColliders == null)
          this._flexColliders = new FoldOp.EntCollider[this.Tech.Ents.Length];
        CoordSystem coordSystem = this.mTech.Center * this._simPoseSheet[(E3Thick) this.mTech.Model.Baseplane].Xfm;
        CoordSystem cs2 = this._cPhase.HubPosition;
        Matrix3 xfm = Matrix3.Between(coordSystem, cs2);
        for (int index = 0; index < this._flexColliders.Length; ++index)
        {
          if (this._flexColliders[index] == null || this._flexColliders[index].IsDirty)
          {
            PoseSheet.Entry entry = this._simPoseSheet.Entries[index];
            Collider collider = Collider.Empty;
            if (entry.Ent is E3Flex ent && ((System.Collections.Generic.IEnumerable<E3Flex>) this._flexes).Contains<E3Flex>(ent))
              collider = this._simPoseSheet.Entries[index].GetCollider(xfm, true);
            this._flexColliders[index] = new FoldOp.EntCollider(this, collider, false, false, true, index, true, false, false);
          }
        }
        return this._flexColliders;
      }
    }

    /// <summary>
    /// Changing the sim pose marks the entity colliders dirty only when the Rung differs, so
    /// setting an equal sheet again costs nothing. Flex colliders are not marked dirty here.
    /// </summary>
    private PoseSheet SimPoseSheet
    {
      set
      {
        if ((int) value.Rung == (int) this._SimPoseSheetRung)
          return;
        this._SimPoseSheetRung = (this._simPoseSheet = value).Rung;
        ((System.Collections.Generic.IEnumerable<FoldOp.EntCollider>) this._entColliders)?.ForEach<FoldOp.EntCollider>((System.Action<FoldOp.EntCollider>) (a => a.IsDirty = true));
      }
    }

    /// <summary>
    /// Lazily creates both jaw minders together. A new core or a first operation gets a fresh pair
    /// on the check and sim mechanisms' upper beams. Any other operation shares the previous
    /// operation's pair, which builds that chain on demand.
    /// </summary>
    public JawMinder CrashJM
    {
      get
      {
        if (this._crashJM == null)
        {
          FoldOp prevOp = this.PrevOp;
          if (this.NewCore || prevOp == null)
          {
            this._crashJM = new JawMinder(this, this.mTech.CheckMechanism.UBeam, true);
            this._simJM = new JawMinder(this, this.mTech.SimMechanism.UBeam, false);
          }
          else
          {
            this._crashJM = prevOp.CrashJM;
            this._simJM = prevOp.SimJM;
          }
        }
        return this._crashJM;
      }
      set => this._crashJM = value;
    }

    public JawMinder SimJM
    {
      get
      {
        // Reading CrashJM first makes sure the lazy setup has assigned _simJM.
        JawMinder crashJm = this.CrashJM;
        return this._simJM;
      }
      set => this._simJM = value;
    }

    public Collider HornCollider => this.CrashJM.GetHornCollider(this);

    /// <summary>
    /// The upper-jaw collider for the current phase's step and lie.
    /// </summary>
    public Collider UpperJawCollider => this.CrashJM.GetCollider(this._cPhase.Step, this._cPhase.Lie);

    private void Add(Flux.Internal.FoldStep step) => this._steps.Add(step);
  }
}
