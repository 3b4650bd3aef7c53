using System;
using System.IO;

namespace CodeSender.Cmd.CF
{
    /// <summary>
    /// String helpers for paths and names (the same helpers the job merger's Extension class has).
    /// </summary>
    public static class Extension
    {
        public static bool IsBlank(this string str) => string.IsNullOrEmpty(str);

        public static bool IsFile(this string path)
        {
            if (path.IsBlank()) return false;
            try { return File.Exists(path); } catch { return false; }
        }

        public static bool IsDir(this string path)
        {
            if (path.IsBlank()) return false;
            try { return Directory.Exists(path); } catch { return false; }
        }

        public static bool StartsWithIC(this string s, string sub)
            => s.StartsWith(sub, StringComparison.OrdinalIgnoreCase);
    }
}
