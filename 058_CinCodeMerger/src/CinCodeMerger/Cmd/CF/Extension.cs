/*
 * String helpers: null or empty counts as blank, file and directory checks return plain booleans,
 * and comparisons are ordinal and ignore case.
 */
namespace CinCodeMerger.Cmd.CF;

public static class Extension
{
	
	public static bool IsBlank(this string str) => string.IsNullOrEmpty(str);

	public static bool IsFile(this string path) {
		if (path.IsBlank()) return false;
		// Any exception from the existence check yields false.
		try { return File.Exists(path); } catch { return false; }
	}

	public static bool IsDir(this string path) {
		if (path.IsBlank()) return false;
		try { return Directory.Exists(path); } catch { return false; }
	}
	
	public static bool StartsWithIC(this string s, string sub)
		=> s.StartsWith(sub, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Two nulls compare equal, and a null receiver returns false for non-null text.
	/// </summary>
	public static bool EqualsIC(this string s, string other)
		=> s is not null
		? s.Equals(other, StringComparison.OrdinalIgnoreCase)
		: other is null;

}
