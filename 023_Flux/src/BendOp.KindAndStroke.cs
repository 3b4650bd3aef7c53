/*
 * Works out what kind of bend an operation is and derives the machine values that follow from it:
 * tooling mounts, gripper and regrip needs, springback, slim X bounds, part flip between ops and
 * ram stroke. Most properties compute on first read and keep the result in a backing field, using
 * Unknown, null, NaN, 0, None or an empty range to mean "not yet computed". A value that really
 * equals its sentinel is therefore computed again on every read. Kind feeds most of the
 * predicates, and PunchMounts, the pose sheets and Settings feed the stroke, springback and flip
 * calculations.
 */
#nullable disable

using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Windows.Media.Animation;
using System.Windows;

namespace Flux;

public sealed partial class BendOp : ISheafSite, IBSimStage, DorlaNiaStage, INotifyPropChanged
{
    #region Properties

    public EBendKind Kind
    {
        get
        {
            // Kind is worked out once from the first flex's spine, and the result stays until the
            // setter changes it.
            if (mKind == EBendKind.Unknown)
            {
                var spiner = _flexes[0].Spine;
                if (spiner is ZBendSpine || IsZBendTagged)
                {
                    // Without a punch, a Z-bend cannot be matched to a tool angle, so it falls
                    // back to air bending and the ZCoining flags are left as they are.
                    if (UsedPunch == null || _flexes == null)
                        return mKind = EBendKind.ZBendAirBend;

                    // A Z-bend counts as coining when the internal angle in degrees is within 1 of
                    // the punch angle, e.g. 88.4 against an 88 punch.
                    if ((IntAngle).R2D().EQ(UsedPunch.Angle, 1.0))
                        mKind = EBendKind.ZBendCoining;
                    else
                        mKind = EBendKind.ZBendAirBend;

                    // The chosen Z-bend kind is copied to every paired bendline as the ZCoining
                    // flag, so the flags follow any recomputation.
                    foreach (var flex in Flexes)
                        if (flex.PairedBendline != null)
                            if (mKind == EBendKind.ZBendCoining)
                                flex.PairedBendline.Flags |= E2Flags.ZCoining;
                            else
                                flex.PairedBendline.Flags &= ~E2Flags.ZCoining;

                    return mKind;
                }

                // This hem test must come before the general AirBendSpine test below, or a hem
                // would be classed as a plain air bend. It applies to a spine turned beyond 179.9
                // degrees in the second phase, and the spine radius picks open or closed.
                if (spiner is AirBendSpine && (_flexes[0].Spine as AirBendSpine).Angle.R2D().Abs() > 179.9 &&
                    mPhases[0] == 1)
                    return mKind = (spiner as AirBendSpine).Radius < OpenHemLimit
                        ? EBendKind.OpenHem
                        : EBendKind.ClosedHem;
                if (spiner is AirBendSpine)
                    return mKind = EBendKind.AirBend;
                if (spiner is BumpBendSpine)
                    return mKind = EBendKind.BumpBend;
                if (spiner is FlatBendSpine)
                    return mKind = mPhases[0] == 1 ? EBendKind.FlatPrebend : EBendKind.FlatBend;
                if (spiner is FormSpine)
                    return mKind = EBendKind.FormBend;
                // A spine of any other type reaches this line and no kind is cached.
                Except.Incomplete("Unknown EBendKind");
            }

            return mKind;
        }
        set
        {
            // This is computed before mKind is overwritten so it covers both leaving and entering
            // coining. Either change resets the bending force below.
            var oldCoining = value == EBendKind.Coining || mKind == EBendKind.Coining ||
                             value == EBendKind.ZBendCoining || mKind == EBendKind.ZBendCoining;

            if (mKind == value)
                return;
            mKind = value;

            // A kind change invalidates the punch and die crash, process and overload statuses
            // along with the dependent icon and tool-wide data.
            Dirty(EBStatus.PunchCrash | EBStatus.PunchProcess | EBStatus.PunchOverload | EBStatus.DieCrash |
                  EBStatus.DieProcess | EBStatus.DieOverload, EBDirty.RightIcon | EBDirty.ToolWideOB);

            if (oldCoining)
                mBendingForce = 0;
        }
    }

