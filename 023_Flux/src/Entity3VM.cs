/*
 * View models that draw a model's flex, plane and patch entities, plus a plane's formings and bend
 * formings, either in the model's own frame or placed by a PoseSheet entry. When posed under bend
 * tech, the flex and bend-forming views watch BendTech while shown, with OnShow and OnHide pairing
 * each watch and unwatch. They react to the current simulated op and step: flexes highlight and
 * add bend-number children, and bend formings switch between formed and flat meshes. The plane
 * view maps clicks and tooltips near its flex edges to the closest bend op, and child views are
 * built lazily in GetChildVM.
 */
using G=Flux.Garnish; using L=Flux.Lux;
using System; using System.Collections.Generic; using System.Linq; using System.Linq.Expressions; using System.Text; using System.Threading; using System.Threading.Tasks;

namespace Flux;

// A flex in a model
class E3FlexVM: Entity3VM
{	readonly E3Flex mFlex; readonly PoseSheet.Entry mPose; BendTech mBTech;
	List<BendNoVM> mBendNoVMs;
	bool mHighlight;
	public E3FlexVM(E3Flex e3): base(e3) => mFlex = e3;
	public E3FlexVM(PoseSheet.Entry pose) : base(pose.Ent) { mPose = pose; mFlex = (E3Flex)pose.Ent; }
	/// <summary>
	/// Called by BendTech while shown: a non-null ManualSeqStage adds the bend-number children and
	/// null removes them, and a SimOp change highlights this flex exactly when the new op bends it.
	/// </summary>
	void OnTechPropChanged(object obj, EProp prop)
	{	switch (prop)
		{case EProp.ManualSeqStage: ShowBendNumber = mBTech.ManualSeqStage!=null; break;
		 case EProp.SimOp: Highlight = mBTech.SimOp?.Flexes.Contains(mFlex)==true; break;
		 default: break;
		}
	}
	public override void Draw()
	{	if (mFlex.IsShimFlex) return;
		// Shim flexes draw nothing; with a pose, the pose's mesh replaces the entity's own thick
		// mesh.
		using (new LuxShading(Shading)) L.DrawMesh(mPose==null ? mFlex.ThickMesh : mPose.Mesh);
	}
	public override void OnClick(PickData pdata)
	{	if (mBTech!=null)
		{	var op = mBTech.FindOp(mFlex, -1); if (op!=null) BHub.SetSelection(op, pdata.Modifiers);
		}
		else base.OnClick(pdata);
	}
	public override EMood Mood
	{get
		{	var mood = EMood.Default;
			if (mHighlight) mood = EMood.LSelect2;
			if (mFlex.IsSelected) mood = EMood.HSelect;
			if (mFlex.IsColliding) mood = EMood.Collide;
			return mood;
		}
	}
	protected override void OnShow()
	{	if (mPose!=null)
		{	mPose.PWatch(PoseChanged);
			var tech = mPose.Owner.Tech;
			if (tech==PoseSheet.ETech.Bend)
			{	try
				{	mBTech = mPose.Owner.Model.Owner.BendTech; mBTech.PWatch(OnTechPropChanged);
					mHighlight = mBTech.SimOp.Flexes.Contains(mFlex);
				}
				catch {}
			}
		}
	}
	protected override void OnHide()
	{	if (mPose!=null)
		{	mPose.PUnwatch(PoseChanged); mBTech?.PUnwatch(OnTechPropChanged);
		}
	}
	void PoseChanged(object obj, EProp prop)
	{	if (prop==EProp.Xfm) XfmChanged(); else if (prop==EProp.Geom) Redraw();
	}
	public override Matrix3 GetXFM() => mPose?.Xfm;
	public override VModel GetChildVM(int n)
	{	if (mBendNoVMs!=null && n<mBendNoVMs.Count) return mBendNoVMs[n];
		return null;
	}
	bool ShowBendNumber {set
	{	if (value)
		{	if (mBendNoVMs==null) {mBendNoVMs = mFlex.PhaseCount.Generate(n => new BendNoVM(mPose, n)).ToList(); ChildAdded();}
		}
		else if (mBendNoVMs!=null)
		{	mBendNoVMs.ForEach(a => a.Removed(Id)); mBendNoVMs = null;
		}
	}}
	/// <summary>
	/// Only an actual change raises MoodChanged.
	/// </summary>
	bool Highlight {set {if (mHighlight!=value) { mHighlight = value; MoodChanged(); }}}
}

// A plane in a model
class E3PlaneVM: Entity3VM
{	readonly E3Plane mPlane; readonly bool mEditingModel; readonly PoseSheet.Entry mPose;
	/// <summary>
	/// Built lazily by GetChildVM; formings come first in child order, then bend formings.
	/// </summary>
	FormingVM[] mFormVMs; BendFormingVM[] mBendFormingVMs;

