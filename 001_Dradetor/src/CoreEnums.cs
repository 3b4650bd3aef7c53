namespace Dradetor;

/// <summary>
/// Commands the program issues to its windows (PX.IssueCmd).
/// </summary>
public enum ECmd {
    None,
    NONE,
    ADD,
    AddFilter,
    AddRow,
    ApproveFilterItems,
    Arrange,
    AssyPage,
    BACK,
    BOMPage,
    Back,
    BackupDB,
    Blank,
    CAMSettings,
    CSVExport,
    Cancel,
    CancelQPack,
    CancelRenameNest,
    ClipBrd,
    Config,
    ConfigChanged,
    Create,
    DeactivateCommand,
    Details,
    DimUntilNextFrame,
    Disable,
    Draw,
    Edit,
    EditFilter,
    EditLayoutName,
    EditSelected,
    Enable,
    Eng,
    ExecuteCommand,
    ExportCSV,
    ExportQpack,
    ExportSettings,
    FileExit,
    FileOpen,
    Find,
    Flex,
    Forward,
    Freeze,
    FrontView,
    General,
    GotoLyt,
    Graphics,
    Help,
    HelpAbout,
    HelpCheckForUpdate,
    Hide,
    ImportSettings,
    Imposition,
    Info,
    InventoryQty,
    JobList,
    JobPage,
    JobsPage_Jobs,
    JobsPage_Layouts,
    JobsPage_Parts,
    Label,
    LanguageMenu,
    LeftFlyout,
    LicenseChanged,
    List,
    ListFilter,
    ListSelectionAction,
    MainCmds,
    More,
    MountCmds,
    MyJobs,
    Nest,
    Nest2,
    NestJob,
    NextScreen,
    OCsv,
    Open,
    OpenDB,
    OptimizePacking,
    OrdDets,
    OrderPage,
    Orders,
    Pan,
    Parts,
    Pencil,
    Pop,
    Pro,
    Properties,
    Push,
    Queue,
    RHclose,
    RackInfo,
    RandomJob,
    Rebuild,
    Redo,
    Refresh,
    RefreshList,
    Release,
    ReloadView,
    RemoveFilter,
    RemoveSearchGuide,
    Rename,
    RenameAs,
    RenameNest,
    Reset,
    ResetPX,
    RestoreDB,
    RightView,
    Robot1,
    Robot3,
    Routing,
    SELECT,
    Seafile,
    Seamed,
    Search,
    SearchGuide,
    SearchToggle,
    Select,
    Send,
    Settings,
    Shake,
    SheetMat,
    ShowAssemblies,
    ShowCatalogManager,
    ShowFactory,
    ShowParts,
    ShowSimulation,
    ShutdownRestart,
    SimFit,
    Simulation,
    SortOrder,
    Spreadsheet,
    StartFX,
    StartMCAM,
    Tag,
    Test,
    ToggleRawMaterialFilter,
    TrimBox,
    Undo,
    UndoAll,
    UndoAll2,
    UnmountCmds,
    Unnest,
    User,
    View,
    View3D,
    ViewHelp,
    ViewShot,
    WizNext,
    WizPrev,
    WizReset,
    Zoom,
    FILTER,
}

