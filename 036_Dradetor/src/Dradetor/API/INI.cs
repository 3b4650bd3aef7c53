/*
 * Reads and writes INI-style key/value data through one facade that delegates to either a Windows
 * profile-file backend or an in-memory list of lines. The facade holds a single backend, and the
 * backend keeps the current section. The indexer and SetSection change that section on the shared
 * backend and return the same object, so every later GetS/GetN/Set call targets it until it is
 * switched again. Typed getters parse the string result and fall back to a default. File-backend
 * writes go straight to disk through kernel32, while the memory backend only edits its line list.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Dradetor.API
{
    public sealed class INI
    {
        private INI.Ini mIni;

        public INI(string filename)
            : this(filename, "")
        {
        }

        public INI(string filename, string section)
        {
            this.mIni = new INI.FileIni(filename, section);
        }

        /// <summary>
        /// With the default empty section, MemIni keeps mnSecStart at -1, so reads return their
        /// defaults until another section is chosen.
        /// </summary>
        public INI(IEnumerable<string> text, string section = "")
        {
            this.mIni = new INI.MemIni(text, section);
        }

        public string Filename => this.mIni.Filename;

        /// <summary>
        /// Changes the section on the shared backend rather than on a copy, so ini["A"].GetS(...)
        /// leaves "A" selected for every following call.
        /// </summary>
        public INI this[string sect]
        {
            get
            {
                this.mIni.Section = sect;
                return this;
            }
        }

        public string Section
        {
            get => this.mIni.Section;
            set => this.mIni.Section = value;
        }

        public INI SetSection(string section)
        {
            this.mIni.Section = section;
            return this;
        }

        /// <summary>
        /// Passes "" as the default, so a missing key gives "" rather than null.
        /// </summary>
        public string GetS(string key) => this.mIni.GetS(key, "");

        public string GetS(string key, string def) => this.mIni.GetS(key, def);

        public Dictionary<string, string> GetSection(string section) => this.mIni.GetSection(section);

        /// <summary>
        /// Decimal is tried first, then a "0x"-prefixed hex form: "42" gives 42, "0x1F" gives 31,
        /// and "abc" or "" gives def. HexNumber parsing reads the digits as a 32-bit pattern, so
        /// "0xFFFFFFFF" gives -1.
        /// </summary>
        public int GetN(string key, int def)
        {
            string s = this.GetS(key);
            int result;
            if (int.TryParse(s, out result))
                return result;
            return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && int.TryParse(s.AsSpan(2), System.Globalization.NumberStyles.HexNumber, null, out result) ? result : def;
        }

        public int GetN(string key) => this.GetN(key, 0);

        public double GetD(string key, double def)
        {
            double result;
            // Uses invariant culture with thousands separators allowed, so "1,234.5" gives 1234.5
            // on any machine locale; unparsable text gives def.
            return double.TryParse(this.GetS(key), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result) ? result : def;
        }

        public double GetD(string key) => this.GetD(key, 0.0);

        public float GetF(string key, float def)
        {
            float result;
            return float.TryParse(this.GetS(key), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result) ? result : def;
        }

        public float GetF(string key) => this.GetF(key, 0.0f);

        public INI Set(string key, object value)
        {
            this.mIni.Set(key, value);
            return this;
        }

        /// <summary>
        /// A missing resource yields no lines, giving an empty in-memory INI whose reads all return
        /// defaults.
        /// </summary>
        public static INI FromResource(string resourceKey) => new INI(INI.Load(resourceKey), "");

        /// <summary>
        /// Runs as an iterator: the stream opens only when enumeration starts and the reader is
        /// disposed when it ends. MemIni's ToList drains it during construction.
        /// </summary>
        private static IEnumerable<string> Load(string resKey)
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resKey);
            if (stream == null)
                yield break;
            using (StreamReader reader = new StreamReader(stream))
            {
                string str;
                while ((str = reader.ReadLine()) != null)
                    yield return str;
            }
        }

        /// <summary>
        /// Windows-only backend over the profile API. Each call reads or writes the file directly,
        /// so no values are cached between calls.
        /// </summary>
        private sealed class FileIni : INI.Ini
        {
            private const uint BufLen = 1048576;
            private const string KERNEL32 = "kernel32.dll";
            private StringBuilder mStr = new StringBuilder(256);
            private string mSection = "";

            public FileIni(string filename)
                : this(filename, "")
            {
            }

            public FileIni(string filename, string section)
            {
                this.Filename = filename;
                this.Section = section;
            }

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            public static extern uint GetPrivateProfileSection(
              string section,
              IntPtr pstr,
              uint nSize,
              string file);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            public static extern int GetPrivateProfileString(
              string section,
              string key,
              string def,
              StringBuilder retVal,
              int size,
              string file);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            public static extern bool WritePrivateProfileString(
              string section,
              string key,
              string val,
              string file);

            public string Filename { get; }

            public string Section
            {
                get => this.mSection;
                set => this.mSection = value;
            }

            public string GetS(string key, string def)
            {
                this.mStr.Clear();
                // A size of 255 caps values at 254 characters plus the terminator. The API returns
                // the count of characters copied, so a key that exists with an empty value also
                // yields def rather than "".
                return 0 < INI.FileIni.GetPrivateProfileString(this.Section, key, def, this.mStr, (int)byte.MaxValue, this.Filename) ? this.mStr.ToString() : def;
            }

            public Dictionary<string, string> GetSection(string section)
            {
                // Reserves room for BufLen UTF-16 characters, hence the doubled byte size. The
                // buffer is freed in finally even if parsing throws.
                IntPtr pStr = Marshal.AllocCoTaskMem((int)BufLen * 2);
                try
                {
                    Dictionary<string, string> values = new Dictionary<string, string>();
                    // A section longer than 1,048,576 chars comes back truncated.
                    uint nLen = INI.FileIni.GetPrivateProfileSection(section, pStr, BufLen, this.Filename);
                    // A missing or empty section returns an empty dictionary.
                    if (nLen == 0U)
                        return values;
                    // pos counts bytes. The API packs null-terminated "key=value" strings back to
                    // back, so each step skips one string plus its terminator at two bytes per
                    // character. Example: "a=1\0b=2\0" gives nLen 8, and pos runs 0, 8, 16,
                    // stopping at 16.
                    long pos = 0;
                    do
                    {
                        string s = Marshal.PtrToStringUni(pStr + (int)pos) ?? string.Empty;
                        string[] pair = s.Split('=', 2);
                        // Lines with no '=' are dropped; a value may itself contain '='.
                        if (pair.Length == 2)
                            values[pair[0]] = pair[1];
                        pos += 2 * (s.Length + 1);
                    }
                    while (pos < 2U * nLen);
                    return values;
                }
                finally
                {
                    Marshal.FreeCoTaskMem(pStr);
                }
            }

            public void Set(string key, object value)
            {
                // A null value is written as empty, so the key stays in the file with nothing
                // after '='.
                string s = value != null ? value.ToString() : null;
                INI.FileIni.WritePrivateProfileString(this.Section, key, s ?? "", this.Filename);
            }
        }

        /// <summary>
        /// In-memory backend over a list of lines. mnSecStart caches the index of the current
        /// section's header line, or -1 when that header is absent.
        /// </summary>
        private sealed class MemIni : INI.Ini
        {
            private List<string> mLines;
            private int mnSecStart = -1;
            private string mSection = "";

            public MemIni(IEnumerable<string> text, string section = "")
            {
                this.mLines = text.ToList<string>();
                this.Section = section;
            }

            public string Filename => "";

            public string Section
            {
                get => this.mSection;
                set
                {
                    // Rescans only when the name changes. The header must begin the line and is
                    // matched without case, so "[Header]" is found for "header" but an indented
                    // header is not.
                    if (!(this.mSection != value))
                        return;
                    string head = "[" + (this.mSection = value) + "]";
                    this.mnSecStart = this.mLines.FindIndex((Predicate<string>)(a => a.StartsWith(head, StringComparison.OrdinalIgnoreCase)));
                }
            }

            public string GetS(string key, string def)
            {
                // Strips one pair of matching single or double quotes: 'abc' becomes abc, while
                // "abc' stays as it is.
                string Unquote(string s)
                {
                    if (s.Length >= 2)
                    {
                        char ch = s[0];
                        char c = s[s.Length - 1];
                        if ((int)ch == (int)c && (ch == '"' || ch == '\''))
                            return s[1..^1];
                    }

                    return s;
                }

                // With no section header found, every lookup returns def.
                if (this.mnSecStart != -1)
                {
                    // A key matches as an upper-cased prefix of the line that includes '=', so
                    // "Name=x" matches key "name" but "Name = x" does not. The scan stops at the
                    // next line starting with '['.
                    key = key.ToUpper() + "=";
                    for (int index = this.mnSecStart + 1; index < this.mLines.Count; ++index)
                    {
                        string str = this.mLines[index];
                        if (str.StartsWith('['))
                            break;
                        if (str.StartsWith(key, StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Example: for the line Name='abc' ; note, the value is cut at ';',
                            // trimmed to 'abc', then unquoted to abc.
                            string s = str[key.Length..^0];
                            int nComment = s.IndexOf(';');
                            if (nComment != -1)
                                s = s.Substring(0, nComment);
                            return Unquote(s.Trim());
                        }
                    }
                }

                return def;
            }

            public Dictionary<string, string> GetSection(string section)
            {
                Dictionary<string, string> values = new Dictionary<string, string>();
                // The section is switched temporarily to reuse the header lookup and restored in
                // finally, so the caller's selection survives even an exception.
                string savedSection = this.Section;
                try
                {
                    this.Section = section;
                    for (int index = this.mnSecStart + 1; index < this.mLines.Count; ++index)
                    {
                        // Lines are trimmed and ';' lines are skipped. Names keep any spaces
                        // before '=', and only double quotes are stripped, unlike GetS.
                        string line = this.mLines[index].Trim();
                        if (!line.StartsWith("["))
                        {
                            if (!line.StartsWith(";"))
                            {
                                int length = line.IndexOf('=');
                                if (length != -1)
                                {
                                    string name = line.Substring(0, length);
                                    string rest = line.Length >= length + 1 ? line.Substring(length + 1) : "";
                                    string val = rest.Trim();
                                    if (val.StartsWith("\"") && val.EndsWith("\"") && val.Length >= 2)
                                        val = val.Substring(1, val.Length - 2).Trim();

                                    values[name] = val;
                                }
                            }
                        }
                        else
                            break;
                    }
                }
                finally
                {
                    this.Section = savedSection;
                }

                return values;
            }

            /// <summary>
            /// Writes key=value into the current section, appending the section if its header is
            /// missing. A null value removes the key's line.
            /// </summary>
            public void Set(string key, object value)
            {
                if (value != null)
                {
                    string s = value != null ? value.ToString() : null;
                    if (s == null)
                        s = "";
                    // A non-empty value equal to the stored one leaves the lines untouched; an
                    // empty value always goes on to the write.
                    string current = this.GetS(key, "");
                    if (s != "" && s == current)
                        return;
                }

                if (this.mnSecStart == -1)
                {
                    // A blank line separates the new header from existing content, and mnSecStart
                    // is pointed at the header just added.
                    if (this.mLines.Count > 0)
                        this.mLines.Add("");
                    this.mnSecStart = this.mLines.Count;
                    this.mLines.Add("[" + this.mSection + "]");
                }

                int index = -1;
                string keyEq = key.ToUpper() + "=";
                string entry = key + "=" + (value ?? "").ToString();
                // Tracks the last non-blank line so that a new entry lands right after the
                // existing keys, ahead of any trailing blank lines before the next section.
                int lastNonblank = this.mnSecStart;
                for (int i = this.mnSecStart + 1; i < this.mLines.Count; ++i)
                {
                    string upper = this.mLines[i].ToUpper();
                    if (upper.StartsWith("["))
                        break;
                    if (upper.StartsWith(keyEq))
                    {
                        this.mLines[i] = entry;
                        index = i;
                        break;
                    }

                    if (!string.IsNullOrWhiteSpace(upper))
                        lastNonblank = i;
                }

                // This is true in two cases: a null value with an existing line removes that line,
                // and a non-null value with no existing line inserts one. A non-null value with an
                // existing line was already replaced in the loop, and null with no line does
                // nothing.
                if (value == null == (index >= 0))
                {
                    if (value == null)
                        this.mLines.RemoveAt(index);
                    else
                        this.mLines.Insert(lastNonblank + 1, entry);
                }
            }
        }

        private interface Ini
        {
            string Filename { get; }

            string Section { get; set; }

            string GetS(string key, string def);

            Dictionary<string, string> GetSection(string section);

            void Set(string key, object value);
        }
    }
}