	public E3PlaneVM(E3Plane e3, bool editingModel): base(e3) { mPlane = e3; mEditingModel = editingModel; }
	public E3PlaneVM(PoseSheet.Entry pe): base(pe.Ent) { mPose = pe; mPlane = (E3Plane)pe.Ent; }

	/// <summary>
	/// Returns the bend op of the flex whose edge lies nearest the point, or null outside a Bend
	/// pose. The point goes into the plane's 2D frame; each attached flex, plus Leeward via its
	/// tail frame, gives an origin and X direction there, and each outer-trim bound XMin..XMax
	/// becomes a segment along it. E.g. bound 10..40, origin (0,0), X (1,0) gives segment
	/// (10,0)-(40,0), so point (25,3) is 3 away.
	/// </summary>
	BendOp GetCloseBendOp(Point3 ptLocal)// Coords should be Local
	{	try
		{	if (mPose==null || mPose.Owner.Tech!=PoseSheet.ETech.Bend) return null;
			var inv = mPlane.InvXfm; var ptF = (Point2)(ptLocal * inv);
			E3Flex hit = null; double minDist = double.MaxValue;
			var list = mPlane.Flexes.ToList(); if (mPlane.Leeward!=null) list.Add((E3Flex)mPlane.Leeward);
			foreach (var e3 in list)
			{	var sck = mPlane.Leeward==e3 ? e3.GetTailCS(1) * inv : e3.Socket * inv; var N = sck.VecX*sck.VecY; if (!Math.Abs(N.Z).EQ(1)) {Debug.Suspicious(6); return null;}
				var org = (Point2)sck.Org; var vecX = (Vector2)sck.VecX;
				foreach (var otrim in e3.OuterTrims.Select(a => a.Bound))
				{	var ta = org + vecX*otrim.XMin; var tb = org + vecX*otrim.XMax;
					var dist = ptF.DistToLineSeg(ta, tb);
					if (dist<minDist) {hit=e3; minDist=dist;}
				}
			}
			if (hit!=null)
			{	var model = mPose.Owner.Model.Owner;
				if (model.BendTech!=null) return model.BendTech.FindOp(hit, -1);
			}
		}
		catch {}
		return null;
	}
	public override object GetTooltipProxy(PickData pdata)
	{	var op = GetCloseBendOp(pdata.PtLocal); if (op!=null) return Scene.FindVMByObj(op.Flexes[0]);
		return base.GetTooltipProxy(pdata);
	}
	public override VModel GetChildVM(int n)
	{	mFormVMs ??= mPlane.Formings.Select(a => new FormingVM(a)).ToArray(); if (n<mFormVMs.Length) return mFormVMs[n];
		if (mPlane.BendFormings==null) return null;
		n -= mFormVMs.Length;
		mBendFormingVMs ??= mPlane.BendFormings.Select(a => new BendFormingVM(a, mPose)).ToArray(); if (n>=mBendFormingVMs.Length) return null;
		return mBendFormingVMs[n];
	}
	/// <summary>
	/// Shading reaches only child views already built; views built later start with their own
	/// default shading.
	/// </summary>
	public override EShading Shading {get=>base.Shading; set {base.Shading = value; mFormVMs?.ForEach(a => a.Shading = value); mBendFormingVMs?.ForEach(a => a.Shading = value);}}
	public override void OnClick(PickData pdata)
	{	var op = GetCloseBendOp(pdata.PtLocal);
	if (op?.Tech.SimStage is BCPickup) BHub.Selection = (BCPickup)op.Tech.SimStage; else
	if (op?.Tech.SimStage is BCDeposit) BHub.Selection = (BCDeposit)op.Tech.SimStage; else
	if (op?.Tech.SimStage is BCRegrip && !(BHub.Selection is BCComponent)) BHub.Selection = (BCRegrip)op.Tech.SimStage; else
	if (op!=null) {if (!op.Tech.Robotic) BHub.SetSelection(op, pdata.Modifiers);} else base.OnClick(pdata);
	}
	public override void Draw()
	{	if (!mPlane.IsShimPlane)
		{	if (mPose!=null) L.TwoSided = 1;
			else if (mEditingModel && mPlane==mPlane.Model?.Baseplane) L.TwoSided = mPlane.Model?.FlipAnglesAfterUnfold==true ? -1 : 1;
			else L.TwoSided = 0;
			using (new LuxShading(Shading))
			{	L.DrawMesh(mPlane.ThickMesh);
				if (mPlane.Bumps!=null) foreach (var bump in mPlane.Bumps) L.DrawMesh(bump);
				L.TwoSided = 0;
			}
		}
	}
	void PoseChanged(object obj, EProp prop) {if (prop==EProp.Xfm) XfmChanged();}
	protected override void OnShow() => mPose?.PWatch(PoseChanged);
	protected override void OnHide() => mPose?.PUnwatch(PoseChanged);
	protected override void OnPropChanged(object ent, EProp prop)
	{	if (prop==EProp.Formings)
		{	var vms = mFormVMs; mFormVMs = null; foreach (var vm in vms ?? []) vm.Removed(this);
			if (mPlane.Formings?.Count>0) ChildAdded();
		}
		else base.OnPropChanged(ent, prop);
	}
	public override Matrix3 GetXFM() => mPose?.Xfm;
}