/// <summary>
/// The factory data catalogues (settings, machines, materials, users...), each with its own permit.
/// </summary>
[Flags]
public enum EFactoryData : ulong {
    Nothing = 0,
    [Permission(EPermit.EditFactoryData)] Settings = 1UL << 0,
    [Permission(EPermit.EditFactoryData)] Machine = 1UL << 1,
    [Permission(EPermit.EditFactoryData)] BTools = 1UL << 2,
    Batch = 1UL << 3,
    [Permission(EPermit.EditFactoryData)] CADRoutes = 1UL << 4,
    [Permission(EPermit.EditFactoryData)] CAMSettings = 1UL << 5,
    [Permission(EPermit.EditFactoryData)] Config = 1UL << 6,
    [Permission(EPermit.EditFactoryData)] Customers = 1UL << 7,
    [Permission(EPermit.EditFactoryData)] EModelAnalysisDirs = 1UL << 8,
    [Permission(EPermit.EditFactoryData)] ESplShapes = 1UL << 9,
    [Permission(EPermit.EditFactoryData)] FXConfig = 1UL << 10,
    [Permission(EPermit.EditFactoryData)] Factory = 1UL << 11,
    [Permission(EPermit.EditFactoryData)] Filters = 1UL << 12,
    JobChanged = 1UL << 13,
    JobLabel = 1UL << 14,
    Jobs = 1UL << 15,
    [Permission(EPermit.EditFactoryData)] Language = 1UL << 16,
    [Permission(EPermit.EditFactoryData)] MCAMConfig = 1UL << 17,
    [Permission(EPermit.EditFactoryData)] Material = 1UL << 18,
    [Permission(EPermit.EditFactoryData)] Materials = 1UL << 19,
    [Permission(EPermit.EditFactoryData)] Mtl = 1UL << 20,
    NativeLayouts = 1UL << 21,
    OtherRights = 1UL << 22,
    [Permission(EPermit.EditFactoryData)] PTools = 1UL << 23,
    Queue = 1UL << 24,
    [Permission(EPermit.EditFactoryData)] RM = 1UL << 25,
    [Permission(EPermit.EditSheetDb)] Remnant = 1UL << 26,
    [Permission(EPermit.EditSheetDb)] RemnantSheets = 1UL << 27,
    [Permission(EPermit.EditSheetDb)] Sheet = 1UL << 28,
    [Permission(EPermit.EditSheetDb)] Sheets = 1UL << 29,
    [Permission(EPermit.EditFactoryData)] SplShapes = 1UL << 30,
    [Permission(EPermit.EditFactoryData)] SyncFluxConfig = 1UL << 31,
    [Permission(EPermit.EditFactoryData)] SyncMCAMConfig = 1UL << 32,
    [Permission(EPermit.EditFactoryData)] Tool = 1UL << 33,
    [Permission(EPermit.EditFactoryData)] Turrets = 1UL << 34,
    [Permission(EPermit.EditFactoryData)] Unit = 1UL << 35,
    [Permission(EPermit.EditSite)] Users = 1UL << 36,
    [Permission(EPermit.EditFactoryData)] WorkingUnit = 1UL << 37,
}

/// <summary>
/// Predefined filter choices (value ranges, date ranges, yes/no).
/// </summary>
public enum EChoice {
    None,
    ANYTEXT,
    Added,
    Average,
    BelowAverage,
    Blank,
    Checkbox,
    Deleted,
    DueAfter90Days,
    DueIn90Days,
    DueLateJobs,
    DueOneMonth,
    DueOneWeek,
    DueSecondWeek,
    DueThreeDays,
    DueToday,
    DueTomorrow,
    DueYesterday,
    ExtraLongDuration,
    ExtraShortDuration,
    Good,
    HeavyWeight,
    Huge,
    HugeArea,
    HugeHits,
    HugeLength,
    IncludeValue,
    Large,
    LargeArea,
    LargeHits,
    LargeLength,
    LastMonth,
    LastSixMonths,
    LastThreeDays,
    LastThreeMonths,
    LastTwoWeeks,
    LastWeek,
    LastYear,
    LightWeight,
    LongDuration,
    Medium,
    MediumArea,
    MediumDuration,
    MediumHits,
    MediumLength,
    MediumWeight,
    NA,
    No,
    NoCustomer,
    NonZero,
    Normal,
    Poor,
    Selected,
    ShortDuration,
    Small,
    SmallArea,
    SmallHits,
    SmallLength,
    Thick,
    Thin,
    Tiny,
    TinyHits,
    ToBeAdded,
    Today,
    ToolingEdited,
    UnAssigned,
    UserEdited,
    VeryGood,
    VeryHeavy,
    VeryThick,
    Yes,
    Yesterday,
    Zero,
}

