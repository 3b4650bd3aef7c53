using System;
using System.Collections.Generic;

namespace Dradetor.Tools;

/// <summary>
/// Extensions for common classes
/// </summary>
internal static class CmdExtensions
{
    public static bool OK(this CmdCode code) => code == CmdCode.Success;
    /// <summary>
    /// Codes 8 through 12 inclusive count as the application being unreachable; renumbering CmdCode
    /// shifts this range.
    /// </summary>
    public static bool AppNotAvailable(this CmdCode cmd) => (int)cmd >= 8 && (int)cmd <= 12;
    public static int ToInt(this CmdCode code) => (int)code;

    /// <summary>
    /// Parses any new format arguments
    /// </summary>
    /// <returns>Any arguments in new format</returns>
    public static Dictionary<string, string?> ParseArgs(this List<string> args)
    {
        var newArgs = new Dictionary<string, string?>();
        // Walks backwards so RemoveAt does not shift the indexes still to be visited.
        for (int i = args.Count - 1; i >= 0; i--)
        {
            var arg = args[i];
            if (arg.Length > 0 && arg[0] == '-')
            {
                arg = arg.TrimStart('-');
                // Only the text between the first and second '=' is kept, so "-a=b=c" yields "b".
                var keyVal = arg.Split('=');
                if (keyVal.Length >= 2)
                {
                    // Consumed arguments are removed from the caller's list; a dash argument
                    // without '=' stays put.
                    args.RemoveAt(i);
                    // A repeated key keeps the earliest occurrence, since the scan runs from the
                    // end.
                    newArgs[keyVal[0].Trim()] = keyVal[1].Trim();
                }
            }
        }
        return newArgs;
    }

    /// <summary>
    /// Tries to get a value for a method argument
    /// </summary>
    /// <typeparam name="T">Type of the field</typeparam>
    /// <param name="dict">Args dictionary</param>
    /// <param name="key">Key to search</param>
    /// <param name="val">Value to store result in</param>
    /// <param name="defVal">Default value if the field does not exist</param>
    /// <returns>Success</returns>
    public static bool TryGet<T>(this Dictionary<string, string?>? dict, string key, out T val, T defVal)
    {
        val = defVal;
        if (dict?.TryGetValue(key, out string? str) == true)
        {
            // Convert.ChangeType throws on text that cannot convert to T, and a null value gives
            // null for reference types.
            val = (T)Convert.ChangeType(str, typeof(T));
            return true;
        }
        return false;
    }

    public static string CleanExtension(this string ext)
    {
        if (ext == null)
            return "";
        ext = ext.Trim();
        if (ext.Length == 0)
            return ext;
        // "prt" becomes ".prt"; ".prt" and an empty string come back unchanged.
        return ext[0] == '.' ? ext : '.' + ext;
    }
}