    public Dictionary<string, object> MiscData
    {
        get => mMiscData;
        set => mMiscData = value;
    }

    public BendMount[] PunchMounts
    {
        get
        {
            // The list is built once and cached; with no setup an empty array is cached.
            if (_punchMounts == null)
            {
                var l = new List<BendMount>();
                if (mSetup != null)
                {
                    // The XSpans are shifted by MappingPt.X so they share coordinates with mount
                    // XSpans before the overlap test.
                    var xSpans = XSpans.Select(a => a.Translated(MappingPt.X)).ToList();
                    foreach (var mount in mSetup.Mounts)
                        if (mount.Tool is BPunch && mount.Setup != null)
                            if (Owner.IsHalfTandem || xSpans.Any(a => a.Overlaps(mount.XSpan)))
                                l.Add(mount);
                }

                _punchMounts = l.ToArray();
            }

            return _punchMounts;
        }
    }

    /// <summary>
    /// Only the low byte of TwigLeaf is compared, so 0x101 and 0x001 both count as a leaf.
    /// </summary>
    public bool IsLeafHem => IsHem && (TwigLeaf & 0xff) == 1;

    public bool IsZBendTagged
    {
        get => Get(EFlags.ZBend);
        set => Set(EFlags.ZBend, value);
    }

    public bool IsZBend => IsZBendAirBend || IsZBendCoining;
    public bool IsFormBend => Kind == EBendKind.FormBend;
    public bool IsZBendAirBend => Kind == EBendKind.ZBendAirBend;
    public bool IsZBendCoining => Kind == EBendKind.ZBendCoining;
    public bool IsCoining => Kind == EBendKind.Coining;

    public bool IsAirBend
    {
        get
        {
            // The prebend kinds count as air bends here, while IsAirBend-style checks written as
            // Kind == AirBend elsewhere in this file do not include them.
            switch (Kind)
            {
                case EBendKind.AirBend:
                case EBendKind.FlatPrebend:
                case EBendKind.OpenHemPrebend:
                case EBendKind.ClosedHemPrebend: return true;
            }

            return false;
        }
    }

    public bool IsHemPrebend => Kind is EBendKind.OpenHemPrebend or EBendKind.ClosedHemPrebend;

    /// <summary>
    /// A prebend is the first phase of a flex that has more than one phase.
    /// </summary>
    public bool IsPrebend => Phases[0] == 0 && Flexes[0].PhaseCount > 1;

    public bool IsPrebendLocked
    {
        get => Get(EFlags.PreBendLocked);
        set => Set(EFlags.PreBendLocked, value);
    }

    public bool IsDoubleSheet => Kind == EBendKind.DoubleSheet;

    /// <summary>
    /// True when the next non-skipped bend does not come after this one by SeqNo.
    /// </summary>
    public bool IsLastOp => GetNextNonSkippedBend(1).SeqNo <= SeqNo;

    public bool IsFirstOp => GetNextNonSkippedBend(-1).SeqNo >= SeqNo;

    public bool IsLargeR
    {
        get
        {
            // Cached in a nullable bool. Only air bends turning more than 3.1 degrees can qualify.
            if (_isLargeR == null)
            {
                _isLargeR = false;
                if (Kind == EBendKind.AirBend && EndTurnAngle.R2D() > 3.1)
                {
                    var t = Owner.Thickness;
                    // The radius is divided by the bend-calc factor for this thickness and opening
                    // angle, and then compared with a thickness-scaled limit.
                    var lo = Math.PI - EndTurnAngle;
                    var k = Owner.BendCalc.GetBendRadiusFactor(t, lo);
                    var rfix = Flexes[0].Spine.Radius / k;

                    // Thickness is clamped to 1..4.75 before the LieOn/Along mapping with end
                    // values 3.99 and 2.11, so thinner or thicker sheet uses the band's end
                    // factor.
                    var f = t.Clamp(1, 4.75).LieOn(1, 4.75).Along(3.99, 2.11);
                    if (rfix >= f * t)
                        _isLargeR = true;
                }
            }

            return _isLargeR.Value;
        }
    }

