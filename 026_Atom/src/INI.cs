/*
 * Reads and writes Windows INI files through the kernel32 private profile functions. The object
 * keeps a current section, changed through the Section property, SetSection or the indexer. Every
 * get and set call then works on that section and on Filename. Single values go through one shared
 * StringBuilder, while GetSection reads a whole section into a dictionary from an unmanaged
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace Atom
{
    public class INI
    {
        #region Constructor

        public INI(string filename)
            : this(filename, "") { }

        public INI(string filename, string section)
        {
            Filename = filename;
            Section = section;
        }

        #endregion

        #region Win API

        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern uint GetPrivateProfileSection(string section, IntPtr pstr, uint nSize, string file);
        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string file);
        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern long WritePrivateProfileString(string section, string key, string val, string file);

        #endregion

        #region Properties

        public string Filename { get; set; }

        /// <summary>
        /// Getting this indexer changes the current section as a side effect and returns the same
        /// object, so ini["A"].GetS("k") reads from section A and later calls stay in A.
        /// </summary>
        public INI this[string sect]
        {
            get
            {
                Section = sect;
                return this;
            }
        }

        #endregion

        #region Data

        /// <summary>
        /// Reused by every single-value read, so reads on one instance must not overlap.
        /// </summary>
        private StringBuilder mStr = new StringBuilder(2048);
        private string mSection = "";

        #endregion

        #region Section Management

        public string Section
        {
            get { return mSection; }
            set { mSection = value; }
        }

        public INI SetSection(string section)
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
            mStr.Clear();
            // The size limit here is 255 characters, and zero characters copied yields def.
            if (0 < GetPrivateProfileString(Section, key, def, mStr, 255, Filename))
                return mStr.ToString();
            else
                return def;
        }

        public string GetLongS(string key, string def)
        {
            mStr.Clear();
            if (0 < GetPrivateProfileString(Section, key, def, mStr, 2047, Filename))
                return mStr.ToString();
            else
                return def;
        }

        public Dictionary<string, string> GetSection(string section)
        {
            // Holds 32767 UTF-16 characters at two bytes each; this method uses its section
            // parameter instead of Section.
            IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(32767 * 2);

            try
            {
                Dictionary<string, string> iniValues = new Dictionary<string, string>();
                // The buffer holds null-terminated key=value strings, and result counts the
                // characters copied, so zero means an empty or missing section.
                uint result = GetPrivateProfileSection(section, buffer, 32767, Filename);
                if (result == 0)
                    return iniValues;

                int ptr = 0;
                while (true)
                {
                    string entry = System.Runtime.InteropServices.Marshal.PtrToStringUni(buffer + ptr);
                    string[] tokens = entry.Split(new[] { '=' }, 2);
                    // Splits at the first '=' only, so a value may itself contain '='.
                    if (tokens.Length == 2)
                        iniValues[tokens[0]] = tokens[1];
                    // Advances in bytes past the string and its terminator: for a=1 and b=2 the
                    // result is 8, so the first step lands on byte 8 and the second on byte 16,
                    // which ends the loop.
                    ptr += 2 * (entry.Length + 1);
                    if (ptr >= 2 * result)
                        break;
                }

                return iniValues;
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(buffer);
            }
        }
        #endregion

        #region Integer Retrieval

        public int GetN(string key, int def)
        {
            string val = GetS(key);
            int n;

            // Decimal is tried first, then hex after a 0x prefix, so 0x1F gives 31 and 0xFFFFFFFF
            // gives -1; a missing key reads as empty and returns def.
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
            // Parsed with the current culture's number format.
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

        public INI Set(string key, object value)
        {
            string s;
            // A null value is passed on as null, which makes the Win32 call delete the key.
            if (value == null)
                s = null;
            else
                s = value.ToString();

            WritePrivateProfileString(Section, key, s, Filename);
            return this;
        }
        #endregion
    }
}
