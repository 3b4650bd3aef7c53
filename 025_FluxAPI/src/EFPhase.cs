namespace Flux.API
{
    /// <summary>
    /// No explicit values apart from Insert = 0: each member is its position in the list, so
    /// inserting or reordering members shifts every later value and breaks anything stored
    /// numerically; append new phases just before ManualAxisMoveLast.
    /// </summary>
    public enum EFPhase
    {
        Insert = 0,         // Basic gripper's open-rock-close-back insertion behavior, may optionally mute/pinch/pause
        Recenter,           // Gripper is rocked due to centering (e.g. PreC31?) while remaining tight onto part
        Insert0,            // Gripper is backed off web a little to ease thin/flexible parts inside BG sled

        GripperGrip,        // Gripper closes onto web
        GripperBackForGaugeRetract, // For 2023.0 ProPanel system with Opti-Back-Gauge (i.e. K1R, K1S)
        GripperOutAfterCentering, // For 2023.0 ProPanel WorkCenter w/ HexaDock gantry fixture (i.e. CELL60ME-WC)
        BGRetract,          // Back Gauge carriage move to return home
        SplitJaw,           // Open split jaw to allow some spring in part
        PackJaw,            // Open split jaw during fullpack to avoid dragging
        FullPack,           // Pack entire part against web

        PackForHem,         // Part is pushed back to be pressed (e.g. stuffed in a small jaw)
        UnpackAfterHem,     // Hemmed part is pulled back out (e.g. from small jaw area)

        GripInFor7KBG,

        GripInToFolding,    // One-sided hard-folding or refolding fold move (e.g. C50 via gantry, Folder system with S28) 

        HornRetract,        // Folder Horn is retracted before bending starts
        HornRetractENWIn,   // For 7:SwivelGantry or 7:HorizontalSwivel configurations
        HornExtend,         // Folder Horn is extended (e.g. ready to Fold)
        HornExtendENWIn,    // For 7:SwivelGantry or 7:HorizontalSwivel configurations

        JawClamp,           // Upper jaw is clamped to lower jaw (e.g. P50:JawRotate0, 7:HemmingFolder)
        BladeRetractPreZBW, // Flat bladed folder is retracted before bend to switch tooling hands

        BladeBeforeENWRadius, // e.g. P50:JawRotate0
        BackForZBWEngage,
        ZBWBladeSlideEngage,  // Flat blade slides laterally to engage part under ZBW Beam, exports  X<future_span_coordinate>  via P-expr extrusion
        ForwardAfterZBWEngage,
        ZBWBladeSlideReposition, // Move flat blade back out of the way to rotate
        BladeHome,
        BackForZBWDisengage,
        ZBWBladeSlideDisengage, // Flat blade slides laterally to clear part under ZBW Beam, exports  X<future_span_coordinate>  via P-expr extrusion
        ForwardAfterZBWDisengage,

        PartBladeAvoid,

        // For 7:SwivelGantry, 7:HorizontalSwivel, 7:HemmingRobot configurations
        ENWInForPrebend,    // End Work goes forward, generally moving away from part, to make room for blade
        ENWBackAfterPrebend, // Return End Work back to normal, subsequent blade contact will be avoidance by matl thickness
        ENWPrebend,         // New explicit "User" phase, used for hemming programs to fold single layer home (by moving End Work)

        BladeTouch,
        Fold,               // Sideways blade contributes to bending the part more 
        BladeTouchResetAirgap,
        FoldResetAirgap,    // Horn retracts to maintain airgap while blade presses part to fold it

        OtherBladeTouch,

        BladeTouchXFeed,    // Hemming XYCX final setup folds then laterally feeds new part, no explicit return phase used
        GripperIn2,         // Ergo (side end working) gripper to re-grip part such that BG support does not block folding

        PrepareForACB,      // Monitor gripper position and vapor log commands this point as datums for ACB consideration
        BeginACB,           // Start capturing images, laser commands will be called out from this point w/LASPOS waymarks
        ScanACB,            // Actual AC motions to capture images
        EndACB,             // Stop capturing images, subsequent laser commands will be considered part of drawing
        ReturnAfterACB,     // Additional motion after scan ACB

        FoldAfterACB,       // Folds that follow ACB depend on ACB results to accommodate fold opportunity
        FoldSecondHalf,     // Hemming fold for 90 degree "top" part (e.g. XYCX can only fold 135d, rest follows after decompression)
        FoldSecondHalfXFeed, // Hemming fold for 90 degree "top" part, then laterally feed part

        OtherBladeRetract,  // Ergo hemming pincer hands can be used from left or right, so remote one often needs to retract

        BladeRetractXFeed,  // Traverse folding XYCX blade retract, then laterally feed part to re-position for next pass step
        BladeRetract,
        BladeRetractResetAirgap, // flatFolder's horn has move out to decrease airgap, now it move back to maintain airgap before bend start
        BladeLiftAfterBend, // Generally to avoid impeding subsequent forward move of End Work, helps vapor log readability

        GripInToClearJaw,   // Basic over/under-folding gripper advance, tucking down to pass inside height of JawClampGap
        JawOpenExtractRoute, //2024.0 88vhz----For over/under-folding gripper need away first then vertically extract out

        //Python V2020
        Extricate,        	//extricate later , after bend. 
        Extricate1,
        Extricate2,
        Extricate3,
        Extricate4,
        Extricate5,
        Extricate6,
        Extricate7,

        GripInAtSideEnd,    // Ppender's move to present part at side-end of die after ungrip, e.g. for bottoming or standing heel hem
        GripInToAllowJawUngrip, // Advance Ppender to partially extract part from die to get clear of jaw
        JawUngrip,			// Jaw opens a little after it has been clamped shut, to allow regripping
        JawUngripBladeFixed, // Jaw opens a little after folding blade closes shut, to allow regripping
        JawRegrip,			// Jaw has been partially open, now it closes 

        JawOpen,            // Jaw opens fully to give Pincer clearence
        JawOpenBladeFixed,  // Jaw opens fully to give Pincer clearence, where the blade are fixed. it's needed because of collision checking on simulation side
        JawOpenManualExtract, // Jaw opens fully to give Operator clearence
        JawOpen3,           // Same as JawOpen but with fewer speed limits
        JawToHemOpen,       // Split jaw HEM moving to LowerJaw in HOME

        JawOpenAfterHem,    // Split jaw opens fully to give Pincer clearence
        GripInAfterHeelHem, // Ppender moves towards machine to allow heel-hem clamp able to seat part in Lower Jaw
        JawCloseAfterHeelHem, // Heel-Hem Jaw tip closes what it can (depends on geometry of part)
        GripOutForHem,      // 2D hemmers go home briefly to avoid jaw collisions during lateral repositioning
        JawToHemTouch,      // Jaw comes back in to get ready to pinch part between it and Lower Jaw
        GripInToHeelHem,
        JawToHemClose,      // Jaw and part pinch...

        GripperLift,        // Set end working down so pincer can be extracted under part
        GripperOut,         // After Gripper Lift, pincer is moved away from centerline
        GripperOut3,        // Same as GripperOut but with fewer speed limits
        ManualExtract,      // Notify operator to extract part by hand

        PartRotate,			// Part Manipulator sets up orientation as needed for next step
        PartRotateKB40Center, // Rotate at the center between left and right KB40 for later unloading
        PrepareForRotate,	// Alternate implementation for transferring extra-ball-screw adjustments
        PartOverturn,		// Folding tool disengages spring end work part and rotate part orientation

        ExternalBend,		// Place part in external ABB robot cell for bending in the machine tool

        GripInForENWIn,     // New IN for ENW to reduce risk of grinding the part during EnwIn move
        JawOpenForENWIn,    // P50 open jaw for ENW IN to reduce risk of ENW grinding the part in JawRotate0
        JawOpenForPack,     // Hemming jaws open to allow vigorous pack against fixed ENW blade
        JawOpenForNewCore,  // New jaw core
        JawOpenForENWOut,   // New jaw behavior for Backgauge+Folder region
        EngageENW,          // New blade that slides laterally under part
        JawCloseAfterEngageENW, // New blade that slides laterally under part
        DisengageENW,       // Back off ENW blade to subsequently move jaw
        TmpDisengageENW,    // Back off ENW blade to subsequently move jaw, then back on after muting for Gauge Retract
        ReengageENW,        // For refolds, like TmpDisengage but without the gauge retract
        JawOpenForTmpENWOut, // Temporarily open/close jaw for Z300 collision avoidance
        JawOpenForTmpENWIn,

        ManualExtract2,     // Notify operator to extract part by hand, but not mid-bend

        RearPlierGrip,      // For flipping part in lasercutting machine
        RearPlierMove,      // For flipping part in lasercutting machine
        RearPlierUngrip,    // For flipping part in lasercutting machine

        RotateSide0,        // First of two 2023.0 side rotations in hexadock
        UnloadAfterRotate,  // Move to start the remote unloading process
        BackUnload,         // 2R Hexadock remote unloading moves

        GripperSink, // part slightly sink to avoid collision with pre-c and extra pivot when bend and do dock in opti-dock gauging system.

        InsertKB40,

        RecenterHem,        // 2R joystick pin control, to fine tune center position of part, facilitates hemming
        BGRetractHem,       // Special retract for 2R short BGs to make room for hemmer
        UnloadKB40Lane,     // two KB40 unload lanes in 2R and X

        Dummy,		        // Aggregate, sets mechanical setup parameters, does not move system
        
        //Mechatronics curve

        ErgoCentering, // first made for X SFC, to slightly tilt end work to move forward automatically by the blade when press the part.

        /// <summary>
        /// Still takes a slot in the sequence, so removing it would shift every value after it.
        /// </summary>
        [System.Obsolete("Use phases ManualAxisMove1 to the one before ManualAxisMoveLast")]
        ManualAxisMove,     // User is manually moving a given axis, due to thrust limits maximum displacement
        /// <summary>
        /// ManualAxisMove1 through ManualAxisMove20 are a contiguous run ending before
        /// ManualAxisMoveLast, so a range check over them only works while the order is kept.
        /// </summary>
        ManualAxisMove1,    // User is manually moving a given axis, due to thrust limits maximum displacement
        ManualAxisMove2,    // User is manually moving a given axis, due to thrust limits maximum displacement
        ManualAxisMove3,    // User is manually moving a given axis, due to thrust limits maximum displacement
        ManualAxisMove4,    // User is manually moving a given axis, due to thrust limits maximum displacement
        ManualAxisMove5,    // User is manually moving a given axis, due to thrust limits maximum displacement
        ManualAxisMove6,    // User is manually moving a given axis, due to thrust limits maximum displacement
        ManualAxisMove7,    // User is manually moving a given axis, due to thrust limits maximum displacement
        ManualAxisMove8,    // User is manually moving a given axis, due to thrust limits maximum displacement
        ManualAxisMove9,    // User is manually moving a given axis, due to thrust limits maximum displacement
        ManualAxisMove10,   // User is manually moving a given axis, due to thrust limits maximum displacement
        ManualAxisMove11,   // User is manually moving a given axis, due to thrust limits maximum displacement
        ManualAxisMove12,   // User is manually moving a given axis, due to thrust limits maximum displacement
        ManualAxisMove13,   // User is manually moving a given axis, due to thrust limits maximum displacement
        ManualAxisMove14,   // User is manually moving a given axis, due to thrust limits maximum displacement
        ManualAxisMove15,   // User is manually moving a given axis, due to thrust limits maximum displacement
        ManualAxisMove16,   // User is manually moving a given axis, due to thrust limits maximum displacement
        ManualAxisMove17,   // User is manually moving a given axis, due to thrust limits maximum displacement
        ManualAxisMove18,   // User is manually moving a given axis, due to thrust limits maximum displacement
        ManualAxisMove19,   // User is manually moving a given axis, due to thrust limits maximum displacement
        ManualAxisMove20,   // User is manually moving a given axis, due to thrust limits maximum displacement

        /// <summary>
        /// Sentinel marking the end of the manual-move run; Last follows it as the overall upper
        /// bound.
        /// </summary>
        ManualAxisMoveLast,
        Last,
    }
}
