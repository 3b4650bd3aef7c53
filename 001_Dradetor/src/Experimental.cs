namespace Dradetor;

/// <summary>
/// Switches for experimental features, read from the [Experimental] section of Dradetor.ini as
/// <c>Name=1</c> lines. A missing key leaves the feature off.
/// </summary>
public static class Experimental
{
	static bool Get(string key) => BA.Ini["Experimental"].GetN(key) > 0;

	public static bool AutoSelectFirstItem => Get(nameof(AutoSelectFirstItem));
	public static bool EnableSingleThreadedNesting => Get(nameof(EnableSingleThreadedNesting));
	public static bool NoDrawingCache => Get(nameof(NoDrawingCache));
}
