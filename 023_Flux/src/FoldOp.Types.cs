#nullable disable

using System;

namespace Flux;

public sealed partial class FoldOp : FSimStage, ISheafSite
{
	[Flags] public enum ECrashTest : ulong
	{
		None		 = 0, 
		// JawLift core & EdgeBend edges use ENW, CoinBend core uses ENWPlate, other edges use Part.
		// RotateJaw after at ~90 deg. may assume any edge, so PartPart for phantom; also for P86; also P86 low edge results in ENWPart before calc.
		PartPart	 = (1ul << 0), // Part.Shape around Phantom.Shape (subset of work packet, includes rotate usually, but 2D so ignores Pivot.Z)	
		BGPart		 = (1ul << 4), // Corner Part with Background
		FGPart	     = (1ul << 40), // Without rotation, vs. own Phantom.Shape (not subset of work packet, ignores rotate, ignores pivot)
		UJawPart	 = (1ul << 1), // FlexiJaw
		LJawPart	 = (1ul << 2), // lower jaw or it's band stop
		HornPart	 = (1ul << 35), // BendHornOp
		ENWPart	     = (1ul << 5), // ENW or tident with leading edge can reach 60 degrees
		ENWPlatePart = (1ul << 6), // PBBEnw plate, possibly placed with high P86
		BladePart	 = (1ul << 3), // with RenderGraph Blade or P86Blade
		CFramePart   = (1ul << 18),
		ZBWPart	     = (1ul << 7),
		ZBWGauging   = (1ul << 34), // For sideways cannot-reach calc, if ZBWGauging & !TableShape, ignore Backup
		TablePart    = (1ul << 12), // If back panel moving see DepthChanged, otherwise changes around Opp, Flange
		ZBWFramePart = (1ul << 23),
		RotorPart    = (1ul << 31), // Rotor tooling crashes before Blade starts
		RFramePart   = (1ul << 41), // Rotor frame like RFArm
		// GripRotate operations ---------- lateWArmOp before rotate, wArmOp later (Hydroform)
		GripperPart	 = (1ul << 25), // Pivot.Gripper used, set of all parts
		GripLJ		 = (1ul << 26), // version of grip only intersecting Edge.Shape near headed edge
		GripUJ		 = (1ul << 27), // version of grip only intersecting Edge.Point
		GripENW2	 = (1ul << 30), // version of grip only intersecting Edge.Shape_2 near headed edge
		/// <summary>
		/// BladeUJ and BladeLJ share bit 3 with BladePart and bits 1 and 2 with UJawPart and
		/// LJawPart, so a test for any of those bits also matches these combinations.
		/// </summary>
		BladeUJ		 = (1ul << 3) | (1ul << 1), 
		BladeLJ		 = (1ul << 3) | (1ul << 2), 
		/// <summary>
		/// ZBWOrFrame is the union of ZBWPart and ZBWFramePart, so HasFlag on it is true only when
		/// both bits are set.
		/// </summary>
		ZBWOrFrame   = (1ul << 7) | (1ul << 23),
		/// <summary>
		/// All leaves out GripUJ and the combined values, so GripUJ is never enabled through All.
		/// </summary>
		All          = PartPart | BGPart | FGPart | UJawPart | LJawPart | HornPart | ENWPart | ENWPlatePart | BladePart | CFramePart
		             | ZBWPart | ZBWGauging | TablePart | ZBWFramePart | RotorPart | RFramePart | GripperPart | GripLJ | GripENW2,
	}

