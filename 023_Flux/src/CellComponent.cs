/*
 * Holds the state of an item placed in a cell: the item, its transform, an argument array, cup
 * data and a flag bitmask, with change notification through events and PFire. Bound, Mech and the
 * collider are cached lazily. The Item and Xfm setters clear the caches they invalidate, so the
 * next read rebuilds them. Flag setters use Set's changed result to redo shading only on a real
 * change. ItemName stores the item as type~name~id and resolves it by id first, then by type and
 * name.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Flux;

public class CellComponent : INotifyPropChanged
	{
	protected CellComponent () { }

	protected CellComponent (BCellItem item, Matrix3 xfm) {
		_item = item;
		mXfm = xfm;
		// Copies the defaults so per-component edits leave the item's defaults untouched.
		mArgs = item.DefaultArgs.ToArray ();
		}

	public virtual double[] Args {
		get => mArgs;
		set {
			if (mArgs.EQ (value))
				return;
			// Stores a copy, so later changes to the caller's array do not reach mArgs.
			mArgs = value.ToArray ();
			ArgsChanged?.Invoke ();
			PFire (EProp.Args);
			}
		}
	protected double[] mArgs = [];

	[Used] public event Action? ArgsChanged;

	public virtual bool IsInUse => true;

	public Bound3 Bound {
		get {
			if (_bound.IsEmpty) {
				// Items without a ProtoMech get a zero-size box at their origin. Either hull is
				// mapped through Xfm and cached until Item or Xfm changes.
				var bHull = new Bound3 (0, 0, 0, 0, 0, 0);
				if (Item.ProtoMech != null)
					bHull = Item.ProtoMech.Bound;
				_bound = new Bound3 (bHull.Hull, Xfm);
				}
			return _bound;
			}
		}
	protected Bound3 _bound = Bound3.Empty;

	[AuInclude] public CoordSystem CS {
		get => Xfm.ToCS ();
		set => Xfm = (Matrix3)value;
		}

	public Point3 Center {
		get {
			var cs = Xfm.ToCS ();
			var size = Item.Size / 2;
			// The middle of the footprint in the local XY plane, at the origin's Z; the init
			// setter inverts this by moving the origin so the center lands on value.
			return cs.Org + cs.VecX * size.X + cs.VecY * size.Y;
			}
		init {
			var cs = Xfm.ToCS ();
			var size = Item.Size / 2;
			cs.Org = value - cs.VecX * size.X - cs.VecY * size.Y;
			Xfm = (Matrix3)cs;
			}
		}

	public ImmutableArray<string> CupTypes {
		get => mCupTypes;
		set {
			// A default array always counts as changed. The first old cup's height is saved before
			// replacement, and only dispensers and regrip stations fire Cup.
			if (mCupTypes.IsDefault || !mCupTypes.SequenceEqual (value)) {
				var cups = mCupTypes;
				if (!cups.IsDefaultOrEmpty)
					OldCupHeight = BSuctionCup.SafeGet (cups[0]).Height;
				mCupTypes = value;
				if (Item is BDispenser or BRegripStn)
					PFire (EProp.Cup);
				}
			}
		}
	private ImmutableArray<string> mCupTypes;
	public float OldCupHeight { get; private set; }

	public bool ForDeposit {
		get => Get (EFlags.Deposit);
		set {
			if (Set (EFlags.Deposit, value))
				RedoShading  ();
			// Deposit and pickup exclude each other. Setting one true clears the other, and
			// clearing does not set anything back, so the calls stop. Conveyors underneath count
			// as used while either flag holds; the cast requires a BCComponent.
			if (value)
				ForPickup = false;
			foreach (var conv in BPalletConveyor.GetConveyorsUnderneath((BCComponent)this))
				conv.IsUsedEquipment = ForPickup || ForDeposit;
			}
		}

	public bool ForPickup {
		get => Get (EFlags.Pickup);
		set {
			if (Set (EFlags.Pickup, value))
				RedoShading ();
			if (value)
				ForDeposit = false;
			foreach (var conv in BPalletConveyor.GetConveyorsUnderneath ((BCComponent)this))
				conv.IsUsedEquipment = ForPickup || ForDeposit;
			}
		}

	public bool HasSeparatorSheet {
		get => Get (EFlags.SeparatorSheet);
		set {
			if (Set (EFlags.SeparatorSheet, value))
				RedoShading  ();
			}
		}

	public bool IsBacklight {
		get => Get (EFlags.Backlight);
		set {
			if (Set (EFlags.Backlight, value))
				RedoShading  ();
			}
		}

	public bool IsColliding {
		[Used] get => _colliding;
		set {
			// Building Mech here creates the mechanism if needed.
			if (BA.Set (ref _colliding, value))
				Mech.IsColliding = value;
			}
		}
	private bool _colliding;

	public bool IsDepositCrash {
		get => _isDepositCrash;
		set {
			if (BA.Set (ref _isDepositCrash, value))
				IsColliding = IsStaticCrash | IsDepositCrash;
			}
		}

	protected bool IsUsedEquipment {
		get => Get (EFlags.Equipment);
		private set {
			if (Set (EFlags.Equipment, value))
				RedoShading ();
			}
		}
	bool _isDepositCrash;

	public bool IsStaticCrash {
		get => Get (EFlags.StaticCrash);
		set {
			if (Set (EFlags.StaticCrash, value))
				IsColliding = IsStaticCrash | IsDepositCrash;
			}
		}

	public bool IsSelected {
		get => _selected;
		[Used] set {
			if (!BA.Set (ref _selected, value))
				return;
			Mech.IsSelected = value;
			PFire (EProp.IsSelected);
			}
		}
	private bool _selected;

	public bool IsTurned90 {
		get {
			var xDir = Vector3.XAxis * Xfm;
			return Math.Abs (xDir.Y) > Math.Abs (xDir.X);
			}
		}

	public virtual BCellItem Item {
		get => _item;
		set {
			if (_item == value)
				return;
			// Dropping mech, bound and collider makes each rebuild from the new item on next read.
			_mech = null;
			_item = value;
			_bound = Bound3.Empty;
			_collider = null;
			ItemChanged?.Invoke ();
			PFire (EProp.BSocket);
			}
		}
	protected BCellItem _item;
	[Used] public event Action? ItemChanged;
	protected void InvokeItemChanged () {
		ItemChanged?.Invoke ();
		}

	[AuInclude] public string ItemName {
		get {
			// Serialized as type name, item name and id joined by '~'.
			return _item == null ? _itemName : $"{_item.GetType().Name}~{_item.Name}~{_item.Id}";
			}
		set {
			_item = null;
			_itemName = value;
			var parts = value.Split ('~');
			int id = 0;
			// At least two parts are required. An id lookup needs three; otherwise id stays 0 and
			// the type and name select the item. The gripper variants are picked by that id.
			if (parts.Length > 2)
				_item = BCellItem.GetImp (id = parts[2].ToInt ());
			if (_item == null) {
				var typeName = parts[0];
				var name = parts[1];
				_item = typeName switch {
					nameof (BCupGrip) => BCupGrip.Get (name),
					nameof (BPallet) => BPallet.Get (name),
					nameof (BJawGrip) => BJawGrip.Get (name),
					nameof (BDispenser) => BDispenser.Get (name),
					nameof (BLightBox) => BLightBox.Get (),
					nameof (BProfileGrip) => BProfileGrip.It,
					nameof (BGripperM) => id == 1105 ? BGripperM.BM150 : BGripperM.BM60,
					nameof (BGripperS) => id == 1106 ? BGripperS.BM150 : BGripperS.BM60,
					nameof (BRegripStn) => BRegripStn.Get (name),
					nameof (BFurniture) => BFurniture.Get (name),
					nameof (BFlipConveyor) => BEquipment.Get (name),
					nameof (BTiltConveyor) => BEquipment.Get (name),
					nameof (BConveyor) => BEquipment.Get (name),
					_ => throw new BadCaseException (typeName)
					};
				// Unresolved names are recorded on the owner instead of failing.
				if (_item == null && this is BCComponent comp)
					comp.Owner?.MissingComponents.Add (name);
				}
			}
		}
	private string _itemName;

	public ImmutableArray<bool> LeakyCups {
		get => _leakyCups;
		set {
			if (value.IsDefault)
				value = [];
			if (_leakyCups == default || !_leakyCups.SequenceEqual (value)) {
				_leakyCups = value;
				PFire (EProp.LeakyCups);
				}
			}
		}
	private ImmutableArray<bool> _leakyCups;

	public Mechanism Mech {
		get {
			if (_mech == null) {
				// Clones the prototype, or uses a dummy when there is none, and routes selection
				// of every node to this component. Cup nodes of cup grips other than BGripperM and
				// BGripperS get per-index proxies, and a flip conveyor's Frame gets a tagged
				// proxy.
				_mech = Item.ProtoMech?.Clone () ?? Mechanism.Dummy;
				_mech.EnumTree.ForEach (a => a.SelectionProxy = this);
				if (Item is BCupGrip cg and not (BGripperM or BGripperS)) {
					var cups = _mech.EnumTree.Skip (1).Where (a => a.ConnectTo != null && a.ConnectTo.Contains ("Cup")).ToList ();
					for (int i = 0; i < cups.Count; i++)
						cups[i].SelectionProxy = new BSuctionCupProxy (this, i);
					}
				_mech.SelectSubtree = true;
				RedoShading ();
				if (Item is BFlipConveyor) {
					var frame = _mech.FindChild ("Frame")!;
					frame.SelectionProxy = new object[] { this, "Frame" };
					}
				if (Item is BDispenser or BRegripStn)
					BCellItem.UpdateCups (this, _mech);
				}
			return _mech;
			}
		}
	private Mechanism? _mech;

	public virtual Matrix3 Xfm {
		get => mXfm;
		set {
			if (mXfm.EQ (value))
				return;
			mXfm = value;
			_bound = Bound3.Empty;
			XfmChanged?.Invoke ();
			PFire (EProp.Xfm);
			}
		}
	protected Matrix3 mXfm = Matrix3.Identity;
	public event Action? XfmChanged;

	public void Dump (TextWriter tw, BCellTech cell) {
		// Writes a text summary. Xfm is omitted for grippers and regrip stations, and cup grips
		// require cell.Pickup to be set.
		tw.WriteLine ("COMPONENT");
		tw.Write ($"  Item={_item.Name}");
		if (ForPickup)
			tw.Write ("  (Pickup)");
		if (ForDeposit)
			tw.Write ("  (Deposit)");
		tw.WriteLine ();
		if (!mArgs.IsBlank ())
			tw.WriteLine ($"  Args={mArgs.Select (a => a.ToS (3)).ToCSV (",", "'")}");
		if (Item is not BGripper and not BRegripStn)
			tw.WriteLine ($"  Xfm={CoordSystem.World * mXfm}");
		if (Item is BCupGrip && cell.Pickup!.GripConfig is BCupGripConfig { Fraction: < 100 } subgrip)
			tw.WriteLine ($"  Subgrip={subgrip}");
		}

	public Collider[] GetCollider(Matrix3? xfm = null) {
		// Untransformed colliders are built once per item. Cup grips merge the body with a cup
		// collider at each socket into one collider, dispensers use their meshes, and other items
		// take every non-empty node collider.
		if (_collider == null) {
			if (_item is BCupGrip cg and not BProfileGrip) {
				var parts = new List<Mesh3> { cg.ProtoMech.Collider.ToMesh () };
				foreach (var kv in cg.ProtoMech.Sockets)
					parts.Add (new Collider (cg.Cup.Collider, Matrix3.Translation ((Vector3)kv.Value)).ToMesh ());
				_collider = [new Collider (parts)];
				}
			else if (_item is BDispenser)
				_collider = [new Collider (_item.ProtoMech.Meshes)];
			else
				_collider = _item.ProtoMech.EnumTree.Select (a => a.Collider).Where (a => a != null && !a.IsEmpty).ToArray ()!;
			}
		xfm ??= Xfm;
		// Each call returns new colliders placed by xfm, or by the current Xfm when none is given.
		return _collider.Select (a => new Collider (a, xfm)).ToArray ();
		}
	protected Collider []? _collider;

	private void RedoShading () {
		// Does nothing until Mech has been built; the Mech getter applies the shading when it
		// builds.
		if (_mech != null) {
			bool glass = !IsInUse;
			_mech.EnumTree.ForEach (a => a.Shading = glass ? EShading.Glass : EShading.Normal);
			}
		}

	protected bool Get (EFlags flags) {
		return (mFlags & flags) != 0;
		}

	protected bool Set (EFlags flags, bool value) {
		var oldFlags = mFlags;
		if (value)
			mFlags |= flags;
		else
			mFlags &= ~flags;
		// Reports whether any bit changed, so callers react only to real changes.
		return oldFlags != mFlags;
		}

	[Flags]
	protected enum EFlags {
		SeparatorSheet = 0x1,
		Pickup = 0x2,
		Deposit = 0x4,
		StaticCrash = 0x8,
		Backlight = 0x10,
		FromConfig = 0x20,
		Equipment = 0x40,
		}

	protected EFlags mFlags;

	#region INotifyPropChanged
	/// <summary>
	/// Handlers are kept in mPCHandler, and PFire notifies them with the changed property.
	/// </summary>
	public void PWatch (PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => BA.PWatch (ref mPCHandler, handler, file, line);
	public void PUnwatch (PropChangedHandler handler) => BA.PUnwatch (ref mPCHandler, handler);
	public void PFire (EProp prop) => mPCHandler.Fire (this, prop);
	private PropChangedHandler? mPCHandler;
	#endregion
	}
