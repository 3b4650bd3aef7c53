/*
 * A fold operation's partial class keeps the flex entities being bent and works out from them the
 * air gap, bend deduction, force, bump step count, bounds of the part near the machine, hub
 * transforms and jaw gap settings. Many getters fill a NaN, empty or null backing field on first
 * read and return it after that. Setters store the value and then call Dirty, ResetJM or set
 * mTech.CodeDirty so that dependent results get rebuilt. Some paired properties share one
 * computation: FlatBoundAboveBP, FoldedBoundAboveBP and RightGap read a partner property, and that
 * read fills their own field as a side effect.
 */
using System.Diagnostics;

namespace Flux;

//————————————————————————————————————————————————————————————————————————————————————————
public sealed partial class FoldOp : FSimStage, ISheafSite
{
  #region Public Constant Data
  public const double BladeStandoffPos = 3.0;
  public const double BladeStandoffNeg = 3.0;
  public const double TwoPhaseFoldAngleXStep = 1.5707963268; // 90 degrees
  public const double HemPrepAngle = 2.3561944902; // 135 degrees
  public const double RetractClearance = 5;
  public const double JawPreClose = 5.0;
  public const double SpanShort = 7.6;
  public const double SpanTooShort = 12.6;
  #endregion
  #region Constructor
  /// <summary>
  /// The flexes are copied to an array, so the sequence is enumerated once. An empty sequence
  /// throws at _flexes[0]. The first flex alone decides the Hem flag. The mapping point sits at
  /// minus the jaw radius in Y and at mid-thickness in Z.
  /// </summary>
  public FoldOp(FoldTech tech, IEnumerable<E3Flex> flexes) : base(tech)
  {
    _flexes = flexes.ToArray();
    mUID = tech.GetNextUID();
    mMappingPt = Geo.P3(0, -tech.FMachine.JawRadius, tech.Thickness / 2);
    if (_flexes[0].IsHem)
      mFlags |= EFlags.Hem;
    PWatch(OnSettingChanged);
  }

  [Used]
  FoldOp() { }
  #endregion
  #region Public Properties
  public Double AirGap
  {
    get
    {
      // NaN marks "not yet computed". An assigned value, including one from the setter, is
      // returned as is.
      if (Double.IsNaN(mAirGap))
      {
        mAirGap = StdAirGap;

        // when there are multiple bends, then there is extra clearance needed in many cases for the
        // accounting errors
        if (IsSectionStart)
        {
          // Thickness 2 gives 3.0. Thickness 3 would give 4.5, so it is capped at 3.75.
          double x1 = (1.5 * mTech.Thickness).Clamp(0, 3.75);
          // The angle is clamped to 0..π/2 before halving, so a 90° bend gives tan(45°) = 1 and
          // anything sharper adds no more setback.
          double y = Math.Tan(Angle.Clamp(0, Math.PI / 2) / 2);
          // Example: flange 20, radius 1, thickness 2, jaw radius 5, 90° gives x0 = 20 − 3·1 − 5 =
          // 12.
          double x0 = FlangeHeight - (Radius + Thickness) * y - mTech.FMachine.JawRadius;
          if (!IsRadiusBend)
            x0 += FlatWidth;
          // Continuing with x1 = 3 and blade radius 4 gives y1 = 12 − 3 − 4 = 5.0. The result is
          // rounded to one decimal and never drops below 0.1.
          double y1 = Math.Max((x0 - x1 - mTech.FMachine.BladeRadius).Round(1), 0.1);
          // This can only shrink the gap below standard, never widen it. A reduced gap is flagged
          // as custom.
          if (y1 < mAirGap)
          {
            mAirGap = y1;
            mFlags |= EFlags.CustomAirGap;
          }
        }
      }
      return mAirGap;
    }
    set
    {
      mAirGap = value; // setting isCustomAirGap = true only if not equal to Op.StdAirGap
      // A value within 0.05 of the standard gap counts as standard, so it clears the custom flag.
      if (mAirGap.EQ(StdAirGap, .05))
        mFlags &= ~EFlags.CustomAirGap;
      else mFlags |= EFlags.CustomAirGap;
      mTech.Owner.Dwg?.FlushBendAnnotations();
      Dirty(EFStatus.OK, EFDirty.AirGap);
    }
  }

