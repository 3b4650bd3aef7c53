/*
 * String and path helpers where blank means null, empty or whitespace only; IsFile and IsDir
 * return false for a blank path without touching the file system.
 */
using System.IO;

namespace Creo.Cmd;

static class Extension
{
    public static bool EndsWithIC(this string str, string value)
    {
        return str.EndsWith(value, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsBlank(this string? str)
    {
        return string.IsNullOrWhiteSpace(str);
    }

    public static bool IsFile(this string? path)
    {
        if (path.IsBlank()) return false;
        return File.Exists(path);
    }

    public static bool IsDir(this string? path)
    {
        if (path.IsBlank()) return false;
        return Directory.Exists(path);
    }
}
