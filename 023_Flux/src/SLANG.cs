using System;
using System.Collections.Generic;

namespace Flux
{
   /// <summary>
   /// Bits combine freely. GAPStrategy (0x700) covers the same three bits as HonorFlatSize (0x100),
   /// Honor3DSize (0x200) and NoGAPAdjust (0x400). A HasFlag test on any of those three is
   /// therefore true whenever a strategy value sets that bit. Read strategy values through the
   /// mask, e.g. (flags &amp; GAPStrategy) &gt;&gt; 8 gives 0..7.
   /// </summary>
   [Flags]
   public enum EDoFlags : ulong
   {
      KeepSetups					= 0x00001,   
      KeepSequence				= 0x00002,   
      Incremental					= 0x00004,   
      IgnoreOverbendCrash		= 0x00008,   
      DontMergeSetups			= 0x00010,   
      DontUseExistingSetups	= 0x00020,   
      PrepareForFold				= 0x00040,   
      Interactive					= 0x00080,   
      HonorFlatSize    			= 0x00100,   
      Honor3DSize 				= 0x00200,   
      NoGAPAdjust					= 0x00400,   
      Quiet       				= 0x00800,   
      ForceKFactor				= 0x01000,   
      NoACB       				= 0x02000,   
      IgnoreToolHints			= 0x04000,   
      /// <summary>
      /// Declaration order doesn't follow bit order. AlignAfterUnfold (0x8000) sits between 0x4000
      /// and 0x10000, so check the hex value, not the line position, before choosing a free bit.
      /// </summary>
      Ignore2DSeq 				= 0x10000,   
      FirstCut         			= 0x20000,   
      AlignAfterUnfold			= 0x08000,   
      NoZBend						= 0x00000000_00200000,   
      NeverFlipDrawing			= 0x00080000,   
      /// <summary>
      /// Three bits give eight strategies, 0 to 7, and they share bits with the three flags above.
      /// </summary>
      GAPStrategy					= 0x700, // 3 bits for various AirGapping strategies
      UpdateSeqNo					= 0x100000,   
      Recursing					= 0x00000000_00800000,   
      UseModelCS					= 0x00000000_00400000,   
      ShallowThicken				= 0x00000000_00040000,	// find an alternate way to thicken a wall using its centerline
      NoMatlCheck					= 0x00000000_01000000,	// for SheetMetal: makes ProcessData the same independent of material status
      KeepBendAid					= 0x00000000_20000000,	// for Folding: do not reset BendAid definitions after Flattern and *also* 
																			// enumerate 'Present' states from the pre-flatten detection.
																			// This may be necessary if the pattern files is BLANKed right before
																			// Flatten gets called.
      DropAllTooling				= 0x00000000_02000000,	// for Sheet Metal: remove all NC data before processing:
																			// TDMs, Tool Entry/Exit contours, LaserTooling & AutoRelief
      OnlySplShapes				= 0x00000000_04000000,	// for Sheet Metal: insert only SplineShapes, suppress BendShapes
		/// <summary>
		/// Several values here use the 64-bit digit-grouped form, which makes clear that the enum
		/// is ulong. Any bit up to 1&lt;&lt;63 is usable.
		/// </summary>
		SuppressFinishingRules	= 0x00000000_08000000,  // i.e. SheetModel's properties are left as they are
		ShearedSheet				= 0x00000000_10000000,  // Sheets are Sheared up front, not sheared since we dont know the thickness until the cutting with the help of sensors/scanners
																			// Hard to work out the cutting gap exactly before cutting and set the machine up.
		DepthEnableOnly = 0x1_00000000, BumpCheckOnly = 0x2_00000000, DepthClamping = 0x4_00000000, AdaptKeep2D = 0x8_00000000, AdaptKeep3D = 0x10_00000000, AdaptAuto = 0x20_00000000, AutoBatchBendSetup = 0x40_00000000,
		DoKeepDwg = 0x80_00000000, DiscardLineData = 0x100_00000000, PropsDataLost = 0x200_00000000,
		// Names the application's dialogs use for the flags above
		Keep = KeepSequence, LockSequence = KeepSequence, KeepExisting = KeepSetups, NoAuto = NoACB, NoToolHints = IgnoreToolHints, NoGEOSeq = Ignore2DSeq,
		FtRam = HonorFlatSize, FtAttach = Honor3DSize, FtAnnot = NoGAPAdjust, EEAsk1 = Interactive,
		None = 0, Default = 0
   }

   /// <summary>
   /// Explicit values identify each dialog. Add new dialogs at the end so existing numbers stay the
   /// same.
   /// </summary>
   public enum EDlg : int 
   {
      BRecompute 		= 0,
      BReplaceTool   = 1,
      MachineDB 		= 2,
      MaterialDB		= 3,
      GarnishDB 		= 4,
      AppSettings		= 5,      
      CustomBendDB	= 6, 
      BTools 			= 7,
      FTools 			= 8,
      GripperDB  		= 9,
		NestJob  		= 10,
	  UserRating  	= 11,
	  CupImport  	= 12
   }

