/*
 * Declares shared codes for identity, errors, workflow states, check results, tooling groups,
 * products, logging levels, output targets and window display. Errors (E) and states (S) are
 * 16-bit and laid out in blocks of a thousand per kind. Each block has a later run for newer
 * engines or workflow that starts 100 above the block's base, and _Min/_Max members give each
 * block's bounds. Many names alias one value, so a C# switch can hold only one case label per
 * value.
 */
using System;

namespace Dradetor
{
    public enum Id
    {
        Nil = 0,
        Null = Nil,
    }

    /// <summary>
    /// Any (-2) and Undef (-1) sit below OK (0); each kind's block then counts up by one from its
    /// base, so CodeGenerationError is 2005 and NonSheetMetalPart 1014.
    /// </summary>
    public enum E : short
    {
        Any = -2,
        Undef = -1,
        OK = 0,
        PartDamaged,

        // import and load route errors
        MaterialNotAssigned = 1000,
        DisjointModel,
        NoGeometryFound,
        SmallSegmentsFound,
        OpenPlinesFound,
        ManyOuterPlinesFound,
        GeometryError,
        InvalidQuantity,
        InvalidMaterial,
        ObsoleteDuedate,
        MaterialMismatch,
        BlankPart,
        DuplicatePO,
        MultibodyPartOrAssembly,
        NonSheetMetalPart,

        OutOfMachineStroke = 2000,
        PartOverlapError,
        ToolMountError,
        InvalidShearSequence,
        InsufficientClamps,
        CodeGenerationError,

        // tooling validation
        ToolingMissing = 3000,
        ToolingOK,
        ToolingNeedsReview,
        BadTooling,
        OperationAbortedByUser,
        BendSkipped,
        CollisionDetected,
        ToolSpanShort,
        Overload,
        BendToolMissing,
        BendingError,
        NarrowFlangeOrHoleTooClose,
        PoorBackguage,
        SensorOnEdgeOrTooClose,
        ExcessPunchDie,
        OverbendCollision,
        GripperError,
        GaugingError,
        ToolGenerationFailedRemovedBend,

        MissingCondition = 4000,
        UntooledPlines,
        SlugsFound,
        PartTooThick,
        PartHasFormings,
        CAMMaterialMismatch,
        UntooledForms,
        InsufficientWirejoints,
        TinyContours,
        PoorCommonline,

        PartTooBig = 5000,
        ToolingSuppressedByRoute,
        NoBendline,
        Warning,
        ToolingSuppressedByUser,

        /// <summary>
        /// Custom is 25000; the named codes 25001 to 25008 further down lie above it and outside
        /// every _Min/_Max pair.
        /// </summary>
        Custom = 25000,
        // errors of the newer engines, each in the range of its kind,
        None = OK,
        NONE = None,
        Null = OK,
        Success = OK,
        /// <summary>
        /// ManuallyEdited (100) to ThisErrorNeedsToIgnore (103), like PartDamaged (1), fall below
        /// _Import_Min and so inside no kind's bounds.
        /// </summary>
        ManuallyEdited = 100,
        Suppressed,
        TheGeneratedPartIsFeasible,
        ThisErrorNeedsToIgnore,
        /// <summary>
        /// PartModified to VOIDItem run 1100 to 1103, Colliding to ToolingFault 2100 to 2105,
        /// DL1MultiPerims to Misc 4100 to 4113, and PartOutOfSheet to MachinePickingIssueWithSD
        /// 5100 to 5103.
        /// </summary>
        PartModified = MaterialNotAssigned + 100,
        UnsupportedMaterial,
        NoMachines,
        VOIDItem,
        Colliding = OutOfMachineStroke + 100,
        NoBends,
        NoTooling,
        HMMFault,
        ExceedsMachineThroat,
        ToolingFault,
        DL1MultiPerims = MissingCondition + 100,
        DL1NoPluses,
        DL2Imperfect,
        InsufficientHits,
        LightObstacle,
        TooFewWirejoints,
        UnpunchedArea,
        SpiralInsert,
        TGridFault,
        ThisPartMustBeCutManually,
        NotEnoughFormingTools,
        MissingFormTool,
        IncorrectProgram,
        Misc,
        PartOutOfSheet = PartTooBig + 100,
        NoSolution,
        OptimizationFailed,
        MachinePickingIssueWithSD,
        /// <summary>
        /// _Bending_Max is MissingCondition - 1 = 3999, so both the 2000 block and the tooling
        /// codes 3000 to 3018 count as bending; _Nesting_Max is 5999.
        /// </summary>
        _Import_Min = MaterialNotAssigned,
        _Import_Max = OutOfMachineStroke - 1,
        _Bending_Min = OutOfMachineStroke,
        _Bending_Max = MissingCondition - 1,
        _Cutting_Min = MissingCondition,
        _Cutting_Max = PartTooBig - 1,
        _Nesting_Min = PartTooBig,
        _Nesting_Max = PartTooBig + 999,
        Mismatch = CAMMaterialMismatch,
        Dimension = GeometryError,
        Thickness = InvalidMaterial,
        Tooling = ToolingMissing,
        OKAsIs = 25001, PONumberExist = 25002, PartFileNotFound = 25003, PastDueDate = 25004, QtyBelowZero = 25005,
        /// <summary>
        /// Undefined and ____ equal None, which is OK (0), not Undef (-1).
        /// </summary>
        RMNotFound = 25006, RecalcNeeded = 25007, Ok = OK, Undefined = None, ____ = None,
        NoRM = RMNotFound, NoRMBlank = RMNotFound, WrongRawMat = RecalcNeeded, PastDue = PastDueDate,
        ZeroQty = QtyBelowZero, BadPO = PONumberExist,
        NOT_LICENSED = 25008,
    }