  /// <summary>
  /// For radius bends the gap is the smaller of the bumping gap and 0.75 × radius rounded to one
  /// decimal. For example, radius 10 gives 7.5.
  /// </summary>
  double StdAirGap => IsRadiusBend ? Math.Min(mTech.StdAirGapForBumping, (0.75 * Radius).Round(1)) : mTech.StdAirGap;

  /// <summary>
  /// A pre-bend reports its end turn angle instead of the spine's full angle.
  /// </summary>
  public Double Angle => IsPreBend ? EndTurnAngle : _flexes[0].Spine.Angle;

  public Boolean AcuteUsing135Blade =>
    Angle.Clamp(0, Math.PI * 3 / 4).Between(1.74533, mTech.FMachine.TwoBladeFoldAngle);

  public FACBMeasure ACB => mACB ??= new(this);

  public Single BladeTonnage
  {
    get
    {
      FoldMachine fm = mTech.FMachine;
      Single tonnage = IsDownFold ? fm.UpperBlade.Tonnage : fm.LowerBlade.Tonnage;
      // A ZBW blade, when present, replaces the upper or lower blade tonnage.
      if (ZBWBlade is { } zbw)
        tonnage = zbw.Tonnage;
      return tonnage;
    }
  }

  public Int32 BladeLimitFlags
  {
    get
    {
      Int32 flags = 0;
      // Bit 1 is the left limit and bit 2 the right one, so a value of 3 means both.
      if (Get(EFlags.BladeLimitLeft)) flags |= 1;
      if (Get(EFlags.BladeLimitRight)) flags |= 2;
      return flags;
    }
    set
    {
      // Both flags are cleared first, so assigning 0 removes both limits.
      mFlags &= ~EFlags.BladeLimitLeft;
      mFlags &= ~EFlags.BladeLimitRight;
      if ((value & 1) != 0)
        mFlags |= EFlags.BladeLimitLeft;
      if ((value & 2) != 0)
        mFlags |= EFlags.BladeLimitRight;
    }
  }

  public Vector3f BladeAvoidance
  {
    get => mBladeAvoidance;
    set
    {
      mBladeAvoidance = value;
      mTech.CodeDirty = true;
    }
  }
  
  public Single BladeLiftAfterBend
  {
    get
    {
      if (Single.IsNaN(mBladeLiftAfterBend))
      {
        mBladeLiftAfterBend = 0;
        // Only down folds get a lift. It applies when the sidewall after push-in reaches past the
        // standard air gap in Y and more than 0.1 above the sheet in Z, and then the lift is that
        // sidewall's ZMax plus 10.
        if (IsDownFold)
        {
          Bound3 b = SidewallBoundAfterPushIn;
          if (b.YMax > mTech.StdAirGap && b.ZMax > Thickness + .1)
            mBladeLiftAfterBend = b.ZMax + 10;
        }
      }
      return mBladeLiftAfterBend;
    }
    set { mBladeLiftAfterBend = value; }
  }

  public Int32 BumpStepCount
  {
    get
    {
      // Zero is the "not computed" marker. A stored count is always at least 1, so it never
      // collides.
      if (mBumpStepCount == 0)
      {
        double pass = 5.0;
        double th = Thickness;
        // Each thinner band overrides the previous one. Thickness 2.5 ends at a pass of 3.0.
        if (th <= 3.99)
          pass = 4.5;
        if (th <= 2.99)
          pass = 3.0;
        if (th <= 1.99)
          pass = 2.0;
        if (th <= 1.49)
          pass = 1.5;
        // Example: flat width 20 with pass 3.0 gives 20/3 + 0.5 = 7.17, which truncates to 7
        // steps.
        int count0 = (int)(FlatWidth / pass + .5); // rounding
        mBumpStepCount = count0.Clamp(1, 300);
      }

      return mBumpStepCount;
    }
    set
    {
      int count = value.Clamp(1, 300);
      double pass = FlatWidth / count;
      // If the requested count makes each pass wider than the machine's maximum air gap, the count
      // is raised. Example: width 20, count 2 and max gap 6 give pass 5.99, and then (int)(3.34 +
      // 0.99) = 4 steps.
      if (pass > this.Tech.FMachine.MaxAirGap)
      {
        pass = this.Tech.FMachine.MaxAirGap - .01;
        count = (int)(FlatWidth / pass + .99);
      }
      // An unchanged count returns early, so no dirtying or ManualStepCountEdit event fires.
      if (mBumpStepCount == count)
        return;
      mBumpStepCount = count;
      Dirty(EFStatus.StepList);
      PFire(EProp.ManualStepCountEdit);
    }
  }

