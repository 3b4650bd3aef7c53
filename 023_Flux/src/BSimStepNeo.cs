using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

namespace Flux;

/// <summary>
/// One simulated step, pairing a stage with a phase; the lie arguments below run from 0 at the
/// start of the phase to 1 at its end.
/// </summary>
public class BSimStepNeo : IBSimStep
{
    private readonly BendTech mTech;
    private readonly BCellTech mCell;
    /// <summary>
    /// Cached backstop point, built on the first BCPoint read; assigning BCPoint sets it back to
    /// null so the next read rebuilds it.
    /// </summary>
    private BCPoint _bcpoint;
    /// <summary>
    /// Cached CSBasis, where zero is the not-yet-computed marker.
    /// </summary>
    private int _csBasis;
    private readonly float mDuration;
    private IGripSource _gripSrc;
    private BendOp _op;
    private readonly EBPhase mPhase;
    private readonly BRobotPose mPose;
    /// <summary>
    /// NaN until PartLie is first read; _hAxis0, _iAxis0 and _ramPos0 use the same NaN-as-unset
    /// rule and keep the previous step's end values once fetched.
    /// </summary>
    private double _partLie = Double.NaN;
    private IBSimStep _prev;
    private readonly IBSimStage mStage;
    private readonly EXferFn mXferFn;
    private double _hAxis0 = Double.NaN;
    private double _iAxis0 = Double.NaN;
    /// <summary>
    /// Output arrays reused across calls: ACBLaserPos, BendAidPos and GaugePos write into and
    /// return these same instances, so a caller keeping a result sees it change on the next call.
    /// </summary>
    private double[] _acbPos;
    private Point3[] _baPos;
    private Point3[] _gPos;
    private double _ramPos0 = Double.NaN;
    /// <summary>
    /// _pose0 is the start pose taken from the previous step; _poseBuffer and _poseBuffer2 are
    /// interpolation targets reused by RobotPose, and ResetPrev clears the first two.
    /// </summary>
    private BRobotPose _pose0;
    private BRobotPose _poseBuffer;
    private BRobotPose _poseBuffer2;

    /// <summary>
    /// A regrip flagged DuringBend is replaced by its bend op before anything else, so mStage,
    /// mTech and the op used by both switches all come from the BendOp itself. mPose is
    /// WithWaypoint applied for this phase, and stays null through ?. when no pose is given.
    /// </summary>
    public BSimStepNeo(IBSimStage stage, EBPhase phase, BRobotPose pose)
    {
        // convert regrip-during-bend to bend

        if ((stage as BCRegrip)?.DuringBend == true) stage = ((BCRegrip)stage).Op;

        mStage = stage;
        mPhase = phase;
        mPose = pose?.WithWaypoint(phase, stage.Waypoints);
        mTech = stage.Tech;
        mCell = mTech.Cell;

        // The when guard on the PartRotate/OutSlide arm covers both phases: only robotic jobs
        // whose op routes out by bump-forward get FirstHalf for PartRotate and SecondHalf for
        // OutSlide; otherwise these phases fall to AccDec. Bending uses SecondHalf with ACB
        // insertion during bending, else Reverse.
        var robotic = mTech.Robotic;
        // Non-bend stages read their flags from Ops[0]. Durations traced through the switch below:
        // PreBendSafe lasts 3 for the op with SeqNo 0 and 2 later; GaugeRetract with 2 trajectory
        // steps lasts 2.25; PressHold with a laser ACB taking 3 measurements lasts 6; Bending with
        // ACB insertion lasts 3, one unit per third that BendLie uses; PartRotate on the last op
        // lasts 0.
        var op = mStage as BendOp ?? mTech.Ops[0];

        // figure out transfer function for this phase

        mXferFn = phase switch
        {
            EBPhase.UpRelease or EBPhase.PickApproach or EBPhase.PickLBApproach1 or EBPhase.PickLBApproach2 or EBPhase.JawSecure or EBPhase.JawSecure2
                or EBPhase.DropAloftFore => EXferFn.StartGroup,
            EBPhase.UpOpen or EBPhase.OverBending or EBPhase.PickLBDeposit1 or EBPhase.PickLBContact or EBPhase.JawZLevel or EBPhase.DropRelease => EXferFn.EndGroup,
            EBPhase.DownPinch or EBPhase.PickImage1 or EBPhase.PickImage2 or EBPhase.PickImage4 or EBPhase.PickContact =>
                EXferFn.FirstHalf,
            EBPhase.PickSeparate or EBPhase.PickLiftClear or EBPhase.PickStartSwing or EBPhase.JawSwing or EBPhase.DropAloftAft or EBPhase.DropSafe =>
                EXferFn.Linear,
            EBPhase.PartRotate or EBPhase.OutSlide when robotic && op.Routing.Out == BRouting.EOut.BumpForward => phase == EBPhase.OutSlide ? EXferFn.SecondHalf : EXferFn.FirstHalf,
            EBPhase.Bending => op.ACBInsertDuringBending ? EXferFn.SecondHalf : EXferFn.Reverse,
            _ => EXferFn.AccDec,
        };

        // figure out duration of this phase

        mDuration = phase switch
        {
            EBPhase.OutSlide or EBPhase.OutRotateInPlane or EBPhase.SideSlide or EBPhase.PickImage1 or EBPhase.PickImage2 or EBPhase.PickImage3 or EBPhase.PickImage4 or
                EBPhase.PickApproach or EBPhase.PickLBApproach1 or EBPhase.PickLBSwing or EBPhase.JawSecure or EBPhase.DropAloftFore or EBPhase.DropAloftAft or EBPhase.DropSafe or
                EBPhase.DropHome => 2,
            EBPhase.PickStartSwing or EBPhase.JawSwing or EBPhase.RegripStnMove => 1.5f,
            EBPhase.PreBendSafe => op.SeqNo == 0 ? 3 : 2,
            EBPhase.FrontOfStation or EBPhase.RegripPreSafe1 => op.SeqNo == 0 ? 2 : 1,
            EBPhase.DownMute => op.InsertBeforeBG ? 2 : 1,
            EBPhase.GaugeRetract => op.BGTrajectorySteps + 0.25f,
            EBPhase.PressHold => op.ACB != null && op.ACBSystem == EACBSystem.Laser ? 2 * op.ACB.Measurements : 1,
            EBPhase.Bending => op.ACBInsertDuringBending ? 3 : op.RegripDuringBend ? 2 : 1,
            EBPhase.PartRotate => op.IsLastOp ? 0 : op.PartFlip == EHandlingFlip.Bump ? 1 : 2,
            _ => 1
        };

        // A null pose keeps the default duration, matching the ?. call on WithWaypoint above.
        if (pose?.IsCell7000 == true && phase == EBPhase.DropApproach) mDuration = 3;
    }