	public enum ECut : short
	{
		Cut,
		Vaporize,
		Mark,
		DotMark
	}

	public enum EHandlingFlip : int
	{
		Unknown,
		None,
		Bump,
		RotateL,
		RotateR,
		Rotate180,
		Flip,		
		TiltAndSlideRight, TiltAndSlideLeft, TiltRight,
	}

	public enum EGrain : int
	{
		None,
		Horizontal,
		Vertical,
		Nil = None
	}


   public enum EEditCmd : int
	{
		SelectAll,
		Cut,	
		Copy,
		Paste
	}

   /// <summary>
   /// Values are implicit, counting up from None = 0. Inserting a member shifts every later number,
   /// so add new commands at the end.
   /// </summary>
   public enum ECmd : int 
   {
	 None, 
	 Open, 
	 Settings,
	 Info,
	 Language,
	 Help,
	 Edit,
	 Add,
	 Compute,
	 Simulate,
	 ManualSeqFwd,
	 ManualSeqBack,
	 NCCode,
	 NCCodeDone,
	 Workflow,
	 Related,
	 Inventory,
	 Display,
	 Measure,
	 Blank,
	 Sketch,
	 Factory,
	 Parts,
	 Orders,
	 Close,
	 Minimize,
	 PrimaryScreen,
	 Database,
	 CutCompute,
	 NewJob,
	 LaserDB,
	 Pallets,
	 LayCompute,
	 ToggleTraverse,
	 Sequence,
	 CellEdit,
	 Nesting,
	 AddBend,
	 CBoost
   }

   /// <summary>
   /// Values are explicit and have gaps, e.g. TransmittedLight = 45 sits between 40 and 50. New
   /// systems can take a free number without renumbering the others.
   /// </summary>
   public enum ECoordSys : int
   {
	 World        = 1,
	 BendMaster   = 10,	// Bender
	 BendMachine  = 20,   
	 BendTool     = 30,
	 RegrippingStation = 40,
	 FlangeTCP    = 50,
	 Gripper      = 51,
	 Camera       = 55,
	 TransmittedLight = 45,
	 StackVisualization  = 65,
	 BendPart     = 80,
	 Conveyor     = 95,
	 Area         = 100,
	 Stack        = 150,	// that's a stack based upon BendPart
	 /// <summary>
	 /// Like Stack, but a lift in [0, wogSpan] can stand in for 0. The frame it is based on is
	 /// BendMaster, not BendPart.
	 /// </summary>
	 StackSecure  = 200,	//	StackSecure is similar to Stack, but additionally allows specifying lift € [0, wogSpan] substituting in for 0
											//	StackSecure is based upon BendMaster.
	 // Robot-platform frames of the sequence-control writer; Carrier1 stays below Robot2.
	 Carrier1     = 160,
	 Robot1       = 210,
	 Robot2       = 220
   }

