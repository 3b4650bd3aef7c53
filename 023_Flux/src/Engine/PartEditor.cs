using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Flux;

/// <summary>
/// Document editor of one part. Opening is left to the edit functions registered with Hub.Edit;
/// the active editor is Current, and Skin is the view the part is shown in.
/// </summary>
public class PartEditor : IFluxDocEditor
{
	public static PartEditor Current { get; private set; }

	public readonly Part Part;

	/// <summary>The view the part is shown in; watchers hear EditorSkin when it changes.</summary>
	public EPartView Skin
	{
		get => mSkin;
		set
		{
			if (mSkin == value)
				return;
			mSkin = value;
			PFire(EProp.EditorSkin);
		}
	}
	EPartView mSkin;

	/// <summary>The workflow steps done on the part, as the workflow panel last found them.</summary>
	public EWFHistory WFHistory { get; set; }

	/// <summary>The scene the active editor's part is shown in.</summary>
	public Scene Agent => Lux.UIScene;

	/// <summary>The views the part's data allows, in workflow order.</summary>
	public IList<EPartView> PossibleSkins
	{
		get
		{
			var skins = new List<EPartView>();
			if (Part.Dwg != null) skins.Add(EPartView.Drawing);
			if (Part.SurfaceModel != null) skins.Add(EPartView.SurfaceModel);
			if (Part.Model != null) skins.Add(EPartView.Model);
			if (Part.TrimJob != null) skins.Add(EPartView.TrimModel);
			if (Part.TrimTech != null) skins.Add(EPartView.TrimCAM);
			if (Part.BendTech != null) skins.Add(EPartView.BendCAM);
			if (Part.FoldTech != null) skins.Add(EPartView.FoldCAM);
			if (Part.CutTech != null) skins.Add(EPartView.CutCAM);
			if (Part.Layout != null) skins.Add(EPartView.Layout);
			return skins;
		}
	}

	public PartEditor(Part part)
	{
		Part = part;
		// Opens on the bend view when the part has bend technology, else on the model, else on the drawing.
		mSkin = part?.BendTech != null ? EPartView.BendCAM : part?.Model != null ? EPartView.Model : EPartView.Drawing;
	}

	public void Activate(bool active)
	{
		if (active) Current = this;
		else if (Current == this) Current = null;
		Part.IsActive = active;
		if (active)
			Hub.RaiseEditorActivatedEvent(Part);
	}

	public void ShowCutting() => Skin = EPartView.CutCAM;

	public void ShowBending() => Skin = EPartView.BendCAM;

	//===== IFluxDocEditor

	public object Doc => Part;
	public bool Diagnostic => Part.Diagnostic;
	public string DocName { get => Part.DisplayName; set => Part.Info.Name = value; }
	public string DocDescription => Part.Info.FileName.IsBlank() ? DocName : Part.Info.FileName;
	public string DocIcon => Part.Model != null || Part.SurfaceModel != null ? "3dpart" : "2dpart";
	public IList<string> DocSkins => PossibleSkins.Select(a => a.XL()).ToList();
	public string DocSkin
	{
		get => Skin.XL();
		set
		{
			int i = DocSkins.IndexOf(value);
			if (i >= 0)
				Skin = PossibleSkins[i];
		}
	}
	public bool Modified => Part.IsDirty;
	public EUnit Unit => Part.Info.Unit;

	/// <summary>Shows the n-th of the possible views; other numbers are ignored.</summary>
	public void Switch(int n)
	{
		var skins = PossibleSkins;
		if (n >= 0 && n < skins.Count)
			Skin = skins[n];
	}

	/// <summary>Edits the part's settings.</summary>
	public void EditProps(int idx)
	{
		if (new SheafEdit(Part.Settings, 6425, Part.DisplayName, null, 0, Part.Info.CannotSave).Run())
			PFire(EProp.DocProps);
	}

	/// <summary>
	/// A changed part asks whether to save it first: yes saves (a failed save keeps it open), no
	/// closes without saving, cancel keeps it open. With no one to ask it closes.
	/// </summary>
	public bool Closing()
	{
		if (!Part.IsDirty || Hub.BigChooser == null)
			return true;
		int choice = Hub.BigChooser(835.XL(), 1063.XL() + "\n\n• " + DocName, new[] { 1001.XL(), 1002.XL() }, 0, false, null);
		if (choice == 0)
			return Save() || SaveAs() != null;
		return choice == 1;
	}

	public void Closed()
	{
		if (Current == this)
			Current = null;
		Part.IsActive = false;
		DiagnosticMode.Stop(Part);
		Hub.RaiseEditorClosedEvent(Part);
	}

	/// <summary>Writes the part to its file; false when it has none or the save failed.</summary>
	public bool Save()
	{
		if (Part.Info.FileName.IsBlank() || !Part.SaveFX(Part.Info.FileName))
			return false;
		Part.Info.NotifyPartSaved(false, false);
		return true;
	}

	public string SaveAs() => Part.SaveAs();

	public void StopDiagnostic() => DiagnosticMode.Stop(Part);

	//===== INotifyPropChanged

	PropChangedHandler mPCHandler;
	public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => BA.PWatch(ref mPCHandler, handler, file, line);
	public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler, handler);
	public void PFire(EProp prop) => mPCHandler?.Invoke(this, prop);
}
