/*
 * Builds and poses the 3D model of a folding machine variant. MakeRailsAndLowerJaw and MakeRotary
 * look up named child mechanisms and attach loaded meshes, colors and joints to them. SetPose then
 * drives those joints from a fold step at a given lie value. SetPose reads the rotor and Z3
 * fields, which are assigned in MakeRotary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flux.Internal;

namespace Flux
{
   //
   // FoldMechanism7K
   //

   [Skip]
   public class FoldMechanism7K : FoldMechanism
   {
      /// <summary>
      /// Static, so it is shared by all instances; it holds the minimum X of the first Z3 mesh's
      /// bound after its placement transform.
      /// </summary>
      public static double Z3AxisLeftEdge;

      Mechanism mGripperY;
      Mechanism mPlierJaw;

      //
      // Rotor meshes:
      Mechanism mRotorY;            // FrontRotor Intermediate on Rotor Z-slide
      Mechanism mRotorZ;            // FrontRotor Z-slide
      Mechanism mRotorA;            // FrontRotor Bending Bridge
      Mechanism mKB40AxisZ3;

      //
      // FoldMechanism7K
      //

      public FoldMechanism7K() {}

      public override void
      MakeRailsAndLowerJaw(bool firstBuild)
      {
         // Child lookups happen only on the first build; later rebuilds reuse the stored
         // references and only refresh meshes and values.
         if (firstBuild) {
            mTableAndGripper = FindChild("TableAndGripper");
            mSupportTable = FindChild("SupportTable");
            mLowerJaw = FindChild("LowerJaw");
            mGripperY = FindChild("GripperY");
            mPlierJaw = FindChild("PlierJaw");
         }

         mRailCount = mMC.TableRailCount; // toggle rails

         //
         // Support Table
         //
         var m0 = FX.LoadMeshes($"{mFolder}Table.mesh");
         var table = new MeshVM(m0) { Color = RGBSupportTable };
         mSupportTable.CustomVM = new GroupVModel(null, new VModel[] { table });

         //
         // Data:
         var meshes = new List<CMesh> {
            GetXExtrudedMesh(mMC.LowerJaw.Profile, mBladeLen),
         };
         // A support profile mesh, extruded over the same blade length as the lower jaw, is added
         // only when some operation is a heel hem.
         if (mTech.Ops.Any(a => a.IsHeelHem))
            meshes.Add(GetXExtrudedMesh(new[] { mMC.LSupport.Profile }, mBladeLen));

         mLowerJaw.Meshes = meshes.ToArray();
         mTableAndGripper.JValue = mTech.TableShift;

         var comb = FX.LoadCMeshes($"{mFolder}Comb.mesh");
         // Without a front gauge, the plier jaw keeps whatever meshes it already has; only its
         // color is set below.
         if (mMC.HasFrontGauge)
            mPlierJaw.Meshes = FX.LoadCMeshes($"{mFolder}PlierJaw.mesh");

         mGripperY.Color = RGBGripper;
         mGripperY.Meshes = comb;
         mPlierJaw.Color = RGBGripper;
      }

      public override void
      MakeRotary()
      {
         mRotorA = FindChild("RotorA");
         mRotorY = FindChild("RotorY");
         // The Z-slide rotor also serves as the base class's top rotor.
         mRotorZ = mTopRotor = FindChild("RotorZ");
         mRotorFrame = FindChild("RotorFrame");
         if (mMC.HasFrontGauge)
            mRotorFrame.Shading = EShading.GouraudNoBackCull;

         mRotorFrameY = FindChild("RotorFrameY");
         mRotorFrameZ = FindChild("RotorFrameZ");
         mRotorA.Meshes = FX.LoadCMeshes($"{mFolder}BRotor.mesh");
         mRotorZ.Meshes = FX.LoadCMeshes($"{mFolder}TRotor.mesh");
         mRotorFrame.Meshes = FX.LoadCMeshes($"{mFolder}RotorFrame.mesh");

         var rproxy = new FoldRotorSelectProxy(mRotorZ, mTech);
         mRotorZ.SelectionProxy = rproxy;

         //
         // Axis Z3
         if (FindChild("Z3Axis") == null) {
            // The Z3 axis is created only if no child of that name exists yet. Its mesh gets a
            // fixed half-turn rotation about Z and a fixed translation before its bound is read.
            var m = Matrix3.Rotation(EAxis.Z, Math.PI) *  Matrix3.Translation(9.9, -3353.5, -5.4);
            var meshes = FX.LoadCMeshes("wad:core/fold/kb40/z3-model.mesh", m);

            Z3AxisLeftEdge = meshes[0].Bound.XMin;
            // It starts hidden and slides along X within plus or minus 1000; SetPose decides its
            // visibility per step.
            mKB40AxisZ3 =
               new Mechanism {
                  Name = "Z3Axis",
                  Meshes = meshes,
                  Color = RGBGripper,
                  Joint = EJoint.Translate,
                  JVector = Vector3.XAxis,
                  JMin = -1000,
                  JMax = 1000,
                  IsVisible = false,
               };
            Children.Add(mKB40AxisZ3);
         }
      }

      public override void
      SetPose(FoldStep step, double lie)
      {
         base.SetPose(step, lie);

         //
         // Rotor Support Frame and meshes Y,Z,Z3
         //
         var bendingGroup = !(step is FSExternalBend);

         // External bend steps hide the whole bending group and return early, leaving its joint
         // values unchanged.
         mRotorY.IsVisible = mRotorZ.IsVisible = mRotorA.IsVisible =
         mPlierJaw.IsVisible = mGripperY.IsVisible = mKB40AxisZ3.IsVisible = bendingGroup;
         if (!bendingGroup) {
            return;
         }

         var rotor = step.Rotor(lie);
         mRotorA.JValue = rotor.X;
         mRotorY.JValue = rotor.Y;
         // The frame slides are optional children, so they follow the rotor only when they were
         // found.
         if (mRotorFrameY != null)
            mRotorFrameY.JValue = rotor.Y;

         mRotorZ.JValue = rotor.Z;
         if (mRotorFrameZ != null)
            mRotorFrameZ.JValue = rotor.Z;

         mPlierJaw.JValue = step.PlierJaw(lie);

         //
         // Z3 on Front
         //
         var z = step.Z3AxisPos(lie);
         // A NaN position means the step has no Z3 placement, so the axis is hidden.
         if (z.IsNaN()) {
            mKB40AxisZ3.IsVisible = false;
         } else {
            mKB40AxisZ3.IsVisible = true;
            mKB40AxisZ3.JValue = z;
         }

         //
         // FrontGauge
         //
         var op = step.Op;
         var slack = op.Settings.FGXSlack;
         var fgp = step.FGaugePos(lie);
         mFG0Finger.IsVisible = mFG1Finger.IsVisible = fgp != null;
         if (fgp != null) {
            // Slack widens the finger spread: with X values 100 and 300 and a slack of 2, the
            // fingers go to 98 and 302.
            mFG0X.JValue = fgp[0].X - slack;
            mFG1X.JValue = fgp[1].X + slack;

            var y0 = fgp[0].Y;
            var y1 = fgp[1].Y;
            var mc = mMC as FoldMachine7K;
            // Both Y values get the margin and are then shifted down together, so their gap is
            // kept. For example, with a Y1 max of 500, y0 at 520 and y1 at 510, both move down by
            // 20 to 500 and 490. The Y2 check can only lower them further.
            if (mc != null && mc.FrontG.Y2Stroke.Length > 1) {
               var fg = mc.FrontG;
               y0 += fg.Margin.Y;
               y1 += fg.Margin.Y;

               var over = y0 - mc.FrontG.Y1Stroke.Max;
               if (over > 0) {
                  y0 -= over;
                  y1 -= over;
               }

               over = y1 - mc.FrontG.Y2Stroke.Max;
               if (over > 0) {
                  y0 -= over;
                  y1 -= over;
               }
               mFG0Y.JValue = y0;
               mFG1Y.JValue = y1;
            } else {
               // Without a usable second Y stroke, only mFG0Y is driven, and it takes the
               // first finger's Y position.
               mFG0Y.JValue = y0;
            }
         }
      }
   }
}