    /// <summary>
    /// Backstop position with sim-only options already applied
    /// </summary>
    public BCPoint BCPoint
    {
        // The result is cached after the first read. It starts from the pose's speed, tolerance
        // and interpolation (2 for forward kinematics, 1 otherwise), replaced by a custom
        // waypoint's own values. It then applies Z offsets, builds the point, and moves imaging
        // poses onto the camera.
        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        get
        {
            // True when the stage has no shelf, or no cell component holds that shelf as its top
            // pallet; otherwise the conveyor's WaypointWithHeight flag decides.
            bool IsWaypointWithHeight(IBSimStage stage)
            {
                bool result = true;
                BCComponent component = null;
                if (stage is BCDeposit) component = (stage as BCDeposit).Shelf;
                if (stage is BCPickup) component = (stage as BCPickup).Shelf;
                if (component == null) return result;
                var conveyor = mCell.Components.FirstOrDefault(ax => BPalletConveyor.GetPalletOnTop(ax) == component);
                if (conveyor == null) return result;
                return ((BPalletConveyor)conveyor.Item).WaypointWithHeight;
            }
            if (_bcpoint != null) return _bcpoint;

            // preliminaries

            int ipMove = Pose.Speed;
            int tolerance = Pose.Tolerance;
            int interpolation = Pose.IsForwardK ? 2 : 1;
            (int speed, int tol, int ip) = (ipMove, tolerance, interpolation);
            var pose = Pose;

            var stnPos = BendCellExtensions.RegripStnPos(this, mStage, 1);
            // postBend is 1 once a bend op's step is past 0.9 of the bend at its end, and also for
            // a regrip's out-moving phases; BCPoint.Make receives it as its last argument.
            int postBend = mStage is BendOp && BendLie(1) > 0.9 ? 1 : 0;
            if (mStage is BCRegrip && mPhase is EBPhase.OutRotateInPlane or EBPhase.SideSlide or EBPhase.OutSlide or EBPhase.OutLower)
                postBend = 1;

            // When Phase is itself a custom phase, speed, tolerance and interpolation come from
            // the waypoint stored under it.
            if (Phase.IsCustom())
            {
                var waypoint = Stage.Waypoints[Phase];
                speed = waypoint.Speed;
                tol = waypoint.Tolerance;
                ip = waypoint.Kinematic == EKinematic.Forward ? 2 : 1;
            }

            // vertical offset to prevent interference with sheet(s)

            if (Phase is EBPhase.PickSeparate or EBPhase.PickLiftClear)
                pose = pose.ZMoved(-mTech.Thickness * 3);
            // Separator-sheet phases shift Z by three thicknesses of the first deposit's separator
            // sheet, as pick separation does above with the job thickness; with thickness 2 the
            // ZMoved argument is -6.
            if (Phase is EBPhase.SepTemp1 or EBPhase.SepTemp2 or EBPhase.SepAir)
                pose = pose.ZMoved(-mTech.Cell.Deposits[0].SeparatorInfo.Sheet.Thickness * 3);

            // Floor compensation applies only when the stage has no explicit waypoint for this
            // phase. It needs CSBasis above the area's base number, so pickup phases that
            // decrement CSBasis back to NCSPickupArea, such as PickStartSwing, skip it. Deposits
            // must also stay below NCSBendTool, and DropRetreat2 in forward kinematics is
            // excluded.
            if (!mStage.Waypoints.ContainsKey(Phase))
            {
                if (mStage is BCPickup pickup && (pickup.Shelf?.CanChangeFloorZ == true || !IsWaypointWithHeight(mStage))
                    && CSBasis > mCell.NCSPickupArea)
                    pose = pose.ZMoved(-pickup.Shelf.FloorZ);
                if (mStage is BCDeposit deposit && (deposit.Shelf?.CanChangeFloorZ == true || !IsWaypointWithHeight(mStage))
                    && CSBasis > mCell.NCSDepositArea && CSBasis < mCell.NCSBendTool
                    && (Phase != EBPhase.DropRetreat2 || !pose.IsForwardK))
                    pose = pose.ZMoved(-deposit.Shelf.FloorZ);
            }

            // The point is cached here, before the imaging changes below, which edit this same
            // object.
            _bcpoint = BCPoint.Make((BM5000Tech)mCell, pose, stnPos, CSBasis, speed, tol, postBend);
            _bcpoint.Interpolation = ip;

            // Imaging poses switch to the camera tool and shift X by the image midpoint. With a
            // profile gripper, Y shifts by the slide maximum, negated when GripCtrl bit 128 is set
            // and negated again when axis 4 is at 180, so both conditions together leave it
            // positive.
            if (mStage is BCPickup && Phase.IsImaging(mStage))
            {
                _bcpoint.NTCP = BCellTech.NCSCamera;
                _bcpoint.TopsRot.X = 180;
                _bcpoint.TopsPt.Z = 250;
                double xofs = mCell.XYImage.Midpoint.X;
                double yofs = 0;
                if (mCell.Gripper is BProfileGrip profGrip)
                {
                    yofs = profGrip.YSlide.Max * ((_bcpoint.GripCtrl & 128) != 0 ? -1 : 1);
                    if (pose.Axes[4].EQ(180)) yofs *= -1;
                }
                _bcpoint.TopsPt.X += xofs;
                _bcpoint.IWBPt.X += xofs;
                _bcpoint.TopsPt.Y += yofs;
                _bcpoint.IWBPt.Y += yofs;
                // Axes is copied, its first entry gets the same X shift, and the copy is assigned
                // back.
                var axes = _bcpoint.Axes.ToArray();
                axes[0] += xofs;
                _bcpoint.Axes = axes;
            }

            return _bcpoint;
        }
        // The assigned value is ignored; any assignment only clears the cache.
        set => _bcpoint = null;
    }

    public BendMachine BendMC => mTech.BMachine;

    /// <summary>
    /// The coordinate system number used for this step.
    /// </summary>
    public int CSBasis
    {
        // The base number depends on the stage type and is then adjusted per phase. With
        // NCSPickupArea 10, a pickup step starts at 11, becomes 12 for JawSecure, 10 for
        // PickStartSwing, 14 for SepSecure1 and 15 for SepTemp1. DropAloftFore and the light-table
        // phases replace it outright, and other stage types throw BadCaseException. A computed 0
        // is not remembered, because 0 means unset.
        get
        {
            if (_csBasis != 0) return _csBasis;

            int result = Stage switch
            {
                BCPickup => mCell.NCSPickupArea + 1,
                BCDeposit => mCell.NCSDepositArea + 1,
                BCRegrip { UsesStation: true } => BCellTech.NCSRegripStn,
                BCRegrip or BendOp => Op.GetMountCS(mCell),
                _ => throw new BadCaseException(Stage)
            };

            switch (Phase)
            {
                case EBPhase.JawSecure or EBPhase.JawSecure2 or EBPhase.PickLiftClear or EBPhase.PickSecure:
                    result++;
                    break;
                case EBPhase.PickStartSwing or EBPhase.SepSecure3 or EBPhase.SepHome or EBPhase.DropAloftAft or EBPhase.DropHome or EBPhase.JawSwing or EBPhase.JawSwing2:
                    result--;
                    break;
                case EBPhase.SepSecure1 or EBPhase.SepSecure2:
                    result += 3;
                    break;
                case EBPhase.SepTemp1 or EBPhase.SepTemp2 or EBPhase.SepAir:
                    result += 4;
                    break;
                case EBPhase.DropAloftFore:
                    result = Op.GetMountCS(mCell);
                    break;
                // The range uses the numeric order of EBPhase, so every phase declared between
                // PickLBApproach1 and PickLBContact matches.
                case >= EBPhase.PickLBApproach1 and <= EBPhase.PickLBContact:
                    result = mCell.NCSLightTable;
                    break;
                case EBPhase.PickImage1 or EBPhase.PickImage2 or EBPhase.PickImage3 or EBPhase.PickImage4 or EBPhase.PickFlipCamera:
                    // Imaging uses the light table's system only when the pickup is configured for
                    // it; otherwise the pickup value stands.
                    if (mCell.Pickup.UseLightTable) result = mCell.NCSLightTable;
                    break;
            }

            return _csBasis = result;
        }
    }

    /// <summary>
    /// The trapezoidal duration of the step, before re-time.
    /// </summary>
    public float Duration
    {
        get => mDuration;
        // The init accessors let an object initializer replace the values the constructor derived.
        init => mDuration = value;
    }

