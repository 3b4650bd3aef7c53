/*
 * Chooses and places the pickup station for a bending cell: a pallet or table component, the
 * blank's pose on it and the gripper's hold on the blank. Recompute runs the steps in the order
 * they depend on one another: AddPallet picks or creates the shelf component, a new BCPickup is
 * built on it, PlaceBlankOnPallet sets the part transforms from that shelf, and
 * PlaceGripperOnBlank then sets the grip from the blank and the first bend pose. All methods read
 * and write the cell's Pickup and its Components list, so each later step sees the choices made by
 * the earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
	internal class PickupExpert
	{
		private Model3 mModel;

		private BendTech mTech;

		private BCComputer mComputer;

		private BCellTech mCell;

		public PickupExpert(BCellTech cell)
		{
			mComputer = (mCell = cell).Computer;
			mModel = (mTech = mCell.Tech).Model;
		}

		/// <summary>
		/// Candidates are storage and equipment items that share a flag with the cell, can be
		/// picked up, and are either movable or already placed in the cell as a non-deposit
		/// component, sorted by floor area ascending. The fitting subset is returned only when
		/// filter is true and at least one pallet fits the flat blank; otherwise the whole list is
		/// returned.
		/// </summary>
		public IBPallet[] GetPallets(bool filter = true)
		{
			BCellItem.EFlags cellFlags = mCell.CIFlags;
			List<BCellItem> source = BStorage.All.OfType<BCellItem>().Concat(BEquipment.All.OfType<BCellItem>()).ToList();
			IBPallet[] pallets = (from p in source.OfType<IBPallet>()
				where (((BCellItem)p).Flags & cellFlags) != 0 && p.CouldPickup && (!((BCellItem)p).IsImmovable || mCell.Components.Any((BCComponent a) => a.Item == (BCellItem)p && !a.ForDeposit))
				orderby p.Floor.Area
				select p).ToArray();
			IBPallet[] fitting = pallets.Where((IBPallet a) => FitsOnFloor(a.Floor, mComputer.FlatSize)).ToArray();
			if (!fitting.IsBlank())
			{
				if (filter)
				{
					return fitting;
				}
				return pallets;
			}
			return pallets;
		}

		public BCComponent AddPallet(bool palletRotate, IBPallet force = null)
		{
			// Both lists are narrowed to the forced pallet when one is given, so every lookup
			// below can only match that item.
			BCellItem[] bigEnough = GetPallets(filter: true).Where((IBPallet item) => force == null || force == item).OfType<BCellItem>()
				.ToArray();
			BCellItem[] allPallets = GetPallets(filter: false).Where((IBPallet item) => force == null || force == item).OfType<BCellItem>()
				.ToArray();
			// Reuse order: the current pickup shelf, then a config-defined pickup, then any
			// non-deposit component holding a big-enough pallet, then one holding any candidate
			// pallet; only when all miss is a new component created.
			BCComponent bCComponent = mCell.Pickup?.Shelf;
			if (allPallets.Contains(bCComponent?.Item))
			{
				return Replace(bCComponent);
			}
			BCellItem[] checkSet = (bigEnough.Any() ? bigEnough : allPallets);
			bCComponent = mCell.Components.FirstOrDefault((BCComponent a) => a.ForPickup && a.IsFromConfig && !a.ForDeposit && checkSet.Contains(a.Item));
			if (bCComponent != null)
			{
				return Replace(bCComponent);
			}
			bCComponent = mCell.Components.FirstOrDefault((BCComponent a) => !a.ForDeposit && bigEnough.Contains(a.Item));
			if (bCComponent != null)
			{
				return Replace(bCComponent);
			}
			bCComponent = mCell.Components.FirstOrDefault((BCComponent a) => !a.ForDeposit && allPallets.Contains(a.Item));
			if (bCComponent != null)
			{
				return Replace(bCComponent);
			}
			if (bigEnough.Length == 0)
			{
				bigEnough = allPallets;
			}
			// Pallets with Id 2011 and anything named with AGV are skipped for a new placement; if
			// nothing else is left the first candidate is taken.
			BCellItem bCellItem = bigEnough.Except((BCellItem a) => (a is BPallet && a.Id == 2011) || a.Name.Contains("AGV")).FirstOrDefault() ?? bigEnough.FirstOrDefault();
			if (force != null)
			{
				bCellItem = (BCellItem)force;
			}
			// Default spot lies to the left of X=0 and 200 beyond the rail's minimum Y, with its
			// far edge 100 from X=0. Example: a 1200 x 800 pallet with RailDY.Min 0 lands at
			// (-1300, -1000, ZFloor).
			Point3 point = Geo.P3((double)(-100f - bCellItem.Size.X), (double)(mCell.RailDY.Min - bCellItem.Size.Y - 200f), (double)mCell.ZFloor);
			Vector3 xAxis = Vector3.XAxis;
			Vector3 yAxis = Vector3.YAxis;
			string palletPos = mTech.Owner.Info.Dict.SafeGet("PICKPALLETPOS");
			if (!palletPos.IsBlank())
			{
				point = new Point2(palletPos).ToPoint3((double)mCell.ZFloor);
			}
			// Turning the pallet 90° swaps which size runs along Y and shifts X by half the size
			// sum, so the rotated footprint keeps clear of the rail.
			if (palletRotate)
			{
				point.X += (bCellItem.Size.X + bCellItem.Size.Y) / 2f;
				point.Y = mCell.RailDY.Min - bCellItem.Size.X - 200f;
				xAxis = Vector3.YAxis;
				yAxis = -Vector3.XAxis;
			}
			bCComponent = new BCComponent(mCell, bCellItem, new CoordSystem(point, xAxis, yAxis))
			{
				ForPickup = true
			};
			mCell.Components.Add(bCComponent);
			// The component is added before the shift so the collision check sees it among the
			// cell's components.
			bCComponent.ShiftToAvoidCollision();
			return Replace(bCComponent);
			// Drops the previous pickup unless it is the chosen one or came from config, then
			// marks only the chosen component as the pickup.
			BCComponent Replace(BCComponent comp)
			{
				BCComponent oldPickup = mCell.Components.FirstOrDefault((BCComponent a) => a.ForPickup);
				if (oldPickup != null && oldPickup != comp && !oldPickup.IsFromConfig)
				{
					mCell.Components.Remove(oldPickup);
				}
				mCell.Components.ForEach(delegate(BCComponent a)
				{
					a.ForPickup = a == comp;
				});
				return comp;
			}
		}

		/// <summary>
		/// Needs mCell.Pickup with a pallet shelf, so AddPallet and the BCPickup constructor must
		/// run first.
		/// </summary>
		public void PlaceBlankOnPallet()
		{
			BCPickup pickup = mCell.Pickup;
			BCComponent shelf = pickup.Shelf;
			IBPallet iBPallet = (IBPallet)shelf.Item;
			Bound2 floor = iBPallet.Floor;
			Bound3 bound = mModel.FlatMesh.Bound;
			Point3 point = (Point3)bound.Midpoint;
			bool floorTall = floor.YMax - floor.YMin > floor.XMax - floor.XMin;
			// The 1.05 factor counts the blank as tall only when Y exceeds X by more than 5%; e.g.
			// 1000 x 1040 is not tall, so near-square blanks follow the floor's orientation check
			// as wide.
			bool blankTall = bound.YMax - bound.YMin > (bound.XMax - bound.XMin) * 1.05;
			bool rotate = !(floorTall == blankTall);
			bool mirror = BlankFlipped ^ pickup.PartFlipped;
			if (rotate)
			{
				// A 90° turn maps the midpoint (x, y) to (-y, x), matching the axes chosen below.
				BA.Swap(ref point.X, ref point.Y);
				point.X = 0.0 - point.X;
			}
			Vector3 xAxis = Vector3.XAxis;
			Vector3 yAxis = Vector3.YAxis;
			if (rotate)
			{
				xAxis = Vector3.YAxis;
				yAxis = -Vector3.XAxis;
			}
			if (mirror)
			{
				xAxis = -xAxis;
				point.X = 0.0 - point.X;
			}
			// Centres the blank's flat bound on the pallet floor, rounded, with Z on top of the
			// sheet.
			Point3 org = Geo.P3((floor.Center.X - point.X).Round(), (floor.Center.Y - point.Y).Round(), (double)iBPallet.FloorHeight + mTech.Thickness);
			CoordSystem coordSystem = new CoordSystem(org, xAxis, yAxis);
			// With Z pointing up the origin drops back to the floor height, since the sheet then
			// sits on its own underside.
			if (coordSystem.VecZ.Z.EQ(1.0))
			{
				coordSystem.Org.Z -= mTech.Thickness;
			}
			PoseSheet poseSheet = mTech.Ops[0].ZeroPoseSheet;
			CoordSystem gripCS = mModel.HandleCS * poseSheet[mModel.Baseplane].XfmToMC;
			// Compares the pose on the shelf, turned half a turn, with the grip pose of the first
			// operation; when the rotation between them has an X component above 0.866 in
			// magnitude the blank is spun 180° about its vertical axis.
			CoordSystem cs = coordSystem * shelf.Xfm * Matrix3.ZRotation(Math.PI);
			Quaternion4 quaternion = Matrix3.Between(cs, gripCS).ToQuaternion();
			if (Math.Abs(quaternion.X) > 0.866)
			{
				coordSystem *= Matrix3.Rotation(coordSystem.Org, coordSystem.Org + Vector3.ZAxis, Math.PI);
			}
			pickup.PartRestXfm = (pickup.PartXferXfm = Matrix3.To(ref coordSystem));
			// Tilt tables get the blank pushed to the aligned X edge and the floor's minimum Y,
			// then rotated about the hinge by the tilt angle; Args store that angle in the layout
			// each conveyor type takes.
			if (shelf.Item is ITiltTable iTiltTable)
			{
				Bound3 bound2 = mModel.FlatMesh.GetBound(pickup.PartRestXfm);
				double alignX = (iTiltTable.AlignRight ? ((double)floor.XMax - bound2.XMax) : ((double)floor.XMin - bound2.XMin));
				coordSystem += Geo.V3(alignX, (double)floor.YMin - bound2.YMin, 0.0);
				coordSystem *= Matrix3.Rotation((Point3)iTiltTable.TableHinge, (Point3)iTiltTable.TableHinge + Vector3.XAxis, (double)iTiltTable.TiltAngle.D2R());
				pickup.PartRestXfm = (pickup.PartXferXfm = Matrix3.To(ref coordSystem));
				if (shelf.Item is BFlipConveyor)
				{
					shelf.Args = new double[2] { 0.0, iTiltTable.TiltAngle };
				}
				else if (shelf.Item is BTiltConveyor)
				{
					shelf.Args = new double[1] { iTiltTable.TiltAngle };
				}
			}
			else
			{
				// Without a tilt table at the pickup, every tilt component in the cell is reset to
				// its default arguments.
				mCell.Components.Where((BCComponent a) => a is ITiltTable).ForEach(delegate(BCComponent a)
				{
					a.Args = a.Item.DefaultArgs.ToArray();
				});
			}
		}

		/// <summary>
		/// True when the handle's Z axis, mapped into machine coordinates by the first operation's
		/// zero pose, points up; a baseplane that swings down inverts the result.
		/// </summary>
		public bool BlankFlipped
		{
			get
			{
				BendOp firstOp = mTech.FirstOp;
				PoseSheet poseSheet = firstOp.ZeroPoseSheet;
				bool flipped = (mModel.HandleCS.VecZ * poseSheet[mModel.Baseplane].XfmToMC).Z > 0.0;
				if (firstOp.DoesBaseplaneSwingDown)
				{
					flipped = !flipped;
				}
				return flipped;
			}
		}

		/// <summary>
		/// Turns the gripper half a turn when its offset centre, seen in the hold frame, points
		/// toward a side with no upward flange near the handle. Grippers centred within 5 or of
		/// type BGripperS are left alone. Returns whether it turned.
		/// </summary>
		private bool TryRotateGripper180()
		{
			if (!(mCell.Gripper is BCupGrip bCupGrip))
			{
				return false;
			}
			if (mCell.Gripper is BGripperS)
			{
				return false;
			}
			Point2 midpoint = bCupGrip.Midpoint;
			if (midpoint.X.IsZero(5.0) && midpoint.Y.IsZero(5.0))
			{
				return false;
			}
			BCPickup pickup = mCell.Pickup;
			Matrix3 fromHandleCS = mModel.FromHandleCS;
			Vector2 vector = (Vector2)(new Vector3(0.0 - bCupGrip.Midpoint.X, 0.0 - bCupGrip.Midpoint.Y, 0.0) * pickup.GripperHoldXfm);
			vector = vector.Normalized();
			bool clearPosX = true;
			bool clearNegX = true;
			bool clearPosY = true;
			bool clearNegY = true;
			// A flange blocks a side when its socket lies more than 1 beyond the handle on that
			// side and its Y axis points that way by more than 0.5.
			foreach (E3Flex item in mModel.Baseplane.Windward.OfType<E3Flex>())
			{
				CoordSystem coordSystem = item.Socket * fromHandleCS;
				Point2 point = (Point2)coordSystem.Org;
				Vector2 flangeY = (Vector2)coordSystem.VecY;
				if (point.Y > 1.0 && flangeY.Y > 0.5)
				{
					clearPosY = false;
				}
				if (point.Y < -1.0 && flangeY.Y < -0.5)
				{
					clearNegY = false;
				}
				if (point.X > 1.0 && flangeY.X > 0.5)
				{
					clearPosX = false;
				}
				if (point.X < -1.0 && flangeY.X < -0.5)
				{
					clearNegX = false;
				}
			}
			bool rotate = false;
			if (vector.Y > 0.5 && clearPosY)
			{
				rotate = true;
			}
			if (vector.Y < -0.5 && clearNegY)
			{
				rotate = true;
			}
			if (vector.X > 0.5 && clearPosX)
			{
				rotate = true;
			}
			if (vector.X < -0.5 && clearNegX)
			{
				rotate = true;
			}
			if (rotate)
			{
				pickup.GripperHoldXfm *= Matrix3.Rotation(EAxis.Z, Math.PI);
			}
			return rotate;
		}

		/// <summary>
		/// Order of precedence: a subgripper config, then a position from the owner's dictionary,
		/// then a default hold on the base rectangle.
		/// </summary>
		public void PlaceGripperOnBlank(BCupGripConfig subg = null)
		{
			if (subg != null)
			{
				PlaceSubgripperOnBlank(subg);
				return;
			}
			if (PlaceGripperFromIni())
			{
				return;
			}
			BCPickup pickup = mCell.Pickup;
			bool flipped = BlankFlipped;
			StdShapeDesc baseRect = mComputer.BaseRect;
			Point3 org = Geo.P3(baseRect.Cen.X, baseRect.Cen.Y, flipped ? 0.0 : mTech.Thickness);
			CoordSystem coordSystem = new CoordSystem(org, flipped ? (-Vector3.XAxis) : Vector3.XAxis, -Vector3.YAxis);
			double angle = baseRect.Angle;
			var bCupGrip = (BCupGrip)mCell.Gripper;
			// BGripperS is turned 135° and configured; other cup grippers are turned 90° when
			// their footprint is more than 1 longer in Y than in X.
			if (mCell.Gripper is BGripperS)
			{
				angle += 135.D2R();
				BGripperS.Configure(mCell);
			}
			else
			{
				Size2 size = bCupGrip.FPSize;
				if (size.Y > size.X + 1f)
				{
					angle += Math.PI / 2.0;
				}
			}
			coordSystem *= Matrix3.ZRotation(coordSystem.Org, angle);
			pickup.GripperPlane = mCell.Computer.GripPlane;
			pickup.GripperHoldXfm = Matrix3.To(ref coordSystem);
			TryRotateGripper180();
			// Only when cups leak or sit near a hole is a placement from PlaceUsingNFP tried, and
			// it is kept only when one is returned.
			if (pickup.ErrCupLeaking || pickup.WarnCupNearHole)
			{
				Matrix3 matrix = bCupGrip.PlaceUsingNFP(pickup.GripperPlane, pickup.GripperHoldXfm, 15);
				if (matrix != null)
				{
					pickup.GripperHoldXfm = matrix;
				}
			}
		}

		/// <summary>
		/// Reads key GRIPPERPOSF or GRIPPERPOSR by flip state; the value must hold exactly three
		/// comma-separated numbers, x, y and an angle in degrees, otherwise false is returned and
		/// the default placement runs.
		/// </summary>
		private bool PlaceGripperFromIni()
		{
			bool flipped = BlankFlipped;
			if (!(mCell.Gripper is BCupGrip cupGrip))
			{
				return false;
			}
			Dictionary<string, string> dict = mTech.Owner.Info.Dict;
			string gripperPos = dict.SafeGet($"GRIPPERPOS{(flipped ? 'R' : 'F')}");
			if (gripperPos.IsBlank())
			{
				return false;
			}
			List<double> xyAngle = gripperPos.SplitCSV(',').Select((string a) => a.ToDouble()).ToList();
			if (xyAngle.Count != 3)
			{
				return false;
			}
			xyAngle[2] = xyAngle[2].D2R();
			CoordSystem handleCS = mModel.HandleCS;
			PoseSheet poseSheet = new PoseSheet(mModel)
			{
				ProcessCS = handleCS
			};
			Bound3 bound = poseSheet.Bound;
			// Shifts the pose so its bound starts at the origin, making x and y offsets from the
			// footprint corner.
			poseSheet.XfmToMC *= Matrix3.Translation(-(Vector3)bound.Min);
			E3Plane e3Plane = poseSheet.ProjectInFootprint(new Point2(xyAngle[0], xyAngle[1]));
			if (e3Plane == null)
			{
				return false;
			}
			BCPickup pickup = mCell.Pickup;
			Point2f midpoint = cupGrip.FPBound.Midpoint;
			CoordSystem coordSystem = e3Plane.HandleCS * poseSheet[e3Plane].XfmToMC;
			Point3 org = coordSystem.Org;
			CoordSystem cs = new CoordSystem(Geo.P3(0.0 - org.X, 0.0 - org.Y, flipped ? 0.0 : mTech.Thickness), coordSystem.VecX, coordSystem.VecY * (double)(flipped ? 1 : (-1)));
			cs *= Matrix3.Rotation(cs.Org, Vector3.ZAxis, xyAngle[2]);
			Vector3 offset = Geo.V3((double)midpoint.X * (double)(flipped ? 1 : (-1)), (double)midpoint.Y * (double)(flipped ? 1 : (-1)), 0.0);
			Vector3 rotatedOffset = offset.Rotate(EAxis.Z, xyAngle[2] * (double)(flipped ? 1 : 1));
			cs *= Matrix3.Translation(rotatedOffset.X, rotatedOffset.Y, 0.0);
			cs *= Matrix3.Translation(xyAngle[0], xyAngle[1], 0.0);
			pickup.GripperPlane = e3Plane;
			pickup.GripperHoldXfm = Matrix3.To(ref cs);
			// Marks the grip as fixed so later computation keeps this placement.
			mCell.Computer.GripXfmLocked = true;
			return true;
		}

		private void PlaceSubgripperOnBlank(BCupGripConfig subg)
		{
			BCPickup pickup = mCell.Pickup;
			bool flipped = BlankFlipped;
			StdShapeDesc baseRect = mComputer.BaseRect;
			BCComponent gripperBC = mCell.GripperBC;
			Point3 org = Geo.P3(baseRect.Cen.X, baseRect.Cen.Y, flipped ? 0.0 : mTech.Thickness);
			CoordSystem coordSystem = new CoordSystem(org, flipped ? (-Vector3.XAxis) : Vector3.XAxis, -Vector3.YAxis);
			double angle = baseRect.Angle;
			var bCupGrip = (BCupGrip)mCell.Gripper;
			Size2 gripperBound = bCupGrip.FPSize;
			if (subg != null)
			{
				gripperBound = subg.FPBound.Size;
			}
			if (gripperBound.Y > gripperBound.X + 1f)
			{
				angle += Math.PI / 2.0;
			}
			coordSystem *= Matrix3.ZRotation(coordSystem.Org, angle);
			Vector2 subOffset = subg.Gripper.FPBound.Midpoint - subg.FPBound.Midpoint;
			coordSystem *= Matrix3.Translation(subOffset * Matrix3.To(ref coordSystem));
			Matrix3 inverse = bCupGrip.WristToTip(gripperBC, gripperBC.Args).GetInverse();
			double yMaxWrist = mCell.WristMaxY;
			Matrix3[] gripXfm = new Matrix3[4];
			// Tries four turns of the subgripper about its own centre, undoing and redoing the
			// subgripper offset around each rotation.
			int[] turnDegrees = new int[4] { 0, 180, 90, 270 };
			for (int i = 0; i < 4; i++)
			{
				CoordSystem turnedCS = coordSystem * Matrix3.Translation(-(subOffset * Matrix3.To(ref coordSystem)));
				turnedCS *= Matrix3.ZRotation(turnedCS.Org, turnDegrees[i].D2R());
				turnedCS *= Matrix3.Translation(subOffset * Matrix3.To(ref turnedCS));
				gripXfm[i] = Matrix3.To(ref turnedCS);
			}
			// Best turn is the one that keeps the wrist within WristMaxY for the most leading
			// operations (all of them scores Ops.Count); turns of 90° and 270° score 0 when the
			// gripper's longer side exceeds the base's Y size. Ties go to the lowest wrist Y in
			// the first operation.
			int bestTurn = (from n in 4.Generate().OrderByDescending(delegate(int n)
				{
					if (n >= 2 && Math.Max(gripperBound.Y, gripperBound.X) > mComputer.BaseSize.Y)
					{
						return 0;
					}
					for (int j = 0; j < mTech.Ops.Count; j++)
					{
						BendOp bendOp = mTech.Ops[j];
						if (!bendOp.IsSkipped && (Point3.Zero * (inverse * gripXfm[n] * mModel.ToHandleCS * bendOp.ZeroPoseSheet.XfmToMC)).Y > yMaxWrist)
						{
							return j;
						}
					}
					return mTech.Ops.Count;
				})
				.ThenBy(delegate(int n)
				{
					BendOp firstOp = mTech.Ops[0];
					return (Point3.Zero * (inverse * gripXfm[n] * mModel.ToHandleCS * firstOp.ZeroPoseSheet.XfmToMC)).Y;
				})
				select n).First();
			pickup.GripperPlane = mCell.Computer.GripPlane;
			pickup.GripperHoldXfm = gripXfm[bestTurn];
			pickup.GripConfig = subg;
		}

		/// <summary>
		/// Tilt tables get no pickup images; other shelves get two only when none exist yet.
		/// </summary>
		public void AddPickupImages()
		{
			if (mCell.Pickup.Shelf.Item is ITiltTable)
			{
				mCell.Pickup.Images = [];
			}
			else if (mCell.Pickup.Images.Length == 0)
			{
				for (int i = 0; i < 2; i++)
				{
					mCell.Computer.AddPickupImage(mCell.Pickup);
				}
			}
		}

		public void SetupLightTable()
		{
			BCPickup pickup = mCell.Pickup;
			// Prefers a component already marked as backlight, then any light box; only when
			// neither exists is one created 200 outside the pallet's minimum X and 200 beyond the
			// rail's minimum Y.
			BCComponent bCComponent = mCell.Components.FirstOrDefault((BCComponent a) => a.IsBacklight);
			if (bCComponent == null)
			{
				bCComponent = mCell.Components.FirstOrDefault((BCComponent a) => a.Item is BLightBox);
			}
			if (bCComponent == null)
			{
				BLightBox bLightBox = BLightBox.Get();
				Bound2 bound = (((BCellItem)pickup.Shelf.Item) as BPallet).Floor * pickup.Shelf.Xfm;
				Point3 org = Geo.P3((double)(bound.XMin - 200f), (double)(mCell.RailDY.Min - 200f), (double)mCell.ZFloor);
				bCComponent = new BCComponent(mCell, bLightBox, new CoordSystem(org, -Vector3.XAxis, -Vector3.YAxis))
				{
					IsBacklight = true
				};
				mCell.Components.Add(bCComponent);
				bCComponent.ShiftToAvoidCollision();
			}
			else
			{
				bCComponent.IsBacklight = true;
			}
			pickup.UseLightTable = true;
		}

		/// <summary>
		/// While cups leak and the gripper is not locked, tries grippers from the second onward,
		/// checking ErrCupLeaking after each swap; if every one leaks, the first gripper is
		/// restored.
		/// </summary>
		private void OptimizeGripper()
		{
			BCPickup pickup = mCell.Pickup;
			if (!pickup.ErrCupLeaking)
			{
				return;
			}
			if (!mCell.GripperLocked)
			{
				BCComponent gripperBC = mCell.GripperBC;
				BGripper[] grippers = mComputer.GetGrippers();
				for (int i = 1; i < grippers.Length; i++)
				{
					gripperBC.Item = grippers[i];
					if (!pickup.ErrCupLeaking)
					{
						break;
					}
				}
				if (pickup.ErrCupLeaking)
				{
					gripperBC.Item = grippers[0];
				}
			}
		}

		public void Recompute(bool palletRotate, bool lightTable)
		{
			// A subgripper config applies only when its gripper is the cell's current gripper;
			// gripper optimisation is then skipped so the configured gripper stays.
			bool useSubGripper = false;
			BCComponent shelf = AddPallet(palletRotate);
			mCell.Pickup = new BCPickup(mCell, shelf);
			BCupGripConfig subGripper = mCell.Computer.SubGripper;
			if (subGripper?.Gripper == (BCellItem)mCell.Gripper)
			{
				mCell.Pickup.GripConfig = subGripper;
				useSubGripper = true;
			}
			PlaceBlankOnPallet();
			PlaceGripperOnBlank(useSubGripper ? subGripper : null);
			AddPickupImages();
			if (lightTable)
			{
				SetupLightTable();
			}
			if (!useSubGripper)
			{
				OptimizeGripper();
			}
		}

		/// <summary>
		/// Compares sorted sides with a tolerance of 1, so orientation does not matter. Example:
		/// part 1200 x 800 on floor 1250 x 1000 fits (800 ≤ 1001, 1200 ≤ 1251); 1300 x 700 does
		/// not. A floor whose area equals 2880000 always fits.
		/// </summary>
		internal static bool FitsOnFloor(Bound2 floor, Size2 part)
		{
			(double partShort, double partLong) = part;
			BA.Sort(ref partShort, ref partLong);
			(double floorShort, double floorLong) = floor.Size;
			BA.Sort(ref floorShort, ref floorLong);
			if (floor.Area.EQ(2880000.0))
			{
				return true;
			}
			return partShort <= floorShort + 1.0 && partLong <= floorLong + 1.0;
		}
	}
}
