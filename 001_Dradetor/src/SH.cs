using System;
using System.Linq;

namespace Dradetor
{
    /// <summary>
    /// Sheaf keys wired up for binary and search (not text sheaves) 
    /// </summary>
    public enum SH : ushort
    {
        // system keys
        Nil = 0,
        /// <summary>
        /// Nil and SubSheaf are pinned. Every later key numbers on implicitly from 2, starting with
        /// Language. The [Feature] and [Length] attributes do not affect numbering. Inserting,
        /// removing or reordering a key shifts every later value, so new keys belong only at the
        /// end. The type is ushort, which caps the total at 65535.
        /// </summary>
        SubSheaf = 1,

        //Application
        Language,
        Unit,
        UIDecimals,
        IODecimals,
        CmdBarCaption,
        RecentMatl,
        RecentThickness,
        JobStatusLabel,
        EnableDwgColors,
        ShowLayoutPriorityAndDue,
        ShowDurationInTimeSpan,
        ToolingGroup,

        //Web Services
        ValdanoAnalyticsOn,
        Analytics,

        //Flat Output
        FlatDestination, FlatUnit, MaterialKeys, RevisionKeys, ThicknessKeys, PartNameKeys,
        SaveFlat, NormalizeFlat, [Length]NormalizationThreshold, ThicknessFudge, DXFUnit, DefaultMaterial,
        FlatFormat,

        //Bends
        [Feature(EFeature.Unfolding)]IdentifySplShapes,
        ShapeIdentificationDelta,
        BendDestination, SaveBendFX, SaveBendReports, ShowRMInReports,

        //Mark & Toolings
        ApplyFlatCorrection,
        RetainLegacyTooling,

        //Cuts
        CutDestination,
        SaveCutTooling,

        //Outputs
        OutputToolingAnimation,

        //MetaCAM
        MapRawMaterialToMCAMMetal, DMMConfigTarget, MetaCAMSyncItems,
        UnpunchedSegmentTolerance, EnableQuestNesting, ProgramNumberRange, SubProgramRange, UseCADDXFInMetaCAM,
        NCCodeIDRange,

        //Import
        [Feature(EFeature.Watch)] EnableLiveFolder, WatchLocation, WatchRecursive, AfterImport, MoveTarget,
        [Feature(EFeature.SpreadsheetImports)]EnableSpreadsheetImport, [Feature(EFeature.SpreadsheetImports)]AbortJobImportOnError, FailedTarget,
        [Feature(EFeature.EMails)]EnableEmailNotification, EMailAddresses, SendMessagesInBatch, SendToolingAnimation,
        SMTPServer, UseSSL, ServerNeedsAuthentication, AccountName, Password, PortNumber, UseOnlyOneEngineForImportTasks, EnablePreImportTools,
        UseMMFThumbnailsForFlats, ReimportOnCADUpgrade,

        //Sheet & NC Outputs
        SaveSheetNC,
        SaveLayoutFile,
        OutputLayoutSimulation,
        NCDestination,

        //Nesting
        MixPartsFromMultipleJobs,
        MaxJobsToIntermix,
        AutoReleasePackingCutoff,
        SuppressAutoRelease,
        AutoReleaseDueCutoff,
        InteractiveSheetnamePrefix,
        [Feature(EFeature.Inventory)] UpdateSheetInventory,
        [Feature(EFeature.Inventory)] AutoRemnant,
        AutoRefreshDirtyLayouts,
        [Feature(EFeature.Workflow)] UsePullWorkflow,
        NestsPerMachine, MaxSheetsPerNest, BendProgramsPerMachine,

        // Database Keys
        AutoCompleteWorkOnOutputDelete,
        SpreadsheetPartsLookupDir,
        RecursivePartsLookup,
        MaterialAsRawMaterial,
        SavePartDetailsInPartCSV,
        CreateBlankPart,
        HideJobOverview,
        AutoTwinline,
        HideUnitDisplay,
        ExportJobCompletionCSV,
        [Feature(EFeature.SpreadsheetImports)] SpreadsheetImportOption,
        IgnoreDeleteLayoutOuputs,

        //Text marking
        ApplyTextMarking,

        // Report output
        ReportFormat,
        JobReportsExportPath,
        ShowLayoutImages,
        ShowPartImages,
        AddLayoutReport,
        EnableLabelReports,
        LabelSize,
        LabelInBarcode,
        LabelInQRCode,

