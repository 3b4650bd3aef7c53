/*
 * Holds one stage of a bend program: its lazily built simulation steps, per-stage flags, and
 * cached crash-test results. Each crash check has a validity bit and a state bit. Invalidate and
 * IDirty clear validity bits when inputs change, and reading State, CState or an Err property
 * reruns only the checks that are no longer valid. Step changes also reset the built step list and
 * mark the tech's code as dirty.
 */
namespace Flux;

using System.Collections.Immutable;
using System.Text;
using static BendExtensions;

public abstract class BCStage {
    /// <summary>
    /// Default means the steps have not been built yet. The Steps getter fills it on demand, and
    /// ResetSteps returns it to default.
    /// </summary>
    private ImmutableArray<IBSimStep> _steps;
    
    public abstract void AppendCode(StringBuilder sb);
    protected readonly BCellTech mCell;
    /// <summary>
    /// Built on first access by Cells and kept for the stage's lifetime.
    /// </summary>
    private DorlaNiaCell[]? _cells;

    [Flags] protected enum EFlags : ulong {
        _LeftStation = 1L << 0,
        _RightStation = 1L << 1,
        _OtherSide = 1L << 4,
        SwivelLeft = 1L << 6,
        SwivelRight = 1L << 7,
        PartFlipped = 1L << 8,
        _PreDeposit = 1L << 9,
        AvoidStation = 1L << 10,
        _PostPickup = 1L << 11,
        Refined = 1L << 12,
        SledLeft = 1L << 13,
        SledRight = 1L << 14,
        DispenseUp = 1L << 15,
        DispenseDown = 1L << 16,
        GripperSTurn = 1L << 17,
        WaypointsReset = 1L << 18,
        ForDeposit2 = 1L << 19,
        AltGripper = 1L << 20,
        AltGripperAfter = 1L << 21,
    };

    /// <summary>
    /// Every stage starts with both swivel flags set and all other flags cleared.
    /// </summary>
    protected EFlags mFlags = EFlags.SwivelLeft | EFlags.SwivelRight;
    /// <summary>
    /// A set bit means the matching result in mState is current. A cleared bit makes RunCrashTests
    /// retest that check.
    /// </summary>
    protected EBStatus mValid;
    protected EBStatus mState;
    /// <summary>
    /// Bits set here are masked out of State but stay in RawState.
    /// </summary>
    private EBStatus mSuppressed;
    
    protected EBCStatus mCValid;
    protected EBCStatus mCState;
    private EBCStatus mCSuppressed;
    
    private readonly int mUID;

    protected BCStage() {}
    /// <summary>
    /// Stores the owner and takes the next UID from it in one expression. The parameterless
    /// constructor leaves mCell unset and the UID at zero.
    /// </summary>
    protected BCStage(BCellTech owner) => mUID = (mCell = owner).GetNextUID();

    protected abstract Dictionary<EBInput, EBInvalid> InvalidateMap { get; }

    /// <summary>
    /// Translates an input change into invalidation bits through the subclass's map, so each stage
    /// kind decides what an input affects.
    /// </summary>
    public void IDirty(EBInput input)
        => Invalidate(input.Map(InvalidateMap));
    
    public abstract void Dirty();