    public bool IsWellTooled => Setup != null && PunchMounts.Length > 0 && DieMounts.Length > 0 &&
                                ErrPunchSpan == false && ErrDieSpan == false && ErrPunchOrDieCrash == false;

    public bool NeedsFlipGrip
    {
        get
        {
            // A hem follows the grip choice of its prebend so both phases are held the same way.
            if (IsHem && Prebend != null)
                return Prebend.NeedsFlipGrip;

            // The gripper plane's thickness direction is taken through the start and end poses.
            // When their summed direction points to negative Y, the grip has to flip.
            var gp = GripSource?.GripperPlane ?? Owner.Model.Baseplane;
            var z0 = gp.ThickVector * ZeroPoseSheet[gp].XfmToMC;
            var z1 = gp.ThickVector * OnePoseSheet[gp].XfmToMC;
            var needFlipGrip = ((z0 + z1).Normalized()).Y < 0;
            return needFlipGrip;
        }
    }

    public bool NeedsHoldFromTop
    {
        get
        {
            var gp = GripSource?.GripperPlane ?? Owner.Model.Baseplane;
            var z0 = gp.ThickVector * ZeroPoseSheet[gp].XfmToMC;
            // The start pose facing down and the flip each invert the answer, so the result holds
            // only when exactly one of them is true.
            return ((z0.Z < 0) ^ NeedsFlipGrip);
        }
    }

    public bool NeedsGripperSlide
    {
        get
        {
            if (!Owner.Robotic)
                return false;

            var gripper = Owner.Cell.Gripper;
            if (!(gripper is BJawGrip or BProfileGrip))
                return false;

            var prev = PrevStage;
            if (prev == null || prev is BCPickup)
                return false;

            // This defaults to this op's own args, which always compare equal and give no slide.
            // Only a previous bend op, or a regrip at clamping with a jaw gripper, supplies
            // different args.
            var gripperArgs = (IList<double>) GripperArgs;
            if (prev is BendOp opBend)
                gripperArgs = opBend.GripperArgs;

            if (prev is BCRegrip { AtClamping: true })
                if (gripper is BJawGrip jawGrip)
                    gripperArgs = jawGrip.GetArgsForClamp(this);

            // The first argument is compared in every case; the second is compared only when the
            // previous args have one.
            if (!gripperArgs[0].EQ(GripperArgs[0]))
                return true;
            if (gripperArgs.Count > 1)
                if (!gripperArgs[1].EQ(GripperArgs[1]))
                    return true;

            return false;
        }
    }

    public bool NeedsGauges => !Phases.Any(a => a > 0) && SupportPinHeight.IsZero();

    public bool NeedsOverbending
    {
        get
        {
            if (IsSkipped || (Kind != EBendKind.AirBend && !IsFlatPreBend))
                return false;

            // A robotic cell whose handle origin lies on positive Y in the start pose does not
            // overbend.
            if (Owner.Robotic && (Owner.Model.HandleCS.Org * ZeroPoseSheet.XfmToMC).Y > 0)
                return false;

            return true;
        }
    }

    public double PinchTarget
    {
        get
        {
            // NaN marks "not computed"; the target comes from the start pose sheet.
            if (!_pinchTarget.IsNaN())
                return _pinchTarget;

            _pinchTarget = GetBendTarget(0, ZeroPoseSheet, out _, false);
            return _pinchTarget;
        }
    }

    public float PneumaticHemDZ
    {
        get
        {
            // Takes parameter index 2 of the first pneumatic hem holder's tool. A NaN result is
            // looked up again on the next read.
            if (_pneumaticHemDZ.IsNaN())
                _pneumaticHemDZ = (mSetup?.Mounts.FirstOrDefault(a => a.Tool.IsPneumaticHemHolder)?.Tool
                    ?.SplParams).SafeGet(2);
            return _pneumaticHemDZ;
        }
    }

    public float SpringHemDZ
    {
        get
        {
            // The DieMounts read runs before the cached field is returned; the same pattern
            // repeats in the next three properties.
            var x = DieMounts;
            return _springHemDZ;
        }
    }

