namespace Flux;

/// <summary>
/// The option panel shown for the current selection; Current is null while none is open.
/// </summary>
public class Glob
{
	public static Glob Current { get; set; }
	/// <summary>The option panel shown as a tooltip; null while none is shown.</summary>
	public static Glob ToolTipSrc { get; set; }
}
