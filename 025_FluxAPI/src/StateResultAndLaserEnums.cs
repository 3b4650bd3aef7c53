using System;

namespace Flux.API {

	/// <summary>
	/// A state holds any mix of faults. OK is zero, so test for it with ==; HasFlag(OK) is true for
	/// every value.
	/// </summary>
	[Flags]
	public enum EState {
		/// <summary>
		/// Zero means no fault bit is set. Combining flags with | never gives back OK.
		/// </summary>
		OK						= 0x00_00_00_00,

        Overtravel				= 0x00_00_00_01,
        PartCrash				= 0x00_00_00_02,
		SheetMissed				= 0x00_00_00_04,
        ArmCrash				= 0x00_00_00_08,
		DSFrameCrash			= 0x00_00_00_10,
		TooShort				= 0x00_00_00_20,
		UnevenTop				= 0x00_00_00_40,
		StripperCrash			= 0x00_00_00_80,		
		StripperTooFar			= 0x00_00_01_00,
		Z3Gripper				= 0x00_00_02_00,
		HeadFrameCrash			= 0x00_00_04_00,
		HeadOtherPartCrash		= 0x00_00_08_00,
        CenterSuctionMissed     = 0x00_00_10_00,
        GaugeError              = 0x00_00_20_00,
        TooLongForTX1Centering  = 0x00_00_40_00,
        CentralModuleOut        = 0x00_00_80_00,
        /// <summary>
        /// Last is the first bit above every fault flag, so Last - 1 (0xFFFF) is a mask that covers
        /// all of them. A new fault must take this bit and move Last one bit higher.
        /// </summary>
        Last					= 0x00_01_00_00
	}
	
	[Flags]
	public enum ELib : int
	{
		Console					= 0x00_00_00_01,
		GUI						= 0x00_00_00_02,
		FluxApp					= 0x00_00_00_04,
		FluxTest				= 0x00_00_00_08,
		RightAngle				= 0x00_00_00_10,
		External				= 0x00_00_00_20,
        SDK				        = 0x00_00_00_40,
		MouseHook				= 0x00_00_00_80,
        Fennoza                  = 0x00_00_01_00,
		Nest					= 0x00_00_02_00,
		Gui						= GUI,
		Toolpath				= 0x00_00_04_00,
		IO						= 0x00_00_08_00,
		Flux					= 0x00_00_10_00,
		LocalEngine				= 0x00_00_20_00,
		SynchronousUpdate		= 0x00_00_40_00,
		TimerControl			= 0x00_00_80_00,
		// Requested by the command-line code senders (cutting: engine|req|utilities; DrateTo: Engine; CinCodeMerger: Totang|Engine).
		Engine					= 0x00_01_00_00,
		Totang					= 0x00_02_00_00,
		engine					= Engine,
		req						= 0x00_04_00_00,
		utilities				= 0x00_08_00_00,
	}
	
	public enum EOut : int
	{
		Chatter					= 0,
		Info					= 1,
		Warning					= 2,
		Error					= 3,
		Highlite				= 4
	}

	[Flags]
	public enum EProgOutput : int
	{
		Code					= 0x00_00_00_01,
		Report					= 0x00_00_00_02,
		ProgramFile				= Code,
		BendReport				= Report,
		Drawings				= 0x00_00_00_04,
		/// <summary>
		/// All is Code | Report (0x1 | 0x2 = 0x3), so a new output flag must be added to All by
		/// hand.
		/// </summary>
		All						= 0x00_00_00_03
	}

	/// <summary>
	/// These options can be combined, for example NoThumbnail | Diagnostic = 0x5.
	/// </summary>
	[Flags]
	public enum ESaveFX : int
	{
		/// <summary>
		/// Default is zero and has no bit, so HasFlag(Default) is always true. Compare against it
		/// with ==.
		/// </summary>
		Default					= 0x00_00_00_00,
		NoThumbnail				= 0x00_00_00_01,
		MMF						= 0x00_00_00_02,
		Diagnostic				= 0x00_00_00_04,
		Tandem					= 0x00_00_00_08,
		// Save modes the callers name; the engine saves these the default way.
		Normal					= Default,
		Auto					= Default,
		SaveLast				= Default,
		OccFile					= Default,
		Geometry				= NoThumbnail
	}

	public enum ESplineConvert : int
	{
		/// <summary>
		/// Plain values, not flags. Arcs already includes line output, so it is not combined with
		/// Lines.
		/// </summary>
		Off						= 0x00_00_00_00,	// no conversion
		Lines					= 0x00_00_00_01,	// convert to lines
		Arcs					= 0x00_00_00_02	    // convert to arcs and lines
	}