	/// <summary>
	/// The grip source of the stage for this step.
	/// </summary>
	public IGripSource GripSrc
	{
        get
        {
            // Computed once. For a regrip stage, steps listed before the RegripGrip step take the
            // grip source of the previous sim stage, or of the bend op when the regrip happens
            // during a bend, instead of the regrip's own.
            if (_gripSrc == null)
            {
                _gripSrc = mStage.GetGripSource(Phase);
                if (mStage is BCRegrip regrip)
                {
                    if (mStage.Steps.IndexOf(this) < mStage.Steps.IndexOf(s => s.Phase == EBPhase.RegripGrip))
                        _gripSrc = (!regrip.DuringBend ? mTech.GetPrevSimStage(mStage) : regrip.Op).GetGripSource(Phase);
                }
            }
            return _gripSrc;
        }
    }

    /// <summary>
    /// The grip configuration of GripSrc.
    /// </summary>
    public BGripConfig GripConfig => GripSrc.GripConfig;

    /// <summary>
    /// The cups, if any, that leak during this step.
    /// </summary>
    public ImmutableArray<bool> LeakyCups
    {
        get
        {
            // While a deposit holds a separator sheet in this phase, the deposit's leak pattern
            // replaces the grip source's.
            if (mStage is BCDeposit deposit && Phase.IsSepSheetHolding(deposit)) return deposit.LeakyCups;
            return GripSrc.LeakyCups;
        }
    }
	
	/// <summary>
	/// The bend operation that provides geometry for this step.
	/// </summary>
	public BendOp Op => _op ?? (_op = mTech.Ops[(int)PartLie]);
	
	/// <summary>
	/// The non-integer ordinal number of the bend op assocatiated with this step.
	/// </summary>
	public double PartLie
	{
		get
		{
			// The integer part is the bend op's SeqNo, and 0.999999 marks after the bend while
			// keeping Op's truncation on the same op. Example: a step of op 2 at or after Bending
			// gives 2.999999, Op reads Ops[2], and BendLie's plain branch returns 1. Non-robotic
			// bend ops compare phases by enum order; robotic ones compare step positions within
			// the stage. Other stages take the last bend op sequenced before them.
			if (Double.IsNaN(_partLie))
			_partLie = mStage switch
			{
                BCPickup or BCRegrip { PostPickup: true } => 0,
                BCRegrip { AtClamping: true } regrip => regrip.Op.SeqNo,
                BendOp op when !mTech.Robotic => op.SeqNo + (Phase >= EBPhase.Bending ? 0.999999 : 0),
                BendOp op => op.SeqNo + (mStage.Steps.IndexOf(this) >= mStage.Steps.IndexOf(a => a.Phase == EBPhase.Bending) ? 0.999999 : 0),
                _ => (mTech.Stages.Before(mStage).OfType<BendOp>().Last()).SeqNo + 0.999999
            };
            return _partLie;
		}
	}

        /// <summary>
        /// Remaps custom waypoint phases to their drawing counterparts. May not be equal to <see cref="Phase"/> if using a custom waypoint.
        /// </summary>
        public EBPhase Phase => mPhase.IsCustom() ? Stage.Waypoints[mPhase].Anchor : mPhase;
        public BRobotPose Pose => mPose;
        /// <summary>
        /// Fetched lazily and cached; it may be null, and the lie-1 chaining methods below fall
        /// back with ?? when it is.
        /// </summary>
        IBSimStep Prev => _prev ?? (_prev = mTech.GetPreviousStep(mStage, this));

        /// <summary>
        /// The stage of the sequence that this step belongs to.
        /// </summary>
        public IBSimStage Stage => mStage;

    /// <summary>
    /// The speed transfer function to use in speed profile calculations.
    /// </summary>
    public EXferFn XferFn
    {
        get => mXferFn;
        init => mXferFn = value;
    }

    /// <summary>
    /// Gets the laser ACB position at the given lie, if one is enabled for the bend op.
    /// </summary>
    /// <param name="lie"></param>
    /// <returns></returns>
    public double[] ACBLaserPos(double lie)
    {
        // No ACB gives null. Non-bend stages hold a position: after a post-bend regrip they copy
        // the op's final step at lie 1. Otherwise they keep the previous step's end value, or a
        // two-element zero array when there is no predecessor, cached so later calls return it
        // unchanged.
        if (Op.ACB == null) return null;

        if (Stage is not BendOp)
        {
            if (Stage is BCRegrip { Flavor: BCRegrip.EFlavor.PostBend })
                return Op.Steps.Final().ACBLaserPos(1);
            return _acbPos ??= Prev?.ACBLaserPos(1) ?? new double[2];
        }

        var op = Op;
        var phase = Phase;
        var bendOp = op;
        // While a regrip at clamp still comes before gauge retraction, the previous op's final ACB
        // position is held.
        if (bendOp.RegripAtClamp && phase.BeforeGaugeRetract(bendOp)) return bendOp.PrevOp.Steps.Final().ACBLaserPos(1);
        // Laser systems refill the shared two-element array in place, passing whether the bend is
        // less than half done. Other systems return whatever _acbPos already holds, which can be
        // null.
        if (bendOp.ACBSystem == EACBSystem.Laser) BendOpStep.ACBLaserPosEx(bendOp, phase, BendLie(lie) < 0.5, lie, _acbPos ?? (_acbPos = new double[2]));
        return _acbPos;
    }

