/*
 * Models the load stage of a fold simulation: it decides how a part is placed, gauged and gripped
 * before the first side is folded. The constructor reads the legacy centering key/value pairs into
 * the style, the gauges and the KB40 stack angle. ComputeSteps then turns that state into an
 * ordered step list for the chosen load mode. The setters and Dirty invalidate cached state: the
 * pallet, the part load, the rotate plan, the gauges, the rear plier score and the step list. Rear
 * plier use is weighed against vacuum pickup, and the score comes from
 * FoldMachine7K.GetRearPlierScore.
 */
using static Flux.BA;
using System;
using System.Collections.Generic;
using System.Linq;
using Flux.Internal;

namespace Flux;

public class FLoadStage : FSimStage
{
    private bool mKB40Flipped;
    private double mKB40StackTheta;
    private EStyle mStyle;
    private bool mPreferVacuumPickup;
    /// <summary>
    /// Created on the first read of Cells and kept afterwards.
    /// </summary>
    private DorlaNiaCell[] _cells;
    private FoldGaugePos mFrontGauge;
    private FoldGaugePos mBackGauge;
    /// <summary>
    /// Built lazily by Plan and set back to null by Dirty.
    /// </summary>
    private FoldRotatePlan _plan;
    /// <summary>
    /// Filled only as a side effect of computing RearPlierScore and read through RearPlierEdge.
    /// </summary>
    private double _rearPlierPos;
    /// <summary>
    /// -1 means "not computed"; Dirty and both gauge setters reset it to -1.
    /// </summary>
    private int _rearPlierScore = -1;

    [Used]
    FLoadStage() { }
    public FLoadStage(FoldTech tech) : base(tech)
    {
        // Defaults to the first side's angle until a "KB40FeedTheta" entry overrides it.
        mKB40StackTheta = FirstSideTheta;
        // The "KB40LoadMode" entry may override this, but only when the tech uses KB40.
        mStyle = Machine.HasFrontGauge ? EStyle.Front : EStyle.Back;
        // A Nil left point means no front gauge is built below, and a NaN back angle means the
        // back gauge is left to its lazy default.
        var left = Point3.Nil;
        var right = Point3.Nil;
        var npn = false;
        var gtheta = FirstSideTheta;
        var btheta = double.NaN;
        // Each value is cast to the type its key implies, so a value of the wrong type throws
        // InvalidCastException.
        foreach (var (key,val) in tech.Centering.Legacy)
        {
            switch (key)
            {
                case "BackGaugingTheta": btheta = (double)val; break;
                case "KB40FeedTheta": mKB40StackTheta = (double)val; break;
                case "KB40Flipped": mKB40Flipped = (bool)val; break;
                case "KB40LoadMode":
                    if (!mTech.UsingKB40) break;
                    // The load mode's underlying value is reinterpreted as an EStyle, so the two
                    // enums' numeric orders must match.
                    mStyle = (EStyle)(FPartCentering.ELoadMode)val;
                    break;
                case "GaugingTheta":
                    gtheta = (double)val;
                    // The vacuum preference is taken only when a gauging angle is present; a null
                    // TryVacuumPickup gives false.
                    mPreferVacuumPickup = mTech.TryVacuumPickup.GetValueOrDefault();
                    break;
                case "Left": left = (Point3)(Point2)val; break;
                case "Right": right = (Point3)(Point2)val; break;
                case "Notch": npn = (bool)val; break;
                // These keys are recognized but ignored here, which keeps them out of the log in
                // the default case.
                case "UnloadHeading": break;
                case "UnloadBound": break;
                case "UnloadRegrip": break;
                case "UnloadLane": break;
                case "BPOutlines": break;
                case "UnloadBaseCenterY": break;
                case "RotorZMax": break;
                case "UnloadGripperY": break;
                default:
                    // Unknown keys are only logged and do not stop construction.
                    Log.OutL("Unhandled in FLoadStage {0} = {1}", key, val);
                    break;
            }
        }

        // KB40Back style passes through FromKB40 even though it counts as AtBack. If only "Left"
        // was read, right stays Nil.
        if (!left.IsNil && (AtFront || FromKB40))
            mFrontGauge = new(this, gtheta, true, left, right,
                npn ? FoldGaugePos.EKind.Notch : FoldGaugePos.EKind.Default, 0f,
                mTech.Settings.OpDefault.FGXSlack);

        // AtBack covers the KB40Back, Back and Ergo styles.
        if (AtBack && !btheta.IsNaN())
            SetBackGaugeTheta(btheta);
    }