    /// <summary>
    /// Any, Prev and PrevPrev are negative; the queues start at 1000 (MQueue), 2000 (EQueue), 3000
    /// (UQueue), 4000 (OK) and 5000 (WQueue).
    /// </summary>
    public enum S : short
    {
        Any = -1,
        Prev = -2,
        PrevPrev = -3,

        Nascent = 0,

        MQueue = 1000,
        // 'move-towards' ingress states
        ReadyToImport,
        ReadyToBend,
        ReadyToCut,
        ReadyToPlan,
        ReadyToNest,
        Ready,

        /// <summary>
        /// MQueueLast equals EQueue (2000), as EQueueLast equals UQueue (3000) and OKLast equals
        /// WQueue (5000), so a range test inclusive at both ends puts each shared value in two
        /// queues; UQueueLast is 3999 and stops short of OK.
        /// </summary>
        MQueueLast = 2000,
        // egress error states
        EQueue = 2000,
        PartDamaged,
        MaterialMissing,
        GeometryNeedsReview,
        FlatError,
        ToolingError,
        BadLayout,
        ToolingSuppressed,
        BendInfeasible,
        CutInfeasible,
        SheetMissing,
        NonSheetMetal,

        // non-error egress states ('move-on' states)
        EQueueLast = 3000,
        UQueue = 3000,
        ReviewLayout,
        Waiting,
        WaitingForUnload,
        OpenJob,

        // processing related states. 'hold' states
        UQueueLast = 3999,
        OK = 4000,
        // entered when item is released from a processing state
        PartOK,
        ToolingOK,
        LayoutOK,

        OKLast = 5000,
        WQueue = 5000,
        ImportingPart,
        BendingPart,
        CuttingPart,
        NestingJob,
        Preparing,
        Processing,
        Unloading,


        WQueueLast = 6000,
        Custom = 25000,
        /// <summary>
        /// Int16.MaxValue is 32767, so Completed sorts above every other state.
        /// </summary>
        Completed = Int16.MaxValue,
        // states of the newer workflow, each in the range of its kind,
        QQ = Any,
        None = Nascent,
        Null = Nascent,
        NA = Nascent,
        Unknown = Nascent,
        /// <summary>
        /// Newer states start 100 above their queue's base: MiscQueued 1100, Error 2100,
        /// ManuallyEdited 3100, Valid 4100 and Cutting 5100.
        /// </summary>
        MiscQueued = MQueue + 100,
        CutPending,
        Planned,
        Prepped,
        Error = EQueue + 100,
        ErrorDuringRun,
        Failed,
        BadMaterial,
        CuttingNotExistent,
        FormSplitErrorInCut,
        IncompleteBP,
        IncompleteByPolicy,
        LayoutHasErrors,
        Unbendable,
        UnfeasibleAutomaticToolingPath,
        Unavailable,
        NotAvailable,
        ManuallyEdited = UQueue + 100,
        Sketched,
        Paused,
        Preview,
        Possible,
        Outdated,
        Suppressed,
        Deleted,
        Archived,
        Aborted,
        Master,
        Valid = OK + 100,
        Tooled,
        BendsReady,
        Nested,
        MarkedCompleted,
        BestOutcomeFound,
        PartiallyPackedV,
        Feasible,
        Cutting = WQueue + 100,
        Nesting,
        GeneratingToolPaths,
        InProcess,
        PickingSheets,
        Uploading,
        Muting,
        TearDown,
        BendPartiallyCompleted,
        CuttingSetup,
        InUse,
        InProgress = InProcess,
        /// <summary>
        /// Feasible is 4107, so Remnant is 4108; InProgress reuses InProcess (5103).
        /// </summary>
        Remnant = Feasible + 1,
        _MQueue_Min = MQueue,
        _MQueue_Max = MQueueLast,
        _Error_Min = EQueue,
        _Error_Max = EQueueLast,
        _UQueue_Min = UQueue,
        _UQueue_Max = UQueueLast,
        _OK_Min = OK,
        _OK_Max = OKLast,
        _Working_Min = WQueue,
        _Working_Max = WQueueLast,
        Last = Completed,
        Part = PartOK,
        Imported = ReadyToImport,
        BendTooling = ReadyToBend,
        CutTooling = ReadyToCut,
        /// <summary>
        /// Codes from 25001 to 25020 are set by hand above Custom; the rest on these lines alias
        /// existing states, such as Finished for Completed.
        /// </summary>
        All = Any, Archive = Archived, BOBeg = 25001, CADReqd = 25002, Claimed = 25003, Create = 25004,
        DoneRun = 25005, DoneWork = 25006, Finished = Completed, InWork = InProcess, New = Nascent, NoBends = 25007,
        NoErrorCode = 25008, Parsed_Err = 25009, Pending = 25010, PendingDesign = 25011, PendingDevelopment = 25012,
        Processed = 25013, Produce = 25014, Queued = 25015, Removed = Deleted, Run = 25016, Text = 25017,
        CStat_Converting = 25018, Decommissioned = 25019, Designed = 25020,
    }

