/*
 * Plans how the gripper picks a flat blank at a bending cell's pickup stage. It finds or creates
 * the dispenser (or the loadmaster on a 7000 cell), chooses a jaw heading, and works out the
 * gripper hold transform on one plane of the part. It then places the blank on the dispenser and
 * writes the dispenser's arm arguments. The private Stage setter rebuilds mPose and mOuter and
 * decides mBlankFlipped, and every heading and placement calculation reads those fields, so each
 * public method assigns Stage before computing. After a grip changes, later bend ops and deposits
 * up to the next regrip are marked dirty so their steps and crash checks are redone.
 */
using static Flux.MathNames;
using static System.Math;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
	class BDispenserExpert
	{
		/// <summary>
		/// Chooses the loadmaster branch in AddDispenser and PlaceBlankOnDispenser instead of the
		/// dispenser logic.
		/// </summary>
		bool mCell7000;
		Model3 mModel;
		BCellTech mCell;
		IBJawGrip mJaw;
		IBSimStage mStage;
		/// <summary>
		/// Both are rebuilt only by the Stage setter; mOuter holds the footprint outlines in the
		/// pose's 2D frame that the heading rays are cast against.
		/// </summary>
		PoseSheet mPose;
		Pline[] mOuter;
		/// <summary>
		/// Starts as the first pickup dispenser, or null if there is none; AddDispenser replaces it
		/// with the component it returns.
		/// </summary>
		BDispenser mDispenser;
		BCComponent mLoadmaster;
		/// <summary>
		/// Whether the blank lies upside down for the current stage; only the Stage setter writes
		/// it.
		/// </summary>
		bool mBlankFlipped;

		public BDispenserExpert(BCellTech cell)
		{
			mCell = cell;
			mModel = mCell.Tech.Owner.Model;
			mJaw = (IBJawGrip)mCell.Gripper;
			// Only components flagged ForPickup whose item is a BDispenser qualify.
			mDispenser = (BDispenser)mCell.Components.Where(a => a.ForPickup).Select(a => a.Item).OfType<BDispenser>().FirstOrDefault();
			mCell7000 = cell.IsCell7000;
		}

		/// <summary>
		/// Clearing the cached stage makes the next Stage assignment recompute flip and pose, even
		/// for the same stage object.
		/// </summary>
		public void BlankFlipped()
		{
			mStage = null;
		}

		public void FlipJaw(IGripSource gripsrc)
		{
			// With a fixed neck only regrips are adjusted: the origin moves by the sheet thickness
			// along Z and X is reversed; any other source returns before anything is dirtied.
			if (mJaw.IsNeckFixed)
			{
				if (gripsrc is BCRegrip p)
				{
					var cs = p.GripperHoldXfm.ToCS();
					cs.Org += cs.VecZ * mCell.Tech.Thickness;
					cs.VecX = -cs.VecX;
					p.GripperHoldXfm = cs.ToM3();
				}
				else return;
			}
			else
			{
				// flip so we can now pick blank that's upside down		
				var cs = gripsrc.GripperHoldXfm.ToCS();
				// A half turn about the hold's own Y axis puts the jaw on the other face, and the
				// shift by thickness along the new Z brings it back onto the material surface.
				cs *= Matrix3.Rotation(cs.Org, cs.VecY, PI);
				cs += cs.VecZ * -mCell.Tech.Thickness;
				gripsrc.GripperHoldXfm = cs.ToM3();
			}

			// fix gripper orientation after
			IBSimStage starter = (IBSimStage)gripsrc;
			BCRegrip regrip = gripsrc as BCRegrip;
			// A regrip made during a bend starts the dirtying after its bend op, not after the
			// regrip itself.
			if (regrip != null) if (regrip.DuringBend) starter = regrip.Op;

			// Bend ops lose cached gripper args and deposits recompute their gripper transform;
			// the first regrip is dirtied and ends the loop, since it sets up a new grip.
			foreach (var stage in mCell.Tech.Stages.After(starter))
			{
				if (stage is BendOp op)
				{
					op.GripperArgs = default;
					op.Dirty(EBDirty.Steps | EBDirty.Crashes);
				}
				else if (stage is BCDeposit dep)
				{
					dep.Dirty(EBDirty.Steps | EBDirty.GripperXfm | EBDirty.Crashes);
				}
				else if (stage is BCRegrip reg)
				{
					reg.Dirty(EBDirty.Steps | EBDirty.Crashes);
					break;
				}
			}
		}

		public double GetJawHeading2(IGripSource src)
		{
			var cs = src.GripperHoldXfm.ToCS();
			return GetDir2(cs);
		}

		/// <summary>
		/// Nulling mStage forces the pose for the pickup stage to be rebuilt before it is returned.
		/// </summary>
		public PoseSheet GetPickupPoseSheet()
		{
			mStage = null;
			Stage = mCell.Pickup;
			return mPose;
		}

		public Matrix3 PlaceGripperOnPlane(E3Plane ep, PoseSheet pose, Matrix3 gripXfm)
		{
			var tech = mCell.Tech;
			var robPose = tech.SimStep.RobotPose(tech.Frame.Lie);

			// Maps world coordinates into the plane's local frame for the current robot pose.
			var xfm = (ep.Xfm * pose[ep].Xfm * robPose.PartXfm).GetInverse();

			Point2 cen = ep.TrueShape[0].Bound.Midpoint;
			Vector2 dir = -(robPose.TipCS.VecY * xfm).ToVector2();
			// Casts a ray from the outline's bound midpoint opposite the tip's Y axis and takes
			// the nearest hit; with no hit the midpoint itself is used.
			Point2 p1 = ep.TrueShape[0].GetIntersections(cen, cen + dir * 1000, false).OrderBy(a => a.Item1.DistTo(cen)).FirstOrDefault()?.Item1 ?? cen;
			// Pulls the hit 6 units back toward the midpoint; e.g. midpoint (0,0) and hit (50,0)
			// give (44,0).
			Point2 p2 = cen.RadialMove(cen.DistTo(p1) - 6, cen.AngleTo(p1));
			Point2 p3 = (robPose.TipCS.Org * xfm).ToPoint2();

			Matrix3 mp = Matrix3.From(ep.HandleCS * ep.InvXfm);
			Point3 t1 = p2 * mp;
			Point3 t2 = p3 * mp;

			var g1 = gripXfm.ToCS();
			// The gripper is translated by the gap between the target point and the current tip
			// point, both mapped through the plane handle, so the tip lands on the target.
			var g2 = g1 + (t1 - t2);
			var g3 = g2.ToM3();

			return g3;
		}

		public void Recompute(bool incremental = false)
		{
			// Incremental mode keeps the existing pickup stage and only swaps its shelf component.
			var comp = AddDispenser();

			if (!incremental)
				mCell.Pickup = new BCPickup(mCell, comp);
			else
				mCell.Pickup.Shelf = comp;

			// Stage must be set before ComputeBestHeading because that reads mPose and mOuter.
			Stage = mCell.Pickup;
			var heading = ComputeBestHeading();
			var (gripPlane, gripXfm, fprintp) = ComputePickupGripperXfm(heading.Item1, heading.Item2);
			mCell.Pickup.GripperHoldXfm = gripXfm;
			mCell.Pickup.GripperPlane = gripPlane;

			PlaceBlankOnDispenser(heading.Item1, fprintp);
		}

		public void NextHeading(IBSimStage stage, int delta = 1)
		{
			Stage = stage;
			var gs = (IGripSource)stage;
			var cs = gs.GripperHoldXfm.ToCS();
			var h = gs.JawGripHeading;
			// A NaN stored heading falls back to the heading derived from the current hold
			// transform.
			if (h.IsNaN())
				h = GetDir2(cs);

			h += delta * HPI;
			// Only one wrap is applied: 7π/4 plus π/2 becomes π/4, while exactly 2π stays 2π, and
			// negative results are not wrapped.
			if (h > TAU) h -= TAU;

			// Defaults to whether the hold's Z axis points down; a jaw at 0 or 180 overrides this,
			// following mBlankFlipped only at the pickup.
			bool up = cs.VecZ.Z < 0;

			if (stage is BCPickup)
			{
				if (mJaw.IsJawAt0) up = !mBlankFlipped;
				if (mJaw.IsJawAt180) up = mBlankFlipped;
			}
			else
			{
				if (mJaw.IsJawAt0) up = false;
				if (mJaw.IsJawAt180) up = true;
			}

			var (gripPlane, gripXfm, fprintp) = ComputePickupGripperXfm(h, up);

			if (stage is BCStage bcs)
				bcs.SledLeft = bcs.SledRight = false;

			gs.GripperHoldXfm = gripXfm;
			gs.GripperPlane = gripPlane;
			gs.JawGripHeading = h;

			if (gs is BCPickup pickup)
			{
				PlaceBlankOnDispenser(h, fprintp);

				// The pickup also gets the blank re-placed and the sled position reset for the new
				// grip.
				new BCellRefiner(mCell, null).SetPickupSledPosition();
			}

			// Unlike FlipJaw, the loop stops at the first regrip without marking it dirty.
			foreach (var chstage in mCell.Tech.Stages.After(stage))
			{
				if (chstage is BendOp op)
				{
					op.GripperArgs = default;
					op.Dirty(EBDirty.Steps | EBDirty.Crashes);
				}
				else if (chstage is BCDeposit dep)
				{
					dep.Dirty(EBDirty.Steps | EBDirty.GripperXfm | EBDirty.Crashes);
				}
				else if (chstage is BCRegrip reg)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Same as NextHeading for the pickup stage, but with an absolute heading, no NaN fallback
		/// and no sled reset.
		/// </summary>
		public void AlignPickupToHeading(double heading)
		{
			var stage = mCell.Pickup;
			Stage = stage;
			var gs = stage;
			var cs = gs.GripperHoldXfm.ToCS();
			var h = heading;

			bool up = cs.VecZ.Z < 0;

			if (mJaw.IsJawAt0) up = !mBlankFlipped;
			if (mJaw.IsJawAt180) up = mBlankFlipped;

			var (gripPlane, gripXfm, fprintp) = ComputePickupGripperXfm(h, up);

			gs.GripperHoldXfm = gripXfm;
			gs.GripperPlane = gripPlane;
			gs.JawGripHeading = h;

			PlaceBlankOnDispenser(h, fprintp);

			foreach (var chstage in mCell.Tech.Stages.After(stage))
			{
				if (chstage is BendOp op)
				{
					op.GripperArgs = default;
					op.Dirty(EBDirty.Steps | EBDirty.Crashes);
				}
				else if (chstage is BCDeposit dep)
				{
					dep.Dirty(EBDirty.Steps | EBDirty.GripperXfm | EBDirty.Crashes);
				}
				else if (chstage is BCRegrip reg)
				{
					break;
				}
			}
		}

		BCComponent AddDispenser()
		{
			if (mCell7000)
			{
				// Enumerable.First throws if the cell has no loadmaster component.
				return mLoadmaster = mCell.Components.First(a => a.Item.IsLoadmaster);
			}
			else
			{

				// Prefers a dispenser already flagged for pickup, then any dispenser, and only
				// then creates one from the first dispenser in storage.
				var comp = mCell.Components.FirstOrDefault(a => a.Item is BDispenser && a.ForPickup);
				if (comp == null)
				{
					comp = mCell.Components.FirstOrDefault(a => a.Item is BDispenser);
					if (comp == null)
					{
						var disp = BStorage.All.OfType<BDispenser>().First();
						// The new dispenser stands on the floor, 100 past its width in negative X
						// and 200 plus its depth beyond the rails' minimum Y.
						var org = Geo.P3(-100 - disp.Size.X, mCell.RailDY.Min - disp.Size.Y - 200, mCell.ZFloor);
						var cs = new CoordSystem(org, Vector3.YAxis, -Vector3.XAxis);
						comp = new BCComponent(mCell, disp, cs);
						mCell.Components.Add(comp);
					}

					// Args indices 1 to 4 hold arm angles and 5 to 8 arm extensions, as
					// PlaceBlankOnDispenser and RetractTwoPins write and read them.
					comp.Args = new double[] { 4, -9, -6, 4, 0, 130, 230, 230, 120 };
					comp.ForPickup = true;
				}

				mDispenser = (BDispenser)comp.Item;
				return comp;
			}
		}


		(double, bool) ComputeBestHeading()
		{
			// Each flex lying flat contributes a segment across its midline in machine
			// coordinates, tagged with whether it bends down.
			List<(Point2, Point2, bool)> mountLines = new();

			foreach (var flex in mModel.Flexes)
			{
				var lcs = flex.Socket;
				lcs = lcs.WithOrg(lcs.Org + lcs.VecY * flex.FlatLength / 2);
				var bound = new Bound2(flex.OuterTrims);
				var entry = mPose[flex];
				if (entry.FlexLie.IsZero())
				{
					var xfm = entry.XfmToMC;
					Point3 p1 = (lcs.Org + lcs.VecX * (double)bound.XMin) * xfm;
					Point3 p2 = (lcs.Org + lcs.VecX * (double)bound.XMax) * xfm;
					bool down = (lcs.VecZ.Z > 0) ^ flex.Spine.IsDownBend;
					mountLines.Add(((Point2)p1, (Point2)p2, down));
				}
			}

			double bestDist = 0;
			double gripHeading = 0;
			bool blankUp = false;

			// Tries the four quarter-turn headings and keeps the one whose edge point is farthest
			// from its nearest mount line; ties keep the earlier heading. With no mount lines the
			// result is heading 0 with blankUp false.
			for (double heading = 0; heading < TAU - 0.1; heading += HPI)
			{
				Point2 p = GetIntersectionAlong(heading);

				double minDist = 100000;
				bool ok = false;

				foreach (var m in mountLines)
				{
					var d = p.DistToLineSeg(m.Item1, m.Item2);
					if (d < minDist)
					{
						minDist = d;
						ok = m.Item3;
					}
				}

				if (minDist > bestDist)
				{
					bestDist = minDist;
					blankUp = ok;
					gripHeading = heading;
				}
			}

			// A jaw fixed at 0 or 180 decides blankUp from the flip state, whatever the mount
			// lines said.
			if (mJaw.IsJawAt0) blankUp = !mBlankFlipped;
			if (mJaw.IsJawAt180) blankUp = mBlankFlipped;

			return (gripHeading, blankUp);
		}

		(E3Plane, Matrix3, Pline) ComputePickupGripperXfm(double heading, bool jawUp)
		{
			var p = GetIntersectionAlong(heading);
			// The gripper sits 10 inside the edge point along the heading; an edge 80 away puts it
			// at 70.
			Point2 p0 = Geo.P2(p.DistTo(Point2.Zero) - 10, 0);
			Matrix3 xfm = Matrix3.Rotation(EAxis.Z, heading * (mBlankFlipped ? -1 : 1));

			// The footprint is a 30 by 60 rectangle centred on that point, rotated to the heading.
			var rt = new Bound2(p0.X - 15, p0.Y - 30, p0.X + 15, p0.Y + 30);
			Pline gripPline = Pline.MakeRectangle(rt).Rotate(heading);
			Vector3 z = Vector3.ZAxis * (jawUp ? -1 : 1);
			Vector3 gx = -Vector3.XAxis * xfm;
			Point2 dest = Point2.Zero.RadialMove(Point2.Zero.DistTo(p) - 10, Point2.Zero.AngleTo(p));

			E3Plane ep = mPose.ProjectInFootprint(dest);
			double z0 = mPose[ep].Bound.ZMin;
			// Takes the top of the plane's bound instead of the bottom when exactly one of jawUp
			// and mBlankFlipped holds.
			if (jawUp ^ mBlankFlipped) z0 = mPose[ep].Bound.ZMax;

			var pos = Geo.P3(Point2.Zero.DistTo(p) - 10, 0, z0) * xfm;
			var spine = new CoordSystem(pos, gx * z, gx);
			Matrix3 g1 = spine.ToM3(), g2 = g1 * mModel.ToHandleCS * mPose[ep].Xfm.GetInverse() * ep.FromHandleCS;
			CoordSystem cs = g2.ToCS();
			// After mapping into the plane's handle frame, Z is snapped to 0 or the plane
			// thickness depending on which way the jaw's Z faces.
			z0 = cs.VecZ.Z > 0 ? 0 : ep.Thickness;
			cs = cs.WithOrg(cs.Org.WithZ(z0));
			g2 = cs.ToM3();


			g2 = OverrideJawPickup(ep, g2);
			return (ep, g2, gripPline);
		}

		/// <summary>
		/// Looks for a three-segment outline with a 5 and a 10 long side (within 0.01) meeting at a
		/// right angle; the first match gives a frame at their corner, X along the 5 side, raised
		/// by thickness when the cross product points down. Otherwise xfm is returned unchanged.
		/// </summary>
		Matrix3 OverrideJawPickup(E3Plane plane, Matrix3 xfm)
		{
			foreach (var hole in plane.TrueShape)
			{
				if (hole.Count == 3)
				{
					var s1 = hole.Segs.FirstOrDefault(a => a.Length.EQ(5, 0.01));
					var s2 = hole.Segs.FirstOrDefault(a => a.Length.EQ(10, 0.01));
					if (s1.Length.NE0() && s2.Length.NE0())
					{
						Point2[] pts = s1.GetIntersections(s2, true);
						if (pts.Length == 1)
						{
							var p0 = pts[0];
							var p1 = s1.Midpoint;
							var p2 = s2.Midpoint;
							var v1 = ((Vector3)(p1 - p0)).Normalized();
							var v2 = ((Vector3)(p2 - p0)).Normalized();
							if ((v1.CosineToAlreadyNormalized(v2)).IsZero())
							{
								var p3 = (Point3)p0;
								var cross = v1 * v2;
								if (cross.Z < 0) p3 = p3.Move(0, 0, mCell.Tech.Thickness);

								p3 -= (Vector3)plane.HandleCS.Org;
								var lcs = new CoordSystem(p3, v1, v2);
								return lcs.ToM3();
							}
						}
					}
				}
			}

			return xfm;
		}

		Point2 FindCorner(Pline pline, Pline gripFootprint, ECorner corner)
		{
			// Searches outward from a corner of the outline shrunk by 10, in steps of 5 up to a
			// quarter of width plus height: 200 by 100 gives distances 0 to 70.
			Bound2 b = pline.Bound.InflatedL(-10);
			int r = (int)corner * 90;
			int margin = (int)((b.Width + b.Height) / 4);
			var c0 = b.GetCorner(corner);
			double cupw = mCell.DispenserCup.Item2;

			for (int dist = 0; dist < margin; dist += 5)
			{
				// Angles stay inside the corner's quadrant; a point is accepted when it and the
				// four cup-width offsets pass pline.Contains and it is not reported as 1 by the
				// footprint. Otherwise the shrunk corner is returned.
				foreach (int dir in new[] { 0, 90, 15, 75, 30, 60, 45 })
				{
					var p1 = c0.RadialMove(dist, (r + dir).D2R());
					var p2 = p1.MoveX(cupw);
					var p3 = p1.MoveX(-cupw);
					var p4 = p1.MoveY(cupw);
					var p5 = p1.MoveY(-cupw);

					if (
						pline.Contains(p1) != -1
						&& gripFootprint.Contains(p1) != 1
						&& pline.Contains(p2) != -1
						&& pline.Contains(p3) != -1
						&& pline.Contains(p4) != -1
						&& pline.Contains(p5) != -1
					)
						return p1;
				}
			}

			return c0;
		}
		
		static double GetDir2(CoordSystem cs)
		{
			// Atan2 lies in (-π, π], so the heading is in (0, 2π].
			return Math.Atan2(cs.VecY.Y, cs.VecY.X) + Geo.PI;
		}

		Point2 GetIntersectionAlong(double heading)
		{
			List<(Point2, double)> cans = new();
			// Three parallel rays are cast: the centre one and two offset sideways by half the jaw
			// width less 3, which is 17 without a jaw.
			double hw = (double)(mJaw?.Width ?? 40) / 2 - 3;

			for (int i = -1; i <= 1; i++)
			{
				var pa = Point2.Zero.RadialMove(hw * i, heading + HPI);
				var pb = pa.RadialMove(10000, heading);

				foreach (var interPoint in mOuter.SelectMany(a => a.GetIntersections(pa, pb, false)))
				{
					double d = pa.DistTo(interPoint.Item1);
					// The +1 bias lets the centre ray win when its hit is equally far.
					if (i == 0)
						d += 1;
					cans.Add((interPoint.Item1, d));
				}
			}

			if (cans.Count == 0)
				cans.Add((Point2.Zero, 1));

			// The farthest hit wins; with no hits the origin is returned.
			return cans.MaxBy(a => a.Item2).Item1;
		}

		public void RetractTwoPins()
		{
			if (mCell.Pickup.Shelf.Item is not BDispenser disp)
				return;

			// Works on a copy and reassigns it so the shelf receives a new array.
			var args = mCell.Pickup.Shelf.Args.ToArray();

			var indices = GetPins(disp);

			// The two arms whose tips have the lowest Y lose 20 of extension.
			foreach (int index in indices.OrderBy(a => a.Item2).Select(a => a.Item1).Take(2))
			{
				args[index + 5] -= 20;
			}

			mCell.Pickup.Shelf.Args = args;
			
			IEnumerable<(int, double)> GetPins(BDispenser disp)
			{
				for (int i = 0; i < 4; i++)
				{
					double angle = (args[i + 1] - 90).D2R();
					double dist = args[i + 5];
					var pt = disp.Pins[i].RadialMove(dist, angle);
					yield return (i, pt.Y);
				}
			}
		}

		void PlaceBlankOnDispenser(double heading, Pline footprint)
		{
			if (mCell7000)
			{
				 PlaceBlankOnLoadmaster();
				 return;
			}

			CoordSystem handle = mModel.HandleCS * mPose.XfmToMC;
			// Rotates so the heading maps to 3π/2, plus a half turn for an inverted dispenser; the
			// largest outline is rotated the same way.
			double rot = PI * 3 / 2 - heading + (mDispenser.Inverted ? PI : 0);       // rotate
			handle *= Matrix3.ZRotation(handle.Org, rot);
			var outer = mOuter.OrderByDescending(a => a.Area).First().Clone().Rotate(rot);
			footprint.Rotate(rot);

			Matrix3 mXfm = handle.ToM3();
			var pickup = mCell.Pickup;

			var blank = mModel.FlatMesh.GetBound(mXfm);
			var disp = (BDispenser)pickup.Shelf.Item;
			var parts = disp.PartBin;

			Vector3 t0;
			double floorZ = disp.FloorHeight;

			// The blank's bound is pushed into the part bin corner: BR matches max X and min Y, TL
			// matches min X and max Y, and Z rests on the floor.
			if (disp.Corner == ECorner.BR)
				t0 = new Vector3((double)(parts.XMax - blank.XMax), (double)(parts.YMin - blank.YMin), floorZ - blank.ZMin);
			else
				t0 = new Vector3((double)(parts.XMin - blank.XMin), (double)(parts.YMax - blank.YMax), floorZ - blank.ZMin); // corner TL

			Matrix3 t0xfm = Matrix3.Translation(t0);
			mXfm *= t0xfm;
			pickup.DispenserShift = Vector2.Nil;
			pickup.PartRestXfm = mXfm;

			var z1 = mDispenser.Lift - mCell.Tech.Thickness;
			BSuctionCup ncup = BSuctionCup.Get(mCell.Dispenser.CupTypes.SafeGet(0));
			BSuctionCup dcup = BSuctionCup.Get("FSGA16");
			// Transfer height is the dispenser lift less thickness, corrected by the height
			// difference between the named cup and the dispenser's first cup type.
			z1 += dcup.Height - ncup.Height;
			pickup.PartXferXfm = mXfm * Matrix3.Translation(0, 0, z1);

			// place rectangle frame pline tightly packed around the dispenser, arm needs to reach frame pline for corner fit up
			var outerb = outer.Bound;
			Vector2 t1;
			if (disp.Corner == ECorner.BR)
				t1 = new Vector2((double)(parts.XMax - outerb.XMax), (double)(parts.YMin - outerb.YMin));
			else
				t1 = new Vector2((double)(parts.XMin - outerb.XMin), (double)(parts.YMax - outerb.YMax)); // corner TL

			outer = outer.Move(t1.X, t1.Y);
			footprint = footprint.Move(t1.X, t1.Y);

			var outerCorners = 4.Generate(i => FindCorner(outer, footprint, (ECorner)(byte)i)).ToArray();

			var pins = disp.Pins;

			// Corners are sorted by X then Y; one pass then swaps neighbours whose corner-to-pin
			// segments cross.
			outerCorners = outerCorners.OrderBy(a => a.X).ThenBy(a => a.Y).ToArray();

			Point2 x = default;
			for (int i = 1; i < 4; ++i)
			{
				if (Geo.LineSegXLineSeg(outerCorners[i], pins[i], outerCorners[i - 1], pins[i - 1], out x))
					BA.Swap(ref outerCorners[i], ref outerCorners[i - 1]);
			}

			double[] args = pickup.Shelf.Args.ToArray();
			if (args.Length == 0)
				args = new double[9];

			for (int i = 0; i < 4; ++i)
			{
				// Angle is in degrees, offset by ±90 for inversion. The radius is clamped to
				// ArmYRange and stored relative to its minimum: range 50 to 200 and distance 230
				// give 150.
				var an = pins[i].AngleTo(outerCorners[i]).R2D() + (disp.Inverted ? -90 : +90);
				var r2 = pins[i].DistTo(outerCorners[i]);
				
				an = an.Round(1);
				r2 = r2.Round(1);

				args[i + 1] = an;
				args[i + 5] = r2.Clamp(disp.ArmYRange) - disp.ArmYRange.Min;
			}


			pickup.Shelf.Args = args;

		}

		void PlaceBlankOnLoadmaster()
		{
			var pickup = mCell.Pickup;
			var gs = pickup.GripperHoldXfm;
			var ep = pickup.GripperPlane;
			// Carries the grip hold into machine coordinates through the plane handle and pose.
			var mc = gs * ep.ToHandleCS * mPose[ep].Xfm * mPose.XfmToMC;
			var cs = mc.ToCS();
			var z1 = Cell7KFact.LoadMasterTableZ + mCell.Tech.Thickness;
			CoordSystem tg = new CoordSystem(new Point3(0, 0, z1), -Vector3.YAxis, -Vector3.XAxis);
			// The rest transform maps that frame onto a table frame at loadmaster table height
			// plus thickness.
			pickup.PartRestXfm = Matrix3.Between(cs, tg);
		}

		IBSimStage Stage
		{
			set
			{
				// The same stage returns early, keeping the cached pose; set mStage to null to
				// force a rebuild.
				if (value == mStage)
					return;

				mStage = value;
				mBlankFlipped = false;
				if (mStage is BCPickup pickup)
				{
					// A pickup's DispenseFlip wins; otherwise a fixed neck flips when the first
					// op's first flex is not a mountain. Other stages are never flipped.
					if (pickup.DispenseFlip != null)
						mBlankFlipped = pickup.DispenseFlip.Value;
					else if (mJaw.IsNeckFixed)
					{
						mBlankFlipped = !mCell.Tech.Ops[0].Flexes[0].IsMountain;
					}
				}

				CoordSystem cs = mModel.HandleCS;
				if (mBlankFlipped)
					cs *= Matrix3.Rotation(cs.Org, cs.Org + cs.VecX, PI);

				mPose = new PoseSheet(mModel, PoseSheet.ETech.Model, true) { ProcessCS = cs };
				if( mStage is BCRegrip re)
				{
					// A regrip uses the lies from its bend op's zero pose sheet.
					mPose.Lies = re.Op.ZeroPoseSheet.Lies;
				}

				mOuter = mPose.GetFootprint(-1000000, 1000000, null, false).E2Plines.Select(a => a.Pline).ToArray();

			}
		}
	}
}
