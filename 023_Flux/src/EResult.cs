namespace Flux
{
    /// <summary>
    /// Values are grouped by hundreds per subsystem: 1xx prerequisites, 2xx bending, 3xx setup, 4xx
    /// conversion, 5xx folding, 6xx laser, 7xx offline setting, 8xx machining.
    /// </summary>
    public enum EResult
    {
        OK = 0,                     // no errors
        InternalError = 1,          // generic internal error
        CodingError = 2,            // not-yet-implemented or unusable error
        /// <summary>
        /// TurnedOff reports a disabled step, so callers that test only for OK will treat it as a
        /// failure.
        /// </summary>
        TurnedOff = 3,              // informative, not an error per se;
        NoSolution = 4,
        FileNotFound = 5,
        InvalidFile = 6,
        NoLicense = 7,
        NullArgument = 8,           // something important wasn't provided
        InvalidStream = 9,          // expected different stream
        IOError = 10,               // file w/ invalid file name, or read/write error
        BadFilename = 11,           // invalid file name
        Cancelled = 12,             // user cancelled the operation
        Cancel = Cancelled,
        NoMachines = 13,            // no machine table is accepted

        // prerequisites for operations
        NeedModel = 101,            // primary CAD part needed
        NotSheetMetalModel = 102,   // model is not a sheet metal model

        /// <summary>
        /// Numbers are persisted or compared, so the results that are returned keep their values.
        /// This one, which nothing returns, takes the first value free here and in Flux.API's
        /// EResult, so it is not taken for NotSheetMetalModel.
        /// </summary>
        NeedBendTech = 107,
        NeedCutTech = 103,          // no CutTech tech was supplied
        NeedDrawing = 104,          // drawing needed is absent
        IsAssembly = 105,           // model is an assembly

        // bending-related errors
        NeedOneOuterContour = 201,  // outer contour needed and not found
        InvalidBendline = 202,      // bend line must be straight & entirely on sheet (bend region if any)
        NoBendlines = 203,          // no bends were found
        InvalidTopology = 204,      // bad arrangement of bends found
        FoldFailed = 205,           // sheet metal folding failed
        BendsOverlapping = 206,     // two bends overlap, or are too close together

        MatlNotAssigned = 207,      // no material was assigned
        ThicknessNotSet = 208,      // material lacks a valid thickness

        // setup-related errors
        NoBaseplane = 301,          // no suitable basebend plane found
        ModelHasLoops = 302,        // part must not have any loops
        ModelDisjoint = 303,        // part must be contiguous
        ToolHeightsDifferent = 304, // tools in same setup have different heights
        SetupTooWide = 305,         // setup - tool table too wide
        ToolInventoryInsufficient = 306, // tool inventory - Not enough dies or punches
        PartToolCollision = 307,    // part - tool collision
        TouchStrokesDifferent = 308, // Touch strokes are different
        NeedSameMachine = 309,      // Need same machine
        PartTooComplex = 310,       // simulator can't handle
        NoValidBends = 311,         // no valid bends

        // other conversion errors
        NeedSurfaceModel = 401,     // no surface model to work with
        CantConvertToSheetMetal = 402,  // can't relate 2 faces as a fold feature
        PartTooThick = 403,
        NoBendSurfacesFound = 404,  // no bend surface found
        PartTooThin = 405,          // thinner than allowed (defined by the operation)
        PartTooSmall = 406,         // smaller than allowed (defined by the operation)

        // folding-related errors
        NeedFoldTech = 501,         // no FoldingTech was supplied
        InvalidSequence = 502,
        NoRobotConfigured = 503,    // robot tool(s) not provided
        /// <summary>
        /// PartTooBig is kept so stored codes still parse.
        /// </summary>
        PartTooBig = 504,           // part too big for selected tooling & orientation; obsolete

        // laser cutting sim errors
        NoLaserPage = 601,          // no Laser page
        InvalidLayout = 602,        // can't convert layout, due to contour topology or sim limitations

        // Bend-finish - offline setting simulation
        NoGripper = 701,            // no gripper or invalid gripper
        MultipleSetups = 702,       // unsupported multiple setups for offline setting simulation
        SkippedBends = 703,
        BendsWithoutSetups = 704,   // Bends are not all covered by setups.
        UnsupportedBumping = 705,

        // trump3d
        NeedSolidShell = 801,       // no solid model for machining
        NotTrimModel = 802,

        // unattended bend jobs
        NoMCLicense = 901,          // no licence for the machine
    }
}
