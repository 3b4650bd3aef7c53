namespace Dradetor
{
    /// <summary>
    /// Reads and writes windows ".ini" files held in memory as lines (the command and response
    /// files of Flux, MetaCAM and Trek, and the INI files of sibling installs).
    /// </summary>
    public sealed class IniFile : IDisposable
    {
        public bool DelayedWrite; // if true, defer changes - must call flush.
        public readonly string Filename;
        private bool mWritePending;

        private readonly List<string> mLines;
        private int mnSecStart = -1;
        private string mSection = "";

        public IniFile(string fname, string section = "")
        {
            // With no readable file the content starts empty, and the file is only created when a
            // write happens.
            Filename = fname;
            mLines = File.Exists(fname) ? File.ReadAllLines(fname).ToList() : new List<string>();
            Section = section;
        }

        public IniFile(IEnumerable<string> text, string section = "")
        {
            Filename = "";
            mLines = text.ToList();
            Section = section;
        }

        public void Flush()
        {
            if (mWritePending && !string.IsNullOrEmpty(Filename))
            {
                File.WriteAllLines(Filename, mLines.ToArray());
                mWritePending = false;
            }
        }

        public void Dispose()
        {
            Flush();
        }

        /// <summary>The file's text as UTF-8 bytes, CR LF line ends.</summary>
        public byte[] ToRawData() => System.Text.Encoding.UTF8.GetBytes($"{string.Join("\r\n", mLines)}\r\n");

        /// <summary>
        /// The section later reads and writes use.
        /// </summary>
        public string Section
        {
            get => mSection;
            set
            {
                if (mSection != value || mnSecStart == -1)
                {
                    var head = $"[{mSection = value}]";
                    mnSecStart = mLines.FindIndex(a => a.StartsWith(head, StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        /// <summary>The file with the section selected.</summary>
        public IniFile this[string section]
        {
            get { Section = section; return this; }
        }

        /// <summary>
        /// Selects a section, returning whether it exists.
        /// </summary>
        public bool SetSection(string name)
        {
            Section = name;
            return mnSecStart != -1;
        }

        /// <summary>The keys and values of a section (comments and blank lines left out).</summary>
        public Dictionary<string, string> GetSection(string section)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int start = mLines.FindIndex(a => a.Trim().StartsWith($"[{section}]", StringComparison.OrdinalIgnoreCase));
            if (start < 0)
                return dict;
            for (int i = start + 1; i < mLines.Count; ++i)
            {
                var line = mLines[i].Trim();
                if (line.StartsWith("["))
                    break;
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line[0] == ';' || eq <= 0)
                    continue;
                dict[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return dict;
        }

        public string GetS(string key) => GetS(key, "");

        public string GetS(string key, string def)
        {
            if (mnSecStart == -1)
                return def;
            var fullKey = key.ToUpper() + "=";
            var fullKeySpace = key.ToUpper() + " =";
            for (int i = mnSecStart + 1; i < mLines.Count; ++i)
            {
                var line = mLines[i];
                if (line.StartsWith("["))
                    break;
                var caps = line.ToUpper();
                if (caps.StartsWith(fullKey) || caps.StartsWith(fullKeySpace))
                {
                    // The value starts after the first '='; anything after ';' or "//" is a comment.
                    var s = line.Substring(line.IndexOf('=') + 1);
                    var iComment = s.IndexOf(';');
                    if (iComment != -1)
                        s = s.Substring(0, iComment);
                    iComment = s.IndexOf("//", StringComparison.Ordinal);
                    if (iComment != -1)
                        s = s.Substring(0, iComment);
                    s = s.Trim();
                    if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
                        s = s.Substring(1, s.Length - 2);
                    return s;
                }
            }
            return def;
        }

        public int GetN(string key) => GetN(key, 0);

        public int GetN(string key, int def)
        {
            var s = GetS(key);
            if (int.TryParse(s, out int i))
                return i;
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(s.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out i))
                return i;
            return def;
        }

        public double GetD(string key, double def = 0)
            => double.TryParse(GetS(key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : def;

        public float GetF(string key) => (float)GetD(key);

        public float GetF(string key, double def) => (float)GetD(key, def);

        /// <summary>
        /// Writes key=value in the current section (creating it); a null value removes the key.
        /// Without DelayedWrite the file is saved at once.
        /// </summary>
        public IniFile Set(string key, object value)
        {
            if (value != null)
            {
                var v = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
                if (v != "" && v == GetS(key))
                    return this;
            }

            if (mnSecStart == -1)
            {
                if (value == null)
                    return this;
                if (mLines.Count > 0)
                    mLines.Add("");
                mnSecStart = mLines.Count;
                mLines.Add($"[{mSection}]");
            }

            var iLine = -1;
            var fullKey = key.ToUpper() + "=";
            var line = $"{key}={Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""}";
            int iKeyLine = mnSecStart;
            for (int i = mnSecStart + 1; i < mLines.Count; ++i)
            {
                var text = mLines[i].ToUpper();
                if (text.StartsWith("["))
                    break;
                if (text.StartsWith(fullKey))
                {
                    iLine = i;
                    break;
                }
                if (!string.IsNullOrWhiteSpace(text))
                    iKeyLine = i;
            }

            if (value == null)
            {
                if (iLine < 0)
                    return this;
                mLines.RemoveAt(iLine);
            }
            else if (iLine >= 0)
                mLines[iLine] = line;
            else
                mLines.Insert(iKeyLine + 1, line);

            if (DelayedWrite)
                mWritePending = true;
            else if (!string.IsNullOrEmpty(Filename))
            {
                File.WriteAllLines(Filename, mLines.ToArray());
                mWritePending = false;
            }
            return this;
        }
    }
}