    public bool KB40Flipped
    {
        get => mKB40Flipped;
        set
        {
            // Only a reported change drops the cached pallet; unlike the other setters, this one
            // does not call Dirty.
            if (mKB40Flipped.Set(value))
            {
                mTech.QPallet = null;
            }
        }
    }

    public double KB40StackTheta
    {
        get => mKB40StackTheta;
        set
        {
            // The angle is normalized before comparing, so an equivalent angle does not count as a
            // change.
            value = Geo.NormalizeAngle(value);
            if (!mKB40StackTheta.Set(value)) return;
            mTech.QPallet = null;
            mTech.DirtyPartLoad();
            Dirty();
        }
    }

    public EStyle Style
    {
        get => mStyle;
        set
        {
            if (!mStyle.Set(value)) return;
            mTech.QPallet = null;
            mTech.DirtyPartLoad();
            Dirty();
        }
    }

    public bool PreferVacuumPickup
    {
        get => mPreferVacuumPickup;
        set
        {
            // A change here invalidates only the stage, and the pallet is kept.
            if (mPreferVacuumPickup.Set(value))
                Dirty();
        }
    }

    /// <summary>
    /// Appends steps to _steps through AddStep, and the order of the AddStep calls is the order of
    /// the steps.
    /// </summary>
    public override void ComputeSteps()
    {
        var ctr = mTech.Centering;

        // C-type rotor machines take their own path, with no KB40 handling: insert, optional ergo
        // centering tied to the insert step, back gauge retract, a rotation only when the back
        // gauge is off the first side's angle, and a regrip for a non-standard grip.
        if (Machine.HasCTypeRotor)
        {
            var ergoCenter = mTech.ErgoCentering.Enabled;
            var ins = new FSInsertEx(this);
            AddStep(ins);
            if (ergoCenter) AddStep(new FSErgoCentering(this, ins));
            AddStep(new FSBGRetract(this, null, EFPhase.BGRetract));
            if (!AngleEQ(FirstSideTheta, BackGauge.Theta))
            {
                AddStep(new FSPreRotateEx(this, EFPhase.PrepareForRotate));
                AddStep(new FSRotateEx(this));
            }
            if (mTech.FirstSide.GripType.NonStd())
            {
                AddStep(new FSRegripEx(this));
            }
            return;
        }

        var firstSide = mTech.FirstSide;

        // The KB40 back case means back gauging already happens at the first side's centering
        // angle.
        var kb40BackCase = ctr.KB40LoadMode == FPartCentering.ELoadMode.KB40Back
                           && AngleEQ(ctr.BackGaugingTheta, firstSide.Centering.Theta);
        FoldSection kb40Section = null;
        // When back gauging is at another angle, the KB40 insert gets the section found at that
        // angle, which can be null.
        if (ctr.KB40LoadMode == FPartCentering.ELoadMode.KB40Back && !kb40BackCase)
            kb40Section = mTech.FindSection(ctr.BackGaugingTheta);

        if (ctr.KB40LoadMode is FPartCentering.ELoadMode.KB40Front or FPartCentering.ELoadMode.KB40Back)
        {
            AddStep(new FSInsertKB40(this, kb40Section));
        }

        // Turns the part from its stack angle to the back gauging angle.
        if (kb40BackCase && !AngleEQ(ctr.KB40StackTheta, ctr.BackGaugingTheta))
        {
            AddStep(new FSPreRotateEx(this, EFPhase.PrepareForRotate));
            AddStep(new FSRotateEx(this));
        }

        if (ctr.KB40LoadMode == FPartCentering.ELoadMode.KB40Back)
        {
            // Falls back to the first side when no section exists at the back gauging angle.
            var secK = mTech.FindSection(ctr.BackGaugingTheta) ?? firstSide;
            if (secK.GripType.NonStd() && kb40BackCase)
            {
                // The rotation at the earlier check ran only when the stack angle differs. This
                // one covers the equal case, so a regrip in the KB40 back case always follows
                // exactly one pre-rotate/rotate pair.
                if (AngleEQ(ctr.KB40StackTheta, ctr.BackGaugingTheta))
                {
                    AddStep(new FSPreRotateEx(this, EFPhase.PrepareForRotate));
                    AddStep(new FSRotateEx(this));
                }

                AddStep(new FSRegripEx(this));
            }

            AddStep(new FSRecenter7K(this, secK));
            AddStep(new FSBGRetract(this, secK, EFPhase.BGRetract));
            // Outside the KB40 back case the part still has to turn to the first side after
            // centering and retract.
            if (!kb40BackCase)
            {
                AddStep(new FSPreRotateEx(this, EFPhase.PrepareForRotate));
                AddStep(new FSRotateEx(this));
                if (secK.GripType.NonStd())
                {
                    AddStep(new FSRegripEx(this));
                }
            }
        }
        else
        {
            // KB40Front also reaches this branch, so that mode gets both the KB40 insert and this
            // insert.
            AddStep(new FSInsertEx(this));
            // Skipping the initial regrip also skips the rotation.
            if (!ctr.SkipInitialRegrip)
            {
                if (UseRearPliers())
                {
                    // The rear pliers hold the part during the pre-rotate move and release it
                    // before the rotation.
                    AddStep(new FSRearPlierGrip(this));
                    AddStep(new FSPreRotateEx(this, EFPhase.RearPlierMove));
                    AddStep(new FSRearPlierUngrip(this));
                }
                else
                {
                    AddStep(new FSPreRotateEx(this, EFPhase.PrepareForRotate));
                }

                AddStep(new FSRotateEx(this));
                if (mTech.FirstSide.GripType.NonStd())
                {
                    AddStep(new FSRegripEx(this));
                }
            }
        }
    }

