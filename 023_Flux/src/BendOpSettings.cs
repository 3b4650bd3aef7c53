/*
 * Holds the per-bend operation parameters as typed properties over the shared settings site: ram
 * speeds, positions and delays, back-gauge axis speeds and transitions, bend-aid values, and
 * safety and foot-switch choices. BendCAMSettings.OpDefault returns a fresh instance over the same
 * site each time. All reads go to the store through the base Get/Set accessors. The setters pass
 * values through unchanged, so the [Range] attributes are not enforced here. The one exception is
 * RamZSafety, whose getter raises small stored values.
 */
#region Using directives

using System;

using static System.Math;

#endregion

namespace Flux
{
    public class BendOpSettings : Sheaf
    {
        public BendOpSettings(ISheafSite site) : base(site) { }

        // ----------------

        [GroupNom(5)]
        [Range(10, 500, 10)]
        [Speed]
        public float RamVClosing
        {
            // The attributes say what the value is but do not constrain it. A stored 600 is
            // returned as 600 even though the declared range ends at 500.
            get { return GetF(SH.RamVClosing); }
            set { Set<float>(SH.RamVClosing, value); }
        }

        /// <summary>
        /// This carries the same GroupNom number as RamVClosing, so both properties are tagged with
        /// one group value.
        /// </summary>
        [GroupNom(5)]
        [Range(2, 25, 0.1)]
        [Length]
        public float RamZSafety
        {
            // Reading floors the value at 2. A stored 1.5 reads as 2 and a stored 3 reads as 3. A
            // NaN fails the z < 2 test and is returned as NaN.
            get { var z = GetF(SH.RamZSafety); return z < 2 ? 2 : z; }
            // The setter does not apply the floor, so the store can hold values below 2 that this
            // getter never reports.
            set { Set<float>(SH.RamZSafety, value); }
        }

        public float HemMutePoint
        {
            get { return GetF(SH.HemMutePoint); }
            set { Set<float>(SH.HemMutePoint, value); }
        }

        [Range(1, 100, 1)]
        [Speed]
        public float RamVPinch
        {
            get { return GetF(SH.RamVPinch); }
            set { Set<float>(SH.RamVPinch, value); }
        }

        /// <summary>
        /// This is the only ram setting declared with a negative lower bound (−5). Code using the
        /// value should expect either sign.
        /// </summary>
        [Range(-5, 5, 0.01)]
        [Length]
        public float RamPinchCorrect
        {
            get { return GetF(SH.RamPinchCorrect); }
            set { Set<float>(SH.RamPinchCorrect, value); }
        }

        [Range(0, 10, 0.1)]
        [Time]
        public float RamPinchDelay
        {
            get { return GetF(SH.RamPinchDelay); }
            set { Set<float>(SH.RamPinchDelay, value); }
        }

        [Range(1, 25, 0.5)]
        [Speed]
        public float RamVBend
        {
            get { return GetF(SH.RamVBend); }
            set { Set<float>(SH.RamVBend, value); }
        }

        [Range(0, 10, 0.1)]
        [Time]
        public float RamBendDelay
        {
            get { return GetF(SH.RamBendDelay); }
            set { Set<float>(SH.RamBendDelay, value); }
        }

        [Range(1, 25, 0.5)]
        [Speed]
        public float RamVDecompress
        {
            get { return GetF(SH.RamVDecompress); }
            set { Set<float>(SH.RamVDecompress, value); }
        }

        /// <summary>
        /// Stored separately from RamZDecompress and RamVDecompress. This class does not link the
        /// flag to those values.
        /// </summary>
        public bool RamAutoDecompress
        {
            get { return GetB(SH.RamAutoDecompress); }
            set { Set<bool>(SH.RamAutoDecompress, value); }
        }

        [Range(0, 25, 0.1)]
        [Length]
        public float RamZDecompress
        {
            get { return GetF(SH.RamZDecompress); }
            set { Set<float>(SH.RamZDecompress, value); }
        }

        [Range(1, 100, 1)]
        [Length]
        [Skip]
        public float RamZRelease
        {
            get { return GetF(SH.RamZRelease); }
            set { Set<float>(SH.RamZRelease, value); }
        }

        [Range(10, 220, 10)]
        [Speed]
        public float RamVOpen
        {
            get { return GetF(SH.RamVOpen); }
            set { Set<float>(SH.RamVOpen, value); }
        }

        /// <summary>
        /// RamZOpen and RamMinZOpen are separate keys with the same declared range. Nothing here
        /// keeps RamZOpen at or above RamMinZOpen.
        /// </summary>
        [Range(10, 500, 10)]
        [Length]
        [Skip]
        public float RamZOpen
        {
            get { return GetF(SH.RamZOpen); }
            set { Set<float>(SH.RamZOpen, value); }
        }

        [Range(10, 500, 10)]
        [Length]
        public float RamMinZOpen
        {
            get { return GetF(SH.RamMinZOpen); }
            set { Set<float>(SH.RamMinZOpen, value); }
        }

        [Range(-10, 10, 0.1)]
        [Degree]
        [Skip]
        public float AngleCorrection
        {
            get { return GetF(SH.AngleCorrection); }
            set { Set<float>(SH.AngleCorrection, value); }
        }

