/*
 * Holds a folding job's unload settings and works out the unload geometry from the tech's last
 * section and last valid op. Most values are computed on first read and kept in fields with
 * sentinels (NaN, Nil, Zero, Unknown, null). HubThree builds on HubTwo, HubOne, Plan and
 * GripYAfterPitstop when a pit stop is needed, and fills mHubYMin, mHubYSafe and mManualMode as it
 * runs. Setters call Dirty with EDirty bits, which clear only the caches those bits map to. Every
 * Dirty call also clears HubThree and the grip Y, and marks the op, the first unload stage and the
 * tech's code as dirty.
 */
using System;
using System.Linq;

namespace Flux;


public class FUnloadInfo
{
    private readonly FoldTech mTech;
    private bool mDisablePushback;
    /// <summary>
    /// Starts true, so regrip stays off unless it is turned off or the machine has a fold robot.
    /// </summary>
    private bool mDisableRegrip = true;
    private double mHubYMin;
    private double mHubYSafe;
    private const double KB40TwoLanesWidth = 1550;
    public const double KB40LaneWidth = 725;
    public const double KB40MaxPartLength = 3123;

    private FoldRotatePlan? _plan;

    private Vector2 mFinalCenterShift = Vector2.Nil;
    private Vector2 mInitialCenterShift = Vector2.Nil;
    private double _gripYAfterPitstop = double.NaN;
    private double mTheta = double.NaN;
    private CoordSystem _hubOne = CoordSystem.Nil;
    private CoordSystem _hubTwo = CoordSystem.Nil;
    private CoordSystem _hubThree = CoordSystem.Nil;
    private int mManualMode = -1;
    private double mHubYTarget = double.NaN;
    private Flux.FZCode.EUnloadLane mLane = Flux.FZCode.EUnloadLane.Unknown;
    /// <summary>
    /// Readonly and always Zero, so the rotor branch in HubThree adds no offset to the hub Y.
    /// </summary>
    private readonly Point2 mRotorPosAfterPitstop = Point2.Zero;
    private Size3 _unloadSize = Size3.Zero;

    public FUnloadInfo(FoldTech tech) => mTech = tech;

    public FoldTech Tech => mTech;

    [Used]
    private FUnloadInfo() { }


    /// <summary>
    /// PushbackVisible
    /// </summary>
    public bool CouldDoPushback
    {
        // Each check can veto pushback, and any one of them is enough. UsingKB40 reads Lane and
        // UnloadSize, so this getter can start those computations.
        get
        {
            if (mTech.FMachine.Kind != FoldMachine.EKind.T7030) //需要是这台机器
                return false;
            if (mTech.Settings.HasFoldRobot) //Robot机器人抓手很强悍
                return false;
            if (mTech.LastSection.NeedsGripperLift)
                return false;
            if (UsingRegrip)
                return false;
            if (UsingKB40)
                return false;
            return UnloadSize.Y < 732;
        }
    }

    private bool CouldDoRegrip
    {
        get
        {
            // Needs a rotary tech and a base bound of at least 120 on both sides. It also fails if
            // the folded part reaches below minus the thickness, with 0.1 of tolerance.
            if (!mTech.Rotary)
                return false;
            var reduceBound = mTech.BaseBound.Bound;
            if (reduceBound.Height < 120 || reduceBound.Width < 120)
                return false;
            if (mTech.LastSection.FoldedBound.ZMin < -mTech.Thickness - 0.1)
                return false;
            return true;
        }
    }

    public bool CouldUseKB40 =>
        mTech.UsingKB40 && UnloadSize.Y < FUnloadInfo.KB40TwoLanesWidth;

    public bool DisablePushback
    {
        get => mDisablePushback;
        set
        {
            if (BA.Set(ref mDisablePushback, value))
                Dirty(EDirty.Pushback);
        }
    }

    /// <summary> 禁用Regrip功能 </summary>
    private bool DisableRegrip
    {
        get => mDisableRegrip && !mTech.Settings.HasFoldRobot;
        set => mDisableRegrip = value;
    }