    /// <summary>
    /// Appends the read-only TAL code for this operation, along with nearby bend op commands.
    /// </summary>
    /// <param name="sb"></param>
    public void AppendCode(StringBuilder sb)
    {
        // Produces a template with a {0:000} marker where the point id goes, or null to write
        // nothing. Regrip and bend-op stages have their own builders; other stages choose by
        // phase.
        string Text()
        {
            if (mStage is BCRegrip r) return RegripText(r);
            if (mStage is BendOp b) return BendOpText(b);
            return Phase switch
            {
                EBPhase.PickContact or EBPhase.SepContact or EBPhase.JawContact => "MOVE_TO_LOAD (P{0:000});\r\nHOLD " + ToolID(),
                EBPhase.PickSeparate or EBPhase.JawSeparate => "MOVE_TO_STOP (P{0:000});\r\nSEPARATE (Meth001);",
                EBPhase.SepLift => "MOVE_TO_STOP (P{0:000});\r\nSEPARATE (Meth002);",
                EBPhase.PickLBDeposit1 or EBPhase.DropRelease or EBPhase.SepTouchPart or EBPhase.RegripLowerToStn => "MOVE_TO_STOP (P{0:000});\r\nUNHAND " + ToolID(),
                EBPhase.PickLBContact => "MOVE_TO_STOP (P{0:000});\r\nHOLD " + ToolID(),
                EBPhase.PickImage1 or EBPhase.PickImage2 or EBPhase.PickImage3 or EBPhase.PickImage4 => "MOVE_TO_VISION (P{0:000}, CAD[Pict" + $"{PictID():000}]);",
                _ => "MOVE (P{0:000});",
            };
        }

        // The picture number is the index of the first fine-image recognition, plus the phase's
        // distance from PickImage1, plus 1. With index 2 and a phase two past PickImage1, it is 5,
        // written Pict005.
        int PictID() => mCell.Recogs.IndexOf(f => f.Type == BNC.Recog.EType.PartFineImage) + (mPhase - EBPhase.PickImage1) + 1;

        // Tool number of GripConfig padded to three digits, so tool 4 yields (TOOL004);.
        string ToolID()
        {
            var toolID = mCell.GetToolNumber(GripConfig).ToString("D3");
            return $"(TOOL{toolID});";
        }

        // Phases shared with bending are rendered from the regrip's op. With a station, TOOL002 is
        // held on entry and released once the gripper holds again. At-clamping station regrips
        // hold TOOL002 and release TOOL001 before retracting.
        string RegripText(BCRegrip regrip)
        {
            string result;
            switch (Phase)
            {
                case EBPhase.DownMute or EBPhase.DownPinch or EBPhase.GaugeRetract or EBPhase.UpOpen or EBPhase.LowerToDie or EBPhase.PostBendSafe:
                    return BendOpText(regrip.Op);
                case EBPhase.Decompress: return null;
                case EBPhase.RegripStnIn:
                    result = "MOVE_TO_STOP (P{0:000});";
                    if (regrip.UsesStation) result += "\r\nHOLD (TOOL002);";
                    return result;
                case EBPhase.RegripLowerToStn: return "MOVE_TO_STOP (P{0:000});\r\nUNHAND (TOOL001);";
                case EBPhase.RegripGrip:
                    result = "MOVE_TO_STOP (P{0:000});\r\nHOLD " + ToolID();
                    if (regrip.UsesStation) result += "\r\nUNHAND (TOOL002);";
                    return result;
                case EBPhase.RegripRetract or EBPhase.RegripRelease:
                    if (regrip.AtClamping && regrip.UsesStation) result = "HOLD (TOOL002);\r\nUNHAND (TOOL001);\r\n";
                    else result = regrip.UsesStation ? "" : "UNHAND (TOOL001);\r\n";
                    return result + "MOVE (P{0:000});";
                default: return "MOVE (P{0:000});";
            }
        }

        // Returns null for press-only phases, so AppendCode writes no line for them; anything not
        // handled falls through to a plain MOVE.
        string BendOpText(BendOp op)
        {
            string prefix = "";
            switch (Phase)
            {
                case EBPhase.DownMute:
                    if (op.InsertBeforeBG) prefix = "MOVE_TO_STOP (P{0:000});\r\nSTART_BACKSTOP ();\r\n";
                    prefix += "MOVE (P{0:000}) DO CLOSE ();";
                    return prefix;
                case EBPhase.DownPinch: return "MOVE_TO_BACKSTOP (P{0:000});";
                case EBPhase.GaugeRetract or EBPhase.PressHold or EBPhase.OverBending or EBPhase.Decompress or EBPhase.LowerToDie:
                    return null;
                case EBPhase.RegripRetract: return "UNHAND (TOOL001);\r\nMOVE (P{0:000});";
                case EBPhase.RegripGrip:
                    prefix = "MOVE_TO_STOP (P{0:000});";
                    var toolID = op.Tech.Cell.GetToolNumber(GripConfig).ToString("D3");
                    prefix += $"\r\nHOLD (TOOL{toolID});";
                    return prefix;
                case EBPhase.Bending:
                    prefix = "";
                    var mode = op.Routing.Bend;
                    // Simple and no-support bends release the gripper before bending, unless the
                    // part regrips during the bend or the previous stage is a no-support regrip.
                    if (!op.RegripDuringBend && mode is BRouting.EBend.Simple or BRouting.EBend.NoSupport)
                        if (op.PrevStage is not BCRegrip { NoSupport: true })
                            prefix = "UNHAND (TOOL001);\r\n";
                    if (mode == BRouting.EBend.NoSupport)
                    {
                        prefix += "BEND ();";
                        if (!op.RegripDuringBend) prefix += "\r\nMOVE_AFTER_BEND (P{0:000});";
                        else prefix += "\r\nMOVE (P{0:000});";
                    }
                    else if (op.IsHem) prefix += "FOLD ();";
                    else prefix += "BEND_WITH_SUPPORT (P{0:000});";
                    // Any bend mode other than the default appends a re-hold of the mount tool
                    // after the bend line, unless the part regrips during the bend.
                    if (mode != default && !Op.RegripDuringBend)
                    {
                        var mountToolID = op.Tech.Cell.GetToolNumber(GripConfig).ToString("D3");
                        prefix += $"\r\nHOLD (TOOL{mountToolID});";
                    }
                    return prefix;

                case EBPhase.UpOpen:
                    // The backstop starts here when BGMovePhase names UpOpen, or names
                    // PostBendSafe while the part bumps backward. It is joined with a line break
                    // after OPEN_WITH_SUPPORT and with DO after MOVE_IF_OPEN.
                    prefix = op.Routing.TravelWithRam
                        ? "OPEN_WITH_SUPPORT (P{0:000})"
                        : "OPEN ();\r\nMOVE_IF_OPEN (P{0:000})";
                    if (BGMovePhase() == EBPhase.UpOpen || (BGMovePhase() == EBPhase.PostBendSafe &&
                        op.Routing.Out == BRouting.EOut.BumpBackward))
                        prefix += (op.Routing.TravelWithRam ? ";\r\n" : " DO ") + "START_BACKSTOP ()";
                    return prefix + ";";

                case EBPhase.PostBendSafe:
                    if (BGMovePhase() != EBPhase.PostBendSafe) return "MOVE (P{0:000});";
                    return "MOVE (P{0:000}) DO START_BACKSTOP ();";
                // PartInsert closes the press itself only when the op has no DownMute step and
                // either its first phase value is positive or it is a hem.
                case EBPhase.PartInsert when (op.Phases[0] > 0 || op.IsHem) && op[EBPhase.DownMute] == null:
                    return "MOVE (P{0:000}) DO CLOSE ();";
                case EBPhase.UpRelease when op.IsHem: return null;
                case EBPhase.CatchAfterBend:
                    if (op.RegripDuringBend)
                    {
                        toolID = Op.Tech.Cell.GetToolNumber(GripConfig).ToString("D3");
                        // Doubled braces in the interpolated string leave literal {0:000} markers,
                        // which string.Format in AppendCode then fills with the point id.
                        return $"MOVE_AFTER_BEND (P{{0:000}});\r\nMOVE_TO_STOP (P{{0:000}});\r\nHOLD (TOOL{toolID});";
                    }
                    break;
                // back up a little part way through these, no hands
                case EBPhase.RegripSwivel1 or EBPhase.RegripSwivel2 or EBPhase.RegripSwivel3 or EBPhase.RegripSwivel4 or EBPhase.RegripSwivel5 or EBPhase.RegripSwivel6 or EBPhase.RegripSwivel7 or EBPhase.RegripSwivel8:
                    // Only the swivels directly before and after the Bending step in the op's step
                    // list get stop and after-bend moves; the others fall through to MOVE.
                    if (op.RegripDuringBend)
                    {
                        var index = op.Steps.IndexOf(p => p.Phase == EBPhase.Bending);
                        var i = op.Steps.IndexOf(q => q.Phase == Phase);
                        if (i == index - 1) return "MOVE_TO_STOP (P{0:000});";
                        if (i == index + 1) return "MOVE_AFTER_BEND (P{0:000});";
                    }
                    break;
            }
            return "MOVE (P{0:000});";

            // Picks the phase whose line carries START_BACKSTOP: the next op's DownMute when that
            // op inserts before the backstop, UpOpen for bump-forward or hug-bump exits, otherwise
            // PostBendSafe.
            EBPhase BGMovePhase()
            {
                if (!Op.IsLastOp && Op.NextOp.InsertBeforeBG) return EBPhase.DownMute;
                var result = Op.Routing.Out is BRouting.EOut.BumpForward or BRouting.EOut.HugBump
                    ? EBPhase.UpOpen : EBPhase.PostBendSafe;
                return result;
            }
        }

        string a = Text();
        if (a == null) return;

        // CommentCode wraps the point prefix and template, then Format fills in the id; with Id 7
        // the marker becomes P007.
        sb.AppendLine(string.Format(BendCellExtensions.CommentCode(this, BCPoint.Prefix + a), BCPoint.Id));
    }