    public override string Name => "Load";
    public override string NavTag => "L";

    public override EFStatus RawState
    {
        get
        {
            var state = EFStatus.OK;

            // A KB40 load error hides the other-side warning, and a missing plier hides the
            // weak-plier warning.
            if (ErrKB40Load) state |= EFStatus.KB40Load;
            else if (WarnKB40OtherSide) state |= EFStatus.KB40OtherSide;

            if (ErrNoPlier) state |= EFStatus.NoPlier;
            else if (WarnWeakPlier) state |= EFStatus.WeakPlier;
            
            // Runs the stage crash test before mStat's crash bits, masked by NFoldCrash.Gamut, are
            // merged.
            mTech.Crasher.TestStage(this);
            state |= mStat & NFoldCrash.Gamut;
            // Rotation status is checked unless the initial regrip is skipped and the plan uses no
            // first rotor.
            if (!mTech.Centering.SkipInitialRegrip || Plan.Rotor1)
                state |= GetRotationStatus(Plan);
            if (ErrGripperOverrun) state |= EFStatus.GripperOverrun;
            if (ErrNoErgoPlier) state |= EFStatus.NoErgoPlier;
            if (WarnWeakErgoPlier) state |= EFStatus.WeakErgoPlier;

            return state;
        }
    }

    /// <summary>
    /// First throws when every op is skipped.
    /// </summary>
    public override FoldOp Op => mTech.Ops.First(a => !a.IsSkipped);

    public override DorlaNiaCell[] Cells => _cells ??= new DorlaNiaCell[]
    {
        new FSimCell(this, ESRow.FGauge),
        new FSimCell(this, ESRow.PartHandling),
    };