    /// <summary> 用户可以调整的尾部修正量 </summary>
    public Vector2 FinalCenterShift
    {
        get
        {
            // Nil means not set. The default is the centre shift of the section found at Theta; if
            // no section matches, the last section's shift is rotated by RotAngle.
            return mFinalCenterShift.Cached(
                a => a.IsNil,
                () =>
                {
                    var section = mTech.FindSection(Theta);
                    if (section != null)
                        return section.CenterShift;
                    return mTech.LastSection.CenterShift.Rotated(RotAngle);
                });
        }
        set
        {
            if (mFinalCenterShift.EQ(value))
                return;
            mFinalCenterShift = value;
            Dirty(EDirty.Center2);
        }
    }

    /// <summary> 初始，用户可以调整的偏移矢量 </summary>
    public Vector2 InitialCenterShift
    {
        // Not cached: while the field is Nil, each read returns the last section's current centre
        // shift.
        get => !mInitialCenterShift.IsNil ? mInitialCenterShift : mTech.LastSection.CenterShift;
        set
        {
            if (mInitialCenterShift.EQ(value))
                return;
            mInitialCenterShift = value;
            Dirty(EDirty.Center1);
        }
    }

    /// <summary>
    /// 需要指定触碰地点的车才能用这个
    /// UnloadCanDeliverAnyPoints
    /// </summary>
    public double GripYAfterPitstop
    {
        get
        {
            // Dirty resets this to NaN on every call. With a pit stop, the grip sits 25 below the
            // top of the base bound measured in HubTwo.
            if (_gripYAfterPitstop.IsNaN())
            {
                if (NeedsPitStop)
                {
                    CoordSystem hub2 = HubTwo; //第二个坐标系
                    Bound2 b2 = GetBaseBound(hub2); //坐标系2下的投影，在XZ平面
                    _gripYAfterPitstop = b2.YMax - hub2.Org.Y - 25;
                }
                else
                    _gripYAfterPitstop = FoldUtil7K.GripperYRelativeToHub(mTech.LastSection);
            }
            return _gripYAfterPitstop;
        }
    }

    /// <summary>
    /// Q9
    ///流程卸货的电机角度当前卸货旋转角度sync Q9 = X9 + AE9
    /// </summary>
    public double Theta
    {
        get => FX.Cached(ref mTheta, () =>
        {
            var lastSect = mTech.LastSection;
            var theta = lastSect.Centering.Theta;
            var rotSizeInMC = lastSect.Ops[^1].OnePoseSheet.Bound.Size;
            // A side rotation is chosen for a long part on KB40 or robot machines. For example, an
            // X of 800 and a Y of 1200 pass, since 1200 > 1040 and 1200 > 1000. KB40 also turns
            // narrow parts, such as an X of 300 and a Y of 500.
            var needSideRotate = rotSizeInMC.Y > rotSizeInMC.X * 1.3 && rotSizeInMC.Y > 1000 && (mTech.UsingKB40 || mTech.Settings.HasFoldRobot);
            if (mTech.UsingKB40 && rotSizeInMC.X < 350 && rotSizeInMC.Y > 400)
                needSideRotate = true;
            if (!needSideRotate) //此时正好，不用做工作
                return theta;

            //向左还是向右操作？
            var oz = mTech.FindSection(theta - Math.PI / 2);
            var oy = mTech.FindSection(theta + Math.PI / 2);
            //如果都有，尝试选中正确的一个区间
            if (oy == null || (oz != null && oz.Ops[0].SeqNo > oy.Ops[0].SeqNo))
                oy = oz;
            //最终给它一个默认值
            return oy?.Centering.Theta ?? theta + Math.PI / 2;
        });
        set
        {
            if (!BA.Set(ref mTheta, value))
                return;
            Dirty(EDirty.Theta);
        }
    }

    /// <summary> 第一个卸载操作的卸料或者放置坐标系：抓夹之前。 </summary>
    public CoordSystem HubOne => _hubOne.Cached(() =>
    {
        // Without a pit stop, HubThree does not read HubOne, so this call does not loop.
        if (!NeedsPitStop)
            return HubThree;

        var op = mTech.LastValidOp;
        var hub0 = op.HubAtRelease;
        // Keeps the last op's release hub and only moves its Y to the plan's rotor Y minus the
        // initial centre shift.
        return hub0.WithY(Plan.RotorY - InitialCenterShift.Y);
    });

