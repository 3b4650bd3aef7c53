/*
 * Models the part's rotation between two consecutive unskipped sections as a simulation stage. The
 * rotate plan is built from the preceding section on first read and cached. ComputeSteps reads
 * that plan to place the hub and rotor, then adds the rotate step. Both Dirty overloads clear the
 * cached steps and mark the tech's code dirty, so the steps have to be rebuilt. Only the overload
 * taking flags nudges the tech, and it keeps the plan unless its flags require otherwise.
 */
using System;
using System.Collections.Immutable;
using Flux.Internal;

namespace Flux
{
    public class FRotateStage : FSimStage
    {
        /// <summary>
        /// Built from the previous section on first read and reused until a Dirty call sets _plan
        /// back to null.
        /// </summary>
        public FoldRotatePlan Plan => _plan ??= FoldRotatePlan.Make(Prev);

        /// <summary>
        /// RotatePlan has the value 3, the union of GripType and GripPos, so a call carrying either
        /// of those bits also drops the cached plan.
        /// </summary>
        [Flags]
        public enum EDirty  { GripType = 1, GripPos = 2, InterCenter = 4, RotatePlan = 3 }

        public void Dirty(EDirty dirty)
        {
            // True when the caller's flags share any bit with the given mask.
            bool    Reset(EDirty bits) => (dirty & bits) != 0;

            if (Reset(EDirty.RotatePlan))
            {
                _plan = null;
            }
            // Keeps only the listed status bits and clears every other validity bit of this stage.
            mValid &= (EFStatus.RotorGrip | EFStatus.FrontGrip | EFStatus.BottomGrip  | EFStatus.RotorWeak |
                        EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.AirHemming |
                        EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.GripENWCrash2 | EFStatus.PartOverturn);
            
            _isteps = default;
            _steps.Clear();
            mTech.CodeDirty = true;
            mTech.DoNudge();
        }

        /// <summary>
        /// Unlike the flag overload, this resets all of the tech's outputs and always drops the
        /// plan, but it does not nudge the tech.
        /// </summary>
        public void Dirty()
        {
            mTech.ResetAllOutputs();
            mValid &= (EFStatus.RotorGrip | EFStatus.FrontGrip | EFStatus.BottomGrip  | EFStatus.RotorWeak |
                        EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.AirHemming |
                        EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.GripENWCrash2 | EFStatus.PartOverturn);
            _isteps = default;
            _steps.Clear();
            _plan = null;
            mTech.CodeDirty = true;
        }

        [Used] FRotateStage() {}

        public FRotateStage(FoldTech tech, int index) : base(tech)
        {
            mIndex = index;
        }

        public override void ComputeSteps()
        {
            FoldRotatePlan plan = Plan;
            CoordSystem hub1 = Prev.Ops[^1].HubAt1;
            // The hub keeps the orientation and Z of the last op's final hub frame; only its X and
            // Y move to the plan's initial hub point.
            CoordSystem hub = hub1.WithOrg(((Point3)plan.HubInitial).WithZ(hub1.Org.Z));

            // A rotor holding the part sits at the sheet thickness; otherwise it sits at the
            // centering's RotorZMax, in both cases at the plan's rotor Y.
            AddStep(new FSGeneric(this, EFPhase.GripperOut)
            {
                Hub1 = hub,
                Rotor1 = new Point3(0, plan.RotorY,
                        Prev.Ops[^1].HoldWithRotor ? mTech.Thickness : mTech.Centering.RotorZMax),
            });
            
            AddStep(new FSRotateEx(this));
        }


        public override EFStatus RawState => GetRotationStatus(Plan);
        public override FoldOp  Op => Prev.Ops[^1];
        public override string Name => $"Rotate {mIndex + 1}";
        public override string NavTag => $"R{mIndex + 1}";
        public override DorlaNiaCell[]  Cells => _cells ??= new DorlaNiaCell[] { new FSimCell(this, ESRow.PartHandling) };

        public override string ToString()
        {
            return "Rotate " + Prev.Name + " => " + Next.Name;
        }

        /// <summary>
        /// This stage rotates from unskipped section mIndex to mIndex + 1, and both are cached on
        /// first read; Name and NavTag show the index 1-based.
        /// </summary>
        public FoldSection  Prev => _prev ??= mTech.UnskippedSections.SafeGet(mIndex);
        public FoldSection  Next => _next ??= mTech.UnskippedSections.SafeGet(mIndex + 1);
        
        FoldRotatePlan _plan;
        DorlaNiaCell[]  _cells = null;
        FoldSection _prev, _next;
        readonly int mIndex;

        void AddStep(FoldStep step) => _steps.Add(step);
    }
}