    ///<summary>On 7K: Gripper at back gauge is too low and cannot reach positive gripper y pos</summary>
    public bool ErrGripperOverrun
    {
        get
        {
            // The check applies only at the back, with a section at the back gauge angle and grip
            // type 0.
            if (!AtBack) return false;
            var sec = mTech.FindSection(BackGauge.Theta);
            if (sec == null) return false;
            if (sec.GripType != 0) return false;
            var y = sec.Ops[0].GripperPos.Y + sec.DYPushIn;
            // For example, with LowerJawYMin at -20, a push-in gripper Y of -19.8 exceeds -19.9
            // and is an error.
            if (y > mTech.LowerJawYMin + 0.1) return true;
            return false;
        }
    }
    
    public bool ErrNoErgoPlier => mTech.FMachine.Kind == FoldMachine.EKind.T7020 && mTech.ErgoCentering.Enabled && mTech.ErgoCentering.ErrNoErgoPlier;
    public bool WarnWeakErgoPlier => mTech.FMachine.Kind == FoldMachine.EKind.T7020 && mTech.ErgoCentering.Enabled && mTech.ErgoCentering.WarnWeakErgoPlier;
    /// <summary>
    /// Everything that is not front loading counts as back, including KB40Back and Ergo.
    /// </summary>
    public bool AtBack => !AtFront;
    public bool AtFront => Style is EStyle.Front or EStyle.KB40Front;

    /// <summary>Is it possible to use the vacuum pickup</summary>
    public bool CanUseVacuumPickup
    {
        get
        {
            // Only Front and KB40Back styles qualify, and the 3XK gripper kinds are excluded.
            if (Style is not (EStyle.Front or EStyle.KB40Back)) return false;
            if (mTech.FirstSide.GripperKind is EFGripper._3XK3XK or EFGripper._3XK4XK) return false;

            var mcn = mTech.FMachine;
            var sec = mTech.FirstSide;
            var hubY = FoldUtil7K.HubYForCentering(mTech);
            var gy = FoldUtil7K.GripperYRelativeToHub(sec);
            var isFirst = AngleEQ(FrontGauge.Theta, FirstSideTheta);
            // When the front gauge is not at the first side, the top of the gauging outline
            // replaces the gripper offset.
            if (!isFirst) gy = mTech.Centering.GaugingOutline.Bound.YMax;

            // For example, with hubY 100, gy 50 and FrontY 200 the reach is -50, which fails when
            // the stroke minimum is -40.
            if (hubY + gy - sec.Gripper.FrontY < mcn.Grip.YStroke.Min) return false;
            return true;
        }
    }

    public bool ErrBGPartCrash => CrashTest(EFStatus.BGCrash);
    public bool ErrZBWGaugingCrash => CrashTest(EFStatus.ZBWGaugingCrash);

    public bool ErrKB40Load
    {
        get
        {
            var pal = mTech.QPalletPart;
            // Without a pallet part there is no load error.
            return pal != null && pal.State != KB40Pallet.EState.OK;
        }
    }

    /// <summary>The pallet's state lines for the loaded part; empty without a pallet part.</summary>
    public string ErrKB40LoadString => mTech.QPalletPart?.Error ?? "";

    /// <summary>
    /// Score 0 means no plier side reaches the part.
    /// </summary>
    public bool ErrNoPlier => RearPlierScore == 0;
    public double FirstSideTheta => Tech.FirstSide.Centering.Theta;
    public bool FromKB40 => Style is EStyle.KB40Back or EStyle.KB40Front;

    public enum EStyle { Front, KB40Front, KB40Back, Back, Ergo }

