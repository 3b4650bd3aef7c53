/*
 * Keeps a folder of configuration files on disk in step with documents stored in a database under
 * a base path. A "Manifest" document lists each file's key, content hash and timestamp. Sync
 * drives DoSync. DoSync first pulls: when the stored manifest is newer, it diffs it against the
 * previous one and copies changed or removed files into the data folder. Then, unless only a local
 * pull was asked for, it pushes files whose timestamps differ and rewrites the manifest.
 * mLastSync, mLastRV and the cached manifest carry state between calls, and the static wrappers
 * route every call to one lazily created instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Text;
using Dradetor.Net;

namespace Dradetor
{
    public class Config
    {
        /// <summary>
        /// Cached document set, cleared by DoSync and ResetSync so the next DBSet access builds a
        /// fresh one that sees current rows.
        /// </summary>
        protected DBSet mDBSet;

        //*** MANIFEST
        private readonly object _manifest = new object();
        /// <summary>
        /// Path of the manifest file last read by DiffManifest; DoSync records its write time
        /// before applying updates so a failed apply can put the time back.
        /// </summary>
        private string mManifestFile;
        /// <summary>
        /// Cached manifest document, guarded by _manifest; set to null by ResetSync and by
        /// DataReset events so the Manifest getter loads it again.
        /// </summary>
        protected Document mManifest;

        /// <summary>
        /// Ensures the DBChanged handler is attached only once, however many times Sync runs.
        /// </summary>
        private bool mConfigWatchStarted;
        /// <summary>
        /// DB.TSNow value at the last sync; 0 means none yet, which makes DoSync rebuild working
        /// files through RestoreWorking when a manifest exists.
        /// </summary>
        protected int mLastSync;
        /// <summary>
        /// Manifest content revision seen at the last sync; a differing value flags this
        /// configuration as changed.
        /// </summary>
        protected ulong mLastRV;
        /// <summary>
        /// Database folder path; documents are addressed as mBaseDir + "/" + key.
        /// </summary>
        protected readonly string mBaseDir;
        /// <summary>
        /// Disk folder holding the working files; keys are paths relative to it with forward
        /// slashes.
        /// </summary>
        protected readonly string mDataDir;
        /// <summary>
        /// Single shared instance behind the static Dradetor property.
        /// </summary>
        private static Config sConfig = null;

        public Config(string baseDir, string dataDir)
        {
            mBaseDir = baseDir;
            mDataDir = dataDir;
        }

        /// <summary>
        /// Used only in the verbose log lines written by DoSync.
        /// </summary>
        public virtual string Name
        {
            get { return "Fennoza"; }
        }

        /// <summary>
        /// Flag OR'ed into results when a change is not tied to a named item, and reported by the
        /// event handler when an event names none.
        /// </summary>
        public virtual EFactoryData FactoryData
        {
            get
            {
                return EFactoryData.Config;
            }
        }

        /// <summary>
        /// Decides whether the working file at mDataDir/item.Url may be replaced, comparing
        /// item.Rev with the file's write time as a timestamp. Delete and UpdateWorking always
        /// pass; NotSame passes on any difference; the default passes only when the incoming
        /// revision is newer. For example, Rev 500 against a file at 480 passes, but 480 against
        /// 500 does not. working is set even when false is returned.
        /// </summary>
        public virtual bool CanReviseLocal((string File, string Url, int Rev, EUpdate Flag) item, out FileInfo working)
        {
            var path = Path.Combine(mDataDir, item.Url);
            working = new FileInfo(path);
            var mrev = BConverters.DTToTS(working.LastWriteTime);
            if (item.Flag == EUpdate.Delete) return true;
            // When both files exist, GetTimestamp (which subclasses may override) is taken as the
            // truth and the working file's write time is rewritten to match it, so this comparison
            // and later ones agree.
            if (working.Exists && !item.File.IsBlank())
            {
                var rev = GetTimestamp(working.FullName);
                if (mrev != rev)
                {
                    mrev = rev;
                    working.LastWriteTime = BConverters.TSToDT(mrev);
                }
            }
            if (item.Flag == EUpdate.UpdateWorking) return true;
            if (item.Flag == EUpdate.NotSame) return item.Rev != mrev;
            return item.Rev > mrev;
        }

        /// <summary>
        /// Converts the write time with BConverters.DTToTS; overriding this and SetTimestamp
        /// changes how every revision comparison in this class is made.
        /// </summary>
        protected virtual int GetTimestamp(string file)
        {
            return BConverters.DTToTS(File.GetLastWriteTime(file));
        }

        protected virtual void SetTimestamp(string file, DateTime dt)
        {
            File.SetLastWriteTime(file, dt);
        }

        /// <summary>
        /// Lists (full path, key, timestamp) for the files to push. With no targets it takes *.curl
        /// and *.px under System, skipping hidden files and desktop.ini, plus every file under
        /// Machine, Misc and Legacy where those folders exist. The key strips mDataDir and uses
        /// forward slashes, e.g. mDataDir "C:\Data" and "C:\Data\Machine\a.xml" give
        /// "Machine/a.xml".
        /// </summary>
        protected virtual IEnumerable<(string, string, int)> GetFiles(params string[] targets)
        {
            string dir;
            if (targets.IsBlank())
            {
                //Files in support dir
                dir = Path.Combine(mDataDir, "System");
                foreach (var item in GetFiles(dir, "*.curl"))
                    yield return (item, item.Replace(mDataDir, "").Replace('\\', '/').TrimStart('/'), GetTimestamp(item));
                foreach (var item in GetFiles(dir, "*.px"))
                    yield return (item, item.Replace(mDataDir, "").Replace('\\', '/').TrimStart('/'), GetTimestamp(item));

                dir = Path.Combine(mDataDir, "Machine");
                if (dir.IsDir())
                {
                    foreach (var item in Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories))
                        yield return (item, item.Replace(mDataDir, "").Replace('\\', '/').TrimStart('/'), GetTimestamp(item));
                }

                dir = Path.Combine(mDataDir, "Misc");
                if (dir.IsDir())
                {
                    foreach (var item in Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories))
                        yield return (item, item.Replace(mDataDir, "").Replace('\\', '/').TrimStart('/'), GetTimestamp(item));
                }

                dir = Path.Combine(mDataDir, "Legacy");
                if (dir.IsDir())
                {
                    foreach (var item in Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories))
                        yield return (item, item.Replace(mDataDir, "").Replace('\\', '/').TrimStart('/'), GetTimestamp(item));
                }
            }
            else
            {
                // Named targets are resolved under mDataDir with no existence check, so DoSync can
                // push a single file by its key.
                foreach (var target in targets)
                {
                    var item = Path.GetFullPath(Path.Combine(mDataDir, target));
                    yield return (item, item.Replace(mDataDir, "").Replace('\\', '/').TrimStart('/'), GetTimestamp(item));
                }
            }
        }

        /// <summary>
        /// Yields the full paths of matching files in folder and all its subfolders; a missing
        /// folder yields nothing.
        /// </summary>
        protected IEnumerable<string> GetFiles(string folder, string pattern = "*")
        {
            var d = new DirectoryInfo(folder);
            if (!d.Exists) yield break;
            var files = d.GetFiles(pattern, SearchOption.AllDirectories);
            foreach (var item in files)
            {
                if (item.Attributes.HasFlag(FileAttributes.Hidden) || item.Name.EqualsIC("desktop.ini"))
                    continue;
                yield return item.FullName;
            }
        }

        /// <summary>
        /// Runs DoSync inside Act.TrySafeWrite on mBaseDir and returns true when anything changed.
        /// A Machine change also schedules, through Act.Delay, a machine sync followed by a full
        /// config sync when this was not a local-only call. The finally attaches the change watcher
        /// even when DoSync throws.
        /// </summary>
        protected bool Sync(bool iOnlyLocal, params string[] targets)
        {
            try
            {
                var rc = Act.TrySafeWrite(() =>
                {
                    return DoSync(iOnlyLocal, targets);
                }, mBaseDir);

                if (rc.HasFlag(EFactoryData.Machine))
                {
                    Act.Delay(() =>
                    {
                        if (FX.SyncMachines())
                            if (!iOnlyLocal) FX.SyncConfig(false);
                    }, 100, int.MaxValue, true);
                    return true;
                }
                return rc != 0;
            }
            finally { WatchConfigChanges(); }
        }

        /// <summary>
        /// Called when a working file cannot be deleted or copied; the base does nothing, and
        /// ApplyUpdate retries the copy once after calling it.
        /// </summary>
        protected virtual bool TryReleaseLock(string target)
        {
            return false;
        }

        /// <summary>
        /// Pulls manifest differences into the data folder. Deleted entries are removed from disk
        /// first. An entry whose third field is "0" is copied at once through DoSyncWorkingCopy.
        /// Others are queued only when the document's local file exists, using the manifest
        /// timestamp as revision (or the document's TSModified when it does not parse), then
        /// applied together. Result flags come from the document name, run through GetPathWOExtn
        /// and parsed as EFactoryData; names that do not parse add nothing.
        /// </summary>
        protected virtual EFactoryData ApplyUpdates(
            Dictionary<string, (string File, string Url, string TSRV)> updated,
            Dictionary<string, (string File, string Url, string TSRV)> deleted)
        {
            EFactoryData rc = default;
            DBSet ds = DBSet;
            var b = mBaseDir + "/";
            List<(string, string, int, EUpdate)> asyncs = new List<(string, string, int, EUpdate)>();
            int ca = 0;
            if (deleted != null)
            {
                foreach (var itm in deleted)
                {
                    if (DoSyncWorkingCopy(itm.Value, EUpdate.Delete)) rc |= FactoryData;
                }
            }
            foreach (var update in updated)
            {
                ca++;
                var url = b + update.Key;
                var flag = EUpdate.Default;
                //actually modified
                if (update.Value.TSRV == "0")
                {
                    if (DoSyncWorkingCopy(update.Value, flag)) rc |= FactoryData;
                    continue;
                }

                var doc = ds.Documents[url];
                if (doc != null)
                {
                    // When the remote content changed, the working file is overwritten whatever
                    // its time, instead of only when the incoming revision is newer.
                    if (Local.RemoteContentUpdated(doc))
                        flag = EUpdate.UpdateWorking;
                    string file = Local.GetFile(doc);
                    if (file.IsFile())
                    {
                        if (!int.TryParse(update.Value.TSRV, out var rev)) rev = doc.TSModified;
                        asyncs.Add((file, update.Key, rev, flag));

                        Enum.TryParse(doc.Name.GetPathWOExtn(), true, out EFactoryData data);
                        rc |= data;
                    }
                }
            }
            if (asyncs.Count > 0)
            {
                ApplyUpdates(asyncs);
            }
            return rc;
        }

        /// <summary>
        /// Applies each queued item and returns true if at least one was written.
        /// </summary>
        bool ApplyUpdates(IEnumerable<(string File, string Url, int Rev, EUpdate Flag)> items)
        {
            EFactoryData rc = default;
            foreach (var item in items)
            {
                if (ApplyUpdate(item)) rc |= EFactoryData.Config;
            }
            return rc == 0 ? false : true;
        }

        /// <summary>
        /// When CanReviseLocal allows it, replaces the working file: creates its folder, deletes
        /// the old file, then for anything but Delete copies item.File over it. Returns true
        /// whenever the check passed.
        /// </summary>
        protected bool ApplyUpdate((string File, string Url, int Rev, EUpdate Flag) item)
        {
            if (CanReviseLocal(item, out var working))
            {
                Act.Try(() =>
                {
                    if (!working.Directory.Exists) working.Directory.Create();
                    //need to delete to deal with specific needs of hiding etc..
                    try
                    {
                        if (working.Exists) working.Delete();
                    }
                    catch (IOException)
                    { TryReleaseLock(item.Url); }

                    // A Delete item stops once the file is removed; its File is null.
                    if (item.Flag == EUpdate.Delete) return;
                    try { File.Copy(item.File, working.FullName, true); }
                    catch
                    {
                        TryReleaseLock(item.Url);
                        File.Copy(item.File, working.FullName, true);
                    }
                    working.Refresh();
                    // Stamping with item.Rev makes the default check in CanReviseLocal fail until
                    // a newer revision arrives, so the same file is not copied again.
                    working.LastWriteTime = BConverters.TSToDT(item.Rev);
                });
                return true;
            }
            return false;
        }

        /// <summary>
        /// make sure to be current
        /// </summary>
        protected DBSet DBSet { get { return mDBSet ?? (mDBSet = new DBSet(false)); } }

        /// <summary>
        /// Returns the manifest document under the _manifest lock. A cached copy has its TSModified
        /// and RV refreshed from its Documents row. When that row is no longer found, the whole
        /// sync state is reset and the folders are refreshed. When mManifest is null or its
        /// TSModified is 0, it is loaded again from mBaseDir + "/Manifest", which may give null.
        /// </summary>
        public Document Manifest
        {
            get
            {
                lock (_manifest)
                {
                    if (mManifest != null)
                    {
                        var row = DB.QueryRow("SELECT TSModified, CAST (RV AS bigint) AS RV FROM Documents WHERE ID={0} AND UID={1}", mManifest.ID, mManifest.UID);
                        if (row != null && row.Count == 2)
                        {
                            mManifest.TSModified = (int)row[0];
                            mManifest.RV = (ulong)(long)row[1];
                        }
                        else
                        {
                            ResetSync();
                            DB.RefreshFolders();
                        }
                    }
                    if (mManifest == null || mManifest.TSModified == 0)
                        mManifest = DBSet.Documents[mBaseDir + "/Manifest"];    //reload if needed
                    return mManifest;
                }
            }
        }

        protected virtual ulong GetContentRV(string path)
        {
            return Local.GetContentRV(path);
        }

        /// <summary>
        /// Reads the manifest at mManifestFile (Local.GetPath on first use) and the one at
        /// Local.GetFile, which becomes the new mManifestFile. updated keeps entries whose second
        /// field (the hash DoSync writes) is new or differs. deleted holds earlier entries absent
        /// from the new list, or stays null. local ends as the full new list. Example: earlier
        /// {a:h1, b:h2}, new {a:h1, c:h3} gives updated {c}, deleted {b}, local {a, c}. A null or
        /// empty earlier list removes nothing.
        /// </summary>
        void DiffManifest(Document manifest
            , out Dictionary<string, (string File, string Url, string TSRV)> local
            , out Dictionary<string, (string File, string Url, string TSRV)> updated
            , out Dictionary<string, (string File, string Url, string TSRV)> deleted)
        {
            string file;

            file = mManifestFile;
            if (mManifestFile.IsBlank()) file = (mManifestFile = Local.GetPath(manifest));

            //1 check working copy
            local = ReadManifest(file);
            GetContentRV(file);

            //2 check changed file
            updated = ReadManifest(mManifestFile = Local.GetFile(manifest));
            deleted = null;

            var tmp = updated.ToDict(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
            //3 determined delta
            if (!local.IsBlank())
            {
                foreach (var item in tmp)
                {
                    if (local.TryGetValue(item.Key, out var x))
                    {
                        if (x.Url == item.Value.Url)
                        {
                            updated.Remove(item.Key);
                        }
                    }
                }
                foreach (var item in tmp)
                    local.Remove(item.Key);
                if (local.Count > 0) deleted = local;
            }
            local = tmp;//we need local to be same as updated even if 0
        }

        /// <summary>
        /// Runs the pull, then, unless iOnlyLocal, the push, returning the EFactoryData flags of
        /// what changed.
        /// </summary>
        private EFactoryData DoSync(bool iOnlyLocal, string[] targets)
        {
            EFactoryData rci = EFactoryData.Nothing;
            // Local-only calls within one DB.TSNow unit of the last sync return at once, e.g.
            // mLastSync 1000 and TSNow 1001 gives Nothing.
            if (iOnlyLocal && DB.TSNow - mLastSync <= 1) return rci;

            Dictionary<string, (string File, string Url, string TSRV)> localonly = null;
            // Dropping the cached set makes DBSet reload, so the lookups below see rows written
            // elsewhere.
            mDBSet = null;
            var ds = DBSet;
            var manifest = Manifest;
            if (manifest != null)
            {
                //1.1 Reset all if local timestamp is 0 -- should never happen
                if (mLastSync == 0)
                {
                    if (RestoreWorking()) rci |= FactoryData;
                    if (iOnlyLocal) return rci;
                }
                //1.1 Startup / other instance
                else if (Local.Obsolete(manifest))
                {
                    if (targets.IsBlank()) ds.Documents.Set(mBaseDir);
                    DateTime? tsManifest = null;
                    // Records the write time so the catch can set it back on the manifest file at
                    // Local.GetPath, or delete that file when there was none.
                    if (mManifestFile.IsFile()) tsManifest = File.GetLastWriteTime(mManifestFile);

                    //local manifest
                    DiffManifest(manifest, out localonly, out var updated, out var deleted);
                    if (updated.Count > 0 || deleted?.Count > 0)
                    {
                        try
                        {
                            var applied = ApplyUpdates(updated, deleted);
                            rci |= applied;
                            if (applied != 0) BA.Out(EOut.Verbose, "Local {0} config updated.", Name);
                        }
                        catch
                        {
                            string file = Local.GetPath(manifest);  //to reset
                            if (!tsManifest.HasValue) StringExtensions.DeletePath(file);
                            else File.SetLastWriteTime(file, tsManifest.Value);
                        }
                    }
                    //reset again to make it sync
                    mLastSync = DB.TSNow;
                }
                // Any change in the manifest's content revision since the last sync flags this
                // configuration, even when no file was copied.
                if (mLastRV != manifest.GetContentRV()) { mLastRV = manifest.GetContentRV(); rci |= FactoryData; }
            }

            if (!iOnlyLocal)
            {
                var b = mBaseDir + "/";
                // When no pull ran, the push compares against the manifest at Local.GetPath, or an
                // empty one when that file is missing.
                if (localonly == null) localonly = ReadManifest(Local.GetPath(manifest));
                if (localonly == null) localonly = new Dictionary<string, (string, string, string)>(StringComparer.OrdinalIgnoreCase);

                // Starts as every manifest key; each file found on disk is removed from it, so
                // what remains had no file.
                var deleted = localonly.ToDict(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
                bool changed = false;
                foreach ((string File, string Url, int Rev) dr in GetFiles(targets).ToList())
                {
                    deleted.Remove(dr.Url);
                    var url = b + dr.Url;
                    var doc = ds.Documents[url];
                    var rev = dr.Rev.ToString();

                    // A file is examined only when it is missing from the manifest or its
                    // timestamp differs from the recorded one, e.g. recorded "480" and a file at
                    // 500.
                    if (!localonly.TryGetValue(dr.Url, out (string File, string Url, string tsrv) xdata) || xdata.tsrv != rev)
                    {
                        var ismissing = doc == null;
                        EFactoryData dt;
                        using (Stream stm = OpenStream(dr.File))
                        {
                            if (ismissing)
                            {
                                // A file with no document yet gets a new Master document in its
                                // parent folder, which is created if needed.
                                var v = DBPath.GetNameAndParent(url);
                                {
                                    doc = DB.Save(new Document
                                    {
                                        Name = v.Item1,
                                        FolderID = DB.GetFolder(v.Item2, true).ID,
                                        StateID = S.Master,
                                    });
                                }
                            }

                            var hash = stm.ComputeHash().ToS();
                            // A hash equal to the recorded one means only the timestamp moved, so
                            // nothing is saved and no event fires; continue leaves the using block
                            // and disposes the stream.
                            if (hash == xdata.Url) continue;

                            changed = true;
                            // The document takes the current time and the file is given the same
                            // write time, so the next push finds matching timestamps and skips it.
                            doc.TSModified = DB.TSNow;
                            if (dr.File.IsFile()) SetTimestamp(dr.File, BConverters.TSToDT(doc.TSModified));
                            Save(doc, stm, hash);

                            // The entry becomes (key, hash, timestamp), the three fields
                            // ReadManifest and DiffManifest expect.
                            localonly[dr.Url] = (dr.Url, hash, doc.TSModified.ToString());
                        }

                        Enum.TryParse(doc.Name.GetPathWOExtn(), true, out dt);
                        rci |= dt;
                        DB.FireEvent(EventID.DataChanged, url, ismissing ? EventOp.Create : EventOp.Ping);   //updated
                    }
                }
                // Keys left in deleted also count as a change and force the manifest to be
                // rewritten.
                changed |= !deleted.IsBlank();
                if (changed)
                {
                    // In both cases deleted is then rebuilt from manifest entries whose file is
                    // gone from mDataDir, so a targeted sync never drops other keys that still
                    // have files.
                    if (!targets.IsBlank()) deleted.Clear();  //partial update
                    // The text starts with a "1" line, which ReadManifest drops because it has
                    // fewer than three fields. One "key,hash,timestamp" line follows per entry,
                    // sorted by key, with the key lowercased.
                    var sb = new StringBuilder("1").AppendLine();
                    localonly.ForEach(x =>
                    {
                        if (!Path.Combine(mDataDir, x.Key).IsFile()) deleted[x.Key] = x.Value;
                    });
                    foreach (var del in deleted)
                    {
                        var url = b + del.Key;
                        var doc = ds.Documents[url];
                        if (doc != null)
                        {
                            DB.Delete(doc);
                            //fire event on actual process
                        }
                        localonly.Remove(del.Key);
                    }
                    localonly.Values.OrderBy(x => x.File).ForEach(x =>
                    {
                        sb.AppendLine($"{x.File.ToLower()},{x.Url},{x.TSRV}");
                    });
                    bool ismissing = false;
                    // The first push with no manifest creates it under mBaseDir.
                    if (manifest == null)
                    {
                        ismissing = true;
                        manifest = DB.Save(new Document
                        {
                            Name = "Manifest",
                            FolderID = DB.GetFolder(b, true).ID,
                            StateID = S.Master,
                        });
                    }

                    // After storing, the time and content revision are recorded, so the next
                    // pull's revision check does not flag this instance's own write.
                    SaveData(manifest, sb.ToString().ToB());
                    mLastSync = DB.TSNow;
                    if (manifest != null) mLastRV = manifest.GetContentRV();
                    DB.FireEvent(EventID.DataChanged, mBaseDir, ismissing ? EventOp.Create : EventOp.Ping);   //updated
                    var op = ismissing ? "created" : "updated";
                    BA.Out(EOut.Verbose, "Remote {0} config {1}", Name, op);
                }
            }
            //refresh
            mLastSync = DB.TSNow;
            return rci;
        }

        /// <summary>
        /// Clears the cached manifest, the document set and the sync markers. The next DoSync then
        /// sees mLastSync 0 and, when a manifest exists, rebuilds working files through
        /// RestoreWorking.
        /// </summary>
        public void ResetSync()
        {
            mManifest = null;
            mDBSet = null;
            mLastSync = 0;
            mLastRV = 0;
        }

        /// <summary>
        /// Rebuilds the data folder from the cached manifest. Files for entries listed as deleted
        /// are removed, then every stored entry whose working file time differs is copied
        /// (NotSame). Returns false without a cached manifest or when the stored list is empty.
        /// </summary>
        protected bool RestoreWorking()
        {
            var manifest = mManifest;
            if (manifest == null) return false;
            DBSet.Documents.Set(mBaseDir);
            DiffManifest(manifest, out var localonly, out var updated, out var deleted);
            if (localonly.IsBlank()) return false;
            bool res = false;
            if (deleted != null)
            {
                foreach (var item in deleted)
                {
                    res |= DoSyncWorkingCopy(item.Value, EUpdate.Delete);
                    localonly.Remove(item.Key);
                }
            }
            foreach (var item in localonly)
                res |= DoSyncWorkingCopy(item.Value, EUpdate.NotSame);

            mLastSync = DB.TSNow;
            mLastRV = manifest.GetContentRV();
            return res;
        }

        /// <summary>
        /// Writes the content with its hash, sets the byte count from the stream length and reloads
        /// RV. A local copy is written only for seekable streams whose target folder exists,
        /// rewinding to the start first.
        /// </summary>
        protected static void Save(Document doc, Stream stm, string hash)
        {
            DB.Save(doc, stm, null, 0, hash);
            doc.Bytes = (int)stm.Length;
            DB.Save(doc);
            doc.RV = DB.GetRV(doc.ID);

            try
            {
                if (stm.CanSeek)
                {
                    var path = Local.GetPath(doc);
                    if (Directory.Exists(Path.GetDirectoryName(path)))
                    {
                        stm.Position = 0;
                        Local.SaveLocal(doc, stm, path);
                    }
                }
            }
            catch { }   //ignore local
        }

        /// <summary>
        /// Writes the bytes, length and RV like Save; when the local copy cannot be written, it
        /// falls back to Local.GetFile.
        /// </summary>
        protected static void SaveData(Document doc, byte[] data)
        {
            DB.Save(doc, data, null);
            doc.Bytes = data.Length;
            DB.Save(doc);
            doc.RV = DB.GetRV(doc.ID);
            try
            {
                Local.SaveLocal(doc, new MemoryStream(data), Local.GetPath(doc));
            }
            catch { Local.GetFile(doc); }
        }

        /// <summary>
        /// Syncs one working file by key from the cached manifest. manifest holds the TSModified
        /// seen at the last call, and nothing is read while it still matches. A caller passing 0
        /// always checks and gets back the current TSModified for its next call. Returns false
        /// without a cached manifest or when the key is not listed.
        /// </summary>
        private bool DoSyncWorkingCopy(string url, ref int manifest)
        {
            if (mManifest == null) return false;
            if (manifest > 0 && manifest == mManifest.TSModified) return false;
            var entries = ReadManifest(Local.GetPath(mManifest));
            if (entries == null || !entries.TryGetValue(url, out var data)) return false;
            var res = DoSyncWorkingCopy(data);
            manifest = mManifest.TSModified;
            return res;
        }

        /// <summary>
        /// Sets the document's TSModified to now, both in memory and in its Documents row; returns
        /// true when a row was updated, false for an unknown key.
        /// </summary>
        private bool DoUpdateRV(string url)
        {
            var doc = DBSet.Documents[mBaseDir + "/" + url];
            if (doc == null) return false;
            doc.TSModified = DB.TSNow;
            return 0 < DB.Exec("UPDATE Documents SET TSModified={1} WHERE ID={0}", doc.ID, doc.TSModified);
        }

        /// <summary>
        /// item.File is the manifest key. Delete removes the working file without a database
        /// lookup. Otherwise the document's local file is copied with TSModified as the revision,
        /// forced by UpdateWorking when Local.RemoteContentUpdated. Returns false when no document
        /// exists.
        /// </summary>
        protected virtual bool DoSyncWorkingCopy((string File, string Url, string Data) item, EUpdate flag = EUpdate.Default)
        {
            var url = item.File;
            if (flag == EUpdate.Delete)
                return ApplyUpdate((null, url, 0, flag));
            var doc = DBSet.Documents[mBaseDir + "/" + url];
            if (doc == null) return false;
            if (flag != EUpdate.UpdateWorking && Local.RemoteContentUpdated(doc))
                flag = EUpdate.UpdateWorking;
            return ApplyUpdate((Local.GetFile(doc), url, doc.TSModified, flag));
        }

        /// <summary>
        /// Attaches the DBChanged handler once and asks DBEvents for DataChanged and DataReset; a
        /// batch with DataReset drops the cached manifest under its lock.
        /// </summary>
        public void WatchConfigChanges()
        {
            if (mConfigWatchStarted) return;
            mConfigWatchStarted = true;
            //Register Config file changes
            DBEvents.DBChanged += (evs) =>
            {
                //refresh
                bool manifestreset = false;
                if (!evs.IsBlank() && evs.Any(x => x.Event == EventID.DataReset))
                {
                    lock (_manifest)
                    {
                        mManifest = null;
                    }
                }
                manifestreset = false;
                // Only DataChanged events count, and only those with op UpdateMaster or an item
                // path containing mBaseDir, ignoring case.
                evs.Where(ed => 
                {
                    if (ed.Event == EventID.DataChanged && ((manifestreset = ed.Op == EventOp.UpdateMaster) 
                    || ((ed.Item?.ToString() ?? "").ContainsIC(mBaseDir)))) return true; return false;
                }).ForEach(e =>
                {
                    EFactoryData data = default;
                    // An event is reported when its op was UpdateMaster or its item name parses as
                    // EFactoryData. For UpdateMaster, and for a parsed value of 0, FactoryData is
                    // reported instead.
                    if (manifestreset || Enum.TryParse(DBPath.GetNameWOExtn(e.Item?.ToString() ?? ""), true, out data))
                    {
                        if (data == 0) data = FactoryData;
                        OnConfigChanged(data);
                    }
                });
            };
            DBEvents.Watch(EventID.DataChanged);
            DBEvents.Watch(EventID.DataReset);
        }

        /// <summary>
        /// The last recorded manifest content revision; SyncLocal hands it out through rvCfg.
        /// </summary>
        public ulong ManfiestRevision { get { return mLastRV; } }

        /// <summary>
        /// The base forwards to PX.FireFactoryDataChanged.
        /// </summary>
        protected virtual void OnConfigChanged(EFactoryData fd)
        {
            PX.FireFactoryDataChanged(fd);
        }

        /// <summary>
        /// manifestRev is carried between calls, so repeated checks skip rereading the manifest
        /// until it changes.
        /// </summary>
        internal static bool CheckWorkingCopy(string target, ref int manifestRev)
        {
            return Dradetor.DoSyncWorkingCopy(target, ref manifestRev);
        }

        internal static bool UpdateRV(string target)
        {
            return Dradetor.DoUpdateRV(target);
        }

        /// <summary>
        /// Pushes one file, given by its key under the data folder, and rewrites the manifest if
        /// its content changed.
        /// </summary>
        internal static bool Save(string target)
        {
            return Dradetor.Sync(false, target);
        }

        /// <summary>
        /// Pulls only; no local file is pushed.
        /// </summary>
        internal static bool SyncLocal(params string[] targets)
        {
            return Dradetor.Sync(true, targets);
        }

        internal static bool SyncLocal(out ulong rvCfg, params string[] targets)
        {
            var retv = Dradetor.Sync(true, targets);
            rvCfg = Dradetor.ManfiestRevision;
            return retv;
        }

        internal static bool Sync(params string[] targets)
        {
            return Dradetor.Sync(false, targets);
        }

        /// <summary>
        /// The next sync then starts with mLastSync 0, as on first use.
        /// </summary>
        public static void Reload()
        {
            Dradetor.ResetSync();
        }

        /// <summary>The files of this configuration: (full path, key under the data folder, timestamp).</summary>
        internal IEnumerable<(string, string, int)> Files => GetFiles();

        /// <summary>The files of the Dradetor configuration.</summary>
        internal static IEnumerable<(string, string, int)> DradetorFiles => Dradetor.Files;

        /// <summary>
        /// Shared instance with documents under "/Etc/Config/Dradetor" and files in PX.DataDir,
        /// created on first access.
        /// </summary>
        private static Config Dradetor
        {
            get { return sConfig ?? (sConfig = new Config("/Etc/Config/Dradetor", PX.DataDir)); }
        }

        /// <summary>
        /// Returns null when the file is missing. Lines with fewer than three comma fields, like
        /// the "1" header, are dropped, and extra fields are ignored. Entries are keyed by the
        /// first field ignoring case, e.g. "machine/a.xml,h1,500" gives key "machine/a.xml" with
        /// hash "h1" and timestamp "500".
        /// </summary>
        protected static Dictionary<string, (string File, string Url, string Data)> ReadManifest(string file)
        {
            if (!file.IsFile()) return null;
            return File.ReadAllLines(file).Select(str => str.Split(',')).Where(x => x.Length >= 3).Select(w => (w[0], w[1], w[2])).ToDict(x => x.Item1, x => x, Compare.StrIC);
        }

        /// <summary>
        /// A null result from PX.OpenRead becomes an empty stream, so DoSync still hashes and saves
        /// zero bytes.
        /// </summary>
        internal static Stream OpenStream(string target)
        {
            var stm = PX.OpenRead(target);
            if (stm == null) stm = new MemoryStream();
            return stm;
        }
    }
}