/// <summary>
/// Options of a new job or part import.
/// </summary>
[Flags]
public enum ENewJob {
    Default = 0,
    AbortOnMissing = 0x1,
    AddRequest = 0x2,
    Assembly = 0x4,
    EditParts = 0x8,
    FillIn = 0x10,
    ForceJob = 0x20,
    ForceParts = 0x40,
    FromBom = 0x80,
    Instant = 0x100,
    NestInLayout = 0x200,
    NewClip = 0x400,
    NewOrder = 0x800,
    Normal = 0x1000,
    PreventErrors = 0x2000,
    ReadBom = 0x4000,
    ReadOnly = 0x8000,
    ShowMeta = 0x10000,
}

/// <summary>
/// The production queues, in the order a status report lists them.
/// </summary>
public enum EQueue {
    NotReady,
    Ready,
    Error,
    InNestQueue,
    Nested,
    InBendQueue,
    BendPlanned,
    InMiscQueue,
    Cutting,
    Bending,
    Processing,
    Completed,
    Overshoot,
    SheetMissing,
    Total,
    BadSheet = SheetMissing, Cold = 15, Default = 16, Done = 17, Err = Error, External = 18,
    InBendQ = InBendQueue, InCutQ = 19, InMiscQ = InMiscQueue, NestError = 20, Nesting = InNestQueue, Otray = 21,
    Parts = 22, Planned = Ready, PrevNext = 23, Run = 24, RunDim = 25, RunDimmer = 26, Slow = 27, Trash = 28,
    VSlow = 29, Wait = 30, Warm = 31, Wrn = 32,
}

/// <summary>
/// The CSV reports an item list can export.
/// </summary>
public enum ECSVReport {
    None,
    PartsCSV,
    ToolingCSV,
}

/// <summary>
/// What happens to an imported file after import.
/// </summary>
public enum EAfterImport {
    None,
    Move,
}

/// <summary>
/// Options of a nesting run.
/// </summary>
[Flags]
public enum ENestFlag {
    None = 0,
    NestAsync = 1,
    SaveNestJobAndStop = 2,
}

/// <summary>
/// Production process of a machine or a work step.
/// </summary>
public enum EProcess {
    None,
    Bend,
    Bending,
    CtlQC,
    Cut,
    CutCam,
    Cutting,
    HCut,
    Nesting,
    Prepare,
    Press,
    Roll,
}

/// <summary>
/// Flags of a material, raw material or sheet; each kind keeps only the flags of its mask.
/// </summary>
[Flags]
public enum EMtlFlag {
    None = 0,
    Remnant = 0x01,
    NoSheetSlice = 0x02,
    MTL_MASK = 0,
    RM_MASK = NoSheetSlice,
    SHEET_MASK = Remnant | NoSheetSlice,
}

/// <summary>
/// Kind of a garnish (a forming or a special shape) on a sheet.
/// </summary>
public enum EGarnish {
    None,
    Forming,
    SplShape,
}

/// <summary>
/// State of a document in the store.
/// </summary>
public enum EDocState {
    None,
    CheckedIn,
    Error,
}

/// <summary>
/// Pixel format of a GIF the encoder writes.
/// </summary>
public enum EGifFmt {
    Default,
}

/// <summary>
/// Priority of a job item in planning (stored as its number).
/// </summary>
public enum EPriority {
    None,
    Low,
    Normal,
    Medium,
    High,
    Rush,
    Urgent,
    Production,
}

/// <summary>
/// Languages of the user interface.
/// </summary>
public enum ELanguage {
    EN,
    DE,
    FR,
    ES,
    JP,
    Ja,
}

/// <summary>
/// Drawing layers of a scene.
/// </summary>
public enum ELayer {
    Normal,
    Sheet,
    Remnant,
    Dwg,
    DwgErr,
    Tool,
    SelTool,
    SPTool,
    Sel,
    Selected,
    Laser,
    Punch,
    Feed,
    Text,
    Aux,
    Highlight,
    HighlightEdit,
    HighlightText,
    ToolHighlight,
    Origin,
    Grids,
    Guides,
    Grips,
    Flats,
    Drawing,
    Special,
    Alert,
    Feedback,
    AI,
    KPGUI,
}