    /// <summary>
    /// The pose of the bend aid assembly, as an array of coordinates.
    /// The Z height is adjusted to allow for the swivel motion.
    /// </summary>
    /// <param name="lie"></param>
    /// <returns></returns>
    public Point3[] BendAidPos(double lie)
    {
        // Writes one entry per bend aid into the reused _baPos. With no setup, or outside a
        // bend-op stage, the array is returned as it stands. The switch arms are tried in order,
        // so the static-angle arms claim every phase first.
        var op = Op;
        _baPos ??= new Point3[Op.BAPos.Length];
        if (op.Setup == null) return _baPos;
        if (Stage is not BendOp) return _baPos;

        var meth = op.Settings.BAMethod;
        // maxAng in degrees: the static angle setting, or half the end turn angle; xlie is the
        // fraction of it reached.
        double maxAng = meth == Sheaf.EBAMethod.StaticAngle
            ? op.Settings.BAStaticAngle
            : op.EndTurnAngle.R2D() / 2;
        // With the default method, UpRelease at lie 0.5 gives 0.5 + 0.25 = 0.75, and UpOpen runs
        // from 0.5 down to 0. ProductTilt with tilt 9 and maxAng 45 gives 1.2 during UpOpen,
        // carrying the aid past maxAng by the tilt.
        var xlie = Phase switch
        {
            EBPhase.RegripStnIn when meth == Sheaf.EBAMethod.StaticAngle => lie,
            _ when meth == Sheaf.EBAMethod.StaticAngle => 1,
            EBPhase.UpRelease when meth == default => 0.5 + (1 - lie) / 2,
            EBPhase.UpOpen when meth == default => (1 - lie) / 2,
            EBPhase.UpOpen when meth == Sheaf.EBAMethod.ProductTilt => 1 + op.Settings.BATiltAngle / maxAng,
            EBPhase.BATilt when meth == Sheaf.EBAMethod.ProductTilt => 1 + lie * op.Settings.BATiltAngle / maxAng,
            EBPhase.BAReturn when meth == Sheaf.EBAMethod.ProductTilt => (1 - lie) * (1 + op.Settings.BATiltAngle / maxAng),
            EBPhase.UpOpen when meth == Sheaf.EBAMethod.ReturnInUDP => 1,
            EBPhase.BAReturn when meth == Sheaf.EBAMethod.ReturnInUDP => 1 - lie,
            EBPhase.UpRelease when meth == Sheaf.EBAMethod.ReturnInUDP || meth == Sheaf.EBAMethod.ProductTilt => 1,
            EBPhase.Bending or EBPhase.PressHold or EBPhase.OverBending => BendLie(lie),
            _ => 0,
        };
        var angle = xlie * maxAng;
        // ComputeTilt receives xlie, not the raw lie.
        var tilt = ComputeTilt(Op, Phase, xlie);
        for (int i = 0; i < _baPos.Length; i++)
        {
            var g = op.BAPos[i];
            _baPos[i].X = g.X;
            _baPos[i].Y = g.Enabled ? angle : 0;
            // Enabled aids rise by g.Z over the cosine of their angle plus the tilt, so at 60
            // degrees the cosine is 0.5 and g.Z counts double. Disabled aids keep angle 0 and add
            // g.Z unchanged.
            _baPos[i].Z = op.DieHeight + g.Z / Math.Cos(_baPos[i].Y.D2R()) + (g.Enabled ? tilt : 0);
        }
        return _baPos;
    }

    /// <summary>
    /// Fraction of the way through the bend phase for step at given lie.
    /// </summary>
    /// <param name="lie"></param>
    /// <returns></returns>
    public double BendLie(double lie)
    {
        var op = Op;
        if (Phase == EBPhase.Bending)
        {
            // With ACB insertion during bending, the phase splits into thirds: the first third
            // goes to lie2, where the trigger angle lies between the start and end angles; the
            // second holds there; the last finishes. Example: lie 0.2 uses 0.6 along 0 to lie2,
            // and lie 0.8 uses 0.4 along lie2 to 1.
            if (op.ACBInsertDuringBending)
            {
                var startAngle = Math.PI - Math.Abs(op.StartTurnAngle);
                var endAngle = op.IntAngle;
                var junkAngle = op.ACB.TriggerAngle;
                var lie2 = junkAngle.LieOn(startAngle, endAngle);
                if (lie < 1 / 3d) return (lie * 3).Along(0, lie2);
                else if (lie < 2 / 3d) return lie2;
                else return (lie * 3 - 2).Clamp().Along(lie2, 1);
            }
            else return lie;
        }
        else
        {
            // Regrip phases of a following post-bend regrip stay at the bend's end, or at the
            // springback lie when overbending is needed. In the pattern, and binds tighter than
            // or, so the range is one alternative.
            bool zoomPostBend = op.NextStage is BCRegrip { Flavor: BCRegrip.EFlavor.PostBend }
                && Phase is EBPhase.RegripRetract or EBPhase.RegripGrip or EBPhase.RegripRelease
                or >= EBPhase.RegripLowerToStn and <= EBPhase.RegripRelease;
            if (zoomPostBend)
            {
                if (!op.NeedsOverbending) return 1;
                return op.SimSpringbackLie;
            }
            // PressHold sits at the springback lie only when overbending; OverBending goes from 1
            // to the springback lie; SpringDown and Decompress go from it back to 1.
            if (Phase is EBPhase.SpringDown or EBPhase.Decompress or EBPhase.PressHold or EBPhase.OverBending)
            {
                var sprLie = op.SimSpringbackLie;
                return Phase switch
                {
                    EBPhase.PressHold => op.NeedsOverbending ? sprLie : 1,
                    EBPhase.OverBending => lie.Along(1, sprLie),
                    _ => lie.Along(sprLie, 1),
                };
            }
            // Other phases read PartLie's fraction: 0.999999 means after the bend and yields 1,
            // while a whole number yields 0.
            var diff = PartLie - (int)PartLie;
            if (diff > 0.5) return 1;
            return 0;
        }
    }

    /// <summary>
    /// Returns a human-readable description of the term being executed at the given point in time after the phase began.
    /// </summary>
    /// <param name="lie"></param>
    /// <returns></returns>
    public string Describe(double lie)
    {
        // Uses mPhase, not the remapped Phase, so custom waypoints show their own DisplayPhase.
        // Developers see the raw phase name and the lie to three places.
        var s = BA.DeveloperMC ? $"{mPhase} {lie.Round(3)}" : mPhase.XL();
        if (mPhase.IsCustom()) s = Stage.Waypoints[mPhase].DisplayPhase;
        if (mPhase == EBPhase.Bending) s = $"{s} {TurnAngle(lie).ToSAngle(1)}";
        return s;
    }

    /// <summary>
    /// Gets the height of the sheet dispenser cup where it is currently.
    /// The result is not clamped to a maximumum open distance.
    /// </summary>
    /// <param name="lie"></param>
    /// <returns></returns>
    public double DispenserLift(double lie)
    {
        // The closed height is four sheet thicknesses above the cup height, so thickness 1.5 and
        // cup 20 give 26. The far height is the dispenser's lift plus 18, with a constant fallback
        // when the cell has no BDispenser. Phases strictly between JawSecure and JawSecure2 by
        // enum value hold far, and the two end phases ramp.
        var disp = mCell.Dispenser?.Item as BDispenser;
        double cupH = mCell.DispenserCup.Item1;
        double closedH = mTech.Thickness * 4 + cupH;
        double farH = (disp?.Lift ?? 632.3) + 18;
        double height = Phase switch
        {
            EBPhase.JawSecure => lie.Along(closedH, farH),
            > EBPhase.JawSecure and < EBPhase.JawSecure2 => farH,
            EBPhase.JawSecure2 => lie.Along(farH, closedH),
            _ => closedH
        };
        return height;
    }