    protected virtual void Invalidate(EBInvalid bit) {
        // Keeps validity only for the listed checks. Every other bit, including collision checks
        // such as PunchCrash, RamCrash, BGCrash and ClampCrash, becomes stale and is retested on
        // the next read.
        if (bit.Has(EBInvalid.BCrash))
            mValid &= EBStatus.PunchMissing | EBStatus.PunchSpan | EBStatus.PunchProcess | EBStatus.SensorOnEdge
                      | EBStatus.SensorsTooClose | EBStatus.PunchOverload | EBStatus.PunchExcess | EBStatus.PunchOverhang
                      | EBStatus.DieMissing | EBStatus.DieSpan | EBStatus.FlangeTooNarrow | EBStatus.HoleNearFlex
                      | EBStatus.DieProcess | EBStatus.DieOverload | EBStatus.DieExcess | EBStatus.NoHemmingBar
                      | EBStatus.DieOverhang | EBStatus.BendTooLong | EBStatus.BendTooAcute | EBStatus.ToolTooShort
                      | EBStatus.MCOverload | EBStatus.BGMissing | EBStatus.BGCrashAtPinch | EBStatus.BGSingle
                      | EBStatus.BGStroke | EBStatus.BGPoor | EBStatus.BGVeryPoor | EBStatus.Skipped
                      | EBStatus.OverbendCrash | EBStatus.TippingBack | EBStatus.Fractured | EBStatus.SelfCrash
                      | EBStatus.NoACB | EBStatus.ACBFlange | EBStatus.ACBOffRange | EBStatus.ACBHole
                      | EBStatus.ACBReference | EBStatus.ACBLengthLow | EBStatus.ACBLengthVeryLow | EBStatus.ACBOneLaserUsed
                      | EBStatus.ToolNotClamped | EBStatus.AdapterGap | EBStatus.BAMissing | EBStatus.BAPoor;
        if (bit.Has(EBInvalid.Steps))
            ResetSteps();
        if (bit.Has(EBInvalid.GripLoad))
            mCValid &= ~EBCStatus.GripperLoad;
        // A path or part-transform change rebuilds the steps and forces all robot checks and the
        // whole Gamut to be retested.
        if (bit.Has(EBInvalid.RPath | EBInvalid.PartXfm)) {
            ResetSteps();
            mCValid &= ~NBendCrash.CInvalRobot;
            mValid &= ~NBendCrash.Gamut;
        }
        if (bit.Has(EBInvalid.RGCrash))
            mCValid &= ~EBCStatus.Gripper;
        if (bit.Has(EBInvalid.GripLeak))
            mCValid &= ~EBCStatus.GripperLeak;
        if (bit.Has(EBInvalid.GripCrash))
            mCValid &= ~EBCStatus.GBCrash;
        if (bit.Has(EBInvalid.GripShape))
            mCValid &= ~EBCStatus.GripperSelf;

        // Runs for every invalidation, even one that clears no bits, so the tech regenerates its
        // code.
        mCell.Tech.CodeDirty = true;
    }

    protected abstract List<IBSimStep> BuildSteps();

    public void ResetSteps() {
        _steps = default;
        // D180Rotate is cleared together with the steps so that ErrD180Rotate recomputes it on the
        // next crash test.
        mCValid &= ~EBCStatus.D180Rotate;
    }

    /// <summary>
    /// Reinterprets the same array as the base step type without copying, so reading it also builds
    /// the steps on demand.
    /// </summary>
    public ImmutableArray<DorlaNiaStep> ISteps => ImmutableArray<DorlaNiaStep>.CastUp(Steps);
    
    public ImmutableArray<IBSimStep> Steps {
        get {
            if (_steps.IsDefault) 
                _steps = BuildSteps().ToIArray();
            // Each read of Steps clears WaypointsReset, even when the steps were already cached.
            mFlags &= ~EFlags.WaypointsReset;
            return _steps;
        }
    }

    public IBSimStep? this[EBPhase phase] => Steps.Cast<IBSimStep>().FirstOrDefault(a => a.Phase == phase);

    public BCellTech Cell => mCell;

    /// <summary>
    /// One BSimCell per row, seven in all, each bound to this stage cast to IBSimStage.
    /// </summary>
    public DorlaNiaCell[] Cells => _cells ??= new[] {
        ESRow.Punch,
        ESRow.Die,
        ESRow.Gauge,
        ESRow.Machine,
        ESRow.Robot,
        ESRow.Gripper,
        ESRow.Cell,
    }.Select(a => new BSimCell((IBSimStage)this, a)).ToArray();

    public EBStatus State => RawState & ~mSuppressed;

    /// <summary>
    /// Reading the state first brings every stale check up to date, so the value returned always
    /// reflects current inputs.
    /// </summary>
    public virtual EBStatus RawState {
        get {
            RunCrashTests();
            return mState;
        }
    }

    public EBStatus Suppressed {
        get => mSuppressed;
        set => mSuppressed = value;
    }

    public bool StepsComputed => !_steps.IsDefault;