	public enum ETab : int
	{
		None					= 0,
		Info					= 1,
		Sheets					= 2,
		Parts					= 3,
		Patterns				= 4,
		Summary					= 5,
		/// <summary>
		/// Last counts the real tabs and marks the end of the range. It is not a tab to show.
		/// </summary>
		Last					= 6
	}

	public enum ETrigger : int
	{
        PartSaved				= 0,	// default
		JobSaved				= 1
	}

	public enum EUnit : int
	{
		MM						= 0,
		Inch					= 1
	}

	public enum EVWidthType : int
	{
        Sharp                   = 0,
		Tangent					= 1,
		Base					= 2,
		CDW						= 3
	}

	public enum EWinding : int
	{
		/// <summary>
		/// Members are not in value order. Code that depends on the numbers must use the values,
		/// not the declaration order.
		/// </summary>
		CCW				        = 1,
		/// <summary>
		/// CW is zero, so a default or uninitialized value reads as clockwise, not as Unknown.
		/// </summary>
		CW						= 0,
		Unknown					= 2,
	}

    public enum EMarker2D : int
    {
        ArrowEW               = 0,
        ArrowEWS              = 1,
        ArrowE                = 2,
        ArrowW                = 3,
        ArrowNEWS             = 4,
        Cross                 = 5,
        Plus                  = 6,
        CSMarker              = 7,
        TreFoil               = 8,
        Circle                = 9,
        TwoCircles            = 10,
        ArrowNS               = 11
    }

    public enum EPointMarker2D : int
    {
        Circle                = 0,
        StrokedCircle         = 1,
        Cross                 = 2,
        Plus                  = 3,
        Square                = 4,
        StrokedSquare         = 5,
        Diamond               = 6,
        StrokedDiamond        = 7,
        Semicircle            = 8,
        CircleWithPlus        = 9,
        Triangle              = 10,
        DoubleTriangle        = 11
    }

    public enum ETextAlign : int
    {
        /// <summary>
        /// Values start at 1, so a zero default matches no alignment. The numbers run in rows: top,
        /// middle, bottom, then baseline, each left, center, right.
        /// </summary>
        TopLeft               = 1,
        TopCenter             = 2,
        TopRight              = 3,
        MidLeft               = 4,
        MidCenter             = 5,
        MidRight              = 6,
        BotLeft               = 7,
        BotCenter             = 8,
        BotRight              = 9,
        BaseLeft              = 10,
        BaseCenter            = 11,
        BaseRight             = 12
    }

    public enum EResult : int
    {
        #region general
        /// <summary>
        /// Values fall in groups: under 100 general, 100s model, 200s flat and bends, 300s tooling,
        /// 400s surface conversion, 500s folding, 600s laser, 700s gripper and setups, 800s solids.
        /// New codes go into the group that matches.
        /// </summary>
        OK								= 0,
        InternalError					= 1,
        CodingError						= 2,
        TurnedOff						= 3,
        NoSolution						= 4,
        FileNotFound					= 5,
        InvalidFile						= 6,
        NoLicense						= 7,
        NullArgument					= 8,
        InvalidStream					= 9,
        IOError							= 10,
        BadFilename						= 11,
        Cancelled						= 12,
        NoMachines						= 13,
        UnKnown							= 14,
        VOIDItem						= 15,
        #endregion        

        #region sheetmetal
        NeedModel						= 101,
        NotSheetMetalModel				= 102,
        /// <summary>
        /// NeedBendTech has its own value, the same as in the engine's EResult, so a cast or switch
        /// tells it apart from NotSheetMetalModel (102).
        /// </summary>
        NeedBendTech					= 107,
        NeedCutTech						= 103,
        NeedDrawing						= 104,
        IsAssembly                      = 105,
        FatalMatrixErrs                 = 106,

        NeedOneOuterContour             = 201,
        InvalidBendline					= 202,
        NoBendlines						= 203,
        InvalidTopology					= 204,
        FoldFailed						= 205,
        BendsOverlapping				= 206,
        MatlNotAssigned				    = 207,
        ThicknessNotSet			        = 208,
        MultiplePerimeters              = 209,
        DisjointPerimeters              = 210,
        NoBaseplane                     = 301,
        ModelHasLoops                   = 302,
        ModelDisjoint                   = 303,
        ToolHeightsDifferent            = 304,
        SetupTooWide                    = 305,
        ToolInventoryInsufficient       = 306,
        PartToolCollision               = 307,
        TouchStrokesDifferent           = 308,
        NeedSameMachine                 = 309,
        PartTooComplex                  = 310,
        NoValidBends                    = 311,
        NeedSurfaceModel                = 401,
        CantConvertToSheetMetal         = 402,
        PartTooThick                    = 403,
        NoBendSurfacesFound             = 404,
        PartTooThin                     = 405,
        PartTooSmall                    = 406,
        NeedFoldTech					= 501,
        InvalidSequence					= 502,
        NoRobotConfigured				= 503,
        PartTooBig					    = 504,
        NoLaserPage                     = 601,
        InvalidLayout                   = 602,
        NoGripper						= 701,
        MultipleSetups					= 702,
        SkippedBends					= 703,
        BendsWithoutSetups				= 704,
        UnsupportedBumping				= 705,
        NeedSolidShell				    = 801,
        NotTrimModel				    = 802
        #endregion
    }

