namespace Flux;

/// <summary>
/// The tool turret of a punch machine: stations and the tools mounted in them.
/// </summary>
public class PTurret
{
}
