/*
 * Draws a model's crash boxes while editing and exposes one entity view per entity as children.
 * The views are built lazily and then kept in step with the entity list's Add and Remove events
 * while shown.
 */
using System.Linq;
using L=Flux.Lux;

namespace Flux;

public class ModelVM: VModel
{	readonly Model3 mModel;
	List<Entity3VM> mEnts; readonly bool mEditing;
	/// <summary>
	/// Emits a warning when editing a model that has crash boxes and for which IsDisjoint returns
	/// false.
	/// </summary>
	public ModelVM(Model3 model, bool editing): base(model) {mModel = model; mEditing = editing; if (editing && mModel.CrashBoxes.Count>0 && !mModel.IsDisjoint()) FX.Out(EOut.Warning, 797);}
	public override void Draw()
	{	if (mEditing)
		{	var boxes = mModel.CrashBoxes; if (boxes.Count>0)
			{	var tk = mModel.Entities.OfType<E3Thick>().First().Thickness;
				L.Layer = ELayer.Dev2;
				foreach (var b in boxes) L.DrawBox(b.InflatedL(2*tk));
				L.Layer = ELayer.Default;
			}
		}
	}
	public override VModel GetChildVM(int n)
	{	if (mEnts==null)
		{	mEnts = mModel.Entities.Select(a => Entity3VM.Make(a, mEditing)).ToList();
			if (Debug.ShowBendCrash && mEditing)
			{	var mesh=new Collider(mModel.EnumMeshes()).ToMesh(); var e3mesh = new E3Mesh(mesh) {Color = Color32.Random}; mEnts.Add(Entity3VM.Make(e3mesh, mEditing));
			}
		}
		if (n>=mEnts.Count) return null;
		return mEnts[n];
	}
	void OnEntsChanged(object sender, AListEventArgs e)
	{	switch (e.Action)
		{case AListAction.Add: mEnts.Add(Entity3VM.Make(mModel.Entities[e.Index], mEditing)); ChildAdded(); break;
		 case AListAction.Remove: mEnts[e.Index].Removed(Id); mEnts.RemoveAt(e.Index); break;
		}
	}
	protected override void OnShow() => mModel.Entities.Changed += OnEntsChanged;
	protected override void OnHide() => mModel.Entities.Changed -= OnEntsChanged;
}
