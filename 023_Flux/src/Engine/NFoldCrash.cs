namespace Flux;

/// <summary>
/// Crash detection of a panel-bender (fold) simulation.
/// </summary>
public class NFoldCrash
{
}