    /// <summary>
    /// The gauge positions, copied into persistent arrays for the owning run.
    /// </summary>
    /// <param name="lie"></param>
    /// <returns></returns>
    public Point3[] GaugePos(double lie)
    {
        // Phases without gauge motion, and retraction on ops with NoRetraction, return a copy of
        // the previous step's end positions, or mapping point plus gauge vectors for the first
        // step. That copy is made once and returned unchanged afterwards, while moving phases
        // rewrite _gPos on every call.
        var move = GetBGMove();
        var basePt = Op.MappingPt;
        var op = Op;
        if (move is EBGMove.None || (move is EBGMove.Retract && Op.NoRetraction))
        {
            if (_gPos == null)
            {
                if (Prev == null) _gPos = op.Gauges.Select(a => op.MappingPt + a.Vec).ToArray();
                else _gPos = Prev.GaugePos(1).ToArray();
            }
            return _gPos;
        }

        _gPos ??= new Point3[mTech.BMachine.Gauges.Length];

        switch (move)
        {
            case EBGMove.Retract:
                var gauges = op.Gauges;
                if (BendMC.CanBGMoveDiagonal)
                {
                    // Diagonal machines retract in two halves when some gauge retracts in X and
                    // some gauge in Z: Y and Z reach full first, then X. At lie 0.75, Y and Z are
                    // full and X is at 0.5. Otherwise every component scales with lie.
                    var both = gauges.Any(a => !a.Retract[0].X.IsZero()) && gauges.Any(a => !a.Retract[0].Z.IsZero());
                    for (int i = 0; i < _gPos.Length; i++)
                    {
                        var gauge = gauges[i];
                        _gPos[i] = basePt + gauge.Vec;
                        var vec = gauge.Retract[0];
                        if (both)
                        {
                            if (lie < 0.5)
                            {
                                _gPos[i] += Geo.V3(0, vec.Y * lie * 2, vec.Z * lie * 2);
                            }
                            else
                            {
                                _gPos[i] += Geo.V3(vec.X * (lie * 2 - 1), vec.Y, vec.Z);
                            }
                        }
                        else
                        {
                            _gPos[i] += vec * lie;
                        }
                    }                        
                }
                else
                {
                    // Piecewise trajectory: lieN2 counts finished segments and lieN is the
                    // fraction of the current one. With 3 steps and lie 0.5, lieN is 1.499999, so
                    // Retract[0] is added whole plus 0.499999 of Retract[1]. The small subtraction
                    // keeps lie 1 at index 2 with a fraction near 1, rather than index 3.
                    var steps = Math.Max(op.BGTrajectorySteps, 1);
                    var lieN = lie * steps - 0.000001;
                    var lieN2 = (int)lieN;
                    lieN -= lieN2;
                    for (int i = 0; i < _gPos.Length; i++)
                    {
                        var gauge = gauges[i];
                        _gPos[i] = basePt + gauge.Vec;
                        for (int j = 0; j <= lieN2; j++)
                        {
                            if (j == lieN2) _gPos[i] += gauge.Retract[j] * lieN;
                            else _gPos[i] += gauge.Retract[j];
                        }
                    }
                }
                break;
            case EBGMove.Bending:
                // Bumping ops draw the gauge back by the first flex's flat length across the bend,
                // on top of the fixed pullback.
                double retr = op.IsBumping ? -op.Flexes[0].FlatLength : 0;
                for (int i = 0; i < _gPos.Length; i++)
                {
                    var gauge = op.Gauges[i];
                    _gPos[i] = basePt + gauge.Vec + (Vector3)gauge.Pullback + Geo.V3(0, retr * lie, 0);
                }
                break;
            case EBGMove.SpringPush:
                for (int i = 0; i < _gPos.Length; i++)
                {
                    var gauge = op.Gauges[i];
                    var range = gauge.SpringRange;
                    _gPos[i] = basePt + gauge.Vec;
                    // Gauges with a spring range go from -8 to 0 in Y, clamped into that range; a
                    // zero-width range leaves Y at the gauge vector.
                    if (!range.Min.EQ(range.Max))
                    {
                        var y = lie.Along(-8f, 0f).Clamp(range.Min, range.Max);
                        _gPos[i].Y += y;
                    }
                }
                break;
            case EBGMove.Position or EBGMove.NextPosition:
                // Moves from the previous step's end, so Prev must exist here, to the target op's
                // gauge at the spring range's minimum Y. Position targets this op and NextPosition
                // the next op with the same setup. With ZthenX, the first half moves everything
                // except Y and the second half moves Y.
                var prevPts = Prev.GaugePos(1);
                var op2 = move == EBGMove.Position ? Op : Op.NextOpWithSameSetup;
                for (int i = 0; i < _gPos.Length; i++)
                {
                    var gauge = op2.Gauges[i];
                    var p0 = prevPts[i];
                    var p1 = (op2.MappingPt + gauge.Vec).Move(0, gauge.SpringRange.Min, 0);
                    if (op2.Settings.BGMovePath == Sheaf.EBGMovePath.ZthenX)
                    {
                        if (lie < 0.5) _gPos[i] = (lie * 2).Clamp().Along(p0, p1.WithY(p0.Y));
                        else _gPos[i] = (lie * 2 - 1).Clamp().Along(p1.WithY(p0.Y), p1);
                    }
                    else _gPos[i] = lie.Along(p0, p1);
                }
                break;
            default:
                throw new BadCaseException(move);
        }
        return _gPos;
    }

    enum EBGMove { Position, SpringPush, Retract, Bending, NextPosition, None }

    /// <summary>
    /// The skipped check comes first, so a skipped op never moves its gauges, whatever the phase.
    /// UpOpen moves to the next position only for non-robotic jobs not using the DownButton
    /// transition; PostBendSafe moves unless the next op inserts before the backstop.
    /// </summary>
    private EBGMove GetBGMove() => Phase switch
    {
        _ when Op.IsSkipped => EBGMove.None,
        EBPhase.DownMute => EBGMove.Position,
        EBPhase.DownPinch => EBGMove.SpringPush,
        EBPhase.GaugeRetract => EBGMove.Retract,
        EBPhase.Bending => EBGMove.Bending,
        EBPhase.UpOpen => mTech.Robotic || Op.BGTransition == Sheaf.EBGTransition.DownButton
            ? EBGMove.None : EBGMove.NextPosition,
        EBPhase.PartRotate => EBGMove.NextPosition,
        EBPhase.PostBendSafe => Op.NextOp.InsertBeforeBG ? EBGMove.None : EBGMove.NextPosition,
        _ => EBGMove.None,
    };

    /// <summary>
    /// Position of the hem table axis.
    /// </summary>
    /// <param name="lie"></param>
    /// <returns></returns>
    public double HAxisPos(double lie)
    {
        // Without a hem table the axis stays at 0. Otherwise it goes from the previous step's end
        // toward a target: the table opening in a hem's open and drop-to-retract phase ranges,
        // twice radius plus thickness while approaching (radius 1 and thickness 2 give 6), and 0
        // otherwise.
        if (!BendMC.HasHemTable) return 0;
        if (Double.IsNaN(_hAxis0)) _hAxis0 = Prev?.HAxisPos(1) ?? 0;
        var hemoff = BendMC.HemTable.Opening;
        var retr = 2 * (Op.Radius + mTech.Thickness);

        double tgt = 0;
        if (Op.IsHem) tgt = Phase switch
        {
            >= EBPhase.UpOpen and <= EBPhase.UpRetract or >= EBPhase.DropIn and <= EBPhase.RegripRetract => hemoff,
            EBPhase.ApproachSlide or EBPhase.ApproachDrop => retr,
            _ => 0,
        };
        return lie.Along(_hAxis0, tgt);
    }

