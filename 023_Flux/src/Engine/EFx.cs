namespace Flux;

/// <summary>Messages the engine writes with FX.Out.</summary>
public static class EFx
{
	public const string UnfoldingChanged = "The unfolding of the model has changed since it was saved.";
}
