namespace Flux;

/// <summary>Numbers of the Debug.Suspicious reports (the texts are in dev:suspicious.txt).</summary>
public static class SF
{
	public const int BadUid = 52;
}