   /// <summary>
   /// One bit per condition across the full 64-bit range. The Icon*, All*, Information and
   /// step-list members are masks made of several bits, not single conditions. Test them with
   /// (status &amp; mask) != 0, because HasFlag(mask) needs every bit in the mask to be set.
   /// </summary>
   [Flags]
   public enum EFStatus : ulong
	{	OK 			       = 0,
		PartPartCrash	    = 0x1,
		UJawCrash 		    = 0x2,
		LJawCrash   	    = 0x4,
		BladeCrash	       = 0x8,
		BGCrash	          = 0x10,
		FGCrash	          = 0x10000000000, // ((uint64_t)(1)<<40)
		ENWCrash          = 0x20,
		ENWPlateCrash     = 0x40,
		ZBWBladeCrash     = 0x80,		
		ENWCrashOverbend  = 0x100,
		ENWPlateCrashOverbend = 0x200,
		UJawCrashOverbend = 0x400,
		LJawCrashOverbend = 0x800,
		TableCrash        = 0x1000,
		GripperCrash      = 0x2000000,
		GripLJCrash       = 0x4000000,
		GripUJCrash       = 0x8000000,
		GripENWCrash      = 0x10000000,
		GripENWCrash2     = 0x40000000,
		RotorCrash        = 0x80000000,
		CFrameCrash       = 0x40000, // f_CFRAMECRASH
		ZBWFrameCrash     = 0x800000, // not specifically checked, but do consider it a crash.
		ZBWGaugingCrash   = 0x400000000, // NOT crashing, but subject to being re-measured, potentially embanking other inaccuracies, ANd potentially losing zbw engagement with sheet.
		HornCrash			 = 0x800000000,
		RotorWeak			 = 0x1000000000, // ((uint64_t)(1)<<36)
		RotorSlip			 = 0x2000000000, // ((uint64_t)(1)<<37)
		ZBWOverrun			 = 0x4000000000, // ((uint64_t)(1)<<38)
		BGStroke	          = 0x800000000000, // see isBGStrokeLimit() for more insight about the 'stroke'
		RFrameCrash       = 0x020000000000, // RearFrame
		WeakPlier         = 0x100000000,
		NoPlier           = 0x200000000,
		WeakErgoPlier     = 0x4000000000000000,
		NoErgoPlier       = 0x0800000000000000, //((uint64_t)(1) << 59)
		NoGripper			 = 0x2000,
		WeakGripper       = 0x1000000,
		ManualExtract     = 0x4000, //f_SHEET_QUICK_EXIT
		PartOverturn      = 0x8000,
		BGMissing	       = 0x00020000,
		GripperOverrun	    = 0x00080000,		
		BGDisengaged	    = 0x00100000,
		FGDisengaged       = 0x080000000000, // Not checked in bend seq yet.
		AirHemming			 = 0x400000000000, //((uint64_t)(1)<<46) 
		MCOverload        = 0x00010000, // MC motor above pull force at driveDia
		BladeOverload     = 0x00200000, // Blade overload
		JawOverload       = 0x00400000, // Jaw Overload
		ReverseMove			 = 0x040000000000, // ((uint64_t)(1)<<42) for B5
		WarnOffCenter		 =	0x100000000000, //((uint64_t)(1)<<44) for B5 i.e. ErgoCentering off-Center
		ErrOffCenter		 =	0x200000000000, //((uint64_t)(1)<<45) for B5 
		RotateOverflow		 = 0x00008000000000, 
		KB40Load				 = 0x100000000000000, // ((uint64_t)(1)<<56) for B5  - KB-40 Manipulation Load is too high
		BottomGrip			 =  0x20000000,	// ((uint64_t)(1)<<29) for B5  - Due to passing through the X-Bend, the grip force may be too low.
		KB40OtherSide		 = 0x8000000000000,	// ((uint64_t)(1)<<51) for B5  - I'm grabbed "Other side" i.e. the next part might also be in grasp.
		FrontGrip			 = 0x4000000000000, //((uint64_t)(1)<<50) for B5. We're in the FrontGripper rather than at rotor
		BGUnnecessary		= 0x200000000000000, // ((uint64_t)(1)<<57) for B5. 
		ZBWExcess			= 0x40000000000000, //((uint64_t)(1)<<54) -- for B5. Indicates the ZBW is set to an unnecessarily high engagement regions, which generally indicates the part-size is inaccurate.
		CustomAirGap		= 0x80000000000000, //((uint64_t)(1)<<55) AirGap mode Custom: In FixRuntimeAirgap() Air gap is either overridden to custom value or kept UAG more
		Use3Rotations		= 0x2000000000000000, //((uint64_t)(1)<<61)
		Use2Rotations		= 0x1000000000000000, //((uint64_t)(1)<<60)
		RotorGrip			= 0x8000000000000000, //((uint64_t)(1)<<63)
		/// <summary>
		/// Fatal-condition mask for display only. Keep it in step when a crash bit is added.
		/// </summary>
		IconExplosion		 = 0x30CDE8410FF, // all bits that represent fatal conditions, used for display purposes only
		IconExplosion2		 = 0xF00,	// represents Front, Lower, Upper & Rear jaw crashes
		/// <summary>
		/// Equals MCOverload 0x10000 | BladeOverload 0x200000 | JawOverload 0x400000 = 0x610000.
		/// </summary>
		IconOverload		 = 0x00610000,
		/// <summary>
		/// Equals ManualExtract 0x4000 | BGDisengaged 0x100000 | FGDisengaged 0x80000000000.
		/// </summary>
		IconHand	 			 = 0x80000104000,
		/// <summary>
		/// Equals BGStroke (1&lt;&lt;47) | ZBWOverrun (1&lt;&lt;38).
		/// </summary>
		IconOvertravel 	= 0x804000000000, // ((uint64_t)(1)<<47)|((uint64_t)(1)<<38)
		/// <summary>
		/// Equals SpanTooShort (1&lt;&lt;52) | ZBWTooShort (1&lt;&lt;48).
		/// </summary>
		IconSpanTooShort = 0x11000000000000, // ((uint64_t)(1)<<48)|((uint64_t)(1)<<52)
		/// <summary>
		/// Equals SpanShort (1&lt;&lt;53) | ZBWShort (1&lt;&lt;49).
		/// </summary>
		IconSpanShort = 0x22000000000000, // (1ULL<<49)|(1ULL<<53)
		Information			= 0xB28C000020000000,// all bits that represent Informational conditions (should be highest bits)
		AllCrashes        = 0x30C9E841FFF,
		ManualMoveCrashes = 0x840410AE,
		AllGrippers		   = 0x1F082000,
		AllErrors			= 0x0911ABEE9EFF30FF,
		AllWarnings			= 0x40AA140101004F00,
		SpanShort			= 0x20000000000000, // ((uint64_t)(1)<<53)
		SpanTooShort		= 0x10000000000000, // ((uint64_t)(1)<<52)
		ZBWShort				= 0x2000000000000, //((uint64_t)(1)<<49) Small part, too close to ZBW 
		ZBWTooShort			= 0x1000000000000, // ((uint64_t)(1)<<48) Tiny part, too close to the ZBW Gauge or could fall through
		StepList			   = 0x0400000000000000, // ((uint64_t)(1)<<58)	
		/// <summary>
		/// StepList (1&lt;&lt;58) plus bit 0x1, which is PartPartCrash.
		/// </summary>
		SeqNoChanged		= 0x0400000000000001, // ((uint64_t)(1)<<58)
		/// <summary>
		/// StepList plus 0x6F, which is PartPartCrash, UJawCrash, LJawCrash, BladeCrash, ENWCrash
		/// and ENWPlateCrash.
		/// </summary>
		Section				= 0x040000000000006F, // ((uint64_t)(1)<<58)
		/// <summary>
		/// StepList plus 0xEE (UJawCrash, LJawCrash, BladeCrash, ENWCrash, ENWPlateCrash,
		/// ZBWBladeCrash) and 0x40000 (CFrameCrash).
		/// </summary>
		ENWPrebend			= 0x04000000000400EE, // ((uint64_t)(1)<<58)
		/// <summary>
		/// Every bit set. HasFlag(All) holds only when the status is all ones.
		/// </summary>
		All					= 0xFFFFFFFFFFFFFFFF
	}

