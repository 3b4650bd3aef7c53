using System;

namespace Flux.API
{
    [Flags]
    public enum ECutStatus : ulong
    {
        /// <summary>
        /// Bits 5 to 31 are unused; the later flags start at bit 32.
        /// </summary>
        OK = 0,
        PartOverlap = (1uL << 0),
        OutOfMachineStroke = (1uL << 1),
        UntooledPlines = (1uL << 2),
        OuterBeforeInner = (1uL << 3),
        GrainMismatch = (1uL << 4),
        PartFallingUnder = (1uL << 32),
        BadLTT = (1uL << 33),
        BadCLTooling = (1uL << 34),
        TinyContours = (1uL << 35),
        BeamCompIssues = (1uL << 36),
        CutPathsOutsideOuter = (1uL << 37),
        CutPathsOutsideMachiningBound = (1uL << 38),
    }
}
