namespace Flux;

/// <summary>Results of Pline.Contains: 1 inside, 0 on the outline, -1 outside.</summary>
public static class Hit
{
	public const int Inside = 1;
}
