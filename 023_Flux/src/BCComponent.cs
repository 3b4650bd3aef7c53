/*
 * Models one item placed in a BCellTech cell and keeps the owning cell's caches in step when the
 * item moves or changes. Setters for Xfm, Args and Item push dirty flags to the owner's pickup,
 * deposits and stages, and clear gripper data, so later reads recompute. The placement helpers
 * move the component only by changing Xfm. AutoPlace, NHeading and Corner compute a target
 * position directly. The avoid and shift methods try growing offsets, test the owner's error or
 * crash state after each one, and restore the original transform when no offset works.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using static Flux.CellComponent;

namespace Flux;

public class BCComponent : CellComponent {
	private BCComponent () { }

	public BCComponent(BCellTech owner, BCellItem item, CoordSystem cs) : this (owner, item, Matrix3.From(cs)) { }

	public BCComponent (BCellTech owner, BCellItem item, Matrix3 xfm) : base (item, xfm) {
		mOwner = owner;
		}
	private readonly BCellTech mOwner;

	// Create a component where it won't collide
	public static BCComponent AutoPlace (BCellTech owner, BCellItem item) {
		// Floor items start from the mechanism bound, and rail pallets start from a zero-size box
		// at the origin. Floor components are then added as the box spanned by their transformed
		// origin and far size corner. For rail pallets, components whose YMin lies above
		// RailDY.Min are skipped; for other items, components lying wholly below Y = -500 are
		// skipped.
		Bound3 bound = owner.Tech.SimMechanism.Bound;
		bool onRail = item is BPallet;
		if (onRail)
			bound = new Bound3 (0, 0, 0, 0, 0, 0);

		foreach (var comp in owner.Components.Where (a => a.IsOnFloor)) {
			Bound3 b = Bound3.Empty;
			b.Union (Point3.Zero * comp.Xfm);
			var sz = comp.Item.Size;
			b.Union (Geo.P3 (sz.X, sz.Y, sz.Z) * comp.Xfm);
			if (onRail && b.YMin > owner.RailDY.Min) continue;
			if (!onRail && b.YMax < -500) continue;
			bound.Union (b);
			}

		var itemSize = item.Size;
		// With occupied X from -1000 to 3000, 3000 > 1010 gives east, so x = -1000 - size.X - 500,
		// which places the item clear on the -X side. Rail items go 500 below RailDY.Min minus
		// their depth; all other items go to y = -100.
		bool east = bound.XMax > -bound.XMin + 10;
		float x = (east ? bound.XMin - itemSize.X - 500 : bound.XMax + 500).RoundN ();
		float y = (onRail ? owner.RailDY.Min - 500 - itemSize.Y : -100).RoundN ();
		return new BCComponent (owner, item, new CoordSystem (Geo.P3 (x, y, owner.ZFloor)));
		}

	public bool IsFromConfig {
		get => Get (EFlags.FromConfig);
		init => Set (EFlags.FromConfig, value);
		}

	public bool IsOnFloor => Item is BStorage or BFurniture or BLightBox or BEquipment;
	/// <summary>
	/// The trailing condition applies to every listed type, so any of them with a pallet conveyor
	/// underneath cannot change floor Z.
	/// </summary>
	public bool CanChangeFloorZ => Item is BFurniture or BPallet or BDispenser or BPalletConveyor && BPalletConveyor.GetConveyorsUnderneath(this).None ();
	public double FloorZ { 
		// Height above the owner's ZFloor; the setter adds ZFloor back.
		get => Xfm.ToCS ().Org.Z - Owner.ZFloor;
		set => CS = CS.WithZ (value + Owner.ZFloor);
		}
	/// <summary>
	/// Components that are not on the floor always count as in use; floor components count only
	/// while a role flag is set. RedoShading draws unused ones as glass.
	/// </summary>
	public override bool IsInUse => !IsOnFloor || ForDeposit || ForPickup || HasSeparatorSheet || IsBacklight || IsUsedEquipment;

	public bool IsSouth => Center.Y < mOwner.Settings.RobotPosY;

	public override double[] Args {
		get {
			var args = base.Args;
			// Stored args shorter than the item's defaults are replaced by a copy of the defaults.
			return args.Length < Item.DefaultArgs.Count ? Item.DefaultArgs.ToArray () : args;
			}
		set {
			// Jaw grips accept only three-element arrays; any other length is dropped silently.
			// Clamping writes into the caller's array.
			if (Item is BJawGrip jgItem) {
				if (value.Length != 3)
					return;
				value[1] = jgItem.ForceRotation (value[1]);
				value[2] = Math.Max (Owner.JawCloseAngle, value[2]);
				}
			if (mArgs.EQ (value))
				return;
			// Computed before base.Args replaces mArgs, because it compares against the old
			// values; for BGripperS the first arg is ignored.
			var gripperChanged = Item is BGripperM || (Item is BGripperS && !mArgs.Skip (1).EQ (value.Skip (1)));
			base.Args = value;
			if (Item is BRegripStn)
				mOwner.Tech.Stages.ForEach (a => a.IDirty (EBInput.RGStnCfg));
			if (gripperChanged) {
				Owner.Tech.Stages.ForEach (a => a.IDirty (EBInput.GripShape));
				Owner.GripperPts.Clear ();
				}
			}
		}

	public string? Config { get; set; }

	public Point3 Corner {
		get {
			var size = Item.Size;
			float width = size.X, height = size.Y;
			// A pinned reference point takes precedence over the footprint corner.
			if (Item.RefPointPinned)
				return Item.UIRefPoint * Xfm - Owner.CellOrigin;
			var cs = Xfm.ToCS ();
			var vecX = cs.VecX * width;
			var vecY = cs.VecY * height;
			// Takes the minimum corner of the rotated width by height footprint, relative to
			// CellOrigin; the setter moves the component by the difference.
			var bound = new Bound3 (new[] { cs.Org, cs.Org + vecX, cs.Org + vecY, cs.Org + vecX + vecY });
			return bound.Min - Owner.CellOrigin;
			}
		set {
			var delta = value - Corner;
			if (!delta.Length.IsZero ())
				Xfm *= Matrix3.Translation (delta);
			}
		}

	public Matrix3 FloorCenterXfm {
		get {
			if (Item is IBPallet pal) {
				// World position of the pallet floor midpoint at floor height, as a pure
				// translation; non-pallets get identity.
				var xyz = new Point3 (pal.Floor.Midpoint.X, pal.Floor.Midpoint.Y, pal.FloorHeight) * Xfm;
				return Matrix3.Translation (xyz.X, xyz.Y, xyz.Z);
				}
			return Matrix3.Identity;
			}
		}

	public override BCellItem Item {
		get => base.Item;
		set {
			// Captured before the base setter runs; when a pickup pallet is swapped, the old item
			// must also be a BPallet or the cast throws.
			var oldItem = Item;
			base.Item = value;
			if (value is BPallet pal && ForPickup)
				ChangePickupPallet ((BPallet)oldItem, pal);
			if (value is BGripper) {
				mOwner.GripperRadius = 0;
				mOwner.Tech.PFire (EProp.GripperRadius);
				mOwner.Tech.Stages.ForEach (a => a.Dirty (EBDirty.Gripper));
				mOwner.RegripExpert.GripperChanged ();
				}
			mOwner.Redraw ();
			}
		}

	public void GripperConfigChanged () {
		// Dropping the cached collider and bound makes GetCollider and Bound rebuild them for the
		// new configuration.
		_collider = null;
		_bound = Bound3.Empty;
		mOwner.GripperConfigChanged?.Invoke ();
		InvokeItemChanged ();
		mOwner.Redraw ();
		mOwner.GripperBC.PFire (EProp.Cell);
		mOwner.Tech.Stages.ForEach (a => a.IDirty (EBInput.GripCfg));
		}
	
	public int NHeading {
		get {
			var xVec = Vector3.XAxis * Xfm;
			// Adding 360 keeps the result in 0..359: an X axis mapped to (0,-1) gives atan2 = -90,
			// so 270.
			return (Math.Atan2 (xVec.Y, xVec.X).R2D () + 360).RoundN () % 360;
			}
		set {
			if (!IsOnFloor || value == NHeading)
				return;
			// Rotates about the origin, then translates so the bound midpoint is unchanged,
			// turning the item in place; non-floor items and unchanged values are ignored.
			var oldCenter = Bound.Midpoint;
			var cs = Xfm.ToCS ();
			cs *= Matrix3.ZRotation (cs.Org, (value - NHeading).D2R ());
			Xfm = Matrix3.From(cs);
			var newCenter = Bound.Midpoint;
			Xfm *= Matrix3.Translation (oldCenter - newCenter);
			}
		}

	public int [] PossibleHeadings {
		get {
			var headings = new List<int> ();
			// Items that allow only half turns offer 0 and 180; all others also offer 90 and 270.
			if (Item.RotateBy180)
				headings.AddM (0, 180);
			else
				headings.AddM (0, 90, 180, 270);
			return headings.ToArray ();
			}
		}

	public BCellTech Owner => mOwner;

	public override Matrix3 Xfm {
		get => base.Xfm;
		set {
			if (Xfm.EQ (value))
				return;
			base.Xfm = value;
			// Only floor components affect pickup, deposits and generated code.
			if (IsOnFloor) {
				mOwner.Pickup?.Dirty (EBDirty.Components);
				if (HasSeparatorSheet)
					mOwner.Deposits?.ForEach (a => a.Dirty ());
				mOwner.CodeDirty ();
				}
			}
		}

	private void ChangePickupPallet (BPallet pal1, BPallet pal2) {
		var rect1 = pal1.Floor;
		var rect2 = pal2.Floor;
		// Keeps the floor rectangle's center fixed: both pallet centers are mapped through the
		// current Xfm, and the origin shifts by c1 - c2.
		var c1 = Geo.P3 (rect1.Center.X, rect1.Center.Y, 0) * Xfm;
		var c2 = Geo.P3 (rect2.Center.X, rect2.Center.Y, 0) * Xfm;
		Debug.Assert (_item == pal1);
		_item = pal2;
		var amtMove = CoordSystem.World * Xfm;
		amtMove.Org += c1 - c2;
		Xfm = Matrix3.From(amtMove);
		new PickupExpert (mOwner).PlaceBlankOnPallet ();
		mOwner.Tech.CodeDirty = true;
		}

	public void Remove () => mOwner?.Components.Remove (this);

	public Matrix3 WristToTip (IReadOnlyList<double> args = null) => ((BGripper)Item).WristToTip (this, args);

	public override string ToString() => $"BCComponent({Item})";

	[PostLoad]
	void PostLoad () {
		if (Item is BRegripStn rg)
			mArgs = rg.SanitizeArgs (mArgs);
		}

	public void AvoidRobotStrokeError () {
		// Applies only to inclined pallets south of the robot.
		if (!IsSouth || Item is not BPallet { Inclined: true})
			return;
		if (Owner.Deposits.Any (a => a.ErrRobotStroke)) {		// Try to repair the error
			var orig = Xfm;
			// Steps 100..1000 along -Y. The first step that clears every deposit wins, plus 50:
			// clearing at 300 ends at 350. If none clears, the original is restored.
			for (int i = 100; i <= 1000; i += 100) {
				Xfm = orig * Matrix3.Translation (0, -i, 0);
				if (Owner.Deposits.All (a => !a.ErrRobotStroke)) {
					Xfm = orig * Matrix3.Translation (0, -i - 50, 0); // A little backup for break-even cases
					return;
					}
				}
			Xfm = orig;
			}
		}

	public void AvoidRobotGripperCollision () {
		// Same stepping as AvoidRobotStrokeError, driven by gripper-robot errors and not limited
		// to pallets.
		if (!IsSouth || Owner.Deposits.None (a => a.ErrGripperRobot))
			return;
		var orig = Xfm;
		for (int i = 100; i <= 1000; i += 100) {
			Xfm = orig * Matrix3.Translation (0, -i, 0);
			if (Owner.Deposits.All (a => !a.ErrGripperRobot)) {
				Xfm = orig * Matrix3.Translation (0, -i - 50, 0); // A little backup for break-even cases
				return;
				}
			}
		Xfm = orig;
		}

	public void ShiftToAvoidCollision () {
		var origXfm = Xfm;
		var tspan = Owner.Settings.TrackDisplaySpan.InflatedL (-600);
		// Writes mXfm and clears _bound directly, skipping the Xfm setter and its notifications
		// during trials. Positions whose X extent leaves tspan are rejected before the crash test
		// runs.
		static bool Try (BCComponent item, NBendCrash crasher, Matrix3 xfm0, DRange tspan, double dx) {
			item.mXfm = xfm0 * Matrix3.Translation (dx, 0, 0);
			item._bound = Bound3.Empty;
			if (!tspan.Contains (new DRange (item.Bound.XMin, item.Bound.XMax)))
				return false;
			item.mOwner.Tech.Crasher.TestStatic ();
			return !item.IsStaticCrash;
			}
		var crasher = mOwner.Tech.Crasher;
		crasher.TestStatic ();
		if (!IsStaticCrash)
			return;
		// Offsets alternate sides with growing size: +200, -200, +400, -400, and so on up to
		// ±20000.
		for (int i = 200; i <= 20000; i += 200)
			for (int sgn = 1; sgn >= -1; sgn -= 2)
				if (Try (this, crasher, origXfm, tspan, sgn * i)) {
					// Prefers 100 further out for margin and falls back to the first clear offset.
					if (!Try (this, crasher, origXfm, tspan, sgn * (i + 100)))
						Try (this, crasher, origXfm, tspan, sgn * i);
					var oldPos = Xfm;
					// mXfm is set to identity so the setter sees a change and fires its events and
					// dirty marks for the final position.
					mXfm = Matrix3.Identity;
					Xfm = oldPos;		// To update bounds
					return;
					}
		// mXfm still holds the last trial, so the setter fires when restoring.
		Xfm = origXfm;
		}
	}