    /// <summary>
    /// Marked Flags, yet the base values are sequential: Warn (3) holds both the OK (1) and Err (2)
    /// bits, so a bit test for OK or Err also matches Warn, and Undef (-1) has every bit set; Empty
    /// (17) is Queued | OK and GotFocus (18) is Queued | Err.
    /// </summary>
    [Flags]
    public enum St : short
    {
        Undef = -1,
        NA,
        OK,
        Err,
        Warn,
        Valid = OK,
        Passed = OK,
        Complete = OK,
        Done = OK,
        Error = Err,
        Failed = Err,
        Fault = Err,
        Invalid = Err,
        Warning = Warn,
        Minor = Warn,
        Info = NA,
        NotChecked = NA,
        Unknown = Undef,
        Processing = 8,
        Queued = 16,
        Bad = Invalid, Empty = 17, GotFocus = 18, error = Error, failed = Failed,
    }

    public enum EToolingGroup
    {
        None,
        Tech,
        Brand,
        NONE = None,
        TECH = Tech,
        BRAND = Brand,
        VB = 3, ByMachine = 4,
    }

    public enum EProduct
    {
        MetaCAM = 100,
        RA = 200,
        Enterprise = 300,
        Flux = 500,
        FluxPost,
        Fennoza = 1000,
        MCAMPost,
        Vulcan = 2100,
        Core = Fennoza,
        SlateEntry = 3000,
        SlateCut,
        Ambrosia,
    }

    /// <summary>
    /// Chatter is 1 here but 0 in EOut, so a cast between the two shifts each level: ELog.Info (2)
    /// becomes EOut.Warning (2).
    /// </summary>
    public enum ELog
    {
        None = 0,
        Chatter = 1,
        Info,
        Warning,
        Error
    }

    public enum EOut
    {
        Chatter,
        Info,
        Warning,
        Error,
        Err = Error,
        Verbose = Chatter,
        /// <summary>
        /// Counting resumes after Verbose (0), so Log is 1, Cons 2 and Prompt 3, the values of
        /// Info, Warning and Error, and StatusBar through Status run 4 to 9.
        /// </summary>
        Log,
        Cons,
        Prompt,
        StatusBar,
        Red,
        Error3,
        _Short,
        Ok,
        Status,
        /// <summary>
        /// Alert, MsgBox and PopUp alias Prompt and so also equal Error (3).
        /// </summary>
        Alert = Prompt, Dev = Verbose, EMsgBox = Error, Everything = Verbose, Flash = StatusBar, General = Info,
        Inform = Info, Msg = Info, MsgBox = Prompt, PopUp = Prompt, Problem = Error, Warn = Warning, Wrong = Err,
        eErr = Err, eOut = Info,
    }

    // map to standard Windows SW_* showwindow constants
    public enum EShowWin : uint
    {
        Hide = 0,
        ShowNormal = 1,
        ShowMinimized = 2,
        ShowMaximized = 3,
        Maximize = 3,
        ShowNormalNoActivate = 4,
        Show = 5,
        Minimize = 6,
        ShowMinNoActivate = 7,
        ShowNoActivate = 8,
        Restore = 9,
        ShowDefault = 10,
        ForceMinimized = 11,
        Minimized = ShowMinimized,
        Default = ShowDefault,
    }
}
