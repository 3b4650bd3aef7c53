using System.Collections.Immutable;
using System.Diagnostics;
using JetBrains.Annotations;

namespace Flux;

/// <summary> <see cref="Part"/> "Bending" tech. </summary>
public sealed partial class BendTech : Tech, ISheafEditFilter, DorlaNiaRoot, INotifyPropChanged
{
	// ISheafEditFilter defaults (moved here from the interface)
	public string? GetName(SH sh) { return null; }

    private object? _apiObj;
    private object? _agentState;
    private BendTechVM? _APIVM;
    private EBGVariant mBG1Variant;
    private EBGVariant mBG2Variant;
    private BCellTech? mCell;
    private bool mCellSet;
    private BCrashState? _crasheState;
    private NBendCrash? _crasher;
    private bool _dragging;
    public const double ACBColliderBias = 3d;
    public const double ColliderBias = 0.1;
    public const double BGColliderBias = 0.1;
    public const double PunchColliderBias = 0.5;
    public const double ZBendColliderBias = 2.5;
    private double _maxZBendGap;
    private BGMinder? _checkBGMinder;
    private Mechanism? _checkMechanism;
    private bool _restage;
    private EQStatus _qStatus;
    private BGMinder? _simBGMinder;
    private Mechanism? _simMechanism;
    private BendTechVM? _simVM;
    private double _tbsForceMultiplier;
    private Collider? _tableCollider;
    private bool _isAutotooling;
    private bool _isToolPreviewing;
    private bool _runningTSO;
    private BendMachine? _machine;
    private List<BGSurfDef[]>? _bgSurfaces;
    private BToolList? _inventory;
    private Bound3 _totalModelBound;
    private string? _ManualSeqStage;
    private BendOp[]? _multiSel;
    private Matrix3 _partSimXfm;
    private BDie[]? _zDies;
    private BPunch[]? _zPunches;
    private float _zToolMaxDist;
    private Collider[]? _fullColliders;
    private Mechanism? _dieRail;
    private Collider[]? _bedCollider;
    private int mNextSetupUID;
    internal const int MAXBENDCNT = 60;
    private LazyCall? _Redraw;
    private ImmutableArray<BendOp> _oldSequence;
    private LazyCall? _updateKF;
    private bool _updatingKF;
    private bool _checkedSTL;
    private Model3 _model;
    private E3Thick[] _ents;
    private EFlags mFlags;
    private SFrame _frame;
    private ImmutableArray<IBSimStage> _stages;
    private bool _components = true;
    private bool _pallets = true;
    private bool _codeDirty = true;
    private int _ncIndex = -1;
    private double _minPunchRadius = -1d;
    private object _RepaintFlag = new object();
    private double _dieRailIAxis = -9999999d;
    private List<BendOp> mOps = new List<BendOp>();
    private readonly int[] _oneSel = new int[1];

    private BendTech(Part owner, BendMachine bmc, EDoFlags flags = EDoFlags.Default) : base(owner)
    {
        BMachine = bmc;
        _model = owner.Model;
        _model.MarkFlexShared();
        _model.RefineColliders();

        _ents = _model.Entities.OfType<E3Thick>().ToArray();

        // Flexes are walked in reverse entity order. Entries get set to null as they are absorbed
        // into a group, so later loops must skip nulls.
        var flexes = _ents.OfType<E3Flex>().Reverse().ToArray();

        if (bmc.HasTableVariants)
        {
            Settings.BTablePosition = bmc.Settings.BTablePosition;
        }

        if (bmc.HasBGVariants)
        {
            BG1Variant = bmc.Settings.BG1Variant;
            BG2Variant = bmc.Settings.BG2Variant;
        }

        if (!bmc.GetValues(SH.BGMovePath).Contains(Settings.OpDefault.BGMovePath))
        {
            Settings.OpDefault.BGMovePath = bmc.Settings.OpDefault.BGMovePath;
        }
        double hemPrebendAngle = Settings.HemPrebendAngle.Clamp(10f, 60f);
        foreach (var flex in flexes)
        {
            if (flex.IsHem)
            {
                // We take edit control over this one
                hemPrebendAngle = hemPrebendAngle.Clamp(10, 60);
                // Hem flexes split into two phases: the first phase stops at 1 - angle/180 of the
                // full turn. Example: prebend 30 gives a split at 1 - 30/180, about 0.833.
                flex.PhaseSplits = new[] { 1 - hemPrebendAngle / 180 };
                if (flex.PairedBendline != null)
                {
                    // The paired bendline's prebend is the remaining 180 - angle, in radians, and
                    // it takes the sign of the bendline's own angle so its direction matches the
                    // final bend.
                    flex.PairedBendline.PrebendAngle = (180 - hemPrebendAngle).D2R() * Math.Sign(flex.PairedBendline.Angle);
                }
            }
            if (flex.Kind == E3Flex.EKind.BumpBend)
            {
                flex.Kind = E3Flex.EKind.AirBend;
            }
            if (flex.Spine is FlatBendSpine)
            {
                // Flat-spine flexes are always split at the halfway point, which gives them two
                // phases.
                flex.PhaseSplits = [0.5f];
            }
        }

        var sheet = new PoseSheet(_model, PoseSheet.ETech.Bend);
        var candidates = new List<E3Flex>();
        var pregroup = new List<BendOp>();
        for (var index = 0; index < flexes.Length; index++)
        {
            var flex = flexes[index];
            if (flex == null)
            {
                continue;
            }

            // Tiny, shallow flexes with no windward neighbours are skipped and never become ops.
            if (flex.FlatLength < 0.5 && flex.Spine.Angle < Math.PI / 4 && !flex.Windward.Any())
            {
                continue;
            }

            candidates.Clear();
            candidates.Add(flex);
            for (int i = index + 1; i < flexes.Length; i++)
            {
                var otherFlex = flexes[i];
                if (otherFlex != null && flex.CanGroupWith(otherFlex, sheet))
                {
                    candidates.Add(otherFlex);
                    // Nulling the entry stops this flex from starting its own group, or joining
                    // another one, later in the outer loop.
                    flexes[i] = null!;
                }
            }

            for (var i = index + 1; i < flexes.Length; i++)
            {
                var otherFlex = flexes[i];
                if (otherFlex == null)
                {
                    continue;
                }

                // Do not use PoseSheet. We do not want flange positions here
                if (candidates.Any(a => a.CanGroupDoubleSheet(otherFlex)))
                {
                    candidates.Add(otherFlex);
                    flexes[i] = null!;
                }
            }

            // One op is made per phase of the lead flex, so every candidate gets the same phase
            // index.
            for (int phase = 0; phase < candidates[0].PhaseCount; phase++)
            {
                var dsh = candidates.All(a => a.IsDoubleSheet);
                if (dsh)
                {
                    // Do furthest ones first. OK there can be cases where this doesn't work at all learly
                    // but in the majority of case, this is better...
                    candidates = candidates.OrderByDescending(a => a.Spine.Radius).ToList();
                }

                var op = new BendOp(this, candidates, BA.MakeArray(phase, candidates.Count));
                if (dsh)
                {
                    op.Kind = EBendKind.DoubleSheet;
                }

                // On a BM5000 cell, post-bent candidates get no op here at all.
                if (!bmc.ECell.IsBM5000() || !candidates[0].IsPostBent)
                {
                    // Double bent pieces on BM5000 require no prebend... the machine tells us to prebend to 180 and return.
                    var ss = flex.PairedBendline;
                    if (ss != null)
                    {
                        var trueAngle = Math.Abs(ss.Angle).R2D();
                        var xx = Math.Abs(ss.PrebendAngle).R2D();
                        // A locked prebend is only set up when the prebend sits at least 5 degrees
                        // away from both 0 and the true angle. Example: true 90 and prebend 45
                        // give a split of 0.5.
                        if (xx.Between(5, trueAngle - 5))
                        {
                            flex.PhaseSplits = [xx / trueAngle];
                            op.IsPrebendLocked = true;
                        }
                    }

                    if (op.Kind == EBendKind.FlatPrebend)
                    {
                        op.IsPrebendLocked = true;
                    }

                    pregroup.Add(op);
                }
            }
        }

        // Sequence numbers are assigned twice: once here after ordering, and again after ops are
        // split and small ones removed.
        mOps = pregroup.ValidOrder().ToList();

        for (var index = 0; index < mOps.Count; index++)
        {
            mOps[index].SeqNo = index;
        }

        // Any big ones or with no support needs to be split for valdano.
        for (var n = mOps.Count - 1; n >= 0; n--)
        {
            var op = mOps[n];
            // The ratio is full span over summed span lengths. An op is only broken into
            // single-flex ops when the ratio reaches 100.
            var straightPct = op.XFullSpan.Length / op.XSpans.Sum(a => a.Length);
            if (straightPct >= 100)
            {
                // Everything bigger than this must be broken up.
                mOps.RemoveAt(n);

                // Doing this until we can make list pm... equal in length :(.
                foreach (var fl in op.Flexes.Reversed())
                {
                    // New op from all the subops.
                    var single = new BendOp(this, new[] { fl }, new[] { op.Phases[0] });
                    // Inserting each single op at n in reversed flex order leaves them in forward
                    // order within the list.
                    mOps.Insert(n, single); // This will add them backwards - there are less than 5 of them.
                }
            }
        }

        var small = new List<BendOp>();
        // Weed out the small ones.
        for (var n = mOps.Count - 1; n >= 0; n--)
        {
            var op = mOps[n];
            // Only ops with four or more spans can be set aside here, and only when no span is
            // longer than 4.1 and some flex is a flange-in-hole.
            if (op.XSpans.Length >= 4)
            {
                // We want the corners
                if (!op.XSpans.Any(a => a.Length > 4.1))
                {
                    if (!op.Flexes.None(a => a.IsFlangeInHole))
                    {
                        small.Add(op);
                        mOps.RemoveAt(n);
                    }
                }
            }
        }

        // If filtering left nothing, the small ops come back so the tech is never left without
        // ops.
        if (mOps.Count == 0)
        {
            // Honestly can't let this happen...
            mOps.AddRange(small);
        }

        for (var index = 0; index < mOps.Count; index++)
        {
            mOps[index].SeqNo = index;
        }

        pregroup.Clear();
        pregroup.AddRange(mOps);
        pregroup.ForEach(a => a.IsTagged = false);

        // The Z-bend pairing loop walks pregroup, which is a snapshot. Group() replaces ops in
        // mOps, so tags are what prevent reuse.
        if ((flags & EDoFlags.NoZBend) == EDoFlags.Default)
        {
            // Look for Z Bends.
            for (var n = 0; n < pregroup.Count; n++)
            {
                var opA = pregroup[n];
                if (opA.IsTagged)
                {
                    continue;
                }

                for (var n2 = 0; n2 < pregroup.Count; n2++)
                {
                    var opB = pregroup[n2];
                    if (opB.IsTagged || ReferenceEquals(opA, opB))
                    {
                        continue;
                    }

                    // AnyZBendTools returns a die only when the two internal angles differ,
                    // meaning the pair is asymmetric.
                    var (sure, die) = AnyZBendTools(opA, opB);
                    if (sure)
                    {
                        var group = Group([opA, opB], true);
                        if (group != null)
                        {
                            opA.IsTagged = opB.IsTagged = group.IsTagged = true;
                            var angA = opA.IntAngle.R2D();
                            var angB = opB.IntAngle.R2D();
                            if (!(angA.EQ(angB, 0.5)))
                            {
                                group.IsAssymetric = true;
                                if (die != null)
                                {
                                    var angD = die.SplParams[2];
                                    // The rotated flag is set when op A's angle is closer to the
                                    // die's angle parameter than op B's is.
                                    if (Math.Abs(angA - angD) < Math.Abs(angB - angD))
                                    {
                                        group.IsZBendRotated = true;
                                    }
                                }
                            }
                            group.Kind = group.Flexes.HasZCoining() ? EBendKind.ZBendCoining : EBendKind.ZBendAirBend;
                            group.IsZBendTagged = true;
                            break;
                        }
                    }
                }
            }
        }

        // Somebody requested this? Bend seq hemming of 3 degree segments, probably straight against folded shoulder.
        var fractured = pregroup.Where(a => a.ErrFractured).ToList();
        foreach (var op in fractured)
        {
            if (Ops.Contains(op))
            {
                Ungroup(op);
            }
        }

        var loadedInv = false;
        var toolPath = Owner.Info.FileName ?? Owner.Info.SrcFilename;
        if (!toolPath.IsBlank())
        {
            // A .btools file beside the part file overrides the inventory. Load failures are
            // swallowed and the code falls back to machine selection.
            var invPath = Path.ChangeExtension(toolPath, ".btools");
            if (invPath.IsFile())
            {
                try
                {
                    Inventory = BToolList.Load(invPath);
                    if (Inventory != null)
                    {
                        loadedInv = true;
                        Inventory.AddHoldersAsNeeded(bmc);
                        FX.Out(EOut.Info, 778, Path.GetFileName(invPath));
                    }
                }
                catch
                {
                }
            }
        }

        if (!loadedInv)
        {
            Inventory = BToolLists.SelectFor(Owner, BMachine);
        }

        Part.EFlags gapExtraFlags = default;
        // Double-sheet ops combined with multi-span ops switch the GAP strategy to honour 3D.
        if (Ops.Any(a => a.IsDoubleSheet) && Ops.Any(a => a.XSpans.Length > 1))
        {
            gapExtraFlags = Part.EFlags.GAPHonor3D;
        }
        Owner.ResetGAPStrategy(gapExtraFlags);

        if (bmc.IdN.Between(1001, 1999))
        {
            FX.Out(EOut.Error, "Unsupported test machine {0}/{1} being used", bmc.IdN, bmc.Name);
        }
    }

