/*
 * Keeps an INI-style text file in memory as a list of lines and answers keyed lookups within a
 * current section. The Section setter, FindSection or the indexer selects that section by storing
 * its header's line index in mnSecStart. Every Get method goes through GetS, which scans from just
 * after that header to the next one, and the typed getters parse its text. Set edits the list in
 * place, adding the section header or key line when absent, and either writes the file at once or,
 * with DelayedWrite, marks a pending write that Flush or Dispose performs. Instances built from
 * text have no filename and never write.
 */
using System.Diagnostics.CodeAnalysis;

namespace Flux
{
    // Support for reading and writing windows ".ini" files.
    public sealed class IniFile : IDisposable
    {
        /// <summary>
        /// When true, Set only marks mWritePending, so the file is written on Flush or Dispose;
        /// otherwise each change is saved as soon as it is made.
        /// </summary>
        public bool DelayedWrite; // if true, defer changes - must call flush.
        public readonly string Filename;
        private bool mWritePending;

        // content as list of strings (lines)
        private readonly List<string> mLines;
        /// <summary>
        /// Index in mLines of the current section's header, or -1 when it was not found or no
        /// section is set; lookups start at the line after it, so -1 means starting at the top.
        /// </summary>
        private int mnSecStart = -1;
        private string mSection = "";

        /// <summary>
        /// Section is assigned after mLines is filled because its setter searches the lines; since
        /// mSection starts empty, passing "" skips the search and leaves mnSecStart at -1. If
        /// BA.OpenRead gives null the instance starts with no lines.
        /// </summary>
        public IniFile(string fname, string section = "")
        {
            var s = BA.OpenRead(Filename = fname);
            mLines = s is not null ? s.ReadAllLines() : new();
            Section = section;
        }

        public IniFile([NotNull] IEnumerable<string> text, string section = "")
        {
            Filename = "";
            mLines = text.ToList();
            Section = section;
        }

        // write changes if required
        public void Flush()
        {
            // Nothing is written unless a change is pending and a file name exists, so instances
            // built from text stay in memory.
            if (mWritePending && !Filename.IsBlank())
            {
                File.WriteAllLines(Filename, mLines.ToArray());
                mWritePending = false;
            }
        }

        // This just mops up by calling Flush()
        public void Dispose()
        {
            Flush();
        }

        // Set section for subsequent GetBlah() operations
        public string Section
        {
            get => mSection;

            set
            {
                // The header is searched only when the name changes, using a StartsWithIC prefix
                // test on "[name]", so text after the closing bracket on the header line does not
                // stop a match.
                if (mSection != value)
                {
                    var head = $"[{mSection = value}]";
                    mnSecStart = mLines.FindIndex(a => a.StartsWithIC(head));
                }
            }
        }

        // Select an IniFile section, returning whether it exists
        public bool SetSection(string name)
        {
            // Returns false when no header matches; the name is still kept, so a later Set creates
            // that section.
            Section = name;
            return mnSecStart != -1;
        }

        /// <summary>
        /// Lists the text between the leading '[' and the first ']' of each line that begins with
        /// '['.
        /// </summary>
        public List<string> Sections => [.. from c in mLines where c.StartsWith("[") 
                                          select c.Substring(1, c.Index("]") - 1)];

        // Set current section by name
        public IniFile this[string section]
        {
            // Allows chaining such as ini["Display"].GetN("Width"); the selection stays in place
            // for later calls.
            get { Section = section; return this; }
        }

        // Find the section from a key/value pair
        public bool FindSection(string key, string value)
        {
            // Visits each header in order, selecting it directly through mnSecStart and mSection,
            // and returns true at the first one whose key reads as value; when none matches, the
            // last header visited stays selected.
            for (var i = 0; i < mLines.Count; ++i)
            {
                var line = mLines[i];
                if (line.StartsWith("["))
                {
                    var iS2 = line.IndexOf(']');
                    mnSecStart = i;
                    mSection = line.Substring(1, iS2 - 1);
                    if (GetS(key).EqualsIC(value))
                        return true;
                }
            }
            return false;
        }

        public bool GetB(string key)
        {
            var s = GetS(key);
            // True for the text TRUE (via EqualsIC) or when ToInt gives more than zero, false
            // otherwise.
            return s.EqualsIC("TRUE") || s.ToInt() > 0;
        }

        public bool GetB(string key, bool defValue)
        {
            // The default is passed as "1" or "0", so a missing key goes through the same test and
            // returns defValue.
            var s = GetS(key, defValue ? "1" : "0");
            return s.EqualsIC("TRUE") || s.ToInt() > 0;
        }

        // Get string by key
        public string GetS(string key)
        { return GetS(key, ""); }