  public Boolean CanHemWithENW300
  {
    get
    {
      // This needs a heel hem with a non-zero ENW hem point and no wider-jaw hem. After that, the
      // current tool or any tool on the machine may match by name.
      if (!IsHem || !IsHeelHem || HemPointENW.EQ(Point2.Zero) || HemWithWiderJaw)
        return false;
      if (mTech.ENWTool?.Name == "ENW300")
        return true;
      return mTech.FMachine.ENWTools.Any(a => a.Name == "ENW300");
    }
  }

  public Double DeformingLength => XSpans.Sum(a => a.Length);

  public Double Deduction
  {
    get
    {
      if (Double.IsNaN(_deduction))
      {
        FlexSpine spine = _flexes[0].Spine;
        // The deduction uses only the first flex's spine and is cached for the life of the op.
        _deduction = Geo.GetBendDeduction(spine.Radius, spine.Angle, Thickness, spine.KFactor);
      }
      return _deduction;
    }
  }

  /// <summary>
  /// This returns the largest of every push-in distance that applies, starting from the flat length
  /// for radius bends and from 0 otherwise.
  /// </summary>
  public Double DYPushIn
  {
    get
    {
      double dy = IsRadiusBend ? _flexes[0].FlatLength : 0;
      if (IsSectionStart)
      {
        // Gauging data counts when the machine is not rotary, when the section recenters, or when
        // the loading side angle matches the section's centering angle.
        bool gauged = !mTech.Rotary || mSection.DoRecenter || mTech.Rotary && BA.AngleEQ(mTech.Loading.FirstSideTheta, mSection.Centering.Theta);
        if (gauged)
        {
          mSection.GetGaugingData(out double gaugeDY, out double _, out double _);
          dy = Math.Max(dy, gaugeDY);
        }
      }
      if (IsSectionEnd)
      {
        double extract = IsRadiusBend ? _flexes[0].FlatLength : 0;
        dy = Math.Max(dy, extract + mSection.PushInAtEnd + mSection.ExtraPushInAtEnd);
        // Extraction route steps add up in X. The running total, not just the final sum, can set
        // the maximum.
        foreach (Vector2 step in mSection.ExtractRoute)
        {
          extract += step.X;
          dy = Math.Max(dy, extract);
        }
      }
      if (IsHem)
      {
        if (IsHeelHem)
        {
          double travel = 0;
          // The heel hem path is accumulated the same way, step by step.
          foreach (Point2 pt in HeelHemPath)
          {
            travel += pt.X;
            dy = Math.Max(dy, travel);
          }
        }
        else
          dy = Math.Max(dy, 5 - Math.Min(FoldedBound.YMin, 0f));
      }
      if (UsesENWTool)
        dy = Math.Max(dy, DYBeforeENWInsert);
      dy = Math.Max(dy, BladeAvoidance.Y);
      return dy;
    }
  }

  EntFlag[] EntFlags
  {
    get
    {
      // The array is built once with one slot per entity in mTech.Ents. Without a section it stays
      // all zero.
      if (mEntFlags == null)
      {
        mEntFlags = new EntFlag[mTech.Ents.Length];
        if (mSection == null)
          return mEntFlags;
        E3Thick[] leeward = mTech.Model.Partition(_flexes);
        for (int i = 0; i < mTech.Ents.Length; i++)
        {
          E3Thick ent = mTech.Ents[i];
          // An entity moves when the base does not, and being on the leeward side flips that.
          bool moving = !IsBaseMoving;
          if (leeward.Contains(ent))
          {
            mEntFlags[i] |= EntFlag.Leeward;
            moving = !moving;
          }
          if (_flexes.Contains<E3Thick>(ent))
            mEntFlags[i] |= EntFlag.Deforming;
          if (ent.IsShimPlane)
            mEntFlags[i] |= EntFlag.Shim;
          if (ReferenceEquals(mSection.GripPlane, ent))
            mEntFlags[i] |= EntFlag.Grip;
          if (moving)
          {
            if (_flexes.Any(f => ReferenceEquals(f.Leeward, ent) || f.Windward.Contains(ent)))
              mEntFlags[i] |= EntFlag.Adjacent;
            mEntFlags[i] |= EntFlag.Moving;
          }
          else
          {
            // Only ops before this one in the section are checked, because the loop stops at this
            // op. Reading op.EntFlags builds their arrays first if needed.
            foreach (FoldOp op in mSection.Ops)
            {
              if (ReferenceEquals(op, this))
                break;
              if ((op.EntFlags[i] & (EntFlag.Deforming | EntFlag.Adjacent | EntFlag.Moving)) != 0)
                mEntFlags[i] |= EntFlag.Moved;
            }
            mEntFlags[i] |= EntFlag.Backwall;
          }
        }
      }
      return mEntFlags;
    }
  }

