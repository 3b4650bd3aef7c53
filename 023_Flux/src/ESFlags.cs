using System;

namespace Flux
{
    /// <summary>
    /// Status flags for entities such as CutEntity and Tooling.
    /// </summary>
    [Flags]
    public enum ESFlags : ulong
    {
        /// <summary>
        /// Entity is currently selected in the UI.
        /// </summary>
        Selected = 1ul << 0,

        /// <summary>
        /// Runs along the owner curve.
        /// </summary>
        AlongOwner = 1ul << 1,

        /// <summary>
        /// The along-owner state has been computed.
        /// </summary>
        AlongOwnerComputed = 1ul << 2,

        /// <summary>
        /// Nibbling.
        /// </summary>
        Nibbling = 1ul << 3,

        /// <summary>
        /// The approach angle is fixed.
        /// </summary>
        ApproachLieFixed = 1ul << 4,

        /// <summary>
        /// Rotate while cutting.
        /// </summary>
        RotateWhileCut = 1ul << 5,

        /// <summary>
        /// Bit 6 is named only by its abbreviation here.
        /// </summary>
        LAA = 1ul << 6,

        /// <summary>
        /// Single hole.
        /// </summary>
        SingleHole = 1ul << 7,

        /// <summary>
        /// Forces left-side offset along owner.
        /// </summary>
        ForceOffsetLeft = 1ul << 8,

        /// <summary>
        /// Forces right-side offset along owner.
        /// </summary>
        ForceOffsetRight = 1ul << 9,

        /// <summary>
        /// Slugout.
        /// </summary>
        Slugout = 1ul << 10,

        /// <summary>
        /// Skip this entity during interference checking.
        /// </summary>
        SkipInterfere = 1ul << 11,

        /// <summary>
        /// Macro shape.
        /// </summary>
        MacroShape = 1ul << 12,

        /// <summary>
        /// Full cut.
        /// </summary>
        FullCut = 1ul << 13,

        /// <summary>
        /// Joint at the start.
        /// </summary>
        StartJoint = 1ul << 14,

        /// <summary>
        /// Joint at the end.
        /// </summary>
        EndJoint = 1ul << 15,

        /// <summary>
        /// Automatically make a joint when placed on the sheet layout.
        /// </summary>
        AutoJointOnLayout = 1ul << 16,

        /// <summary>
        /// Contains a tiny contour.
        /// </summary>
        TinyContour = 1ul << 17,

        /// <summary>
        /// This tooling has offset issues.
        /// </summary>
        OffsetIssues = 1ul << 18,

        /// <summary>
        /// Marks this tooling as being already checked for offset issues.
        /// </summary>
        OffsetIssuesChecked = 1ul << 19,

        /// <summary>
        /// Starts on the sheet edge.
        /// </summary>
        StartOnSheetEdge = 1ul << 20,

        /// <summary>
        /// Ends on the sheet edge.
        /// </summary>
        EndOnSheetEdge = 1ul << 21,

        /// <summary>
        /// Composite flags to skip during identity processing.
        /// </summary>
        SkipForIdentity = AlongOwnerComputed | AutoJointOnLayout | OffsetIssuesChecked,
    }
}