    /// <summary>
    /// Stored as 16 bits, so values must stay within Int16.
    /// </summary>
    public enum EPierce : Int16 {
		Normal					= 0,		// standard pierce
		None					= 1,		// no pierce at all
		Gentle					= 2,		// gentler pierce, partly cutting on first feed
		Quick					= 3,		// shorter pierce hold time
		/// <summary>
		/// The value is read as a percentage of plasma power.
		/// </summary>
		Cool					= 4,		// cooler pierce, takes plasma power value as percentage
		Mark					= 5,		// marking, takes z pierce value as PositiveJump for marking power
		Tool					= 6,		// tool pierce, takes pierce gas
		Peck					= 7,		// peck drilling, takes funcalpha as retraction height
		/// <summary>
		/// funcalpha gives the number of pierces and granularity gives the distance between them.
		/// </summary>
		Multi					= 8,		// multi pierce, takes funcalpha as number of pierces, granularity as distance
		/// <summary>
		/// For the three ramp types, granularity is read as a time, not as a distance.
		/// </summary>
		RampPower				= 9,		// pierce gently with dynamic power ramp, takes granularity as time
		RampDuty				= 10,		// pierce gently with dynamic duty ramp, takes granularity as time
		RampFocus				= 11,		// pierce gently with dynamic focus ramp, takes granularity as time
		Power                   = 12,       // set power
		Jet						= 13,		// set jet
		Blow					= 14,		// conventional blast
		OilSpray				= 15,		// conventional oil spray
		SoapSpray				= 16,		// conventional soap spray
		Rapid					= 17,		// stamp spark-like mark
    }

    public enum EOpenPlineProcess : Int32 {
        None					= 0,
        Mark					= 1,
        Cut						= 2,
        /// <summary>
        /// The process comes from the layer, not from this setting.
        /// </summary>
        ByLayer					= 3,
	}

    public enum ELaserSeq : int
    {
        Partwise                = 0,
        PartwiseNative          = 1,        // no NC, run partwise and insert lead-ins
        InnerFirst              = 2,        // particularly for plates and partstacks
        /// <summary>
        /// Picks between partwise and inner first for each cluster.
        /// </summary>
        SortByCC                = 3         // sort cutlinks by cluster center in plate container and decide between partwise and inner first
    }

    public enum ELaserProcessTypes : int
    {
        /// <summary>
        /// Not usable for 2D cutting.
        /// </summary>
        Standard                = 0,        // not usable for 2D
        OxygenCutting           = 1,        // steel
        HiLas                   = 2,        // older version, allows more textures for thick plates
        HighSpeed               = 3,        // steel
        CompressedAir           = 4,        // for non-steel plates
        NitroLinePlasma         = 5,        // steel
        HighQuality             = 6,        // steel
        BrightLine              = 7,        // steel
        ThickLine               = 8,        // steel
        ArgonCutting            = 9,        // steel
        PrecisionCutting        = 10,       // steel
        Reliable3D              = 11        // steel
    }

    public enum EMicrojointType : int
    {
        Hard                    = 0,        // strong microjoints, hard to remove
        Soft                    = 1,        // weak microjoints, easy to remove
        Nano                    = 2,        // very weak and small microjoints used for very thin plates
    }

    public enum ESurface
    {
        /// <summary>
        /// Zero means no surface has been assigned yet, so a default value reads as unassigned.
        /// </summary>
        Std                     = 0,        // unassigned
        Matte                   = 1,
        Ground                  = 2,
        FineGround              = 3,
        Polished                = 4,
        HotRolled               = 5,
        ColdRolled              = 6,
        Annealed                = 7,
        Hardened                = 8,
        Anodized                = 9
    }

    public enum ETreatment
    {
        /// <summary>
        /// Zero means no treatment was visible on the base material.
        /// </summary>
        None                    = 0,       // base material surface treatment was not visible
        ElectroGalv             = 1,       // ElectroGalv
        HotDipGalv              = 2,       // HotDipGalv
        Galv                    = 3,       // Galv
        Primered                = 4,       // Primered
        Scaled                  = 5        // Scaled
    }

    /// <summary>
    /// Each level adds to the one before it: pierce, then approach, then the full path.
    /// </summary>
    public enum EVaporization : int
    {
        None                            = 0,     
        Pierce                          = 1,     
        PierceAndApproach               = 2,     
        FullPath                        = 3      
    }
}