  public Single ENWPrebendAngle
  {
    // The stored angle (π/4 by default) is returned only while it stays below Angle less 5.D2R().
    get => Math.Min(mENWPrebendAngle, (float)(Angle - 5.D2R()));
    set
    {
      mENWPrebendAngle = value;
      mTech.CodeDirty = true;
    }
  }

  public Double ENWHeight => UsesENWTool ? mTech.ENWHeight : 0;

  public Double FlatWidth => Flexes[0].Spine.FlatWidth;

  public Single Force
  {
    get
    {
      if (Single.IsNaN(_force))
      {
        double th = Thickness;
        double length = DeformingLength;
        // Example: tensile 400, thickness 2, length 1000 and air gap 3 give 0.31·400·4·1000/5 = 99
        // 200.
        _force = (float)(0.31 * mTech.Material.FoldTensile * th * th * length / (AirGap + 2));
      }
      return _force;
    }
  }

  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  public Bound3 FlatBoundNearMC
  {
    get
    {
      if (_flatBoundNearMC.IsEmpty)
      {
        // Only points in front of −JawYDepth count toward either bound.
        float yLimit = -mTech.FMachine.JawYDepth;
        DRange gripSpan = ZeroPoseSheet[(E3Thick)Section.GripPlane].Bound.YSpan;
        float yMin = Math.Max(UsesENWTool ? -mTech.ENWTool.YFootprint : yLimit / 2f, gripSpan.Min);
        IEnumerable<E3Thick> parallel = Flexes[0].ParallelEnts;
        foreach (PoseSheet.Entry entry in ZeroPoseSheet.Entries)
        {
          if (entry.Ent is E3Flex flex)
          {
            // Flex entries count only when fully lying (FlexLie 1) and when their socket Y axis
            // points along +Y in machine coordinates.
            if (!entry.FlexLie.EQ(1.0))
              continue;
            CoordSystem socket = flex.Socket * entry.XfmToMC;
            if (!socket.VecY.EQ(Geo.V3(0, 1, 0)))
              continue;
          }
          foreach (Point3f pt in entry.OuterPoints.Where(a => a.Y > yLimit))
          {
            _flatBoundNearMC.Union(pt);
            // The above-baseplane bound takes only entities parallel to the first flex whose
            // points are more than 0.5 above the sheet's thickness and beyond yMin.
            if (parallel.Contains(entry.Ent) && pt.Z > Thickness + 0.5 && pt.Y > yMin)
              _flatBoundAboveBP.Union(pt);
          }
        }
        // When nothing qualified, both bounds are set to default together.
        if (_flatBoundNearMC.IsEmpty)
          _flatBoundNearMC = _flatBoundAboveBP = default;
      }
      return _flatBoundNearMC;
    }
  }

  public Bound3 FlatBoundAboveBP
  {
    get
    {
      // This reading fills _flatBoundAboveBP as a side effect.
      _ = FlatBoundNearMC;
      return _flatBoundAboveBP;
    }
  }