    /// <summary>
    /// 这是偏转90度后，旋转电机的坐标系。
    /// 此时的重心可能分毫不差，也可以调整InitialCenterShift和FinalCenterShift
    /// </summary>
    public CoordSystem HubTwo => _hubTwo.Cached(() =>
    {
        // Turns HubOne about Z by RotAngle, then moves its origin to the plan's final XY and keeps
        // the rotated Z.
        var hub1 = HubOne * Matrix3.ZRotation(RotAngle);
        return hub1.WithOrg(Plan.HubFinal.ToPoint3(hub1.Org.Z));
    });

    /// <summary> 第三个坐标系，传动系统旋转的坐标系 </summary>
    public CoordSystem HubThree => _hubThree.Cached(() =>
    {
        var machine = (FoldMachine7K)mTech.FMachine;
        var hub2 = NeedsPitStop ? HubTwo : mTech.LastValidOp.HubAtRelease;
        double delta;
        //机器向下的移动量
        if (UsingRotorAfterPitstop)
        {
            // Delta moves the hub so that the rotor, or in the other branch the gripper front,
            // lands at the machine's stroke minimum. Tilt grip types get 100 more.
            var y2 = hub2.Org.Y + RotorPosAfterPitstop.Y;
            delta = machine.RotorY.Min - y2;
        }
        else //使用Grip强制确定触碰区域
        {
            var y2 = hub2.Org.Y + GripYAfterPitstop - mTech.LastSection.Gripper.FrontY;
            delta = machine.Grip.YStroke.Min - y2;
            if (mTech.LastSection.GripType is FZCode.EGrip.VerticalTilt or FZCode.EGrip.SuperTilt or FZCode.EGrip.VerticalSuperTilt)
                delta += 100;
        }
        var hub3 = hub2.WithY(hub2.Org.Y + delta);

        // These side-effect fields are why ManualMode, HubYMin and HubYSafe read HubThree before
        // they return.
        mHubYMin = hub3.Org.Y; //最小量，这是保证和Hub2在一起的量
        var bound2 = GetBaseBound(hub3);
        // If the base bound's lowest Y sits behind TableFrontY, the difference raises the safe Y;
        // a negative shift adds nothing.
        var bottomShift = machine.TableFrontY - bound2.YMin; //底部投影的点据产品底部的偏移矢量
        mHubYSafe = mHubYMin + Math.Max(bottomShift, 0); //安全量，此时底部正好落在Rotary台上

        const double rackHeight = 100; //底座架子的高度
        var rackDelta = machine.Kind == FoldMachine.EKind.T7020 ? rackHeight / 2 : rackHeight;
        // -1 means no choice has been made, so manual mode turns on by itself when the safe Y is
        // more than the rack delta above the minimum. For example, on a T7030 with a min of -500
        // and a safe Y of -350: -350 > -400, so the mode becomes 1.
        if (mManualMode == -1)
            mManualMode = mHubYSafe > mHubYMin + rackDelta ? 1 : 0;

        double hubYFinal = mHubYMin;

        if (mManualMode == 1)
        {
            hubYFinal = mHubYTarget; //这是用户通过界面输入的数据（自动是NaN）
            if (hubYFinal.IsNaN()) //默认
                hubYFinal = mHubYSafe;
            else //作屏蔽优化的处理
            {
                //作一定优化：不得小于hub2 5mm处，以上多少，不得小于1000（有可能之后的产品不一样大，浪费时间）
                hubYFinal = hubYFinal.Clamp(mHubYMin + 5, Math.Max(mHubYSafe, mHubYMin + 1000));
            }
        }

        if (UsingKB40) //不支持其它模式
        {
            // KB40 ignores manual mode and the minimum. It resets the mode to 0 inside the cached
            // computation and uses a fixed Y for each lane.
            mManualMode = 0;
            hubYFinal = Lane switch
            {
                FZCode.EUnloadLane.UZ1 => -3000,
                FZCode.EUnloadLane.UZ2 => -2200,
                _ => -2600, //中间位置，有的产品能搁两侧。
            };
        }
        return hub2.WithY(hubYFinal);
    });

