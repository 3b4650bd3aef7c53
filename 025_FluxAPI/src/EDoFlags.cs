using System;

// This enumeration describes various Tryout and Scut flags

namespace Flux.API
{
    /// <summary>
    /// Flag bits are declared out of numeric order; before adding one, check that its bit is not
    /// already taken anywhere in the list.
    /// </summary>
    [Flags]
    public enum EDoFlags : ulong
    {
        KeepSetups = 1uL << 0, // Keep built tools and existing setups
        KeepSequence = 1uL << 1, // Keep existing bend sequence
        Incremental = 1uL << 2, // Pertains to sketching more bends on existing part
        IgnoreOverbendCrash = 1uL << 3, // Ignore overbend of non-sequenced bend support 
        DontMergeSetups = 1uL << 4, // Keep transitioned setups separate
        DontUseExistingSetups = 1uL << 5, // Don't consider switching to an existing setup, force new setups
        NoACB = 1uL << 13, // Ignore angle control breakpoints during transitioning
        IgnoreToolHints = 1uL << 14, // Do not use <tool_hint> tags to transition to alternate punch/die
        Ignore2DSeq = 1uL << 16, // Ignore (incomplete) 2D sequences
        FirstCut = 1uL << 17, // Used when part contours change, tool sequences are retained when possible
        NoZBend = 1uL << 21, // Ban use of Z-bending (including ZACB?)
        KeepBendAid = 1uL << 29, // Retain current bend aid (if important)

        PrepareForFold = 1uL << 6, // Leave material flat and ready for fold
        Interactive = 1uL << 7, // Set if flat size was confirmed in editor
        HonorFlatSize = 1uL << 8, // Honor the laser-calculated flat size regardless of the GAP recomputation it requires
        Honor3DSize = 1uL << 9, // Keep 3D size rather than adjusting to 2D
        NoGAPAdjust = 1uL << 10, // Size is already adjusted, don't adjust
        AlignAfterUnfold = 1uL << 15, // Rebase to short lower left corner after unfolding, perform DXF->ZDX feature alignment
        NeverFlipDrawing = 1uL << 19, // Don't flip the drawing when matching bottom side bends with die
        /// <summary>
        /// Combined mask of the GAP bits; clear it before setting a single GAP mode so that two
        /// modes never stay set together.
        /// </summary>
        GAPStrategy = HonorFlatSize | Honor3DSize | NoGAPAdjust, // Mask of the GAP handling bits
        UpdateSeqNo = 1uL << 20, // Increment SeqNo for this drawing
        UseModelCS = 1uL << 22, // Laser-calc flat, set if shallow 3D rep does not correspond to shallow 2D
        ShallowThicken = 1uL << 18, // With one thickness input, return compatible representation with single TOP chain only
        NoMatlCheck = 1uL << 24, // Skip check for uniform material comparable to machine spans
        DropAllTooling = 1uL << 25, // Advise Tryout that tooling will soon be dropped from library, for conflification
        OnlySplShapes = 1uL << 26, // Used for Margining
        SuppressFinishingRules = 1uL << 27, // Used to avoid finishing rules being applied during bend sequence calculation.
        ShearedSheet = 1uL << 28, // Used to specify material is sheared, not cut. Shearing requires extra web material between parts.

        Quiet = 1uL << 11, // Don't print info during srcbend calculation, messages will still be in DRAWING_INFO -> diagnostics struct
        ForceKFactor = 1uL << 12, // Force the use of auto-straightness, which can occasionally save an otherwise crashed setup
        Recursing = 1uL << 23, // Retry hack, for protection from V1973.8 bug
        /// <summary>
        /// Zero, meaning no options are set.
        /// </summary>
        Default = 0
    }
}
