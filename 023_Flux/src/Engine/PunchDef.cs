namespace Flux;

/// <summary>
/// The punching head definition of a cut machine.
/// </summary>
public class PunchDef
{
}
