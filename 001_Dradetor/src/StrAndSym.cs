/*
 * Defines two sets of fixed identifiers: the Str enum for core string resources and the static Sym
 * class for single Unicode characters. Str members are plain ints, counted upward from Nil at 0 in
 * declaration order. Undef sits at -1 below them, and None aliases Nil at the end, so each
 * identifier's number depends only on its position in the list. Some Str members carry attributes
 * such as [Count], [Duration] or [Percent], which attach metadata without changing any value. Sym
 * holds const char fields that callers read directly, with no setup or call order.
 */
namespace Dradetor;
/// <summary>
/// Predefined core string resources.
/// </summary>
public enum Str // to create more resx, just select this enum, do a replace and paste output tothe resx files.
{
    /// <summary>
    /// This is the only negative member and the underlying type is int, so casting it to uint gives
    /// 4294967295, the largest 32-bit unsigned value; every other member casts to a small
    /// non-negative number.
    /// </summary>
    Undef = -1, // max undefined is -1 so that LVal can interpret U32.Max as a string literal
    /// <summary>
    /// Nil takes 0 as the first implicitly numbered member, so default(Str) and a zero-initialized
    /// field read as Nil (and None), not as Undef.
    /// </summary>
    Nil, // resx insert one now
    /// <summary>
    /// From here each member is one more than the one before: Yes is 1, No 2, Delete 3, All 4, and
    /// Total 5, since the doc comment above Total takes no slot. Inserting or removing a member
    /// anywhere shifts the value of every member after it, so any integer saved from this enum
    /// would then name a different string.
    /// </summary>
    Yes, No, Delete, All,
    /// <summary>heading name of the global list</summary>
    Total,
    // commands
    OK, Cancel, Clear,
    /// <summary>
    /// OK, Cancel and Clear continue the count at 6, 7 and 8, so Factory is 9, Unidentified 10 and
    /// ID 11; the '// commands' comment line does not take a slot.
    /// </summary>
    Factory, Unidentified, ID,
    OpenGLError,
    Fennoza,
    Processing,
    UseExistingFluxInstallationData,
    /// <summary>
    /// Several members on one line are numbered exactly as if each stood on its own line; line
    /// layout and blank lines have no effect on the values.
    /// </summary>
    Today, Tomorrow, Yesterday, DaysAfter, Due,
    EmptyValue,
    FennozaHelpUrl,
    CloseEsc,
    AllMachines,
    FileAlreadyExists, CannotLogin,
    RetainExistingOutputs, LegacyFactoryRebuild, LegacyFactoryRebuildPrompt,
    StaticNest,
    FennozaServer, AutoStartServer, ConnectionPrompt, AutoStartServerTip, Connecting,
    /// <summary>
    /// SmartFacotrySolution must be written with this exact spelling; renaming a member changes
    /// only its identifier, not its value, as long as its position stays the same.
    /// </summary>
    FennozaTitle, InternalVersion, SmartFacotrySolution,

    /// <summary>
    /// The blank line above only groups the license texts visually; DevLicense's value is one more
    /// than SmartFacotrySolution's.
    /// </summary>
    DevLicense,
    PermanentLicense,
    ExpiresToday,
    ExpiresTomorrow,
    ExpiresInDays,

    RawMaterial,
    AllSheets,
    Material,
    Width, Height, Thickness,
    Quantity, Cost, Location, Rolling, Comments, HeatNumber,
    Shelf, AddNew, AddNewE, SortBy,
    Scale, Grain, Heat, MachineTech, MachineProc,
    Inbox, Outbox, Machines, ResetAll,
    Sheet,

