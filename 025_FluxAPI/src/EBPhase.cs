namespace Flux.API
{
    // This enumeration describes EV steps for BENDS
    public enum EBPhase
    {
        /// <summary>
        /// Values are explicit and non-contiguous, so they are likely persisted or exchanged; never
        /// renumber an existing member, and pick unused values for new ones.
        /// </summary>
        PartInsert = 0,         // Part insertion; vertical position must be compatible with setup
        DownMute = 1,			// Nose down to just above part; usually used w/ Gauge Retract
        DownPinch = 2,			// Nose down to pinch; usually not used, see Gauge Retract
        GaugeRetract = 3,	    // Rear gauges and stops retract, with EN down just above part 
        Bending = 4,			// Start of bending, marks transition into protected zone
        PressHold = 5,			// Use in tonnage-limited steps, otherwise Bending
        UpRelease = 6,			// Release slack in ball screws, for steps exceeding overbend limit
        UpOpen = 7,			    // End of protected zone; this is cautions-off time for BendGuard
        PartExtract = 8,		// Extract part from die; used to set gripper for repositioning 
        PartRotate = 9,			// Span movement, part rotation for multi-bend steps
        OverBending = 10,           //bend OverBending
        Decompress = 11,            //"release" the deformation and the internal stress in the material/Part
        LowerToDie = 12,
        SpringDown = 13,

        BAReturn = 14,                //Bottom air return , python V20180207
        BATilt = 15,                 //Bottom air tilt
        PreBendSafe0           = 20,	//Raise lowest useful obstacle, e.g BG 
        PreBendSafe            = 21,	//Raise &/or laterally safe inserted part

        FrontOfStation         = 22,	//Move to in from of station
 
        PartInsertLateral      = 23,	//Insert part using lateral (X-axis) motion
        /// <summary>
        /// Out of numeric order on purpose: 27 was the free value after the PostBendSafe group, so
        /// grouping by meaning and by number differ.
        /// </summary>
        PartZCenterLateral     = 27,	//Move Z to center to allow moving clear of station in X direction

        CatchAfterBend         = 24,//to get the bend part that is could not be extracted vertically and C30/V30 could not catch the part
        PostBendSafe0          = 25,	//Raise lowest useful obstacle, e.g BG
        PostBendSafe           = 26,	//Raise &/or laterally safe needing work

        GripperSlide           = 28,	//Slide gripper along rail before station
        PostBendSafe2          = 29,	//Second safety move, facilitates routing
        /// <summary>
        /// 37 sits here beside the other post-bend safety moves even though 30 to 36 follow it in
        /// the source.
        /// </summary>
        PostBendSafe3          = 37,	// Move behind station
        OutSlide               = 30,	//Move out single rail to front of station
        OutRotateToFlat        = 31,	//Rotate to be able to transition onto other rail
        OutRotateInPlane       = 32,	//Rotate inplane
        OutLower               = 33,	//Lower towalds other rail
        OutTallFlangeBack      = 34,//for the tall flange, move B and C axis back first
        OutTallFlangeDown      = 35,	//Ensure enough clearance vertically before handoff to other gripper 
        SideSlide              = 36,   //new added for lbr 

        /// <summary>
        /// Pick phases occupy 100 to 199, drop and separation 200 to 299, regrip 300 to 399 and
        /// user phases 401 to 420; keep new members inside their block.
        /// </summary>
        PickHome               = 100,  //was moved from 41 (V1764) to 100 for LBA4 (tf-131949)
        PickImage1             = 101,  
        PickImage2             = 102,  
        PickImage3             = 103,  
        PickImage4             = 104,
        PickFlipCamera         = 110,
        PickImageSafe          = 111,
        PickApproach           = 120,  
        PickContact            = 121,  
        PickSeparate           = 122,  
        PickLiftClear          = 123,
        PickStartSwing         = 124,
        PickPreSafe            = 125,  
        PickPostSafe           = 126,  
        PickBackup             = 127,  
        PickBackup2            = 128,  
        PickSecure             = 130,
        PickLBSecure           = 131,
        PickLBApproach1        = 132,
        PickLBDeposit1         = 133,
        PickLBLift1            = 134,  
        PickLBApproach2        = 135,
        PickLBContact          = 136,  
        PickLBLift2            = 137,  
        PickLBSwing            = 138,
        JawSecure              = 140,
        JawZLevel              = 141,
        JawApproach            = 142,  
        JawContact             = 143, 
        JawSeparate            = 144,
        JawExtract             = 145,
        JawSecure2             = 146,
        JawSwing               = 147,
        JawSwing2              = 148,
        /// <summary>
        /// Upper bound of the pick block; code checking a range can compare against this.
        /// </summary>
        PickLast               = 199,
        DropAloftFore          = 200,  
        DropAloftAft           = 201, 
        DropSafe               = 202,
        DropApproach           = 203,  
        DropRelease            = 204,  
        DropRetreat            = 205,  
        DropRetreat2           = 206,  
        DropHome               = 207,  

        SepSecure1             = 210,
        SepApproach            = 211,
        SepContact             = 212,
        SepLift                = 213,
        SepSecure2             = 214,
        SepSecure3             = 215,
        SepOverPart            = 216,
        SepTouchPart           = 217,
        SepAfterPart           = 218,
        SepHome                = 219,

        // HSE drop or reposition
        DropPreSafe            = 230,
        DropApproach2          = 231,
        DropApproach3          = 232,
        DropBackup             = 233,
        DropPostSafe           = 234,

        RegripPreSafe1         = 300,
        RegripPreSafe2         = 301,
        RegripPreSafe3         = 302,
        RegripPreSafe4         = 303,
        RegripPreSafe5         = 304,
        RegripPreStnIn         = 305, 
        RegripStnIn            = 306, 
        RegripLowerToStn       = 307, 
        RegripRetract          = 308, 
        RegripSwivel1          = 310, 
        RegripSwivel2          = 311, 
        RegripSwivel3          = 312, 
        RegripSwivel4          = 313, 
        RegripSwivel5          = 314, 
        RegripSwivel6          = 315, 
        RegripSwivel7          = 316, 
        RegripSwivel8          = 317, 
        RegripSwivel9          = 318, 
        RegripSwivelNext       = 319,
        RegripGrip             = 320, 
        RegripLiftOffStn       = 321, 
        RegripPostSafe1        = 322,  
        RegripPostSafe2        = 323,  
        RegripPostSafe3        = 324,  
        RegripPostSafe4        = 325,  
        RegripPostSafe5        = 326,  
        RegripRelease          = 327,
        RegripStnOut           = 328,
        RegripStnMove          = 329,

        User1                  = 401,
        User2                  = 402,
        User3                  = 403,
        User4                  = 404,
        User5                  = 405,
        User6                  = 406,
        User7                  = 407,
        User8                  = 408,
        User9                  = 409,
        User10                 = 410,
        User11                 = 411,
        User12                 = 412,
        User13                 = 413,
        User14                 = 414,
        User15                 = 415,
        User16                 = 416,
        User17                 = 417,
        User18                 = 418,
        User19                 = 419,
        User20                 = 420,

        TurnYAroundWait        = 40,
        TurnYAroundStart       = 41,

        /// <summary>
        /// Nil and Last sit outside every phase block, so they cannot collide with a real step.
        /// </summary>
        Nil                    = 605,
        Last                   = 999
    }
}