    /// <summary>
    /// Requests every check, with the EBCStatus mask set to all bits. RunCrashTests still limits
    /// this to bits in Gamut or CGamut that are not yet valid.
    /// </summary>
    private void RunCrashTests()
        => RunCrashTests(EBStatus.PunchMissing | EBStatus.PunchCrash | EBStatus.PunchSpan | EBStatus.PunchDieCrash
                         | EBStatus.PunchProcess | EBStatus.SensorOnEdge | EBStatus.SensorsTooClose | EBStatus.PunchOverload
                         | EBStatus.PunchExcess | EBStatus.PunchOverhang | EBStatus.DieMissing | EBStatus.DieCrash
                         | EBStatus.DieSpan | EBStatus.FlangeTooNarrow | EBStatus.HoleNearFlex | EBStatus.DieProcess
                         | EBStatus.DieOverload | EBStatus.DieExcess | EBStatus.NoHemmingBar | EBStatus.DieOverhang
                         | EBStatus.RamCrash | EBStatus.BedCrash | EBStatus.BendTooLong | EBStatus.BendTooAcute
                         | EBStatus.ToolTooShort | EBStatus.MCOverload | EBStatus.BendGuardCrash | EBStatus.FloorCrash
                         | EBStatus.FrameCrash | EBStatus.BGMissing | EBStatus.BGCrash | EBStatus.BGCrashAtPinch
                         | EBStatus.BGSingle | EBStatus.BGPunchCrash | EBStatus.BGDieCrash | EBStatus.BGDieWingCrash
                         | EBStatus.BGStroke | EBStatus.BGPoor | EBStatus.BGVeryPoor | EBStatus.BGCrashTransition
                         | EBStatus.Skipped | EBStatus.OverbendCrash | EBStatus.TippingBack | EBStatus.Fractured
                         | EBStatus.SelfCrash | EBStatus.NoACB | EBStatus.ACBFlange | EBStatus.ACBOffRange
                         | EBStatus.ACBHole | EBStatus.ACBReference | EBStatus.BGACBCrash | EBStatus.ACBCrash
                         | EBStatus.ACBLaserCrash | EBStatus.ACBLengthLow | EBStatus.ACBLengthVeryLow | EBStatus.ACBOneLaserUsed
                         | EBStatus.ClampCrash | EBStatus.ToolNotClamped | EBStatus.AdapterGap | EBStatus.BACrash
                         | EBStatus.BAMissing | EBStatus.BAPoor | EBStatus.SSCrash | EBStatus.SSBGCrash,
                         (EBCStatus)ulong.MaxValue);

    private void RunCrashTests(EBStatus mask, EBCStatus cmask) {
        // Only bits in the Gamut that are stale and requested are tested. For example, if
        // PunchCrash is the only stale requested bit, ebits is just PunchCrash.
        var ebits = NBendCrash.Gamut & ~mValid & mask;
        var cbits = NBendCrash.CGamut & ~mCValid & cmask;

        // A regrip stage flagged DuringBend runs no crash tests. Its stored states and validity
        // stay as they were.
        if (this is BCRegrip { DuringBend: true }) {
            ebits = EBStatus.OK;
            cbits = EBCStatus.OK;
        }
        
        if (ebits != 0 || cbits != 0) {
            var (e2, c2) = Tech.Crasher.TestStage((IBSimStage)this, ebits, cbits);

            // Replaces only the tested bits with the crasher's results and marks them valid.
            // Results for untested bits are left untouched.
            mState &= ~ebits;
            mState |= e2;
            mValid |= ebits;
            
            mCState &= ~cbits;
            mCState |= c2;
            mCValid |= cbits;
        }

        // Evaluated only for its side effect, which refreshes the cached D180Rotate bit.
        _ = ErrD180Rotate;

        // When a robot-table crash is reported, the near-table warning is dropped so that only the
        // stronger result remains.
        if (mCState.Has(EBCStatus.RobotTable))
            mCState &= ~EBCStatus.RobotNearTable;
    }

    /// <summary>
    /// Runs just the requested robot-cell checks, without any EBStatus checks, then reports whether
    /// any bit of the mask is set.
    /// </summary>
    private bool CrashTest(EBCStatus cmask) {
        RunCrashTests(EBStatus.OK, cmask);
        return Get(cmask);
    }

    public bool ErrRobotRegrip => CrashTest(EBCStatus.RobotRegrip);
    public bool ErrGripperPart => CrashTest(EBCStatus.GripperPart);
    public bool ErrRobotStroke => CrashTest(EBCStatus.RobotStroke);
    public bool ErrPartRegrip => CrashTest(EBCStatus.PartRegrip);
    public bool ErrGripperRegrip => CrashTest(EBCStatus.GripperRegrip);
    public bool ErrGripperTable => CrashTest(EBCStatus.GripperTable);
    public bool ErrRobotDispenser => CrashTest(EBCStatus.RobotDispenser);
    public bool ErrGripperDispenser => CrashTest(EBCStatus.GripperDispenser);
    public bool ErrRobotTable => CrashTest(EBCStatus.RobotTable);
    public bool ErrGripperDeposit => CrashTest(EBCStatus.GripperDeposit);
    public bool ErrGripperRobot => CrashTest(EBCStatus.GripperRobot);