class E3PatchVM: Entity3VM
{	readonly E3Patch mP;
	public E3PatchVM(E3Patch e3p): base(e3p) { mP = e3p; }
	public override void Draw() { L.DrawMesh(mP.ThickMesh); }
}

class FormingVM: VModel
{	readonly Forming mForm; EShading mShading;
	public FormingVM(Forming f): base(f) => mForm = f;
	public override void Draw()
	{	using (new LuxShading(mShading))
		{	var color = L.Color; L.ColorStencil = mForm.IsHighlighted; L.Color = mForm.IsIdentified ? G.ClrIdentified : G.ClrUnknown;
			foreach (var surf in mForm.Surfaces) if (surf.HMesh!=null) L.DrawMesh(surf.HMesh); else L.DrawMesh(surf.Mesh3);
			L.Color = color; L.ColorStencil = false;
		}
	}
	protected override void OnPropChanged(object ent, EProp prop) {base.OnPropChanged(ent, prop); if (prop==EProp.Geom) Redraw();}
	public EShading Shading {set {if (mShading!=value) {mShading = value; Redraw();}}}
}

class BendFormingVM: VModel
{	EShading mShading;
	readonly PoseSheet.Entry mEntry; BendTech mBTech; BendOp mOp;
	readonly BendForming mForm;
	/// <summary>
	/// True draws the formed mesh in ClrIdentified; false draws the flat mesh in ClrUnknown,
	/// skipped when it has no triangles.
	/// </summary>
	bool mVisible = true;
	bool Visible {set {if (mVisible==value) return; mVisible = value; Redraw();}}
	public BendFormingVM(BendForming f, PoseSheet.Entry entry): base(f) { mForm = f; mEntry = entry; }
	public override void Draw()
	{	if (mForm.Mesh==null) return;
		using (new LuxShading(mShading))
		{	var color = L.Color;
			if (mVisible) {L.Color = G.ClrIdentified; L.DrawMesh(mForm.Mesh);}
			else {L.Color = G.ClrUnknown; if (mForm.FlatMesh.TriangleCount>0) L.DrawMesh(mForm.FlatMesh);}
			L.Color = color;
		}
	}
	public EShading Shading {set {if (mShading!=value) {mShading = value; Redraw();}}}
	protected override void OnShow()
	{	if (mEntry==null) return;
		var tech = mEntry.Owner.Tech;
		if (tech==PoseSheet.ETech.Bend)
		{	try
			{	mBTech = mEntry.Owner.Model.Owner.BendTech; mBTech.PWatch(OnTechPropChanged);
				// Finds the entry for the FormSpine flex whose UID matches FlexUID, then the op
				// containing that flex; if none matches, mOp stays null and UpdateShading changes
				// nothing.
				if (mEntry.Owner.Entries.FirstOrDefault(a => (a.Ent as E3Flex)?.Spine is FormSpine && (a.Ent as E3Flex).UID == mForm.FlexUID) is {} e3e && e3e.Ent is E3Flex f)
					mOp = mBTech.Ops.FirstOrDefault(a => a.Flexes.Contains(f));
				UpdateShading();
			}
			catch {}
		}
	}
	protected override void OnHide() {mBTech?.PUnwatch(OnTechPropChanged);}
	/// <summary>
	/// The forming's own Xfm is composed with the transform from base.
	/// </summary>
	public override Matrix3 GetXFM() => base.GetXFM() * mForm.Xfm;
	void OnTechPropChanged(object obj, EProp prop) {if (prop is EProp.SimOp or EProp.SimStep) {UpdateShading();}}
	void UpdateShading()
	{	if (mOp==null) return;
		if (mBTech.SimStage is not BendOp) Visible = !mBTech.Stages.Before(mOp).Contains(mBTech.SimStage);
		else if (mOp==mBTech.SimOp) {var phase = mBTech.SimStep.Phase; Visible = !phase.BeforeBending(mBTech.SimStage) && (phase!=EBPhase.Bending || mBTech.Frame.Lie>0.5);}
		else Visible = mOp.SeqNo<mBTech.SimOp.SeqNo;
	}
}