    ResetCADRoutes, ResetCADRoutesPrompt, CADRouteImported, CADRouteExported,
    EditTurrets,
    Station,
    Angle,
    Indexing,
    AllTurrets,
    CAMMaterials,
    BendToolInventory,
    CustomBendDeductions,
    ImportSettings,
    FluxSettings,
    MiscSettings,
    Watch, WatchSettings, AfterFileImport, ActiveFolder, FolderWatcherUpdated, Stopped, Started, Restarted,
    MetaCAMSettings,
    OutputSettings, ProcessSettings,

    NewMaterial, NewMaterialPrompt,
    InvalidMaterial,
    InvalidRawMaterial,
    MaterialExists, RawMaterialExists,
    DeleteItem,
    DeleteSelectedRawMaterial, DeleteSelectedMaterial, DeleteSelectedSheet,
    RawMaterialSheetReferenced,
    PullWorkflowSettings, SpreadsheetImportSettings,
    Film,
    Treatment,
    Surface,
    DeleteSelectedSheets,
    TotalSheetCount,
    WarnDisableMachine,
    AssemblySettings,
    CAMSettings, Reports, CAMExportImportToolTip, Filters, CSVExportSettings,
    SheetImportError,
    InvalidProgramNumberRange,
    SpreadsheetOutputSettings,
    MachineLimitReached,
    GeneralSettings,
    Analytics,
    /// <summary>
    /// The [ToolingStatus] attribute marks only this member; attributes are metadata read through
    /// reflection and never change an enum value, so ToolingStatus still comes directly after
    /// Weight.
    /// </summary>
    Name, FlatSize, ModelSize, BendCount, BendLength, LongestBend, Weight, [ToolingStatus] ToolingStatus,
    OPCount, SetupCount, PunchHits,
    CutLength,
    EstimatedTime, WireJoints,
    Feasible,
    ProgramNo,
    UserEdited,
    DwgMaterial,
    JobNumber, QtyNested,
    OpenJob, OpenJobs,
    ClosedJob, ClosedJobs,
    ActiveSheet, ActiveSheets,
    ErrorSheet, ErrorSheets,
    CompletedSheet, CompletedSheets,
    Nests,
    LTTPage,
    LegacyPart, CanTwinline, HasTwinline, Twinlined, PierceCount,
    ToolingUserEdited, ToolingModified,
    JobItemNestStatus,
    /// <summary>
    /// [Count] is placed on individual members, not on the whole enum, so code looking for it has
    /// to read the attribute from each member's field metadata; Parts, Items, Patterns and
    /// UniqueNests carry it, while NestedItems and UnnestedItems do not.
    /// </summary>
    NestedItems, UnnestedItems, [Count] Parts, [Count] Items, [Count] Patterns, [Count] UniqueNests,
    JobTitle, JobsTitle, PartsTitle, Assemblies,
    Created, Author, Modified, Revision,
    State, ErrorDescription, ErrorCode,

    JobID, JobRef, Customer, CuttingMachine, BendingMachine,
    WorkSteps, Waiting, JobRunTime,
    Search, SearchBy, Filtered, SearchAssembly, ClickToSortAssy, SaveFilter,
    LayoutName, PartName, UsedTools, UsedToolsInfo, UsedToolsInfoIdx, 
    BendMounts, BendMountsInfo,
    FileSize,
    Import,
    Bend, Cut,
    Formings, FormCount, FormingInfo, UnidentifiedFormInfo,
    MatchAllItems,
    ApproveNewItems, RefreshItems,
    PinUnpinPopup,
    ToggleOpacity, SelectActiveItems, ClearSelection,
    CheckedOut, JobMachine, PartState, LayoutState,
    UniqueSheets, SheetsTodo, UniqueParts, SheetsCompleted,
    /// <summary>
    /// All four members here carry [Count], unlike the OpenJob/OpenJobs and similar singular-plural
    /// pairs above, which carry none.
    /// </summary>
    [Count] Job, [Count] Jobs, [Count] Order, [Count] Orders,
    TasksCompleted, NoPendingTasks, CurrentTask,
    TimeElapsed, WorkItem, LastProcessingTime,
    SyncFluxConfig, PushFluxConfig, PushFluxConfigPrompt,
    SyncMetaCAMConfig, PushMetaCAMConfig, PushMetaCAMConfigPrompt,
    ShowAgents, ResetAgents,
    AboutFennozaSync, FennozaSync, FennozaCAMSyncTool, Synchronizing, 
    User, 
    NewJob, EditJob, TotalPartToProduce,
    AssemblyCount, TotalSheetmetalParts, UniqueSheetmetalParts,
    Components,
    Size,
    MCAMMissing,
    Edit, Priority, EditSelectedRows, ShowErrors, ErrorDesc,
    AddJobParts, RemoveJobParts, ZeroItems, ZeroItemsDeleteJob, RemoveJobItems,
    PickAllRows,
    SwitchJobView, JobPartSummary, JobItemCustomer, OrderNumber,
    NewAssembly, EditAssembly, SwitchAssyView, Assembly, CannotRemoveActiveItem,
    PartStatus, Rotation, EnableTwinline, TwinlineNesting, More,
    AssemblyAlreadyExists, ContinuePrompt,
    NewOrder, SwitchOrderView, TextMarking,

