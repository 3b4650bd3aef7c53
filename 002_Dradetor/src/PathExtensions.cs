/*
 * String helpers that split or replace the extension after the last dot of a path, plus a routine
 * that adds full-control allow rules to a directory's access list. ChangePathExtn and
 * GetNameWOExtn both build on GetPathWOExtn. SetPublicAccess and SetUserAccess differ only in
 * which well-known groups SetAccess grants rights to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Dradetor
{
    public static class PathExtensions
    {
        /// <summary>
        /// Returns the text from the last dot, dot included, so "a.txt" gives ".txt". A trailing
        /// dot or no dot gives "".
        /// </summary>
        public static string GetPathExtn(this string path)
        {
            if (string.IsNullOrEmpty(path))
                return "";

	        var nDot = path.LastIndexOf('.');
            if ((nDot >= 0) && (nDot < (path.Length - 1)))
                return path.Substring(nDot);
            return "";
        }

        /// <summary>
        /// Swaps the extension, so "report.txt" with "csv" or ".csv" gives "report.csv". A null or
        /// blank extn returns the path with its extension removed.
        /// </summary>
        public static string ChangePathExtn(this string path, string extn)
        { 
            if (path.IsBlank())
                return "";
            path = path.GetPathWOExtn();
            if (extn is not null)
                extn = extn.Trim();
            if (extn.IsBlank())
                return path;
            if (extn[0] != '.')
                extn = '.' + extn; // we want a separator
            return path + extn;
        }

        public static string GetPathWOExtn(this string name)
        {
            if (name.IsBlank())
                return "";

	        // As in GetPathExtn, a dot in the last position is not treated as an extension and is
	        // kept.
	        var nDot = name.LastIndexOf('.');
            if ((nDot >= 0) && (nDot < (name.Length - 1)))
                name = name.Substring(0, nDot);
            return name;
        }

		public static string GetNameWOExtn(this string path)
        { 
            if (path.IsBlank())
                return "";
            var stem = Path.GetFileName(path).GetPathWOExtn();
            // Strips a leading "px:" from the file stem.
            return stem.StartsWith("px:") ? stem[3..] : stem;
        }

        public static void SetPublicAccess(this DirectoryInfo dir)
        {
            SetAccess(dir, true);
        }

        public static void SetUserAccess(this DirectoryInfo dir)
        {
            SetAccess(dir, false);
        }

        /// <summary>
        /// Adds one FullControl allow rule per group, inherited by files and subdirectories. A
        /// missing directory is skipped, and any error while reading or writing the rules is
        /// swallowed, so callers get no sign of failure.
        /// </summary>
        private static void SetAccess(DirectoryInfo dir, bool everyone)
        {
            if (!dir.Exists) 
                return;
            try 
            {
                DirectorySecurity ds = dir.GetAccessControl();
                List<WellKnownSidType> sids = new();
                if (everyone)
                    sids.Add(WellKnownSidType.WorldSid);
                else  {
                    sids.Add(WellKnownSidType.BuiltinUsersSid);
                    sids.Add(WellKnownSidType.AuthenticatedUserSid);
                }

                var inherits = InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit;
                foreach (var sid in sids) {
                    ds.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), 
                        FileSystemRights.FullControl, inherits, PropagationFlags.None, 
                        AccessControlType.Allow));
                }

                dir.SetAccessControl(ds);
            }
            catch 
            {} // catch, and do nothing
        }
    }
}
