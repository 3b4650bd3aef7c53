/*
 * Reads and edits an INI-style text file kept in memory as a list of lines. A current section is
 * chosen through Section, the indexer or SetSection, which caches the index of that section's
 * header line. All typed getters go through GetS, which scans from that header to the next
 * bracketed line. Set rewrites, inserts or removes one key line and saves at once, or, with
 * DelayedWrite on, leaves the save to Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Local {
    public class IniFile : IDisposable {
        /// <summary>
        /// Set raises this when DelayedWrite defers a save, and Dispose writes the lines only while
        /// it is true.
        /// </summary>
        bool mWritePending = false;
        List<string> mLines;
        /// <summary>
        /// Index in mLines of the current section's header, or -1 when no header matches; Section
        /// and Set keep it in step with the lines.
        /// </summary>
        int mnSecStart = -1;
        string mSection = "";
        public IniFile(string filename) : this(filename, "") { }
        public void Dispose() {
            if (mWritePending)
                File.WriteAllLines(Filename, mLines.ToArray());
        }
        /// <summary>
        /// A missing file gives an empty line list, so reads return defaults and the first Set
        /// creates the file.
        /// </summary>
        public IniFile(string fname, string section) {
            if (File.Exists(Filename = fname))
                mLines = File.ReadAllLines(fname).ToList();
            else
                mLines = new List<string>();
            Section = section;
        }
        public string Filename { get; set; }
        /// <summary>
        /// Switches the current section and returns this same object, so ini["Main"].GetS("Key")
        /// reads from Main; the choice persists for later calls.
        /// </summary>
        public IniFile this[string sect] {
            get {
                Section = sect;
                return this;
            }
        }
        public double[] GetDs(string key, int nums) {
            var items = GetS(key).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var values = new double[nums];
            // Fills exactly nums slots, repeating the last item when there are fewer, so "1,2"
            // with nums 4 gives 1,2,2,2 and an empty value gives all zeros; an item that fails to
            // parse leaves 0 in its slot.
            for (int i = 0; i < nums; i++) {
                if (items.Length == 0)
                    values[i] = 0;
                else
                    double.TryParse(items[Math.Min(items.Length - 1, i)], out values[i]);
            }
            return values;
        }
        public string Section {
            get { return mSection; }
            set {
                // The header is searched only when the name changes, using a case-insensitive
                // prefix test, so "[main] ; note" is found for "Main"; the first matching line
                // wins.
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
            if (!(mnSecStart == -1)) {
                key = key.ToUpper() + "=";
                // Keys match regardless of case but not whitespace: the line must begin with the
                // key followed directly by '=', so an indented line or "Key = 1" is not found; the
                // first match wins.
                for (int i = mnSecStart + 1; i < mLines.Count; i++) {
                    string ln = mLines[i];
                    if (ln.StartsWith("[")) { break; }
                    if (ln.ToUpper().StartsWith(key)) {
                        string value = ln.Substring(key.Length).Trim();
                        // One pair of surrounding double quotes is stripped and the inner text
                        // trimmed.
                        if (value.StartsWith("\"") && value.EndsWith("\"") && value.Length >= 2)
                            value = value.Substring(1, value.Length - 2).Trim();
                        return value;
                    }
                }
            }
            return def;
        }
        public Dictionary<string, string> GetSection(string section) {
            var ret = new Dictionary<string, string>();
            // The current section is saved and restored in finally, so this call leaves Section
            // unchanged even if reading throws.
            string activeSection = Section;
            try {
                Section = section;
                // Unlike GetS, lines are trimmed and lines starting with ';' are skipped; keys
                // keep their case, and a later duplicate overwrites an earlier one.
                for (int i = mnSecStart + 1; i < mLines.Count; i++) {
                    var ln = mLines[i].Trim();
                    if (ln.StartsWith("[")) {
                        break;
                    }
                    if (ln.StartsWith(";"))
                        continue;
                    int split = ln.IndexOf('=');
                    if (split == -1) continue;
                    var key = ln.Substring(0, split);
                    var value = ln.Length >= split + 1 ? ln.Substring(split + 1) : "";
                    value = value.Trim();
                    if (value.StartsWith("\"") && value.EndsWith("\"") && value.Length >= 2)
                        value = value.Substring(1, value.Length - 2).Trim();
                    ret[key] = value;
                }
            }
            finally {
                Section = activeSection;
            }
            return ret;
        }
        public int GetN(string key, int def) {
            var sv = GetS(key);
            int r;
            if (int.TryParse(sv, out r))
                return r;
            // A value with a 0x prefix is read as hex, so "0x1F" gives 31; anything else that
            // fails to parse returns def.
            if (sv.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(sv.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out r))
                return r;
            return def;
        }
        public int GetN(string key) { return GetN(key, 0); }
        public double GetF(string key, double def) {
            double real;
            if (double.TryParse(GetS(key), out real))
                return real;
            return def;
        }
        public double[] GetFs(string key) {
            var vals = GetS(key).Split(',');
            return vals.Select(a => a.ToDouble()).ToArray();
        }
        public double GetF(string key) { return GetF(key, 0); }

        public IniFile Set(string key, object value) {
            var val = GetS(key);
            // Nothing is changed or written when the stored text already equals value.ToString().
            if (value != null && val == value.ToString()) return this;
            // A missing section gets a header appended at the end, after a blank separator line
            // when the file already has lines.
            if (mnSecStart == -1) {
                if (mLines.Count > 0)
                    mLines.Add("");
                mnSecStart = mLines.Count;
                mLines.Add("[" + mSection + "]");
            }
            int keyLine = -1;
            bool changed = false;
            string ukey = key.ToUpper() + "=";
            string keyvalue = key + "=" + (value != null ? value : "");
            for (int i = mnSecStart + 1; i < mLines.Count; i++) {
                string ln = mLines[i].ToUpper();
                if (ln.StartsWith("[")) { break; }
                if (ln.StartsWith(ukey)) {
                    mLines[i] = keyvalue;
                    keyLine = i;
                    changed = true;
                    break;
                }
            }
            // True in two cases: value is null and the key was found, so its line is removed; or
            // value is given and the key was absent, so it is inserted directly below the header.
            // A null value with no existing key changes nothing.
            if ((value == null) == (keyLine >= 0)) {
                if (value == null)
                    mLines.RemoveAt(keyLine);
                else
                    mLines.Insert(mnSecStart + 1, keyvalue);
                changed = true;
            }
            // Without DelayedWrite, each change rewrites the whole file immediately.
            if (changed) {
                if (DelayedWrite)
                    mWritePending = true;
                else {
                    File.WriteAllLines(Filename, mLines.ToArray());
                    mWritePending = false;
                }
            }
            return this;
        }
        bool _DelayedWrite;
        public bool DelayedWrite { get => _DelayedWrite; set => _DelayedWrite = value; }
    }
}