  public Bound3 FoldedBoundNearMC
  {
    get
    {
      if (_foldedBoundNearMC.IsEmpty)
      {
        DRange jawSpan = JawSpan;
        // With an ENW tool, half its Y footprint sets the cutoff instead of the jaw depth.
        float yLimit = UsesENWTool ? -mTech.ENWTool.YFootprint / 2f : -mTech.FMachine.JawYDepth;
        foreach (Point3f pt in OnePoseSheet.GetOuterPoints(false).Where(a => a.Y > yLimit))
        {
          _foldedBoundNearMC.Union(pt);
          // Above-baseplane points must also lie within the jaw's X span.
          if (pt.Z > Thickness + 0.001 && jawSpan.Contains(pt.X))
            _foldedBoundAboveBP.Union(pt);
        }
        if (_foldedBoundNearMC.IsEmpty)
          _foldedBoundNearMC = default;
        if (_foldedBoundAboveBP.IsEmpty)
          _foldedBoundAboveBP = default;
      }
      return _foldedBoundNearMC;
    }
  }

  public Bound3 FoldedBoundAboveBP
  {
    get
    {
      _ = FoldedBoundNearMC;
      return _foldedBoundAboveBP;
    }
  }

  public E3Flex[] Flexes
  {
    get => _flexes;
    set
    {
      // Phase splits are copied from the old flexes cyclically. For example, 3 new over 2 old take
      // old indices 0, 1, 0.
      if (_flexes != null)
        for (int i = 0; i < value.Length; i++)
          value[i].PhaseSplits = _flexes[i % _flexes.Length].PhaseSplits;
      _flexes = value;
      // On a count change, mPhases is reallocated at the new length, and the loop writes the
      // former first phase through Phases.
      if (_flexes.Length != Phases.Length)
      {
        int phase = Phases[0];
        mPhases = new int[_flexes.Length];
        for (int i = 0; i < Phases.Length; i++)
          Phases[i] = phase;
      }
      // Both cached pose sheets are dropped so they are rebuilt for the new flexes.
      _zeroPoseSheet = _onePoseSheet = null;
    }
  }

  public FoldOp PreBend
  {
    get
    {
      // A zero first phase means no earlier op bends this flex.
      if (Phases[0] == 0)
        return null;
      E3Flex flex = Flexes[0];
      // The earlier op is the one whose first flex is the same object.
      foreach (FoldOp op in mTech.Ops.Before(this))
        if (ReferenceEquals(op.Flexes[0], flex))
          return op;
      return null;
    }
  }

  public FoldOp PostBend
  {
    get
    {
      if (!IsPreBend)
        return null;
      E3Flex flex = Flexes[0];
      foreach (FoldOp op in mTech.Ops.After(this))
        if (ReferenceEquals(op.Flexes[0], flex))
          return op;
      return null;
    }
  }

  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  public Bound3 FullFoldedBound
  {
    get
    {
      if (_fullFoldedBound.IsEmpty)
        _fullFoldedBound = new Bound3(OnePoseSheet.Entries.Select(a => a.Bound));
      return _fullFoldedBound;
    }
  }

  public Double FlatteningHeight
  {
    get
    {
      if (Double.IsNaN(_flatteningHeight))
      {
        // Example: thickness 1.5 with hem gap 0.5 gives 3.5.
        if (IsHem)
          _flatteningHeight = 2 * Thickness + HemGap;
        else
        {
          // The seed box spans Z 0..Thickness, so the height is never less than the sheet.
          Bound3 bound = new(0, 0, 0, 0, 0, Thickness);
          PoseSheet pose = OnePoseSheet;
          for (int i = 0; i < mTech.Ents.Length; i++)
            if (IsMoving(i))
              bound.Union(pose.Entries[i].Bound);
          _flatteningHeight = bound.ZSpan.Length;
          // A heel hem height above 0.01 replaces the measured span, using the ENW300 value only
          // when hemming with that tool.
          if (HemWithENW300 && ZHeelHemENW > 0.01)
            _flatteningHeight = ZHeelHemENW;
          if (!HemWithENW300 && ZHeelHem > 0.01)
            _flatteningHeight = ZHeelHem;
        }
      }
      return _flatteningHeight;
    }
  }

  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  public Bound3 FoldedBound
  {
    get
    {
      if (_foldedBound.IsEmpty)
      {
        PoseSheet pose = OnePoseSheet;
        if (NeedsFlattening)
          pose = GetPoseSheet(HemPrepAngle / Angle);
        for (int i = 0; i < mTech.Ents.Length; i++)
          if (IsMoving(i))
            _foldedBound.Union(pose.Entries[i].Bound);
        // The Z range is widened to include 0, so the sheet plane always lies inside.
        _foldedBound.ZMin = Math.Min(_foldedBound.ZMin, 0f);
        _foldedBound.ZMax = Math.Max(_foldedBound.ZMax, 0f);
      }
      return _foldedBound;
    }
  }

