/*
 * Records folding-step check results as bits of a 64-bit unsigned value, several problems per
 * value, combined with OR and tested with AND. The single-bit members come first. The masks after
 * them group crashes, warnings, errors and icon kinds, some built from named members and some
 * written as literal constants. A few masks, such as IconSpanTooShort, use members declared
 * further down, which C# resolves regardless of order.
 */
using System;

namespace Flux.API
{
    [Flags]
    public enum EFStatus : ulong
    {
        /// <summary>
        /// Check for no results by equality; HasFlag(OK) is true for any value.
        /// </summary>
        OK = 0,

        PartPartCrash = (1uL << 0),
        UJawCrash = (1uL << 1),
        LJawCrash = (1uL << 2),
        BladeCrash = (1uL << 3),
        BGCrash = (1uL << 4),
        FGCrash = (1uL << 40),
        ENWCrash = (1uL << 5),
        ENWPlateCrash = (1uL << 6),
        ZBWBladeCrash = (1uL << 7),
        TableCrash = (1uL << 12),
        CFrameCrash = (1uL << 18),
        ZBWFrameCrash = (1uL << 23),
        ZBWGaugingCrash = (1uL << 34),
        HornCrash = (1uL << 35),

        RotorWeak = (1uL << 36),
        RotorSlip = (1uL << 37),

        RotateOverflow = (1uL << 39),
        ReverseMove = (1uL << 42),
        ZBWOverrun = (1uL << 38),

        ENWCrashOverbend = (1uL << 8),
        ENWPlateCrashOverbend = (1uL << 9),
        UJawCrashOverbend = (1uL << 10),
        LJawCrashOverbend = (1uL << 11),

        GripperCrash = (1uL << 25),
        GripLJCrash = (1uL << 26),
        GripUJCrash = (1uL << 27),
        GripENWCrash = (1uL << 28),
        GripENWCrash2 = (1uL << 30),
        RotorCrash = (1uL << 31),
        RFrameCrash = (1uL << 41),

        WeakPlier = (1uL << 32),
        NoPlier = (1uL << 33),
        WeakErgoPlier = (1uL << 62),
        NoErgoPlier = (1uL << 59),

        NoGripper = (1uL << 13),
        WeakGripper = (1uL << 24),

        ManualExtract = (1uL << 14),
        PartOverturn = (1uL << 15),
        BGMissing = (1uL << 17),
        GripperOverrun = (1uL << 19),
        BGDisengaged = (1uL << 20),
        FGDisengaged = (1uL << 43),

        AirHemming = (1uL << 46),

        MCOverload = (1uL << 16),

        BladeOverload = (1uL << 21),
        JawOverload = (1uL << 22),

        WarnOffCenter = (1uL << 44),
        ErrOffCenter = (1uL << 45),

        BGStroke = (1uL << 47),
        KB40Load = (1uL << 56),
        KB40OtherSide = (1uL << 51),

        BGUnnecessary = (1uL << 57),

        ZBWExcess = (1uL << 54),
        CustomAirGap = (1uL << 55),

        Use3Rotations = (1uL << 61),
        Use2Rotations = (1uL << 60),
        FrontGrip = (1uL << 50),
        BottomGrip = (1uL << 29),

        RotorGrip = (1uL << 63),

        /// <summary>
        /// Eight flags combined into one mask; a status holds one of them when status &amp;
        /// Information is nonzero.
        /// </summary>
        Information = (BottomGrip | FrontGrip | KB40OtherSide | CustomAirGap | BGUnnecessary | Use2Rotations | Use3Rotations | RotorGrip),

