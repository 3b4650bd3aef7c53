/*
 * Draws a mechanism in the viewer and exposes its child mechanisms as view models. Draw renders
 * either the normal or the crash meshes, plus up to three decals. Child view models are built
 * lazily and are rebuilt after a structure change. Mood and click handling follow the mechanism's
 * visibility, collision and selection state.
 */
namespace Flux;

public sealed class MechanismVM : VModel
{
	VModel[] mChildren;
	public Mechanism Mech { get; }
	MechanismVM(Mechanism mech)
		: base(mech)
	{
		Mech = mech;
	}
	/// <summary>
	/// A mechanism's own custom view model takes precedence over the default.
	/// </summary>
	public static VModel Make(Mechanism m) => m.CustomVM ?? new MechanismVM(m);
	public override void Draw()
	{
		// A debug flag swaps in the crash meshes so they can be inspected.
		var meshes = Debug.GetBool(EDbg.CrashMeshes) ? Mech.CrashMeshes : Mech.Meshes;
		if(meshes != null) {
			if(Mech.Color != Color32.Nil)
				Lux.Color = Mech.Color;
			using(new LuxShading(Mech.Shading))
				meshes.ForEach(Lux.DrawMesh);
		}
		// Decals are drawn only with flat shading, and the slot index 0-2 is passed along.
		if(Mech.Shading is EShading.Flat)
			for(var n = 0; n < 3; ++n) {
				var d = n switch {
					0 => Mech.Decal,
					1 => Mech.Decal2,
					2 => Mech.Decal3,
					_ => null,
				};
				if(d != null) {
					var f = d.File;
					if(!f.Contains(':'))
						f = Path.Combine(Mech.RootDir, f);
					Lux.DrawDecal(f, d.CS, d.Scale, n);
				}
			}
		// The color is reset so later drawing does not inherit the mechanism's color.
		Lux.Color = Color32.Black;
	}
	public override VModel GetChildVM(int n)
	{
		if(mChildren == null) {
			mChildren = Mech.Children != null
				? Mech.Children.Select(Make).ToArray()
				: Array.Empty<VModel>();
		}
		// An index past the end gives null rather than throwing.
		return n >= mChildren.Length ? null : mChildren[n];
	}
	/// <summary>
	/// A fixed root transform, such as the mirror scaling, overrides the incremental one.
	/// </summary>
	public override Matrix3 GetXFM() => Mech.RootXfm ?? Mech.IncrementalXfm;

	public override EMood Mood
	{
		get {
			// Invisible counts as hidden only when CelMask is 0xFF.
			if(!Mech.IsVisible && CelMask is 0xFF)
				return EMood.Hidden;
			if(Mech.IsColliding)
				return Mech.IsSelected ? EMood.CollidingSel : EMood.Colliding;
			return Mech.IsSelected ? EMood.Selected : EMood.Active;
		}
	}
	public override object GetTooltipProxy(PickData pdata) => Mech.SelectionProxy ?? base.GetTooltipProxy(pdata);
	public override void OnClick(PickData pdata)
	{
		if(Mech.SelectionProxy != null)
			BHub.SetSelection(Mech.SelectionProxy, pdata.Modifiers);
		else
			base.OnClick(pdata);
	}
	protected override void OnPropChanged(object obj, EProp prop)
	{
		base.OnPropChanged(obj, prop);
		switch(prop) {
		case EProp.Xfm:
			XfmChanged();
			break;
		case EProp.Geometry:
			Redraw();
			break;
		case EProp.Structure:
			// Old child view models are detached and the cache cleared, so GetChildVM rebuilds it
			// from the new children.
			mChildren?.ForEach(a => a.Removed(this));
			mChildren = null;
			ChildAdded();
			break;
		}
	}
	public override string ToString() => "Mechanism=" + Mech.Name;
	public void UpdateChildVM(VModel oldVM, VModel newVM)
	{
		// An old view model that is not among the children is ignored.
		var n = mChildren.IndexOf(oldVM);
		if(n == -1)
			return;
		oldVM.Removed(this);
		mChildren[n] = newVM;
		ChildAdded();
	}
}