  public Int32[] CoreComposition
  {
    get
    {
      // Ops without their own core inherit it from the previous op, back to the tech's default
      // composition.
      if (NewCore)
        return mJawComposition;
      if (PrevOp != null)
        return PrevOp.CoreComposition;
      return mTech.JawComposition;
    }
  }

  public Boolean HoldWithRotor => mSection.GripType == FZCode.EGrip.Rotor;

  public CoordSystem HubAt0 => FX.Cached(ref _hubAt0, () =>
  {
    CoordSystem hub = Tech.Center * ZeroPoseSheet[(E3Thick)Tech.Model.Baseplane].XfmToMC;
    if (IsRadiusBend)
      hub += new Vector3(0, -FlatWidth, 0);
    return hub;
  });

  public CoordSystem HubAt1 => FX.Cached(ref _hubAt1, () => Tech.Center * OnePoseSheet[(E3Thick)Tech.Model.Baseplane].XfmToMC);

  public CoordSystem HubAtRelease => FX.Cached(ref _hubAtRelease, () =>
    mSection.NeedsGripperLift ? HubAt1 + Geo.V3(0, 0, 10f - mSection.FoldedBound.ZMin) : HubAt1);

  public Single UpperBHSplit
  {
    get
    {
      if (mTech.FMachine.CenteredJaw)
      {
        JawMinder.GetJawLandRSizes(CoreComposition, out int left, out int right);
        // Example: left 300 and right 100 give 82.5 + 100 = 182.5, so the split is 27.5 plus the
        // offset. Left 100 and right 300 give a negative value, clamped to 0, which leaves 210.
        float shift = Math.Max(0f, 82.5f + (left - right) / 2f);
        return 210f - shift + FZ23Offset + (mTech.HasExtraBHGap ? 160 : 0);
      }
      return mTech.UpperJawSplit;
    }
  }

  public Single FZ23Offset
  {
    get => mFZ23Offset;
    set
    {
      if (mFZ23Offset.EQ(value))
        return;
      mFZ23Offset = value;
      // A changed offset invalidates the gaps, crash and span statuses, the next op's step list,
      // and every later op's jaw minders. It also clears the extra split indices.
      ResetAllGaps();
      Dirty(EFStatus.UJawCrash | EFStatus.UJawCrashOverbend | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort);
      ValidNextOp.Dirty(EFStatus.StepList);
      _crashJM?.Dirty();
      _simJM?.Dirty();
      mRightGapIdx = mLeftGapIdx = -1;
      mTech.Ops.After(this).ForEach(a => a._crashJM = a._simJM = null);
    }
  }

  public Single LeftGap
  {
    get
    {
      if (Single.IsNaN(mLeftGap))
      {
        // Both gaps start at the split. On asymmetric machines the left gap is the remainder of
        // 420.
        mLeftGap = mRightGap = UpperBHSplit;
        if (mTech.FMachine.AssymetricSplit)
          mLeftGap = 420f - mRightGap;
      }
      return mLeftGap;
    }
    set
    {
      mLeftGap = value.Clamp(0f, MaxLeftGap);
      ResetJM();
    }
  }

  public Single MaxLeftGap => mTech.FMachine.AssymetricSplit ? 420f - UpperBHSplit : UpperBHSplit;

  public Single RightGap
  {
    get
    {
      // Reading LeftGap fills both gaps together.
      if (Single.IsNaN(mRightGap))
        _ = LeftGap;
      return mRightGap;
    }
    set
    {
      mRightGap = value.Clamp(0f, UpperBHSplit);
      ResetJM();
    }
  }

  public Int32[] JawCompositionForHem
  {
    get
    {
      if (!IsHeelHem || !HemWithWiderJaw)
        return JawComposition;
      List<int> composition = JawComposition.ToList();
      JawMinder.GetAdjustments(this, out List<int> leftSizes, out List<int> rightSizes, out int leftIdx, out int rightIdx);
      // The next narrower size step on each side is added as an extra segment, if one exists.
      if (leftIdx < leftSizes.Count - 1)
        composition.Insert(0, leftSizes[leftIdx] - leftSizes[leftIdx + 1]);
      if (rightIdx < rightSizes.Count - 1)
        composition.Add(rightSizes[rightIdx + 1] - rightSizes[rightIdx]);
      return composition.ToArray();
    }
  }

