using System;

namespace Flux.API
{
    [Flags]
    public enum ECutStatus : ulong
    {
        /// <summary>
        /// Bits 10 to 31 are unused; the later flags start at bit 32.
        /// </summary>
        OK = 0,
        PartOverlap = (1uL << 0),
        OutOfMachineStroke = (1uL << 1),
        UntooledPlines = (1uL << 2),
        OuterBeforeInner = (1uL << 3),
        GrainMismatch = (1uL << 4),
        // Results of other cutting engines, which this one never reports.
        Overthick = (1uL << 5),
        Optimized = (1uL << 6),
        Missing = (1uL << 7),
        TGridFault = (1uL << 8),
        HMMFault = (1uL << 9),
        PartFallingUnder = (1uL << 32),
        BadLTT = (1uL << 33),
        BadCLTooling = (1uL << 34),
        TinyContours = (1uL << 35),
        BeamCompIssues = (1uL << 36),
        CutPathsOutsideOuter = (1uL << 37),
        CutPathsOutsideMachiningBound = (1uL << 38),
    }
}