        //Tool Settings
        BridgeGap,
        SheetMargin,
        NoSheetSlice,
        SheetClamps,
        MachineID,
        SheafSettings,
        RawMaterial,
        RMCustomization,
        BendCorrection,
        BendCalculation,
        // The folders the factory settings editor picks for model analysis (MCAMFolderPickerDlg).
        ModelAnalysisDirs,
        Invalid = ushort.MaxValue,
    }

    /// <summary>
    /// Signed Display Naming Method
    /// </summary>
    public enum SIGDN : uint
    {
        /// <summary>SIGDN_NORMALDISPLAY SIGDN_NORMALDISPLAY combined with File System Path.
        /// If no path, display name for absolute parsing to be used, which is always a valid fallback.
        /// </summary>
        NormalDisplay = 0x0,

        /// <summary>SIGDN_PARENTRELATIVEPARSING Good for parsing display names relative to a parent.
        /// If no parent, display name for desktop absolute parsing to be used.
        /// Note that this API guarantees round trip; that is,
        /// the same IShellItem can be re-created from the display name via a call to SHCreateItemFromParsingName()
        /// where parent is the immediate parent to this one. Another round trip case is SIGDN_DESKTOPABSOLUTEPARSING.
        /// </summary>
        ParentRelativeParsing = 0x80018001,

        /// <summary>SIGDN_PARENTRELATIVEFORADDRESSBAR Very friendly parent relative display name which matches
        ///the Address bar for the given folder if you navigate to that item.
        ///If you where to take this display name and navigate the Address bar, the folder would appear with both the create
        ///and close button pressed (toggled in), which is something that can not be done programmatically.
        ///While the display name matches the Address Bar, this display name CANNOT round trip and thus does not support
        ///calling SHCreateItemFromParsingName() to recreate the item. If no parent, display name for desktop absolute parsing
        ///is to be used, which is a valid fallback.
        ///</summary>
        ParentRelativeForAddressbar = 0x8001c001,

        /// <summary>SIGDN_DESKTOPABSOLUTEPARSING Good for parsing absolute paths (can also be used to call SHGetKnownFolderIDList()).
        /// Note that this API guarantees round trip; that is,
        /// the same IShellItem can be re-created from the display name via a call to SHCreateItemFromParsingName()
        /// where parent is NULL. Another round trip case is SIGDN_PARENTRELATIVEPARSING.
        /// </summary>
        DesktopAbsoluteParsing = 0x80028000,

        /// <summary>SIGDN_PARENTRELATIVEEDITING Good for Elements rename UI. Round trip safe where supported. First chance display name. Ideal for editing the name in a rename UI.</summary>
        ParentRelativeEditing = 0x80031001,

        /// <summary>SIGDN_DESKTOPABSOLUTEEDITING (to be avoided if possible) Good for writing to .ini/.inf files (we should really write out on an item basis based on relative IDLs).
        /// Note that this API guarantees round trip; that is,
        /// the same IShellItem can be re-created from the display name via a call to SHCreateItemFromParsingName()
        /// where parent is NULL (desktop). Another round trip case is SIGDN_PARENTRELATIVEPARSING.
        /// </summary>
        DesktopAbsoluteEditing = 0x8004c000,

        /// <summary>SIGDN_FILESYSPATH. Via SHGetNameFromIDList(); returns a file-system path relative to the desktop
        /// which produced this child shell item; absolute only if the item has no hierarchy, but some file system path.
        /// If there is no file system representation, then this will fail. This can also be useful for determining if
        /// one given IShellItem is a parent of another, if there is a common/known root.
        /// If CGetItem has no file-system item representation defined, returns fail.
        /// </summary>
        FileSysPath = 0x80058000,

        /// <summary>SIGDN_URL. Via CoInternetParseUrl; returns a URL-encoded URL (af\b.txt appears as file://af/b). Can fail.</summary>
        Url = 0x80068000
    };

    /// <summary>
    /// IShellIcon and IShellIconOverlay flags
    /// </summary>
    [Flags]
    public enum ShellIconFlags
    {
        /// <summary>
        /// Values are bit flags and combine by OR.
        /// </summary>
        OpenIcon = 2,

        /// <summary>Return the index for the overlay icon. The calling application must call ExtractIconEx to retrieve the
        /// handle of the icon. </summary>
        OverlayIndex = 0x00000040,
    }

    /// <summary>
    /// Shell icon size type
    /// </summary>
    public enum ShellIconType
    {
        /// <summary>
        /// The values are not in declaration order: SmallIcon is 1 and ShellIcon is 4. Each keeps
        /// its own explicit number.
        /// </summary>
        LargeIcon = 0,

        ShellIcon = 4,

        SmallIcon = 1,
    }
}