    public bool ManualMode
    {
        get
        {
            var m = HubThree; //初始化计算
            return mManualMode > 0;
        }
        set
        {
            // The ManualMode bit is not part of RManualMode, so the Dirty call below keeps this
            // explicit choice.
            mManualMode = value ? 1 : 0;
            Dirty(FUnloadInfo.EDirty.ManualMode);
        }
    }

    public double HubYTarget
    {
        get => mHubYTarget;
        set
        {
            mHubYTarget = value;
            Dirty(FUnloadInfo.EDirty.YDeliver);
        }
    }

    /// <summary> 输出HUB Y的最小量 </summary>
    public double HubYMin
    {
        get
        {
            var m = HubThree;
            return mHubYMin;
        }
    }

    public double HubYSafe
    {
        get
        {
            var m = HubThree;
            return mHubYSafe;
        }
    }

    /// <summary> 处于默认状态，有斜切割或者动过任何功能设置的 </summary>
    public bool IsDefault
    {
        get
        {
            // Returns false as soon as any override shows up: a rotation, a non-automatic KB40
            // lane, pushback left off when it is possible, manual mode, or regrip.
            if (!RotAngle.IsZero())
                return false;
            if (mTech.UsingKB40 && Lane != FZCode.EUnloadLane.Automatic)
                return false;
            if (CouldDoPushback && !UsingPushback)
                return false;
            if (ManualMode)
                return false;
            if (UsingRegrip)
                return false;
            return true;
        }
    }

    /// <summary>
    /// 产品已经落料到KB40的导板内，是否需要人工隔一下，以方便下料？
    /// </summary>
    public FZCode.EUnloadLane Lane
    {
        //完全动态：standard or automatic
        get
        {
            return FX.Cached(ref mLane, FZCode.EUnloadLane.Unknown, () =>
            {
                // Automatic only while the rotated size fits both the two-lane width and the
                // maximum length. Dirty writes back Unknown when UnloadSize is reset.
                return UnloadSize.Y < FUnloadInfo.KB40TwoLanesWidth && UnloadSize.X < FUnloadInfo.KB40MaxPartLength ?
                    FZCode.EUnloadLane.Automatic : FZCode.EUnloadLane.Disabled;
            });
        }
        set
        {
            if (BA.Set(ref mLane, value))
                Dirty(FUnloadInfo.EDirty.Lane);
        }
    }

    /// <summary> 需要转动90度才好下料，或者Regrip动作。 </summary>
    public bool NeedsPitStop => UsingRotation || UsingRegrip;

    /// <summary> 卸料方案，只跟角度有关 </summary>
    public FoldRotatePlan Plan => _plan ??= FoldRotatePlan.Make(this);

    /// <summary> 当前角度和folding上的原始角度的差异偏移量 </summary>
    public double RotAngle
    {
        // The offset from the section's own centring angle, normalised. The setter reverses it, so
        // writing RotAngle changes Theta.
        get => Geo.NormalizeAngle(Theta - mTech.LastSection.Centering.Theta);
        set => Theta = Geo.NormalizeAngle(mTech.LastSection.Centering.Theta + value);
    }

    /// <summary>
    /// 转动90度后，gripper和rotor的相对位置
    /// </summary>
    private Point2 RotorPosAfterPitstop => mRotorPosAfterPitstop;

    public bool UsingKB40 => CouldUseKB40 && Lane != FZCode.EUnloadLane.Disabled;

    public bool UsingPushback => CouldDoPushback && !DisablePushback && !UsingKB40;

    public bool UsingRegrip => CouldDoRegrip && !DisableRegrip;

    public bool UsingRotation => !RotAngle.IsZero();

    private bool UsingRotorAfterPitstop
    {
        get
        {
            if (mTech.FMachine.Kind == FoldMachine.EKind.T7030)
                return false;
            // The XOR means that regripping swaps whether the rotor holds the part after the pit
            // stop. T7030 always uses the gripper branch.
            return mTech.LastValidOp.HoldWithRotor ^ UsingRegrip;
        }
    }

