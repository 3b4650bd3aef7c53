using System;
using Point3 = System.Windows.Media.Media3D.Point3D;
using Quaternion = System.Windows.Media.Media3D.Quaternion;
using Vector3 = System.Windows.Media.Media3D.Vector3D;
using Bound2 = System.Windows.Rect;
using System.Windows.Media.Media3D;
using System.Windows;
using System.Windows.Controls;
using System.Numerics;
using Flux.Internal;

namespace Flux
{
    public sealed partial class BendOp : ISheafSite, IBSimStage, DorlaNiaStage, INotifyPropChanged
    {
        /// <summary>
        /// Bit flags for crash checks; All must be widened to take in every check added here.
        /// </summary>
        [Flags]
        private enum ECrashTest : ulong
        {
            None = 0,
            /// <summary>
            /// Bit 9 is used while bits 0 to 8 stay free.
            /// </summary>
            BG = 1 << 9,

            All = BG,
        }

        /// <summary>
        /// Per-bend state bits held together in one uint; bit 2 has no name, so a raw value with it
        /// set shows no name for that bit.
        /// </summary>
        [Flags]
        private enum EFlags : uint
        {
            FlipInsert         = 1 << 0,
            Tagged             = 1 << 1,
            Skip               = 1 << 3,
            Prebent            = 1 << 4,
            Bumping            = 1 << 5,
            BumpLocked         = 1 << 6,
            Selected           = 1 << 7,
            DVSlot2            = 1 << 8,
            CustomDeduction    = 1 << 9,    // custom bend deduction
            DINDeduction       = 1 << 10,   // DIN standard deduction
            RegripAtClamp      = 1 << 11,   // TRUE : regrip at clamp
            RegripPostBend     = 1 << 12,   // TRUE : do regrip after bending
            RegripAtStn        = 1 << 13,   // TRUE : regrip at a station
            Postbent           = 1 << 14,   // TRUE : this stage has been bent
            InsertBeforeBG     = 1 << 15,   // TRUE; sheet to be inserted before moving the back gauge
            BGAdjusted         = 1 << 16,   // TRUE; backgauge was adjusted
            Assymetric         = 1 << 17,   // TRUE; Bend mounts are asymmetric
            RotateZBend        = 1 << 18,
            TryRegripAtClamp   = 1 << 19,  // TRUE; Try to regrip at the clamp
            TryRegripPostBend  = 1 << 20,  // TRUE; Try to regrip after bending
            AvoidLaserACB      = 1 << 21,
            /// <summary>
            /// Once set, the ground height is kept and not computed again.
            /// </summary>
            GroundComputed     = 1 << 22,  // TRUE;  Ground height has been computed and should not be recomputed
            FlipLocked         = 1 << 23,
            OpenStrokeLocked   = 1 << 24,
            SheetSupported     = 1 << 25,
            GripperSTurn       = 1 << 26,  // S-turn should happen with gripper
            SkipPreSafe        = 1 << 27,
            PreBendLocked      = 1 << 28,
            ZBend              = 1 << 29,
        };

        /// <summary>
        /// Per-entity state bits packed in one byte, so at most eight flags fit.
        /// </summary>
        [Flags]
        private enum EntFlag : byte
        {
            None      = 0,
            Fixed     = 1 << 0,
            Deforming = 1 << 1,
            Ground    = 1 << 2,
        }

        /// <summary>
        /// One timed phase of a bend; Time is a float, in units set by whoever fills it.
        /// </summary>
        public struct TimeStep
        {
            public EBPhase Phase;
            public float Time;
        }
    }
}
