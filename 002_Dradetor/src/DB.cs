using System;

namespace Dradetor
{
    /// <summary>
    /// Bit 6 is held by Unused1 and bit 7 is unnamed. The combined values below are masks built
    /// from the single bits.
    /// </summary>
    [Flags]
    public enum EPermit : ulong
    {
        None = 0,
        EditSite = 1 << 0,          // can edit permissions
        EditFactoryData = 1 << 1,   // edit factory data - materials, tools, etc
        EditDoc = 1 << 2,	        // add and edit parts, assys, jobs, etc
        EditCAD = 1 << 3,	        // add and edit parts, assys, etc
        EditJob = 1 << 4,	        // add, edit and remove jobs
        EditCAM = 1 << 5,	        // add, edit and remove jobs, etc
        Unused1 = 1 << 6,           // old CreateDoc bit - available for reuse
        EditSheetDb = 1 << 8,       // edit stocksheet DB rows
        Schedule = 1 << 9,          // make appointments
        RunMachine = 1 << 10,       // setup and run machines
        DoQuote = 1 << 11,          // import orders and quote
        /// <summary>
        /// All 64 bits are set, so ALL also includes every unnamed bit. ADMIN clears bit 0 only,
        /// and PROGRAMMER clears bits 0 and 1.
        /// </summary>
        ALL = 0xFFFFFFFFFFFFFFFF,
        ADMIN = ALL ^ EditSite,
        EDIT = EditSite | EditDoc | EditCAD | EditJob | EditCAM,
        PROGRAMMER = ALL ^ (EditSite | EditFactoryData),
        /// <summary>
        /// Bits 8, 9 and 10 are EditSheetDb, Schedule and RunMachine, so OPERATOR is exactly those
        /// three.
        /// </summary>
        OPERATOR = RunMachine | (1 << 8) | (1 << 9) | (1 << 10),
        SALESREP = DoQuote | EditJob,
        PLANNER = DoQuote | Schedule | EditSheetDb | EditJob,
        EDIT_CADCAM = EditCAD | EditCAM,
        Admin = ADMIN,
        Edit = EDIT,
        DB_Admin = EditSite,
        Installs = EditSite,
        DB_Write = EditDoc,
        Rename = EditDoc,
        DradetorSettings = EditFactoryData,
        EditParts = EditDoc, Editing = EDIT, Security = EditSite, USER_ADMIN = EditSite,
    }
    
    /// <summary>
    /// These values denote the kind of object being provided by Query operation.
    /// </summary>
    public enum P : short
    {
        /// <summary>
        /// Kinds are grouped by range: the 1000s are documents, the 5000s cache tables, and 10_000
        /// and up helper tables.
        /// </summary>
        Any = 0,
        Vars = 1,
        Folder = 2,

        Document = 1000,
        Part = 1001,
        Job,
        Layout,
        Assy,
        Component,
        Settings,

        // Active cache tables only
        Tooling = 5000,
        BendTooling,
        CutTooling,
        JobItem,
        AssyItem,
        BOMItem,
        LytPart,
        Garnish,

        // Helper tables
        Content = 10_000,
        Blob,
        DocRev,
        Checkout,
        ContentHash,
        MiscQ,
        FallbackQ,
        /// <summary>
        /// FallbackQ is 10_006. UsedTool restarts at 10_100, so BendMount is 10_101 and Remnant
        /// 10_107.
        /// </summary>
        UsedTool = 10_100,
        BendMount,
        User,
        Sheet,
        Customer,
        Work,
        WorkLog,
        Remnant,
        Setting = Settings,
        Default = Part,
        HashReference = ContentHash,
        Lyt = Layout,
        B = BendTooling,
        C = CutTooling,

        // Kinds of events only (no table): a job's items changed, in a static-nest job, and the
        // cut toolings' view of the LTT pages.
        Common = 20_000,
        SNCommon,
        Topsolid,
        ASSEMBLY_METAL = 20003, IoT = 20004, Module = 20005,
    }

    public enum ETableKind
    {
        Default = 0,
        ShardedList = 1,
        View = 2,
        System = 3,
        Done = 4,
    }

    public enum ECodeLabel
    {
        None = 0,
        PartName = 1,
        PONumber = 2,
        OrderNumber = 3,
    }

    /// <summary>
    /// Bits 3 to 7 are unassigned between Engine and Programmer.
    /// </summary>
    [Flags]
    public enum ERole : long
    {
        Nil = 0,
        SiteAdmin = 1 << 0,
        Admin = 1 << 1,	            // all but 'dev' actions
        Engine = 1 << 2,

        Programmer = 1 << 8,	        // maintains factory data
        Planner = 1 << 9,		        // prepares jobs
        SalesRep = 1 << 10,	        // import, estimate & submit jobs
        Operator = 1 << 11,	        // run machines,
        None = Nil,
        SysAdmin = SiteAdmin,
        Supervisor = 1 << 12,
        User = 1 << 13,
        Inspection = 1 << 14,
        Config = 1 << 15,
        Display = 1 << 16,
        ADMIN = Admin, GUEST = 1L<<17, LICENSE = 1L<<18, NONE = None, ORBITER_ALPHA = 1L<<19, SALES = SalesRep,
        STAFF = User,
    }

    [Flags]
    public enum EFeature : ulong
    {
        None = 0,
        Core = 1 << 0,
        Cutting = 1 << 1,
        Bending = 1 << 2,
        Watch = 1 << 3,

        Jobs = 1 << 4,
        Kitting = 1 << 5,
        Demo = 1 << 6,

        // BIT ENCODE.  do not change
        JobPro = 1 << 7,
        SheetPro = 1 << 8,
        CAMPro = 1 << 9,
        AllFeatures = 1 << 10,

        Orders = 1 << 11,

        /// <summary>
        /// ALL leaves out Core and AllFeatures. Its value is 0xBFE (bits 1 to 9 and 11).
        /// </summary>
        ALL = Cutting | Bending | Watch | Jobs | Kitting | Demo | JobPro | SheetPro | CAMPro | Orders,
        Cut = Cutting,
        Bend = Bending,
        Kit = Kitting,
        JobManage = Jobs,
        Inventory = SheetPro,
        Nesting = 1 << 12,
        Unfolding = 1 << 13,
        Workflow = 1 << 14,
        EMails = 1 << 15,
        SpreadsheetImports = 1 << 16,
    }
}