    private bool ErrD180Rotate {
        get {
            // Computed only when its validity bit is cleared, for example after ResetSteps. After
            // that the cached bit is returned.
            if ((mCValid & EBCStatus.D180Rotate) == 0) {
                if (((IBSimStage)this).AnyD180Rotate())
                    mCState |= EBCStatus.D180Rotate;
                else
                    mCState &= ~EBCStatus.D180Rotate;
                mCValid |= EBCStatus.D180Rotate;
            }
            return (mCState & EBCStatus.D180Rotate) != 0;
        } 
    }
    
    public EBCStatus CState => CRawState & ~mCSuppressed;

    public virtual EBCStatus CRawState {
        get {
            RunCrashTests();
            return mCState;
        }
    }

    public EBCStatus CSuppressed {
        get => mCSuppressed;
        set => mCSuppressed = value;
    }
    
    public bool SledLeft {
        get => Get(EFlags.SledLeft);
        // Setting one sled side true clears the other. Setting false does not touch the other
        // side, so the mutual calls stop after one step.
        set {
            Set(EFlags.SledLeft, value);
            if (value)
                SledRight = false;
        }
    }
    
    public bool SledRight {
        get => Get(EFlags.SledRight);
        set {
            Set(EFlags.SledRight, value);
            if (value)
                SledLeft = false;
        }
    }
    
    public bool AltGripper {
        get => Get(EFlags.AltGripper);
        // Switching grippers changes the robot path, so steps and robot checks are invalidated.
        set {
            Set(EFlags.AltGripper, value);
            Invalidate(EBInvalid.RPath);
        }
    }
    
    public bool AltGripperAfter {
        get => Get(EFlags.AltGripperAfter);
        set {
            Set(EFlags.AltGripperAfter, value);
            Invalidate(EBInvalid.RPath);
        }
    }
    
    public BendTech Tech => mCell.Tech;
    
    public bool WaypointsReset {
        get => Get(EFlags.WaypointsReset);
        set {
            Set(EFlags.WaypointsReset, value);
            // Clearing runs only if the user waypoints were ever created. Setting the flag false
            // keeps them.
            if (value)
                mUWaypoints?.Clear();
        }
    }

    public int UID => mUID;
    public int Index => Tech.Stages.IndexOf((IBSimStage)this);

    protected bool Get(EFlags f) => (mFlags & f) != 0;
    /// <summary>
    /// Returns true only when the flag actually changed.
    /// </summary>
    protected bool Set(EFlags f, bool v) {
        var oflags = mFlags;
        if (v)
            mFlags |= f;
        else
            mFlags &= ~f;
        return oflags != mFlags;
    }
    
    /// <summary>
    /// Marks the given robot-cell checks stale without touching their stored results.
    /// </summary>
    public void Dirty(EBCStatus bits)
        => mCValid &= ~bits;

    protected Dictionary<EBPhase, BWaypoint>? mUWaypoints;
    /// <summary>
    /// Created empty on first access, so WaypointsReset does nothing until this is read.
    /// </summary>
    public Dictionary<EBPhase, BWaypoint> Waypoints => mUWaypoints ??= new();

    /// <summary>
    /// Tests the whole current frame against the tech's shared crash state and paints the colliding
    /// parts red.
    /// </summary>
    public void SetCollisionColors() {
        var state = Tech.CrashState;
        Tech.Crasher.TestFrame(Tech.Frame, state, true);
        Tech.PaintRed(state);
    }

    public IBSimStep? GetStep(EBPhase phase)
        => Steps.OfType<IBSimStep>().FirstOrDefault(a => a.Phase == phase);

    /// <summary>
    /// Marks the given checks in both status sets as stale. Their results are recomputed on the
    /// next state read.
    /// </summary>
    public void Invalidate(EBStatus eb, EBCStatus ec) {
        mValid &= ~eb;
        mCValid &= ~ec;
    }

    /// <summary>
    /// True only when every bit in the mask is valid, whereas Get is true when any bit in the mask
    /// is set.
    /// </summary>
    protected bool Valid(EBCStatus eb) => (mCValid & eb) == eb;
    protected bool Get(EBCStatus eb) => (mCState & eb) != 0;

    /// <summary>
    /// Stores a computed result and marks it valid, so RunCrashTests will not retest it until it is
    /// invalidated.
    /// </summary>
    protected void Set(EBCStatus eb, bool f) {
        if (f) 
            mCState |= eb;
        else
            mCState &= ~eb;
        mCValid |= eb;
    }
}