    public float SupportPinHeight
    {
        get
        {
            var x = DieMounts;
            return _supportPinHeight;
        }
    }

    public float FormBendDepth
    {
        get
        {
            var x = DieMounts;
            return _formBendDepth;
        }
    }

    public bool PartMovesDuringForming
    {
        get
        {
            var x = DieMounts;
            return _partMovesDuringForming;
        }
    }

    public bool RegripAtClamp
    {
        get => Get(EFlags.RegripAtClamp);
        set
        {
            // Set returns whether the flag changed, so the side effects below only run on a real
            // change.
            if (Set(EFlags.RegripAtClamp, value))
            {
                Dirty(EBDirty.Steps | EBDirty.Crashes);
                // When regrip at clamp is enabled and the default pinch correction is under 0.1,
                // this op's own correction is raised to at least 0.1; any other change clears the
                // op's override.
                if (value && Owner.Settings.OpDefault.RamPinchCorrect < 0.1f)
                    Settings.RamPinchCorrect = Math.Max(0.1f, Settings.RamPinchCorrect);
                else
                    Settings.Clear(SH.RamPinchCorrect);
            }
        }
    }

    public bool RegripPostBend
    {
        get => Get(EFlags.RegripPostBend);
        set
        {
            if (Set(EFlags.RegripPostBend, value))
                Dirty(EBDirty.Steps | EBDirty.Crashes);
        }
    }

    public bool RegripDuringBend => EmbedRegrip != null;

    public void SetRegrip(BCRegrip regrip)
    {
        // A null regrip clears every regrip option; otherwise a regrip object is embedded only
        // when it acts during the bend.
        if (regrip != null)
        {
            RegripAtStn = regrip.AtStation;
            RegripAtClamp = regrip.AtClamping;
            RegripPostBend = regrip.AtPostBend;
            EmbedRegrip = regrip.DuringBend ? regrip : null;
        }
        else
        {
            RegripAtStn = RegripAtClamp = RegripPostBend = false;
            EmbedRegrip = null;
        }
    }

    public bool RegripAtStn
    {
        get => Get(EFlags.RegripAtStn);
        set
        {
            if (Set(EFlags.RegripAtStn, value))
                Dirty(EBDirty.Steps | EBDirty.Crashes);
        }
    }

    public DRange SlimBound
    {
        get
        {
            // The range is stored without the mapping offset and shifted by MappingPt.X on each
            // read.
            if (_slimBound.IsEmpty)
            {
                var b = Bound;
                var tsb = XFullSpan.Translated(MappingPt.X);

                // When the bound sits inside the full span by the 50 margin, its own X span is
                // used. Otherwise the range is widened from the full span with sampled points.
                if (b.XMin > tsb.Min - 50 && b.XMax < tsb.Max - 50)
                {
                    _slimBound = b.XSpan.Translated(-MappingPt.X);
                }
                else
                {
                    _slimBound = tsb;
                    var lc = SBLimitCollider;

                    var chalks = new List<Point3f>();
                    for (var j = 0; j < 2; j++)
                    {
                        // Both the start and end poses are sampled, and only planar entries
                        // contribute.
                        var ps = j == 0 ? ZeroPoseSheet : OnePoseSheet;
                        foreach (var entry in ps.Entries)
                            if (entry.Ent is E3Plane)
                            {
                                chalks.Clear();
                                // Chalk points where an entry meets the static limit collider
                                // extend the X range.
                                lc.GetChalk(entry.GetCollider(ps.XfmToMC), chalks);
                                foreach (var pt in chalks)
                                    _slimBound += pt.X;

                                var x = entry.XfmToMC;
                                foreach (var v in entry.Ent.OuterPoints)
                                {
                                    var z = v * x;
                                    // Outer points extend the range only within 60 of Y = 0 in the
                                    // mapped coordinates.
                                    if (z.Y > -60 && z.Y < 60)
                                        _slimBound += z.X;
                                }
                            }
                    }

                    _slimBound = _slimBound.Translated(-MappingPt.X);
                }
            }

            return _slimBound.Translated(MappingPt.X);
        }
    }

