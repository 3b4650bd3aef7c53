using System;

namespace Flux;

    /// <summary>
    /// Flag enum over ulong; every single-bit member owns one bit, and the composite masks below
    /// are built from them, so a new flag needs a free bit and a choice of which masks include it.
    /// </summary>
[Flags]
    public enum EBStatus : ulong
    {
        OK = 0,
        PunchMissing = (1uL << 0),
        PunchCrash = (1uL << 1),
        PunchSpan = (1uL << 2),
        PunchDieCrash = (1uL << 18),
        PunchProcess = (1uL << 19),
        SensorOnEdge = (1uL << 27),
        SensorsTooClose = (1uL << 30), //VERY_SHORT & TOO_SHORT

        PunchOverload = (1uL << 32), // obsolete
        PunchExcess = (1uL << 62),
        PunchOverhang = (1uL << 63), // should be obsolete, PunchExcess supersedes it

        DieMissing = (1uL << 3),
        DieCrash = (1uL << 4),
        DieSpan = (1uL << 5),
        FlangeTooNarrow = (1uL << 16),
        HoleNearFlex = (1uL << 41),
        DieProcess = (1uL << 20),

        DieOverload = (1uL << 31), // obsolete
        DieExcess = (1uL << 61),
        NoHemmingBar = (1uL << 60),
        DieOverhang = (1uL << 58), // should be obsolete, DieExcess supersedes it

        RamCrash = (1uL << 6),
        BedCrash = (1uL << 7),
        BendTooLong = (1uL << 13),
        BendTooAcute = (1uL << 15),
        ToolTooShort = (1uL << 17),

        MCOverload = (1uL << 33),
        BendGuardCrash = (1uL << 34),
        FloorCrash = (1uL << 46),
        FrameCrash = (1uL << 47),

        BGMissing = (1uL << 8),
        BGCrash = (1uL << 9),
        BGCrashAtPinch = (1uL << 35),
        BGSingle = (1uL << 10),
        BGPunchCrash = (1uL << 11),
        BGDieCrash = (1uL << 12),
        BGDieWingCrash = (1uL << 40),
        BGStroke = (1uL << 29),
        BGPoor = (1uL << 37),
        BGVeryPoor = (1uL << 38),
        BGCrashTransition = (1uL << 42),

        Skipped = (1uL << 14),

        OverbendCrash = (1uL << 36),
        TippingBack = (1uL << 39),
        Fractured = (1uL << 44),
        SelfCrash = (1uL << 45),

        NoACB = (1uL << 22),
        ACBFlange = (1uL << 23),
        ACBOffRange = (1uL << 24),
        ACBHole = (1uL << 25),
        ACBReference = (1uL << 26),
        BGACBCrash = (1uL << 48),
        ACBCrash = (1uL << 49),
        /// <summary>
        /// Written with a signed 1L shift where the others use 1uL; the value still lands on bit
        /// 43.
        /// </summary>
        ACBLaserCrash = (1L << 43),
        ACBLengthLow = (1uL << 21),
        ACBLengthVeryLow = (1uL << 28),
        ACBOneLaserUsed = 1uL << 59,
      
        ClampCrash = (1uL << 53),
        ToolNotClamped = (1uL << 54),
        AdapterGap = (1uL << 55),

        BACrash = 1uL << 50,
        BAMissing = 1uL << 51,
        BAPoor = 1uL << 52,
        SSCrash = 1uL << 56, // Secondary Sheet crash
        SSBGCrash = 1uL << 57, // SS horizontal BG crash

        /// <summary>
        /// These masks are literal bit patterns rather than OR-expressions, so renumbering or
        /// adding a flag does not update them; they must be recomputed by hand.
        /// </summary>
        SetupChanged = 0x84E3C104000718F6,
        IsBumping = 0x0003C10400071AD2,
        SeqNoChanged = 0x03037090000102D2,
        ShufflingSetup = 0x0003F007801F83FF,
        IsFlippedChanged = 0x03038084000002F6,
        MappingPtChanged = 0x033FC106001818F6,
        BGChanged = 0x0201010010201A00,
        PrebendChanged = 0x0000C004000400D2,
        /// <summary>
        /// Every crash flag that must count as a crash goes here; NewCrash and the check for any
        /// crash both derive from this list.
        /// </summary>
        AllCrashes = PunchCrash | DieCrash | RamCrash | BedCrash | BGCrash | BGPunchCrash | BGDieCrash | PunchDieCrash | BendGuardCrash | BGDieWingCrash | BGCrashTransition | ACBLaserCrash | FloorCrash | FrameCrash | BGACBCrash | ACBCrash | BACrash | ClampCrash | SSCrash | SSBGCrash,

        /// <summary>
        /// All bits set except bits 14, 22 and 35, which are Skipped, NoACB and BGCrashAtPinch.
        /// </summary>
        IsSkippedChanged = 0xFFF7FFF7FFBFBFFF,

        ToolCrash = PunchCrash | DieCrash | RamCrash | BedCrash | BendGuardCrash,
        ToolMissing = PunchMissing | DieMissing,
        ToolSpan = PunchSpan | DieSpan,

        /// <summary>
        /// AllWarnings and AllErrors are hand-kept literals; a new flag is in neither until its bit
        /// is added to one of them.
        /// </summary>
        AllWarnings = 0xFCD002F049A00400,
        AllErrors = 0x0327FD07B61FBBFF,

        UnfixableErrors = FlangeTooNarrow | ACBLengthVeryLow | DieOverload | PunchOverload | MCOverload,

        // Icon types
        IconMissing = PunchMissing | DieMissing | BGMissing | NoACB | BAMissing | ToolNotClamped,
        IconExplosion = PunchCrash | DieCrash | RamCrash | BedCrash | BGCrash | BGPunchCrash | BGDieCrash | BGDieWingCrash | BGCrashTransition | ACBLaserCrash | SelfCrash | BGACBCrash | ACBCrash | BACrash | ClampCrash,
        IconOverload = PunchOverload | DieOverload | MCOverload,
        IconExclaim = PunchProcess | DieProcess,
        IconExplosion3 = PunchDieCrash | FloorCrash | SSCrash | SSBGCrash,    // The triple explosion icon
        IconSpanShort = ToolSpan,
        IconSoSo = BGPoor | BAPoor | AdapterGap,

        /// <summary>
        /// Uses OldCrash before its declaration, which C# allows for constant enum members; the
        /// result is AllCrashes without BGCrash and BGCrashTransition.
        /// </summary>
        NewCrash = AllCrashes & ~OldCrash,
        OldCrash = BGCrash | BGCrashTransition,

        All = ulong.MaxValue,
        /// <summary>The errors a tooling change must not introduce (warnings excluded).</summary>
        AllActuallyBad = AllErrors,
        /// <summary>Deposit-stage crash checks clear the op crash results they rest on.</summary>
        DepositCrash = AllCrashes,
        EdgeCrash = AllCrashes,
        /// <summary>States a gauge, tool-structure, tool-section or bend-reference change can alter (tool replacement).</summary>
        Gauging = BGMissing | BGCrash | BGCrashAtPinch | BGSingle | BGPunchCrash | BGDieCrash | BGDieWingCrash | BGStroke | BGPoor | BGVeryPoor | BGCrashTransition,
        Structure = RamCrash | BedCrash | BendGuardCrash | FloorCrash | FrameCrash,
        Section = ToolSpan | ToolTooShort,
        Bref = ACBReference | ACBFlange | ACBOffRange | ACBHole,
    }
