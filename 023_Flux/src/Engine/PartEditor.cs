namespace Flux;

/// <summary>
/// Document editor of one part. Opening is left to the edit functions registered with Hub.Edit;
/// the active editor is Current, and Skin is the view the part is shown in.
/// </summary>
public class PartEditor
{
	public static PartEditor Current { get; private set; }

	public readonly Part Part;

	public EPartView Skin { get; set; }

	public PartEditor(Part part)
	{
		Part = part;
		// Opens on the bend view when the part has bend technology, else on the model, else on the drawing.
		Skin = part?.BendTech != null ? EPartView.BendCAM : part?.Model != null ? EPartView.Model : EPartView.Drawing;
	}

	public void Activate(bool active)
	{
		if (active) Current = this;
		else if (Current == this) Current = null;
	}

	public void ShowCutting() => Skin = EPartView.CutCAM;

	public void ShowBending() => Skin = EPartView.BendCAM;
}