    public double IAxisPos(double lie)
    {
        // Starts from the previous step's end, or from this op's own position when there is no
        // predecessor, and heads for the next same-setup op's position when the gauges move to the
        // next position.
        if (Double.IsNaN(_iAxis0)) _iAxis0 = Prev?.IAxisPos(1) ?? Op.IAxisPosition;
        var target = Op.IAxisPosition;
        if (GetBGMove() == EBGMove.NextPosition) target = Op.NextOpWithSameSetup.IAxisPosition;
        return lie.Along(_iAxis0, target);
    }

    /// <summary>
    /// a transform matrix that the formed part undergoes at the given lie.
    /// null if the handling is robotic, outside of the bending phase.
    /// </summary>
    /// <param name="lie"></param>
    /// <returns></returns>
    public Matrix3 PartXfm(double lie)
    {
        // Non-robotic handling gets a transform in every phase; robotic handling gets one only
        // while bending.
        if (mTech.Robotic && Phase != EBPhase.Bending) return null;

        var a = Op;
        var plane = a.GetPoseSheet(BendLie(lie));
        Matrix3 result = plane.XfmToMC;
        // PartRotate on any op but the last returns straight after the rotation, skipping the tilt
        // and shift below.
        if (Phase == EBPhase.PartRotate && a.SeqNo < mTech.Ops.Count - 1)
            return result * a.GetSimPartRotateXfm(lie);
        var opBlie = BendLie(lie);
        // Only ramZ is used from this call; it feeds the part shift at the end.
        _ = a.GetBendTarget(opBlie, a.GetPoseSheet(opBlie), out var ramZ, false);
        // Product tilt rotates about the X axis through (0, 0, DieHeight). It ramps in during
        // BATilt, is held in full through UpOpen, PartExtract, PartRotate and BAReturn, and is
        // absent otherwise.
        if (a.IsBAEnabled && a.Settings.BAMethod == Sheaf.EBAMethod.ProductTilt)
        {
            var mult = Phase switch
            {
                EBPhase.BATilt => lie,
                EBPhase.UpOpen or EBPhase.PartExtract or EBPhase.PartRotate or EBPhase.BAReturn => 1,
                _ => 0
            };
            var z2 = a.DieHeight;
            var origin = new Point3(0, 0, z2);
            result *= Matrix3.Rotation(origin, Vector3.XAxis, -(mult * a.Settings.BATiltAngle).D2R());
        }
        result *= Matrix3.Translation(a.GetSimPartShift(Phase, lie, ramZ));
        return result;
    }


    /// <summary>
    /// The ram position at the given lie, clamped between the closed and open heights.
    /// </summary>
    /// <param name="lie"></param>
    /// <returns></returns>
	public double RamPos(double lie)
    {
        // Works in a die-relative height, then adds the punch and die heights and clamps between
        // the closed and open heights. The special bend types in the Bending branch return early
        // without that clamp.
        var op = Op;
        var arg = op.Settings;
        var prev = op.PrevOp;

        if (op.IsSkipped) return BendMC.OpenHeight;

        var bs = arg;
        var thick = mTech.Thickness;
        // adj is the springback hem offset, zero for hems.
        var adj = op.IsHem ? 0 : op.SpringHemDZ;
        double val;

        if (Phase == EBPhase.Bending)
        {
            if (op.IsHem || op.IsZBend || op.IsDoubleSheet || op.IsFormBend)
                return lie.Along(op.PinchTarget, op.BendTarget) - adj + op.PunchHeight + op.DieHeight;
            op.GetBendTarget(lie, op.GetPoseSheet(lie), out var ramZ, false);
            val = ramZ + thick - adj;
        }
        else if (Phase is EBPhase.PressHold or EBPhase.OverBending)
        {
            var simSpring = op.SimSpringbackLie;
            var simLie = Phase == EBPhase.OverBending ? lie.Along(1, simSpring) : lie.Along(simSpring, 1);
            op.GetBendTarget(simLie, op.GetPoseSheet(simLie), out var ramZ, false);
            val = ramZ + thick - adj;
        }
        else
        {
            // prev is the previous op, so PartInsert ends at its open stroke; hems use the
            // hem-insert ram position for both insert targets.
            var openZ = prev.OpenStroke;
            var preinZ = op.MutePosition + thick;

            if (op.IsHem) preinZ = openZ = (float)op.GetRamPosForHemInsert();

            double result = Phase switch
            {
                EBPhase.PartInsert => openZ,
                EBPhase.DownMute => preinZ,
                EBPhase.DownPinch => op.PinchTarget,
                EBPhase.SpringDown => op.PinchTarget - adj,
                EBPhase.UpRelease or EBPhase.BATilt => bs.RamZRelease + thick,
                EBPhase.UpOpen or EBPhase.BAReturn => op.OpenStroke,
                _ => double.NaN
            };
            // At lie 1, a phase with a target lands exactly on it. Otherwise the ram goes along
            // from the start, which is the previous step's end converted back to die-relative,
            // toward the target; phases with no target hold the start. Example: previous end 300,
            // punch 100 and die 120 give a start of 80.
            if (!result.IsNaN() && lie.EQ(1)) val = result;
            else
            {
                if (Double.IsNaN(_ramPos0)) _ramPos0 = (Prev?.RamPos(1) ?? BendMC.OpenHeight) - op.PunchHeight - op.DieHeight;
                if (Double.IsNaN(result)) result = _ramPos0;
                val = lie.Along(_ramPos0, result);
            }
        }
        return (val + op.PunchHeight + op.DieHeight).Clamp(BendMC.ClosedHeight, BendMC.OpenHeight);
    }

    /// <summary>
    /// Forget the presupposed arm pose of the step.
    /// </summary>
    public void ResetPrev()
    {
        // Only these three are cleared; _ramPos0, _hAxis0, _iAxis0, _gPos and _acbPos keep their
        // cached values.
        _pose0 = _poseBuffer = null;
        _prev = null;
    }

    /// <summary>
    /// The robot pose at the given lie.
    /// </summary>
    /// <param name="lie"></param>
    /// <returns></returns>
    public BRobotPose RobotPose(double lie)
    {
        // Returns null when not robotic, and the stored end pose itself at lie 1. Otherwise it
        // interpolates from the previous step's end pose, or the pickup home pose for the first
        // step, into a buffer reused on every call.
        if (!mTech.Robotic) return null;
        if (lie.EQ(1)) return mPose;

        if (_poseBuffer == null)
        {
            _poseBuffer = new BRobotPose(Op, EGripStage.Bending, 0);
            _pose0 = Prev?.RobotPose(1) ?? mCell.Pickup.HomePose;
        }

        var ret = _pose0.Interpolate(mPose, lie, ref _poseBuffer);

        // A custom waypoint that isn't holding keeps the start pose's part transform.
        if (!ret.Holding && Phase.IsCustom()) ret = ret.WithPartXfm(_pose0.PartXfm);

        if (Phase == EBPhase.Bending)
        {
            var op = Op;
            // Inside a bend, or throughout it when regripping during the bend, the buffer is
            // rewritten as holding, with the sheet and part transform at this lie. A no-support
            // bend drops the hold. With an in-bend regrip it takes gripper arguments and wrist
            // frame from a second interpolation toward an inverse-kinematic copy of the end pose;
            // otherwise it takes the end pose's wrist frame.
            if (op.RegripDuringBend || !(lie.EQ(0) || lie.EQ(1)))
            {
                _poseBuffer.Holding = true;
                _poseBuffer.GripperArgs = op.GripperArgs;
                _poseBuffer.GripperPlane = op.GripperPlane;
                _poseBuffer.GripperHoldXfm = op.GripperHoldXfm;
                _poseBuffer.Sheet = op.GetPoseSheet(BendLie(lie));
                _poseBuffer.PartXfm = PartXfm(lie);
                if (op.Routing.Bend == BRouting.EBend.NoSupport)
                {
                    _poseBuffer.Holding = false;
                    if (op.RegripDuringBend)
                    {
                        if (_poseBuffer2 == null) _poseBuffer2 = new(op, EGripStage.Bending, 0);
                        var inverseHere = Pose.Clone();
                        inverseHere.Kinematic = EKinematic.Inverse;
                        var pose1r = _pose0.Interpolate(inverseHere, lie, ref _poseBuffer2);
                        _poseBuffer.GripperArgs = pose1r.GripperArgs;
                        _poseBuffer.WristCS = pose1r.WristCS;
                    }
                    else _poseBuffer.WristCS = Pose.WristCS;
                }
                return _poseBuffer;
            }
        }

        return ret;
    }