	//! ECutStatus is utilizied in sheetmetal.cs and Q_CutProcess.cpp
	[Flags]
	public enum ECutStatus : ulong
	{
		/// <summary>
		/// Geometry problems use the low bits from 0x01. Tooling and path problems start at bit 32,
		/// so the two groups can be masked apart with 0xFFFFFFFF.
		/// </summary>
		OK						= 0,
		Nominal				= OK,
		PartOverlap			= 0x01, 
		OutOfMachineStroke= 0x02,
		UntooledPlines		= 0x04,
		OuterBeforeInner	= 0x08,
		GrainMismatch		= 0x10,
		PartFallingUnder	= 0x00000001_00000000, // not true for all machines. When not needed, should reset to 0.		
		BadLTT				   = 0x00000002_00000000,
		BadCLTooling		= 0x00000004_00000000,
		TinyContours		= 0x00000008_00000000,
		BeamCompIssues		= 0x00000010_00000000, // used in LaserDB c#
		CutPathsOutsideOuter	= 0x00000020_00000000, // used in LaserDB c#
		/// <summary>
		/// Same bit as 0x40_00000000 (1&lt;&lt;38), written with an extra leading zero.
		/// </summary>
		CutPathsOutsideMachiningBound = 0x000000040_00000000, // used in LaserDB c#
	}

	//! EContourType is utilizied in sheetmetal.cs
   public enum EContourType : int
   {
	 	PartGeo,
	 	SheetGeo,
	 	LaserTooling,		//! The scrap geometry .. Use the scrap geometry to detect if its good for the laser tooling
	 	Approach,
	 	Escape,
		PunchTooling,
		OuterCut,
		InnerCut
   }

	public enum EFGripper : int 
	{   
		 Unknown,
		 LongTBF,			//! Longest arms with gripper fingers on all 3 sides - TOP, BOTTOM & FRONT
		 VacuumTBF,		//! Regular arms with vacuum grip and gripper fingers on all 3 sides - TOP, BOTTOM & FRONT
		 VacuumT,			//! Regular arms with vacuum grip and gripper fingers ONLY on all 3 sides - TOP
		 MagnetTF,		// Rigid arms with magnet grip and gripper fingers ONLY on all top, front.
		 MagnetT,		// Same as MagnetTF
		 MagnetBF,		// Regular arms with magnet grip and gripper fingers ONLY on bottom and front.
		 MagnetB,		// Same as Magnet BF
		 Horizontal,	// Regular Pelican Gripper
		 Vertical,		// For Trident Laser Cutting
		 VacuumTBF_2573651, // Regular arms with vacuum grip and gripper fingers ONLY on all 3 sides - TOP, BOTTOM & FRONT
		 VacuumTF_2688528,	// Regular arms with vacuum grip and gripper fingers ONLY on all 3 sides - TOP, FRONT but no bottom grip,
	// Members the engine uses (added)
	_3XK4XK,
	_3XK3XK,
	MagnetFRH,
	None,

	}
	/// <summary>
	/// Values serve as phase identifiers, and most are written out explicitly. Keep every existing
	/// number when inserting phases.
	/// </summary>
	public enum EFPhase : int {	
		 Insert = 0,
		 /// <summary>
		 /// Implicitly 1.
		 /// </summary>
		 Recenter	 ,
		 Insert0 = 2,			  
		 GripperGrip = 3 ,
		 GripperBackForGaugeRetract     = 4 ,  
       GripperOutAfterCentering       = 5 ,   
		 BGRetract = 6 ,
		 SplitJaw = 7,			//! Split-Veegmatic Pack
		 PackJaw = 8,			// Enable the tooling with wider bevels to be used. 
		 FullPack = 9,			// Use the full revolver jaw, i.e. the split jaw gets used too (unlike PackJaw which retains the split Laser Flaps)
		 PackForHem = 10, 
		 UnpackAfterHem = 11, 
		 GripInFor7KBG = 12, 
		 GripInToFolding = 13, 
		 HornRetract = 14, 
		 HornRetractENWIn = 15, 
		 HornExtend = 16, 
		 HornExtendENWIn = 17, 	
		 JawClamp = 18, 
		 BladeRetractPreZBW = 19, 
		 BladeBeforeENWRadius = 20, 
		 BackForZBWEngage = 21, 
		 ZBWBladeSlideEngage = 22,
		 ForwardAfterZBWEngage = 23, 
		 ZBWBladeSlideReposition = 24, 
		 BladeHome = 25,
	// - EFPhase:: new ZBW phases-------------------
		 BackForZBWDisengage = 26, 
		 ZBWBladeSlideDisengage = 27,
		 ForwardAfterZBWDisengage = 28, 
	// - EFPhase:: ZBW phases end --------------------
		 PartBladeAvoid = 29, 
		 ENWInForPrebend = 30, 
		 ENWBackAfterPrebend = 31,
		 ENWPrebend = 32,
		 BladeTouch = 33,
		 Fold = 34,
		 BladeTouchResetAirgap = 35,
		 FoldResetAirgap = 36, 
	// - If we are folding using non-adjacent jaws - 
		 OtherBladeTouch = 37, 	// used to separate out the section that operates on the OtherBladeFixed. 
		 BladeTouchXFeed = 38, 	// used to separate out the section that operates on the movable blade
	// - Preparing to fold using the other half ---------------
		 GripperIn2 = 39, 
	// - Rotator Gap Fold: ACB phases
		 PrepareForACB = 40,
		 BeginACB = 41,
		  ScanACB = 42,
		 EndACB = 43,
		 ReturnAfterACB = 44,
		 FoldAfterACB = 45, 
		 			 
