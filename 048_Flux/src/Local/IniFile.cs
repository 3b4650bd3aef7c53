/*
 * Keeps an INI-style file as a list of lines and reads and writes keys through a current-section
 * cursor. Setting Section, by property, indexer or SetSection, finds the first header line
 * matching the name case-insensitively and remembers its index; each get or set then scans only
 * from there up to the next line starting with '['. Keys match case-insensitively and values lose
 * surrounding quotes. Set edits the line list and writes the whole file back, either at once or,
 * with DelayedWrite, at Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;

namespace Local {
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "mLines")]
    public class IniFile : IDisposable {
        /// <summary>
        /// The whole file as lines; each edit changes this list, and a save replaces the file with
        /// it.
        /// </summary>
        private List<string> mLines;

        private bool mWritePending = false;

        public IniFile(string filename) : this(filename, "") { }

        public void Dispose() {
            if (mWritePending)
                File.WriteAllLines(Filename, mLines.ToArray());
        }

        public bool DelayedWrite {
            get { return mDelayedWrite; }
            set { mDelayedWrite = value; }
        }

        /// <summary>
        /// Line index of the current section's header, or -1 when no such header exists, in which
        /// case every get returns its default.
        /// </summary>
        private int mnSecStart = -1;

        private string mSection = "";
        private bool mDelayedWrite;
        private string mFilename;

        public IniFile(string fname, string section) {
            // A missing file starts empty, so reads give defaults and the first Set creates the
            // file.
            if (File.Exists(Filename = fname))
                mLines = File.ReadAllLines(fname).ToList();
            else
                mLines = new List<string>();

            Section = section;
        }

        public string Filename {
            get { return mFilename; }
            set { mFilename = value; }
        }

        /// <summary>
        /// Selects a section and returns the same object, so ini["X"].GetN(...) reads from section
        /// X and leaves the cursor there.
        /// </summary>
        public IniFile this[string sect] {
            get {
                Section = sect;
                return this;
            }
        }

        /// <summary>
        /// Quick and dirty solution for comma separated double lists
        /// </summary>
        /// <param name="key"></param>
        /// <param name="nums"></param>
        /// <returns></returns>
        public double[] GetDs(string key, int nums) {
            // Missing trailing elements repeat the last one present and unparsable ones become 0,
            // e.g. "5,7" with nums 3 gives 5, 7, 7; an empty value gives all zeros.
            var elements = GetS(key).Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
            var list = new double[nums];
            for (int i = 0; i < nums; ++i) {
                if (elements.Length == 0) list[i] = 0;
                else double.TryParse(elements[Math.Min(elements.Length - 1,i)], out list[i]);
            }
            return list;
        }


        public string Section {
            get  {
                return mSection;
            }
            set {
                // The search runs only when the name changes; the header must start its line, and
                // the first match wins.
                if (mSection != value) {
                    var head = "[" + (mSection = value) + "]";
                    mnSecStart = mLines.FindIndex(a => a.StartsWith(head, StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        public IniFile SetSection(string section) {
            Section = section;
            return this;
        }

        public string GetS(string key) { return GetS(key, ""); }

        public string GetS(string key, string def) {
            if (mnSecStart != -1) {
                key = key.ToUpper() + "=";
                for (int i = mnSecStart + 1; i < mLines.Count; ++i) {
                    var str = mLines[i];
                    if (str.StartsWith("[")) {
                        return def;
                    }
                    // A match needs the key followed directly by '=', so a space before '=' or
                    // leading whitespace on the line prevents it.
                    if (str.ToUpper().StartsWith(key)) {
                        var input = str.Substring(key.Length).Trim();
                        if (input.StartsWith("\"") && input.EndsWith("\"") && input.Length >= 2)
                            input = input.Substring(1, input.Length - 2).Trim();
                        return input;
                    }
                }
            }
            return def;
        }

        /// <summary>
        /// Gets kvp of entries in section
        /// </summary>
        /// <param name="section"></param>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public Dictionary<string, string> GetSection(string section) {
            var result = new Dictionary<string, string>();

            // The cursor is saved and restored in finally, so reading another section this way
            // leaves the caller's current section in place.
            var activeSection = Section;
            try {
                Section = section;
                for (int i = mnSecStart + 1; i < mLines.Count; ++i) {
                    var line = mLines[i].Trim();
                    if (line.StartsWith("[")) break;
                    // Lines are trimmed here; comment lines starting with ';' and lines without
                    // '=' are skipped, and a repeated key keeps its last value.
                    if (line.StartsWith(";")) continue;
                    var split = line.IndexOf('=');
                    if (split == -1) continue;
                    var key = line.Substring(0, split);
                    var value = line.Length >= split+1 ? line.Substring(split + 1) : "";

                    value = value.Trim();
                    if (value.StartsWith("\"") && value.EndsWith("\"") && value.Length >= 2)
                        value = value.Substring(1, value.Length - 2).Trim();
                    result[key] = value;
                }
            } finally {
                Section = activeSection;
            }
            return result;
        }

        public int GetN(string key, int def) {
            var input = GetS(key);
            int result;
            // Decimal is tried first, then a 0x-prefixed hex value, e.g. 0x1F gives 31; anything
            // else, including a missing key, gives def.
            if (int.TryParse(input, out result)) return result;

            // Try hex
            if (input.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && int.TryParse(input.Substring(2), NumberStyles.HexNumber, null, out result))
                return result;
            return def;
        }

        public int GetN(string key) { return GetN(key, 0); }

        public double GetF(string key, double def) {
            var input = GetS(key);
            double result;
            if (double.TryParse(input, out result)) return result;
            return def;
        }
        public double[] GetFs(string key) {
            var values = GetS(key).Split(',');
            return values.Select(a => a.ToDouble()).ToArray();
        }

        public double GetF(string key) { return GetF(key, 0); }

        public IniFile Set(string key, object value) {
            // Writing the value already stored does nothing, so no save is triggered.
            if (value!=null && GetS(key) == value.ToString()) return this;
            // A missing section is appended at the end, after a blank line when the file is not
            // empty, and the cursor then points at the new header.
            if (mnSecStart == -1) {
                if (mLines.Count > 0) mLines.Add("");
                mnSecStart = mLines.Count;
                mLines.Add("[" + mSection + "]");
            }
            int nTagLine = -1;
            var save = false;
            var tag = key.ToUpper() + "=";
            var entry = key + "=" + (value != null ? value : "");
            for (int i = mnSecStart + 1; i < mLines.Count; ++i) {
                var str = mLines[i].ToUpper();
                if (str.StartsWith("[")) {
                    break;
                }
                if (str.StartsWith(tag)) {
                    mLines[i] = entry;
                    nTagLine = i;
                    save = true;
                    break;
                }
            }
            // A null value deletes the key line; a new key is inserted right after the section
            // header, so it comes first in its section.
            if (value == null && nTagLine != -1) {
                mLines.RemoveAt(nTagLine);
                save = true;
            }
            else if (value != null && nTagLine == -1) {
                mLines.Insert(mnSecStart + 1, entry);
                save = true;
            }
            // Without DelayedWrite every change rewrites the whole file at once.
            if (save) {
                if (DelayedWrite) mWritePending = true;
                else {
                    File.WriteAllLines(Filename, mLines.ToArray());
                    mWritePending = false;
                }
            }
            return this;
        }
    }
}