    /// <summary> 卸货产品的旋转后尺寸 </summary>
    public Size3 UnloadSize
    {
        get
        {
            return _unloadSize.Cached(_ => _.IsZero, () =>
            {
                var opLast = mTech.LastValidOp;
                var sheet = opLast.OnePoseSheet;
                // Adds the extra Z rotation by RotAngle to the sheet's machine transform before
                // taking the bound. A 90° turn therefore swaps the X and Y size.
                var lastXfmShownInMC = sheet.XfmToMC * Matrix3.ZRotation(RotAngle);
                return sheet.GetBound(lastXfmShownInMC).Size;
            });
        }
    }

    /// <summary> 取卸货时，产品的Base平面在某个坐标系下的投影 </summary>
    public Bound2 GetBaseBound(CoordSystem hub)
    {
        var plane = mTech.Model.Baseplane;
        var sheet = mTech.LastValidOp.OnePoseSheet;
        // Finds the base plane's transform in machine coordinates, shifted by the tech's centre.
        // Matrix3.Between relates it to the given hub, so the plane's bound comes out in that
        // hub's frame.
        var sectCenterXfm = mTech.Center * sheet[plane].XfmToMC;
        var m = Matrix3.Between(sectCenterXfm, hub);
        var ret = plane.GetBound(sheet[plane].Xfm * sheet.XfmToMC * m);
        return (Bound2)ret;
    }

    /// <summary> 所有后续代码 </summary>
    public void Dirty(EDirty dirty)
    {
        // Reset does not clear anything: it reports whether the given mask shares a bit with the
        // requested flags.
        bool Reset(EDirty bits) => (dirty & bits) != 0;

        mTech.LastValidOp.Dirty(EFStatus.StepList);
        var unload1 = mTech.Stages.OfType<FUnloadStage>().FirstOrDefault();
        unload1?.Dirty();

        // For example, Dirty(EDirty.Theta) gives 8: 8 & UnloadSize(10) is not zero, so the size
        // and lane are cleared, but 8 & Sequence(2) is zero, so Theta itself is kept.
        if (Reset(EDirty.UnloadSize))
        {
            _unloadSize = Size3.Zero;
            mLane = FZCode.EUnloadLane.Unknown;
        }
        if (Reset(EDirty.Sequence))
            mTheta = double.NaN;
        if (Reset(EDirty.AllHubs))
            _hubOne = _hubTwo = CoordSystem.Nil;
        // Reading NeedsPitStop here can recompute Theta if it was just cleared above.
        if (Reset(EDirty.ManualMode) && !NeedsPitStop)
            _hubOne = _hubTwo = CoordSystem.Nil;
        if (Reset(EDirty.RManualMode))
            mManualMode = -1;
        if (Reset(EDirty.Centers))
            mFinalCenterShift = mInitialCenterShift = Vector2.Nil;
        if (Reset(EDirty.RotatePlan))
            _plan = null;

        // These two are cleared on every call. For example, Pushback (4) matches no mask, so it
        // clears only these.
        _gripYAfterPitstop = double.NaN;
        _hubThree = CoordSystem.Nil;
        mTech.CodeDirty = true;
    }

    [Flags]
    public enum EDirty
    {
        /// <summary>
        /// Flags are single bits. The R and composite members below are masks of the bits that
        /// should clear each cache in Dirty.
        /// </summary>
        SideRotateCenter = 1,
        Sequence = 2, //Theta变化，两个坐标系发生变化
        Pushback = 4, //PushBack功能的开启和关闭
        /// <summary>
        /// Uses Theta before it is declared, which C# allows: 2 + 8 = 10.
        /// </summary>
        UnloadSize = Sequence + Theta, //卸载尺寸变化
        Theta = 8,
        YDeliver = 0x10,
        Center2 = 0x20,
        Lane = 0x40,
        ManualMode = 0x80,
        GripType = 0x0100,
        Center1 = 0x0200,

        RTheta = Sequence,
        AllHubs = SideRotateCenter + Sequence + Theta + YDeliver + Center2 + GripType + Center1, //都得重新计算
        RManualMode = GripType | Theta | Sequence,
        RotatePlan = SideRotateCenter | Sequence | Theta | Center1 | Center2,
        Centers = SideRotateCenter + Sequence + Theta + GripType
    }
}