    OrdersTitle, OrderDetails, OrderID, WarnExistingOrder, GroupBy,

    SelectedPart, Update,
    RV, RM,
    SelectParts, UpdatePartsCount, PartsExistPrompt,
    NewQty, RemovedParts, PartsRemoved,
    SuppressThisDialog,
    /// <summary>
    /// An attribute in front of one member applies only to that member, so TotalQty carries [Count]
    /// while EditAllParts on the same line does not.
    /// </summary>
    [Count] TotalQty, EditAllParts,
    SelectFrom, AllMaterials,
    MapMaterialPages, CopyPage, Assign, EditMapping, Unassign, 
    MachinePages, RawMaterials,
    AutoAssign, ResetMapping,
    MappingError, Machine,
    Page, New, Old,
    MultiplePagesWithSameThickness,
    ResetToDefault, ResetToDefaultPrompt,
    ResetMappingPrompt,
    RemovePagePrompt,
    ExportImport,
    ViewOptions, EditMaterials, DisplayName, BendMaterial, Aliases, FileSavedAt, Actions, ExportFile, ImportFile,

    WelcomeToFennoza, EditUser, EmptyLogin, PasswordsDoNotMatch, InvalidEmail, InvalidLogin, InvalidPassword,
    SignIn, SigninRequired, PasswordChanged, ChangePassword,
    Login, Password, EMail, RetypePassword, OldPassword, NewPassword,
    CannotContinueWithoutSignin, SignupPrompt, LoginPrompt, ChangePasswordPrompt, EditUserPrompt,
    NewUser, NewUserPrompt, UserAlreadyExists, Role,
    WelcomeUser, SuccessfullyLoggedOut, LogoutKey, AuthenticationError,
    InsufficientPermissionToEdit, SomeSheetsAreNotAdded,
    Engine, InsufficientPermission,
    ConfirmAction,ConfirmOneAction, CheckedOutForEditing, EditingTooling, RunningProgram, CheckedOutByUser, You,
    OutputsExported, Exported,
    LayoutPartsAreStillOutOfDate, SendLayoutToMachinePrompt, HeatNumberNotAssigned,
    NewCopies, TotalCopies, 
    SplitLayoutPrompt,
    SaveToFennoza, SaveAssemblyToFennoza, FileHasBeenEdited, FileHasBeenEditedWithErrors,
    CheckinComments,
    PickField, File, MiscProps, Pick, BasicProps,
    EMailSettings, TestSettings,
    Notifications, NotificationSettings,
    TestMailHeader, TestMailMessage,
    TestMailSuccessful, TestMailFailed,
    DataConnectionPrompt,
    FennozaDatabase, DatabaseName, DatabaseNameTip,
    DataStorageLocation, DataStorageLocationTip,
    UseSQLServer, UseSQLServerTip,
    DatabaseNeedsAuthentication, SQLAuthenticationTip, DatabaseAdminUser,
    ValueCannotBeEmpty, InvalidPathFormat, DirectoryNotFound,
    DataConnectionOK, DataConnectionFailed,
    CannotCreateSQLAccount,
    StoppingSQLService, StartingSQLService, DatabaseRestartFailed, RetryingDatabaseRestart, DatabaseRestarted,
    EnterFullPathname,CannotCreateSQLAcount, InValidFileChars,
    FennozaUpdate, NewVersionAvailable, DownloadingUpdates,
    ExportCSV,
    BackupDatabase, RestoreDatabase, RestoreDatabasePrompt, ReplaceDatabase, ReplaceDatabasePrompt,
    BackupIncompatible, DatabaseRestored, BackupSaved, RestoringDatabase, BackingUpDatabase,
    ResetCompleted,
    NoLicense,LicenseError,FennozaNotReady, LicenseExpiresInDays,LicenseExpired,LicenseNotValidOrFree, FeatureNotLicensedError,
    SpreadsheetImport, This,
    NestSettings, Layouts, BridgeGap, NoSheetSlice, MarginLabel, Qty, SheetPriority, SheetGrain, SheetClamps, UsedQty, QtyLabel,
    /// <summary>
    /// On this line only PartsLabel, NestSummary and PartsQty lack [Count]; the five Titles and
    /// Infos members carry it.
    /// </summary>
    PartsLabel, NestSummary, [Count] PartsQtyTitles, [Count] PartsQtyInfos, [Count] SheetsQtyTitles, [Count] SheetsQtyInfos, PartsQty, [Count] PackageTitles,
    EditDatabase, ShapeLibrary, ShapeDelta, RetainLayers, UseShape, Shape,
    MetaCAMSyncItems,
    InvalidOperation,
    CannotSyncInstallDir,
    CADLookupDirectories,
    SheetInfo, CreatedBy, DueDate, FirstDue, LastDue, TotalParts, Materials, Sheets, Copies, JobCount,
    Packing, SheetSize, PartsArea, SkeletonArea, SlugsArea, SheetMargin, Clamps, RectPacking, SheetArea, NestExtent, 
    PartsInfo, RectArea, RunTime, SheetWeight, LayoutDirty, NCFile, ProgNo, SubProgNum,
    LegacyNest, MatlDensityNotSet,
    RemnantCount, RemnantSheet, RemnantComments, SheetKind, RemnantsTitle, OriginalSheet, RemnantSize, AreaTitle, Remnant,
    EstimatedSheetArea, PrintReports,
    PackageName, RepackLayouts, SelectedParts, NestResults, LayoutsToRepack, AllParts,
    WizardNext, WizardPrev,
    RunInteractiveNesting, InteractiveNesting, ConfirmWizardCancel, CancelWizard,
    Planned, Scheduled, Available, InvalidArgsError, InteractiveNestingSummary, RepackResultSummary,
    AddParts, CannotChangeLTT, SearchSheets, Unit, QtyMofN, MofN, Completed,
    CannotDeletePart, UnsupportedFormat, CannotDeleteJob, CannotResetPart, CannotResetJob,
    WarnSuppressPart,
    PartsUnnested,
    UpdateMaterial,
    ActiveLayoutWithDifferentMaterial,
    LegacyToolingAlreadyExists,
    PartsAddedToLibrary,
    InsertParts, InsertPartInLyt, InsertAllCopies, OverProduction, OverProductionWrng, InsertAllWrng, InsertAllWrngDesc,
    PickParts, PickAllParts, ShowCheckedOutParts,
    SolutionN,
    Unoptimized,
    MaterialAlreadyExists, RawMaterialAlreadyExists, MissingMaterial, MissingRawMaterial, MaterialMismatch,
    UnsupportedErrorCode,
    AboutFennoza,
    Options, SignInText, MaterialMapping,
    SavePart, SaveAssembly,
    Map, Unmap,
    ThicknessFudge,
    Praxisfield, Field, Value, Expression, Evaluating, CustomMapping,
    ToolingInfo,
    Settings, SaveAllConfigToolTip, SaveAllPartConfigs,
    ConfigSeparator,
    AppendConfigName, SheetMetalParts, NonSheetMetalParts, ProduceUnits,
    CustomFldHeader, Configuration,
    FennozaMaterials, FennozaMatlMap, FennozaFieldMap,
    RememberMe,
    PartFeasibility, AssignMaterial, UsedRawMaterials, SuggestedRawMaterials, AllRawMaterials,
    AssignCustomer,
    PartReplace, [Count] PartReplaceDesc, [Count] PartReplaceDescs,
    RequiredSheet,
    AvailableSheet,
    InsufficientSheets,
    InsufficientProductionSheetInfo, ExpandAllNest,
    /// <summary>
    /// These members differ in marking: TotalProcessingTime carries [Duration], AveragePacking
    /// carries [Percent], and TotalToDo and TotalQuantities carry no attribute.
    /// </summary>
    TotalToDo, TotalQuantities, [Duration] TotalProcessingTime, [Percent] AveragePacking,
    SheetImages,
    PartImages,
    JobReportLocationInvalid,
    JobReportSettings,
    ReportSettings, LabelReportSettings, PrintLabel,
    UpdaterTitle, UpdaterFetchLbl, UpdaterDownloadAvailableLbl, UpdaterUpdateAvailableLbl, UpdaterDownloadingLbl,
    UpdaterUpdateVersionLbl, UpdaterCurrentVersionLbl, UpdaterUptoDateLbl, UpdaterUpdatePrompt, 
    UpdaterDownloadCancelPrompt, UpdaterDownloadBtn, UpdaterDownloadCancelBtn,
    UpdaterUpdateBtn, UpdaterUpdateAvailableNotification, UpdaterDownloadedNotification,
    UpdaterErrorNotification, UpdaterRunAtStartup,UpdaterLatestAvailable,
    CantConvertToSheetMetal, NeedSurfaceModel, PartTooThick, NoBendSurfacesFound, PartTooThin,
    PartTooSmall,
    Display,
    Dradetor,
    Env,
    Metric,
    StationID,
    TabIllegal,
    ThicknessOnly,
    IndexingHits,
    NonIndexingHits,
    Thk,
    Bends,
    Dim,
    Extended,
    /// <summary>
    /// Member names are case-sensitive identifiers, so ADD, Add and the later _Add are three
    /// distinct members with three distinct values, as are Cancel and cancel, and Close and CLOSE.
    /// </summary>
    ADD, ADMINCRIB, APPSETTINGS, Add, AddMaterial, AddPartsToLayout, AnyX_, ApplyRawMaterial, Approve, B6AD8B74,
    BlankStr, CADCENTRAL, COMMENTS, COST, CSVExport, CSV_DOESNT_INC_ALLSS, CUSTOM_BD, Cant_be_empty_, Check,
    Checkin, CheckinTitle, CheckinWithErrors, Close, CodeRange, Comment, Confirm_Pswd, ConnFailed,
    Connect_to_MariaDB_Database, Connected, Create_DB_on_SQL_server, Create_and_add_login_tp, Created_login, Cref,
    DELETE_1, DELETE_MTL, DELETE_RAW_MTL, DELETE_SHEET, DELETE_SHEET_M, DTFORMAT, DUPLICATE_NAME, Database_Name,
    Database_Path, Database_name_tp, Database_path_tp, Date, DeleteLayer, Description, DifferentPageExists,
    Discard_WorkMsg, EXPORT_ROUTES_SUCCESS, EditAll, Edited, EnterAnySearchValue, ExpandAll, FACTORY, FE3E5B29,
    FILM, FILTER_BY, File_, Films, Filters_0_Tit, Folder_name_error, GRAIN, GlbSelCount, HEAT_NBR, HEIGHT,
    HeaderPart, IMPORT_EXPORT, InitializingProgress_, Insert, InsertAll, InsertPart, InsertPartNoOverages,
    InsufficientSheetsNote, Intersection, Inventory, IsAboutToBeBanished, JOB_NO, JobPro, KeepOpen, LAYOUT_NAME,
    LOCATION, Layout, LayoutsScrapped, Line, MAP_MATERIALS, MATERIAL, MATERIALS, MATERIAL_MACHINE,
    MFmt_JobIDTaken, MTL_DELETE_USED, MULTI_RECORD, Material_Name, Material_name_cannot_be_blank, Me,
    NestResultsSummary, NestingError, NoDB_Prompt, NoJsonData, NoOpenGL, NoRM, OPTIONS, Out_Of_Date, PARTS,
    PRIORITY, PRODUCT_NAME_CAM, PRO_FEATURE, Part, PartFailedToInsert, PartTypes, PartsAndQty,
    Passwords_do_not_match, Pick_a_column_from_the, PipeParts, PlaceSearchHere, PlanYourNest, Progress_,
    Progress_tp, PromptClear, Property, PrxUpdate, PrxUpdateAutomaticCheck, PrxUpdateAvailable, PrxUpdateCancel,
    PrxUpdateCancelDownload, PrxUpdateChecking, PrxUpdateCurrentVersion, PrxUpdateDownloadComplete,
    PrxUpdateDownloadUpdate, PrxUpdateDownloaded, PrxUpdateDownloading, PrxUpdateError, PrxUpdateInstall,
    PrxUpdateInstallUpdate, PrxUpdateIsLatest, PrxUpdateLatestVersion, PrxUpdateReady, PrxUpdateReadyNotification,
    QUANTITY, Question_ReallyQuit, RAW_MATERIAL, RESET_ROUTES, RESET_ROUTES_MSG, Rack, Raw_Material,
    Raw_Mtl_Thickness, Raw_material_name_cannot_be_blank, Refresh, Refusing_to_use_root_sql_account,
    RemoveInProgress, ReportKind, RequiresLicense, SEARCH, SEmpty, SHEET, SHEETS_DISP, SNested, SORT_BY,
    SQL_Server_tp, SURFACE, Save, SelectAllParts, SelectPart, SetupNestJob, SetupPartQuantities, SheetQty, Solo,
    Standby, Surface_Treatment, TClamps, TEstNestedQ, THICKNESS, TInCuttingQ, TNextMonthQ, TREATMENT, TRunQLabel,
    TSheetMrgLabel, TURRETS, TX_NEUM, This_is_already_used, ToMake, TotalCount, TotalLayoutQty, TotalToMake,
    Twinline, Uncommit, UnsupportedCmd, UserCheckout, User_for_db_server, Username, WIDTH, Warning, ZOOM, _Add,
    _Close, _LogoutComment, _Maximize, _Minimize, _ParInLyts, _PartNeedQty, _PartStatus, _PartsAvail, _PartsToCut,
    /// <summary>
    /// cancel is not the same member as Cancel near the top of the list; which value a caller gets
    /// depends only on the exact spelling used.
    /// </summary>
    _PasswordChanged, _Quantity, _Results, _UsrAdd, cancel, group, include, parts,
    Errors, Mark, PONumber, QtyNeeded, Rotate, Status, add_first_user, add_user, bad_password, edit_user,
    email_invalid, enter_login, exit_dradetor, login_duplicate, login_missing, login_title, metacam_missing,
    no_login, quit_question, set_password, title_chpasswd, title_login_admin, title_login_existing,
    title_login_self,
    JobStatus, Length, Mass, NestsToRepack, Note, OKToNest, PartsToNest, Profile, QtyToNest,
    CantAddMCAM_fmt1, EditSplShapes_title, Hits, MCAMFolder, MCAMFolders_title, NoOfCopies, Offset, PartsCount,
    ToolCompLyr, ToolIndex, ToolIndex_false, ToolIndex_true, TotalArea, TurretData_title, Usage,
    NewLayout, SplitLayoutDialogNote, _Code, _HasActiveLayouts, _InvalidFilePathChars, _MustBeAbsolutePath, _Tech,
    _inbox, _outbox,
    SelectMachine,
    ActiveConfig, AdditionalSettings, CustomField, CustomFieldMapping, CustomFields, CustomParameter, CustomProperty,
    DemoMsg, FeasibilityTitle, FileStatus, InvalidFileName, KExpireOn, KFennozaCopyright, KVersionInfo,
    MultiConfigExport, PXField, PXMaterial, PXMaterialMapping, ThicknessTolerance,
    In, Action, Item, Duration, TasksQ, Since, WatchRestart, WatchCreated, WatchRestored, MsgWatchChanged, MsgWatchStarted,
    // The main program's page, details and admin texts.
    ANYTEXT, Area, BBox, Client, ClientRef, Copy, CopyCount, CustomerID, Derived, Derived0, DerivedTrue, Dirty, Error,
    ErrorDetail, EstCutTime, General, HitCount, IsUserEdited, JobReference, KindOfParts, LTT, LastEdited, Leads,
    LytState, MachName, MaxBend, MiscFields, Mounts, NEWNAME, NestSize, NestStatus, Nestings, PartArea, PartCount,
    PartList, Pierces, ProgID, RMaterial, RemnantArea, Remnants, Rmtl, S_PartsPerMachinePass, Setups, SheetID,
    SheetMargins, Size2D, Size3D, SlugArea, Tool, Tools, UI_ItemDetails_Job, UI_ItemDetails_Lyts,
    UI_ItemDetails_Parts, UI_ItemDetails_Pcs, UI_ItemProps_Author, UI_ItemProps_Comments, UI_ItemProps_Created,
    UI_ItemProps_Customer, UI_ItemProps_Date, UI_ItemProps_FromDate, UI_ItemProps_JobNr, UI_ItemProps_JobRef,
    UI_ItemProps_NrItems, UI_ItemProps_NrPackages, UI_ItemProps_NrParts, UI_ItemProps_NrPcs, UI_ItemProps_Parts,
    UI_ItemProps_ProcessTime, UI_ItemProps_ToDate, UI_Job_NrGrpQty, UI_Job_NrSheets, UI_Job_PartGrpQty, UI_Locked,
    UI_PartQty, UI_Sheets, UniqueCmpSheets, UniqueJobs, UniqueNotCmpSheets, Unknown, UserEdit, Workpiece,
    strAreYouSure, strAskReplace, strAskReplacePart, strAskReplaceParts, strBackingUp, strFennozaSetup, strLicense,
    strRestartReq, strRestoreDBQ, strRestoreStarted, strRestoringDB, SheetName, Program, Process, MachineID, Active,
    /// <summary>
    /// These are the last implicitly numbered members, so new identifiers added after PKG_Name and
    /// before None leave every existing value unchanged.
    /// </summary>
    TOTAL_AVAILABLE, TOTAL_TO_PREPARE, TOTAL_TO_END, CLOSE, JOBS, QTY, PKG_Name,
    /// <summary>
    /// None adds no new value: it is another name for 0, so Str.None == Str.Nil is true, and
    /// ToString on 0 is not guaranteed to return one particular name of the two. Keeping it last
    /// keeps it from disturbing the count; an implicit member placed after it would get 1 and
    /// collide with Yes.
    /// </summary>
    None = Nil,
}
/// <summary>
/// Predefined unicode characters used in the app.
/// </summary>
/// <remarks>Sym is <b>not</b> an enumeration, because most members of it will be used in range where an *explict* conversion will be needed. 
/// Besides, to make users push all these symbols into a resx file will be a *torture*.</remarks>
public static class Sym
{
    /// <summary>
    /// Every field is a const char, so the compiler copies the value into each place it is used; a
    /// changed symbol only reaches code that is recompiled against the new value.
    /// </summary>
    public const char Bullet = '•'; // Bullet HTML entity, 0x2022,  courier new has it.
    /// <summary>
    /// A char holds one UTF-16 code unit, so only characters up to U+FFFF can be stored in these
    /// constants; every symbol in this class is within that range.
    /// </summary>
    public const char BlackCircle = '●'; // 0x25CF
    public const char SqButllet = '▪'; //0x25AA
    public const char WhiteBullet = '◦';// 0x25E6
    public const char Copyright = '©'; // 0xA9
    /// <summary>
    /// Degree is U+00B0, and Ellipsis below it is U+2026, a single character that takes the place
    /// of three separate dots.
    /// </summary>
    public const char Degree = '°';
    public const char Ellipsis = '…';
    /// <summary>
    /// Box, ExBox and TickBox are U+2610, U+2612 and U+2611, so the checked forms are not in code
    /// point order.
    /// </summary>
    public const char Box = '☐';
    public const char ExBox = '☒';
    public const char TickBox = '☑';
    /// <summary>
    /// Tick (U+2713) and TickBold (U+2714) are separate characters; swapping one for the other
    /// changes any ordinal comparison or search that uses them.
    /// </summary>
    public const char Tick = '✓';
    public const char TickBold = '✔';
    /// <summary>
    /// Mult is U+00D7, the multiplication sign, distinct from the letter x and from ExMult
    /// (U+2715).
    /// </summary>
    public const char Mult = '×';
    public const char ExMult = '✕';
    /// <summary>
    /// Cross is U+2717 and ExCross U+2718, the heavier form of the same ballot mark.
    /// </summary>
    public const char Cross = '✗';
    public const char ExCross = '✘';
    /// <summary>
    /// The four dash-like characters differ in code point: Dash U+2012, NDash U+2013, MDash U+2014
    /// and Minus U+2212; ordinal comparison treats them as different from each other and from the
    /// ASCII hyphen '-'.
    /// </summary>
    public const char Dash = '‒';
    public const char NDash = '–';
    public const char MDash = '—';
    public const char Minus = '−';
    /// <summary>
    /// The arrows occupy U+2190 to U+2193 in left, up, right, down order.
    /// </summary>
    public const char LeftArrow = '←';
    public const char UpArrow = '↑';
    public const char RightArrow = '→';
    public const char DownArrow = '↓';
    /// <summary>
    /// Restart is U+27F2, an anticlockwise gapped circle arrow.
    /// </summary>
    public const char Restart = '⟲';
    /// <summary>
    /// SortUp (U+25B4) and SortDown (U+25BE) are small triangles, narrower than the full-size
    /// arrows above.
    /// </summary>
    public const char SortUp = '▴';
    public const char SortDown = '▾';
    /// <summary>
    /// Star (U+2605) is the filled form and WhiteStar (U+2606) the outlined one.
    /// </summary>
    public const char Star = '★';
    public const char WhiteStar = '☆';
    /// <summary>
    /// Clock is U+231A and SandClock U+231B.
    /// </summary>
    public const char Clock = '⌚';
    public const char SandClock = '⌛';
    /// <summary>
    /// Zigzag is U+21AF, a downward zigzag arrow.
    /// </summary>
    public const char Zigzag = '↯';
    /// <summary>
    /// RemnantAdded is U+25E8, a square whose right half is filled.
    /// </summary>
    public const char RemnantAdded = '◨';
} // Sym