        // Get string by key
        public string GetS(string key, string def)
        {
            // No section ("") reads the keys above the first header, as GetSectionText does.
            if (mnSecStart != -1 || mSection.Length == 0)
            {
                // Both "KEY=" and "KEY =" forms match after upper-casing, so key case does not
                // matter; only a single space before '=' is accepted.
                var fullKey = key.ToUpper() + "=";
                var fullKeySpace = key.ToUpper() + " =";
                for (int i = mnSecStart + 1; i < mLines.Count; ++i)
                {
                    var line = mLines[i];
                    if (line.StartsWith("["))
                        break;
                    var Caps = line.ToUpper();
                    if (Caps.StartsWith(fullKey) || Caps.StartsWith(fullKeySpace))
                    {
                        // Example: the line "Width = 12 ; px // note" gives " 12 ; px // note",
                        // then " 12 " after cutting at ';', then "12" after Trim and Unquote.
                        var s = line[(line.IndexOf('=') + 1)..];
                        var iComment = s.IndexOf(';'); // drop anything after ';'
                        if (iComment != -1)
                            s = s[..iComment];
                        iComment = s.Index("//"); // drop anything after "//"
                        if (iComment != -1)
                            s = s[..iComment];
                        return s.Trim().Unquote();
                    }
                }
            }
            return def;
        }

        // Get a section with no subsections
        List<string> GetSectionText(string section)
        {
            var text = new List<string>();
            // The previous section is restored in finally, so GetSection leaves mnSecStart and
            // mSection as they were, even if a step throws.
            var oldSection = Section;
            try
            {
                Section = section;
                for (int i = mnSecStart + 1; i < mLines.Count; ++i)
                {
                    var line = mLines[i].Trim();
                    if (line.StartsWith("["))
                        break;
                    // Lines are trimmed first, and lines starting with ';' or blank lines are left
                    // out.
                    if (!line.StartsWith(";") && !line.IsBlank())
                        text.Add(line);
                }
            }
            finally
            {
                Section = oldSection;
            }
            return text;
        }

        public void DeleteSection(string section)
        {
            // Removes the header and every line after it up to the next header or the end of the
            // list; nothing happens when the section is absent.
            Section = section;
            if (mnSecStart != -1)
            {
                var start = mnSecStart;
                var end = mLines.Count;
                for (int i = start + 1; i < mLines.Count; ++i)
                {
                    var line = mLines[i].Trim();
                    if (line.StartsWith("["))
                    {
                        // End is set at the next header and RemoveRange removes end - start
                        // lines, so every line up to that header is removed.
                        end = i;
                        break;
                    }
                }
                mLines.RemoveRange(start, end - start);
                // Unlike Set, a delete always marks a pending write, and then flushes at once
                // unless DelayedWrite is set.
                mWritePending = true;
                if (!DelayedWrite)
                    Flush();
                mSection = "";
            }

        }

        // Get a whole section as string value pairs
        public Dictionary<string, string> GetSection(string section)
        {
            var e = new Dictionary<string, string>();
            foreach (var c in GetSectionText(section))
            {
                int i = c.IndexOf('=');
                if (i != -1)
                {
                    var name = c[..i];
                    // A line such as Name = "a b" gives the key "Name " with its trailing space
                    // kept, and the value a b with the quotes and inner padding dropped.
                    var s = c.Length < i + 1 ? "" : c[(i + 1)..];
                    s = s.Trim();
                    if (s.StartsWith("\"") && s.EndsWith("\"") && s.Length >= 2)
                        s = s[1..^1].Trim();
                    e[name] = s;
                }
            }
            return e;
        }

        public int GetN(string key, int def)
        {
            var s = GetS(key);
            int i;
            while (true)
            {
                // Tries decimal, then hex after a 0x prefix, then cuts at ';' and retries.
                // Example: "0x1F" fails as decimal and parses as hex to 31, while "abc" has no ';'
                // and returns def. i is reused as the ';' index.
                if (int.TryParse(s, out i))
                    return i;
                if (s.StartsWithIC("0x"))
                {
                    if (int.TryParse(s[2..], System.Globalization.NumberStyles.HexNumber, null, out i))
                        return i;
                }
                i = s.IndexOf(';');
                if (i == -1)
                    break;
                s = s[..i].Trim();
            }
            return def;
        }

        // Number may be followed by a comment
        public int GetN(string key)
        { return GetN(key, 0); }

        // Parse float usingf InvariantCulture
        public double GetD(string key, double def)
        { return BA.TryParse(GetS(key), out double d) ? d : def; }

        // Number may be followed by a comment
        public List<double> GetFs(string key, int min = 0)
        {
            // Splits on ',' and ':' and drops empty entries, so "1, 2:3" gives 1, 2 and 3; each
            // caller passes as min the number of entries it then indexes.
            return (from s in GetS(key).Split([',', ':'], StringSplitOptions.RemoveEmptyEntries) select s.ToDouble()).ToList(min);
        }
        public List<int> GetNs(string key, int min = 0)
        {
            return (from s in GetS(key).Split([','], StringSplitOptions.RemoveEmptyEntries) select s.ToInt()).ToList(min);
        }