  public Int32[] JawComposition
  {
    // When unset, it defaults to the tech's split or plain composition depending on NeedsSplitJaw.
    get => mJawComposition ??= NeedsSplitJaw ? mTech.JawCompositionSplit : mTech.JawComposition;
    set
    {
      // An equal composition returns early, so the jaw minder is not reset.
      if (mJawComposition != null && value != null && mJawComposition.EQ(value))
        return;
      mJawComposition = value;
      ResetJM();
    }
  }

  public Int32 LeftGapIdx
  {
    get => mLeftGapIdx;
    set => mLeftGapIdx = value;
  }

  public Int32 RightGapIdx
  {
    get => mRightGapIdx;
    set => mRightGapIdx = value;
  }

  public Single LeftGap1
  {
    get => mLeftGap1;
    set
    {
      float min = LeftGap - MaxLeftGap;
      // NaN is stored unchanged and means "no extra gap". Other values are clamped between LeftGap
      // − MaxLeftGap and LeftGap.
      mLeftGap1 = Single.IsNaN(value) ? value : value.Clamp(min, LeftGap);
      ResetJM();
    }
  }

  public Single RightGap1
  {
    get => mRightGap1;
    set
    {
      mRightGap1 = Single.IsNaN(value) ? value : value.Clamp(0f, RightGap);
      ResetJM();
    }
  }

  /// <summary>
  /// An index of −1 means there is no extra split on that side.
  /// </summary>
  public Boolean HasExtraSplit => RightGapIdx != -1 || LeftGapIdx != -1;

  public Boolean CanHaveExtraSplit => !UsesENWTool && !HemWithWiderJaw;

  public Boolean HasCustomJawGap => !LeftGap.EQ(MaxLeftGap) || !RightGap.EQ(UpperBHSplit);

  /// <summary>
  /// These comparisons are false for the first op, which has no PrevOp to differ from.
  /// </summary>
  internal Boolean LeftGapChanges => PrevOp != null && !LeftGap.EQ(PrevOp.LeftGap);

  internal Boolean RightGapChanges => PrevOp != null && !RightGap.EQ(PrevOp.RightGap);

  internal Boolean LeftExtraGapChanges => PrevOp != null && LeftGap1.AnDiff(PrevOp.LeftGap1);

  internal Boolean RightExtraGapChanges => PrevOp != null && RightGap1.AnDiff(PrevOp.RightGap1);

  public Single JawUngripDZ
  {
    get
    {
      // The checks run in priority order: two-phase X feed, then lift before push-in, then an
      // acute fold on the 135° blade, then the thickness-based default.
      if ((mFlags & EFlags.TwoPhaseXFeed) != 0)
        return 0.5f;
      if ((mFlags & EFlags.LiftBeforePushIn) != 0)
        return FullFoldedBound.ZMax + 10f;
      if (AcuteUsing135Blade)
        return 0.5f;
      return Math.Max(3f, (float)(mTech.Thickness + 0.2));
    }
  }

  public Single JawTonnage
  {
    get
    {
      ENWTool tool = UsesENWTool ? mTech.ENWTool : null;
      // Without an ENW tool the jaw limit is the value 1e6.
      return tool == null ? 1e6f : tool.Tonnage;
    }
  }

  public Boolean LiftBeforePushIn
  {
    get => Get(EFlags.LiftBeforePushIn);
    set
    {
      // Dependents are dirtied only when Set returns true.
      if (Set(EFlags.LiftBeforePushIn, value))
      {
        Dirty(EFStatus.StepList);
        NextOp?.Dirty(EFStatus.ENWCrash | EFStatus.StepList);
      }
    }
  }