    public static Collider SBLimitCollider
    {
        get
        {
            // Built once and shared by all instances: two triangles at Y = -_slimWidth and
            // +_slimWidth, spanning X from -4000 to 4000 and Z from -1000 to 3000.
            if (_sbLimitCollider == null)
            {
                var sw = _slimWidth;
                var p1 = new Polygon3(Geo.P3(new double[] { -4000, -sw, -1000, 4000, -sw, -1000, 0, -sw, 3000 }), Vector3.YAxis);
                var p2 = new Polygon3(Geo.P3(new double[] { -4000, sw, -1000, 4000, sw, -1000, 0, sw, 3000 }), Vector3.YAxis);
                _sbLimitCollider = new Collider(new[] { p1.Mesh3, p2.Mesh3 });
            }

            return _sbLimitCollider;
        }
    }

    public float Springback

    {
        get
        {
            // CalculateStaples runs on every read before mSpringBack is returned.
            CalculateStaples();
            return mSpringBack;
        }
    }

    /// <summary>
    /// Gives the angle scale that includes springback, e.g. 0.05 rad springback on a 1.5 rad turn
    /// gives about 1.033. Flat and form bends use 1.
    /// </summary>
    public double SimSpringbackLie =>
        !IsFlatBend && !IsFormBend ? 1 + SimSpringback / EndTurnAngle : 1;

    private float SimSpringback
    {
        get
        {
            // Zero means "not computed", so a springback of exactly 0 is recomputed each read.
            if (_simSpringback == 0)
            {
                _simSpringback = Springback;
                // For turns over 145 degrees, the springback is capped so that bending back never
                // closes tighter than the sharper of punch and die. Example: internal 35°, die
                // 30°, punch 28° gives a cap of 5° in radians.
                if (EndTurnAngle.R2D() > 145 && IsCoining == false && IsHem == false &&
                    PunchMounts.Length > 0 && DieMounts.Length > 0)
                {
                    var punchAngle = ((BPunch) PunchMounts[0].Tool).Angle;
                    var dieAngle = ((BDie) DieMounts[0].Tool).Angle;
                    var inAngle = IntAngle.R2D();

                    var maxAcute = (inAngle - Math.Max(dieAngle, punchAngle)).D2R();
                    if (maxAcute < 0)
                        maxAcute = 0;

                    if (_simSpringback > maxAcute)
                        _simSpringback = (float) maxAcute;
                }
            }

            return _simSpringback;
        }
    }

    public string SequenceSign
    {
        get
        {
            if (_sequenceSign == null)
            {
                _sequenceSign = "";
                // Flexes are sorted by UID, but the phase is looked up by each flex's position in
                // the unsorted Flexes array. Example: UIDs 3 and 7 with flex 7 in phase 1 give
                // "3+7.1".
                var l = _flexes.OrderBy(a => a.UID).ToList();
                for (var i = 0;
                     i < l.Count;
                     i++)
                {
                    var flex = l[i];
                    if (i > 0)
                        _sequenceSign += "+";

                    if (flex.PhaseCount <= 1)
                        _sequenceSign += flex.UID;
                    else
                        _sequenceSign += $"{flex.UID}.{mPhases[Array.IndexOf(Flexes, flex)]}";
                }
            }

            return _sequenceSign;
        }
    }

    public BendOpSettings Settings => _settings ?? (_settings = new BendOpSettings(this));

    public bool TryRegripAtClamp
    {
        get => Get(EFlags.TryRegripAtClamp);
        set => Set(EFlags.TryRegripAtClamp, value);
    }

    public bool TryRegripPostBend
    {
        get => Get(EFlags.TryRegripPostBend);
        set => Set(EFlags.TryRegripPostBend, value);
    }

    public int TwigLeaf
    {
        get => mTwigLeaf;
        set => mTwigLeaf = value;
    }

    public BendOp NextOp
    {
        get
        {
            // Wraps around, so the last op's next op is the first.
            int index = (Owner.Ops.IndexOf(this) + 1) % Owner.Ops.Count;
            return Owner.Ops[index];
        }
    }

