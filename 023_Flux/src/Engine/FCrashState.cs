namespace Flux;

/// <summary>
/// The crash-test state a FoldTech keeps across its fold steps.
/// </summary>
public class FCrashState
{
}
