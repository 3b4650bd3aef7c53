/*
 * Enumerations shared by the API for back gauge, ACB and cell options, plus EBCStatus, a 64-bit
 * flag set of collision, error and warning results. Each single condition in EBCStatus owns one
 * bit. The grouped members near its end are unions of those bits, so one status value can be
 * tested against a whole category with a bitwise AND.
 */
namespace Flux.API {
    /// <summary>
    /// Unknown sits at 10, apart from the consecutive values 0 to 4.
    /// </summary>
    public enum EACBSystem { None, Disk, Laser, Classic, Wireless, Unknown = 10 }
    /// <summary>
    /// Stored as a byte, so its values fit in 0 to 255.
    /// </summary>
    public enum EAfterCut : byte { None, WireAuto, ScrapCut, Wire1, Wire2, Wire3 }
    public enum EAppType { Tangent, Normal, NormalRadius, Dimple, Corner, Zero }
    public enum EAxis { X,Y,Z }
    public enum EBAMethod { Default, ReturnInUDP, ProductTilt, StaticAngle }
    /// <summary>
    /// A ulong backing is needed because several flags use bits 32 to 57, above what an int can
    /// hold. Example: GripperDie|CupNearHole ANDed with AllErrors is nonzero through
    /// GripperCrashes, and ANDed with AllWarnings it is nonzero through CupNearHole.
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

        /// <summary>
        /// These literals are powers of two written in decimal: RobotRegrip is bit 21, RegripRegrip
        /// bit 30 and GripperNearDie bit 31.
        /// </summary>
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
        /// Some bits count in more than one group. GripperRobot is in both GripperCrashes and
        /// RobotCrashes, while RobotCell, GripperCell and GripperDepositSim also sit in
        /// CellCrashes.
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
        /// <summary>
        /// AllErrors adds non-crash faults to AllCrashes; GripperSelf appears in no group but this
        /// one. GripperDeposit belongs to none of the groups, so masking with AllErrors or
        /// AllWarnings ignores it.
        /// </summary>
        AllErrors = AllCrashes|GripperWeak|CupLeaking|RobotStroke|RobotOverload|D180Rotate
            |ACBDiskOverload|SensorMissed|ImpossibleIK|RGStnLeaking|GripperSelf,
        /// <summary>
        /// Shares no bit with AllErrors, so one status can carry errors and warnings that are
        /// tested separately.
        /// </summary>
        AllWarnings = DepositUnstable|GripperNearDie|RobotNearTable|CupNearHole|DepositNearRail|RGStnFlimsy
            |HoleUnderJaw|WidePunchOB|WideDieOB|JawGripOverload|ACBLaserShadowed|ACBLaserUnstable,
        /// <summary>
        /// Collects robot and gripper contacts with the part, frame, tooling, cell, dispenser and
        /// ACB laser, plus GripperDepositSim; table, ram and floor contacts are not in it.
        /// </summary>
        Waypoint = RobotPart|RobotFrame|RobotPunch|RobotDie|RobotCell
            |GripperPart|GripperFrame|GripperPunch|GripperDie|GripperCell
            |RobotDispenser|GripperDispenser|RobotACBLaser|GripperACBLaser|GripperDepositSim,

        CrashBatchA = GripperFrame|GripperPunch|GripperDie|GripperCell|GripperFloor,
        CrashBatchStatic = CellCell|CellFrame|CellTable|CellRail,

        /// <summary>
        /// Same bits as AllCrashes.
        /// </summary>
        IconExplosion = AllCrashes
    }
    public enum EBGClampStrategy { Default, StopStop, ClampStop, ClampClamp }
    public enum EBGMovePath { ASV, ZthenX, ASW }
    /// <summary>
    /// Numbering starts at 1, so a default EBGSurface value of 0 matches no member.
    /// </summary>
    public enum EBGSurface { Flat=1, Finger }
    /// <summary>
    /// Values do not follow declaration order: the plain kinds sit at 2, 4, 5 and 6, and the tandem
    /// kinds at 7 to 10.
    /// </summary>
    public enum EBGSystem { T6Axis=6, T2Axis=2, T4Axis=4, T5Axis=5, T5AxisTandem=7, T2AxisTandem=8, T4AxisTandem=9, T6AxisTandem=10 }
    public enum EBGTransition { Decompression, MutePoint, TDC, TDCStop, DownButton, TDCExternal }
}
