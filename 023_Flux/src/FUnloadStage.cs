/*
 * Builds the unload stage's steps from the tech's unloading info and its last valid op. A part
 * that needs manual extraction only gets a gripper sink. Otherwise the hub moves out either
 * through a pre-rotate and rotate pair or through a plain generic move, may rise into a pit, and
 * then leaves by pushback or by a gripper sink, optionally followed by the KB40 lane move.
 * RawState chooses the rotation or non-rotation status check using the same UsingRotation flag.
 */
using System.Collections.Immutable;
using Flux.Internal;

namespace Flux
{
    internal class FUnloadStage : FSimStage
    {
        [Used] private FUnloadStage() {}

        public FUnloadStage(FoldTech tech) : base(tech)
        {
        }

        public override void ComputeSteps()
        {
            FoldOp op = mTech.LastValidOp;
            FUnloadInfo info = mTech.Unloading;
            double rotorZMax = mTech.Centering.RotorZMax;
            
            // Manual extraction ends the stage after a single gripper sink; none of the moves
            // below are added.
            if (op.Section.NeedsManualExtract)
            {
                AddStep(new FSGripperSink(this));
                return;
            }
            
            if (info.UsingRotation)
            {
                AddStep(new FSPreRotateEx(this, EFPhase.GripperOut));
            }
            else
            {
                FSGeneric   g = new FSGeneric(this, EFPhase.GripperOut)
                {
                    Duration1 = 1.5f,
                    Hub1 = info.HubOne,
                };
                
                // When a pit stop is needed and the rotor is not holding the part, the rotor is
                // placed at HubOne's Y plus the initial center shift Y, at the centering's rotor Z
                // max.
                if (info.NeedsPitStop && !op.HoldWithRotor)
                {
                    g.Rotor1 = new Point3(0, info.HubOne.Org.Y + info.InitialCenterShift.Y, rotorZMax);
                }
                AddStep(g);
            }

            // rotation movement.
            if (info.UsingRotation)
            {
                AddStep(new FSRotateEx(this));
            }

            // up to go into the pit.
            if (info.NeedsPitStop && info.HubThree.Org.Y < info.HubTwo.Org.Y)
            {
                FSGeneric g = new FSGeneric(this, EFPhase.GripperOut3)
                {
                    Duration1 = 2,
                    Hub1 = info.HubThree
                };
                
                // When the plan ends with the rotor holding, the rotor follows the hub's Y change
                // from HubTwo to HubThree. For example, with RotorFinal −900 and a hub change of
                // −200, the rotor goes to −1100 at sheet thickness.
                if (info.Plan.Rotor1)
                {
                    g.Rotor1 = Geo.P3(0, info.Plan.RotorFinal + info.HubThree.Org.Y - info.HubTwo.Org.Y,
                        mTech.Thickness);
                }
                AddStep(g);
            }
            
            // This writes to the tech's shared unloading info, so the lane choice is cleared for
            // every later reader and not just for this stage.
            if (!info.CouldUseKB40)
            {
                info.Lane = FZCode.EUnloadLane.Disabled;
            }
            if (mTech.Unloading.UsingPushback)
            {
                AddStep(new FSBackUnload(this));
            }
            else
            {
                AddStep(new FSGripperSink(this));
                if (info.UsingKB40)
                {
                    AddStep(new FSUnloadKB40Lane(this));
                }
            }
        }

        public override EFStatus RawState
        {
            get
            {
                FUnloadInfo  info = mTech.Unloading;
                if (!info.UsingRotation)
                    return GetNonRotationStatus(info.Plan);

                return GetRotationStatus(info.Plan);
            }
        }
        
        public override FoldOp Op => mTech.LastValidOp;
        public override DorlaNiaCell[]      Cells => _cells??= new DorlaNiaCell[] { new FSimCell(this, ESRow.PartHandling) };

        /// <summary>
        /// Resets all tech outputs, keeps only the listed status bits and clears the steps so they
        /// are rebuilt.
        /// </summary>
        public void Dirty()
        {
            mTech.ResetAllOutputs();
            mValid &= (EFStatus.RotorGrip | EFStatus.FrontGrip | EFStatus.BottomGrip  | EFStatus.RotorWeak |
                        EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.AirHemming |
                        EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.GripENWCrash2 | EFStatus.PartOverturn);
            _isteps = default;
            _steps.Clear();
            mTech.CodeDirty = true;
        }
        
        public override string  Name => "Unload";

        public override string NavTag => "U";
        
        DorlaNiaCell[]  _cells = null;

        void AddStep(FoldStep astep) => _steps.Add(astep);

    }
}
