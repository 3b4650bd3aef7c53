using System;
using System.Collections.Generic;
using System.Linq;
using static System.Math;
namespace Flux
{
    using static FX;
    public class FCUtil
    {
        public static bool IsFlexCell(string? mc) => Experimental.FlexCellMC == mc;

        /// <summary>
        /// matrix taking stuff from FlexCellGript coords to gripper coords
        /// </summary>
        static Matrix3 mXfmFrom = Matrix3.From(new CoordSystem(new Point3(0, -19, 246.5), -Vector3.XAxis, Vector3.ZAxis));
        static Mesh3[] mGripMesh;
        static Collider mGripperCollider;
        /// <summary>
        /// The mesh is loaded lazily on first use and cached for all later callers.
        /// </summary>
        public static Mesh3[] GripperMesh => mGripMesh ?? (mGripMesh = LoadMeshes("wad:cell/FlexGripper.mesh", true));
        public static Collider GripperCollider => mGripperCollider ?? (mGripperCollider = new Collider(GripperMesh));

        /// <summary>
        /// Compute the gripper position, to match the part, after a priori bend rotation
        /// Simple geometric rotation in the XY plane
        /// </summary>
        /// <param name="op">BendOp</param>
        /// <param name="bendlie">if zero, short-circuit and return existing cs</param>
        /// <returns>Target child cs for Flex Cell's gripper</returns>
        public static Matrix3 GetSimGripPos(BendOp op,double bendlie)
        {
            // The part's bend rotation is applied to the gripper's zero-pose frame. The result is
            // then mapped into gripper mesh coordinates.
            var cs1 = SwingUp(op,bendlie);
            return mXfmFrom * Matrix3.To(ref cs1);            
        }

        /// <summary>
        /// Derive position of gripper,
        /// locate in lowest possible position (up against ram)
        /// near the middle, avoiding notches
        /// </summary>
        public static ValueTuple<CoordSystem,bool> AssignGripper(BendOp op) => new FCGripperAssign(op).Compute();

        /// <summary>
        /// Get volumetric presence of gripper in new locale
        /// Volume represented as collider
        /// csGripper is the 'base' tooling cs, i.e. origin is vertex of notch
        /// </summary>
        /// <param name="csGripper">Tool/World/Part placement</param>
        public static Collider GetGripperCollider(CoordSystem csGripper)
        {
            // Shift gripper off the sheet by 1mm, since collider 
            // 'simulator' mechanism doesn't check for fully concident crash
            // Alternatively, could use radius zero bubble
            csGripper += csGripper.VecZ * -1d;
            // This takes the same path as GetSimGripPos, so the collider lines up with the drawn
            // gripper mesh.
            var from = mXfmFrom * Matrix3.To(ref csGripper);
            return GripperCollider.Xformed(from);
        }
        static Collider mPinch;
        public static Collider GetPinchCollider(CoordSystem csGripper)
        {
            if(mPinch==null)
            {
                // This is a 4 x 4 square extruded 6 high. It is used to check that the gripper tip
                // actually touches the part.
                var outline = new Pline[] { Pline.MakeRectangle(new Bound2(-2,-2,2,2)) };
                mPinch = new Collider(Mesh3.MakeExtrusion(outline, 6, true, true, 0.0));
            }
            return mPinch.Xformed(Matrix3.To(ref csGripper));
        }

        /// <summary>
        /// Rotation of the gripper, relative to the immediately prior step
        /// Assuming that the last op resulted in perfect placement
        /// in zero pose
        /// </summary>
        public static CoordSystem SwingUp(BendOp op,double bendlie)
        {
            // csGripper; Pickup consistent with zero pose
            var csGripper = op.FlexCellGripCS;
            // With no bend, the grip frame is returned unchanged, so the pose-sheet work is
            // skipped.
            if(bendlie.IsZero())
                return csGripper;

            // Zero pose mat, 3D space to UV(MC)
            var baseplane = op.Tech.Model.Baseplane;
            var zeroMatToMC = op.ZeroPoseSheet[baseplane].XfmToMC;
            // Bending pose
            var poseSheet = op.GetPoseSheet(bendlie);
            op.GetBendTarget(bendlie, poseSheet, out double target, false);
            // The part shift for the bending phase is included so the gripper follows the part
            // where the simulation places it, not only its pose.
            var bendMatToMC = poseSheet[baseplane].XfmToMC * op.GetSimPartShift(EBPhase.Bending, bendlie, target);

            // This is the relative motion of the baseplane from zero pose to bend pose. Applying
            // it to the grip frame carries the gripper along with the part.
            var between = Matrix3.Between(zeroMatToMC.ToCS(), bendMatToMC.ToCS());
            return csGripper*between;
        }

        /// <summary>
        /// Get the (available) working collider list
        /// </summary>
        public static void GetColliders(BendOp op,List<Collider> machine,List<Collider> part)
        {
            var crasher=op.Tech.Crasher;
            // The crasher is set to this op's bending frame at lie 0 before its colliders are
            // read, so they describe that pose.
            crasher.Frame=new SFrame(op,EBPhase.Bending,0.0);
            machine.Add(crasher.Ram);
            machine.Add(crasher.Table);
            machine.Add(crasher.DieRail);
            machine.AddRange(crasher.Punches);
            machine.AddRange(crasher.Dies);
            part.AddRange(crasher.Planes);
        }

