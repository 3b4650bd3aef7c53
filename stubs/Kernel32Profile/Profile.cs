// Stands in for the INI profile functions of Windows' kernel32 (GetPrivateProfileString,
// GetPrivateProfileSection, WritePrivateProfileString) where they are missing (Mono on Linux).
// Same arguments and results as the Windows functions; the file is read and written as text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Kernel32
{
    public static class Profile
    {
        private static readonly object sLock = new object();

        /// <summary>
        /// Copies the value of key in section (trimmed, surrounding quotes removed) into ret, at most
        /// size - 1 characters, and returns the number copied; when the file, section or key is
        /// missing, def is copied instead.
        /// </summary>
        public static uint GetPrivateProfileString(string section, string key, string def, StringBuilder ret, uint size, string file)
        {
            string value = def ?? "";
            lock (sLock)
            {
                var lines = Read(file);
                int sec = FindSection(lines, section);
                if (sec >= 0)
                {
                    int k = FindKey(lines, sec, key);
                    if (k >= 0)
                        value = ValueOf(lines[k]);
                }
            }
            value = value.Trim();
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
                value = value.Substring(1, value.Length - 2);
            if (size == 0)
                return 0;
            if (value.Length > size - 1)
                value = value.Substring(0, (int)size - 1);
            ret.Clear();
            ret.Append(value);
            return (uint)value.Length;
        }

        /// <summary>
        /// Writes the "key=value" lines of section into the buffer as UTF-16 strings, each ended by
        /// a zero, the list ended by another zero; returns the characters written without the last
        /// zero (0 when the section is missing or empty).
        /// </summary>
        public static uint GetPrivateProfileSection(string section, IntPtr buf, uint size, string file)
        {
            var entries = new List<string>();
            lock (sLock)
            {
                var lines = Read(file);
                int sec = FindSection(lines, section);
                if (sec >= 0)
                {
                    for (int i = sec + 1; i < lines.Count && !IsSection(lines[i]); i++)
                    {
                        var t = lines[i].Trim();
                        if (t.Length == 0 || t[0] == ';')
                            continue;
                        int eq = t.IndexOf('=');
                        entries.Add(eq < 0 ? t : t.Substring(0, eq).Trim() + "=" + t.Substring(eq + 1).Trim());
                    }
                }
            }
            if (size < 2)
                return 0;
            var sb = new StringBuilder();
            foreach (var e in entries)
            {
                if (sb.Length + e.Length + 2 > size)
                    break;
                sb.Append(e).Append('\0');
            }
            var chars = sb.ToString();
            var data = new char[chars.Length + 1];
            chars.CopyTo(0, data, 0, chars.Length);
            Marshal.Copy(data, 0, buf, data.Length);
            return (uint)chars.Length;
        }

        /// <summary>
        /// Sets key in section to value, creating the file and section as needed; a null value
        /// removes the key, a null key removes the whole section.
        /// </summary>
        public static bool WritePrivateProfileString(string section, string key, string value, string file)
        {
            if (section == null || file == null)
                return false;
            lock (sLock)
            {
                var lines = Read(file);
                int sec = FindSection(lines, section);
                if (key == null)
                {
                    if (sec < 0)
                        return true;
                    int end = sec + 1;
                    while (end < lines.Count && !IsSection(lines[end]))
                        end++;
                    lines.RemoveRange(sec, end - sec);
                }
                else if (value == null)
                {
                    if (sec < 0)
                        return true;
                    int k = FindKey(lines, sec, key);
                    if (k < 0)
                        return true;
                    lines.RemoveAt(k);
                }
                else
                {
                    if (sec < 0)
                    {
                        if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0)
                            lines.Add("");
                        lines.Add("[" + section + "]");
                        sec = lines.Count - 1;
                    }
                    int k = FindKey(lines, sec, key);
                    if (k >= 0)
                        lines[k] = key + "=" + value;
                    else
                    {
                        int last = sec;
                        for (int i = sec + 1; i < lines.Count && !IsSection(lines[i]); i++)
                        {
                            if (lines[i].Trim().Length > 0)
                                last = i;
                        }
                        lines.Insert(last + 1, key + "=" + value);
                    }
                }
                try
                {
                    var dir = Path.GetDirectoryName(Path.GetFullPath(file));
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);
                    File.WriteAllLines(file, lines);
                    return true;
                }
                catch (IOException) { return false; }
                catch (UnauthorizedAccessException) { return false; }
            }
        }

        private static List<string> Read(string file)
        {
            try
            {
                if (file != null && File.Exists(file))
                    return new List<string>(File.ReadAllLines(file));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return new List<string>();
        }

        private static bool IsSection(string line)
        {
            var t = line.TrimStart();
            return t.StartsWith("[") && t.IndexOf(']') > 0;
        }

        private static int FindSection(List<string> lines, string section)
        {
            if (section == null)
                return -1;
            for (int i = 0; i < lines.Count; i++)
            {
                if (!IsSection(lines[i]))
                    continue;
                var t = lines[i].Trim();
                var name = t.Substring(1, t.IndexOf(']') - 1).Trim();
                if (string.Equals(name, section.Trim(), StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        private static int FindKey(List<string> lines, int sec, string key)
        {
            for (int i = sec + 1; i < lines.Count && !IsSection(lines[i]); i++)
            {
                var t = lines[i].Trim();
                if (t.Length == 0 || t[0] == ';')
                    continue;
                int eq = t.IndexOf('=');
                if (eq > 0 && string.Equals(t.Substring(0, eq).Trim(), key.Trim(), StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        private static string ValueOf(string line)
        {
            int eq = line.IndexOf('=');
            return eq < 0 ? "" : line.Substring(eq + 1);
        }
    }
}
