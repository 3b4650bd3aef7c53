using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Flux;

/// <summary>
/// A tree of 3D models with markers, hooks and kinematic joints: machines, tools, robots and
/// grippers are mechanisms. A child moves along or about its joint axis by JValue.
/// </summary>
public partial class Mechanism : INotifyPropChanged
{
	PropChangedHandler mPCHandler;
	bool mIsVisible = true, mIsColliding, mIsSelected;
	Color32 mColor = Color32.Nil;
	EShading mShading = EShading.Solid;

	public string Name;
	/// <summary>Axis of the joint: the direction it slides along, or turns about.</summary>
	public Vector3 JVector = Vector3.ZAxis;
	/// <summary>Frozen mechanisms are shared prototypes; they are cloned before use.</summary>
	public bool IsFrozen;
	/// <summary>What a pick on this mechanism selects instead of the mechanism itself.</summary>
	public object SelectionProxy;
	/// <summary>Named points where other mechanisms attach (see ConnectTo).</summary>
	public Dictionary<string, Point3> Sockets;
	/// <summary>Name of the socket of an ancestor this mechanism is attached at.</summary>
	public string ConnectTo;
	/// <summary>Alternative bodies; NVariant picks the one in use.</summary>
	public Mechanism[] Variants;
	public int NVariant;
	/// <summary>Joint value at which the model was drawn.</summary>
	public double JAsDrawn;
	/// <summary>Folder the mechanism was loaded from; mesh and decal files are relative to it.</summary>
	public string RootDir;
	/// <summary>Left out of crash tests.</summary>
	public bool SkipCollisions;
	/// <summary>Shift applied to the crash geometry only.</summary>
	public Vector3 CollideBias;
	public DecalData Decal, Decal2, Decal3;
	/// <summary>A view model that replaces the standard one for this mechanism.</summary>
	public VModel CustomVM;

	/// <summary>No meshes and no children.</summary>
	public bool IsEmpty => Meshes.Length == 0 && Children.Count == 0;
	public List<Mechanism> Children = new();
	public Mechanism Parent;
	public EJoint Joint;
	public double JValue;
	public double JMin = double.NegativeInfinity;
	public double JMax = double.PositiveInfinity;
	/// <summary>Explicit placement relative to the parent; when null the joint motion places the mechanism.</summary>
	public Matrix3 RootXfm;
	public bool SelectSubtree;

	public enum EJoint { None, Translate, Rotate }

	/// <summary>An empty mechanism, used where a model is missing.</summary>
	public static Mechanism Dummy => new Mechanism { Name = "Dummy" };

	public bool IsVisible { get => mIsVisible; set { if (BA.Set(ref mIsVisible, value)) PFire(EProp.IsVisible); } }
	public bool IsColliding { get => mIsColliding; set { if (BA.Set(ref mIsColliding, value)) PFire(EProp.IsColliding); } }
	public bool IsSelected { get => mIsSelected; set { if (BA.Set(ref mIsSelected, value)) PFire(EProp.IsSelected); } }
	public Color32 Color { get => mColor; set { if (BA.Set(ref mColor, value)) PFire(EProp.Visual); } }
	public EShading Shading { get => mShading; set { if (BA.Set(ref mShading, value)) PFire(EProp.Visual); } }

	/// <summary>
	/// Placement in world space: RootXfm, or when that is null the joint motion (IncrementalXfm),
	/// then the parent's placement (row-vector order).
	/// </summary>
	public Matrix3 Xfm
	{
		get
		{
			var local = RootXfm ?? IncrementalXfm;
			return Parent == null ? local : local * Parent.Xfm;
		}
	}

	/// <summary>The first mechanism of the subtree (this one included) with that name, ignoring case.</summary>
	public Mechanism FindChild(string name) => EnumTree.FirstOrDefault(a => a.Name.EqualsIC(name));

	/// <summary>The whole subtree, this mechanism first.</summary>
	public IEnumerable<Mechanism> DeepEnumTree => EnumTree;

	public void RemoveChild(Mechanism child)
	{
		if (Children.Remove(child))
			child.Parent = null;
	}

	/// <summary>Shows a named part of the subtree with the given shading; Off hides it.</summary>
	public void UpdateVisibility(string childMech, EShading shading)
	{
		var m = FindChild(childMech);
		if (m == null) return;
		m.Shading = shading;
		m.IsVisible = shading != EShading.Off;
	}

	/// <summary>Sets the shading of a named part of the subtree, leaving its visibility as it is.</summary>
	public void UpdateShading(string childMech, EShading shading)
	{
		var m = FindChild(childMech);
		if (m != null) m.Shading = shading;
	}

	public void UpdateVisibility(string childMech, bool visible) => UpdateVisibility(childMech, visible ? EShading.Solid : EShading.Off);

	public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
	{
		BA.PWatch(ref mPCHandler, handler, file, line);
	}

	public void PUnwatch(PropChangedHandler handler)
	{
		BA.PUnwatch(ref mPCHandler, handler);
	}

	public void PFire(EProp prop) => mPCHandler.Fire(this, prop);

	/// <summary>A picture placed on a mechanism surface.</summary>
	public class DecalData
	{
		public string File;
		public CoordSystem CS;
		public double Scale;
	}

	public void AddChild(Mechanism child)
	{
		child.Parent = this;
		Children.Add(child);
	}

	public IEnumerable<Mechanism> EnumTree
	{
		get
		{
			yield return this;
			foreach (var c in Children)
				foreach (var m in c.EnumTree)
					yield return m;
		}
	}

	public virtual Mechanism Clone(Mechanism parent = null)
	{
		var m = new Mechanism();
		CopyTo(m, parent);
		return m;
	}

	protected void CopyTo(Mechanism m, Mechanism parent)
	{
		m.Name = Name;
		m.Parent = parent;
		m.Joint = Joint;
		m.JValue = JValue;
		m.JMin = JMin;
		m.JMax = JMax;
		m.RootXfm = RootXfm;
		m.SelectSubtree = SelectSubtree;
		m.JVector = JVector;
		m._crashMeshes = _crashMeshes;
		m.Geometry = Geometry;
		m.CrashGeometry = CrashGeometry;
		m.ChildsCollider = ChildsCollider;
		m.ParentsCollider = ParentsCollider;
		m.Sockets = Sockets == null ? null : new Dictionary<string, Point3>(Sockets);
		m.ConnectTo = ConnectTo;
		m.Variants = Variants;
		m.NVariant = NVariant;
		m.JAsDrawn = JAsDrawn;
		m.RootDir = RootDir;
		m.SkipCollisions = SkipCollisions;
		m.CollideBias = CollideBias;
		m.Decal = Decal;
		m.Decal2 = Decal2;
		m.Decal3 = Decal3;
		m._meshes = _meshes;
		m.mColor = mColor;
		m.mShading = mShading;
		m.mIsVisible = mIsVisible;
		foreach (var c in Children)
			m.Children.Add(c.Clone(m));
	}

	public override string ToString() => Name;
}
