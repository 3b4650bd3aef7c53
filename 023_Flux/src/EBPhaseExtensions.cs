/*
 * Classifies bend-cycle phases for the simulation. A custom phase (values 401 to 420) is first
 * replaced by its waypoint's anchor in the given stage. The result is then tested against fixed
 * phase sets or against ranges of the enum, so the range checks depend on the numeric order of
 * EBPhase's members. The checks that take no stage compare the phase as given, without resolving a
 * custom phase.
 */
using System.Collections.Generic;
using static Flux.EBPhase;

namespace Flux
{
    public static class EBPhaseExtensions
    {
        /// <summary>
        /// A phase can belong to several sets; for example, PreBendSafe is in the before-bending,
        /// before-insert and before-gauge-retract sets.
        /// </summary>
        static readonly HashSet<EBPhase> sAfterBending = new HashSet<EBPhase>
        {
            UpRelease, UpOpen, PartExtract, PartRotate, RegripStnMove, PostBendSafe, PostBendSafe0,
            RegripSwivel3, RegripSwivel4, RegripSwivel5, RegripSwivel6, RegripSwivel7
        };

        static readonly HashSet<EBPhase> sIsOrAfterRegrip = new HashSet<EBPhase>
        {
            RegripGrip, UpOpen, PostBendSafe
        };

        static readonly HashSet<EBPhase> sBeforeBending = new HashSet<EBPhase>
        {
            PartInsert, DownMute, DownPinch, GaugeRetract, LowerToDie, PreBendSafe0, PreBendSafe,
            FrontOfStation, PartInsertLateral, PartZCenterLateral, SpringDown, GripperSlide,
            RegripRetract, RegripSwivel1
        };

        static readonly HashSet<EBPhase> sBeforePartInsert = new HashSet<EBPhase>
        {
            PreBendSafe, PreBendSafe0, FrontOfStation, GripperSlide
        };

        /// <summary>
        /// The before-bending set without GaugeRetract, RegripRetract and RegripSwivel1.
        /// </summary>
        static readonly HashSet<EBPhase> sBeforeGaugeRetract = new HashSet<EBPhase>
        {
            PartInsert, DownMute, DownPinch, LowerToDie, PreBendSafe0, PreBendSafe,
            FrontOfStation, PartInsertLateral, PartZCenterLateral, SpringDown, GripperSlide
        };

        static readonly HashSet<EBPhase> sDuringBending = new HashSet<EBPhase>
        {
            Bending, CatchAfterBend, OverBending, PressHold, Decompress
        };

        public static EBPhase AnchorPhase(this EBPhase phase, IBSimStage stage)
        {
            if (phase.IsCustom())
            {
                // Falls back to the custom phase itself when the stage yields no waypoint for it
                // or the waypoint's anchor is null.
                return stage.Waypoints.SafeGet(phase)?.Anchor ?? phase;
            }
            else
                return phase;
        }

        public static bool AfterBending(this EBPhase phase, IBSimStage stage) 
            => sAfterBending.Contains(phase.AnchorPhase(stage)); 

        public static bool IsOrAfterRegripGrip(this EBPhase phase, IBSimStage stage) 
            => sIsOrAfterRegrip.Contains(phase.AnchorPhase(stage));

        public static bool BeforeBending(this EBPhase phase, IBSimStage stage)
            => sBeforeBending.Contains(phase.AnchorPhase(stage));

        public static bool BeforePartInsert(this EBPhase phase, IBSimStage stage)
            => sBeforePartInsert.Contains(phase.AnchorPhase(stage));

        public static bool BeforeGaugeRetract(this EBPhase phase, IBSimStage stage)
            => sBeforeGaugeRetract.Contains(phase.AnchorPhase(stage));

        public static bool DuringBending(this EBPhase phase, IBSimStage stage)
            => sDuringBending.Contains(phase.AnchorPhase(stage));

        /// <summary>
        /// Both bounds are inclusive, giving 20 custom phase values.
        /// </summary>
        public static bool IsCustom(this EBPhase phase) => (int)phase >= 401
            && (int)phase <= 420;

        public static bool IsImaging(this EBPhase phase, IBSimStage stage)
        {
            phase = phase.AnchorPhase(stage);
            return phase >= ImRightRetract && phase <= ImLeftRetract;
        }
        /// <summary>
        /// Covers Settle up to AcbRetract, plus OverBending wherever it falls in the enum.
        /// </summary>
        public static bool IsACBMovingPhase(this EBPhase phase) =>
            phase >= Settle && (phase <= AcbRetract || phase == OverBending);

        public static bool IsSepSheetHolding(this EBPhase phase, IBSimStage stage)
        {
            phase = phase.AnchorPhase(stage);
            return phase >= SepSheetRetract && phase <= SepSheetDryClamp;
        }

        public static bool IsSepSheet(this EBPhase phase, IBSimStage stage)
        {
            phase = phase.AnchorPhase(stage);
            return phase >= St7LeftRetract && phase <= St7RightRetract;
        }

        /// <summary>
        /// Same shape as IsACBMovingPhase but starting at ACBStart.
        /// </summary>
        public static bool IsWingDieMovingPhase(this EBPhase phase) =>
            phase >= ACBStart && (phase <= AcbRetract || phase == OverBending);

        public static bool NeedsCrashTest(this EBPhase phase, bool robotic)
        {
            // OverBending needs a crash test in every cell.
            if (phase == OverBending)
                return true;
            if (robotic)
            {
                // Robotic cells test LowerToDie, PreBendSafe, PostBendSafe and the range
                // ACBStart..AcbRetract except DownPinch; && binds tighter than ||, so the range
                // test forms one term.
                return phase == LowerToDie || phase == PreBendSafe || phase == PostBendSafe
                    || phase >= ACBStart && phase <= AcbRetract && phase != DownPinch;
            }
            else
            {
                // Other cells test phases strictly between ACBStart and Wait, with both ends
                // excluded.
                return phase > ACBStart && phase < Wait;
            }
        }

        public static bool HoldingRegripPart(this EBPhase phase, IBSimStage stage)
        {
            phase = phase.AnchorPhase(stage);
            // Inclusive range in enum order from RegripGrip to RegripWing7LockDown.
            return phase >= RegripGrip && phase <= RegripWing7LockDown;
        }

        public static bool PartOnRegripStn(this EBPhase phase, IBSimStage stage)
        {
            phase = phase.AnchorPhase(stage);
            // Starts earlier, at InsertLocked, but shares its upper end with HoldingRegripPart.
            return phase >= InsertLocked && phase <= RegripWing7LockDown;
        }
    }
}
