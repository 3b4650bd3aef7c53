namespace Flux;

/// <summary>
/// A single cell in the simulation grid, identified by its row.
/// </summary>
public interface DorlaNiaCell
{
	ESRow Name { get; }
	int Severity { get; }
	string Icon { get; }
	object Tooltip { get; }         // whatever the tooltip should be
	void OnClick();
}