    [UsedImplicitly]
    public BendTech()
    {
        /*For mirroring*/
    }

    private BendTech(BendTech src)
    {
        // Copy constructor used by Mirrored. The ops and setups are rebuilt there afterwards.
        FX.CopyFields(src, this, 17, false);
    }

    public object? APIObj
    {
        get => _apiObj;
        set => _apiObj = value;
    }
    public object? AgentState
    {
        get => _agentState;
        set => _agentState = value;
    }


    /// <summary> This part has been bent at least once before. Must give user warning first. </summary>
    public bool AlreadyTooled
    {
        get => Get(EFlags.AlreadyTooled);
        set => Set(EFlags.AlreadyTooled, value);
    }
    
    public bool AnyErrors => ErrorCount > 0;
    public bool AnyWarnings => WarningCount > 0;

    public BendTechVM APIVModel
    {
        get
        {
            var settings = Settings.View;
            // Set() returns true on a change. Toggling either view flag discards the cached view
            // model so it gets rebuilt.
            if (_components.Set(settings.ShowBCellComponents) || _pallets.Set(settings.ShowBPallets))
            {
                _APIVM = null;
            }
            return _APIVM ??= new BendTechVM(this);
        }
    }

    public IBendCalc BendCalc
    {
        get
        {
            if (Settings.BendCalc == Sheaf.EBendCalc.KFactor)
            {
                return StdBendCalc.It;
            }
            return BMachine?.BendCalc ?? StdBendCalc.It;
        }
    }
    
    public EBGVariant BG1Variant
    {
        get => mBG1Variant;
        set
        {
            // A variant is accepted only if it is Default or matches a named child in the sim
            // mechanism tree. Anything else is silently ignored.
            if (value == EBGVariant.Default || SimMechanism.DeepEnumTree.Any(a => a.Name.EqualsIC(value.ToString())))
            {
                if (mBG1Variant.Set(value))
                {
                    BGVariantChanged();
                }
            }
        }
    }
    
