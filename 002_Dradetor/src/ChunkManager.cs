/*
 * Stores document revision content and thumbnails as files in a per-document folder tree, and can
 * also mirror each blob in a database through the callback. Writes are copied to a temp file by
 * WriteTmp and moved into the revision folder by MoveFile, then registered through the callback's
 * SetContent. With SQL backup on, the bytes also go to the database, and the version it returns is
 * stamped on the file. Reads go through FetchStream, which uses the local file when its stamp
 * matches the database version and otherwise downloads the content and caches it again. Thumbnails
 * carry a fixed header before the image bytes; InsertThumbnail writes it and GetThumbnail reads it
 * in the same field order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Dradetor
{
    internal class ChunkManager : ContentManager, IEnumerable<int>, System.Collections.IEnumerable
    {
        /// <summary>
        /// Lock shared by every instance; it serializes creating the temp folder and choosing the
        /// fallback temp directory.
        /// </summary>
        private static object _tmpsync = new object();
        /// <summary>
        /// Shared counter that WriteTmp increments atomically to name temp files, so concurrent
        /// writers in one process get distinct numbers.
        /// </summary>
        private static int midTemp;
        /// <summary>
        /// Fallback temp directory, chosen once when the temp folder under the location cannot be
        /// created and then reused by every instance.
        /// </summary>
        private static string mAltTemp;

        internal static int snCounter; // static to prevent duplicates while using multiple instances of DOE

        public ChunkManager(string localpath, IVFSCallback cb) : base(localpath, cb)
        {
        }


        public System.Collections.IEnumerator GetEnumerator()
        {
            // Forwards to the explicit IEnumerable<int> implementation, which walks the folder
            // tree.
            return ((IEnumerable<int>)this).GetEnumerator();
        }

        /// <summary>
        /// Reads the header in the order InsertThumbnail writes it: 8-byte magic, 2-byte version,
        /// 4-byte payload length, 4-byte width, 2-byte format and 2-byte caption height, 22 bytes
        /// in all, followed by the payload. A missing file or a wrong magic gives null.
        /// </summary>
        public override byte[] GetThumbnail(Id docid, short rev, out short format)
        {
            const long TMB_FILE_MAGIC = 5180923900412716397L;

            // Set before any early return, so the out value is 0 on every null path.
            format = 0;

            var path = GetThumbFile(docid, rev, false);
            using (var stm = FetchStream(docid, rev, "_.pxt", path))
            {
                if (stm == null)
                    return null;

                if (stm.ReadInt64() != TMB_FILE_MAGIC)
                    return null;

                // Skips the version field.
                stm.ReadInt16();
                int cb = stm.ReadInt32();
                stm.ReadInt32(); // width
                format = stm.ReadInt16();
                stm.ReadInt16(); // caption height

                var dataTmb = new byte[cb];
                // A zero payload length returns an empty array, not null.
                if (dataTmb.Length > 0)
                    stm.Read(dataTmb, 0, dataTmb.Length);
                return dataTmb;
            }
        }

        /// <summary>
        /// Without SQL backup this returns the local file, or null when it is missing. With backup,
        /// the file's creation-time stamp is compared with the database version; GetContentRV gives
        /// 0 for a missing file. When they differ, the content is downloaded, written to the path,
        /// stamped with the database version and returned as a memory stream over the downloaded
        /// bytes.
        /// </summary>
        private Stream FetchStream(Id docid, short rev, string url, string path)
        {
            if (!mCB.UsingSQLBackup)
                return path.IsFile() ? BA.OpenRead(path) : null;

            var rvfile = GetContentRV(path);
            var rvsql = mCB.GetContentRV(docid, rev, url);
            if (rvfile == rvsql && path.IsFile())
                return BA.OpenRead(path);

            var data = mCB.GetContent(docid, rev, url);
            if (data == null)
                return null;

            var stm = new MemoryStream(data);
            // The revision folder may not exist yet, because this content may never have been
            // stored locally.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var fw = BA.OpenWrite(path))
            {
                fw.Write(data, 0, data.Length);
                // Stamping the file after writing makes the next fetch match the version and read
                // locally.
                SetContentRV(path, rvsql);
                return stm;
            }
        }

        /// <summary>
        /// A null image is stored with a zero length. The buffer is moved into the revision folder
        /// as "_.pxt" and then registered through the callback.
        /// </summary>
        public override (Id, ulong) InsertThumbnail(Id docid, short revision, short format, byte[] data)
        {
            const long TMB_FILE_MAGIC = 5180923900412716397L;
            using (var dataTmb = new MemoryStream())
            {
                dataTmb.Write(TMB_FILE_MAGIC);
                dataTmb.Write((short)1);

                var len = data == null ? 0 : data.Length;
                dataTmb.Write(len);
                dataTmb.Write(1); // width
                dataTmb.Write(format);
                dataTmb.Write((short)0); // caption height

                if (len > 0)
                {
                    dataTmb.Write(data, 0, len);
                }

                dataTmb.Flush();
                // Rewinds the stream so WriteTmp copies it from the start.
                dataTmb.Position = 0;

                var tgt = MoveFile(WriteTmp(dataTmb), docid, revision, "_.pxt");
                // The registered length covers the header too: a 100-byte image gives 122.
                len = (int)dataTmb.Length;

                if (mCB.UsingSQLBackup)
                {
                    var (id, rv) = mCB.SetContent(docid, revision, "_.pxt", len, null, dataTmb.ToArray());
                    SetContentRV(tgt, rv);
                    return (id, rv);
                }
                return mCB.SetContent(docid, revision, "_.pxt", len, null, null);
            }
        }

        /// <summary>
        /// A null source returns (Id.Nil, 0). The whole source is buffered in memory so the same
        /// bytes can reach both the temp file and the database. The source is disposed in the
        /// finally block even when a step throws, so the caller hands over ownership.
        /// </summary>
        public override (Id, ulong) Write(Stream stmSrc, Id docid, short revision, string url, string hash)
        {
            if (stmSrc == null)
                return (Id.Nil, 0);

            try
            {
                using (var stmtmp = new MemoryStream())
                {
                    stmSrc.CopyTo(stmtmp);
                    stmtmp.Position = 0;
                    string tgt = MoveFile(WriteTmp(stmtmp), docid, revision, url);
                    int len = (int)stmtmp.Length;

                    if (mCB.UsingSQLBackup)
                    {
                        var (id, rv) = mCB.SetContent(docid, revision, url, len, hash, stmtmp.ToArray());
                        SetContentRV(tgt, rv);
                        return (id, rv);
                    }
                    return mCB.SetContent(docid, revision, url, len, hash, null);
                }
            }
            finally
            {
                stmSrc.Dispose();
            }
        }

        /// <summary>
        /// Missing content becomes Stream.Null, so callers get an empty stream instead of null. The
        /// caller owns the returned stream.
        /// </summary>
        public Stream Read(Id docid, short revision, string url)
        {
            var path = GetRevisionFile(docid, revision, url);
            var stm = FetchStream(docid, revision, url, path);
            if (stm == null)
                return Stream.Null;

            return stm;
        }

        /// <summary>
        /// Acts only with SQL backup: deleting the local copy makes the next Read fetch it from the
        /// database. Without backup the file is the only copy, so it is kept.
        /// </summary>
        public void ClearCaches(Id docid, short rev, string url)
        {
            if (!mCB.UsingSQLBackup)
                return;

            var tgtFile = GetRevisionFile(docid, rev, url);
            if (tgtFile.IsFile())
                tgtFile.DeletePath();
        }

        public void Delete(Id docid, short revision)
        {
        }

        public string GetRevisionFile(Id id, short revision, string url = null)
        {
            // A null url maps to the file name "_".
            return GetRevisionFile(id, revision, false, url);
        }

        private string GetRevisionFile(Id id, short revision, bool iEnsureFolder, string url)
        {
            return Path.Combine(GetRevisionDir(id, revision, iEnsureFolder), url ?? "_");
        }

        private string GetThumbFile(Id id, short revision, bool iEnsureFolder)
        {
            return GetRevisionFile(id, revision, iEnsureFolder, "_.pxt");
        }

        /// <summary>
        /// Walks two levels of hex-named folders under mLocation and the hex-named files in the
        /// second level, skipping names that do not parse, such as "temp" or "_". Each value is
        /// packed as i1 &lt;&lt; 20 | i2 &lt;&lt; 8 | (i3 &amp; 255): folders "1" and "2" with file
        /// "3" give 0x100203.
        /// </summary>
        IEnumerator<int> IEnumerable<int>.GetEnumerator()
        {
            if (!Directory.Exists(mLocation))
                yield break;

            foreach (var l1 in Directory.GetDirectories(mLocation))
            {
                if (!int.TryParse(Path.GetFileNameWithoutExtension(l1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int i1))
                    continue;

                foreach (var l2 in Directory.GetDirectories(l1))
                {
                    if (!int.TryParse(Path.GetFileNameWithoutExtension(l2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int i2))
                        continue;

                    // Tracks the names already seen in one second-level folder, so "A" and "A.pxt"
                    // are yielded once.
                    var done = new HashSet<int>();
                    var files = Directory.GetFiles(l2, "*.*", SearchOption.TopDirectoryOnly);
                    foreach (var l3 in files)
                    {
                        if (!int.TryParse(Path.GetFileNameWithoutExtension(l3), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int i3))
                            continue;

                        if (!done.Add(i3))
                            continue;

                        i3 = ((i1 << 20)) | ((i2 << 8)) | ((i3 & 255));
                        yield return i3;
                    }
                }
            }
        }

        /// <summary>
        /// Creates the revision folder and deletes any existing target, ignoring errors from that
        /// delete. If the move fails, the file is copied with overwrite and the temp file deletion
        /// is attempted. Any other failure is logged and rethrown. Returns the destination path.
        /// </summary>
        private string MoveFile(string tmpFile, Id id, short revision, string url)
        {
            try
            {
                var dstFile = GetRevisionFile(id, revision, true, url);

                if (dstFile.IsFile())
                {
                    Act.Try(() => File.Delete(dstFile));
                }
                try
                {
                    File.Move(tmpFile, dstFile);
                }
                catch
                {
                    File.Copy(tmpFile, dstFile, true);
                    try
                    { File.Delete(tmpFile); }
                    catch
                    { }
                }
                return dstFile;
            }
            catch (Exception x)
            {
                x.LogToFile();
                throw;
            }
        }

        /// <summary>
        /// The temp folder is created under the lock on first need; if it still does not exist, a
        /// temp directory from BA is used instead. Up to 10000 numbered names are then tried, and
        /// any failure moves on to the next number. A null stream leaves an empty file. If every
        /// attempt fails, the last name tried is returned.
        /// </summary>
        private string WriteTmp(Stream stmSrc)
        {
            string path = mLocation + "\\temp";

            if (!path.IsDir())
            {
                lock (_tmpsync)
                {
                    try
                    {
                        Directory.CreateDirectory(path);
                    }
                    catch
                    {
                    }
                    if (!path.IsDir())
                    {
                        // Sharing Violation - lack of appdata owned directory
                        if (mAltTemp.IsBlank())
                            mAltTemp = BA.GetTmpDir(null, true);
                        path = mAltTemp;
                    }
                }
            }

            var tmpName = "";
            for (int i = 0; i < 10000; ++i)
            {
                try
                {
                    tmpName = $"{path}\\{Interlocked.Increment(ref midTemp)}";
                    using (var miptr = File.Create(tmpName))
                    {
                        stmSrc?.CopyTo(miptr);
                        return tmpName;
                    }
                }
                catch
                {
                }
            }

            return tmpName;
        }

        /// <summary>
        /// Only snCounter is zeroed; the temp-file counter keeps running.
        /// </summary>
        internal static void ResetCounters()
        {
            snCounter = 0;
        }
    }
}