        /// <summary>
        /// The five back-gauge axis speeds (X, Y1, Y2, Z1, Z2) each have their own key and the same
        /// declared range of 10–1000. Changing one does not change the others.
        /// </summary>
        [GroupNom(7)]
        [Range(10, 1000, 50)]
        [Speed]
        public float BGXSpeed
        {
            get { return GetF(SH.BGXSpeed); }
            set { Set<float>(SH.BGXSpeed, value); }
        }

        [Range(10, 1000, 50)]
        [Speed]
        public float BGY1Speed
        {
            get { return GetF(SH.BGY1Speed); }
            set { Set<float>(SH.BGY1Speed, value); }
        }

        [Range(10, 1000, 50)]
        [Speed]
        public float BGY2Speed
        {
            get { return GetF(SH.BGY2Speed); }
            set { Set<float>(SH.BGY2Speed, value); }
        }

        [Range(10, 1000, 50)]
        [Speed]
        public float BGZ1Speed
        {
            get { return GetF(SH.BGZ1Speed); }
            set { Set<float>(SH.BGZ1Speed, value); }
        }

        [Range(10, 1000, 50)]
        [Speed]
        public float BGZ2Speed
        {
            get { return GetF(SH.BGZ2Speed); }
            set { Set<float>(SH.BGZ2Speed, value); }
        }

        public EBGTransition BGTransition
        {
            get { return Get<EBGTransition>(SH.BGTransition); }
            set { Set<EBGTransition>(SH.BGTransition, value); }
        }

        /// <summary>
        /// At 0–60 this is declared much wider than the ram delays, which are 0–10.
        /// </summary>
        [Range(0, 60, 0.1)]
        [Time]
        public float BGTransitionDelay
        {
            get { return GetF(SH.BGTransitionDelay); }
            set { Set<float>(SH.BGTransitionDelay, value); }
        }

        public EBGMovePath BGMovePath
        {
            get { return Get<EBGMovePath>(SH.BGMovePath); }
            set { Set<EBGMovePath>(SH.BGMovePath, value); }
        }

        public bool BGParallelRetract
        {
            get { return GetB(SH.BGParallelRetract); }
            set { Set<bool>(SH.BGParallelRetract, value); }
        }

        /// <summary>
        /// This GroupNom value is also used on HemPrebendAngle in BendCAMSettings. The number is an
        /// attribute argument only and does not link the two stores.
        /// </summary>
        [GroupNom(4)]
        [Range(0, 20, 0.1)]
        [Length]
        public float BendToolShorterBy
        {
            get { return GetF(SH.BendToolShorterBy); }
            set { Set<float>(SH.BendToolShorterBy, value); }
        }

        [Range(10, 100, 1)]
        [Length]
        public float MinAirgap
        {
            get { return GetF(SH.MinAirgap); }
            set { Set<float>(SH.MinAirgap, value); }
        }

        /// <summary>
        /// BAUpSpeed and BADownSpeed are stored independently, with different declared ranges
        /// (10–70 and 1–23). Neither is derived from the other.
        /// </summary>
        [Range(10, 70, 0.1)]
        [AngularSpeed]
        public float BAUpSpeed
        {
            get { return GetF(SH.BAUpSpeed); }
            set { Set<float>(SH.BAUpSpeed, value); }
        }

        [Range(1, 23, 0.1)]
        [AngularSpeed]
        public float BADownSpeed
        {
            get { return GetF(SH.BADownSpeed); }
            set { Set<float>(SH.BADownSpeed, value); }
        }

        [Skip]
        public float SafetyStopAngle
        {
            get { return GetF(SH.SafetyStopAngle); }
            set { Set<float>(SH.SafetyStopAngle, value); }
        }

        [Skip]
        public EBAMethod BAMethod
        {
            get { return Get<EBAMethod>(SH.BAMethod); }
            set { Set<EBAMethod>(SH.BAMethod, value); }
        }

        [Skip]
        public float BATiltAngle
        {
            get { return GetF(SH.BATiltAngle); }
            set { Set<float>(SH.BATiltAngle, value); }
        }

        [Skip]
        public float BATiltSpeed
        {
            get { return GetF(SH.BATiltSpeed); }
            set { Set<float>(SH.BATiltSpeed, value); }
        }

        [Skip]
        public float BADecompression
        {
            get { return GetF(SH.BADecompression); }
            set { Set<float>(SH.BADecompression, value); }
        }

        [Skip]
        public float BAStaticAngle
        {
            get { return GetF(SH.BAStaticAngle); }
            set { Set<float>(SH.BAStaticAngle, value); }
        }

        [Skip]
        public float BAStaticSpeed
        {
            get { return GetF(SH.BAStaticSpeed); }
            set { Set<float>(SH.BAStaticSpeed, value); }
        }

        /// <summary>
        /// Uses the same EBendSafety enum as BendCAMSettings.BGModeOverride but a different SH key,
        /// so the two can hold different values.
        /// </summary>
        [Skip]
        public EBendSafety BendSafetyMethod
        {
            get { return Get<EBendSafety>(SH.BendSafetyMethod); }
            set { Set<EBendSafety>(SH.BendSafetyMethod, value); }
        }

        /// <summary>
        /// Like every other property here, the value is passed straight to Set with no checks.
        /// </summary>
        public EFootSwitch FootSwitch
        {
            get { return Get<EFootSwitch>(SH.FootSwitch); }
            set { Set<EFootSwitch>(SH.FootSwitch, value); }
        }
    }
}
