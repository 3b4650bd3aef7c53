/*
 * Maps document ids and revisions to folder paths under a root, keeps the root's temp folder, and
 * stores a version number as a file's creation time. Construction calls Reset, which empties the
 * temp folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace Dradetor
{
    public class VFS
    {
        protected readonly string mLocation;

        public VFS(string localpath)
        {
            mLocation = localpath;

            Reset();
        }

        public string GetRevisionDir(Id id, short revision, bool iEnsureFolder)
        {
            // A revision of 0 or less becomes "_"; otherwise it is uppercase hex, so 26 gives
            // "1A".
            string r = (revision <= 0) ? "_" : revision.ToString("X");
            var rc = string.Format("{0}\\{1}", GetDir(id, false), r);

            if (iEnsureFolder && !Directory.Exists(rc))
                Directory.CreateDirectory(rc);

            return rc;
        }

        /// <summary>
        /// Grants user access on the temp folder and deletes its files, ignoring failures on single
        /// files. Other errors are logged, not thrown.
        /// </summary>
        public void Reset()
        {
            try
            {
                var tmps = Directory.CreateDirectory(mLocation + "\\temp");
                if (tmps.Exists)
                {
                    tmps.SetUserAccess();
                    foreach (var f in tmps.GetFiles())
                    {
                        try { f.Delete(); }
                        catch { }
                    }
                }
            }
            catch (Exception x)
            {
                x.LogToFile();
            }
        }

        /// <summary>
        /// Splits the id into 12, 10 and 10 bits: 0x100C05 gives root\1\3\5.
        /// </summary>
        private string GetDir(Id idDoc, bool iEnsureFolder)
        {
            int val = (int)idDoc;
            var rc = string.Format("{0}\\{1:X}\\{2:X}\\{3:X}",
                mLocation, (val >> 20) & 0xFFF, ((val >> 10) & 0x3FF), val & 0x3FF);

            if (iEnsureFolder && !Directory.Exists(rc))
                Directory.CreateDirectory(rc);

            return rc;
        }

        /// <summary>
        /// Returns the creation time as FILETIME ticks, or 0 for a missing file; FetchStream
        /// compares this with the database version.
        /// </summary>
        public ulong GetContentRV(string path)
        {
            if (!path.IsFile())
                return 0;

            return Convert.ToUInt64(File.GetCreationTimeUtc(path).ToFileTime());
        }

        public void SetContentRV(string path, ulong rv)
        {
            // Mono on Linux keeps no creation time, and refuses one before 1970 (a version is a small
            // number): there the file is not stamped, and its content is read again from the database.
            if (!path.IsFile() || Environment.OSVersion.Platform == PlatformID.Unix)
                return;

            // Writes the version as the creation time, so GetContentRV reads the same number back.
            File.SetCreationTimeUtc(path, DateTime.FromFileTime(Convert.ToInt64(rv)));
        }
    }
}
