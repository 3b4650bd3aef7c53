/*
 * Small helpers for the command tool: CmdCode tests and conversion, splitting "-key=value" options
 * out of the argument list, typed lookup in the resulting dictionary, and normalising a file
 * extension to a leading-dot form.
 */
using System;
using System.Collections.Generic;

namespace Dradetor.Tools;

internal static class CmdExtensions
{
    public static bool OK(this CmdCode code)
    {
        return code == CmdCode.Success;
    }
    public static bool AppNotAvailable(this CmdCode cmd)
    {
        // The inclusive range depends on enum order: it covers ApplicationNotInstalled,
        // NoAPILicense, UnsupportedAPIVersion, ApplicationInstalledButConnectionFailed and
        // DriverConnectionFailure, so reordering CmdCode changes the result.
        return cmd >= CmdCode.ApplicationNotInstalled && cmd <= CmdCode.DriverConnectionFailure;
    }
    public static int ToInt(this CmdCode code)
    {
        return (int)code;
    }
    /// <summary>
    /// 將格式 -m1=v1 -m2=v2 -ma=va 的命令參數轉換成字典
    /// </summary>
    /// <param name="args">命令列參數</param>
    /// <returns>字典</returns>
    public static Dictionary<string, string> ParseArgs(this List<string> args)
    {
        var dict = new Dictionary<string, string>();
        // Walking backwards lets RemoveAt(i) drop matched options without shifting unvisited
        // items; later duplicates are seen first, so the earliest one wins, e.g.
        // ["cmd.ini","-A=1","-A=2"] gives A=1 and leaves ["cmd.ini"].
        for (int i = args.Count - 1; i >= 0; i--)
        {
            var item = args[i];
            if (item[0] != '-')
                continue;
            item = item.TrimStart('-');
            // Only the text between the first and second '=' becomes the value; "-k=a=b" stores
            // k=a.
            var t = item.Split('=');

            if (t.Length < 2) 
                continue;

            args.RemoveAt(i);
            dict[t[0].Trim()] = t[1].Trim();
        }
        return dict;
    }
    public static bool TryGet<T>(this Dictionary<string, string> dict, string key, out T val, T defVal)
    {
        val = defVal;
        if (dict?.TryGetValue(key, out string? strVal) == true)
        {
            // Convert.ChangeType throws when the text cannot be converted to T.
            val = (T)Convert.ChangeType(strVal, typeof(T));
            return true;
        }
        return false;
    }
    public static string CleanExtension(this string ext)
    {
        if(ext == null)
            return "";
        ext = ext.Trim();
        if (ext.Length == 0)
            return ext;
        // "txt" and " .txt " both become ".txt"; null or blank input gives "".
        return ext[0] != '.' ? "." + ext : ext;
    }
}