    /// <summary>
    /// The position of the station adjust table, in model space.
    /// </summary>
    /// <param name="lie"></param>
    /// <returns></returns>
    public Point3 SSTablePos(double lie)
    {
        // The table moves from the previous step's op position only when the op changes between
        // steps; otherwise this op's position holds.
        if (Prev == null) return Op.SSTablePos;
        if (Prev.Op != Op) return lie.Along(Prev.Op.SSTablePos, Op.SSTablePos);
        return Op.SSTablePos;
    }

    /// <summary>
    /// Offset the step's poses by the specified amount.
    /// </summary>
    /// <param name="shift"></param>
    /// <param name="onlyModel"></param>
    public void ShiftStep(Matrix3 shift, bool onlyModel)
    {
        // onlyModel moves only ModelCS. Otherwise the wrist moves, and the model follows unless
        // the part is held. Kinematic is read first and written back last, so it ends as it began.
        var kin = Pose.Kinematic;
        var pose = Pose;
        if (onlyModel) pose.ModelCS *= shift;
        else
        {
            pose.WristCS *= shift;
            if (!pose.Holding) pose.ModelCS *= shift;
        }
        pose.Kinematic = kin;
    }
	
	/// <summary>
	/// Returns the turn angle of the bend operation at the given lie from zero to one.
	/// </summary>
	/// <param name="lie"></param>
	/// <returns></returns>
	public double TurnAngle(double lie)
	{
		// Zero outside bend-op stages; otherwise BendLie drives the angle from the start turn
		// angle to the end turn angle.
		return Stage is BendOp
			? BendLie(lie).Along(Op.StartTurnAngle, Op.EndTurnAngle)
			: 0;
	}

	/// <summary>
	/// Returns a readable diagnostic identifer string for debugging purposes.
	/// </summary>
	/// <returns></returns>
	public override string ToString() => $"{mStage}[{Phase}]";

    /// <summary>
    /// Regrip station positions for this step: the next op's while the station moves, the
    /// clamp-station choice of ClampStationRegripPos during a clamp-station regrip, else the stage's.
    /// </summary>
    public ImmutableArray<float> RegripStnPos
    {
        get
        {
            if (mStage is BendOp op)
            {
                if (Phase == EBPhase.RegripStnMove)
                    return op.RegripStnNextPos;
                if (op.RegripAtClamp && op.PrevStage is BCRegrip regrip && regrip.Flavor is BCRegrip.EFlavor.ClampStation or BCRegrip.EFlavor.PickupClampStation)
                {
                    var pos = ClampStationRegripPos(op, regrip, Phase);
                    // A default array means no clamp-station choice applies, so the op's own
                    // positions are used.
                    if (!pos.IsDefault)
                        return pos;
                }
                return op.RegripStnPos;
            }
            return mStage.RegripStnPos;
        }
    }

	/// <summary>
	/// Checks run in order: before part insert the previous op's positions, at RegripStnIn the
	/// regrip's, at GaugeRetract the op's, and for other phases before bending the regrip's.
	/// GaugeRetract is therefore decided before the before-bending test.
	/// </summary>
	internal static ImmutableArray<float> ClampStationRegripPos(BendOp op, BCRegrip regrip, EBPhase phase)
    {
        if (phase.BeforePartInsert(op)) return op.PrevOp.RegripStnPos;
        if (phase == EBPhase.RegripStnIn) return regrip.RegripStnPos;
        if (phase == EBPhase.GaugeRetract) return op.RegripStnPos;
        if (phase.BeforeBending(op)) return regrip.RegripStnPos;
        return default;
    }

    /// <summary>
    /// Height the bend aid rises at this lie: zero at lie 0, with the static-angle method, and
    /// outside Bending, OverBending and PressHold. turn is the lie's share of half the end turn
    /// angle, in degrees.
    /// </summary>
    internal static double ComputeTilt(BendOp op, EBPhase phase, double lie)
    {
        if (lie.IsZero()) return 0;
        if (op.Settings.BAMethod == Sheaf.EBAMethod.StaticAngle) return 0;

        if (phase is not EBPhase.Bending and not EBPhase.OverBending and not EBPhase.PressHold)
            return 0;

        var turn = lie * op.EndTurnAngle.R2D() / 2;
        var thick = op.Tech.Thickness;
        var plane = op.GetPoseSheet(lie);
        op.GetBendTarget(lie, plane, out var tgtZ, false);

        // Air, double-sheet and coining bends use the bend radius: with r the spine radius plus
        // half the thickness, the rise is r over sin(90 - turn) minus r, subtracted from the
        // target ram Z. Example: r 10 and turn 30 give 10 / 0.866 - 10, about 1.55.
        if (op.IsAirBend || op.IsDoubleSheet || op.IsCoining)
        {
            var turn2 = 90 - turn;
            var flex = op.Flexes[0];
            var lie2 = flex.GetOverallLie(op.Phases[0], lie);
            var radius = flex.Spine.GetSpine(lie2)[0].Radius + thick / 2;
            var tilt2 = radius / Math.Sin(turn2.D2R()) - radius;
            return tgtZ - tilt2;
        }

        var partShift = Matrix3.Translation(op.GetSimPartShift(phase, lie, tgtZ));
        Point2 p2 = default;

        // Otherwise each flex with Y at or below 0 projects a short segment along its socket Y
        // into the YZ plane, offsets it by half a thickness at 270 - turn degrees, and intersects
        // it with the vertical line Y = 0. The first hit gives the height above the die; no hit
        // gives 0.
        foreach (var flex in op.Flexes)
        {
            var entry = plane[flex];
            var socket = op.IsZBendRotated ? flex.GetTailCS(lie) : flex.Socket;
            var pt1 = socket.Org + socket.VecX;
            var pt2 = pt1 + socket.VecY * 6;
            var xyz1 = pt1 * entry.XfmToMC * partShift;
            var xyz2 = pt2 * entry.XfmToMC * partShift;
            if (xyz1.Y > 0) continue;
            var pt3 = Geo.P2(xyz1.Y, xyz1.Z);
            var pt4 = Geo.P2(xyz2.Y, xyz2.Z);
            var angle = (180 - turn + 90).D2R();
            pt3 = pt3.RadialMove(thick / 2, angle);
            pt4 = pt4.RadialMove(thick / 2, angle);
            var dieZ = op.DieHeight;
            if (Geo.LineXLine(Geo.P2(0, dieZ), Geo.P2(0, dieZ + 1), pt3, pt4, out p2))
            {
                return p2.Y - dieZ;
            }
        }
        return 0;
    }
}