        /// <summary>
        /// Add some colliders to test stage
        /// </summary>
        public static void ShowCrashStage(BendOp op, Collider gripper, Collider pinch)
        {
            Model3 m = new();
            List<Collider> machine = new();
            List<Collider> part = new();
            GetColliders(op, machine, part);
            foreach(var e in part) m.Add(e);
            m.Add(gripper);
            m.Add(pinch);
            Hub.Edit(m);
        }
    }

    internal class FCGripperAssign
    {
        BendOp mOp;
        List<Collider> mStage = new List<Collider>();
        List<Collider> mPart = new List<Collider>();
        public FCGripperAssign(BendOp op)
        {
            mOp = op;
            FCUtil.GetColliders(op,mStage,mPart);
        }
        public ValueTuple<CoordSystem,bool> Compute()
        {
            var poseZero = mOp.ZeroPoseSheet;
            Bound3 b = Bound3.Empty;
            double thick = mOp.Tech.Thickness;
            double dz = mOp.DieHeight;

            // Search for bottom plane        
            foreach(var te in poseZero.PlaneEntries )
            {
                var ent = (E3Plane)te.Ent;
                
                // skip planes whose thickness is not along Z
                if(!(ent.ThickVector*te.XfmToMC).AlignedTo(Vector3.ZAxis))
                    continue;

                var b1 = te.Bound;
                // Only planes lying flat on the die, with Z from die height to die height plus
                // thickness within 0.01, count as the bottom plane.
                if(dz.EQ(b1.ZMin,0.01) && (dz+thick).EQ(b1.ZMax,0.01))
                    b.Union(b1);
            }

            var ideas = new List<CoordSystem>();
            // Each candidate sits on the bottom plane's lowest Z. It is then moved along its own Y
            // by 7.5 plus twice the thickness; for example, 3 mm sheet gives 13.5.
            void AddIdea(double x,double y,Vector3 xaxis,Vector3 yaxis)
            {
                var cs=new CoordSystem(new Point3(x,y,b.ZMin),xaxis,yaxis);
                cs+=cs.VecY*(7.5+2*mOp.Tech.Thickness);
                ideas.Add(cs);
            }

            // Candidates are tried in order: the middle of the YMin edge, then the quarter points,
            // then the XMax and XMin sides. The first valid one wins.
            AddIdea(b.Midpoint.X,b.YMin,Vector3.XAxis,Vector3.YAxis);
            AddIdea(0.25.Along(b.XMin,b.XMax),b.YMin,Vector3.XAxis,Vector3.YAxis);
            AddIdea(0.75.Along(b.XMin,b.XMax),b.YMin,Vector3.XAxis,Vector3.YAxis);

            AddIdea(b.XMax,b.YMin * 0.5,Vector3.YAxis,-Vector3.XAxis);
            AddIdea(b.XMax,b.YMin * 0.75,Vector3.YAxis,-Vector3.XAxis);

            AddIdea(b.XMin,b.YMin * 0.5,-Vector3.YAxis,Vector3.XAxis);
            AddIdea(b.XMin,b.YMin * 0.75,-Vector3.YAxis,Vector3.XAxis);

            foreach(var idea in ideas)
                if(Valid(idea))
                    return new ValueTuple<CoordSystem, bool>(idea, true); // success

            // When none fits, the middle candidate is returned with false so callers still have a
            // position to show.
            return new (ideas[0],false); // failure
        }            

        void Dump(CoordSystem cs)
            => FCUtil.ShowCrashStage(mOp, FCUtil.GetGripperCollider(cs),FCUtil.GetPinchCollider(cs));

        /// <summary>
        /// Check that pinch touches the part
        /// Check GripperCollider doesn't crash
        /// </summary>
        bool Valid(CoordSystem cs)
        {                
            var grip = FCUtil.GetGripperCollider(cs);
            // The cheap part-crash test runs first. The pinch must hit the part, showing contact,
            // and the gripper must hit nothing.
            if(mPart.Any(c => Collider.Crash(c,grip)))
                return false;
            var pinch = FCUtil.GetPinchCollider(cs);
            if(mPart.None(c => Collider.Crash(c,pinch)))
                return false;
            if(mStage.Any(c => Collider.Crash(c,grip)))
                return false;
            return true;
        }

    }
    class FlexCellGripVM : XfmVModel
    {
        BendTech mTech;        
        public FlexCellGripVM(BendTech tech)
            : base("FlexCellgrip",
                  Matrix3.Translation(1e4,0,0),
                  new MeshVM(FCUtil.GripperMesh){ Color=Color32.White }
        ) { mTech = tech; }

        protected override void OnHide()
            => mTech.PUnwatch(OnTechPropChanged);
        protected override void OnShow()
            => mTech.PWatch(OnTechPropChanged);

        void OnTechPropChanged(object sender, EProp prop)
        {
            if(prop == EProp.Frame)
            {
                var op=Op;
                // Outside the insert-to-opening phases the gripper is parked far away on X instead
                // of being hidden.
                if(op == null)
                    Xfm = Matrix3.Translation(1e4,0,0); // Resting position
                else
                {
                    Xfm=FCUtil.GetSimGripPos(op,mTech.SimStep.BendLie(mTech.Frame.Lie));    
                    var mv=(MeshVM)Child;
                    // Red marks an op whose gripper assignment failed.
                    mv.Color=op.FlexCellGripOk ? Color32.White : Color32.Red;
                }
            }            
        }

        BendOp Op
        {
            get
            {
                if(mTech.SimStage is BendOp && mTech.SimStep is var step)
                    if(step.Phase is var ph)
                        if(ph >= EBPhase.Insert && ph < EBPhase.Opening)
                            return mTech.SimStage as BendOp;
                return null;
            }        
        }
    }
}
