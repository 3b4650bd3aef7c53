using System.Globalization;

namespace Dradetor.API.CAD;

/// <summary>
/// The typed read of a settings section: a key that is present sets the value from its invariant
/// text; a key that is missing or whose text doesn't convert leaves the value as it was.
/// </summary>
internal static class SettingsExtensions
{
  internal static bool TryGet<T>(this Dictionary<string, string> dict, string key, ref T value)
  {
    if(dict == null || !dict.TryGetValue(key, out var text) || text == null) return false;
    try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); return true; }
    catch(FormatException) { return false; }
  }
}
