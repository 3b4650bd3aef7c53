using System;
using System.IO;

namespace cftrumpl_clr
{
    /// <summary>
    /// Reads settings of MetaCAM .ina files: lines of the form key=value, optionally under [section] headers.
    /// </summary>
    internal class WindowsIni
    {
        /// <summary>
        /// Sets value to the text after '=' on the first line whose key equals key (case-insensitive, in any
        /// section), or to "" when the file or the key is not found.
        /// </summary>
        public void WindowsIniReadIna(string file, string key, ref string value)
        {
            value = "";
            if (!File.Exists(file))
                return;
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                if (string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    value = line.Substring(eq + 1).Trim();
                    return;
                }
            }
        }
    }
}
