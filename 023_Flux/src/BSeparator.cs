/*
 * Describes separator sheets laid between stacked parts on a pallet and keeps the catalogue of
 * known separators: five built-in sizes plus any imported into a data folder. BSeparator.All
 * rebuilds its static cache whenever the folder timestamp changes; ImportFromDWG writes a file and
 * then reloads the cache to return the stored copy. BSeparatorInfo holds the pick and drop frames
 * for one deposit and caches the resting position; its changes run through Dirty, which marks the
 * deposit and fires property events. SepSheetVM watches those events and the simulation to move
 * one sheet mesh between the pick stack, the robot tool and the drop stack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Flux;

public class BSeparator
{
	readonly string mName;
	public readonly Size2 Size;
	public readonly float Thickness;
	/// <summary>
	/// A null value means Geometry builds, on first read, a rectangle of Size centred on the
	/// origin.
	/// </summary>
	Pline[] mGeometry;
	public readonly float Weight;
	Drawing2 _dwg;
	Mesh3 _mesh;
	public readonly bool IsMagnetic;
	public readonly bool IsStandard;

	public BSeparator(string name, Size2 size, float thickness,
		IList<Pline> geometry, float weight, bool magnetic, bool std)
	{
		mName = name; Size = size; Thickness = thickness;
		if(geometry != null) mGeometry = geometry.ToArray();
		Weight = weight; IsMagnetic = magnetic; IsStandard = std;
	}

	[Used] BSeparator() { }

	public string Name => mName;

	public IReadOnlyList<Pline> Geometry
	{
		get {
			if(mGeometry == null) {
				var (X,Y) = Size;
				mGeometry = new[] { Pline.MakeRectangle(-X/2,-Y/2, X/2, Y/2) };
			}
			return mGeometry;
		}
	}

	/// <summary>
	/// Built once from Geometry and kept in the backing field. The outlines are discretized at 0.5
	/// and marked inside/outside.
	/// </summary>
	public Drawing2 Dwg => FX.Cached(ref _dwg, () => {
		Drawing2 D = new Drawing2();
		D.Entities.AddRange(Geometry.Select(a => new E2Pline(a.DiscretizeP(0.5))));
		D.DoQuickMarkInOut(true);
		return D;
	});

	public Mesh3 Mesh => FX.Cached(ref _mesh, () => {
		Model3 M = new Model3();
		Part T = new Part { Model = M, Info = { Thickness = Thickness } };
		// The plane sits in a model whose part carries Thickness, and the plane's ThickMesh is the
		// returned mesh.
		E3Plane plane = new E3Plane(Geometry, Matrix3.Identity, false);
		M.Entities.Add(plane);
		return plane.ThickMesh;
	});

	//--------------------------------
	// Dir
	//--------------------------------
	static string Dir => FX.DataDir + "/Cell/Separators";

	//--------------------------------
	// ImportFromDWG
	//--------------------------------
	public static (BSeparator,string err) ImportFromDWG(string file)
	{
		// With no file given, a dialog asks for one. Cancelling returns (null, null).
		if(file == null) if(!FX.GetOpenFilename(null, FileDialog.EPath.BSeparator, out file)) return default;
		Drawing2 D = FX.LoadDrawing(file);
		if(D == null) return (null, MiscExtensions.XL(1192, Path.GetFileName(file)));
		// Failed inside/outside marking and a drawing with no polylines both fail with the same
		// message.
		if(!D.DoQuickMarkInOut(false)) return (null, MiscExtensions.XL(4936));
		List<Pline> plines = D.E2Plines.Select(a => a.Pline.Clone())
			.Prioritized(a=>a.IsOuter).ToList();
		if(!plines.Any()) return (null, MiscExtensions.XL(4936));
		// Move the output's midpoint to the origin.
		Bound2 B = plines.Bound();
		// For example, a bound from X 100 to 1300 has midpoint 700, so the outlines move to
		// −600…600.
		Point2f shift = B.Midpoint;
		plines.ForEach(a => a.Move(-shift.X, -shift.Y));
		string name = Path.GetFileNameWithoutExtension(file);
		float thickness = 0;
		float weight = 0.4f;
		bool magnetic = false;
		// Text entities of the form KEY=VALUE override the defaults, with keys matched in upper
		// case; for example "thickness = 3" sets thickness 3. Text without '=' and unknown keys
		// are ignored.
		foreach(E2Text text in D.Entities.OfType<E2Text>()) {
			string[] sides = text.Text.Split('=',2).Select(a=>a.Trim()).ToArray();
			if(sides.Length != 2) continue;
			switch(sides[0].ToUpper()) {
			case "NAME": name = sides[1].Trim(); break;
			case "THICKNESS": thickness = sides[1].ToFloat(); break;
			case "WEIGHT": weight = sides[1].ToFloat(); break;
			// Any integer above zero counts as magnetic.
			case "MAGNETIC": magnetic = sides[1].ToInt() > 0; break;
			}
		}
		// A missing or zero thickness aborts before anything is saved.
		if(thickness.IsZero()) return (null, MiscExtensions.XL(4937));
		BSeparator sep = new BSeparator(name, B.Size, thickness, plines, weight, magnetic, false);
		Directory.CreateDirectory(Dir);
		AuCurl.Save(sep, Dir + "/" + FX.SanitizeFilename(sep.Name) + ".curl");
		_ = All;	// Force load standard parts.
		// Clearing the cache makes the next read reload every file, the new one included. The
		// returned object is the reloaded instance found by case-insensitive name, not the one
		// built above, and it can be null if no name matches.
		sAll.Clear();
		sep = All.FirstOrDefault(a => a.Name.EqualsIC(sep.Name));
		return (sep, null);
	}

	//--------------------------------
	// RemoveCustom
	//--------------------------------
	public static void RemoveCustom()
	{
		// Deletes the whole custom folder and drops every non-standard entry from the cache; the
		// built-ins stay.
		BA.DeleteDirectory(Dir);
		sAll.RemoveIf(a => !a.IsStandard);
	}

	//--------------------------------
	// All
	//--------------------------------
	static List<BSeparator> sAll = new();
	/// <summary>
	/// Holds the folder timestamp last seen, so All can tell when the folder has changed.
	/// </summary>
	static DateTime sTimestamp;

	public static IReadOnlyList<BSeparator> All {
		get {
			// A changed folder empties the cache, and an empty cache is rebuilt. The rebuild adds
			// the five standard sheets with null geometry, so they become rectangles from Size,
			// then every .curl file that loads as a BSeparator.
			if(BA.UpdateDirTS(Dir, ref sTimestamp)) sAll.Clear();
			if(sAll.Count == 0) {
				sAll.Add(new BSeparator("SEP-1200x800", new Size2(1180,780), 3,
					null, 0.4f, false, true));
				sAll.Add(new BSeparator("SEP-1600x1200", new Size2(1580,1180), 3,
					null, 0.9f, false, true));
				sAll.Add(new BSeparator("SEP-48\"x40\"", new Size2(1200,1000), 2.54f,
					null, 0.4f, false, true));
				sAll.Add(new BSeparator("SEP-2400x1200", new Size2(2380,1180), 3,
					null, 0.8f, false, true));
				sAll.Add(new BSeparator("SEP-2000x1200", new Size2(1980,1180), 3,
					null, 0.8f, false, true));

				if(Directory.Exists(Dir)) {
					sAll.AddRange(Directory.GetFiles(Dir, "*.curl")
						.Select(file => AuCurl.Load(file)
							as BSeparator).NonNull());
				}
			}
			return sAll;
		}
	}

	//--------------------------------
	// ByName
	//--------------------------------
	public static BSeparator ByName(string name)
		=> All.FirstOrDefault(a => a.Name.EqualsIC(name));

	//--------------------------------
	// ForPallet
	//--------------------------------
	public static BSeparator ForPallet(BPallet pallet)
	{
		// With no pallet the first catalogue entry is used, which is SEP-1200x800 after a rebuild.
		if(pallet == null) return All[0];
		// Only standard sheets compete, and the one with the smallest SizeMismatch against the
		// pallet floor wins.
		return All.Where(a => a.IsStandard).MinBy(
			a => SizeMismatch(a.Size, pallet.Floor.Size));
	}
	
	/// <summary>
	/// Compares the two sizes both straight and rotated and keeps the smaller gap. For a floor of
	/// 1200x800 against SEP-1200x800 (1180x780): straight 20+20 = 40, rotated 380+420 = 800, so the
	/// result is 40. A floor of 800x1200 gives the same 40 through the rotated sum.
	/// </summary>
	internal static double SizeMismatch(Size2 a, Size2 b)
	{
		double d1 = System.Math.Abs(a.X - b.X) + System.Math.Abs(a.Y - b.Y);
		double d2 = System.Math.Abs(a.X - b.Y) + System.Math.Abs(a.Y - b.X);
		return System.Math.Min(d1, d2);
	}
}

public class BSeparatorInfo : INotifyPropChanged
{
	readonly BCDeposit mOwner;
	bool mUsed;
	string mSheetName = "";
	BSeparator _sheet;
	CoordSystem mPickPos = CoordSystem.World;
	BCComponent _pallet;
	CoordSystem mGripperCS;
	CoordSystem mDropPos = CoordSystem.World;
	/// <summary>
	/// Nil means the rest position has not been computed. Changing the sheet, DropPos or Mode
	/// resets it so RestPos recomputes.
	/// </summary>
	CoordSystem mRestPos = CoordSystem.Nil;

	[Used] BSeparatorInfo() { }

	public BSeparatorInfo(BCDeposit owner)
	{
		mOwner = owner;
		var sheet = BSeparator.ForPallet(owner.Shelf.Item as BPallet);
		// The gripper frame sits one sheet thickness above the origin, with its Y axis flipped.
		mGripperCS = new CoordSystem(new Point3(0,0,sheet.Thickness),
			Vector3.XAxis, -Vector3.YAxis);
		BDepositPlan P = owner.Cell.DPlan;
		BDepositPlan.Part part = P.Parts[0];
		var stackSh = P.StackShift;
		var ffBound = ((BPallet)owner.Shelf.Item).Floor;
		Vector3 df = Vector3.XAxis, dt = Vector3.YAxis;
		// When the floor and the sheet disagree on which side is longer, the drop frame is turned:
		// X runs along world Y and Y along −X. For example, an 800x1200 floor with a 1180x780
		// sheet takes this branch.
		if(ffBound.Size.X>ffBound.Size.Y!=sheet.Size.X>sheet.Size.Y) {
			df = Vector3.YAxis;
			dt = -Vector3.XAxis;
		}
		// The drop origin is the plan's stack shift, raised to the height of the part's unit
		// bound.
		mDropPos = new CoordSystem(new Point3(stackSh.X, stackSh.Y, part.UnitBound.Size.Z),
			df,	dt);
		// Moving the separator shelf's transform dirties this info through PalletMoved.
		_pallet = owner.Cell.DepositExpert.AddSeparatorShelf(true);
		_pallet.XfmChanged += PalletMoved;
		mUsed = true;
		mSheetName = (_sheet = sheet).Name;
	}

	public BCDeposit Deposit => mOwner;

	public bool Used { get => mUsed; set => mUsed = value; }

	public BSeparator Sheet {
		// Resolved lazily from the stored name. The result is null if no catalogue entry matches.
		get => _sheet ?? (_sheet = BSeparator.ByName(mSheetName));
		set {
			if(_sheet == value) return;
			_sheet = value;
			// Assigning null keeps the old name and gripper height, but still resets the rest
			// position and fires the events.
			if(value != null) {
				mSheetName = value.Name;
				mGripperCS = mGripperCS.WithZ(value.Thickness);
			}
			mRestPos = CoordSystem.Nil;
			Dirty(EProp.Separator);
			Dirty(EProp.Geometry);
		}
	}

	public string SheetName => mSheetName;

	// Position & angle from which the robot picks up a separator sheet.
	// The position of this is CENTRED on the pallet.
	public CoordSystem PickPos
	{	get => mPickPos;
		set { if(FX.Set(ref mPickPos, value)) Dirty(EProp.Separator); }
	}

	public Matrix3 PickXfmInMCSpace(int index)
	{
		var pallet = (BPallet)Pallet.Item;
		// The sheet is placed at the middle of the pallet floor, raised by FloorHeight plus index
		// thicknesses; for example, index 2 with thickness 3 is 6 above the floor. The pallet's
		// transform is applied last.
		Point2f O = pallet.Floor.Midpoint;
		var P = Matrix3.To(PickPos) *
			Matrix3.Translation(O.X, O.Y, pallet.FloorHeight + index*Sheet.Thickness);
		P = P * Pallet.Xfm;
		return P;
	}

	/// <summary>
	/// Adds the pallet heading, converted from degrees to radians, to the angle of PickPos's X axis
	/// in the XY plane.
	/// </summary>
	public double PickAngle => IntExtensions.D2R(Pallet.NHeading) +
		Math.Atan2(PickPos.VecX.Y, PickPos.VecX.X);

	//-----------------------------------
	// Pallet
	//-----------------------------------
	public BCComponent Pallet
	{
		get => _pallet;
		set {
			if(_pallet != null) _pallet.XfmChanged -= PalletMoved;
			if(_pallet == value) return;
			_pallet = value;
			if(_pallet != null) _pallet.XfmChanged += PalletMoved;
		}
	}

	[AuInclude]
	int PalletIndex { // Needed for serialization.
		// Serialized as a position in the cell's component list. The getter gives −1 when the
		// pallet is not in that list, and the setter needs a valid index.
		get => mOwner.Cell.Components.IndexOf(_pallet);
		set => Pallet = mOwner.Cell.Components[value];
	}
	
	//-----------------------------------
	// PalletMoved
	//-----------------------------------
	void PalletMoved()
	{ Dirty(EProp.Separator); }

	//-----------------------------------
	// DropPos
	//-----------------------------------
	public CoordSystem DropPos
	{
		get => mDropPos;
		set {
			if(!FX.Set(ref mDropPos, value)) return;
			mRestPos = CoordSystem.Nil;
			Dirty(EProp.Separator);
		}
	}

	//-----------------------------------
	// RestPos
	//-----------------------------------
	public CoordSystem RestPos => FX.Cached(ref mRestPos, () =>
		mOwner.Cell.DepositExpert.DropSeparatorOnPart(Deposit, Sheet, DropPos));

	//-----------------------------------
	// DropXfmInMCSpace
	//-----------------------------------
	public Matrix3 DropXfmInMCSpace(int index)
	{
		BDepositPlan plan = mOwner.Cell.DPlan;
		int deposit = mOwner.NDeposit;
		BDepositPlan.Part part = plan.Parts[deposit];
		double yaw;
		Vector3 shift0;
		Vector3 shift;
		// ByPart (AsDensity is the same value) uses the part's own yaw and the shift of the
		// index-th entry of the plan. Otherwise yaw is 90 when exactly one of "shelf turned" and
		// "floor Y > X" holds; for example, an unturned shelf with an 800x1200 floor gives 90.
		if(Mode == EMode.ByPart) {
			yaw = -part.DYaw;
			shift0 = plan.GetShift0(part.StartCorner, part.Index);
			shift = shift0 + plan.Enum().ElementAt(index).Shift;
		} else {
			var floorSize = ((BPallet)mOwner.Shelf.Item).Floor.Size;
			yaw = mOwner.Shelf.IsTurned90 ^ floorSize.Y > floorSize.X ? 90 : 0;
			// Each layer adds one stagger step sideways and one Pitch.Z upward; for example, index
			// 3 with pitch 10 sits 30 up.
			Vector2 stackShift = plan.StackShift + part.Stagger*index;
			shift = new Vector3(stackShift.X, stackShift.Y, index * plan.Pitch.Z);
		}
		var P = Matrix3.To(RestPos) *
			Matrix3.ZRotation(yaw.D2R()) * mOwner.Shelf.FloorCenterXfm *
			Matrix3.Translation(shift);
		return P;
	}

	public CoordSystem GripperCS
	{
		get => mGripperCS;
		set { if(FX.Set(ref mGripperCS, value)) Dirty(EProp.Separator); }
	}

	// Proxy class for picking
	//-----------------------------------
	// Proxy
	//-----------------------------------
	public class Proxy
	{
		public readonly BSeparatorInfo Info;
		public readonly EKind Kind;
		public readonly int Index;
		/// <summary>
		/// Attached to the sheet mesh so a pick resolves to this info, the sheet's kind and its
		/// index.
		/// </summary>
		public Proxy(BSeparatorInfo info, EKind kind, int index)
		{ Info = info; Kind = kind; Index = index; }
	}

	/// <summary>
	/// Static sheets stay at the pick transform, Deposit sheets at the drop transform, and Active
	/// sheets follow the simulation. The flags can be combined, as All shows.
	/// </summary>
	[Flags]
	public enum EKind { Static = 1 << 0, Deposit = 1 << 1, Active = 1 << 2,
		All = Static | Deposit | Active }

	bool _isSelected;

	public bool IsSelected
	{
		get => _isSelected;
		set { if(BA.Set(ref _isSelected, value)) PFire(EProp.Selected); }
	}

	public enum EMode { ByLayer, ByPart, XY, AsDensity = ByPart }
	EMode mMode;

	public EMode Mode
	{
		get => mMode;
		set { if(BA.Set(ref mMode, value)) Dirty(EProp.Mode); }
	}

	#region INotifyPropChanged
	PropChangedHandler mPCHandler;

	public void PWatch(PropChangedHandler handler,
		[CallerFilePath] string file="", [CallerLineNumber] int line=0)
	{ BA.PWatch(ref mPCHandler, handler, file, line); }

	public void PUnwatch(PropChangedHandler handler)
	{ BA.PUnwatch(ref mPCHandler, handler); }

	public void PFire(EProp prop)
	{ mPCHandler?.Fire(this, prop); }

	//-----------------------------------
	// Dirty
	//-----------------------------------
	void Dirty(EProp prop)
	{
		// A Mode change also clears the rest position and is reported as a Separator change. Every
		// call marks the deposit's separator sheet dirty before firing the event.
		if(prop == EProp.Mode) {
			mRestPos = CoordSystem.Nil;
			prop = EProp.Separator;
		}
		Deposit.Dirty(EBDirty.SeparatorSheet);
		PFire(prop);
	}
	#endregion // INotifyPropChanged
}

public class SepSheetVM : VModel
{
	readonly Matrix3 mXfmSrc, mXfmDest;
	MeshVM mMeshVM;
	Matrix3 mXfm;

	readonly BendTech mTech;
	readonly BCellTech mCell;
	readonly BCDeposit mDeposit;
	readonly BSeparatorInfo mInfo;
	readonly BSeparatorInfo.EKind mKind;
	readonly int mIndex;

	public SepSheetVM(BSeparatorInfo info, BSeparatorInfo.EKind kind, int nIndex) : base(info)
	{
		mIndex = nIndex;
		mTech = (mCell = (mDeposit = (mInfo = info).Deposit).Cell).Tech;
		// Static and Active sheets start at the pick transform, Deposit sheets at the drop
		// transform. Each kind skips the transform it never uses, leaving it as identity.
		Matrix3 XfmSrc = mXfmDest = Matrix3.Identity;
		if(kind != BSeparatorInfo.EKind.Deposit) XfmSrc = info.PickXfmInMCSpace(nIndex);
		if(kind != BSeparatorInfo.EKind.Static) mXfmDest = info.DropXfmInMCSpace(nIndex);
		mXfm = kind switch {
			BSeparatorInfo.EKind.Static or BSeparatorInfo.EKind.Active => XfmSrc,
			_ => mXfmDest,
		};
		mXfmSrc = XfmSrc;
		mKind = kind;
	}

	#region VModel
	/// <summary>
	/// The only child is one mesh view, created on first request and carrying a Proxy, so picking
	/// it identifies this sheet.
	/// </summary>
	public override VModel GetChildVM(int n) =>
		n > 0 ? null : (mMeshVM ??= new MeshVM(mInfo.Sheet.Mesh) {
			Color=new Color32(0xFFFFA500),
			Proxy=new BSeparatorInfo.Proxy(mInfo, mKind, mIndex)});

	protected override void OnShow()
	{
		// Events are watched only while the view is shown; OnHide removes both watches.
		mTech.PWatch(OnTechPropChanged);
		mInfo.PWatch(OnSheetPropChanged);
		UpdateXfm();
	}

	protected override void OnHide()
	{
		mTech.PUnwatch(OnTechPropChanged);
		mInfo.PUnwatch(OnSheetPropChanged);
	}
	
	public override Matrix3 GetXFM() => mXfm;
	#endregion
	
	void UpdateXfm()
	{
		var X = mXfm;
		BDepositPlan P = mCell.DPlan;
		var sim = mTech.SimStep;
		var simP = sim.Phase;
		switch(mKind) {
		case BSeparatorInfo.EKind.Deposit:
			// A Deposit sheet is shown only if its index is below the visible stack count, which
			// ByLayer divides by parts per layer; hidden sheets are moved 1e8 away on X. For
			// example, 12 visible parts at 4 per layer show indices 0–2.
			int N = mCell.NVisibleStack;
			if(mInfo.Mode == BSeparatorInfo.EMode.ByLayer)
				N /= P.CPartsPerLayer(mDeposit.NDeposit);
			X = mIndex >= N ? Matrix3.Translation(1e8,0,0) : mXfmDest;
			break;
		case BSeparatorInfo.EKind.Active:
			// Outside the deposit stage the Active sheet hovers three thicknesses above its pick
			// spot. While held it follows the robot tip through GripperCS. After the DropOnDie
			// phase it sits at the drop spot of the next index; before that it hovers above the
			// pick spot again.
			if(!(mTech.SimStage is BCDeposit))
				X = mXfmSrc * Matrix3.Translation(0,0,mInfo.Sheet.Thickness*3);
			else if(simP.IsSepSheetHolding(mTech.SimStage)) {
				var M = Matrix3.From(mInfo.GripperCS);
				X = M * Matrix3.To(sim.RobotPose(mTech.Frame.Lie).TipCS);
			} else if(simP > EBPhase.DropOnDie) {
				int n = mCell.NVisibleStack;
				if(mInfo.Mode == BSeparatorInfo.EMode.ByLayer)
					n /= P.CPartsPerLayer(mDeposit.NDeposit);
				X = mInfo.DropXfmInMCSpace(n);
			} else
				X = mXfmSrc * Matrix3.Translation(0,0,mInfo.Sheet.Thickness*3);
			break;
		}
		Xfm = X;
	}

	void OnTechPropChanged(object s, EProp prop)
	{
		// Only time changes move an Active sheet, and only visible-count changes move Deposit
		// sheets.
		if(prop == EProp.SimTime && mKind == BSeparatorInfo.EKind.Active) UpdateXfm();
		if(prop == EProp.NumVisible && mKind == BSeparatorInfo.EKind.Deposit) UpdateXfm();
	}

	void OnSheetPropChanged(object s, EProp prop)
	{
		if(prop == EProp.Separator) UpdateXfm();
		// A mesh change drops the cached child, so GetChildVM builds a new one from the current
		// Mesh.
		if(prop == EProp.Mesh) {
			mMeshVM?.Removed(this);
			mMeshVM = null;
			ChildAdded();
		}
	}

	//-----------------------------------
	// Xfm
	//-----------------------------------
	Matrix3 Xfm { set {
		// XfmChanged fires only when the transform actually changes.
		if(mXfm == value) return;
		mXfm = value;
		XfmChanged();
	}}

	/// <summary>
	/// Only the Active sheet reports the base mood; every other kind reports the default.
	/// </summary>
	public override EMood Mood => mKind != BSeparatorInfo.EKind.Active ? default(EMood) : base.Mood;
}