    public FoldGaugePos FrontGauge
    {
        // Without a gauge, a Missing placeholder at angle 0 spanning -3000 to 3000 is stored, so
        // the next set counts as a change.
        get =>
            mFrontGauge ?? (mFrontGauge = new(this, 0, true, new(-3000, 0, 0), new(3000, 0, 0),
                FoldGaugePos.EKind.Missing, 0, 0));
        set
        {
            // A gauge counts as burned when none was set before, the angle moved, or a Missing
            // placeholder is replaced. Only then does the wider invalidation run; Dirty runs every
            // time.
            var burned = mFrontGauge == null || !AngleEQ(mFrontGauge.Theta, value.Theta) ||
                         mFrontGauge.Kind == FoldGaugePos.EKind.Missing;
            mFrontGauge = value;
            if (burned)
            {
                Tech.Centering.FrontGaugeThetaChanged();
                _rearPlierScore = -1;
                mTech.QPallet = null;
                mTech.DirtyPartLoad();
                mTech.Dirty2(FoldTech.ED.FrontBG);
            }

            Dirty();
        }
    }
    public FoldGaugePos BackGauge
    {
        get
        {
            // The default comes from the first side's back gauge points. A finger gives BGFingerB,
            // a corner gives Default, and anything else gives Notch.
            if (mBackGauge == null)
            {
                var sec = mTech.FirstSide;
                mBackGauge = new(this, FirstSideTheta, false, sec.BGLeft, sec.BGRight,
                    sec.BGFinger ? FoldGaugePos.EKind.BGFingerB
                    : sec.BGCorner ? FoldGaugePos.EKind.Default
                    : FoldGaugePos.EKind.Notch, 0, mTech.Settings.OpDefault.BGXSlack);
            }
            return mBackGauge;
        }
        set
        {
            // Burned has the same meaning here as in the FrontGauge setter.
            var burned = mBackGauge == null || !AngleEQ(mBackGauge.Theta, value.Theta) ||
                         mBackGauge.Kind == FoldGaugePos.EKind.Missing;
            mBackGauge = value;
            if (burned)
            {
                Tech.Centering.FrontGaugeThetaChanged();
                _rearPlierScore = -1;
                mTech.QPallet = null;
                mTech.DirtyPartLoad();
                mTech.Dirty2(FoldTech.ED.FrontBG);
                // A back gauge off the first side also moves the KB40 stack angle, through its
                // setter, which invalidates again.
                if (!AngleEQ(value.Theta, FirstSideTheta))
                    KB40StackTheta = value.Theta;
            }
            Dirty();
        }
    }

    /// <summary>Sets the back gauge to the theta from an existing ctype section,
    /// or to the theta without hints when the ctype does not exist yet</summary>
    public void SetBackGaugeTheta(double theta)
    {
        // An existing section's Gauges object is assigned directly. Without a section, a Missing
        // placeholder is used, so a later BackGauge set counts as burned.
        var sz = mTech.FindSection(theta);
        if (sz != null)
            mBackGauge = sz.Gauges;
        else
            mBackGauge = new(this, theta, false, new(-1000, 0, 0), new(1000, 0, 0),
                FoldGaugePos.EKind.Missing, 0, 0);
        // Bypasses the BackGauge setter, so the stack angle and pallet are left alone; only the
        // ergo centering is cleared and the stage marked dirty.
        mTech.ErgoCentering = null;
        Dirty();
    }

    public FoldMachine Machine => mTech.FMachine;

    public FoldRotatePlan Plan => _plan ??= FoldRotatePlan.Make(this);

    /// <summary>0=front,1=weak front,2=back</summary>
    public int RearPlierScore => FX.Cached(ref _rearPlierScore, -1, () =>
    {
        // Recomputed whenever the cached field holds -1.
        var ctr = mTech.Centering;
        if (!UseRearPliers())
        {
            // Without rear pliers the edge is the top of the gauging outline, and the score is 2,
            // so neither ErrNoPlier nor WarnWeakPlier fires.
            _rearPlierPos = ctr.GaugingOutline.Bound.YMax;
            return 2;
        }
        if (Style == EStyle.KB40Back) return 2;
        // The score and the edge come from the machine's plier check against the gauging outline.
        return ((FoldMachine7K)Machine).GetRearPlierScore(ctr.GaugingOutline, out _rearPlierPos);
    });

    public double RearPlierEdge
    {
        get
        {
            // Reading the score forces the computation that fills _rearPlierPos.
            _ = RearPlierScore;
            return _rearPlierPos;
        }
    }

