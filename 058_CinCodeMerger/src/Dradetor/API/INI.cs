/*
 * Reads and writes INI-style key/value settings through one public wrapper that forwards to one of
 * two stores: a disk file accessed through the Windows profile functions, or an in-memory list of
 * lines, such as one loaded from an embedded resource. Both stores keep a current section. GetS
 * and Set act on it, so a caller picks the section first through the constructor, the indexer,
 * Section or SetSection, while GetSection names its own section. GetN, GetD and GetF read text
 * through GetS, parse it and fall back to a default. Changes to the in-memory store stay in its
 * line list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Dradetor.API
{
    public sealed class INI
    {
        /// <summary>
        /// Contract shared by both stores; Section is the state that GetS and Set depend on,
        /// whereas GetSection ignores it.
        /// </summary>
        private interface Ini
        {
            string Filename {get;}
            string Section {get;set;}
            string GetS(string key, string def);
            Dictionary<string, string> GetSection(string section);
            void Set(string key, object value);
        }

        /// <summary>
        /// Every call goes straight to the profile API against the file on disk, so nothing is
        /// cached between calls.
        /// </summary>
        private sealed class FileIni : Ini
        {
            /// <summary>
            /// GetSection reads at most this many UTF-16 chars, including terminators.
            /// </summary>
            private const uint BufLen = 1048576u;
            private const String KERNEL32 = "kernel32.dll";

            [DllImport(KERNEL32, CharSet=CharSet.Unicode)]
		    public static extern uint GetPrivateProfileSection(string section, IntPtr pstr, uint nSize, string file);

            [DllImport(KERNEL32, CharSet=CharSet.Unicode)]
            public static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string file);

            [DllImport(KERNEL32, CharSet=CharSet.Unicode)]
            public static extern bool WritePrivateProfileString(String section, String key, String val, String file);

            public FileIni(string filename) : this(filename, "") {}

            /// <summary>
            /// GetS passes 255 as the size, which includes the terminating null, so longer values
            /// come back cut to fit.
            /// </summary>
            private System.Text.StringBuilder mStr = new System.Text.StringBuilder(256);
            private string mSection = "";

            public FileIni(string filename, string section)
            {
                this.Filename = filename;
                this.Section = section;
            }

            public string Filename {get;}

            public string Section { get => mSection; set => mSection = value; }

            public string GetS(string key, string def)
            {
                mStr.Clear();
                // The API returns the count of chars copied, excluding the null; an empty value
                // gives 0, so an empty value and a missing key both yield def.
                if(0 < GetPrivateProfileString(Section, key, def, mStr, 255, Filename))
                    return mStr.ToString();
                
                return def;
            }

            public Dictionary<string, string> GetSection(string section)
            {
                // BufLen counts UTF-16 chars, so the byte size is twice that.
                var buf = Marshal.AllocCoTaskMem((int)BufLen * 2);
                try
                {
                    var dict = new Dictionary<string, string>();
                    // The result is a run of null-terminated "key=value" strings; size counts
                    // chars without the final extra null.
                    uint size = GetPrivateProfileSection(section, buf, BufLen, Filename);
                    if(size == 0) return dict;

			        int pos = 0;
			        do
			        {
                        var s = Marshal.PtrToStringUni(buf + pos) ?? string.Empty;
                        var kvp = s.Split('=', 2);
				        // Splits at the first '=' only, so a value may itself contain '='.
				        if(kvp.Length == 2) dict[kvp[0]] = kvp[1];
				        // Advances past the string and its null in bytes: for "a=1\0b=2\0\0" size
				        // is 8; pos goes 0, 8, 16 and stops at 16 = 2 * 8.
				        pos += (s.Length + 1) * 2;
			        }
			        while (pos < 2 * size);
                    return dict;
                }
                finally
                {
                    Marshal.FreeCoTaskMem(buf);
                }
            }

            public void Set(string key, object value)
            {
                // A null value is written as an empty string, so the key stays in the file with no
                // value.
                WritePrivateProfileString(Section, key, value?.ToString() ?? "", Filename);
            }
        }

        /// <summary>
        /// Works on a copy of the given lines; mnSecStart caches the index of the current section's
        /// header line.
        /// </summary>
        private sealed class MemIni : Ini
        {   
            private List<string> mLines;
            /// <summary>
            /// -1 means the current section has no header in mLines; GetS then returns defaults and
            /// Set appends one.
            /// </summary>
            private int mnSecStart = -1; //Section Header
            private string mSection = "";

            public MemIni(IEnumerable<string> text, string section = "")
            {
                mLines = text.ToList();
                Section = section;
            }

            public string Filename => "";

            public string Section 
            { 
                get => mSection; 
                set 
                {
                    // The header search runs only when the name changes, so setting the same name
                    // again keeps the cached index.
                    if(mSection != value)
                    {
                        string head = "[" + (mSection = value) + "]";
                        // Matches the first line that begins with "[name]", ignoring case.
                        mnSecStart = mLines.FindIndex(a => a.StartsWith(head, StringComparison.OrdinalIgnoreCase));
                    }
                }
            }

            public string GetS(string key, string def)
            {
                // Strips one pair of matching outer quotes, double or single: "'x'" gives "x",
                // while "'x\"" is left as is.
                string Unquote(string a)
                {
                    if (a.Length >= 2)
                    {
                        char c0 = a[0];
                        char cN = a[^1];
                        if(c0 == cN && (c0 == '"' || c0 =='\''))
                            return a[1..^1];
                    }
                    return a;
                }

                if(mnSecStart != -1)
                {
                    // The key must start the line with no space before '=': "Name=x" matches key
                    // "name", but "Name = x" does not.
                    key = key.ToUpper()+'=';
                    int i = mnSecStart + 1;
                    for(; i < mLines.Count; ++i)
                    {
                        string line = mLines[i];
                        if (line.StartsWith('[')) //end of section
                            break;

                        if(line.StartsWith(key, StringComparison.CurrentCultureIgnoreCase))
                        {
                            string value = line[key.Length..];
                            // Cuts at the first ';' even inside quotes: "\"C:\\a\" ; note" gives
                            // "C:\\a" after trimming and unquoting.
                            int nComment = value.IndexOf(';');//Remove comment of EOL
                            if(nComment != -1)
                                value = value[0..nComment];
                            
                            return Unquote(value.Trim());
                        }
                    }
                }

                return def;
            }

            /// <summary>
            /// Temporarily switches the current section and restores it in finally, so the caller's
            /// Section is unchanged even if the scan throws.
            /// </summary>
            public Dictionary<string, string> GetSection(string section)
            {
                Dictionary<string, string> kvp = new Dictionary<string, string>();
                var sectSave = Section;
                try
                {
                    Section = section;
                    for(int i=mnSecStart+1;i<mLines.Count;++i)
                    {
                        string l = mLines[i].Trim();
                        if(l.StartsWith("["))
                            break;

                        if(l.StartsWith(";"))
                            continue;

                        var pos = l.IndexOf('=');
                        if(pos != -1)
                        {
                            // Only the whole line is trimmed, so "a = 1" yields key "a " with its
                            // trailing space; unlike GetS, no end-of-line comment is removed.
                            string k = l[0..pos];
                            string v = l.Length >= (pos + 1) ? l[(pos+1)..] : "";
                            v = v.Trim();
                            // Only double quotes are stripped here; single quotes are kept.
                            if(v.StartsWith("\"") && v.EndsWith("\"") && v.Length>=2)
                                v = v[1..^1].Trim(); //removes quote on values
                            kvp[k] = v;
                        }
                    }
                }
                finally
                {
                    Section = sectSave;
                }
                return kvp;
            }

            /// <summary>
            /// Null removes the key; any other value is written as "key=value", updating the first
            /// matching line or adding one to the section.
            /// </summary>
            public void Set(string key, object value)
            {
                if(value != null)
                {
                    // A non-empty value that equals the current one leaves the lines untouched.
                    string v = (value?.ToString()) ?? "";
                    //If they key/value exist do nothing
                    if(v != "" && v == GetS(key, ""))
                        return;
                }

                // Runs even when value is null, so removing a key from a missing section still
                // adds that section's header.
                if(mnSecStart == -1)
                {
                    //Add empty spacing line if there is data
                    if(mLines.Count > 0)
                        mLines.Add("");

                    mnSecStart = mLines.Count;
                    mLines.Add("["+mSection+"]");
                }

                int nSetIndex = -1; 
                string upperKey = key.ToUpper()+'=';
                string keyValue = $"{key}={value??""}";
                // nEnd ends up at the last non-blank line of the section, so an added key goes
                // before any trailing blank lines: with header at 0, "a=1" at 1, "" at 2 and "[b]"
                // at 3, the insert lands at 2.
                int nEnd = mnSecStart;
                for(int i=mnSecStart+1;i<mLines.Count;++i)
                {
                    string l = mLines[i].ToUpper();
                    if(l.StartsWith("[")) //next section, key does not exist
                        break;   
                    
                    if(l.StartsWith(upperKey))//Found it, update it
                    {
                        mLines[i] = keyValue;
                        nSetIndex = i;
                        break;
                    }

                    //keep track of the last non-blank line
                    if(!string.IsNullOrWhiteSpace(l))
                        nEnd = i; 
                }

                // Null with the key found removes the line; a value with the key missing inserts
                // it; the other two cases are already handled by the replace or need nothing.
                if((value == null)  == (-1 < nSetIndex))
                {
                    //Remove key since value is empty
                    if(value == null)
                        mLines.RemoveAt(nSetIndex);
                    else
                        mLines.Insert(nEnd + 1, keyValue);
                   
                }
            }
        }

        

        public INI(string filename) : this(filename, ""){}

        public INI(string filename, string section)
        {
            mIni = new FileIni(filename, section);
        }

        public INI(IEnumerable<string> text, string section = "")
        {
            mIni = new MemIni(text, section);
        }

        private Ini mIni; 

        public string Filename => mIni.Filename;

        /// <summary>
        /// Sets the current section on the shared store and returns this for chaining, as in
        /// ini["sect"].GetS("key"); the change lasts after the call.
        /// </summary>
        public INI this[string sect] 
        {
            get 
            {
                mIni.Section = sect;
                return this;
            }
        }

        public string Section { get=> mIni.Section; set =>mIni.Section = value; }

        public INI SetSection(string section)
        {
            mIni.Section = section;
            return this;
        }

        public string GetS(string key) => mIni.GetS(key, "");
        public string GetS(string key, string def) => mIni.GetS(key, def);
        public Dictionary<string, string> GetSection(string section) => mIni.GetSection(section);

        /// <summary>
        /// Tries decimal first, then a "0x" hex prefix: "0x1F" gives 31, and "0xFFFFFFFF" gives -1
        /// because hex parsing fills all 32 bits; empty or invalid text gives def.
        /// </summary>
        public int GetN(string key, int def)
        {
            var val = GetS(key);
            if(int.TryParse(val, out int n))
                return n;
            else if(val.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && 
                    int.TryParse(val.AsSpan(2), System.Globalization.NumberStyles.HexNumber, null, out n))
                return n;

            return def;
        }

        public int GetN(string key) => GetN(key, 0);

        public double GetD(string key, double def)
        {
            var val = GetS(key);
            // Invariant culture with thousands separators: "1,234.5" gives 1234.5 whatever the
            // machine's locale.
            if(double.TryParse(val, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double n))
                return n;

            return def;
        }

        public double GetD(string key) => GetD(key, 0);


        public float GetF(string key, float def)
        {
            var val = GetS(key);
            if(float.TryParse(val, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float f))
                return f;
            return def;
        }

        public float GetF(string key) => GetF(key, 0);

        public INI Set(string key, object value)
        {
            mIni.Set(key, value);
            return this;
        }

        public static INI FromResource(string resourceKey)
        {
            return new INI(Load(resourceKey), "");
        }

        /// <summary>
        /// A missing resource yields no lines, giving an empty in-memory store; the reader is
        /// disposed when enumeration ends, which the MemIni constructor's ToList forces.
        /// </summary>
        private static IEnumerable<string> Load(string resKey)
        {
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resKey);
            if(stream != null)
            {
                using StreamReader reader = new StreamReader(stream);
                while(reader.ReadLine() is string line)
                    yield return line;
            }
        }
    }   
}
