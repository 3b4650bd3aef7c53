namespace Flux;

/// <summary>
/// One fold-tooling operation candidate: the bend flexes a tool set can fold on one grip side.
/// </summary>
public class FTOp
{
}