	// - With the other half and or the rotoir --------------
		 FoldSecondHalf = 46,
		 FoldSecondHalfXFeed = 47,
		 OtherBladeRetract = 48,			// used to separate out the section that operates on the OtherBladeFixed. 
		 BladeRetractXFeed = 49,			//  separate out the section that operates on the blade (moveable)
	// - Common Folding Seq Phases - i.e. after TBF from HGG, ACB
		 BladeRetract = 50,
		 BladeRetractResetAirgap = 51,
		 BladeLiftAfterBend = 52,
		 GripInToClearJaw = 53, 
		 JawOpenExtractRoute = 54, 
		 Extricate = 55,  // This phase is a parent phase for the subsequent extricate phases.
		 	Extricate1 = 56, 
		 	Extricate2 = 57, 
		 	Extricate3 = 58, 
		 	Extricate4 = 59, 
		 	Extricate5 = 60, 
		 	Extricate6 = 61, 
		 	Extricate7 = 62, 
		 GripInAtSideEnd = 63,
		 GripInToAllowJawUngrip = 64,
		 JawUngrip = 65,   
		 JawUngripBladeFixed = 66,
		 JawRegrip = 67, 
		 JawOpen = 68, 
		 JawOpenBladeFixed = 69,
		 JawOpenManualExtract = 70,
		 JawOpen3 = 71,
		 JawToHemOpen = 72,
		 JawOpenAfterHem = 73,
		 GripInAfterHeelHem = 74,
		 JawCloseAfterHeelHem = 75,
		 /// <summary>
		 /// GripOutForHem through JawToHemClose take the implicit values 76..79. GripperLift is
		 /// pinned at 80, so a phase added in this block would collide with it.
		 /// </summary>
		 GripOutForHem,
		 JawToHemTouch,
		 GripInToHeelHem,
		 JawToHemClose,
	// - Gripper move - once jaws are open
		 GripperLift = 80,
		 GripperOut = 81, 
		 GripperOut3 = 82, 
		 ManualExtract = 83, 		
		 PartRotate = 84, 
		 PartRotateKB40Center = 85, 
		 PrepareForRotate = 86, 
		 PartOverturn = 87,
		 ExternalBend = 88, 
	// -  Phases for Compact ENW 
		 GripInForENWIn = 89, 
		 JawOpenForENWIn = 90, 
		 JawOpenForPack = 91, 
		 JawOpenForNewCore = 92, 
		 JawOpenForENWOut = 93, 
		 EngageENW = 94, 
		 JawCloseAfterEngageENW = 95, 
		 DisengageENW = 96, 
		 TmpDisengageENW = 97,
		 ReengageENW = 98, 
		 JawOpenForTmpENWOut = 99, 
		 JawOpenForTmpENWIn = 100, 
		 ManualExtract2 = 101,
	// - Phases for locking the rear plier in place b4 AF retract to remove bg backstop
          RearPlierGrip = 102,
          RearPlierMove = 103, 
          RearPlierUngrip = 104,
	 //- Phases for C-Curve Feature
		  RotateSide0 = 105,
	 //- Phase for unload after Rotation
        	  UnloadAfterRotate = 106,
        	  BackUnload = 107,
        	  GripperSink = 108,

