using System;

namespace Flux;

    /// <summary>
    /// Flags over 64 bits; some members are set by shift because their values exceed 32 bits, and
    /// each member must keep a distinct bit, or combined masks below will confuse two conditions.
    /// </summary>
[Flags] public enum EBCStatus:ulong {
        OK              = 0,
        RobotPart       = 1,
        RobotFrame      = 2,
        RobotTable      = 4,
        RobotRam        = 8,
        RobotPunch      = 16,
        RobotDie        = 32,
        RobotCell       = 128,
        RobotDispenser  = 1uL<<37,
        RobotACBLaser   = 1uL<<39,
        RobotNearTable  = 1uL<<52,

        GripperPart     = 256,
        GripperFrame    = 512,
        GripperTable    = 1024,
        GripperRam      = 2048,
        GripperPunch    = 4096,
        GripperDie      = 8192,
        GripperCell     = 16384,
        GripperFloor    = 32768,
        GripperRobot    = 65536,
        GripperDispenser= 1uL<<38,
        GripperACBLaser = 1uL<<40,
        GripperSelf     = 1uL<<51,
        GripperDeposit  = 1uL<<53,
        GripperDepositSim=1uL<<54,

        CellCell        = 131072,
        CellFrame       = 262144,
        CellTable       = 524288,
        CellRail        = 1048576,
        CellDeposit     = 1uL<<49,
        CellPart        = 1uL<<50,

        RobotRegrip     = 2097152, //2^21
        GripperRegrip   = 4194304,
        PartRegrip      = 8388608,
        RegripRegrip    = 1073741824,
        GripperNearDie  = 2147483648,

        RGStnLeaking    = 1uL<<35,
        RGStnFlimsy     = 1uL<<36,

        CupLeaking      = 16777216,
        GripperWeak     = 33554432,
        JawGripOverload = 1uL<<55,

        RobotStroke     = 67108864,
        GripperFormCrash = 134217728,
        DepositUnstable  = 268435456,
        DepositCrash     = 536870912,

        CupNearHole      = 1uL<<32,
        DepositNearRail  = 1uL<<33,

        ImpossibleIK     = 1uL<<34,

        HoleUnderJaw    = 1uL<<41,
        RobotOverload   = 1uL<<42,
        WidePunchOB     = 1uL<<43,
        WideDieOB       = 1uL<<44,
        BGSwivelUnit    = 1uL<<45,
        D180Rotate      = 1uL<<46,
        ACBDiskOverload = 1uL<<47,
        SensorMissed    = 1uL<<48,
        ACBLaserShadowed= 1uL<<56,
        ACBLaserUnstable= 1uL<<57,

        /// <summary>
        /// Composite masks are tested against a status, so a new crash flag appears in them only if
        /// it is added here.
        /// </summary>
        GripperCrashes = GripperPart|GripperFrame|GripperTable|GripperRam|GripperPunch
            |GripperDie|GripperCell|GripperFloor|GripperRobot|GripperRegrip|GripperDispenser|GripperACBLaser|GripperDepositSim|GripperFormCrash,
        RobotCrashes = RobotPart|RobotFrame|RobotTable
            |RobotRam|RobotPunch|RobotDie
            |RobotCell|RobotDispenser|RobotACBLaser|RobotRegrip|GripperRobot,
        CellCrashes = CellCell|CellFrame|CellTable|CellRail|CellDeposit|CellPart|RobotCell|GripperCell|GripperDepositSim,
        RegripCrashes = RobotRegrip|GripperRegrip|PartRegrip|RegripRegrip,
        ACBCrashes = RobotACBLaser|GripperACBLaser,
        AllCrashes = CellCrashes|RobotCrashes|GripperCrashes|RegripCrashes|BGSwivelUnit|DepositCrash,
        AllErrors = AllCrashes|GripperWeak|CupLeaking|RobotStroke|RobotOverload|D180Rotate
            |ACBDiskOverload|SensorMissed|ImpossibleIK|RGStnLeaking|GripperSelf,
        /// <summary>
        /// Warnings are kept outside AllErrors; GripperNearDie and RobotNearTable are warnings
        /// though named like crashes.
        /// </summary>
        AllWarnings = DepositUnstable|GripperNearDie|RobotNearTable|CupNearHole|DepositNearRail|RGStnFlimsy
            |HoleUnderJaw|WidePunchOB|WideDieOB|JawGripOverload|ACBLaserShadowed|ACBLaserUnstable,
        Waypoint = RobotPart|RobotFrame|RobotPunch|RobotDie|RobotCell
            |GripperPart|GripperFrame|GripperPunch|GripperDie|GripperCell
            |RobotDispenser|GripperDispenser|RobotACBLaser|GripperACBLaser|GripperDepositSim,

        CrashBatchA = GripperFrame|GripperPunch|GripperDie|GripperCell|GripperFloor,
        CrashBatchStatic = CellCell|CellFrame|CellTable|CellRail,

        IconExplosion = AllCrashes,

        /// <summary>
        /// Names used to clear cached results (validity bits). Where a name covers checks that have
        /// a bit above, it is an alias of those bits; checks of older files that have no bit above
        /// get one of the spare bits.
        /// </summary>
        All                    = ulong.MaxValue,
        AtlasBendSz303         = 1uL<<6,
        NoStaples              = 1uL<<58,
        NoStaplesPos           = NoStaples,
        NoStaplesRot           = NoStaples,
        NoStaplesRad           = NoStaples,
        NoStaplesThickLength   = NoStaples,
        NoStaplesAngLength     = NoStaples,
        BGSIP1                 = 1uL<<59,
        BGSIP2                 = BGSIP1,
        WrongKind              = 1uL<<60,
        NTCRING2               = 1uL<<61,
        NoAdapter              = 1uL<<62,
        NoDieHole              = 1uL<<63,
        SensorEmpty            = SensorMissed,
        NoSensor               = SensorMissed,
        SelfCrash              = GripperSelf,
        SwivelCrash            = BGSwivelUnit,
        ImpossibleIK0          = ImpossibleIK,
        ImpossibleIK1          = ImpossibleIK,
        GripperBoth            = GripperPunch|GripperDie,
        MaybeCrashOnRobotPunch = RobotPunch,
        MaybeCrashOnRobotDie   = RobotDie,
        CrashGrip0             = GripperCrashes,
        CrashGrip1             = GripperCrashes,
        GBCrash                = GripperCrashes,
        GripShape0             = GripperWeak|CupLeaking|JawGripOverload|CupNearHole|HoleUnderJaw,
        GripShape1             = GripShape0,
        GripperLoad            = GripperWeak|JawGripOverload|RobotOverload,
        GripperLeak            = CupLeaking|RGStnLeaking,
        CupClutter             = CupNearHole|CupLeaking,
        Gripper                = GripperCrashes|GripShape0|GripperLoad|GripperSelf,
        GripKind               = Gripper,
        GripRobotNeck          = Gripper,
        GripRobotLegs          = Gripper,
        GripHeld               = Gripper,
        GripRnNSpread          = Gripper,
        GripNeckSpan           = Gripper,
        GripNeckFixed          = Gripper,
        RobotProgram           = RobotStroke|ImpossibleIK|D180Rotate|RobotOverload,
        RobotSchedule          = RobotProgram,
        RobotInsert            = RobotProgram,
        RobotPath              = RobotCrashes|Waypoint,
        AllMotion              = AllCrashes|RobotProgram,
        InvDepSlide            = DepositUnstable|DepositCrash,
        InverseSeparation      = DepositUnstable|DepositCrash,
        CrashPunch             = RobotPunch|GripperPunch,
        CrashDie               = RobotDie|GripperDie,
        CrashFrame0            = RobotFrame|GripperFrame,
        CrashFrame1            = CrashFrame0,
        CrashFloor             = GripperFloor,
        CrashSkew              = Waypoint,
        CrashPad0              = Waypoint,
        CrashPad1              = Waypoint,
        CrashSensor0           = Waypoint|SensorMissed,
        CrashSensor1           = CrashSensor0,
        CrashFlange            = Waypoint,
        CrashBendGuard         = Waypoint,
        CrashBACrash0          = Waypoint,
        CrashBACrash1          = Waypoint,
        CrashForge             = Waypoint,
        CrashFFBound           = Waypoint,
        CrashFFlex             = Waypoint,
        CrashFFFClamp          = Waypoint,
        CrashACBCrash0         = ACBCrashes|ACBLaserShadowed|ACBLaserUnstable,
        CrashACBCrash1         = CrashACBCrash0,
        CrashBGACBCrash        = CrashACBCrash0,
        CrashRGRG0             = RegripRegrip,
        CrashRGRG1             = RegripRegrip,
        CrashRG0               = RobotRegrip|GripperRegrip|PartRegrip,
        CrashRG1               = CrashRG0
    }
