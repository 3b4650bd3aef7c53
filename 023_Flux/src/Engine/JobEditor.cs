namespace Flux;

/// <summary>
/// Document editor of one nesting job. Opening is left to the edit functions registered with
/// Hub.Edit; the active editor is Current, and CurrentTab is the page it shows (0 is none).
/// </summary>
public class JobEditor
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
	}

	public void SetCurrentTab(int tab) => CurrentTab = tab;
}