	 //- Phase for moving a kitting tool and part to KB40 lane.
		  InsertKB40 = 109,
        RecenterHem = 110,
		BGRetractHem = 111,
        UnloadKB40Lane = 112,
		Dummy = 113,
		ErgoCentering = 114,
		/// <summary>
		/// Kept so its value 115 stays reserved.
		/// </summary>
		[Obsolete("Use phases ManualAxisMove1 to the one before ManualAxisMoveLast")]
		ManualAxisMove = 115,
		/// <summary>
		/// ManualAxisMove1..ManualAxisMove20 run 116..135 and ManualAxisMoveLast is 136. Loops run
		/// from ManualAxisMove1 up to, but not including, ManualAxisMoveLast, which gives 20
		/// phases.
		/// </summary>
		ManualAxisMove1 = 116,
		ManualAxisMove2,
		ManualAxisMove3,
		ManualAxisMove4,
		ManualAxisMove5,
		ManualAxisMove6,
		ManualAxisMove7,
		ManualAxisMove8,
		ManualAxisMove9,
		ManualAxisMove10,
		ManualAxisMove11,
		ManualAxisMove12,
		ManualAxisMove13,
		ManualAxisMove14,
		ManualAxisMove15,
		ManualAxisMove16,
		ManualAxisMove17,
		ManualAxisMove18,
		ManualAxisMove19,
		ManualAxisMove20,
		ManualAxisMoveLast,
		/// <summary>
		/// Sentinel, 137. It stays after every real phase, so new phases go before it.
		/// </summary>
		Last,
	// Members the engine uses (added)
	Unpack,
	Pack,
	ScanningToExtract,
	RotateU,
	RotateL,
	ROBOReturnFromEnd,
	Move5,
	ExtractToPull,
	ExtractRouteMove,
	DoneFold,

	};

	/// <summary>
	/// Grouped by hundreds: 1xx referencing, 2xx manipulation, 3xx bending, 4xx hemming, 5xx
	/// tooling changes, 6xx ZBW, 7xx ENW, 8xx regripping. The round number of each group is the
	/// category itself. Integer division by 100 gives the group.
	/// </summary>
	public enum EFTime : int
	{
		Referencing = 100,
		BGReference = 101,
		FGReference = 102,
		Recenter = 103,
		ErgoCenter = 104,
		Manipulation = 200,
		PartRotate = 201,
		PartFlip = 202,
		ManualExtract = 203,
		RotorRotate = 204,
		Rotor2Stage = 205,
		Rotor3Stage = 206,
		PartDeposit = 207,
		AutomaticLoadUnload = 208,
		RotorX3Regrip = 209,
		NegativeExtraction = 210,
		Bending = 300,
		UpBend = 301,
		UpBendAcute = 302,
		DownBend = 303,
		DownBendAcute = 304,
		BladeXChange = 305,
		HiddenBend = 306,
		AdjustBend = 307,
		Bumping = 308,
		ENWPrebend = 309,
		ACBMeasure = 310,
		Hemming = 400,
	  UpHemFirst = 401,   
		UpHem = 402,
		DownHem = 403,	
		BlankHolder	  = 500,
		SplitPack = 501,
		HornExpand = 502,
		NewCore = 503,
		ZBW = 600,
		ZBWInsert = 601,
		ZBWMove = 602,
		ENW = 700,
		Regrip = 800,
		RegripVacuum = 801,
		RegripPlier = 802,
		ChangeHold = 803,
	// Members the engine uses (added)
	UptoolUse,
	UphemSetback,
	UphemNoSetback,
	DowntoolUse,

	}

	//! EEntityCoverage is utilizied in sheetmetal.cs 
	public enum EEntityCoverage : int {
		Unevaluated,
		EvaluatedAsComplete,
		EvaluatedasUncovered,
		MarkedAsCovered
	}

	  public enum EKinematic : int {
		Inverse,
		Forward
	 }
    public enum EJawGripUsage : int {
		No, 
		Yes,
		Manual,
		Bigger = Manual
	}

   public enum EJawKind : int {
		Core, ENW, SplitPack, NewCore, Unknown
	}

	//--------- EBendKind	--------------
	public enum EBendKind : int {
		Unknown = 0,
        AirBend=1,
        ClosedHem=2,
        OpenHem=3,   
        [Obsolete("Use OpenHemPrebend or ClosedHemPrebend instead")]
        HemPrebend=5,  
        Coining=6,
        BumpBend=7,
        DoubleSheet=8,
        ZBendAirBend=9,
        ZBendCoining=10,
        FlatPrebend=11, 
        FlatBend=12,  
                        // new bendkinds for OHP/CHP:
                        // Needed, since a 'HemPrebend' of the first type employs a different top tool vs. a CHP, due
                        // to how the payload yet ZBW zigzag occurs.. which is largely ambiguous amongst AirBend or Hem..
        OpenHemPrebend=13,
        ClosedHemPrebend=14,
		FormBend = 15,
		PneumaticHem = 16,
		SpringHem = 17,
		// Kinds of a user bend entry's method
		DINLike = 18,
		ThreeD = 19,
		// Older names of the kinds above
		Normal = AirBend,
		Bend = AirBend,
		Coin = Coining,
		Hem = ClosedHem,
		Prebend = OpenHemPrebend,
		PrebendClosed = ClosedHemPrebend,

   };

