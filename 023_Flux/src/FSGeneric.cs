/*
 * Each override checks whether its end value was set. If it was not, it defers to the base step;
 * if it was, it interpolates by the lie fraction from the base's stored start value to that end.
 * Nil points and frames and NaN numbers count as unset, so a caller sets only the axes it wants
 * moved.
 */
using System;
using Flux.Internal;

namespace Flux
{
    // Generic simulation step that allows end positions to be specified
    // for the hub, rotor, gripper, jaw, blade and fold lie.
    public class FSGeneric : FoldStep
    {
        /// <summary>
        /// NaN means no override, so Duration falls back to the base step's duration.
        /// </summary>
        public float Duration1
        {
            get;
            init;
        } = Single.NaN;
        
        Point3 Grip1 { get; set; } = Point3.Nil;

        public CoordSystem Hub1 { get; set; } = CoordSystem.Nil;
        public Point3 Rotor1 { get; set; } = Point3.Nil;

        public double Jaw1 { get; set; } = Double.NaN;
        public Point3 Blade1 { get; set; } = Point3.Nil;
        public double FoldLie1 { get; set; } = double.NaN;

        public FSGeneric(FSimStage stage, EFPhase phase) : base(stage, phase)
        {
        }

        public override float Duration => Duration1.IsNaN() ? base.Duration : Duration1;

        public override CoordSystem HubPosition(double lie)
        {
            // The hub frame is interpolated with SlerpCS from the step's start frame, so its
            // orientation can turn as well as its origin move.
            return Hub1.IsNil ? base.HubPosition(lie) : mHubPosition0.SlerpCS(Hub1, lie);
        }

        public override Point3 Rotor(double lie)
        {
            return Rotor1.IsNil ? base.Rotor(lie) : lie.Along(mRotor, Rotor1);
        }

        public override Point3 GripperPosEx(double lie)
        {
            return Grip1.IsNil ? base.GripperPosEx(lie) : lie.Along(mGripperPosEx, Grip1);
        }

        public override double JawPos(double lie)
        {
            return Jaw1.IsNaN() ? base.JawPos(lie) : lie.Along(mJawPos, Jaw1);
        }
        
        public override Point3 BladePos(double lie)
        {
            return Blade1.IsNil ? base.BladePos(lie) : lie.Along(mBladePos, Blade1);
        }

        public override double FoldLie(double lie)
        {
            return FoldLie1.IsNaN() ? base.FoldLie(lie) : lie.Along(mFoldLie, FoldLie1);
        }
    }
}