/// <summary>
/// Property keys of the property-changed notifications.
/// </summary>
public enum EProp {
    Nil,
    AnyName,
    Flags,
    IsEnabled,
    IsAvilable,
    Turret,
    Clamps,
    ClampIsIndex,
    TableLength,
    MaxLength,
    MaxWidth,
    MinThk,
    MaxThk,
    SheetMargin,
    RotationAngle,
    NestAlgorithm,
    NestStartCorner,
    MinWirejoints,
    NCExtension,
    OutPath,
    CodeFinisher,
    CFArgs,
    CodeSender,
    CSArgs,
    AutoTooler,
    ATArgs,
    CAMProp,
    SelectedCmd,
    CmdBarCaption,
}

/// <summary>
/// Flags of a work item.
/// </summary>
[Flags]
public enum EFlag {
    None = 0,
    IgnoreErrors = 0x01,
    Dirty = 0x02,
    BendSuppressed = 0x04,
    CutSuppressed = 0x08,
    ImportFXNext = 0x10,
    EnableTwinlineNesting = 0x20,
    IsTwinline = 0x40,
    // The stored part changed under its view model, which reloads it.
    Expired = 0x80,
    Locked = 0x100,
}

/// <summary>
/// The nine positions of a box (corners, edge centres, centre).
/// </summary>
public enum EDir9 {
    NW,
    N,
    NE,
    W,
    Nil,
    E,
    SW,
    S,
    SE,
}

/// <summary>
/// Line types.
/// </summary>
public enum ELType {
    Continuous,
    Dot,
    Dash,
    DashDot,
    Border,
    Center,
    Hidden,
    Dash2,
    DashDotDot,
    Phantom,
}

/// <summary>
/// Line joins.
/// </summary>
public enum ELJoin {
    Miter,
    Round,
    Bevel,
}

/// <summary>
/// Line caps.
/// </summary>
public enum ELCap {
    Butt,
    Round,
    Square,
}

/// <summary>
/// Image interpolation when a picture is scaled.
/// </summary>
public enum EImgInterp {
    Smooth,
    Pixelated,
}

/// <summary>
/// Corners of a box.
/// </summary>
public enum ECorner : byte {
    BottomLeft,
    BottomRight,
    TopRight,
    TopLeft,
}

/// <summary>
/// Protective film on a sheet.
/// </summary>
public enum EFilm {
    None = 0,
    OneSide,
    TwoSides,
}

/// <summary>
/// How a serialised field is read and written.
/// </summary>
public enum EFieldTag {
    Std,
    Undef,
    StdOrDefault,
    Uplink,
    Computed,
    Costly,
    ByName,
    ById,
    ByUid,
    WriteOnly,
    BinaryOnly,
    DBOnly,
    Rung,
    ByGuid,
    ByIdOrName,
    ByGuidOrName,
    SkipForNow,
    Missing,
    Ambient,
}

/// <summary>
/// How a field is copied when an object is cloned.
/// </summary>
public enum ECloneTactic {
    Undef,
    DeepCopy,
    CopyArray,
    CopyConstruct,
    Skip,
    ShallowCopy,
    Uplink,
}

/// <summary>
/// How a field is written in the curl text format.
/// </summary>
public enum ECurlTactic {
    Undef,
    Curl,
    Skip,
    SkipIfZero,
    ByName,
    ById,
    ByUid,
    Uplink,
    WriteOnly,
    Rung,
    ByGuid,
    Numeric,
    Value,
}

/// <summary>
/// Marks the constructor the serialiser uses.
/// </summary>
public enum EAuConsTag {
    Tag,
}

/// <summary>
/// Error codes the part code sets on toolings.
/// </summary>
public static class EOps {
    public const E Suppressed = E.Suppressed;
}