	/// <summary>
	/// EN = 1, and the rest count up implicitly to TR = 24. Add new languages just before _Last,
	/// which holds 25 and bounds loops and arrays.
	/// </summary>
	public enum ELanguage { 
		Unk			   = 0,
		EN = 1, DE, CHS, CHT, CS, // Czech
		DA, // Danish
		ES, // Spanish
		TE, // Telugu
		FR, // French
		GR,
		ID, // Indonesian
		IT, // Italian
		JP, // Japanese
		KO, // Korean
		HU, // Hungarian
		NL, //  Dutch
		PL, // Polish
		BR, // Portuguese
		RU, // Russian
		SK, // Slovak
		FI, // Finnish
		SV, // Swedish
		TH, // Thai
		TR, // Turkish
		_Last };

	/// <summary>
	/// Both, Both2 and All are plain values, not flag combinations of Front and Rear.
	/// </summary>
	public enum ELCBWhich : int { Front, Rear, Front2, Rear2, Both, Both2, All };
	public enum ELCBPhase : byte { Insert, Measure1, Measure2, Measure3, Release, PreMeasure,
	// Members the engine uses (added)
	Stroke,
	Shutdown,
	Return,
	PreInsert,
	Advance,
 };

	public enum EOut : int
	{
		Chatter = 0, Disp = Chatter,
		Info, Show = Info,
		Warning, Warn = Warning,
		Error,
		Highlite,
		File, MsgBoxError, pOk, pError, Table, Ok, iText, iWarning,
		Debug, Normal, Diag
    }

	[Flags]
	public enum EFDirty : int {AirGap  = 0x01, MiscCache = 0x02, XSpan = 0x04, PhaseList = 0x08,
		JawComposition = 0x10, ENWToolName = 0x20, ProcessCS = 0x40, PoseSheet = 0x80, ZBW = 0x100, UseHornTools = 0x200}

   public enum ENCOrigin : byte { DwgOrigin, FromCorner, Absolute};


	public enum EPartView : int
	{
		
		Blank = 0,
		Drawing = 1,
		DrawingThumbnail = 2,
		Model = 3, 
		SurfaceModel = 4,
		TrimModel = 5, 
		CutCAM = 6,
		BendCAM = 7,
		FoldCAM = 8,
		Mechanism = 9,
		Layout = 10,
		TrimCAM = 11,
		KB40Pallet = 12,

		// Names the application's windows use for the views above
		Contours = Drawing, PlanView = Drawing, Flatten = Drawing, View2D = Drawing, Geo = Drawing, ProgSource = Drawing,
		Folded = Model, WireFrame = Model, Both = Model, Projection = Model,
		Stock = SurfaceModel,
		TripJob = TrimModel, TrimModelView = TrimModel,
		Flat = CutCAM, CutView = CutCAM, MachineFrom = CutCAM,
		Bend = BendCAM, BendView = BendCAM, Surface = BendCAM,
		Fold = FoldCAM, FoldView = FoldCAM, FoldModel = FoldCAM,
		LayoutView = Layout,
		Trim = TrimCAM, TrimView = TrimCAM,
	}

	/// <summary>
	/// Licence bits. 65536 (1&lt;&lt;16) and 262144 (1&lt;&lt;18) are not assigned.
	/// </summary>
	[Flags]
	public enum EFeature : ulong {
		None = 0ul, Core = 1ul, Fold = 2ul, Bend = 4ul, Hoops = 8ul,
		Laser = 16ul, Punch = 32ul, BendTSO = 64ul, BendCell = 128ul, Trial = 256ul,
		Report = 512ul, CAD2D = 1024ul, Internal = 2048ul, Valdano = 4096ul, Batch = 8192ul,
		UI = 16384ul, Developer = 32768ul,MachineDB = 131072ul, ForeignBTools = 524288ul, 
		MaterialDB = 1048576ul,
		FormDB = 2097152ul,
		Trim = 4194304ul,
		Script = 8388608ul,
		GripperTool = 16777216ul,
		ValdanoDemo = 33554432ul,
	    API = 67108864ul,
		/// <summary>The automation engine's own bit, which is the API bit.</summary>
		Engine = API,
		/// <summary>
		/// All 64 bits, so it includes every feature and every bit not yet assigned.
		/// </summary>
		All = 18446744073709551615ul, // 0xFFFFFFFFFFFFFFFF 

		/// <summary>
		/// FLAVOR_* members are combinations of the single features above. A flavour grants a
		/// feature when (flavour &amp; feature) == feature.
		/// </summary>
		FLAVOR_Touchpoint  = Core | Bend | Hoops | Report | CAD2D | Valdano | Batch | UI | FormDB,
		FLAVOR_DEV			 = Core | Fold | Bend | Hoops | Laser | Punch | BendTSO | BendCell | Report | CAD2D | Batch | UI | Developer | MachineDB | ForeignBTools | MaterialDB | FormDB | Trim | Script | GripperTool,
		FLAVOR_SDK			 = Core | Fold | Bend | Hoops | Laser | BendTSO | BendCell | Report | CAD2D | Batch | MachineDB | ForeignBTools | MaterialDB | FormDB | Script,
		FLAVOR_ENGINE		 = Core | Fold | Bend | Hoops | Laser | Punch | BendCell | Report | CAD2D | Batch | Script | API,
		FLAVOR_VALDANO		 = Report | CAD2D | Valdano | Batch | UI | MachineDB | MaterialDB | GripperTool,
		FLAVOR_BOOST		 = Report | CAD2D | Valdano | UI,
		FLAVOR_BENDVIEWER	 = Core | Bend | UI,
		FLAVOR_TALDELOR		 = Report | CAD2D | UI | MachineDB | ForeignBTools | MaterialDB | FormDB,
		FLAVOR_MIMERO		 = Core | Hoops | Laser | Report | CAD2D | Valdano | UI | MachineDB | MaterialDB | FormDB,
		FLAVOR_SFSyrerel		 = Core | Bend | Hoops | Report | CAD2D | Valdano | Batch | UI | FormDB,
		FLAVOR_EASYPRO		 = Core | Hoops | Laser | Report | CAD2D | UI
	};