  public Single LinearForce
  {
    get
    {
      if (Single.IsNaN(_linearForce))
      {
        // Force is divided by the length in metres. For example, 99 200 over 1000 mm gives 99 200
        // per metre.
        double lengthM = DeformingLength / 1000;
        _linearForce = (float)(Force / lengthM);
      }
      return _linearForce;
    }
  }
  #endregion
  #region Data Members
  FACBMeasure mACB;
  Vector3f mBladeAvoidance;
  Single mBladeLiftAfterBend = Single.NaN;
  Int32 mBumpStepCount;
  EntFlag[] mEntFlags;
  E3Flex[] _flexes;
  Single mFZ23Offset;
  Int32[] mJawComposition;
  Int32 _fzIndex;
  List<int> _fzIndexPre;
  List<double> _anglePre;
  Point2[] mHeelHemPath;
  Point2 mHemPointENW;
  Single mZHeelHem;
  Single mZHeelHemENW;
  Point3 mMappingPt;
  FoldSection mSection;
  ESkipReason mSkipReason;
  Int32 mSeqNo;
  String _sequenceSign;
  readonly Int32 mUID;
  DRange[] mXSpans;
  DRange[] mUnmergedXSpans;
  PoseSheet _zeroPoseSheet;
  Point3 mZBWAvoidEngage;
  Point3 mZBWAvoidDisengage;
  Int32[] mPhases;
  List<ManualStep> mManualSteps;
  Dictionary<SH, object> mSHDict;
  EFlags mFlags;
  Internal.FHemData _hemData;
  PoseSheet[] _poses;
  static Dictionary<EFPhase, ECrashTest> sTestsByPhase;
  Boolean[] _adjacentPlanes;
  Boolean[] _overhang;
  Collider _otherBladeCollider;
  Collider _cframeCollider;
  Collider _bladeCollider;
  Collider[] _zbwBladeColliders;
  Collider[] _zbwFrameColliders;
  Collider _otherZBWCollider;
  FormCollider[] _baseForms;
  Collider[] _bgColliders;
  CrashPhase _cPhase;
  Boolean _cPhasesValid;
  Collider _enwToolCollider;
  Collider _enwPlateCollider;
  Collider[] _fgColliders;
  Collider _gripperCollider;
  EntCollider[] _entColliders;
  EntCollider[] _flexColliders;
  PoseSheet _simPoseSheet;
  UInt32 _SimPoseSheetRung;
  JawMinder _simJM;
  JawMinder _crashJM;
  Boolean[] _bgEngaged;
  DorlaNiaCell[] _cells;

  /// <summary>
  /// NaN in these fields marks values still to be computed by their getters.
  /// </summary>
  double mAirGap = Double.NaN, mCustomAirGap = Double.NaN, _deduction = Double.NaN;
  Single mENWPrebendAngle = (float)Math.PI / 4, _force = Single.NaN;

  Bound3 _flatBoundNearMC = Bound3.Empty, _flatBoundAboveBP = Bound3.Empty, _foldedBoundNearMC = Bound3.Empty, _foldedBoundAboveBP = Bound3.Empty;

  Bound3 _fullFoldedBound = Bound3.Empty;

  Double _flatteningHeight = Double.NaN;
  Bound3 _foldedBound = Bound3.Empty;
  CoordSystem _hubAt0 = CoordSystem.Nil, _hubAt1 = CoordSystem.Nil; // XfmToMC
  CoordSystem _hubAtRelease = CoordSystem.Nil; // XfmToMC at gripper release with extra lift

  Single mLeftGap = Single.NaN, mRightGap = Single.NaN, mLeftGap1 = Single.NaN, mRightGap1 = Single.NaN;
  /// <summary>
  /// A value of −1 means there is no extra split index.
  /// </summary>
  Int32 mLeftGapIdx = -1, mRightGapIdx = -1;
  Single _linearForce = Single.NaN;
  Bound3 _mcSideBound1 = Bound3.Empty, _mcSideBound0 = Bound3.Empty;
  Double mFlangeHeight = Double.NaN;

  Double _distToPrevBend = Double.NaN, _yShiftForCrash = Double.NaN;
  Single mDYBeforeENW = Single.NaN;
  Bound3 _sidewallBoundAfterPushIn = Bound3.Empty;
  String _doneThusFar = "";
  [AuDefault(Single.NaN)] Single mZBWLeft = Single.NaN, mZBWRight = Single.NaN;
  Single _zbwHeight = Single.NaN, mZBWInsertClearance = Single.NaN, mZBWExtractClearance = Single.NaN;
  Single mCustomJawZHem = Single.NaN;
  List<CrashPhase> _cPhases = [];
  Int32 _offCenter = -1;

  #endregion
}