    public BendOp NextOpWithSameSetup
    {
        get
        {
            // When the next op changes setup, the search walks backward through PrevOp and returns
            // the earliest op of the contiguous run sharing this setup. Example: A(s1), B(s1),
            // C(s2) gives A for B. The walk stops if it wraps back to this op.
            var next = NextOp;
            if (next.Setup == Setup)
                return next;

            next = this;
            while (true)
            {
                var prev = next.PrevOp;
                if (prev.Setup != Setup || prev == this)
                    return next;
                next = prev;
            }
        }
    }

    public PoseSheet OnePoseSheet => _onePoseSheet ?? (_onePoseSheet = Owner.CreatePoseSheet(SeqNo, 1, false));

    public double ComputeRamOpening()
    {
        var ps = OnePoseSheet;
        var punchSpan = new DRange(PunchMounts.Select(a => a.XSpan));
        punchSpan.Min--;
        punchSpan.Max++;
        // Only outer points at Y of 10 or more take part in the clearance measure.
        var obp = ps.GetOuterPoints(false).Where(a => a.Y >= 10).ToList();
        var ramOpening = 0.0;

        var isRobot = Tech.Robotic;
        for (var index = 0; index < 3; index++)
        {
            // Robots and form bends use only the plane at angle 0. Other setups also test planes
            // tilted by half the internal angle to either side.
            if (!isRobot && !IsFormBend || index == 1)
            {
                double angle;
                switch (index)
                {
                    case 0:
                        angle = Math.PI - IntAngle / 2;
                        break;
                    case 1:
                        angle = 0;
                        break;
                    default:
                        angle = Math.PI + IntAngle / 2;
                        break;
                }

                var py = Geo.P2(0, DieHeight);
                var py2 = py.RadialMove(10, angle);
                // The plane runs through the die-height point along X and is tilted by the angle
                // in YZ. The spread of signed distances gives the clearance needed against it, and
                // the largest spread wins.
                var plane = new PlaneDef(Geo.P3(0, 0, py.Y), Geo.P3(0, py2.X, py2.Y), Geo.P3(10, 0, py.Y));
                var rng = DRange.Zero;
                foreach (var p in obp)
                    rng += plane.SignedDist(p);

                ramOpening = Math.Max(ramOpening, rng.Length);
            }
        }

        var bm = Owner.BMachine;
        // Adds a 10 margin, then keeps the result between 20 and the machine opening less tool
        // heights and 10. Example: a spread of 85 becomes 95.
        ramOpening = (ramOpening + 10).Clamp(20, bm.OpenHeight - PunchHeight - DieHeight - 10);
        ramOpening = ramOpening.Clamp(Settings.RamMinZOpen, bm.OpenHeight - PunchHeight - DieHeight - 5);

        // Reading PartFlip may compute and cache a flip; if none was cached before, the field is
        // put back to None so this read leaves it uncomputed.
        var oldFlip = mPartFlip;
        if (PartFlip == EHandlingFlip.Bump) ramOpening = Math.Min(40, ramOpening);
        if (oldFlip == EHandlingFlip.None) mPartFlip = oldFlip;

        if (bm.NCExtension == "dld")
        {
            var maxOpen = bm.OpenHeight - PunchHeight - DieHeight - Owner.Thickness - MutePosition - 11;
            if (ramOpening > maxOpen)
                ramOpening = (maxOpen).Round(1);
        }

        // The later adjustments override the earlier ones: hem table opening plus 40, then the
        // full opening when a swivel hem is used here or on the next op.
        if ((IsHem || IsHemPrebend) &&
            bm.HasHemTable)
            ramOpening = bm.HemTable.Opening + 40;


        if (bm.HasSwivelHemUnit && (UsingSwivelHem || NextOp.UsingSwivelHem))
            ramOpening = bm.OpenHeight - PunchHeight - DieHeight - Owner.Thickness - 11;

        return ramOpening;
    }