	/// <summary>
	/// Values are implicit from Dev = 0. They follow a different order from the FLAVOR_* feature
	/// sets, so the two can't be cast into each other.
	/// </summary>
	public enum EFlavor : int 
	{
		Dev, Flux, Valdano, Boost, Engine, ShopFloor, Taldelor, MimeRo, Viewer, SDK, OneCore, EasyPro,
		TaldelorWindows, TaldelorFM, ValdanoOEM, Trial
	}


    public enum ELaserProcessTypes : int
    {
        Standard,
        OxygenCutting,
        HiLas,
        HighSpeed,
        CompressedAir,
        NitroLinePlasma,
        HighQuality,
        BrightLine,
        ThickLine,
        ArgonCutting,
        PrecisionCutting,
        Reliable3D,
    };

    /// <summary>
    /// Options combine. e.g. FlyLine | NanoJoints = 17.
    /// </summary>
    [Flags]
    public enum ELaserProcessOptions : int
    {
        None = 0,
        FlyLine = 1,
        CoolLine = 2,
        BevelCut = 4,
        RedFlyLine = 8,
        NanoJoints = 16
    }

    public enum EPierce : short
    {
        Normal,
        None,
        Gentle,
        Quick,
        Cool,
        Mark,
        Tool,
        Peck,
        Multi,
        RampPower,
        RampDuty,
        RampFocus,
        Power,
        Jet,
        Blow,
        OilSpray,
        SoapSpray,
        Rapid
    }

    public enum ECornerTreatment : short
    {
        DoNothing,
        Rounding,
        Looping,
        Dwell,
        Cool,
        Stop,
        Slowdown,
        BevelSharpCorner,
        BevelCylindricalRounding,
        BevelConicalPoint,//default for shapes
    }

    public enum EEpilog : short
    {
        None,
        Stop,
        Chute1,
        Chute2,
        Close,
        HeadUp,
        Dwell,
        Chute3,
        Chute4,
        SliceH,
        SliceV,
        Slice4,
        CutPlate
    }

	public enum ECLCStrategy : int
	{ 
		Partwise = 0,
		PartwiseSafe = 1,
		TIO = 2
	}
	
	public enum EGasTypes : int //Type of cutting gases
	{
		Undefined = 0,
		N2 = 1,
		O2 = 2,
		Air = 3,
		Argon = 4,
		N2O2 = 5
	}

	public enum EBevelCornerTreatment : short
	{
		SharpCorner,
		ConicalRounding,
		Looping,
		CylindricalRounding,
		ConicalPoint, //default for shapes
	}

	/// <summary>
	/// Marker shapes combine. e.g. Cross | Square = 9.
	/// </summary>
	[Flags]
	public enum EPDMode : int {
		Cross = 1,
		Plus = 2, 
		Diamond = 4, 
		Square = 8, 
		Lineup = 16, 
		Point = 32 
	};

	public enum EGripStage : int {
		/// <summary>
		/// Last (2) is a count sentinel, not a stage.
		/// </summary>
		Insert = 0, Bending = 1, Last = 2  
	};

	[Flags]
	public enum EMountFlags : int {
		NoLeftEar = 1,
		ForceLeftEar = 2,
		NoRightEar = 4,
		ForceRightEar = 8,
		NoGauging = 16,
		Longer = 64,
		Shorter = 128, 
		/// <summary>
		/// When this flag is clear, existing status is kept and only entries still at the
		/// uninitialised value 2 are filled in.
		/// </summary>
		CopyEars = 256,  //!< Apply this to CopyMountStatus - when unchecked, don't overwrite existing status but set entries that were not initialized (=2)
		TryFullInventory = 512, //!< Try a look-up based strictly on tool-ID ignoring all other TT-MT parameters in the DB
		Interactive = 1024,  //!< Ask questions to user instead of defaulting
		/// <summary>
		/// Lets the same tool fill two mounting spots at once, so the inventory count isn't used
		/// up.
		/// </summary>
		InfiniteTools = 2048, //!< Same tool may be used for two different mounting spots - used for Virtual Tool PunchHinge
		LeftBefore = ForceLeftEar, LeftAfter = NoLeftEar, RightBefore = ForceRightEar, RightAfter = NoRightEar, KeepConnections = 4096

	}

}