    public enum ERotTiming { None, BeforeCenter, AfterCenter }
    public ERotTiming RotTiming
    {
        get
        {
            // The relevant angle is the gauge on the loading side.
            var th = AtFront ? FrontGauge.Theta : BackGauge.Theta;
            if (FromKB40)
            {
                // Stacked at the gauging angle, no rotation is needed.
                if (AngleEQ(KB40StackTheta, th)) return ERotTiming.None;
                // Stacked at the first side but gauged at another side, so the rotation follows
                // centering.
                if (AngleEQ(KB40StackTheta, FirstSideTheta)) return ERotTiming.AfterCenter;
                // Stacked elsewhere but gauged at the first side, the part turns before centering.
                if (AngleEQ(th, FirstSideTheta)) return ERotTiming.BeforeCenter;
                // The case where neither the stack nor the gauge is at the first side is not
                // handled and throws.
                throw new NotImplementedException();
            }
            // Without KB40, a gauge off the first side means rotating after centering.
            if (AngleEQ(th, FirstSideTheta)) return ERotTiming.None;
            return ERotTiming.AfterCenter;
        }
    }

    public bool WarnKB40OtherSide
        => mTech.QPalletPart != null && mTech.Centering.KB40Stacks.Any(a => a.Error);

    public bool WarnWeakPlier => RearPlierScore == 1;

    public bool InvalidGaugingData
    {
        get
        {
            var (nl, nr) = FrontGauge.NCPos;
            // Rear pliers are checked with a forced front gauge, and either NC point's X below 87
            // marks the data invalid.
            return mTech.UsingKB40 && UseRearPliers(true) && (nl.X < 87 || nr.X < 87);
        }
    }

    public void Dirty()
    {
        // Keeps only the listed bits in mValid, so all other statuses are recomputed.
        mValid &= EFStatus.RotorWeak | EFStatus.GripENWCrash2 | EFStatus.PartOverturn |
                  EFStatus.AirHemming | EFStatus.BGUnnecessary | EFStatus.ZBWExcess |
                  EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip |
                  EFStatus.BottomGrip | EFStatus.RotorGrip;
        // Both the immutable and the mutable step lists are emptied so the steps can be rebuilt.
        _isteps = default(System.Collections.Immutable.ImmutableArray<DorlaNiaStep>);
        _steps.Clear();
        _plan = null;
        // The gauges are reset in place, not discarded.
        mBackGauge?.Reset();
        mFrontGauge?.Reset();
        // The first op's step list is marked dirty as well.
        mTech.Ops[0].Dirty(EFStatus.StepList);
        _rearPlierScore = -1;
        mTech.CodeDirty = true;
    }

    internal bool UseRearPliers(bool forceFront = false)
    {
        // If the pliers cannot be used, the answer is no. If vacuum pickup is impossible, the
        // pliers are used. When both are possible, the vacuum preference decides.
        if (!CanUseRearPliers(forceFront)) return false;
        if (!CanUseVacuumPickup) return true;
        return !PreferVacuumPickup;
    }

    /// <summary>Is it possible to use the rear pliers if loading from back or forced front gauge pos</summary>
    internal bool CanUseRearPliers(bool forceFront)
    {
        // when loading from back
        if (AtBack && !forceFront) return false;
        // when 8-crown/notch pliers already engaged
        if (mTech.FirstSide.GripperKind is EFGripper._3XK3XK or EFGripper._3XK4XK) return true;
        // A forced front uses the front gauging outline; otherwise the current gauging outline is
        // used.
        var got = forceFront ? mTech.Centering.FrontGaugingOutline.Bound : mTech.Centering.GaugingOutline.Bound;
        var hubY = FoldUtil7K.HubYForCentering(mTech);
        var hubYMax = hubY + got.YMax;
        var mcn = (FoldMachine7K)Machine;
        // With this machine's values, -370 - 40 - 506 gives a plier Y of -916.
        var plierY = -370 - mcn.RearPlierDisengage - mcn.RearPliersPosY;

        // when part under plier is too long for the machine
        if (hubYMax > plierY)
            return false;
        // when the rotation could collide with the pliers
        if (plierY - got.YMax < mTech.RotorYStroke.Min)
            return false;

        return true;
    }

    private void AddStep(FoldStep step) => _steps.Add(step);
}