    public float OpenStroke
    {
        get
        {
            // A skipped op reuses the previous op's stroke, and a robotic last op opens fully less
            // the mute position.
            if (IsSkipped)
                return PrevOp.OpenStroke;

            if (Owner.Robotic && IsLastOp)
                return (float) (Owner.BMachine.OpenHeight - PunchHeight - DieHeight - MutePosition);

            if (mOpenStroke.IsNaN())
                mOpenStroke = (float) ComputeRamOpening().Round(5);

            var os = mOpenStroke;
            if (Setup != null && Setup.HasUnevenDies)
            {
                // Uneven dies raise the stroke to the tallest station height above the tool stack
                // plus 10.
                var hBottom = Setup.MaxStationHeight - (DieHeight + PunchHeight) + 10;
                os = Math.Max(os, (float) hBottom);
            }

            if (Tech.Robotic)
                os = Routing.GetRamOpening(os);

            // The final value never exceeds the machine opening less the tool heights and mute
            // position.
            os = (float) Math.Min(os, Owner.BMachine.OpenHeight - PunchHeight - DieHeight - MutePosition);
            return os;
        }
        set
        {
            if (mOpenStroke.EQ(value))
                return;
            mOpenStroke = value;
            Dirty(EBStatus.PunchCrash | EBStatus.RamCrash);
        }
    }

    public double MutePosition
    {
        get
        {
            var res = Settings.RamZSafety;
            // Flat bends keep the mute position at least one thickness above the flat bend target,
            // so the getter can return more than the setter stored.
            if (IsFlatBend)
                return Math.Max(res, GetBendTargetForFlatBend(0) + Owner.Thickness);
            return res;
        }
        set => Settings.RamZSafety = (float) value;
    }

    public float OpenStrokeTr
    {
        get
        {
            // Expresses the stroke above mute position plus thickness, e.g. 120 - (10 + 2) = 108.
            // The setter adds the same offset back after clamping negative input to 0.
            var openStroke = OpenStroke - (MutePosition + Owner.Thickness);
            openStroke = openStroke.Clamp(0,
                Owner.BMachine.OpenHeight - (PunchHeight + DieHeight + MutePosition + Owner.Thickness));
            return (float) openStroke;
        }
        set => OpenStroke = (float) ((Math.Max(value, 0) + (MutePosition + Owner.Thickness)));
    }

    public int[] Phases => mPhases;

    /// <summary>
    ///     Returns the op that would have to be done first to turn a non-prebent part into the non-final state before the
    ///     first phase of this op. Returns null if this op is the first phase.
    /// </summary>
    public BendOp Prebend
    {
        get
        {
            if (Phases[0] == 0) // this op is the first needed phase
                return null;

            var flex = Flexes[0];
            // The first op in Ops order that holds this flex at phase 0 is returned.
            foreach (var op in Owner.Ops)
            {
                var i = Array.IndexOf(op.Flexes, flex);
                if (i != -1 && op.Phases[i] == 0)
                    return op;
            }

            return null;
        }
    }

    /// <summary>
    ///     Returns the op that is the first phase of this op, given this op is a prebend. Returns null if this op is not a
    ///     prebend.
    /// </summary>
    public BendOp PostBend
    {
        get
        {
            if (!IsPrebend)
                return null;

            var flex = Flexes[0];
            foreach (var op in Owner.Ops)
            {
                var i = Array.IndexOf(op.Flexes, flex);
                // The first op in Ops order that holds this flex at a later phase is returned.
                if (i != -1 && op.Phases[i] > 0)
                    return op;
            }

            return null;
        }
    }

    public EHandlingFlip PartFlip
    {
        get
        {
            // None is both the sentinel and a valid result, so an op with no flip is evaluated
            // again on each read.
            if (mPartFlip == EHandlingFlip.None)
            {
                mPartFlip = EHandlingFlip.None;
                // Skipped ops, the last op in the list and ops with no later non-skipped bend keep
                // None.
                if (IsSkipped || SeqNo >= Owner.Ops.Count - 1)
                    return mPartFlip;

                var next = GetNextNonSkippedBend(1);
                if (next.SeqNo <= SeqNo)
                    return mPartFlip;

                mPartFlip = ComputeFlip(this, next);
                // Computing a flip resets any routing, which may depend on it.
                mRouting?.Reset();
            }
            return mPartFlip;
        }
        set => mPartFlip = value;
    }