        public List<string> GetSs(string key)
        { return [.. GetS(key).SplitCSV(',')]; }

        // Number may be followed by a comment
        public double GetD(string key)
        { return GetD(key, 0); }

        // Number of form m1:m2 (including any spaces).
        public DRange GetDRange(string key)
        {
            // The m1:m2 form works because GetFs also splits on ':'.
            var f = GetFs(key, 2);
            return new DRange(f[0], f[1]);
        }

        // Number may be followed by a comment
        public float GetF(string key)
        { return (float)GetD(key); }

        public float GetF(string key, double def)
        { return (float)GetD(key, def); }

        // Number may be followed by a comment
        public Margin2 GetMargin(string key)
        {
            var f = GetFs(key, 4);
            // The second and third values are passed in swapped order, so "1,2,3,4" constructs
            // Margin2(1, 3, 2, 4).
            return new Margin2(f[0], f[2], f[1], f[3]);
        }

        public Point2 GetP2(string key)
        {
            var f = GetFs(key, 2);
            return new Point2(f[0], f[1]);
        }

        public Point3 GetP3(string key)
        {
            var f = GetFs(key, 3);
            return new Point3(f[0], f[1], f[2]);
        }


        public Vector3 GetV3(string key)
        {
            var f = GetFs(key, 3);
            return new Vector3(f[0], f[1], f[2]);
        }

        public Size2 GetSize(string key)
        {
            var f = GetFs(key, 2);
            return new Size2(f[0], f[1]);
        }

        public Size3 GetSize3(string key)
        {
            var f = GetFs(key, 3);
            return new Size3(f[0], f[1], f[2]);
        }

        public Bound2 GetBound2(string key)
        {
            var f = GetFs(key, 4);
            return new Bound2(f[0], f[1], f[2], f[3]);
        }

        public IniFile Set(string key, object value, object defValue)
        {
            // Compares text forms, so a value equal to its default is not written, unless the key
            // already has a line, which then takes the default.
            if (value.ToString() != defValue.ToString() || GetS(key, null) != null)
                Set(key, value);
            return this;
        }

        // Save the IniFile to disc (or secondary store)
        public IniFile Set(string key, object value)
        {
            // Stop if value is unchanged
            if (value != null)
            {
                // Only a non-empty value equal to the current text returns early; null or an empty
                // string always goes on, so they can remove or blank a key.
                var v = value.ToString() ?? "";
                var old = GetS(key);
                if (v != "" && v == old)
                    return this;
            }

            // Add new section if required
            if (mnSecStart == -1)
            {
                // A missing section is appended at the end, after a blank separator line when the
                // file already has content, and mnSecStart points at the new header.
                if (mLines.Count > 0)
                    mLines.Add("");
                mnSecStart = mLines.Count;
                mLines.Add($"[{mSection}]");
            }

            var iLine = -1;
            var written = false;
            var fullKey = key.ToUpper() + "=";
            var line = $"{key}={value ?? ""}";
            // iKeyLine tracks the last non-blank line of the section, so an inserted key goes
            // after it and ahead of any blank lines before the next header.
            int i, iKeyLine = mnSecStart;
            for (i = mnSecStart + 1; i < mLines.Count; ++i)
            {
                var text = mLines[i].ToUpper();
                if (text.StartsWith("["))
                    break; // no duplicate
                // Only the "KEY=" form is matched here, and only the first such line is replaced.
                if (text.StartsWith(fullKey))
                {
                    mLines[i] = line;
                    iLine = i;
                    written = true;
                    break; // no duplicate
                }

                if (!string.IsNullOrWhiteSpace(text))
                    iKeyLine = i;
            }

            // Parsed as (value == null) == (iLine >= 0): a null value with an existing line
            // removes that line, and a non-null value with no line inserts one; the other two
            // cases need nothing more.
            if (value == null == iLine >= 0)
            {
                if (value == null)
                    mLines.RemoveAt(iLine);
                else
                    mLines.Insert(iKeyLine + 1, line);
                written = true;
            }

            // Without DelayedWrite the file is written directly when a filename exists, and
            // mWritePending is cleared so a later Flush does not write it again.
            if (written)
            {
                if (DelayedWrite)
                    mWritePending = true;
                else if (!Filename.IsBlank())
                {
                    File.WriteAllLines(Filename, mLines.ToArray());
                    mWritePending = false;
                }
            }
            return this;
        }

        public byte[] ToRawData()
        { return System.Text.Encoding.UTF8.GetBytes($"{string.Join("\r\n", mLines)}\r\n"); }
    }
}
