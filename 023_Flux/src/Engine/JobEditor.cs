using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Flux;

/// <summary>
/// Document editor of one nesting job. Opening is left to the edit functions registered with
/// Hub.Edit; the active editor is Current, and CurrentTab is the page it shows (0 is none).
/// </summary>
public class JobEditor : IFluxDocEditor
{
	public static JobEditor Current { get; private set; }

	public readonly NestJob Job;

	public int CurrentTab { get; private set; }

	public JobEditor(NestJob job)
	{
		Job = job;
	}

	public void Activate(bool active)
	{
		if (active) Current = this;
		else if (Current == this) Current = null;
		if (active)
			Hub.RaiseEditorActivatedEvent(Job);
	}

	public void SetCurrentTab(int tab) => CurrentTab = tab;

	//===== IFluxDocEditor

	public object Doc => Job;
	public bool Diagnostic => Job.Diagnostic;
	public string DocName { get => Job.Name; set => Job.Name = value; }
	public string DocDescription => Job.Filename.IsBlank() ? DocName : Job.Filename;
	public string DocIcon => "layout";
	public IList<string> DocSkins => BA.NoStrings;
	public string DocSkin { get => null; set { } }
	public bool Modified => Job.Modified;
	public EUnit Unit => FX.DefaultUnit;

	/// <summary>Shows the n-th page of the job.</summary>
	public void Switch(int n)
	{
		SetCurrentTab(n);
		PFire(EProp.DocProps);
	}

	/// <summary>Edits the cutting settings of the job.</summary>
	public void EditProps(int idx)
	{
		if (new SheafEdit(Job.Config.Settings, 6425, Job.Name, null, 0, false).Run())
		{
			Job.Modified = true;
			PFire(EProp.DocProps);
		}
	}

	/// <summary>
	/// A changed job asks whether to save it first: yes saves (a failed save keeps it open), no
	/// closes without saving, cancel keeps it open. With no one to ask it closes.
	/// </summary>
	public bool Closing()
	{
		if (!Job.Modified || Hub.BigChooser == null)
			return true;
		int choice = Hub.BigChooser(835.XL(), 6287.XL() + "\n\n• " + DocName, new[] { 1001.XL(), 1002.XL() }, 0, false, null);
		if (choice == 0)
			return Save() || SaveAs() != null;
		return choice == 1;
	}

	public void Closed()
	{
		if (Current == this)
			Current = null;
		DiagnosticMode.Stop(Job);
		Hub.RaiseEditorClosedEvent(Job);
	}

	/// <summary>Writes the job to its file; false when it has none or the save failed.</summary>
	public bool Save() => !Job.Filename.IsBlank() && Job.SaveFX(ESaveFX.Default);

	/// <summary>Asks for a job file and saves there; null when cancelled or the save failed.</summary>
	public string SaveAs()
	{
		if (!FX.GetSaveFilename(BA.MainWin, FileDialog.EPath.FXJob, out string file, Job.Name))
			return null;
		Job.Filename = file;
		return Job.SaveFX(ESaveFX.Default) ? file : null;
	}

	public void StopDiagnostic() => DiagnosticMode.Stop(Job);

	//===== INotifyPropChanged

	PropChangedHandler mPCHandler;
	public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => BA.PWatch(ref mPCHandler, handler, file, line);
	public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler, handler);
	public void PFire(EProp prop) => mPCHandler?.Invoke(this, prop);
}