    private static EHandlingFlip ComputeFlip(BendOp a, BendOp b)
    {
        var gp = a.Owner.Model.Baseplane;
        var m0 = a.OnePoseSheet[gp].XfmToMC.ExtractRotation();
        var m1 = b.ZeroPoseSheet[gp].XfmToMC.ExtractRotation();
        // This is the rotation from this op's end pose to the next op's start pose. Its quaternion
        // axis and angle classify the handling.
        var m10 = m0.GetInverse() * m1;
        var q = new Quaternion4(m10);
        var eigenVector = q.Axis;
        var sign = Geo.V3(Math.Abs(eigenVector.X), Math.Abs(eigenVector.Y), Math.Abs(eigenVector.Z));
        // When the axis is mostly along Z, the motion is a roll: up to pi/4 counts as a bump,
        // beyond ±2.356194490192345 as a half turn, and otherwise its sign picks left or right.
        // Example: roll -1.0 gives RotateL.
        if (sign.Z > sign.X && sign.Z > sign.Y)
        {
            var roll = q.Angle * Math.Sign(eigenVector.Z);
            if (Math.Abs(roll) <= Math.PI / 4)
                return EHandlingFlip.Bump;
            if (roll is < -2.356194490192345 or > 2.356194490192345)
                return EHandlingFlip.Rotate180;
            if (roll < 0)
                return EHandlingFlip.RotateL;
            return EHandlingFlip.RotateR;
        }

        // Any other axis counts as a flip once the turn exceeds pi/2.
        var angle = Math.Abs(q.Angle);
        if (angle > Math.PI / 2)
            return EHandlingFlip.Flip;
        return EHandlingFlip.Bump;
    }

    public double PunchHeight
    {
        get
        {
            // Zero marks "not computed". The height is the negated lowest Z of the first matching
            // punch mount, with 150 cached when no punch is found.
            if (_punchHeight == 0)
            {
                var bm = PunchMounts.FirstOrDefault();
                if (bm != null)
                    return _punchHeight = -bm.ZSpan.Min;
                if (mSetup != null)
                {
                    bm = mSetup.Mounts.FirstOrDefault(a => a.Tool.Kind == BTool.EKind.Punch);
                    if (bm != null)
                        return _punchHeight = -bm.ZSpan.Min;
                }

                return _punchHeight = 150;
            }

            return _punchHeight;
        }
    }

    public BendOp PrevOp
    {
        get
        {
            var cnt = Owner.Ops.Count;
            // Adding cnt keeps the index non-negative, so the first op's previous op is the last.
            int index = (Owner.Ops.IndexOf(this) - 1 + cnt) % cnt;
            return Owner.Ops[index];
        }
    }

    public IBSimStage PrevStage=> LinqExtensions.PrevElemOrDefault(Owner.Stages, this);

    public IBSimStage NextStage =>  LinqExtensions.NextElemOrDefault(Owner.Stages, this);

    public List<BDie> SuggestDies(BToolList inventory, bool interactive = false)
    {
        var inv = inventory ?? Owner.Inventory;
        var hemHolders = inv.Tools.OfType<BAdapter>().Where(a => a.IsPneumaticHemHolder).ToList();
        var res =
            (from die in inv.Tools.OfType<BDie>()
             where IsDieAcceptable(die, interactive, hemHolders.Any(a1 => a1.CanHold(die))) == EBATIssue.OK
             orderby die.Family, (die.VWidth).Round(0), die.Radius descending
             select die).ToList();
        // Walking backward lets RemoveAt drop near-duplicates without shifting unvisited entries.
        // The earlier die of a matching adjacent pair is kept, dies whose owner Id is 0 are never
        // removed, and Z-bends and hems keep the whole list.
        if (!IsZBend && !IsHem)
            for (var i = res.Count - 1; i >= 1; i--)
            {
                var die1 = res[i];
                var die2 = res[i - 1];
                if (die1.Owner.Id != 0 && die1.Family == die2.Family && die1.VWidth.EQ(die2.VWidth, 1) && die1.Angle.EQ(die2.Angle, 5) &&
                    die1.Radius.EQ(die2.Radius, 0.1))
                    res.RemoveAt(i);
            }

        return res;
    }

    #endregion
}