        IconExplosion = PartPartCrash | UJawCrash | LJawCrash | BladeCrash | BGCrash | ENWCrash
        | ENWPlateCrash | ZBWBladeCrash | TableCrash | CFrameCrash | ZBWFrameCrash
        | GripperCrash | GripLJCrash | GripUJCrash | GripENWCrash | GripENWCrash2
        | RotorCrash | ZBWGaugingCrash | HornCrash | FGCrash | RFrameCrash,
        IconExplosion2 = ENWCrashOverbend | ENWPlateCrashOverbend | UJawCrashOverbend | LJawCrashOverbend,
        IconOverload = MCOverload | BladeOverload | JawOverload,
        IconHand = ManualExtract | BGDisengaged | FGDisengaged,
        IconOvertravel = ZBWOverrun | BGStroke,
        IconSpanTooShort = SpanTooShort | ZBWTooShort,
        IconSpanShort = SpanShort | ZBWShort,
        /// <summary>
        /// Twenty-four bits: every member of IconExplosion and IconExplosion2 except GripENWCrash2,
        /// which among the crash masks appears only in IconExplosion.
        /// </summary>
        AllCrashes = PartPartCrash | UJawCrash | LJawCrash | BladeCrash | BGCrash | ENWCrash
        | ENWPlateCrash | ZBWBladeCrash | ENWCrashOverbend | ENWPlateCrashOverbend
        | UJawCrashOverbend | LJawCrashOverbend | TableCrash | CFrameCrash | ZBWFrameCrash
        | GripperCrash | GripLJCrash | GripUJCrash | GripENWCrash
        | RotorCrash | ZBWGaugingCrash | HornCrash | FGCrash | RFrameCrash,

        /// <summary>
        /// Nine crash bits, all of them also in AllCrashes.
        /// </summary>
        ManualMoveCrashes = UJawCrash | LJawCrash | BladeCrash | ENWCrash | ZBWBladeCrash | TableCrash | CFrameCrash | GripLJCrash | RotorCrash,
        /// <summary>
        /// Literal masks; their bits are not derived from named members, so a new single-bit flag
        /// counts as neither error nor warning until the constant is edited.
        /// </summary>
        AllErrors = 0x0911ABEE9EFF30FF,
        AllWarnings = 0x40AA140101004F00,
        /// <summary>
        /// All 64 bits are set, so status &amp; All equals status, while HasFlag(All) is true only
        /// when every bit is set.
        /// </summary>
        All = ulong.MaxValue,

        StepList = 1uL << 58,
        SpanTooShort = 1uL << 52,
        SpanShort = 1uL << 53,

        ZBWShort = 1uL << 49,
        ZBWTooShort = 1uL << 48,
        /// <summary>
        /// Bits 58 and 0; because the mask shares PartPartCrash, a status holding that crash also
        /// matches SeqNoChanged under an AND test.
        /// </summary>
        SeqNoChanged = StepList | PartPartCrash, // Trick to always note side/seqno mutations

        /// <summary>
        /// SeqNoChanged plus five crash bits; ENWPrebend below starts from StepList alone, so it
        /// leaves out PartPartCrash and adds ZBWBladeCrash and CFrameCrash.
        /// </summary>
        Section = SeqNoChanged | UJawCrash | LJawCrash | BladeCrash | ENWCrash | ENWPlateCrash,
        ENWPrebend = StepList | UJawCrash | LJawCrash | BladeCrash | ENWCrash | ENWPlateCrash | ZBWBladeCrash | CFrameCrash,

        /// <summary>
        /// Seven gripper bits; GripENWCrash2 is not among them.
        /// </summary>
        AllGrippers = NoGripper | GripperOverrun | WeakGripper
                     | GripperCrash | GripLJCrash | GripUJCrash | GripENWCrash,
    
        // Statuses of other folding machines that this engine never reports; all 64 bits are taken, so they carry none.
        AbateSensorLengthNotEnough = 0, ExceedFoldHeight = 0, FBlankMisSideHitDwg = 0, FTableStopperCollision = 0, FoldOutof2DLocation = 0, HoldsToolLengthNotEnough = 0, NotEnoughFlangeLength = 0, TableHoldsMutuallyCollisionExist = 0, TableLengthNotEnough = 0, TooManyFolds = 0, TurningBlocked = 0, UpperToolStrikeWithCounterInsert = 0,
    }
}
