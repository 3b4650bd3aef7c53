/*
 * Runs geometric checks for one bend operation: a bounding box used for extraction, and whether
 * the gripper or the bent part would collide with the punches. Every member reads the operation
 * and cell captured in the constructor. Punch colliders are placed at their mount point, lifted by
 * BendTarget+PunchHeight+DieHeight. Part colliders come from ModelColliders, which positions the
 * one-pose sheet as it sits during bending. Each answer comes from pairwise crash tests between
 * two collider lists.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Flux;

class BRoutingComputer
{
	private readonly BCellTech mCell;
	private readonly BendOp mOp;

	public BRoutingComputer(BendOp op)
	{
		mCell = (mOp = op).Tech.Cell;
	}

	//----------------------------------------------
	// BoundForExtract
	//----------------------------------------------
	public Bound3 BoundForExtract
	{
		get {
			Bound3 R = Bound3.Empty;
			// R90 covers the X extents of all die mounts. The box is seeded with one point at the
			// middle of that span, at Y 0 and Z DieHeight.
			DRange R90 = new DRange(mOp.DieMounts.Select(a=>a.XSpan));
			R.Union(Geo.P3(R90.Mid,0,mOp.DieHeight));
			foreach(var ent in mOp.OnePoseSheet.Entries) {
				E3Plane plane = ent.Ent as E3Plane;
				if (plane == null) continue;
				var T = ent.Bound;
				// Only plane entries whose box reaches above Y 1, overlaps the dies in X and has
				// its midpoint at Y >= 1 widen the box.
				if (T.YMax < 1) continue;
				if (T.XSpan.Overlaps(R90) && T.Midpoint.Y >= 1) R.Union(T);
			}
			// An empty union is returned as the default Bound3, not as Bound3.Empty.
			if (R.IsEmpty) R=default;
			return R;
		}
	}

	//----------------------------------------------
	// CanHugSlide
	//----------------------------------------------
	public bool CanHugSlide
	{
		get {
			// Without a jaw gripper or a setup there is nothing to test, so the answer is false.
			if (!(mCell.Gripper is BJawGrip gj) || mOp.Setup == null) return false;
			BRobotPose pose = new BRobotPose(mOp,EGripStage.Bending,0) { PartXfm = mOp.OnePoseSheet.XfmToMC };
			var gripperWorldSpace = gj.GetCollider(mOp.GripperArgs, mCell.Pickup.GripConfig).Select(a=>a.Xformed(pose.WristXfm));
			List<Collider> crashDaDie = new(), crashPunches = new();
			// Z lifts every punch from its mount point to the height used for bending.
			double Z = mOp.BendTarget+mOp.PunchHeight+mOp.DieHeight;
			foreach(var p in mOp.Setup.Mounts.Where(a=>a.Tool is BPunch)) {
				var shape = (p.IsFlipped ? p.Tool.FlippedShape : p.Tool.Shape)[0];
				shape = shape.GetConvexHull(0.1);
				Pline tipProfile = Pline.MakeRectangle(-p.Length/2, shape.Bound.YMin, p.Length/2,shape.Bound.YMax);
				CMesh mesh = new CMeshTwoViews(new [] { shape },0.25, new[] { tipProfile },0.25).Mesh;
				// Each punch gets two colliders: crashPunches holds its convex hull extruded over
				// the mount length, crashDaDie holds the tool's own collider. The result is false
				// on a direct touch with crashDaDie; otherwise it is true only if the gripper
				// meets the extruded meshes.
				crashPunches.Add(new(mesh,Matrix3.Translation(p.MountPt.X,p.MountPt.Y,p.MountPt.Z+Z)));
				crashDaDie.Add(p.Collider.Xformed(p.MountPt.X, p.MountPt.Y, p.MountPt.Z+Z));
			}
			//Can we straight up touch with punches?
			if (gripperWorldSpace.Cartesian(crashDaDie,(a,b)=>Collider.Crash(a,b,false)).AnyTrue()) return false;
			// If we move the colliders down, will we crash?
			return gripperWorldSpace.Cartesian(crashPunches, (a,b)=>Collider.Crash(a,b,false)).AnyTrue();
		}
	}

	//----------------------------------------------
	// ComputeHugBumpOpening
	//----------------------------------------------
	// Lowest punch offset, stepped by 2, at which the punches touch the part; 50 if none is found.
	public double ComputeHugBumpOpening()
	{
		var colliders = ModelColliders();
		double dieHeight = mOp.BendTarget+mOp.PunchHeight+mOp.DieHeight;
		List<Collider> punchColls = new();
		foreach(BendMount poly in mOp.Setup.Mounts.Where(a=>a.Tool is BPunch))
			punchColls.Add(poly.Collider.Xformed(poly.MountPt.X, poly.MountPt.Y, poly.MountPt.Z+dieHeight));
		// The search starts at 20 minus the rounded BendTarget and rises in steps of 2 below 200.
		// For example, if RoundN yields 8, the offsets tried are 12, 14, … 198.
		for(int z=20-DoubleExtensions.RoundN(mOp.BendTarget); z<200; z+=2) {
			var punches = punchColls.Select(a=>a.Xformed(0,0,z)).ToList();
			if(colliders.Cartesian(punches, (a,b)=>Collider.Crash(a,b,false)).AnyTrue()) return z;
		}
		return 50;
	}

	private List<Collider> ModelColliders()
	{
		var sheet = mOp.OnePoseSheet;
		// The target from GetBendTarget feeds GetSimPartShift, so the part colliders sit where the
		// part is during the bending phase.
		mOp.GetBendTarget(1, sheet, out double target, false);
		Matrix3 partXfm = sheet.XfmToMC *
			Matrix3.Translation(mOp.GetSimPartShift(EBPhase.Bending,1, target));
		return sheet.PlaneEntries.Select(a=>a.GetCollider(partXfm, false)).ToList();
	}

	public bool NeedsHugBump
	{
		get {
			List<Collider> punchColls = new();
			double dieHeight = mOp.BendTarget+mOp.PunchHeight+mOp.DieHeight;
			// A null setup yields no punches, so the property returns false.
			foreach(BendMount poly in mOp.Setup?.Mounts.Where(a=>a.Tool is BPunch) ?? new List<BendMount>()) {
				Pline shape = (poly.IsFlipped ? poly.Tool.FlippedShape : poly.Tool.Shape)[0];
				Pline tipProfile = Pline.MakeRectangle(-poly.Length/2, shape.Bound.YMin, poly.Length/2, shape.Bound.YMax);
				CMesh punchMesh = new CMeshTwoViews(new [] { shape },0.25, new[] { tipProfile },0.25).Mesh;
				punchColls.Add(new(punchMesh, Matrix3.Translation(poly.MountPt.X, poly.MountPt.Y, poly.MountPt.Z+dieHeight)));
			}
			var worldSpace = ModelColliders();
			return worldSpace.Cartesian(punchColls, (a, b) => Collider.Crash(a, b, false)).AnyTrue();
		}
	}
}
