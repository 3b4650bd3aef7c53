namespace Flux;

/// <summary>The unloader library in the unloader: store, one folder per unloader id.</summary>
public static class Unloaders
{
	/// <summary>The unloader with this id, or null when the store has none.</summary>
	public static IUnloader Load(int id)
	{
		var file = $"unloader:{id}/unloader.curl";
		return BA.ExistsRead(file) ? AuCurl.Load(file) as IUnloader : null;
	}
}
