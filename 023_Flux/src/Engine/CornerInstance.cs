namespace Flux;

/// <summary>
/// A corner of a cut contour picked in the flat view, with its corner treatment.
/// </summary>
public class CornerInstance
{
}
