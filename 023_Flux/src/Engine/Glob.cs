namespace Flux;

/// <summary>
/// The option panel shown for the current selection; Current is null while none is open.
/// </summary>
public class Glob
{
	public static Glob Current { get; set; }
}
