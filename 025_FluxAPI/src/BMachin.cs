namespace Flux.API;

/// <summary>
/// Names of the bend-cell program that PlatformBendWriter reads unqualified.
/// </summary>
internal static class BMachin
{
}