	[Flags] enum EFlags : ulong // Follow this sequence when adding flags, sequence is based on hexadecimal and OriginalFold Flag values!
	{
		TwoPhaseFold = 1,
		Hem = 2,
		DownFold = 4,
		FlipCS = 8,
		SectionStart = 16,
		SectionEnd = 32,
		SplitJaw = 64,
		BladeLimitLeft = 128, // more than just P86
		BladeLimitRight = 256, // uses P86.Top or BentHem, otherwise !TreatAsFlat
		/// <summary>
		/// SmallZBend2 is 1 &lt;&lt; 29, the same bit as 536870912, placed between lower values to
		/// keep the bit layout described above.
		/// </summary>
		SmallZBend2 = 1 << 29,	// for inline filtering on OriginalFold.Edge.Flags, differs from ZBW.Flags
		SideBranch = 1024,
		SideBranchChecked = 2048,
		Skip = 4096,	// external FoldOp that doesn't include ZBW gauging or inspection
		/// <summary>
		/// Bit 8192 is not assigned here; the values are not contiguous.
		/// </summary>
		CustomAirGap = 16384,
		TwoStrokesAirGap = 32768, // For StrokeCurve, AirDistanceFinalStroke must be additive, because last stroke pushes in
		/// <summary>
		/// TwoPhaseXFeed and ReduceJawLift are both 1 &lt;&lt; 23, so neither can be told apart
		/// from the other once set.
		/// </summary>
		TwoPhaseXFeed = 1 << 23,
		BaseMoving = 1 << 16, // moving down for EdgeWrap if MaxHeight < topHemAtMaxTilt.FlatY
		UsesENW = 1 << 17,
		UsesENWForPreBend = 1 << 18,
		UsesENWForRegrip = 1 << 19,
		RadiusBend = 1 << 20,
		P86No = 1 << 21, 
		P86Yes = 1 << 22,	// last to adhere to OriginalFold.Edge.Flags
		ReduceJawLift = 1 << 23,	// Saw in JawCrashPair
		HemWithWiderJaw = 1 << 24,
		HemAtToe = 1 << 25,
		HemWithENW300 = 1 << 27,	// For Edge.RotateHeadOp (not really hem) and ENW.Op.AxisBend
		LiftBeforePushIn = 1 << 26, // For Push-in folds (air, bottom or top)
		NewCore = 1 << 28, 		// For Regrip
		ENWDownRadius = 1 << 30,  // For regrip calc
		/// <summary>
		/// 1u &lt;&lt; 31 is written unsigned so the bit converts to the ulong value 2147483648
		/// without becoming a negative int.
		/// </summary>
		RecenterAfter = 1u << 31, // To place when Haws out, should recentering be postponed to Haws retract among AssumedPhantomShape calints
		UsesZBW = 1ul << 32	// cached: the op uses the ZBW tool
	}

	public enum ESkipReason
	{
		None = 0,
		TooDeep,
		JawCrash,
		CFrameCrash,
		/// <summary>
		/// WingTooLong is 5 and BladeCrash is 4, so the listed order differs from the numeric
		/// order; CantManipulate follows as 7.
		/// </summary>
		WingTooLong = 5,
		BladeCrash = 4,
		UserSkipped = 6,
		CantManipulate,
		BendInHole,
		TooMuchTurn,
		CantLift,
		PartWouldFlip,
		Inapplicable,
		Unnecessary,
		Unavailable
	}

	/// <summary>
	/// Each value must fit in 16 bits; the highest in use is 128.
	/// </summary>
	[Flags] private enum EntFlag : ushort // linked by KeyOf(polyUsedForCrashing.Flags), but not Edge.Flags, Should be aligned with each other            
	{
		Leeward = 1,	// Leeward wing of any core (CrashTest(Entity) uses Scribe flag for moving edge)
		Deforming = 1 << 1,	// Working on Overbend.HalfTool	
		Adjacent = 1 << 2, // Out of Jaw.Graph, Belong to an adjacent Jaw, Don't offset like wings after real fold.
		Shim = 1 << 3, // small faces within Graph that jaw will crash if not shimmed		
		Grip = 1 << 4, // Gripper and it's straps (version _1)		
		Moving = 1 << 5, // body (decoration if normal, but crashes as moving geometry)
		Moved = 1 << 6, // body (for hidden line calc that only removes moving body geometry)
		Backwall = 1 << 7, // Backwall shim that causes hold calc to exit with !hasHold		
	}
}
