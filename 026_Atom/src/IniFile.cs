/*
 * Holds an INI file as a list of lines in memory and reads and edits values in that list. The
 * Section setter records the index of the matching header line, and reads and Set scan forward
 * from it up to the next line starting with a bracket. Sync, called first by each read and by Set,
 * reloads the lines when the file was written after the last load or write. Set writes the file at
 * once, or leaves it for Dispose when DelayedWrite is on. Instances built from a TextReader are
 * read-only and never sync.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Atom
{
    public class IniFile : IDisposable
    {
        public IniFile(string filename) : this(filename, "") { }
        public bool DelayedWrite = false;
        bool mWritePending = false;
        /// <summary>
        /// File time of the last load or write, which Sync compares against the file's last write
        /// time.
        /// </summary>
        long mTSRead = 0;

        #region Constructor

        /// <summary>
        /// Index of the current section's header in mLines, or -1 when no header matches.
        /// </summary>
        int mnSecStart = -1;
        /// <summary>
        /// Called if reading from the StreamReader.
        /// </summary>
        /// <param name="reader"></param>
        public IniFile(TextReader reader)
        {
            IsReadonly = true;
            mLines = new List<string>();

            string line = reader.ReadLine();
            while (line != null)
            {
                mLines.Add(line);
                line = reader.ReadLine();
            }
            // The field starts as null, so this assignment runs the lookup for a "[]" header.
            Section = String.Empty;
        }

        public void Dispose()
        {
            if(mWritePending)
                File.WriteAllLines(Filename, mLines.ToArray());
        }
        /// <summary>
        /// Called if reading or writing to the file.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="section"></param>
        public IniFile(string filename, string section)
        {
            // A missing file starts as an empty list, and the file is created by the first write.
            if (File.Exists(Filename = filename))
                mLines = new List<string>(File.ReadAllLines(filename));
            else
                mLines = new List<string>();

            Section = section;

            // Taken after reading, so Sync reloads only when the file changes after this point.
            mTSRead = DateTime.Now.ToFileTime();

        }
        #endregion

        #region Properties

        public string Filename { get; set; }

        public IniFile this[string sect]
        {
            get
            {
                Section = sect;
                return this;
            }
        }

        #endregion

        #region Data

        readonly List<string> mLines;
        string mSection = null;

        #endregion

        #region Section Management

        

        public string Section
        {
            get { return mSection; }
            set 
            {
                // An equal value skips the lookup, so after the lines change the field must be
                // cleared first, as Sync does.
                if (mSection != value)
                {
                    string head = "[" + (mSection = value) + "]";
                    // A case-insensitive prefix match, so the first line starting with [Main] in
                    // any case matches, with any trailing text on it.
                    mnSecStart = mLines.FindIndex(a => a.StartsWith(head, StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        public IniFile SetSection(string section)
        {
            Section = section;
            return this;
        }

        #endregion

        #region String Retrieval

        public string GetS(string key)
        {
            return GetS(key, "");
        }

        public string GetS(string key, string def)
        {
            Sync();
            if (mnSecStart != -1)
            {
                // Keys match case-insensitively and only when the line starts with key= exactly,
                // so leading spaces or a space before = prevent a match.
                key = String.Concat(key.ToUpper(), "=");
                for (int i = mnSecStart + 1; i < mLines.Count; i++)
                {
                    string cand = mLines[i];

                    // Lines are not trimmed here, so an indented header does not end the section.
                    if (cand.StartsWith("["))
                        break;

                    if (cand.ToUpper().StartsWith(key))
                    {
                        string rv = cand.Substring(key.Length).Trim();
                        // One pair of surrounding quotes is removed and the inside trimmed, so
                        // Name=" x " gives x.
                        if (rv.StartsWith("\"") && rv.EndsWith("\"") && rv.Length >= 2)
                            rv = rv.Substring(1, rv.Length - 2).Trim();
                        return rv;
                    }
                }
            }
            return def;
        }

        public Dictionary<string, string> GetSection(string section)
        {
            Dictionary<string, string> returnDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            string oldSec = Section;
            try
            {
                Sync();
                // Switching Section looks the header up again; the finally block restores the old
                // section, which also restores its header index.
                Section = section;

                // find the section and read in values from there until a [ is
                // encountered or the end of file.
                int i = mnSecStart + 1;
                // With no matching header the index is -1, so the scan starts at the first line
                // and returns the keys that come before any header.
                while (i < mLines.Count)
                {
                    string lTrim = mLines[i].Trim();

                    if (lTrim.StartsWith("["))
                        break;
                    else if (lTrim.StartsWith(";"))
                    {
                        // ignore comments & trim white space
                    }
                    else
                    {
                        // Splits at the last =, unlike GetS, so a=b=c gives key a=b and value c;
                        // the key keeps any spaces before =, and later duplicates overwrite
                        // earlier ones in the case-insensitive dictionary.
                        int ind = lTrim.LastIndexOf('=');
                        if (ind != -1)
                        {
                            string key = lTrim.Substring(0, ind);
                            string value = lTrim.Length >= (ind + 1) ? lTrim.Substring(ind + 1) : "";
                            value = value.Trim();
                            if (value.StartsWith("\"") && value.EndsWith("\"") && value.Length >= 2)
                                value = value.Substring(1, value.Length - 2).Trim();

                            returnDict[key] = value;
                        }
                    }

                    i++;
                }
            }
            finally
            {
                // restore state of Section
                Section = oldSec;
            }

            return returnDict;
        }
        #endregion

        #region Integer Retrieval

        public int GetN(string key, int def)
        {
            string val = GetS(key);
            int n;

            if (Int32.TryParse(val, out n))
                return n;
            else if (val.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                && Int32.TryParse(val.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out n)) // to handle hex strings
                return n;
            else
                return def;
        }

        public int GetN(string key)
        {
            return GetN(key, 0);
        }
        #endregion

        #region Double Retrieval

        public double GetF(string key, double def)
        {
            double n;
            if (double.TryParse(GetS(key), out n))
                return n;
            else
                return def;
        }

        public double GetF(string key)
        {
            return GetF(key, 0);
        }

        #endregion

        #region Writers

        readonly bool IsReadonly = false;
        public IniFile Set(string key, object value)
        {
            if (IsReadonly)
                throw new Exception("IniFile is readonly, since it was created from a StreamReader.");

            Sync();
            // An unchanged value returns early; since a missing key reads as empty, setting an
            // empty string on a missing key adds nothing.
            if (value != null && GetS(key) == value.ToString())
                return this;

            // if we don't have the section, we'll add it at the very end.
            if (mnSecStart == -1)
            {
                // The header is appended at the end, and its index is recorded before the key
                // search below.
                mnSecStart = mLines.Count;
                mLines.Add("[" + mSection + "]");
            }

            int keyIndex = -1;
            bool requireWrite = false;
            // The key is uppercased with = for a case-insensitive match; the stored line keeps the
            // key's original case, and a null value is written as key=.
            string upKey = key.ToUpper() + "=";
            string keyStr = key + "=" + (value != null ? value : "");
            
            // now we start search from the section start. note that its location has possibly changed.
            for (int i = mnSecStart + 1; i < mLines.Count; i++)
            {
                // Only the first matching line in the section is replaced.
                string candidate = mLines[i].ToUpper();
                if (candidate.StartsWith("["))
                    break;
                if (candidate.StartsWith(upKey))
                {
                    mLines[i] = keyStr;
                    keyIndex = i;
                    requireWrite = true;
                    break;
                }
            }

            // either remove it, as required, or add a new line for the new value.
            if (value == null && keyIndex >= 0 || value != null && keyIndex < 0)
            {
                // A null value deletes the line just replaced, and a new key is inserted right
                // after the header, at the top of the section.
                if (value == null)
                    mLines.RemoveAt(keyIndex);
                else
                    mLines.Insert(mnSecStart + 1, keyStr);
                requireWrite = true;
            }

            if (requireWrite)
            {
                if(DelayedWrite)
                    mWritePending = true;
                else
                {
                    // Recording the time after writing keeps Sync from reloading this object's own
                    // write.
                    File.WriteAllLines(Filename, mLines.ToArray());
                    mWritePending = false;
                    mTSRead = DateTime.Now.ToFileTime();
                }
            }

            return this;
        }
        #endregion

        private void Sync()
        {
            if (IsReadonly || File.Exists(Filename) == false)
                return;

            long fileWriteTS = File.GetLastWriteTime(Filename).ToFileTime();
            if (fileWriteTS > mTSRead)
            {
                // The reload replaces every line, including any Set changes still pending under
                // DelayedWrite.
                lock (((System.Collections.ICollection)mLines).SyncRoot)
                {
                    mTSRead = DateTime.Now.ToFileTime(); ;

                    string sec = Section;
                    mLines.Clear();
                    File.ReadAllLines(Filename).ForEach(x => mLines.Add(x));

                    // Clearing the field forces the Section setter to look up the header again in
                    // the reloaded lines.
                    mSection = null;
                    Section = sec;
                }
            }
        }
    }
}
