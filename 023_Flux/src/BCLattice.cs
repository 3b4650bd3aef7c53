/*
 * Holds the settings of a regular stacking pattern for a deposit: option flags, part and stack
 * shifts, pitch, per-axis quantities, drop heights, gap and the yaw of the first and second part.
 * Kind derives the deposit kind from the flags in a fixed priority order. The part yaws are read
 * lazily from the owner's deposits and cached. PostLoad adjusts flags and pitch angle for objects
 * whose version number is below 4 or below 11.
 */
using System;
using System.Collections.Immutable;

namespace Flux
{
    /// <summary>
    /// A very simple bucket where deposit parts can be stacked in a regular manner.
    /// This has a width and a depth that is barely closer than the part dimensions.
    /// Together with the stacking height, this defines the deposit qunatity.
    /// </summary>
    public class BCLattice
    {
        [Flags]
        private enum EFlags 
        {
            TwoParts    = 1 << 0,
            Part2Rotated= 1 << 2,
            Inclined    = 1 << 5,
            Separator   = 1 << 6,
            Conveyor    = 1 << 7,
            Stable      = 1 << 8,
            Basket      = 1 << 9,
            Weave       = 1 << 10,
            Manual      = 1 << 12,
        }

        private readonly BCellTech mOwner;

        /// <summary>
        /// Only Part2Rotated is set at construction; every other option starts cleared.
        /// </summary>
        private EFlags Flags = EFlags.Part2Rotated;

        private float PitchAngle;
        public Vector3 StackShift;

        public Point2 Part1Shift;
        public Point2 Part2Shift;
        public Vector3 Pitch;

        public NPoint3 Qty = new NPoint3(1, 1, 1);
        public float DropHeight = 580;
        public float DropHeightPallet = 1;

        private double mPart1Yaw = double.NaN;
        private double mPart2Yaw = double.NaN;

        public EBDeposit Kind
        {
            // The first matching flag wins, checked as Manual, Weave, Basket, Conveyor, Inclined.
            // For example, Basket together with Inclined yields Basket. With none of them set,
            // TwoParts picks Alternating over Simple.
            get
            {
                if (Manual) return EBDeposit.Manual;
                if (Weave) return EBDeposit.Weave;
                if (Basket) return EBDeposit.Basket;
                if (Conveyor) return EBDeposit.Conveyor;
                if (Inclined) return TwoParts ? EBDeposit.InclinedPair : EBDeposit.Inclined;
                return TwoParts ? EBDeposit.Alternating : EBDeposit.Simple;
            }
        }
        public bool Separator => Get(EFlags.Separator);

        private bool TwoParts => Get(EFlags.TwoParts);
        private bool Basket => Get(EFlags.Basket);
        private bool Manual => Get(EFlags.Manual);
        private bool Conveyor => Get(EFlags.Conveyor);
        private bool Inclined => Get(EFlags.Inclined);
        private bool Weave => Get(EFlags.Weave);

        public double Part1Yaw
        {
            get
            {
                // NaN marks the yaw as not yet read. With no owner or no first deposit, 0 is
                // returned without being cached, so a later call tries again.
                if (mPart1Yaw.IsNaN())
                {
                    var dep = mOwner?.Deposits.SafeGet(0);
                    if (dep == null)
                        return 0;

                    mPart1Yaw = dep.PoseAtDrop.DAxis;
                }

                return mPart1Yaw;
            }
        }
        public double Part2Yaw
        {
            get
            {
                if (mPart2Yaw.IsNaN())
                {
                    // Same lazy read as Part1Yaw, but from the second deposit.
                    var dep = mOwner?.Deposits.SafeGet(1);
                    if (dep == null)
                        return 0;

                    mPart2Yaw = dep.PoseAtDrop.DAxis;
                }

                return mPart2Yaw;
            }
        }

        private float mGap = 50;
        public float Gap => mGap;

        public bool Stable => Get(EFlags.Stable);

        /// <summary>
        /// True when any bit of the given flag is set in Flags.
        /// </summary>
        private bool Get(EFlags flag) => (Flags & flag) != 0;

        [Used]
        private BCLattice()
        {
        
        }

        [PostLoad]
        private void PostLoad()
        {
            if (AuType.ObjVersion < 4)
                Flags |= EFlags.Stable;

            if (AuType.ObjVersion < 11)
            {
                // PitchAngle survives only for the Basket kind, or for Conveyor when
                // PitchAngle.EQ(0, 45) is false. Every other kind has it reset to 0.
                var used = Kind == EBDeposit.Basket;
                used |= Kind == EBDeposit.Conveyor && !PitchAngle.EQ(0, 45);

                if (!used) PitchAngle = 0;
            }
        }
    }
}
