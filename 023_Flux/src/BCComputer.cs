/*
 * Works out how a bent part is gripped and moved in a bend cell. The constructor unfolds the part
 * and measures its flat size and the base of its grip plane. It reads jaw-grip overrides from the
 * part's dictionary and from an ini file next to the part file, and records whether any bend turns
 * the part over. AutoTool runs the main sequence in order: check the ops, flip ops, add regrip
 * stations, choose a gripper, add the pickup, add regrips, add the deposit, then refine. The base
 * size, base rectangle and outline feed every gripper fit test. mSmall switches the gripper choice
 * between jaw or finger grippers and cup grippers.
 */
using System.Collections.Immutable;

namespace Flux;
/// <summary>
///   Core computer aided engineering for bend cells
/// </summary>
#region Main class
internal class BCComputer {
	/// <summary>
	/// Set by the constructor when some op's zero pose turns the baseplane Z axis against the first
	/// op's and its IntAngle is below 140 degrees. Together with NeedsRegripStation, it adds a
	/// wider length margin to gripper fit tests.
	/// </summary>
	private bool mAnyPartFlips;
	private E3Plane mGripPlane;
	/// <summary>
	/// When set, AssignGripperHoldXfm leaves the first op's hold alone, and AddRegrips does not
	/// copy that hold onto the pickup.
	/// </summary>
	public bool GripXfmLocked;
	/// <summary>
	/// Cache for HasInwardFlange; null until the first read.
	/// </summary>
	private bool? _hasInwardFlange;
	/// <summary>
	/// Gripper and grip plane seen by the last AddRegrips call; if either differs, earlier regrips
	/// are dropped instead of reused.
	/// </summary>
	private BGripper mOldGripper;
	private E3Plane mOldGripPlane;
	/// <summary>
	/// Side lengths of the oriented bounding box of the trimmed grip plane, from ComputeBase;
	/// gripper footprints plus margins must fit inside it.
	/// </summary>
	private Size2 mBaseSize;
	private Size2 mFlatSize;
	private StdShapeDesc mBaseRect;
	/// <summary>
	/// Baseplane outline discretized at 0.5 and moved by FromHandleCS; cup centers must lie inside
	/// it and cup shapes must not crash with it.
	/// </summary>
	private Pline mBPOutline;
	private BCupGripConfig mSubGripper;
	private BendTech mTech;
	private BCellTech mCell;
	private Model3 mModel;
	/// <summary>
	/// True when jaw or finger grippers are used instead of cup grippers; AddGripper can still
	/// switch it on for oversized parts.
	/// </summary>
	private bool mSmall;
	private IniFile mIni;
	public BCComputer(BCellTech cell) {
		{
			mModel = (mTech = (mCell = cell).Tech).Model;
			// Unfolding has to come first, because the flat size is measured from the drawing's
			// outer pline on the next line.
			mTech.Owner.DoUnfold();
			var obbComputer = new OBBComputer(mTech.Owner.Dwg.SafeOuterPline, 1);
			mFlatSize = obbComputer.OBBSize;
			ComputeBase();
			var info = mTech.Owner.Info;
			var fname = info.FileName;
			if (fname.IsBlank()) fname = info.SrcFilename;
			mIni = new IniFile(Path.ChangeExtension(fname, ".ini"), "Data");
			// A dictionary value of 1 forces jaw grip and 0 forces vacuum grip; any other number
			// clears both flags.
			if (int.TryParse(info.Dict.SafeGet("JAWGRIPPER"), out int res)) {
				mCell.ForceJawGrip = res == 1;
				mCell.ForceVacuumGrip = res == 0;
			}
			// The ini file can only turn jaw grip on, and it leaves ForceVacuumGrip as it is, so a
			// forced vacuum grip still keeps mSmall false.
			if (mIni.GetB("JAWGRIPPER")) mCell.ForceJawGrip = true;
			mSmall = (cell.IsJawGripPart(FlatSize) == EJawGripUsage.Yes ||
				cell.ForceJawGrip) && !cell.ForceVacuumGrip;

			mOldGripper = mCell.Gripper;
			mOldGripPlane = mCell.Pickup?.GripperPlane;
			var bp = mTech.Model.Baseplane;
			// Z axis of the baseplane in machine coordinates for the first op; each later op's
			// axis is compared against it.
			var v = Vector3.ZAxis * mTech.Ops[0].ZeroPoseSheet[bp].XfmToMC;

			mAnyPartFlips = mTech.Ops.Any(op => {
				var u = Vector3.ZAxis * op.ZeroPoseSheet[bp].XfmToMC;
				return v.Opposing(u) && op.IntAngle < 140d.D2R();
			});

			var bplo = bp.TrueShape[0];
			mBPOutline = ( bplo.DiscretizeP(.5) * bp.FromHandleCS);
		}
	}
	/// <summary>
	/// Trims the grip plane near each bend line and takes its oriented bounding box. For each flex
	/// whose socket Y axis points away from the plane center, a strip is cut from 12 units inside
	/// the socket line outward across the whole shape. The cut is kept only when one piece remains,
	/// so a cut that splits the shape is ignored.
	/// </summary>
	private void ComputeBase() {
		var bp = GripPlane;
		var base0 = new PoseSheet(mModel);
		var twt = bp.Xfm * base0[bp].XfmToMC;
		var bpShape = (bp.TrueShape[0] * twt).DiscretizeP(1);
		var bpCen = (Point2)(bp.CenterPoint * base0[bp].XfmToMC);
		// Four times the shape's diagonal, so the cutting rectangle always covers everything
		// beyond the socket line.
		var span = bpShape.Bound.Diagonal * 4;
		foreach (var flex in bp.Flexes) {
			if (!flex.IsFlangeInHole) {
				var socket = flex.Socket * base0[flex].XfmToMC;
				var a = (Point2)(socket.Org + socket.VecX * -span);
				var b = (Point2)(socket.Org + socket.VecX * span);
				var c = a.Midpoint(b) + (Vector2)socket.VecY;
				if (bpCen.LeftOf(a, b) != c.LeftOf(a, b)) {
					var ang = a.AngleTo(b) - Math.PI / 2;
					// ang is the line's right-hand normal, turned by pi when the center is on the
					// right, so it always points away from the center.
					if (!bpCen.LeftOf(a, b)) ang += Math.PI;
					var d = a.RadialMove(span, ang);
					var E = b.RadialMove(span, ang);
					a = a.RadialMove(-12, ang);
					b = b.RadialMove(-12, ang);
					var clipper = new Pline(new[] { a, b, E, d }).Close().EnsureCCW();
					var plines = Boolean.Subtract(bpShape, clipper);
					if (plines.Count == 1) bpShape = plines[0];
				}
			}
		}

		var computer = new OBBComputer(bpShape, 1);
		var oBB = computer.OBB;
		var g = oBB * twt.GetInverse();
		mBaseRect = g.Move(-bpCen.X, -bpCen.Y).ShapeDesc;
		// A shape description with a single argument gives a square: Math.Min(1, 0) picks Args[0]
		// for both sides.
		mBaseSize = new(mBaseRect.Args[0],
			mBaseRect.Args[Math.Min(1, mBaseRect.Args.Length - 1)]);
	}
	public E3Plane GripPlane {
		get {
			// Starts from the largest plane and moves to another plane only when the flanges
			// spread in several directions. Every early return still leaves mGripPlane set, so
			// later reads skip the whole search.
			if (mGripPlane == null) {
				mGripPlane = mModel.Entities.OfType<E3Plane>().MaxBy(a => a.Area);
				var pose = new PoseSheet(mModel);

				var center = (Point2)pose.GetMassProps(Matrix3.Identity).CM;

				var bpCenter = (Point2)pose[mGripPlane].Bound.Midpoint;
				var pts = mModel.Entities.OfType<E3Flex>().Select(a =>
					(Point2)(a.Socket.Org * pose[a].XfmToMC)
				).OrderByDescending(a => a.DistTo(bpCenter)).ToList();
				if (pts.Count <= 1) return mGripPlane;
				var heading = pts[0] - bpCenter;
				// Flanges count as one-sided when every socket direction from the plane's bound
				// center lies within cosine 0.7 of the farthest one.
				if (pts.All(a => heading.CosineTo(a - bpCenter) > .7)) return mGripPlane;
                if (pose.PlaneEntries.Where(a => ((Bound2)a.Bound).Contains(center)).
						OrderByDescending(a => ((E3Plane)a.Ent).Area).
						FirstOrDefault()?.Ent is not E3Plane plane || plane == mGripPlane)
					return mGripPlane;
				// Switches only to a plane that is not mostly holes and is big enough. Example:
				// largest area 1000, candidate area 700 with outer area 900 gives 0.78 > 0.5 and
				// 0.7 > 0.65, so the candidate becomes the grip plane.
				if (plane.Area / plane.OuterArea <= .5 ||
						plane.Area / mGripPlane.Area <= .65)
					return mGripPlane;
				mGripPlane = plane;
				return mGripPlane;
			}
			return mGripPlane;
		}
	}
	public bool HasInwardFlange {
		get {
			if (!_hasInwardFlange.HasValue) {
				//This should find hem outer flanges
				_hasInwardFlange = false;
				// Set when a baseplane flex has a windward descendant flex with the same mountain
				// or valley sense.
				var bp = mTech.Model.Baseplane;
				var list = bp.Flexes.ToList();
				foreach (var flex in list) {
					if (flex.WindwardDescendants.OfType<E3Flex>().Any(
							a => a.IsMountain == flex.IsMountain)) {
						_hasInwardFlange = true;
						break;
					}
				}
			}
			return _hasInwardFlange.Value;
		}
	}
	public void AddPickupImage(BCPickup pickup) {
		if (!mCell.HasPickupImages) return;
		// Finds a new image point from the existing foci under the part rest transform on the
		// shelf. A nil point means no image is added. Otherwise the array is rebuilt with one more
		// entry.
		var xfm = pickup.PartRestXfm * pickup.Shelf.Xfm;
		var q = BCellUtil.GetImagePoint(pickup.Images.Select(a => a.Focus),
			mCell.XYImage, mModel, xfm);
		if (q.IsNil) return;
		var a = pickup.Images.ToList();
		a.Add(new BCPickup.ImageData {
			Focus = q
		});
		pickup.Images = a.ToArray();
	}
	/// <summary>
	/// Gives each op in the affected range a gripper hold. Unaffected ops before the range pass on
	/// their hold as the start value, and the loop stops at the first unaffected op after the range
	/// begins. An op whose hold check fails waits in run. When a later op passes, its hold is tried
	/// on the waiting ops. If one of them accepts it, their saved holds are restored and the run
	/// restarts from that op; otherwise that op joins the run.
	/// </summary>
	private void AssignGripperHoldXfm(List<BendOp> affected) {
		var run = new List<BendOp>();
		if (affected.Count == 0) return;
		var xfm = mCell.Pickup.GripperHoldXfm;
		var gp = mCell.Pickup.GripperPlane;
		foreach (var op in mCell.Tech.UnskippedOps) {
			if (!affected.Contains(op)) {
				if (!mTech.Ops.After(op).Contains(affected[0])) break;
				xfm = op.GripperHoldXfm;
				gp = op.GripperPlane;
				continue;
			}
			if (mCell.Computer.GripXfmLocked && op == mTech.FirstOp) continue;
			if (op == affected.FirstOrDefault()) {
				// The first affected op starts from the hold of a regrip before it, when that
				// regrip's Op0 lies outside the range.
				if (op.PrevStage is BCRegrip { } r && !affected.Contains(r.Op0)) {
					xfm = r.GripperHoldXfm;
					gp = r.GripperPlane;
				}
			}
			op.SetGripperHoldXfm(xfm, gp);
			if (!op.CheckOrAdjustGripper()) {
				run.Add(op);
				continue;
			}
			xfm = op.GripperHoldXfm;
			gp = op.GripperPlane;
			var savedHolds = run.Select(a => (a.GripperHoldXfm, a.GripperPlane)).ToList();
			run.ForEach(a => a.SetGripperHoldXfm(xfm, gp));
			if (run.None(a => a.CheckOrAdjustGripper(true)))
				run.Add(op);
			else {
				run.Mash(savedHolds, (a, b) => a.SetGripperHoldXfm(b.Item1, b.Item2));
				run.Clear();
				run.Add(op);
			}
		}
		// With jaw grippers, gripper args are reset and every op whose tip origin in the bending
		// stage has Y above 10 is flipped.
		if (mCell.UsingJawGripper) {
			foreach (var op in mCell.Tech.Ops) {
				op.GripperArgs = default; 
				var pose = new BRobotPose(op, EGripStage.Bending) {
					PartXfm = op.ZeroPoseSheet.XfmToMC
				};
				if (pose.TipCS.Org.Y > 10) op.DoFlip(true);
			}
		}
	}
	public void AddRegrips(List<BendOp> affected, bool adjustStationsIn = false,
				bool assignGripperXfm = true) {
		var gripper = mCell.Gripper;
		var gp0 = mCell.Pickup.GripperPlane;
		var oldrgrs = mCell.Regrips.ToList();
		// Taken before the reset below, so it shows whether a post-pickup regrip existed before
		// this call.
		var had = oldrgrs.Any(a => a.PostPickup);
		if (mOldGripper != gripper || mOldGripPlane != gp0) {
			mOldGripper = gripper; mOldGripPlane = gp0;
			oldrgrs.Clear();
		}
		foreach (var rg in oldrgrs) {
			rg.Refined = true;
			var xfm = rg.GripperHoldXfmBefore;
		}
		if (assignGripperXfm) {
			// When every valid op is affected, the regrip expert is tried first;
			// AssignGripperHoldXfm is the fallback, and it also handles partial ranges.
			if (affected.Count != mTech.ValidOps.Count ||
					!mCell.RegripExpert.TryAssignGripperXfms())
				AssignGripperHoldXfm(affected);
		}
		if (!mCell.Computer.GripXfmLocked && affected.Contains(mCell.Tech.Ops[0]))
			mCell.Pickup.AssignGripperHoldXfm(mCell.Tech.Ops[0].GripperHoldXfm);
		mCell.Regrips.Clear();
		// A regrip-station cell uses only station regrips, unless the gripper is a profile grip or
		// a jaw grip.
		bool stnOnly = mCell.NeedsRegripStation && gripper is not BProfileGrip and not BJawGrip;
		var xfm1 = mCell.Pickup.GripperHoldXfm.ToCS();
		var gp1 = mTech.Ops[0].GripperPlane;
		var gpp = gp1;
		var rlast = xfm1;
		foreach (var op in mTech.Ops) {
			op.RegripPostBend = op.RegripAtStn = op.RegripAtClamp = false;
			var xfm2 = op.GripperHoldXfm.ToCS();
			gp1 = op.GripperPlane;
			var gp2 = gp1;
			var r2 = xfm2;
			// A regrip is needed only where the hold coordinate system or the grip plane changes
			// from the previous one.
			if (rlast.EQ(r2) && gpp == gp2) continue;
			BCRegrip.EFlavor flavor;
			if (!stnOnly) {
				// Opposing Z axes between holds give a clamp regrip, otherwise a post-bend one.
				// The op's Try flags override this, and TryRegripPostBend wins when both are set.
				if (r2.VecZ.Opposing(rlast.VecZ)) flavor = BCRegrip.EFlavor.Clamp;
				else flavor = BCRegrip.EFlavor.PostBend;
				if (op.TryRegripAtClamp) flavor = BCRegrip.EFlavor.Clamp;
				if (op.TryRegripPostBend) flavor = BCRegrip.EFlavor.PostBend;
				if (flavor == BCRegrip.EFlavor.Clamp) op.RegripAtClamp = true;
				if (flavor == BCRegrip.EFlavor.PostBend) op.RegripPostBend = true;
			}
			else {
				flavor = BCRegrip.EFlavor.Station;
				op.RegripAtStn = true;
			}
			// An old regrip is reused only when its op, both holds, both planes and previous op
			// all match, which keeps its refined data valid.
			var rg = oldrgrs.FirstOrDefault(a => a.Op == op &&
				a.GripperHoldXfm.EQ(op.GripperHoldXfm) && a.GripperPlane == gp2 &&
				a.GripperPlaneBefore == gpp && a.Op0 == op.PrevOp &&
				a.GripperHoldXfmBefore.EQ(op.PrevOp.GripperHoldXfm));
			if(rg == null && op == mTech.Ops[0]) {
				rg = oldrgrs.FirstOrDefault(a => a.PostPickup && a.GripperHoldXfm.EQ(op.GripperHoldXfm) &&
				a.GripperPlane == gp2);
				// The first op with no match becomes a new Pickup regrip, unless an old
				// post-pickup regrip with the same hold and plane exists.
				if (rg == null) flavor = BCRegrip.EFlavor.Pickup;
			}
			if (rg == null) rg = new(op, flavor, xfm2, op.GripperPlane);
			mCell.Regrips.Add(rg);
			rlast = xfm2; gpp = gp2;
		}
		//If regripping is needed.
		AddDepositRegrip();

		if (mCell.Gripper is BCupGrip && mCell.Pickup[EBPhase.PickContact].RobotPose().WristUp && had) {
			mCell.Pickup.ForceAddPickupRegrip();
		}

		if (adjustStationsIn)
			new BCellRefiner(mCell).DoRefineRegrips(true);
	}
	public void AddDepositRegrip() {
		// Removing earlier pre-deposit regrips first means repeated calls leave at most one
		// deposit regrip.
		mCell.Regrips.RemoveIf(a => a.PreDeposit);
		if (mCell.DPlan.NeedsRegrips && !mCell.UsingJawGripper) {
			var op = mTech.Ops.Final();
			var rg = new BCRegrip(op, BCRegrip.EFlavor.Deposit,
				op.GripperHoldXfmFlipped.ToCS(), op.GripperPlane);
			mCell.Regrips.Add(rg);
			// Deposits that flip the part point to the new regrip by its UID.
			mCell.Deposits.Where(a => a.PartFlipped).ForEach(a =>  a.RegripId = rg.UID);
			new BCellRefiner(mCell).DoRefineRegrips();
		}
	}
	public EResult AutoTool(bool incremental, bool smallPart) {
		if (!incremental & smallPart) {
			//This is to avoid gripper BCupGrip.Small colliding with bending machine.
			foreach (var op in mTech.Ops.Where(a => a.IsHemPrebend))
				op.PrebendAngle = Math.Max(op.PrebendAngle, 40d.D2R());
		}
		// Each failed check returns its own result code before anything in the cell changes.
		if (!mTech.MoveToOneSetup()) return EResult.MultipleSetups;
		if (mTech.Ops.Any(a => a.IsSkipped)) return EResult.SkippedBends;
		if (mTech.Ops.Any(a => a.Setup == null)) return EResult.BendsWithoutSetups;
		if (mTech.Ops.Any(a => a.IsBumping)) return EResult.UnsupportedBumping;
		// Records whether a pickup already existed, so the final refine knows it is working on an
		// existing layout.
		var fresh = mCell.Pickup == null;
		var gs = mTech.BMachine.Extra.SafeGet("GripperSource");
		if(!BA.Testing || gs.NotBlank()) BCupGrip.GripSource = gs;
		var affected = GetResequenceRange(incremental);
		FlipOpsAsNeeded(affected);
		mCell.AddRegripStations();
		if (!AddGripper()) return EResult.NoGripper;
		var addpickup = mCell.Pickup == null;
		if (mCell.Pickup != null && !mCell.UsingJawGripper) {
			var v = mCell.Pickup.PartRestXfm.ToCS();
			// Compares the stored flip state with the one PickupExpert expects now. Example: rest
			// Z pointing down with PartFlipped true gives false; if BlankFlipped is true, the two
			// differ and the pickup is rebuilt.
			var flip1 = (v.VecZ.Z < 0) ^ mCell.Pickup.PartFlipped;
			var flip2 = new PickupExpert(mCell).BlankFlipped;
			addpickup |= flip1 != flip2;
		}
		if (addpickup) AddPickup();
		AddRegrips(affected);
		bool addDeposit = mCell.Deposits.Count == 0;
		// The deposit is rebuilt when there is none or when the first deposit no longer ends at
		// the last unskipped op.
		if (!addDeposit && mCell.Deposits[0].LastBend != mTech.UnskippedOps.LastOrDefault())
			addDeposit = true;
		if (addDeposit) {
			AddDeposit();
			AddDepositRegrip();
		}
		new BCellRefiner(mCell, affected).DoRefine(!fresh);
		// Copies the named gripper config onto the first stage's grip source, when the stage has
		// one.
		var gsrc = mTech.Stages[0].GetGripSource();
		if(gsrc != null) {
			var gc = mCell.GripperBC;
			var cfg = gc.Config;
			if (cfg.NotBlank()) {
				var g = BGripConfig.Get(cfg);
				if(g != null) {
					gsrc.GripConfig = g;
					//This is to enable updating from gripper BCupGrip.Small configs gripper args.
					if (gc.Item is BFlexiGripper && 
						g.GripperArgs?.Length == gc.Args.Length) gc.Args = g.GripperArgs;
				}
			}
		}
		return EResult.OK;
	}
	public Size2 FlatSize => mFlatSize;
	public Size2 BaseSize => mBaseSize;
	public StdShapeDesc BaseRect => mBaseRect;
	/// <summary>
	/// Stations whose flags share any bit with the cell flags and that are on the requested side.
	/// </summary>
	public BRegripStn[] GetRegripStns(bool right) => (from a in BRegripStn.All
		where (a.Flags & mCell.CIFlags) != 0 && a.Right == right select a)
		.ToArray();
	private bool GripperOK2(BCupGrip grip) {
		// Centers the gripper footprint on the base rectangle and turns it by the rectangle's
		// angle, plus 90 degrees when the footprint is taller than wide by more than 1. Every cup
		// center must lie inside the outline, and no cup footprint may crash with it.
		var m = Matrix2.Translation(mBaseRect.Cen -
			(Point2)grip.FPBound.Midpoint);
		var ang = mBaseRect.Angle;
		if (grip.FPSize.Y > grip.FPSize.X + 1)
			ang += Math.PI / 2;
		m *= Matrix2.Rotation(mBaseRect.Cen, ang);
		var plrs = new List<Pline>();
		var q = new List<Point2>();
		foreach(var a in grip.CupPos) {
			var p = a * m;
			plrs.Add(grip.Cup.FootprintP.Clone().Move(p.X, p.Y));
			q.Add(p);
		}
		if (q.Any(a => !mBPOutline.QContains(a))) return false;
		return !PlinesCrasher.Crashing(mBPOutline, Vector2.Zero, plrs,
			Vector2.Zero);
	}
	public BGripper[] GetGrippers(bool filter, out bool oversized) {
		oversized = false;
		var cf = mCell.CIFlags;
		// Small parts get finger grippers on some cells and usable jaw grippers on others, ordered
		// by priority and width, with no size check.
		if (mSmall) {
			if (mCell.IsCell7000 || mCell.Tech.BMachine.IsFanuc)
				return ( from a in BFingerGrip.All
				orderby a.Priority, a.Width
				select (BGripper)a).ToArray();
			return (from a in BJawGrip.All where Usable(a)
				orderby a.Priority, a.Width
				select (BGripper)a).ToArray();
		}
		var regripStation = mCell.NeedsRegripStation && mAnyPartFlips;
		var grippers = (from a in BCupGrip.All where Usable(a)
			orderby a.Priority, a.FPSize.Area descending
			select a).ToList();
		if (cf.HasFlag(BCellItem.EFlags.BM60) && BProfileGrip.It.IsEnabled) {
			// Puts the profile gripper first for long narrow bases, with base X in 899..1601 (3000
			// when testing) and Y in 65..300, or whenever filtering is off.
			bool magic = mBaseSize.X.Between(899, BA.Testing? 3000: 1601) &&
				mBaseSize.Y.Between(65, 300);
			if (magic || !filter) grippers.Insert(0, BProfileGrip.It);
		}
		// Margins are added before comparing to the base. Example: a=400 and b=300 with a regrip
		// station need 520 ≤ base X and 320 ≤ base Y, and the payload must cover the part weight.
		var extended = grippers.Where(grip => {
			var sz = grip.FPSize;
			sz.Deconstruct(out double a, out double b);
			BA.Sort(ref b, ref a);
			a += regripStation && grip is not BProfileGrip ? 120 : 20;
			b += 20;
			return a <= mBaseSize.X && b <= mBaseSize.Y &&
				grip.GetPayload(mCell.Settings) >= mCell.PartWeight;
		}).ToList();
		// Fallbacks widen the search in steps: first drop the payload check, then take every
		// non-magnetic gripper in reverse order.
		if (extended.Count == 0)
			extended = grippers.Where(grip => {
				var sz = grip.FPSize;
				sz.Deconstruct(out double a, out double b);
				BA.Sort(ref b, ref a);
				return a <= mBaseSize.X && b <= mBaseSize.Y && !grip.Magnetic;
			}).ToList();
		if (extended.Count == 0)
			extended = grippers.Where(a => !a.Magnetic).Reverse().ToList();
		var finals = extended.Where(GripperOK2).ToList();
		// Marks the part oversized when only magnetic grippers pass the placement test but others
		// were left out, or when none pass at all.
		if (finals.All(a => a.Magnetic) && extended.Count > finals.Count)
			oversized = true;
		if (finals.Count == 0) {
			finals = extended;
			oversized = true;
		}
		// Unfiltered calls, or an empty final list, return the whole usable cup list, with the
		// profile gripper in front when it was inserted.
		var ary = finals.IsBlank() || !filter ? grippers: finals;
		return ary.ToArray();
	}
	public BGripper[] GetGrippers() => GetGrippers(true, out _);
	private void AddDeposit() => mCell.DepositExpert.Initialize(true);
	List<BCupGripConfig> GetSubGrippers(IEnumerable<BCupGrip> grips) {
		// Returns an empty list unless the VacuumSubgrip setting is on. Subsets must carry the
		// part weight and fit the base with the same margins as full grippers.
		var subGrippers = new List<BCupGripConfig>();
		if (mCell.Settings.VacuumSubgrip) {
			var flag = mCell.CIFlags;
			var regripStation = mCell.NeedsRegripStation && mAnyPartFlips;
			subGrippers.AddRange((from a in grips where a.IsEnabled && a.Priority>0 &&
				(a.Flags & flag) != 0 from sub in a.Subsets
				where sub.GetPayload(mCell.Settings) >= mCell.PartWeight
				let sz = sub.FPBound.Size
				where Math.Max(sz.X, sz.Y) + (regripStation? 120: 20) <= mBaseSize.X &&
				Math.Min(sz.X, sz.Y) + 20 <= mBaseSize.Y
				orderby sub.Priority, sub.Fraction descending,
				sub.FPBound.Area descending select sub));
		}
		return subGrippers;
	}
	bool AddSubGripper() {
		var subGrippers = GetSubGrippers(BCupGrip.All);
		// Takes the first subset that QuickPlace accepts and adds its gripper as a cell component.
		foreach (var subg in subGrippers) {
			if (QuickPlace(subg)) {
				mSubGripper = subg;
				var cp = new BCComponent(mCell, subg.Gripper, new CoordSystem(Geo.P3(0, -1500, 0)));
				mCell.Components.Add(cp);
				return true;
			}
		}
		return false;
	}
	public BCupGripConfig SubGripper => mSubGripper;
	/// <summary>
	/// Same placement test as GripperOK2, but uses only the active cups, each drawn as an 8-sided
	/// polygon of the subset's radius.
	/// </summary>
	bool QuickPlace(BCupGripConfig subg) {
		var sz = subg.FPBound.Size;
		var m = Matrix2.Translation(
			mBaseRect.Cen - (Point2)subg.FPBound.Midpoint);
		var ang = mBaseRect.Angle;
		if (sz.Y > sz.X + 1) ang += Math.PI / 2;
		m *= Matrix2.Rotation(mBaseRect.Cen, ang);
		var plrs = new List<Pline>();
		var q = new List<Point2>();
		foreach (var a in subg.ActiveCupPos) {
			var p = a * m;
			q.Add(p);
			plrs.Add(Pline.MakePolygon(p, subg.Radius, 8));
		}
		if (q.Any(a => !mBPOutline.QContains(a))) return false;
		return !PlinesCrasher.Crashing(mBPOutline, Vector2.Zero, plrs,
			Vector2.Zero);
	}
	bool Usable(BGripper gripper) {
		if ((gripper.Flags & mCell.CIFlags) == 0) return false;
		if (!gripper.IsEnabled || gripper.Priority <= 0) return false;
		// Magnetic cup grippers can only be used on magnetic material.
		if (gripper is BCupGrip c && c.Magnetic &&
				!mCell.Tech.Owner.Info.Material.Magnetic)
			return false;
		return true;
	}
	bool AddGripper() {
		// An existing gripper component is kept, so repeated runs do not replace a gripper that
		// was chosen earlier.
		if (mCell.Components.Any(a => a.Item is BGripper)) return true;
		bool oversized;
		var ary = GetGrippers(true, out oversized);
		if (oversized) {
			// An oversized part moves to jaw gripping when settings allow and the part qualifies;
			// the setup gap is then widened. Otherwise a vacuum subgripper is tried, and if it is
			// added the method returns at once.
			if (mCell.Settings.UseJawBigger && !mCell.ForceVacuumGrip &&
					!mSmall && mCell.IsJawGripPart(FlatSize) >= EJawGripUsage.Bigger) {
				mSmall = true;
				ary = GetGrippers();
				IncreaseSetupGap();
			}
			else if (mCell.Settings.VacuumSubgrip && AddSubGripper()) return true;
		}
		BGripper match = null;
		var subg = null as BCupGripConfig;
		BGripConfig bgc = null;
		// The preferred name may name a gripper config; it is then mapped to that config's gripper
		// name, and the config is stored on the component.
		var prefer = mTech.Owner.Info.Dict.SafeGet("GRIPPER") ?? mIni.GetS("Gripper");
		var cfg = "";
		if (prefer.NotBlank()) {
			var cf = mCell.CIFlags;
			bgc = BGripConfig.Get(prefer);
			if(bgc != null) {
				cfg = prefer;
				prefer = bgc.GripperName;
			}
			var grip = ary.FirstOrDefault(a => a.Name.EqualsIC(prefer) &&
				a.Flags.HasFlag(cf)) ?? BCupGrip.All.FirstOrDefault(
				a => a.Name.EqualsIC(prefer) && a.Flags.HasFlag(cf));
			// The preferred gripper is used only if it is a jaw grip exactly when mSmall is true;
			// using it locks the gripper.
			if (grip != null && grip is BJawGrip == mSmall) match = grip;
		}
		if (match == null) {
			// Without a preference, a full cup gripper placed by NFP comes first, then a
			// subgripper placed by NFP, then the first gripper in the list.
			match = SelectGripperUsingNFP(ary.OfType<BCupGrip>().ToList());
			if(match == null) {
				subg = SelectSubGripperUsingNFP(BCupGrip.All); 
				match = subg?.Gripper;
				match = match ?? ary.SafeGet(0);
			}
			if (match == null) return false;
		}
		else mCell.GripperLocked = true;
		var cp = new BCComponent(mCell, match, new CoordSystem(Geo.P3(0, -1500, 0), Vector3.XAxis, Vector3.YAxis));
		if (match is BCupGrip && match.DefaultArgs.Count > 0)
			cp.Args = match.DefaultArgs.ToArray();
		if (bgc != null) cp.Config = cfg;
		mCell.Components.Add(cp);
		return true;
	}
	private void AddPickup() {
		// The crasher is rebuilt before the pickup is recomputed.
		mTech.Crasher = new NBendCrash(mTech);
		if (mSmall) {
			mCell.DispenserExpert.Recompute();
			return;
		}
		var v = mIni.GetB("UseLightTable");
		// A dictionary value of "1" turns the light table on even when the ini file does not.
		if ("1" == mTech.Owner.Info.Dict.SafeGet("LIGHTTABLE")) v = true;
		new PickupExpert(mCell).Recompute(mIni.GetB("PickupPalletRotate"), v);
	}
	List<BendOp> GetResequenceRange(bool incremental) {
		// Non-incremental runs, and incremental runs with an empty range, work on all ops.
		if (!incremental) return mTech.Ops;
		var range = mTech.GetResequenceRange();
		if (range.Count == 0) return mTech.Ops;
		return range;
	}
	void FlipOpsAsNeeded(List<BendOp> affected) {
		// Prepares each affected, unskipped op. Gauges with pullback under 9 get a pullback of 10
		// in Y. Back-gauge side-then-front is set when a gauge drops more than 10 in Y below the
		// previous op's while moving more than 2 in X or Z. Ops whose handle origin sits above Y
		// 10 are flipped, unless they are hems, Z-bends or flip-locked.
		bool anyFlipped = false;
		var bp = mModel.Baseplane;
		foreach (var op in mTech.UnskippedOps) {
			if (!affected.Contains(op)) continue;
			if (op.IsZBend && op.IsTippingBack)
				op.Setup.FlipZBendStation(op.PunchMounts[0]);
			foreach (var g in op.Gauges) {
				//Avoid gauge interference with laser.
				if (g.Pullback.Length < 9f) g.SetPullback(new(0, 10, 0));
			}
			var belowBound = false;
			var prevop = op.PrevOp;
			for (int i = 0; i < op.Gauges.Length; i++) {
				var p = op.Gauges[i].Vec;
				var q = prevop.Gauges[i].Vec;
				if (p.Y < q.Y-10 && (!p.X.EQ(q.X, 2) || !p.Z.EQ(q.Z, 2))) {
					belowBound = true;
					break;
				}
			}
			if (belowBound) op.BGSideThenFront = true;
			if (op.ForeBoundAt0.ZMin < op.MappingPt.Z - 1)
				op.SetInsertBeforeBG(true, true);
			if (op.ErrPunchSpan || op.ErrDieSpan)
				op.DoAssignSetup(op.Setup, iForceFit: true);
			//Candidate for flipping
			var pt = mModel.HandleCS.Org * op.ZeroPoseSheet[bp].XfmToMC;
			if (pt.Y > 10 && !op.IsHem && !op.IsZBend && !op.FlipLocked)
				anyFlipped |= op.DoFlip(true);
		}
		// After any flip, punch mounts of crashing ops are turned over, except hem punches used by
		// hem ops. They are turned back if the number of crashing ops has not dropped.
		if (anyFlipped) {
			var ops = mTech.Ops.Where(a => a.ErrPunchCrash).ToArray();
			if (ops.Length != 0) {
				//Flipping below may eliminate some/all collisions.
				var mounts = ops.SelectMany(a => a.PunchMounts).Distinct().ToList();
				mounts.RemoveIf(a => a.Tool.IsHemPunch && mTech.Ops.Any(op =>
					op.IsHem && op.PunchMounts.Contains(a)));
				mounts.ForEach(a => a.IsFlipped = !a.IsFlipped);
				if (mTech.Ops.Count(a => a.ErrPunchCrash) >= ops.Length) {
					//Flipping had no effect, so flip back.
					mounts.ForEach(a => a.IsFlipped = !a.IsFlipped);
				}
			}
		}
	}
	//Machine center gap is smaller for the small jaw grippers
	private void IncreaseSetupGap() {
		// Runs only with exactly two station groups that are no more than 500 apart and share no
		// op. Each group moves half the widening outward along with its ops' mapping X. Example:
		// 600 moves each group by 300, so the gap grows by 600.
		var setup = mTech.Setups[0];
		var groups = setup.StationGroups;
		if (groups.Count != 2) return;
		var lo = groups[0];
		var hi = groups[1];
		var bndlo = new DRange(lo.Select(a => a.XSpan));
		var bndhi = new DRange(hi.Select(a => a.XSpan));
		if (bndhi.Min - bndlo.Max > 500) return;
		var uslo = lo.SelectMany(a => mTech.Ops.Where(op => op.UsesMount(a))
			).ToHashSet();
		var ushi = hi.SelectMany(a => mTech.Ops.Where(op => op.UsesMount(a))
			).ToHashSet();
		if (uslo.Intersects(ushi)) return;
		var diet = (mTech.BMachine.ECell == Sheaf.EBendCell.BM150? 700: 600) / 2;
		lo.ForEach(a => a.MountPt = a.MountPt.Move(-diet, 0, 0));
		uslo.ForEach(a => a.SetMappingX(a.MappingPt.X - diet));
		hi.ForEach(a => a.MountPt = a.MountPt.Move(diet, 0, 0));
		ushi.ForEach(a => a.SetMappingX(a.MappingPt.X + diet));

	}
	BCupGripConfig SelectSubGripperUsingNFP(IEnumerable<BCupGrip> input) {
		// Each subset is placed at the base center, at Z 0 when the blank is flipped and at sheet
		// thickness otherwise, with X reversed when flipped. The first subset that PlaceUsingNFP
		// places with 7 or, failing that, 2 is kept as the subgripper.
		if (mSmall) return null;
		var flipped = new PickupExpert(mCell).BlankFlipped;
		foreach (var subg in GetSubGrippers(input)) {
			var org = Geo.P3(BaseRect.Cen.X, BaseRect.Cen.Y,
				flipped ? 0 : mTech.Thickness);
			var cs = new CoordSystem(org, flipped ?
				-Vector3.XAxis : Vector3.XAxis, -Vector3.YAxis);
			var ang = BaseRect.Angle;
			if (subg.FPBound.Size is Size2 sz && sz.Y > sz.X + 1) ang += Math.PI / 2;
			cs *= Matrix3.ZRotation(cs.Org, ang);
			var m = subg.Gripper.PlaceUsingNFP(GripPlane, Matrix3.To(ref cs),
				7, subg) ?? subg.Gripper.PlaceUsingNFP(GripPlane,
				Matrix3.To(ref cs), 2, subg);
			if (m != null) {
				mSubGripper = subg;
				return subg;
			}
		}
		return null;
	}
	BCupGrip SelectGripperUsingNFP(List<BCupGrip> list) {
		if (mSmall) return null;
		// Only grippers passing GripperFits are tried, in list order; BGripperS turns an extra 45
		// degrees, and the first one placed is returned.
		list = (from a in list where GripperFits(a) select a).ToList();
		var flipped = new PickupExpert(mCell).BlankFlipped;
		foreach (var grip in list) {
			var org = Geo.P3(BaseRect.Cen.X, BaseRect.Cen.Y,
				flipped ? 0 : mTech.Thickness);
			var cs = new CoordSystem(org, flipped ?
				-Vector3.XAxis : Vector3.XAxis, -Vector3.YAxis);
			var ang = BaseRect.Angle;
			if (grip is BGripperS) ang += Math.PI/4;
			else if (grip.FPSize is Size2 sz && sz.Y > sz.X + 1) ang += Math.PI/ 2;
			cs *= Matrix3.ZRotation(cs.Org, ang);
			var m = grip.PlaceUsingNFP(GripPlane, Matrix3.To(ref cs), 7) ??
				grip.PlaceUsingNFP(GripPlane, Matrix3.To(ref cs), 2);
			if (m != null) {
				return grip;
			}
		}
		return null;
	}
	bool GripperFits(BCupGrip grip) {
		// Looser than the GetGrippers check: a margin of 10 on each side with no regrip-station
		// allowance, and the payload must still cover the part weight.
		var sz = grip.FPSize;
		sz.Deconstruct(out double a, out double b);
		BA.Sort(ref b, ref a);
		a += 10;
		b += 10;
		if (a > mBaseSize.X || b > mBaseSize.Y) return false;
		return grip.GetPayload(mCell.Settings) >= mCell.PartWeight;
	}
}
#endregion
