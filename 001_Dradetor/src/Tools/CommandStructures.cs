/*
 * Supports command-line tools: an exception that carries a CmdCode, tests on that code, parsing of
 * -key=value arguments, typed lookup of parsed values, and normalising of file extensions.
 */
namespace Dradetor.Tools;
class CmdException : Exception {
	public CmdException(CmdCode code) { Code = code; }
	public CmdException(CmdCode code, string message) : base(message) { Code = code; }
	public CmdCode Code { get; private set; }
}
static class CmdExtensions {
	public static bool OK(this CmdCode code) => code == CmdCode.Success;
	/// <summary>
	/// This relies on enum order: every code from ApplicationNotInstalled to
	/// DriverConnectionFailure, both included, counts as not available.
	/// </summary>
	public static bool AppNotAvailable(this CmdCode cmd) => cmd is >= CmdCode.ApplicationNotInstalled and <= CmdCode.DriverConnectionFailure;
	public static int ToInt(this CmdCode code) => (int)code;
	/// <summary>
	/// The loop runs backwards so RemoveAt does not shift entries still to be visited. Consumed
	/// arguments are removed, so only positional ones stay in the list. Only the text between the
	/// first and second '=' is kept, so -a=b=c gives a→b. When a key repeats, the earlier argument
	/// wins.
	/// </summary>
	public static Dictionary<string, string> ParseArgs(this List<string> args) {
		Dictionary<string, string> ret = [];
		for (var i = args.Count - 1; i >= 0; i--) {
			var arg = args[i];
			if (arg[0] == '-') {
				arg = arg.TrimStart('-');
				var parts = arg.Split('=');
				if (parts.Length >= 2) {
					args.RemoveAt(i);
					ret[parts[0].Trim()] = parts[1].Trim();
				}
			}
		}
		return ret;
	}
	public static bool TryGet<T>(this Dictionary<string, string> dict, string key, out T val, T defVal) {
		val = defVal;
		if (dict?.TryGetValue(key, out string? v) == true) {
			// A value that cannot be converted throws from Convert.ChangeType instead of returning
			// false.
			val = (T)Convert.ChangeType(v, typeof(T));
			return true;
		}
		return false;
	}

	/// <summary>
	/// null gives an empty string. The text is trimmed and a dot is added when missing, so " nc "
	/// becomes .nc and .nc stays unchanged.
	/// </summary>
	public static string CleanExtension(this string ext) {
		if (ext == null) return "";
		ext = ext.Trim();
		if (ext.Length == 0) return ext;
		if (ext[0] != '.') return "." + ext;
		return ext;
	}
}
