/*
 * Reads and writes Windows INI files through kernel32 profile-string calls. It also keeps running
 * error and warning counts, which it records under a Header section of the file named by
 * gszOutput. ReadINI takes the file path as its third argument, and WriteINI2 takes the path
 * explicitly. WriteINI writes to gszOutput, so that field must be set before WriteINI or the error
 * and warning writers are called. Helpers strip a trailing NUL, test for a file with the Visual
 * Basic Dir function, and delete a file.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;

namespace Solnetix
{
    public class ReadWriteINI
    {

        /// <summary>
        /// Both counters start at zero for each instance and grow by one per WriteAnError or
        /// WriteAWarning call. Checked arithmetic throws on overflow.
        /// </summary>
        public int gcErrors;
        public int gcWarnings;
        public string gszOutput;
        [DllImport("kernel32", EntryPoint = "DeleteFileA", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        static extern int DeleteFile([MarshalAs(UnmanagedType.VBByRefStr)]ref string Filename);
        [DllImport("kernel32", EntryPoint = "GetModuleFileNameA", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        static extern long GetModuleFileName(long instance, [MarshalAs(UnmanagedType.VBByRefStr)]ref string retval, long size);
        [DllImport("kernel32", EntryPoint = "Sleep", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        static extern void Sleep(long dwMilliseconds);
        [DllImport("kernel32.dll", EntryPoint = "WritePrivateProfileString", SetLastError = true)]
        public static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int GetPrivateProfileString([MarshalAs(UnmanagedType.VBByRefStr)]ref string lpAppName, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpKeyName, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpDefault, StringBuilder lpReturnedString, int nSize, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpFileName);
        /// <summary>
        /// InStr is 1-based, so a NUL at position 5 keeps the first 4 characters. With no NUL,
        /// InStr returns 0 and the string comes back unchanged.
        /// </summary>
        public string StripTerminator(string strString)
        {
            int intZeroPos = Strings.InStr(strString, "\0", CompareMethod.Binary);

            if (intZeroPos > 0)
                return strString.Substring(0, intZeroPos - 1);
            else
                return strString;
        }


        /// <summary>
        /// Strvalue is the INI file path. The API returns the count of characters copied into the
        /// 500-character buffer, so a missing key or empty value gives 0 and DefaultVal is
        /// returned. A found value is cut at its NUL and right-trimmed.
        /// </summary>
        public string ReadINI(string strsection, string strkey, string Strvalue, string DefaultVal = "")
        {
            //This function returns a string containing the read value
            StringBuilder RetVal = new StringBuilder(500);
            var TestVal = "";

            if (GetPrivateProfileString(ref strsection, ref strkey, ref TestVal, RetVal, RetVal.Capacity, ref Strvalue) > 0)
                return Strings.RTrim(StripTerminator(RetVal.ToString()));
            else
                return DefaultVal;
        }

        /// <summary>
        /// Writes strkey=Strvalue under strsection in the file named by gszOutput.
        /// </summary>
        public string WriteINI(string strsection, string strkey, string Strvalue)
        {
            string functionReturnValue = default;
            int result = Convert.ToBoolean(WritePrivateProfileString(strsection, strkey, Strvalue, gszOutput)) ? -1 : 0;
            return functionReturnValue;
        }

        
        /// <summary>
        /// Dir returns the first matching name or an empty string, so any non-empty result means a
        /// file matches FilePath, which may contain wildcards, with the given attributes.
        /// </summary>
        public bool DoesFileExist(string FilePath, FileAttribute FileAttr = FileAttribute.Normal)
        {
            //This function tests for the existence of a file
            if (Strings.Len(FileSystem.Dir(FilePath, FileAttr)) > 0)
                return true;
            else
                return false;

        }

        /// <summary>
        /// Works like WriteINI but writes to Filename instead of gszOutput.
        /// </summary>
        public string WriteINI2(string strsection, string strkey, string Strvalue, string Filename)
        {
            string functionReturnValue = default;
            int result = Convert.ToBoolean(WritePrivateProfileString(strsection, strkey, Strvalue, Filename)) ? -1 : 0;
            return functionReturnValue;
        }


        /// <summary>
        /// The count is raised before writing, so the first error is stored as ErrorCount=1 and
        /// ErrorMessage1. For example, code 7 with msg "x" is stored as "7, x".
        /// </summary>
        public void WriteAnError(int code, string msg)
        {
            gcErrors = checked(gcErrors + 1);
            WriteINI("Header", "ErrorCount", Strings.Format(gcErrors, ""));
            WriteINI("Header", "ErrorMessage" + Strings.Format(gcErrors, ""), (Strings.Format(code, "") + ", " + msg));
        }

        /// <summary>
        /// No count key is written for warnings, only WarningMessageN, numbered from 1.
        /// </summary>
        public void WriteAWarning(int code, string msg)
        {
            gcWarnings = checked(gcWarnings + 1);
            WriteINI("Header", "WarningMessage" + Strings.Format(gcWarnings, ""), (Strings.Format(code, "") + ", " + msg));
        }

        /// <summary>
        /// Calls the ANSI DeleteFileA and discards its return value, so a failed delete raises
        /// nothing.
        /// </summary>
        public void DeleteINIFile(string iniPath)
        {
            DeleteFile(ref iniPath);
        }

    }
}