    public EBGVariant BG2Variant
    {
        get => mBG2Variant;
        set
        {
            if (value == EBGVariant.Default || SimMechanism.DeepEnumTree.Any(a => a.Name.EqualsIC(value.ToString())))
            {
                if (mBG2Variant.Set(value))
                {
                    BGVariantChanged();
                }
            }
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public string BG1SAT => BMachine.GetSATModel(BG1Variant == EBGVariant.Default ? BendMachine.ESATModel.BG1 : BendMachine.ESATModel.BG1_V1);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public string BG2SAT => BMachine.GetSATModel(BG2Variant == EBGVariant.Default ? BendMachine.ESATModel.BG2 : BendMachine.ESATModel.BG2_V1);

    /// <summary> Our bending cell. If you need the Xrefs, then use BMachine.CellTid. </summary>
    public BCellTech? Cell
    {
        get
        {
            // The cell is resolved once per reset. Setting null clears mCellSet so the next get
            // re-reads the machine setting.
            if (!mCellSet)
            {
                mCellSet = true;
                var oldCell = mCell;
                var cellId = BMachine.Settings.Cell.EBCell;
                if (Permit.BendCell)
                {
                    mCell = cellId switch
                            {
                                Sheaf.EBendCell.BM150 => new BM5000Tech(this),
                                Sheaf.EBendCell.BM60 => new BM5000Tech(this),
                                Sheaf.EBendCell.CELL7000 => new BC7000Tech(this),
                                Sheaf.EBendCell.FanucX => new BCFanucTech(this),
                                _ => null
                            };
                    
                    // If the cell changed, then all bend ops are dirty
                    if (!ReferenceEquals(mCell, oldCell))
                    {
                        mOps.ForEach(a => a.Dirty(EBDirty.RobotChanged));
                    }
                }
            }

            return mCell;
        }
        set
        {
            if (value == null)
            {
                mCellSet = false;
                mCell = null;
            }
            else
            {
                mCellSet = true;
                mCell = value;
                mCell.Tech = this;
            }
            // Assigning a cell drops the cached stages and crash checker, because both depend on
            // the cell.
            _stages = default;
            _crasher = null;
        }
    }

    internal BCrashState CrashState => _crasheState ??= new BCrashState(this);
    
    /// <summary>   Mounting options etc. changed. Diagram and code need update. </summary>
    public bool CodeDirty
    {
        get => _codeDirty;
        set
        {
            // A true assignment always runs the side effects below, even if the value was already
            // true. Only the property notification is deduplicated.
            if (value)
            {
                // Also call whenever hull or punches change
                Redraw();
                Dirty = true;
                if (mCell != null)
                {
                    mCell.RobotCode = null;
                }

                foreach (var op in mOps)
                {
                    op.FlexCellGripCS = CoordSystem.Nil;
                }

                UserEdited = true;
                _qStatus = EQStatus.Unknown;
                _APIVM = null;
                // The author stamp is skipped while parts are loading.
                if (Owner != null && Part.Loading == 0)
                {
                    Owner.Info.Dict["Author"] = FX.UserName;
                }
            }

            if (value == _codeDirty)
            {
                return;
            }

            _codeDirty = value;
            PFire(EProp.CodeDirty);
        }
    }

    public NBendCrash Crasher
    {
        get => _crasher ??= new NBendCrash(this);
        set => _crasher = value;
    }


    /// <summary> Entirely for animation purposes... slows performance a tiny bit.
    /// This tells ops in different setups to crash check each other. </summary>
    public bool Dragging
    {
        get => _dragging;
        set
        {
            _dragging = value;
            if (value)
            {
                mOps.ForEach(a => a.Dirty(EBStatus.PunchCrash|EBStatus.DieCrash));
                Redraw();
            }
        }
    }

    public int FXBuildNo => Owner?.Info.FXBuildNo ?? FX.BuildNo;
    public int FXBuildRev => Owner?.Info.FXBuildRev ?? FX.BuildRev;
    
    public double MaxZBendGap
    {
        get
        {
            // Zero means not yet computed. The value is the smaller of the largest Z punch and Z
            // die parameter times 1.6, but never below ColliderBias.
            if (_maxZBendGap == 0)
            {
                // Assume nominal bad part tolerance.
                var angDieRad = Inventory.Tools.Where(a => a.SplFlavor == BTool.ESplFlavor.ZBendPunch).MaxOrDefault(b => b.SplParams[0]) * 1.6;
                // Assume nominal bad die tolerance.
                var angPunchRad = Inventory.Tools.Where(a => a.SplFlavor == BTool.ESplFlavor.ZBendDie).MaxOrDefault(b => b.SplParams[0]) * 1.6;
                // The max gap is constant anywhere in the bend, so we want to make sure the smaller of the two is not exceeded.
                _maxZBendGap = Math.Max(Math.Min(angDieRad, angPunchRad), ColliderBias);
            }

            return _maxZBendGap;
        }
    }

    /// <summary> Model is scaled by BendCAM factor. Set null to force reevaluation of Fulls.
    /// The model should be in the right orientation. Stepped setters will need to be redone. </summary>
    public Model3 Model
    {
        get => _model;
        set
        {
            _model = value;
            _model.RefineColliders();
            _ents = _model.Entities.OfType<E3Thick>().ToArray();
            _totalModelBound = Bound3.Empty;
            _fullColliders = null;
            _crasher?.ClearStage();
        }
    }

    /// <summary> Does check with LiveCheckMechanism. Constructed on demand. </summary>
    public BGMinder CheckBGMinder => _checkBGMinder ??= new BGMinder(BMachine, CheckMechanism);

    /// <summary> We check the BeldaVex output setting. </summary>
    public bool HasBGTrajectory => (BMachine.NCExtension == "beldavex" || BMachine.NCExtension == "gecco") && Experimental.BeldavexOutput;

    /// <summary> We check the View settings. </summary>
    public bool CanEditClamps => EnumExtensions.On(Settings.View.ShowBClamps) && BMachine.HasPunchClamps && BMachine.Clamp.Count > 1;

    public bool CanUseACB => CanUseDiskACB(true) || CanUseLaserACB(true);

    public bool CanUseDiskACB(bool interactive)
    {
        return (BMachine.HasACBClassic && (interactive || Settings.ACBSystems.Contains(EACBSystem.Classic)))
                || (BMachine.HasACBWireless && (interactive || Settings.ACBSystems.Contains(EACBSystem.Wireless)));
    }

    public bool CanUseLaserACB(bool interactive)
    {
        return BMachine.HasACBLaser && (interactive || Settings.ACBSystems.Contains(EACBSystem.Laser));
    }

    public bool PreferLaserACB
    {
        get
        {
            if (!CanUseDiskACB(false))
            {
                return true;
            }

            if (!CanUseLaserACB(false))
            {
                return false;
            }

            return Settings.ACBSystems.FirstOrDefault() == EACBSystem.Laser;
        }
    }

    public bool PreferDiskACB => CanUseDiskACB(false) && !CanUseLaserACB(false);

    /// <summary> Fully assembled mechanism in the CheckBGMinder. </summary>
    public Mechanism CheckMechanism
    {
        get
        {
            if (_checkMechanism == null)
            {
                _checkMechanism = BMachine.LoadMechanism(this, false);
                SetBGVariant(_checkMechanism);
            }
            return _checkMechanism;
        }
    }

    public IEnumerable<IGripSource> GripSources
    {
        get
        {
            foreach(var s in Stages)
            {
                if(s is BCPickup pk)
                {
                    yield return pk;
                }
                else if(s is BCRegrip re)
                {
                    yield return re;
                }
                else if(s is BendOp { EmbedRegrip: { } v })
                {
                    yield return v;
                }
            }
        }
    }

    public int ErrorCount => Stages.Sum(a => a.ErrorCount());
    public int WarningCount => Stages.Sum(a => a.WarningCount());

    public double MinPunchRadius
    {
        get
        {
            // Non-positive means not computed; Inventory resets it to -1. If the inventory has no
            // punches, 0.5 is used.
            if (_minPunchRadius <= 0)
            {
                _minPunchRadius = 10000;
                foreach(var p in Inventory.Tools.OfType<BPunch>())
                {
                    _minPunchRadius = Math.Min(_minPunchRadius, p.Radius);
                }

                if(_minPunchRadius > 9999)
                {
                    _minPunchRadius = 0.5d;
                }
            }

            return _minPunchRadius;
        }
    }
    
    public int NCCount
    {
        get
        {
            BendSetup? setup = null;
            // BA.Set counts each op whose setup differs from the previous op's, i.e. the number of
            // setup changes in the CanProcess ops.
            return Ops.Where(a => a.CanProcess).Count(op => BA.Set(ref setup, op.Setup));
        }
    }
    
    /// <summary> For multiple NC output. GenerateNCCode expects this when writing setup files. </summary>
    public int NCIndex
    {
        get => _ncIndex;
        set => _ncIndex = value;
    }

    public bool NoGAPAdjust
    {
        get
        {
            if ((mFlags & EFlags.NoGAPAdjust) != 0)
            {
                return true;
            }

            return (Owner.Flags & Part.EFlags.GAPNoAdjust) != 0;
        }
        set
        {
            if (value)
            {
                mFlags |= EFlags.NoGAPAdjust;
            }
            else
            {
                mFlags &= ~EFlags.NoGAPAdjust;
            }
        }
    }

    public bool Restage
    {
        get => _restage;
        set => _restage = value;
    }

    /// <summary> Set true by bend assistant. 
    /// This indicates that the part was bent by the BNC, and then removed from machine, and they came back.
    /// The bend order was retained, but bend op prebends are reset to 180.</summary>
    public bool OverbendBNC
    {
        get => Get(EFlags.OverbendBNC);
        set => Set(EFlags.OverbendBNC, value);
    }

    public EQStatus QStatus
    {
        get
        {
            if (_qStatus == EQStatus.Unknown)
            {
                var qFinal = EQStatus.OK;
                int warnCnt = 0, errCnt = 0;
                foreach (var stage in Stages)
                {
                    if ((stage is BendOp op && op.IsSkipped))
                    {
                        continue;
                    }

                    warnCnt += stage.WarningCount();
                    errCnt += stage.ErrorCount();
                }
                // More than one setup is reported as a warning even when no stage has warnings.
                // Skipped ops are left out of the counts.
                if (warnCnt > 0 || Setups.Count > 1)
                {
                    qFinal = EQStatus.Warning;
                }

                if (errCnt > 0)
                {
                    qFinal = EQStatus.Error;
                }

                _qStatus = qFinal;
            }

            return _qStatus;
        }
    }

    /// <summary> This part runs in a robotic cell. </summary>
    public bool Robotic => mCell?.Pickup != null;

    /// <summary> No errors (Warnings allowed) and only 1 setup. </summary>
    public bool ReadyForTSO => Ops.All(a => a.ErrorCount() == 0) && Setups.Count == 1;
    
    /// <summary>   Corresponds to <see cref="Part.SimStepOp"/> </summary>
    public BendOp SimOp
    {
        get => SimStep.Op;
        set
        {
            Frame = new SFrame(Stages.IndexOf(value));
        }
    }

    public IBSimStage SimStage => Stages[Frame.Stage];
    public IBSimStep SimStep => Stages[Frame.Stage].Steps[Frame.Step];

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public BRobotPose SimRobotPose => SimStep.RobotPose(Frame.Lie);

    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public PoseSheet SimPoseSheet => SimOp.GetPoseSheet(SimStep.BendLie(Frame.Lie)).WithPartXfm(SimRobotPose.PartXfm);

    /// <summary> S.# - but simple number only for deposits </summary>
    public string SimStageTag => " • " + (int.TryParse(SimStage.NavTag, out _) ? "#" + SimStage.NavTag : SimStage.NavTag);

    
    /// <summary> Does simulation in the SimBGMinder. Constructed on demand. </summary>
    public BGMinder SimBGMinder => _simBGMinder ??= new BGMinder(BMachine, SimMechanism);

    public Mechanism[,]? GetBendAidMechs(Mechanism? root)
    {
        if(!BMachine.HasBendAids) return null;
        var nNums = BMachine.BACount;
        // Rows stay null for classic bend aids, or when the experimental flag is off. Callers must
        // handle null entries.
        var mechs = new Mechanism[nNums, 3];
        for(var n = 0;n < nNums;n++)
        {
            if(Experimental.BendAid && BMachine.BAKind[n] != BendAidDef.EKind.NIL)
            {
                for(var j = 0;j < 3;j++)
                {
                    var hold = new[] { "Carriage", "Table", "Plate" }[j];
                    mechs[n, j] = root.FindChild($"BA{n}{hold}");
                }
            }
        }

        return mechs;
    }

    public Mechanism SimMechanism
    {
        get
        {
            if (_simMechanism == null)
            {
                _simMechanism = BMachine.LoadMechanism(this, true);
                BendMachine.UpdateVisibility(Settings.View, _simMechanism, BMachine, Cell);
                // The setter of SimMechanism goes back through the getter, which is fine because
                // the field has already been assigned.
                SetBGVariant(SimMechanism);
            }

            return _simMechanism;
        }
    }

    public BendTechVM SimVM
    {
        get => _simVM;
        set => _simVM = value;
    }
    
    /// <summary> Return computed settings. </summary>
    public BendCAMSettings Settings => new(this);

    /// <summary> Return computed settings. </summary>
    public FluxSettings FullSettings => new(this);
    
    public string SequenceSign
    {
        get => string.Join(", ", mOps.Select(a => a.SequenceSign));
        set
        {
            // Notifications are deferred until sequencing, locking and retooling are all done. The
            // frame resets to the first stage afterwards.
            using (new DeferTechNotify(this))
            {
                SetSequence(value, false);
                IsSequenceLocked = true;
                Owner.DoBendTooling(EDoFlags.KeepSetups | EDoFlags.Incremental);
            }

            Frame = new SFrame(0);
        }
    }

    public void StopSequencing()
    {
        if (!ManualSeqStage.IsBlank())
        {
            ManualSeqStage = null!;
            UpdateFlexKFactors(true);
        }
    }

    public double TBSForceMultiplier
    {
        get
        {
            // Zero means not computed. A TBS bend calc on non-Syrerel machines scales force by 1.3.
            if(_tbsForceMultiplier == 0)
            {
                _tbsForceMultiplier = 1;
                if(BendCalc == TBSBendCalc.It && !BMachine.IsSyrerel)
                {
                    _tbsForceMultiplier = 1.3;
                }
            }

            return _tbsForceMultiplier;
        }
    }
    
    /// <summary> Existing part is loaded, and simulation fails repeatedly. This is set
    /// to allow the user to reorder it to one that works. </summary>
    public bool TryRetooling
    {
        get => Get(EFlags.TryRetooling);
        set => Set(EFlags.TryRetooling, value);
    }

    public Collider TableCollider
    {
        get
        {
            if (_tableCollider == null)
            {
                // Table position 0, or a machine without table variants, gives an empty collider.
                // Otherwise the DieBed variant is selected by position.
                if (!BMachine.HasTableVariants || Settings.BTablePosition == 0)
                {
                    _tableCollider = Collider.Empty;
                }
                else
                {
                    var m = CheckMechanism.FindChild("DieBed");
                    m.NVariant = (int)Settings.BTablePosition;
                    _tableCollider = m.Collider;
                }
            }
            return _tableCollider;
        }
        set => _tableCollider = value;
    }

    /// <summary> Objects in the bend cell (other than the die, table) plus the total flat pattern </summary>
    public Bound3 Bound
    {
        get
        {
            if (BMachine != null)
            {
                var settings = Settings.View;
                var bound = SimMechanism.VisibleBound;
                foreach (var setup in Setups)
                {
                    bound.Union(setup.Bound);
                    if (BMachine.HasPunchClamps && settings.ShowBClamps.On())
                    {
                        // Setup.ClampSpans must be non-empty and ordered, since First and Last are
                        // taken as the X extents.
                        bound.XMin = Math.Min(bound.XMin, setup.ClampSpans.First().Min);
                        bound.XMax = Math.Max(bound.XMax, setup.ClampSpans.Last().Max);
                    }
                }

                // The inflation factor moves from 1.25 for parts up to 200 long down to 0.75 for
                // parts 2700 long or more.
                var lenBias = ((double)bound.XSpan.Length).LieOn(200, 2700).Clamp();
                var yPosBias = lenBias.Along(1.25, 0.75);
                bound = bound.InflatedF(yPosBias);

                if (Cell != null)
                {
                    bound.Union(Cell.Bound);
                }

                if (BMachine.IsCell7000)
                {
                    bound.Union(new Bound3(-3000, -2000, 0, 1000, 1000, 1000));
                }
                
                return bound;
            }
            return TotalModelBound;
        }
    }

    public bool IsAutotooling
    {
        get => _isAutotooling;
        set => _isAutotooling = value;
    }
    
    /// <summary> See StopSequencing();</summary>
    public bool IsToolPreviewing
    {
        get => _isToolPreviewing;
        set => _isToolPreviewing = value;
    }

    public bool RunningTSO
    {
        get => _runningTSO;
        set => _runningTSO = value;
    }

    public bool IsManualSequencing => !ManualSeqStage.IsBlank();

    public bool IsSequenceLocked
    {
        get => Get(EFlags.IsSequenceLocked);
        set => Set(EFlags.IsSequenceLocked, value);
    }

    public bool IsHalfTandem
    {
        get => Get(EFlags.HalfTandem);
        set => Set(EFlags.HalfTandem, value);
    }

    public BendMachine BMachine
    {
        get => _machine ??= (BendMachine)Machine!;
        set => Machine = _machine = value;
    }

    public IReadOnlyList<BGSurfDef[]> BGSurfaces
    {
        get
        {
            if (_bgSurfaces == null)
            {
                _bgSurfaces = new List<BGSurfDef[]>();
                foreach (var gauge in BMachine.Gauges)
                {
                    // Gauge 0 uses the BG1 variant and every other gauge uses BG2. The cache is
                    // cleared in BGVariantChanged.
                    var value = (gauge == BMachine.Gauges[0]) ? BG1Variant : BG2Variant;
                    _bgSurfaces.Add(value == EBGVariant.Default ? gauge.Surfaces : BendMachine.GetBGVariantSurfaces(value)!);
                }
            }

            return _bgSurfaces;
        }
    }
    
    /// <summary> Not null. The tooling inventory XRef based on <see cref="BToolLists.SelectFor"/> </summary>
    public BToolList Inventory
    {
        get => _inventory ??= _machine!.Inventory;
        set
        {
            _inventory = value;
            _minPunchRadius = -1;
        }
    }

    [AuInclude]
    string ToolListName
    {
        get => _inventory?.Name ?? null!;
        set
        {
            if (!value.IsBlank())
            {
                _inventory = BToolLists.All.FirstOrDefault(a => a.Name.EqualsIC(value));
            }
        }
    }

    public BendOp this[int n] => Ops[n];

    public List<BDie> PossibleHemBlocks
    {
        get
        {
            var tools = Inventory.Tools.OfType<BDie>().Where(a => a.SplFlavor == BTool.ESplFlavor.HemBlock).ToList();
            var suits = tools.Where(a => Inventory.Has(a)).ToList();
            if (suits.Count > 0)
            {
                tools = suits;
            }

            tools.Sort(new HemBlockComparer(this));
            return tools;
        }
    }

    /// <summary> This makes use of the <see cref="Part.ThickMesh"/> that is defined for plane parts, for all neutral facets with two windward layers. </summary>
    private Bound3 TotalModelBound
    {
        get
        {
            if (_totalModelBound.IsZero)
            {
                var bound = _model.Bound;
                var sheet = new PoseSheet(_model, PoseSheet.ETech.Bend);
                foreach (var entry in sheet.Entries)
                {
                    if (entry.Ent is E3Plane plane)
                    {
                        bound.Union(plane.GetBound(entry.Xfm));
                    }
                }
                _totalModelBound = bound;
            }

            return _totalModelBound;
        }
    }

    public string ManualSeqStage

    {
        get => _ManualSeqStage;
        set
        {
            if (value == _ManualSeqStage)
            {
                return;
            }

            _ManualSeqStage = value;
            PFire(EProp.ManualSeqStage);
        }
    }

    /// <summary> Set by BView. <see cref="PartVM.ObjectClick"/> listens in. </summary>
    public BendOp[]? MultiSel
    {
        get
        {
            // A selection of zero or one op reads as null, so callers only ever see real
            // multi-selections.
            if (_multiSel is { Length: <= 1 })
            {
                return null;
            }

            return _multiSel;
        }
        set
        {
            if (value != null)
            {
                // The stored selection is sorted by SeqNo with duplicates removed.
                _multiSel = value.OrderBy(a => a.SeqNo).Distinct().ToArray();
                value.ForEach(a => a.IsSelected = true);
            }
            else
            {
                _multiSel = null!;
            }
        }
    }

    public List<BendOp> Ops => mOps;

    /// <summary>   This bend machine (or table variant) has been set up in <see cref="BView.BendView"/> at least once before. </summary>
    public bool UIDisplayed
    {
        get => Get(EFlags.UIDisplayed);
        set => Set(EFlags.UIDisplayed, value);
    }

    /// <summary>   Set from dwg attribute right after ctor. </summary>
    public bool DwgFixed
    {
        get => Get(EFlags.DwgFixed);
        set => Set(EFlags.DwgFixed, value);
    }

    /// <summary>   Do NOT just set this true willy-nilly. It is only for silent BNC you think the user must be made aware.
    ///             Is an API to set this correctly, <see cref="PartAPI.SetBendStateToUserEdited"/> for silent BNCs. </summary>
    public bool UserEdited
    {
        get => Get(EFlags.UserEdited);
        set => Set(EFlags.UserEdited, value);
    }

    /// <summary> Only the valid ops. </summary>
    public IList<BendOp> ValidOps => mOps.Where(a => a.CanProcess).ToList();

    public IList<BendOp> UnskippedOps => mOps.Where(a => !a.IsSkipped).ToList();
    public BendOp? FirstOp => mOps.FirstOrDefault(a => !a.IsSkipped);
    public BendOp? LastOp => mOps.LastOrDefault(a => !a.IsSkipped);

    public override Part? Owner
    {
        get => base.Owner;
        set
        {
            base.Owner = value;
            if (mOwner != null)
            {
                _model = mOwner.Model;
                _RepaintFlag = new object();
                _ents = _model.Entities.OfType<E3Thick>().ToArray();
                mOps.ForEach(a => a.Init());
            }
        }
    }

    public Matrix3 PartSimXfm
    {
        get => _partSimXfm;
        set => _partSimXfm = value;
    }

    public object RepaintFlag => _RepaintFlag;

    /// <summary> Get a list of all the <see cref="BendSetup"/>'s used. </summary>
    public IList<BendSetup> Setups
    {
        get
        {
            var list = new List<BendSetup>();
            foreach (var setup in mOps.Select(a => a.Setup).NonNull())
            {
                if (!list.Contains(setup))
                {
                    list.Add(setup);
                }
            }

            return list;
        }
    }

    /// <summary>   Returns only the <see cref="E3Thick"/> in the model.</summary>
    public E3Thick[] Ents => _ents;
    
    /// <summary>   Add a pre bend to the given bend op, return the new ops.</summary> 
    ///             This version does not make implicit changes to the Part object. <paramref name="thisOp"/> must be an op from _this_ object.
    public IList<BendOp> AddPreBend(BendOp thisOp)
    {
        // Ops whose sign already carries a phase suffix are already split, so nothing is added.
        if (thisOp.SequenceSign.Contains('.'))
        {
            return Array.Empty<BendOp>();
        }

        var oldOps = mOps.ToHashSet();
        var toks = new List<string>();
        // Modify the sequence so that the change takes, in a lock friendly way.
        for (int i = 0; i < Ops.Count; i++)
        {
            var op = Ops[i];
            if (ReferenceEquals(op, thisOp))
            {
                var strs = op.SequenceSign.Split('+');
                // Add the split codes.
                toks.Add(string.Join("+", strs.Select(a => a + ".0")));
                toks.Add(string.Join("+", strs.Select(a => a + ".1")));

                if (i < Ops.Count - 1)
                {
                    // TYeah it is a tiny bit ugly, but we want minimal changes to any others.
                    // Just skip the next one.
                    toks.Insert(toks.Count - 1, Ops[i + 1].SequenceSign);
                    ++i;
                }

                // That's it for this op, we do not want to add it again.
            }
            else
            {
                // Any others before or after we just copy it over
                toks.Add(op.SequenceSign);
            }
        }

        // To minimize springback etc somewhat, we shoudl go 2/3 at min 2/3 of the way
        var split = thisOp.EndTurnAngle >= 2.35 ? 0.8 : 2 / 3.0;
        thisOp.Flexes.ForEach(a => a.PhaseSplits = [split]);
        SetSequence(string.Join(",", toks), false);

        var stageBack = ManualSeqStage;
        if (stageBack != null)
        {
            // Null it and re-apply
            ManualSeqStage = null!;
            ManualSeqStage = stageBack;
        }
        // New ops are found as those missing from the old set. They inherit the original op's
        // setup and mapping point.
        var ret = mOps.Where(a => !oldOps.Contains(a)).ToList();
        ret.ForEach(a =>
                    {
                        a.Setup = thisOp.Setup;
                        a.MappingPt = thisOp.MappingPt;
                    });

        var pre = ret.FirstOrDefault(a => a.IsPrebend);
        if (pre?.Flexes[0].PairedBendline != null)
        {
            // Prebend this back a bit (to make opening easier.
            pre.Flexes[0].PairedBendline.PrebendAngle = pre.Flexes[0].PairedBendline.Angle.R2D() > 0 ? pre.EndTurnAngle : pre.EndTurnAngle * -1;
        }

        return ret;
    }

    private (bool sure, BDie? die) AnyZBendTools(BendOp opA, BendOp opB)
    {
        // Z tool lists and the max gap are cached on first use. If either list is empty,
        // _zToolMaxDist stays 0 and the final test always fails.
        if (_zDies == null)
        {
            _zDies = Inventory.Tools.Where(a => a.SplFlavor == BTool.ESplFlavor.ZBendDie).OfType<BDie>().ToArray();
            _zPunches = Inventory.Tools.Where(a => a.SplFlavor == BTool.ESplFlavor.ZBendPunch).OfType<BPunch>().ToArray();
            if (_zDies.Length != 0 && _zPunches.Length != 0)
            {
                // Find the max diff thresholds of all tools that match. 
                float angleDiffDies = 0, angleDiffPunches = 0;
                float gapMaxDies = 0, gapMaxPunches = 0;
                foreach (var zd in _zDies.Select(a => a.GetZBendData()))
                {
                    angleDiffDies = Math.Max(angleDiffDies, zd.AngDiff);
                    // We can only guarantee max gaps if symmetric.
                    gapMaxDies = zd.IsSymmetric ? Math.Max(gapMaxDies, zd.IdealGap) : gapMaxDies;
                }
                foreach (var zd in _zPunches.Select(a => a.GetZBendData()))
                {
                    angleDiffPunches = Math.Max(angleDiffDies, zd.AngDiff);
                    // We can only guarantee max gaps if symmetric.
                    gapMaxPunches = zd.IsSymmetric ? Math.Max(gapMaxPunches, zd.IdealGap) : gapMaxPunches;
                }

                var angleDiff = Math.Min(angleDiffDies, angleDiffPunches);
                _zToolMaxDist = Math.Min(gapMaxDies, gapMaxPunches);
            }
        }

        BDie? die = null;

        var angA = opA.IntAngle.R2D();
        var angB = opB.IntAngle.R2D();
        // The die and punch must match only when the angles differ by more than 0.5 degrees.
        // Symmetric pairs skip the tool lookup.
        if (!(angA.EQ(angB, 0.5)))
        {
            die = _zDies.FirstOrDefault(a => a.GetZBendData().AngleMatch(angA, angB));
            var punch = _zPunches!.FirstOrDefault(a => a.GetZBendData().AngleMatch(angA, angB));
            if (die == null || punch == null)
            {
                return (false, null);
            }
        }

        var len = opA.DeformingLength;
        // Ops longer than 2001 qualify only when every paired bendline is a half Z bend.
        if (len > 2001)
        {
            // Exception to the rule for theoritcally unlimited Z bend length on double beams:
            if (opA.Flexes.Concat(opB.Flexes).Select(fl => fl.PairedBendline).Any(x => x?.Kind != E2Bendline.EKind.ZBendHalf))
            {
                return (false, null); // DB
            }
        }
        // Op B's deforming length must be within plus or minus 25 percent of op A's.
        if (!opB.DeformingLength.Between(len * 0.75, len * 1.25))
        {
            return (false, null);
        }

        // We want the second op to be a neighbor.
        if (!opA.IsNeighborOf(opB))
        {
            return (false, null);
        }

        opA.GetProjectionInFlat(out var A_1, out var A_2, out var A_flip);
        opB.GetProjectionInFlat(out var B_1, out var B_2, out var B_flip);

        if (A_flip == B_flip)
        {
            // If not flipped, all opposite sides
            return (false, null);
        }

        // If crossing bends are exactly parallel - is maximized. but we need to know.
        var angleBias = Math.Abs(Math.Cos(A_1.AngleTo(A_2) - B_1.AngleTo(B_2)));
        // 0.999847 is about cos of 1 degree, so the bendlines must be parallel to within about one
        // degree.
        if (angleBias < 0.999847)
        {
            // Sheet would be disallowed to run straight through offset line, so these bends cannot be converted to a SZ bend.
            return (false, null);
        }

        if (!Settings.IgnoreBToolHints)
        {
            // So long as we tell Auri all the usable tools, we trust their suggestions here in the pre-bending code.
            // TP only has ~60 in reserve for suggestions from BTool authors from other machines - that are unfamiliar with flex sheet.
            // Since FTP - Updater can incrementally add tools to a machine, the reserve capacity will not be used up.
            var dieName = opA.SuggestedDie;
            if (!dieName.IsBlank())
            {
                var suggested = _zDies.FirstOrDefault(a => a.NameMatch(dieName));
                if (suggested != null)
                {
                    return (true, suggested);
                }
            }

            var punchSugg = opA.SuggestedPunch;
            // A non-Z punch suggestion vetoes the pairing. A matching suggested die short-circuits
            // to success.
            if (!punchSugg.IsBlank() && !punchSugg.StartsWithIC("OW_Z") && !punchSugg.StartsWithIC("OWZ") && !punchSugg.StartsWithIC("ZBR"))
            {
                return (false, null);
            }
        }

        // We can even check if the points are in the area between the lines. Yes, almost everything else is just a simple test like this.
        // Also we need to know if every single boost line is within a constant distance in the middle.
        var mid1 = A_1.SnappedLieOn(B_1, B_2);
        var mid2 = A_2.SnappedLieOn(B_1, B_2);
        BA.Sort(ref mid1, ref mid2);
        // After sorting, the projected parameters of A's ends must overlap the 0..1 range of B's
        // segment.
        if (mid1 > 1 || mid2 < 0)
        {
            // Too far beyond the ends?  There is no possible way to combine such an awkward situation.
            return (false, null);
        }

        // Find out if the middle point is within a threshold.
        var midPoint = A_1.Midpoint(A_2);
        var distAcross = midPoint.DistToLine(B_1, B_2);
        // The midpoint distance must be below 1.15 times the cached maximum symmetric gap.
        return (distAcross < _zToolMaxDist * 1.15, die);
    }

    public void ApplyToPoseSheet(int nBend, double fLie, PoseSheet sheet, bool iDontRecomputeLies = false, bool ignoreTools = false)
    {
        if (!iDontRecomputeLies)
        {
            var lies = new double[sheet.Flexes.Length];
            // Ops 0 to nBend are applied fully, except the last, which is scaled by fLie. Flexes
            // not in those ops keep lie 0.
            for (int i = 0; i <= nBend; i++)
            {
                var op = mOps[i];
                var mul = i == nBend ? fLie : 1.0;
                for (int fi = 0; fi < op.Flexes.Length; fi++)
                {
                    var fl = op.Flexes[fi];
                    var ph = op.Phases[fi];
                    var ndx = sheet.Flexes.IndexOf(fl);
                    lies[ndx] = fl.GetOverallLie(ph, mul);
                }
            }
            sheet.Lies = lies;
        }
        mOps[nBend].ApplyProcessCSAndMapping(sheet, fLie, ignoreTools);
    }

    /// <summary> Returns the special full (not colliders or negaoffs) collider (uses Mesh3ColliderBias) </summary>
    public Collider GetFullEntCollider(int n)
    {
        if (_fullColliders == null)
        {
            _fullColliders = new Collider[Ents.Length];
        }

        if (_fullColliders[n] == null)
        {
            // Flexes use their phase-0 mesh. Other ents use their thick mesh. Each is built lazily
            // per index.
            _fullColliders[n] = new Collider(Ents[n] is E3Flex fl ? fl.GetMesh(0) : Ents[n].ThickMesh);
        }

        return _fullColliders[n];
    }

    /// <summary> Must call whenever an already created bend op and setup have changed their tooling. Does <see cref="Mechanism.Touch"/> as well. </summary>
    public void BendToolsChanged()
    {
        // The inventory is re-resolved by name, or nulled for all-tools so it falls back to the
        // machine inventory.
        _inventory = Inventory.IsAllTools ? null : BToolLists.Find(Inventory.Name);
        Setups.ForEach(a => a.HasExcess = false);
        Ops.ForEach(a => a.Dirty(EBStatus.PunchExcess | EBStatus.DieExcess));
        Setups.SelectMany(a => a.Mounts).ForEach(a => a.PFire(EProp.TapeTwistAngle));
        Redraw();
    }

    public bool CanGroup(IList<BendOp> toGroup)
    {
        // Every pair of flexes across the ops must be groupable on the zero pose sheet of the
        // first op.
        var zero = Ops[0].ZeroPoseSheet;
        var flexes = toGroup.SelectMany(a => a.Flexes).ToArray();
        for (int i = 1; i < flexes.Length; i++)
        {
            for (int j = 0; j < i; j++)
            {
                if (!flexes[j].CanGroupWith(flexes[i], zero))
                {
                    return false;
                }
            }
        }
        return true;
    }

    public PoseSheet CreatePoseSheet(int nBend, double fLie, bool ignoreTools = false)
    {
        var ret = new PoseSheet(Model, PoseSheet.ETech.Bend, false);
        ApplyToPoseSheet(nBend, fLie, ret,false,ignoreTools);
        return ret;
    }

    public IEnumerable<BGAndSurf> EnumBGSurf(BendOp op, bool iFlat, bool iOnlyNonSupport = false)
    {
        // For tandems - pick one of the backgauges only, unless part is really large.
        var which = 0;
        if (BMachine.IsTandem)
        {
            var extents = op.XFullSpan.Translated(op.MappingPt.X);
            if (extents.Min < -500 && extents.Max > 500)
            {
                which = 1; // Collectively across the entire machine
            }
            else
            {
                which = extents.Mid < 0 ? 0 : 2; // It's either left or right alone.
            }
        }

        for (int i = 0; i < 2; i++)
        {
            var nbg = i;
            switch (which)
            {
                case 1:
                    nbg *= 3;
                    break;
                case 2:
                    nbg += 2;
                    break;
            }

            if (nbg < BGSurfaces.Count)
            {
                var surfaces = BGSurfaces[nbg];
                for (short j = 0; j < surfaces.Length; j++)
                {
                    if (iFlat && surfaces[j] is FlatBGSurfDef flat)
                    {
                        if (iOnlyNonSupport && flat.Support) continue;
                        yield return new BGAndSurf(this, nbg, j);
                    }

                    if (!iFlat && surfaces[j] is FingerBGSurfDef finger)
                    {
                        if (!iOnlyNonSupport || !finger.Support)
                            yield return new BGAndSurf(this, nbg, j);
                    }
                }
            }
        }
    }

    /// <summary> Returns the first op containing the given flex. If nPhase is positive, it must be in the given phase. 
    /// If the flex is not unique because of a bump, then you can give -1 and it will return the first op with a matching flex reference </summary>
    public BendOp? FindOp(E3Flex flex, int nPhase = -1)
    {
        // With nPhase -1, the current sim op is preferred when it contains the flex.
        if (nPhase == -1)
        {
            if (SimOp.Flexes.Contains(flex))
            {
                return SimOp;
            }
        }
     
        foreach (var op in Ops)
        {
            var i = op.Flexes.IndexOf(flex);
            if (i != -1)
            {
                if (nPhase < 0 || op.Phases[i] == nPhase)
                {
                    return op;
                }
            }
        }
        return null;
    }

    public IEnumerable<string> GetBGSurfNames(int nBG)
    {
        int flat = 0, clamp = 0;
        foreach (var surf in BGSurfaces[nBG])
        {
            var cmd = surf is FingerBGSurfDef ? 464 : 463;
            var ndx = cmd == 463 ? ++flat : ++clamp;
            if (surf.UIIndex > 0)
            {
                ndx = surf.UIIndex; // Some reason to call this number one off the index.
            }
            yield return $"{cmd.XL()} {ndx}";
        }
    }
    
    /// <summary> Create the model for a FTP stance. 0 for full flat selected at slot1. </summary> Also checks the created model.
    public STLModel? GetSTLModel(int nStance)
    {
        dynamic par = Hub.APIWrapper.Invoke(Owner);
        var btech = par.BendTech;
        if (nStance == 0)
        {
            return new STLModel((byte[])btech.Ops[0].FlatModelSTL);
        }
        // nStance k maps to op k-1. Stance 0 uses the flat model of the first op.
        if (!(btech.Ops.Length < nStance))
        {
            return new STLModel((byte[])btech.Ops[nStance - 1].FoldedModelSTL);
        }
        return null;
    }

    /// <summary> Groups the given ops into one. Returns the new <see cref="BendOp"/> on success. </summary>
    public BendOp? Group(IList<BendOp> toGroup, bool iDontCheck = false)
    {
        if (!iDontCheck && !CanGroup(toGroup))
        {
            return null;
        }

        var oldOps = mOps.ToHashSet();
        // Modify the sequence so that the change takes, in a lock friendly way.
        // We unload everything we touch, in DoModifySequence.
        List<string> toks = new();
        foreach (var op in Ops)
        {
            // The grouped token goes at the position of the first listed op. The other members are
            // dropped from their old positions.
            if(ReferenceEquals(op, toGroup[0]))
            {
                toks.Add(string.Join("+", toGroup.Select(a => a.SequenceSign)));
            }
            else if (!toGroup.Contains(op))
            {
                toks.Add(op.SequenceSign);
            }
        }
        SetSequence(string.Join(",", toks), false);

        return mOps.FirstOrDefault(a => !oldOps.Contains(a));
    }
    
    /// <summary> You should already be in an 'Undo.Chapter' when you call this in case a new code is generated. </summary>
    public void GenAllOutputs(bool forceGen)
    {
        // The | operator makes forceGen override the cache check, but output is still only made
        // when NC is allowed.
        if ((_outputs == null || CodeDirty) | forceGen && BMachine.IsNCAllowed)
        {
            if (Permit.Flavor == EFlavor.Taldelor)
            {
                Permit.Enforce(true);
            }

            CheckSTL();

            // Supress attachments!
            var attach = Owner.Info.Attachments;
            _outputs = new List<ProgOutput>();
            var settings = Settings.Outputs;
            Setups.ForEach(a => a.SortMounts());

            // Resequencing is probably OK for a wrap up, since we just did evaluate and all. 
            // Moreover we want pre-abort codes to generally be right.
            StopSequencing();

            if (settings.BendRepAutogen | forceGen)
            {
                if (!settings.BendRepDestination.IsBlank())
                {
                    var ncc = NCCount;
                    for (int i = 0; i < ncc; i++)
                    {
                        // NCIndex is -1 for single-setup parts and the setup index otherwise.
                        NCIndex = ncc > 1 ? i : -1;
                        var output = ProgOutput.GenBendReport(Owner, NCIndex);
                        if (output != null)
                        {
                            _outputs.Add(output);
                            if (settings.BendRepAttachToNC)
                            {
                                var list = Owner.Info.Attachments.ToList();
                                try
                                {
                                    list.Add(new Attachment { File = output.OutputFile, Link = true, ExportNC = true, Data = File.ReadAllBytes(output.OutputFile) });
                                }
                                catch
                                {
                                    // Need to set data property for JSON serializer.
                                }
                                Owner.Info.Attachments = list.ToArray();
                            }
                            if(BMachine.NoCode && !FX.BulkWorkflowRunning)
                            {
                                FX.Out(EOut.Info, 878, output.OutputFile);
                            }
                        }
                    }
                }
            }

            if (settings.BendCodeAutogen | forceGen)
            {
                if (!settings.BendCodeDestination.IsBlank())
                {
                    _outputs.AddRange(ProgOutput.GenBendCode(Owner, BMachine.Id, settings.BendCodeDestination));
                    // After KF are set*
                    BA.After(100, () => CodeDirty = false);
                }
            }

            Owner.Info.Attachments = attach;
        }
    }

    public BendTech Mirrored(Part owner)
    {
        var ret = new BendTech(this) { mOwner = owner };
        var setups = Setups.Select(a => a.Mirrored(ret)).ToList();
        ret.mOps = mOps.Select(a => a.Mirrored(ret, setups)).ToList();
        ret.ToolListName = ToolListName;
        return ret;
    }

    /// <summary>   Selects the setup from the list who has the most ops, sets the rest to use it. Returns true if only only setup remains at the end.</summary>
    public bool MoveToOneSetup()
    {
        if (Setups.Count >= 2)
        {
            // The setup used by the most ops is kept, and every other op is reassigned to it.
            var max = Setups.MaxBy(a => a.OpsUsing.Count());
            Ops.Where(a => !ReferenceEquals(a.Setup, max)).ForEach(a => a.DoAssignSetup(max!, -1, true));
        }
        return Setups.Count == 1;
    }
    
    /// <summary>   We must call this whenever the tooling inventory changes on the <see cref="BendTech"/> object. </summary>
    public void RedoInventoryCheck()
    {
        foreach (var setup in Setups)
        {
            setup.HasExcess = false;
            setup.Mounts.ForEach(a => a.PFire(EProp.TapeTwistAngle));
        }
    }
    
    /// <summary> For a <see cref="BMachine.IsTandem"/> machine, splits all the splittables in two. </summary>
    public Part[]? SplitTandems()
    {
        if (!BMachine.IsTandem)
        {
            return null;
        }

        var original = Owner;
        var split = new Part[2];
        for (int i = 0; i < 2; i++)
        {
            var oname = original.Info.Name;
            var ofile = original.Info.FileName;
            var write = new MemoryStream();
            // Each half starts from a fresh serialized copy. The saved name and file are restored
            // on the original afterwards.
            original.SaveFX(write, ESaveFX.Tandem);
            original.Info.Name = oname;
            original.Info.FileName = ofile;
            
            // Now we have a copy of the original. If the serializer ever changes it may not work.

            var p = Part.LoadFX(new MemoryStream(write.ToArray()));

            // Reset default names.
            oname = p.Info.Name.IsBlank() ? p.Info.RootFileName : p.Info.Name;
            ofile = p.Info.FileName.IsBlank() ? p.Info.RootFileName : p.Info.FileName;

            // Suffix -L for index 0 and -R for index 1.
            p.Info.Name = oname + '-' + "LR"[i];
            p.Info.FileName = Path.ChangeExtension(ofile, null) + '-' + "LR"[i] + ".fx";

            // Get rid of things that don't work.
            p.BendTech.SplitTandem(i == 0);
    
            // Neither mod is saved yet so we re seeing the same value here.
            p.Info.Attachments = original.Info.Attachments;

            split[i] = p;
        }

        return split;
    }
    
    /// <summary> Generates the NC code for the given setup. </summary>
    public object GenerateNCCode(int nSetup)
    {
        CheckSTL();

        if(Owner.Dwg == null)
        {
            Owner.DoUnfold(EDoFlags.Default);
        }

        foreach (var s in Setups)
        {
            s.SortMounts();
        }

        NCIndex = nSetup;
        var nAppIndex = Path.GetFileNameWithoutExtension(BMachine.Post);
        // Without a bend guard, the safety method is forced to None before NC generation.
        if(!BMachine.HasBendGuard && Settings.OpDefault.BendSafetyMethod != Sheaf.EBendSafety.None)
        {
            Settings.OpDefault.BendSafetyMethod = Sheaf.EBendSafety.None;
        }
        return Hub.GenerateNC(Owner, nAppIndex);
    }

    public Collider[] GetBedCollider(double iAxisPosition)
    {
        if (_bedCollider == null)
        {
            _dieRail = CheckMechanism.FindChild("DieRail");
            // Two colliders are used when the rail has no crash geometry, or when laser ACB is
            // present. Slot 1 is the bed, or the table-plus-rail collider.
            if (_dieRail.CrashGeometry == null || BMachine.HasACBLaser)
            {
                _bedCollider = new Collider[2];
                _bedCollider[1] = CheckMechanism.FindChild("DieBed")?.Collider ?? Collider.Empty;
                if (BMachine.HasACBLaser)
                {
                    _bedCollider[1] = BMachine.TableAndACBRailCollider;
                }
            }
            else
            {
                _bedCollider = new Collider[1];
            }
            _bedCollider[0] = _dieRail.Collider;
        }

        // Has to be a loose comparison or Valdano DieRail dimples.
        if (!iAxisPosition.EQ(_dieRailIAxis))
        {
            _dieRail!.JValue = _dieRailIAxis = iAxisPosition;
            _bedCollider[0] = _dieRail.Collider;
        }

        return _bedCollider;
    }
    
    public int GetNextSetupUID() => ++mNextSetupUID;

    public void GotoStage(int delta)
    {
        var sw = Stages.IndexOf(SimStage);

        if (SimStage is BCRegrip re)
        {
            // Inside a regrip, stepping jumps between the release point (or retract if there is
            // none) and the grip point instead of leaving the stage.
            int n0 = re.Steps.IndexOf(a => a.Phase == EBPhase.RegripRelease), f2 = re.Steps.IndexOf(a => a.Phase == EBPhase.RegripGrip);
            n0 = n0 != -1 ? n0 : re.Steps.IndexOf(a => a.Phase == EBPhase.RegripRetract);
            if (n0 != -1 && f2 != -1)
            {
                if (Frame.Step > n0 && delta < 0)
                {
                    Frame = new SFrame(sw, n0, 0);
                    return;
                }

                if (Frame.Step <= n0 && delta > 0)
                {
                    Frame = new SFrame(sw, f2, 1);
                    return;
                }
            }
        }

        // Adding Stages.Length keeps the modulo positive for negative deltas.
        Frame = new SFrame((sw + Stages.Length + delta) % Stages.Length);
    }

    public IBSimStage? GetPrevSimStage(IBSimStage? stage)
    {
        if (stage is BCDeposit dep)
        {
            // A flipped deposit follows the last regrip. Otherwise it follows the last unskipped
            // op.
            if (dep.PartFlipped)
            {
                return Cell!.Regrips[^1];
            }
            return Ops.Last(a => !a.IsSkipped);
        }
        if(stage is BCRegrip { PreDeposit: true })
        {
            return Ops.Last(a => !a.IsSkipped); // The un-simulated regrip we are doing. ie was Ops[^1]
        }
        return Stages.SafeGet(Stages.IndexOf(stage) - 1);
    }

    /// <summary> Gets the previous step, back up into the next stage as well. Specific to MC. </summary>
    public IBSimStep? GetPreviousStep(IBSimStage stage, IBSimStep step)
    {
        var sw = stage.Steps.IndexOf(step);
        if (sw == -1)
        {
            sw = stage.Steps.IndexOf(a => a.Phase == step.Phase);
        }

        // At the first step, or a step not found, this moves to the last step of the previous
        // stage.
        if (sw <= 0)
        {
            return GetPreviousStep(stage); // Pick it up in the last step of the last stage.
        }

        return stage.Steps[sw - 1];
    }
    
    public IBSimStep? GetPreviousStep(IBSimStage stage)
    {
        var oldStage = GetPrevSimStage(stage);
        return oldStage == null ? null : oldStage.Steps[oldStage.Steps.Length - 1];
    }

    public IBSimStep GetNextStep(IBSimStage stage, IBSimStep step)
    {
        var nStep = stage.ISteps.IndexOf(step);
        if (nStep < stage.ISteps.Length - 1)
        {
            return stage.Steps[nStep + 1];
        }

        var nStage = Stages.IndexOf(stage);

        // Returns null at the last step of the last stage.
        if (nStage == Stages.Length - 1)
        {
            return null!; // At end
        }

        var bsStage = Stages[nStep = nStage + 1];
        return bsStage.Steps.First()!;
    }

    /// <summary> Finds a punch with an exact radius smaller than the given op, if the op is what a robot will pickup later.
    /// Otherwise returns the given opRadius. </summary>
    public double GetRecommendedPunchRadius(double opRadius)
    {
        var ret = opRadius;
        foreach (var op in mOps)
        {
            // Only non-hem op radii strictly smaller than, but within 10 of, opRadius count. The
            // result is never below 1.
            if (!op.IsHem && op.Radius < opRadius - 0.001 && op.Radius > opRadius - 10)
            {
                ret = Math.Min(ret, op.Radius);
            }
        }
        return Math.Max(ret, 1);
    }

    public void NextStage(int delta)
    {
        var nw = (Frame.Stage + delta + Stages.Length) % Stages.Length;
        Frame = new SFrame(nw);
    }

    /// <summary> Advance the current stage to the given phase and position. </summary>
    public bool SimulateTo(EBPhase phase, double lie)
    {
        return SimulateTo(Stages[Frame.Stage], phase, lie);
    }

    /// <summary> Advance to the given Stage </summary>
    public bool SimulateTo(IBSimStage stage, EBPhase phase, double lie)
    {
        // A regrip done during a bend is simulated on its bend op.
        if (stage is BCRegrip { DuringBend: true } re)
        {
            stage = re.Op;
        }
        if (stage.Steps.None(a => a.Phase == phase))
        {
            return false; // No change
        }
        if (!FX.Simulating)
        {
            Frame = new SFrame(stage, phase, lie);
        }
        return true;
    }

    public int LoadToolPenalties()
    {
        return Inventory.CacheIntoBTools();
    }

    /// <summary> Attaches the tech object paired with the given part. There is an option to resequence, which can be inefficient at that point because we do
    /// part filters later.
    /// The host part for the part isn't filled in until the end of the paired ctor call. </summary>
    public static EResult Make(Part part, BendMachine bmc, EDoFlags flags = EDoFlags.Default)
    {
        part.BendTech = null; // Kills an existing bend tech object
        
        // Let's try to make it.
        if (part.Model == null)
        {
            return EResult.NeedModel;
        }

        var activationResult = part.Model.PrepareForBendOrFold();
        if (activationResult.IsBad())
        {
            return activationResult;
        }
        
        // If there is no drawing and the first build made double-sheet ops, the constructor runs
        // again. Later results may differ because flex state was changed by the first run.
        var pT = new BendTech(part, bmc, flags) { DwgFixed = Convert.ToBoolean(part.Info.Dict.SafeGet("DwgFixed")) };
        if (part.Dwg == null)
        {
            // Make it again but this time treat isolated DSH flexes as individual bends.
            if (pT.Ops.Any(a => a.IsDoubleSheet))
            {
                // A second ctor call will likely produce different results.
                pT = new BendTech(part, bmc, flags);
            }
        }

        // More than 120 ops is rejected. More than 60 on unsequenced drawings renumbers flexes by
        // descending UID.
        if (pT.Ops.Count > MAXBENDCNT * 2)
        {
            return EResult.PartTooComplex;
        }

        if (part.Dwg?.AreBendsSequenced == false && pT.Ops.Count > MAXBENDCNT)
        {
            // Weird custom made part?
            short i = 1;
            foreach (var fl in part.Model.Flexes.OrderByDescending(a => a.UID))
            {
                fl.SeqNo = i++;
            }

            part.Model.AreBendsSequenced = true;
        }

        // The tech is only attached when at least one op is not skipped. Otherwise the part is
        // left without one.
        if (pT.Ops.All(a => a.IsSkipped))
        {
            return EResult.NoValidBends;
        }
        
        part.BendTech = pT;
        return EResult.OK;
    }

    public void PaintRed(BCrashState c)
    {
        SimVM?.PaintRed(c);
        SimBGMinder?.PaintRed(c);
        SimOp.Setup?.PaintRed(c);
        Model?.PaintRed(c.Model);
        (mCell as BM5000Tech)?.PaintRed(c);
    }

    /// <summary> Has to reassign model, and also </summary>
    public void Rebind(Model3 model)
    {
        _model = model;
        _model.MarkFlexShared();
        _model.RefineColliders();
        _ents = _model.Entities.OfType<E3Thick>().ToArray();
        _totalModelBound = Bound3.Empty;
        _fullColliders = null;
        foreach (var op in Ops)
        {
            // Be || Seq changed.
            var uids = op.Flexes.Select(a => a.UID).ToArray();
            // Op flexes are remapped by UID into the new model. Every UID must exist there.
            op.Flexes = uids.Select(a => (E3Flex)_model.GetByUID(a)).ToArray();
            op.Dirty(EBDirty.PoseSheet | EBDirty.Steps);
        }
    }

    /// <summary> Pokes RepaintFlag internally so the 3D view will call <see cref="BendView"/> back. </summary>
    public void Redraw()
    {
        if (BA.Testing)
        {
            return;
        }
        if (Thumbnailing)
        {
            Hub.Modified(RepaintFlag);
        }
        else
        {
            _Redraw ??= new LazyCall(() => { Hub.Modified(RepaintFlag); PFire(EProp.Redraw); });
            _Redraw.Exec();
        }
    }
    
    /// <summary>   Poked whenever the bend op code list should update. </summary>
    public void Regenerate()
    {
        PFire(EProp.CodeRegen);
    }

    /// <summary> Same as above but removes </summary>
    public BendOp? RemovePreBend(BendOp oneOp)
    {
        var oldOps = mOps.ToHashSet();
        var toks = new List<string>();
        
        // Modify the sequence so that the change takes, in a lock friendly way.
        var fs = oneOp.Flexes.OrderBy(a => a.UID).ToList();
        // Phase splits are cleared on all the op's flexes before the sequence is rebuilt.
        fs.ForEach(a => a.PhaseSplits = null!);
        var any = false;
        foreach (var op in Ops)
        {
            var fs2 = op.Flexes.OrderBy(a => a.UID).ToList();
            // The first op with the same flex set is replaced by a plain UID group. Any later
            // matches are dropped.
            if(!fs.EQ(fs2))
            {
                toks.Add(op.SequenceSign);
            }
            else if(!any)
            {
                any = true;
                toks.Add(string.Join("+", fs.Select(a => a.UID).ToArray()));
            }
        }

        SetSequence(string.Join(",", toks), false);

        return mOps.FirstOrDefault(a => !oldOps.Contains(a));
    }

    internal void SaveSummary(TextWriter tw)
    {
        tw.WriteLine("[Bending]");
        tw.WriteLine("MCID={0}\nMCName={1}", BMachine.Id, BMachine.Name);
        tw.WriteLine("Count={0}\nSetups={1}", Ops.Count, Setups.Count);
        tw.WriteLine();
    }

    /// <summary>   Assign a new sequence of bend ops, removes old and creates new ops as needed. Returns true if it changed. </summary>
    /// These ops are all active ones. Skipped ones are not included. See above for regenerating all of them.
    public bool SetSequence(IEnumerable<BendOp> seq)
    {
        var ops = seq.ToList();
        if (mOps.EQ(ops))
        {
            return false;
        }

        // We changed tech, it means a complete re-evaluation.
        Dictionary<BendOp, BCRegrip>? bins = null;
        List<BCRegrip>? regrips = null;
        // For robotic cells, each op remembers the regrip preceding it so regrips can follow the
        // reorder.
        if (Robotic)
        {
            BCRegrip? re = null;
            bins = new Dictionary<BendOp, BCRegrip>();
            regrips = new List<BCRegrip>();

            // Regrips can go anywhere. If we do change any positions, then we want the reorder to do something sensible.
            foreach (var stage in Stages)
            {
                if (stage is BCRegrip r)
                {
                    re = r;
                    regrips.Add(r);
                }

                if (stage is BendOp op)
                {
                    bins[op] = re!;
                }
            }
        }
        
        OldSequence = mOps.ToIArray();
        // Ops absent from the new sequence are unloaded before the list is replaced.
        mOps.Where(a => !ops.Contains(a)).ForEach(a => a.Unload());
        mOps.Clear();
        mOps.AddRange(ops);
        for (int i = 0; i < mOps.Count; i++)
        {
            mOps[i].SeqNo = i;
        }
        mOwner.Dwg?.FlushBendAnnotations();
        
        if (_ManualSeqStage != null)
        {
            var v = _ManualSeqStage;
            // Re-assigning the stage fires its change notification against the new ops.
            _ManualSeqStage = null!;
            ManualSeqStage = v;
        }

        if (Robotic)
        {
            var range = GetResequenceRange();
            if (range.Count > 0 && range.Select(a => bins!.SafeGet(a)).AllSame())
            {
                var r = bins!.SafeGet(range[0]);
                if (range.Contains(r?.Op))
                {
                    if (r.AtStation || r.AtPostBend)
                    {
                        r.RebindTo(range[0]);
                    }
                }
            }

            // Setting this will pull it back to a fresh pickup.
            foreach (var regrip in regrips!)
            {
                // A regrip now on the first op, not post-pickup, becomes a pickup flavor.
                if (ReferenceEquals(regrip.Op, mOps[0]) && !regrip.PostPickup)
                {
                    regrip.Flavor = regrip.Flavor switch
                    {
                        BCRegrip.EFlavor.Clamp => BCRegrip.EFlavor.PickupClamp,
                        BCRegrip.EFlavor.ClampStation => BCRegrip.EFlavor.PickupClampStation,
                        _ => BCRegrip.EFlavor.Pickup
                    };
                }
            }
        }
        ResetStages();

        return true;
    }
    public ImmutableArray<BendOp> OldSequence
    {
        get => _oldSequence;
        set => _oldSequence = value;
    }

    /// <summary> Parse a sequence and check its correctness, return true if no exception. Will also set the sequence
    ///           if not justCheck. </summary>
    /// <remarks> Cannot just clear the ops list and rebuild it, because it may contain locked ops that need to remain.
    /// Also does not associate any ops with a given setup. That is done when the sequence is changed later. </remarks>
    public bool SetSequence(string sequence, bool justCheck = false)
    {
        var thisSeq = new List<BendOp>();
        sequence = sequence.Replace(" ", "");
        var igroup = new List<(E3Flex, int)>();
        foreach (var tok in sequence.Split(','))
        {
            var group = tok.Split('+');
            igroup.Clear();
            foreach (var sub in group)
            {
                var uid = 0;
                var ix = 0;
                var n = sub.IndexOf('.');
                if (n != -1)
                {
                    // A token is UID[.phase], with phase defaulting to 0. Unknown UIDs throw from
                    // First.
                    ix = int.Parse(sub[(n + 1)..]);
                    uid = int.Parse(sub[..n]);
                }
                else
                {
                    uid = int.Parse(sub);
                }

                igroup.Add(((E3Flex)_ents.First(a => a.UID == uid), ix));
            }
            // An existing op is reused when its sign matches the token exactly, so unchanged ops
            // keep their state.
            var op = mOps.FirstOrDefault(a => a.SequenceSign == tok);
            igroup = igroup.OrderBy(a => a.Item1.UID).ToList(); // Sort it after UID.
            if (op == null)
            {
                op = new BendOp(this, igroup.Select(a => a.Item1), igroup.Select(a => a.Item2));
            }
            thisSeq.Add(op);
        }
        if (justCheck && !BendExtensions.IsValidOrder(thisSeq))
        {
            return false;
        }
        if (!justCheck)
        {
            SetSequence(thisSeq);
        }
        return true;
    }


    public void SplitTandem(bool left)
    {
        IsHalfTandem = true;
        var dict = new Dictionary<BendOp, BGPos[]>();
        Ops.ForEach(a => dict[a] = a.Gauges.ToArray());

        var gap = BMachine.TandemGap;
        BMachine = BendMachine.Get(BMachine.Extra[left ? "LeftID" : "RightID"]!+BMachine.InstanceSuffix);
        // Shift is half of table length plus gap, positive for the left half and negative for the
        // right.
        var shift = ((left ? 1 : -1) * (_machine!.TableLength + gap)) / 2;

        Setups.ForEach(a => a.SplitTandem(_machine!, shift));
        foreach (var op in Ops)
        {
            op.MappingPt = op.MappingPt.Move(shift, 0, 0);
            for (int i = 0; i < 2; i++)
            {
                // Left keeps gauges 0 and 1, right keeps gauges 2 and 3 from the original four.
                var g = dict[op][i + (left ? 0 : 2)];
                g.CheckPullback(false);
                op.Gauges[i].Set(g.Vec, g.NSurface, g.Pullback, g.IsEngaged, g.IsTangent, g.Poorness, false, false);
            }
            if (op.ACBSystem == EACBSystem.Laser)
            {
                op.ACB.SplitTandem(left, shift);
            }
        }
    }

    public void UpdateFlexKFactors(bool synchronous = false)
    {
        if (IsAutotooling || NoGAPAdjust || IsToolPreviewing || IsManualSequencing || FX.Diagnostic)
        {
            return;
        }

        if (synchronous)
        {
            UpdateKFactorsImp();
        }
        else
        {
            if (_updateKF == null)
            {
                _updateKF = new LazyCall(UpdateKFactorsImp);
            }
            
            // Re-entry is blocked while an update is running. PropMemo sets the flag for the
            // duration.
            if (!_updatingKF)
            {
                // Get the final result and update the CS's, run when there has been some coding inactivity.
                _updateKF.Exec();
            }
        }
    }

    private void UpdateKFactorsImp()
    {
        using (new PropMemo(this, nameof(_updatingKF), true))
        {
            if(Owner != null)
            {
                new BendGAPAdjust(Owner).Process();
            }
        }
    }

    /// <summary> Something with an interesting old/new crash result settled. Could be that the next op changed tooling, user trying
    ///           different machines or nCrashTest.com data finally coming available. Does not update the Problem? property update,
    ///           which always refers to the current machine, just the ops. </summary>
    public void UpdatePartCollisions()
    {
        mOps.ForEach(a => a.Dirty(EBStatus.AllCrashes));
        Redraw(); // Since no setter is adagerd
    }
    
    /// <summary> <paramref name="undoDesc"/> is an XL() lambda </summary>
    /// <remarks> Called whenever we are about to change one or more seqnos. </remarks>
    public void UndoMark(int undoDesc)
    {
        Undo.Mark(undoDesc.XL());
        // Start with clear CacheData - last thing we did before an undo, was about to change tooling etc...
        CodeDirty = true;
    }
    
    /// <summary> Converts a grouped op into separate, sequenced ungrouped ops. Returns the new ops. Does nothing unless groupOp
    ///           is a member. </summary>
    public IList<BendOp> Ungroup(BendOp groupOp)
    {
        var toks = new List<string>();
        var oldOps = mOps.ToHashSet();
        // Modify the sequence so that the change takes, in a lock friendly way.
        foreach (var op in Ops)
        {
            if (ReferenceEquals(op, groupOp))
            {
                var builder = op.SequenceSign.Split('+'); // Future user UI control - specify specific splittable phases in the grouped op.
                // With 3 bends into a group to load into the machine, its ambiguous which one to pick.
                if (builder.Length > 3)
                {
                    var sheet = op.ZeroPoseSheet;
                    // Compute sizes and positions.
                    var poses = new List<(string, E3Flex, DRange, double)>();
                    foreach (var sign in builder)
                    {
                        var flex = groupOp.Flexes.First(a => a.UID == sign.Split('.')[0].ToInt());
                        var x0 = sheet[flex].Bound.XSpan;
                        poses.Add((sign, flex, x0, 1d));
                    }

                    // Compute gaps.
                    poses.Sort((a, b) => a.Item3.Min.CompareTo(b.Item3.Min));
                    for (int i = 0; i < poses.Count - 1; i++)
                    {
                        var itm = poses[i];
                        // Item4 holds the gap to the next flex. The last keeps 1.
                        itm.Item4 = poses[i + 1].Item3.Min - itm.Item3.Max;
                        poses[i] = itm;
                    }
                    // Find the max gap
                    var maxGap = poses.Max(a => a.Item4);
                    var bend = poses.IndexOf(a => a.Item4.EQ(maxGap));
                    var isGood = true;
                    // One of the gaps is at least triple the others in a 3-bend setup.
                    for (int i = 0; i < poses.Count; i++)
                    {
                        // The split only happens when the largest gap is more than three times
                        // every other gap.
                        if (i != bend && poses[i].Item4 > maxGap / 3)
                        {
                            isGood = false;
                        }
                    }

                    // Split the op into two, with both an FTP sequence (for updater).
                    if (isGood)
                    {
                        toks.Add(string.Join("+", poses.Take(bend + 1).Select(a => a.Item1)));
                        toks.Add(string.Join("+", poses.Skip(bend + 1).Select(a => a.Item1)));
                    }
                    else
                    {
                        toks.AddRange(builder);
                    }
                }
                else
                {
                    toks.AddRange(builder);
                }
            }
            else
            {
                toks.Add(op.SequenceSign);
            }
        }

        SetSequence(string.Join(", ", toks), false);
        // Only works for the ops within this machine ie not group ops made by "optimize" the bend angles. Prebend ops as well.
        return mOps.Where(a => !oldOps.Contains(a)).ToList();
    }
    
    /// <summary> Just for debugging - its good for saving bend files </summary>
    /// <remarks> This is called inside Task.Run, so can't popup dialogs, just like saving the 3D view. Instead, sends a message to FormMain
    /// to display it </remarks>
    public void CheckSTL()
    {
        if (!BMachine.IsValdano)
        {
            _checkedSTL = true;
        }
        _checkedSTL = true; // Seems broken so we are not checking it.
        if (!_checkedSTL)
        {
            for (var ncSetup = 0; ncSetup <= Ops.Count; ++ncSetup)
            {
                // 1 unit is one mm
                var stl = GetSTLModel(ncSetup);
                // Slot has a flange huge dent that prevents us from seeing the error. We are reducing the sensitivity
                // to such errors for now, even though this will potentially screw up robotic workflow. Some customers
                // will just have to decide if they want to use robotic vs nonrobotic workflow.
                if (stl != null && !stl.Check(BA.Testing))
                {
                    Hub.Edit(stl.ToModel());
                }
            }

            _checkedSTL = true;
        }
    }

    private void BGVariantChanged()
    {
        _bgSurfaces = null;
        SetBGVariant(SimMechanism);
        SetBGVariant(CheckMechanism);
        PFire(EProp.BGVariant);
        Ops.ForEach(a => a.BGVariantChanged());
    }

    private void SetBGVariant(Mechanism m)
    {
        void SetVariant(Mechanism? b, string name)
        {
            if (b?.Variants == null)
            {
                return;
            }
            // IndexOf returns -1 when there is no match, giving variant 0, the default.
            b.NVariant = b.Variants.IndexOf(c => c.Name.EqualsIC(name)) + 1;
        }

        SetVariant(m.FindChild("BG1"), BG1Variant.ToString());
        SetVariant(m.FindChild("BG2"), BG2Variant.ToString());
    }

    /// <summary> Neatly generates a text file for debugging. </summary>
    public void Dump(TextWriter w)
    {
        CheckSTL();
        w.WriteLine("[Info]");
        var info = Owner.Info;
        w.WriteLine("  Matl={0}  Thick={1}  MC={2}:\"{3}\"", info.Material.Name, info.Thickness.Round(3), BMachine.Id, BMachine.Name);
        if (!ToolListName.IsBlank())
        {
            w.WriteLine("  Tools=\"{0}\"", ToolListName);
        }

        w.WriteLine("[Seq]");
        w.WriteLine("  {0}", SequenceSign);
        var setups = Setups;
        for (int n = 0; n < setups.Count; n++)
        {
            var setup = setups[n];
            w.Write("[Setup {0}]", n + 1);
            if (setup.HasExcess)
            {
                w.Write("*");
            }

            if (setup.OptimizeID > 0)
            {
                w.Write($" TSO#{setup.OptimizeID}");
            }
            w.WriteLine();

            setup.Dump(w);
        }

        foreach (var stage in Stages)
        {
            if (stage is BCPickup pickup)
            {
                pickup.Dump(w);
            }
            else if (stage is BCRegrip regrip)
            {
                regrip.Dump(w);
            }
            else if (stage is BCDeposit deposit)
            {
                deposit.Dump(w);
            }
            else if (stage is BendOp op)
            {
                w.WriteLine("[Bend {0}]", op.SeqNo + 1);
                var setupNo = setups.IndexOf(op.Setup);
                if (setupNo != 0 || setups.Count > 1)
                {
                    w.Write("  Setup={0}", setupNo + 1);
                }

                if (!op.MappingPt.X.IsZero())
                {
                    w.Write("  XMap={0}", op.MappingPt.X.ToS(1));
                }
                var actAngle = op.IntAngle.R2D();
                if (!(actAngle.EQ(90, 0.01)))
                {
                    w.Write("  Angle={0}", actAngle.ToS(1));
                }

                if (op.IsFlipped)
                {
                    w.Write("  Flip");
                }

                if (!op.IAxisPosition.IsZero())
                {
                    w.Write("  IAxis={0}", (op.IAxisPosition).ToS(1));
                }

                if (op.InsertBeforeBG)
                {
                    w.Write("  InsertFirst");
                    if (!op.CrashOnDieLower)
                    {
                        w.Write("*");
                    }
                }

                if (op.BGSideThenFront)
                {
                    w.Write("  BGXZThenY");
                }

                w.Write("  Open={0}", op.OpenStroke.ToS(0));
                if (op.IsBumping)
                {
                    w.Write("  Bump={0}", op.BumpSteps);
                }

                if (op.BGTransition == Sheaf.EBGTransition.DownButton)
                {
                    w.Write("  Wait");
                }
                if(op.IsSheetSupported)
                {
                    w.Write("  SSTable={0}", op.SSTablePos.Z.ToS(1));
                }

                if (op.Settings.BendSafetyMethod == Sheaf.EBendSafety.Box)
                {
                    w.Write("  HBox={0}", op.BoxHeight.ToS(0));
                }

                if (Robotic)
                {
                    if (!op.GripperArgs.IsBlank())
                    {
                        w.Write($"  Gripper:{op.GripperArgs.Select(a => a.ToS(2)).ToCSV<string>(",", "\'")}");
                    }

                    var ro = op.Routing;
                    if (ro.In != BRouting.EIn.Normal)
                    {
                        w.Write($"  In:{ro.In}");
                    }
                    if(ro.Bend != BRouting.EBend.Normal)
                    {
                        w.Write($"  Bend:{ro.Bend}");
                    }
                    if (ro.Out != BRouting.EOut.Normal)
                    {
                        w.Write($"  Out:{ro.Out}");
                    }
                    if(ro.TravelWithRam && !ro.TravelWithRamFrozen)
                    {
                        w.Write("  UpWithRam");
                    }
                }

                if(!op.RightIcon.IsBlank())
                {
                    w.Write("  <"+op.RightIcon+">");
                }
                w.WriteLine();

                var acbMode = op.ACBMode;
                if (acbMode != EACBMode.None)
                {
                    var ac = op.ACB;
                    // BL only seems to go some of the way, Auri will retry if we need to...
                    if(ac.System != EACBSystem.Unknown)
                    {
                        w.Write("  ACB={0}  Mode={1}", op.ACBSystem, op.ACBMode);
                        switch (acbMode)
                        {
                            case EACBMode.Identify:
                                if (op.ACBSystem == EACBSystem.Disk)
                                    w.Write("  Channel={0}", ac.Channels.ToCSV<int>(",", "'"));
                                else // Laser
                                {
                                    if (ac.Lasers != ACBSettings.ELasers.Both)
                                    {
                                        w.Write($"  Lasers={op.ACB.Lasers}");
                                    }
                                    w.Write("  Pos=");
                                    for (byte n = 1; n <= ac.Measurements; n++)
                                    {
                                        if (n > 1)
                                        {
                                            w.Write(",");
                                        }
                                        if (ac.IsFrontOn)
                                        {
                                            w.Write("{0}",(ac.GetPosition((ELCBPhase)n, ELCBWhich.Front)).RoundN());
                                        }
                                        if(ac.Lasers == ACBSettings.ELasers.Skew)
                                        {
                                            w.Write("/");
                                        }
                                        if (!ac.IsFrontOn || ac.Lasers == ACBSettings.ELasers.Skew)
                                        {
                                            w.Write("{0}", ac.GetPosition((ELCBPhase)n, ELCBWhich.Rear).RoundN());
                                        }
                                    }
                                }
                                break;
                            case EACBMode.Learned:
                                w.Write("  Ref={0}", op.ACB.RefBend + 1);
                                break;
                            case EACBMode.Corrected:
                                w.Write("  Angle={0}", op.ACB.SpringbackD.ToS(2));
                                break;
                        }
                        
                        if(ac.System == EACBSystem.Laser)
                        {
                            if (ac.PrepSchedule != default(ACBSettings.EPrepSchedule))
                            {
                                w.Write("  Prep:{0}", ac.PrepSchedule);
                            }

                            if (ac.PrepStrategy != ACBSettings.EPrepStrategy.None)
                            {
                                w.Write($"  PrepStrat:{ac.PrepStrategy}");
                                if(ac.PrepStrategy == ACBSettings.EPrepStrategy.Custom)
                                {
                                    w.Write("="+op.ACB.GetPosition(ELCBPhase.PreMeasure, ELCBWhich.Front).ToS(2));
                                }
                            }

                            if (ac.RmvStrategy != default(ACBSettings.ERmvStrategy))
                            {
                                w.Write($"  Rmv:{ac.RmvStrategy}");
                            }
                        }
                        
                        w.WriteLine();
                    }
                }
                
                for (int i = 0; i < op.Gauges.Length; i++)
                {
                    var h = op.Gauges[i];
                    var v = h.Vec;
                    if(op.Owner.BMachine.BGXManual)
                    {
                        v = (Vector3)(op.MappingPt + v);
                    }
                    w.Write("  G{0}  ({1})", i + 1, v.ToS(1));
                    if (h.IsEngaged)
                    {
                        w.Write("  Surf={0}", h.NSurface);
                    }
                    var p = (Vector3)h.Pullback;
                    if (!p.IsZero)
                    {
                        if (p.X.IsZero() && p.Z.IsZero())
                        {
                            w.Write("  Retract={0}", p.Y.ToS(1));
                        }
                        else
                        {
                            w.Write("  Retract={0}", p.ToS(1));
                        }
                    }
                    w.WriteLine();
                }

                if (BMachine.HasBendAids)
                {
                    for (int i = 0; i < op.BAPos.Length; i++)
                    {
                        var d = op.BAPos[i];
                        var e = d.Enabled ? "*" : "";
                        w.Write($"  BA{i}{e} ({d.X},{d.Z})");
                    }
                    w.WriteLine();
                }
                
                var status = op.State.ToString();
                switch (op.PartFlip)
                {
                    case EHandlingFlip.RotateL:
                        status += ", RotateL";
                        break;
                    case EHandlingFlip.RotateR:
                        status += ", RotateR";
                        break;
                    case EHandlingFlip.Rotate180:
                        status += ", Rotate180";
                        break;
                    case EHandlingFlip.Flip:
                        status += ", RotateFlip";
                        break;
                }
                // The OK prefix is removed, and the status is printed only when it is not plain OK
                // or when CState is zero.
                if (status.StartsWith("OK, "))
                {
                    status = status[4..];
                }

                if (status != "OK" || op.CState == 0)
                {
                    w.WriteLine("  Status={0}", status);
                }

                if (op.CState != EBCStatus.OK)
                {
                    status = op.CState.ToString();
                    if (status != "OK")
                    {
                        w.WriteLine("  CState={0}", status);
                    }
                }

                if (op.EmbedRegrip != null)
                {
                    op.EmbedRegrip.Dump(w);
                }
            }
        }
    }

    private bool Get(EFlags flags) => (mFlags & flags) != 0;
    
    private void Set(EFlags flag, bool value)
    {
        if (value)
        {
            mFlags |= flag;
        }
        else
        {
            mFlags &= ~flag;
        }
    }
    
    [PostLoad]
    private void PostLoad(Dictionary<string, object>? extra)
    {
        // Old fluxAPI compat hack
        if (extra != null && extra.TryGetValue("SHDict", out object? v))
        {
            if (v is Dictionary<SH, object> shDict)
            {
                ShiftDictToPart(shDict);
            }
        }

        // Files before build 253 with ops on DV slot 2 get crash results recomputed.
        if (FXBuildNo < 253)
        {
            var ops = mOps.Where(a => a.IsOnDVSlot2).ToList();
            if (ops.Any())
            {
                // Not available for any previous version. What wasn't working before
                mOps.ForEach(a => a.Dirty(EBStatus.PunchDieCrash));
            }
        }

        if (BA.RightAngle)
        {
            // GP-838 Updater needs to encode the assignment of tools with back angles. Same time as shapes may need dirtying as well.
            var withTools = Setups.Where(a => a.Mounts.Any(b => b.Tool.ParametricInfo != null)).ToList();
            withTools.ForEach(s =>
            {
                s.OpsUsing.ForEach(a => a.Dirty(EBStatus.PunchCrash | EBStatus.PunchDieCrash | EBStatus.DieCrash | EBStatus.FlangeTooNarrow | EBStatus.RamCrash
                                               | EBStatus.BedCrash | EBStatus.ToolTooShort | EBStatus.BendGuardCrash | EBStatus.BGPunchCrash | EBStatus.BGDieCrash
                                               | EBStatus.BGDieWingCrash | EBStatus.ToolNotClamped));
            });
        }

        OverbendBNC = false;
    }

    [Flags]
    private enum EFlags
    {
        AlreadyTooled = 1 << 0,
        IsSequenceLocked = 1 << 1,
        /// <summary>
        /// Bit 2 is unused.
        /// </summary>
        TryRetooling = 1 << 3,
        NoGAPAdjust = 1 << 4,
        HalfTandem = 1 << 5,
        OverbendBNC = 1 << 6,
        UserEdited = 1 << 7,
        UIDisplayed = 1 << 8,
        DwgFixed = 1 << 9,
    }

    public override string ToString()
    {
        return $"BendTech: {Ops.Count} bends";
    }

    public bool IsSubtreeValid(string path)
    {
        return path is "" or ".Info" or ".Bend" || path.StartsWith(".Bend.") && !path.StartsWith(".Bend.Cell");
    }

    /// <summary> Constrain the value, external to the task thread. </summary>
    public bool GetRange(SH sh, ref double min, ref double max)
    {
        return BMachine.GetRange(sh, ref min, ref max);
    }

    public Sheaf.EState GetState(SH sh, string path)
    {
        return (bool)(sh switch
                      {
                          SH.ShowBConveyor or SH.ShowLoadMaster or SH.ShowBRobotRail or SH.ShowBRobot or SH.ShowBRegripStn => BMachine.ECell != Sheaf.EBendCell.None,
                          SH.ShowBClamps => BMachine.HasPunchClamps,
                          SH.ShowBACBLaser => BMachine.HasACBLaser,
                          // Until we get a machine with one, we can't use the visibility in another machine code autogen'ed...
                          SH.ShowBendAid => BMachine.HasBendAids || BMachine.HasSSTable,
                          SH.BendCalc => !Permit.ShopFloor,
                          SH.BendCodeProcessor or SH.BG1Variant or SH.BG2Variant or SH.ACBLParkPosition => false,
                          _ => BMachine.GetState(sh, path) == Sheaf.EState.Show
                      })
                    ? Sheaf.EState.Show
                    : Sheaf.EState.Hide;
    }

    public List<object>? GetValues(SH sh)
    {
        return sh switch
        {
            SH.BGMovePath => BMachine.GetValues(sh),
            _ => null
        };
    }

    /// <summary>   Currently displayed frame </summary>
    public SFrame Frame
    {
        get
        {
            // If we had a stalled stage, we want to change the frame to the first stage. That is better than crashing
            if (_frame.Stage < 0 || _frame.Stage >= Stages.Length)
            {
                _frame = new SFrame(0, 0, 0);
            }
            if (_frame.Step < 0 || _frame.Step >= Stages[_frame.Stage].Steps.Length)
            {
                _frame = new SFrame(_frame.Stage, 0, 0);
            }
            return _frame;
        }
        set
        {
            if (_frame.EQ(value) || _frame.Stage >= Stages.Length)
            {
                return; // No change, or parm setting is still initializing - exit.
            }

            if (value.Stage < 0 || value.Stage >= Stages.Length)
            {
                return;
            }
            var oldStage = Stages[_frame.Stage];
            var newStage = Stages[value.Stage];
            // Step -1 means a default step: the DownMute step for non-cell bend ops, otherwise
            // step 0.
            if (value.Step == -1)
            {
                // Instead go to a point where you are likely to be interested.
                if (newStage is BendOp op && Cell == null)
                {
                    var nd = op.Steps.IndexOf(x => x.Phase == EBPhase.DownMute);
                    if (nd != -1)
                    {
                        value = new SFrame(value.Stage, nd, 0);
                    }
                }
                else
                {
                    value = new SFrame(value.Stage, 0, 0);
                }
            }
            _frame = value;
            PFire(EProp.Frame);
            // Must poke steps as well.
            if (!ReferenceEquals(newStage, oldStage))
            {
                PFire(EProp.Stage);
                if (newStage is BCDeposit dep)
                {
                    // The deposit sim index is looked up in the deposit plan, and it must exist
                    // there.
                    mCell!.DepositSimIndex = mCell.DPlan.Enum()
                                                       .First(a => a.NDeposit == dep.NDeposit && a.NSpecific == dep.SimIndex)
                                                       .NOverall;
                }
                PFire(EProp.Step);
            }
        }
    }

    public ImmutableArray<DorlaNiaStage> IStages => ImmutableArray<DorlaNiaStage>.CastUp(Stages);

    public void ResetStages()
    {
        _stages = default;
        CodeDirty = true;
        PFire(EProp.CodeStages);
    }

    /// <summary> Available for UI thread only. Will not generate the stages. </summary>
    public ImmutableArray<IBSimStage> SafeGetStages()
    {
        if (!_stages.IsDefaultOrEmpty)
        {
            return _stages;
        }

        return ImmutableArray<IBSimStage>.Empty;
    }
    
    /// <summary> Selection states exposed by the sim frame panel. </summary>
    public int[] SelStages
    {
        get
        {
            if (MultiSel != null)
            {
                return MultiSel.Select(a => Stages.IndexOf(a)).ToArray();
            }
            else
            {
                _oneSel[0] = Frame.Stage;
                return _oneSel;
            }
        }
        set
        {
            var filt = value.OrderBy(n => n).Select(a => Stages[a]).OfType<BendOp>().ToArray();
            // 2011-02-08-4:53 PM added this as otherwise clicking right below on a floor/omni would kill _SimBendIndices.
            if (filt.Length > 1)
            {
                MultiSel = filt;
                BHub.Selection = MultiSel;
            }
            else
            {
                MultiSel = null!;
            }
        }
    }

    /// <summary> Subset of SelStages that would be used for dragging bend animation </summary>
    public int[]? DragStages
    {
        get
        {
            if (!MultiSel.IsBlank())
            {
                return MultiSel!.Select(a => Stages.IndexOf(a)).ToArray();
            }
            if (Stages[Frame.Stage] is BendOp)
            {
                return new int[] { Frame.Stage };
            }
            return null;
        }
    }

    /// <summary>   Copy + Paste. Paste is so far just user-edits to the sequence as received from Auri, however we want
    ///             all the centralized copying and user edit detection handles by adding an overload to the
    ///             filter interface to handle reorder in a generic way. </summary>
    public bool SetSequence(IList<DorlaNiaStage> seq, bool justCheck)
    {
        // Pickups must come before the first bend op, and deposits after the last bend op.
        if (seq.LastIndexOf(a => a is BCPickup) > seq.IndexOf(a => a is BendOp))
        {
            return false; // ie all the deposits etc, which is all this filter handles.
        }
        if (seq.Any(a => a is BCDeposit))
        {
            // Some of the stuff there isn't really bend ops - it can legitimately be in front.  We just condition on there
            // being at least one pickup for now and two steps at least for the first deposit with the first (there is at least 1 bend op).
            if (seq.IndexOf(a => a is BCDeposit) < seq.LastIndexOf(a => a is BendOp))
            {
                return false;
            }
        }
        if (!BendExtensions.IsValidOrder(seq.OfType<BendOp>().ToList()))
        {
            return false;
        }
        if (!justCheck)
        {
            var oldStage = Stages[Frame.Stage];
            using (new DeferTechNotify(this))
            {
                if (SetSequence(seq.OfType<BendOp>()))
                {
                    IsSequenceLocked = true;
                    Owner.DoBendTooling(EDoFlags.KeepSetups | EDoFlags.Incremental);
                    // Reset stages to force regenerations and redraw.
                    ResetStages();
                    Frame = new SFrame(Stages.IndexOf(oldStage));
                }
            }
        }
        return true;
    }

    /// <summary> Same Bend general support/back gauge surface in a convenient wrapper. </summary>
    public readonly struct BGAndSurf
    {
        public readonly short NBG;
        public readonly short NSurf;
        public readonly FlatBGSurfDef? Flat;
        public readonly FingerBGSurfDef? Finger;
        public readonly bool IsLeftBG;
        public readonly bool Support;

        public BGAndSurf(BendTech tech, int nBG, int nSurf)
        {
            NBG = (short)nBG;
            NSurf = (short)nSurf;
            Flat = tech.BGSurfaces[nBG][nSurf] as FlatBGSurfDef;
            Finger = tech.BGSurfaces[nBG][nSurf] as FingerBGSurfDef;
            // Only gauge 0 counts as left.
            IsLeftBG = nBG == 0; // ie not 1 or 3
            Support = tech.BGSurfaces[nBG][nSurf].Support;
        }
        
        public override string ToString()
        {
            return $"BG{NBG}, Surf{NSurf}, Finger:{Finger != null}";
        }
    }
}
