/*
 * A per-session service endpoint that sits between remote clients and one shared database and
 * content store, answering licence pings, binary-encoded operations, SQL queries and document
 * content reads and writes. Database settings are read once into a static DbInfo that picks the
 * SQL backend, and every query opens its own connection through a locked factory. Content files go
 * through one ChunkManager shared by all sessions, while raw content rows are stored here with
 * deflate compression. Event notifications are queued in static lists and pushed to subscribed
 * callbacks in batches. Task locks live in one static list guarded by a single lock object.
 */
using Locking.API;
using Dradetor.Internal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Timers;

namespace Dradetor.Net
{
    /// <summary>
    /// PerSession gives each client session its own instance, so per-instance fields such as the
    /// user id, session, sinks and daily warnings are per client, while static fields are shared by
    /// every session.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    internal class PServer : Server, IPXService, IDisposable, IVFSCallback
    {
        #region Licensing
        /// <summary>
        /// Returns a status code rather than throwing. An unverifiable session or a lock whose
        /// Expiry has passed gives an error code, and a licence expiring within 15 days gives OK
        /// plus a warning that is sent at most once per day.
        /// </summary>
        public ERes Ping()
        {
            try
            {
                // Developer machines skip every session and licence check.
                if (BA.DeveloperMC) return ERes.OK;
                // With no session yet, the ping always succeeds. The checks below only apply once
                // BeginSession has attached one.
                if (Session != null)
                {
                    if (!Session.Query()) // failed to verify session credentials
                        return ERes.SessionError;
                    if (LockServer.Lock != null)
                    {
                        if (!Session.OK)
                            return ERes.SessionError;
                        else
                        {
                            // Example: Expiry 10 days from Today gives days = 10, so a warning is
                            // raised and OK is returned; Expiry 20 days away returns OK silently;
                            // Expiry yesterday gives a negative value and SerialExpired.
                            double days = (LockServer.Lock.Expiry - Today).TotalDays;
                            if (days < 0)
                                return ERes.SerialExpired;
                            else if (days <= 15)
                                WarnToday("Str.LicenseExpiresInDays", days);
                        }
                    }
                }
                return ERes.OK;
            }
            catch (LockException err) { return (ERes)err.Error; }
            catch { return ERes.Fail; }
        }

        #endregion
        #region Mandatory Members

        /// <summary>
        /// returns true if the service is up and running
        /// </summary>
        public bool IsRunning()
        {
            // Returns true unconditionally; a caller gets this answer only when the service is
            // reachable at all.
            return true;
        }

        #endregion
        #region Vault Members

        /// <summary>
        /// name of the database
        /// for MsSQL CE, this is in fact the full path to the DB
        /// for other databases, this helps us decide which database to connect to
        /// </summary>
        internal string DBLocation => Info.Location;

        /// <summary>
        /// DBName has already been given its default by GetDbInfo when the configured name is
        /// blank.
        /// </summary>
        internal string DBName => Info.DBName;

        internal Id UserID
        {
            get { return mUserID; }
            set { mUserID = value; }
        }
        /// <summary>
        /// Set by BeginSession from the request data and recorded as the author of content written
        /// by SetContent.
        /// </summary>
        private Id mUserID;
        private static readonly object _vfslock = new object();
        /// <summary>
        /// A single static ChunkManager is shared by every session. The PServer instance that first
        /// reads VFS is the one passed to it as its callback.
        /// </summary>
        private static ChunkManager sChunkManager;
        private ChunkManager VFS
        {
            // Double-checked locking: the unlocked read serves the common case, and the second
            // check inside the lock stops two threads that both saw null from creating two
            // managers.
            get
            {
                if (sChunkManager != null)
                    return sChunkManager;
                lock (_vfslock)
                {
                    if (sChunkManager != null)
                        return sChunkManager;
                    // The manager is rooted at the database location, made absolute by
                    // EnsureDirRooted.
                    sChunkManager = new ChunkManager(BA.EnsureDirRooted(DBLocation), this);
                    return sChunkManager;
                }
            }
        }
        #endregion
        #region Vault Operations

        private IPXCallback mCallback;
        /// <summary>
        /// Created on first use from IPC.GetSinkCB and cached for the rest of this session. It may
        /// still be null, which is why callers test it.
        /// </summary>
        internal IPXCallback Callback => mCallback ?? (mCallback = IPC.GetSinkCB());

        /// <summary>
        /// Rebuilds the database: it reloads settings, optionally drops the database and its
        /// folder, recreates both, resets the content store and announces DBReset. Any exception is
        /// logged and rethrown as a FaultException carrying the DAL's translated message.
        /// </summary>
        public void ResetDatabase(bool dropExisting)
        {
            try
            {
                BA.Ini.Section = "Database";
                // Init replaces the static Info, and with it the DAL, for all sessions, so later
                // queries from other sessions also use the reloaded settings.
                Init();

                if (dropExisting)
                {
                    DAL.DropDatabase();
                    // Collecting and waiting for finalizers after the drop lets objects still
                    // holding database resources be finalized before the folder is deleted below.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }

                string dbDir = Info.Location;
                // Refuses any data folder under the parent of the system directory. For example,
                // with a system directory of C:\Windows\System32, any location starting with
                // C:\Windows, compared case-insensitively, is rejected before anything is deleted.
                if (!Environment.SystemDirectory.IsBlank() && dbDir.StartsWithIC(Path.GetDirectoryName(Environment.SystemDirectory)))
                {
                    Except.PX("Invalid data folder '" + dbDir + "'");
                    return;
                }

                // The whole data folder is deleted only on a drop, and only when it has a temp
                // subfolder. Deletion errors are ignored so creation can still be tried.
                if (dropExisting && Path.Combine(dbDir, "temp").IsDir())
                {
                    try { Directory.Delete(dbDir, true); } catch { }
                }

                bool ok = false;
                // Creation is tried at most twice, recreating the folder each time. ok records
                // whether either try succeeded.
                for (int iter = 0; iter < 2; iter++)
                {
                    try { Directory.CreateDirectory(dbDir); } catch { }

                    if (ok = DAL.CreateDatabase())
                        break;
                }
                // The content store is reset even when creation failed, but DBReset is only fired
                // on success.
                VFS.Reset();

                if (ok)
                    FireEvent(new EventData { Event = EventID.DBReset });
            }
            catch (Exception err)
            {
                Out(err);
                throw new FaultException(DAL.ConvertError(err).Message);
            }
        }

        /// <summary>
        /// Public entry for every binary operation. A LockException becomes its own error code with
        /// empty data, and any other exception becomes a FaultException for the client.
        /// </summary>
        public (ERes, byte[]) Do(EDo op, byte[] data)
        {
            try
            {
                return DoUnsafe(op, data);
            }
            catch (LockException err) { return ((ERes)err.Error, BA.NoBytes); }
            catch (Exception err)
            {
                throw new FaultException(err.Message);
            }
        }
        /// <summary>
        /// Each case decodes its arguments from data in a fixed order, moving _offset forward with
        /// each read, and returns a status plus a byte payload. The comments after each case label
        /// give the expected layout.
        /// </summary>
        private (ERes res, byte[] data) DoUnsafe(EDo op, byte[] data)
        {
            int _offset = 0;
            switch (op)
            {
                case EDo.GetTimestamp:  // ret: DT:8
                    return (ERes.OK, BA.TSNow.ToB());
                case EDo.GetManifest:  // ret: Apps:zip
                    return (ERes.OK, BA.GetInstalledApps(false).ToB());
                case EDo.DownloadUpdates:  // data:Apps ret:file
                    {
                        string manifest = data.ToS();
                        // Quotes and a trailing backslash are stripped from the manifest path
                        // because it is wrapped in double quotes on the command line below.
                        manifest = manifest?.Replace("\"", string.Empty).TrimEnd('\\');
                        // The updates folder is built by appending "Local" to the database
                        // location text and then the subfolder "Updates". Creation errors are
                        // ignored.
                        string tmpdir = Path.Combine(BA.DBLocation.TrimEnd(Path.PathSeparator) + "Local", "Updates");
                        try { Directory.CreateDirectory(tmpdir); } catch { }
                        string cmd = "-Silent -PackUpdates \"" + manifest + "\" \"" + tmpdir + "\"";
                        var res = BA.RunHiddenCommandLineApp(BA.UpdateApp, cmd, out int code);
                        // The first line of the updater's output is taken as the path of the
                        // packed file. If that file exists its bytes are returned; if it does not,
                        // exit code 0 means no updates (empty OK) and any other code means
                        // failure.
                        string fn = res.FirstOrDefault();
                        if (fn.IsFile())
                        {
                            using (var stream = BA.OpenRead(fn))
                                return (ERes.OK, stream.ReadAllBytes());
                        }
                        else if (code == 0)
                            return (ERes.OK, BA.NoBytes);
                        else
                            return (ERes.UnknownError, BA.NoBytes);
                    }
                case EDo.BeginSession:  // data:UID,App,LocInfo ret:SessionType,LicenseExpiresIn,SessionID|sesserr
                    {
                        // Layout: user id, then the application enum, then the rest of the buffer
                        // as location text. The user id is stored before the session is created or
                        // updated so Aegis can read it from this instance.
                        this.UserID = data.ToId(ref _offset);
                        EApp app = data.ToEnum<EApp>(ref _offset);
                        string locinfo = data.ToS(_offset);

                        // The first call on a connection creates the session; later calls only
                        // update its user.
                        if (Session == null)
                            Session = Aegis.AddSession(this, app, locinfo);
                        else
                            Aegis.UpdateSessionUser(this);
                        // Success needs a valid session whose user matches the one just requested.
                        // Otherwise the session's own status is returned, or UnknownError when no
                        // session exists.
                        if (Aegis.OK(Session) && Session.UserID == UserID)
                            return (ERes.OK, ka());
                        else
                            return (Session != null ? Session.Status : ERes.UnknownError, BA.NoBytes);
                    }
                case EDo.EndSession: // data:null ret:null
                    {
                        // Task locks held by this session are freed only after Aegis reports it
                        // removed the session.
                        if (Aegis.RemoveSession(this))
                        {
                            FreeLocks(Session);
                            return (ERes.OK, BA.NoBytes);
                        }
                        else return (ERes.UnknownError, BA.NoBytes);
                    }
                case EDo.GetSeats:  // data:EProduct,EApp
                    {
                        // Developer machines report unlimited seats (int.MaxValue).
                        if (BA.DeveloperMC)
                            return (ERes.OK, int.MaxValue.ToB());
                        EProduct prod = data.ToEnum<EProduct>(ref _offset);
                        int feature = (int)data.ToEnum<EApp>(ref _offset);
                        // A third integer selects the count: 1 returns total seats (Item4), any
                        // other value returns total minus concurrent (Item4 - Item5). Example: 10
                        // total and 3 concurrent gives 10 or 7.
                        bool inconcurrent = data.ToN(ref _offset) == 1; // 1 == inconcurrent available else concurrent
                        var features = Aegis.GetFeatures(prod, feature);
                        if (features.IsBlank())
                            return (ERes.OK, 0.ToB()); // no such feature or product - so no avail seats
                        // features.Item4 is the total seats, features.Item5 is concurrent seats
                        var focus = features.FirstOrDefault(x => x.Item3 == prod && x.Item1 == feature);
                        return (ERes.OK, (inconcurrent ? focus.Item4 : focus.Item4 - focus.Item5).ToB());
                    }
                case EDo.GetFeatures:  // data:#len:int,EProduct<>:ints ret:#len:int,EDo.GetSeats<>
                    {
                        // Layout: product count, then that many product enums. GetFeatures(0, -1)
                        // fetches every feature, and the list is filtered only when at least one
                        // product was sent.
                        int len = data.ToN(ref _offset);
                        var prod = Enumerable.Range(0, len).Select(x => data.ToEnum<EProduct>(ref _offset)).ToList();
                        var feats = Aegis.GetFeatures(0, -1);
                        if (len != 0) // null filter on products: all features
                            feats = feats.Where(x => prod.Contains(x.Item3)).ToList();
                        // The reply reuses data: first the feature count, then each feature's
                        // Item1 appended in order.
                        data = feats.Count.ToB();
                        feats.ForEach(x => data = data.Add(x.Item1.ToB()));
                        return (ERes.OK, data);
                    }
                case EDo.AcquireTaskLock:  // data:#taskid:long|#duration:int ret:#err:##owner:long
                    // Task id is read as a long and duration as an int, in that order. A duration
                    // of zero or less means release.
                    return AcquireTaskLock(data.ToL(ref _offset), data.ToN(ref _offset));
                case EDo.CheckTaskLock:  // data:#taskid:long ret:#err:##owner:long
                    return CheckTaskLock(data.ToL(0));
                case EDo.ClearCaches:
                    {
                        var offset = 0;
                        Id id = data.ToId(ref offset);
                        short revision = data.ToSh(ref offset);
                        string url = data.ToS(offset);
                        // A revision of -1 is turned into the document's current revision before
                        // the caches are cleared. The request bytes are echoed back unchanged.
                        short version = RevID(id, ref revision);
                        VFS.ClearCaches(id, version, url);
                        return (ERes.OK, data);
                    }
                case EDo.RestoreTestBackup: // for testing only
                    {
                        // Requires an authenticated session with a non-zero user, and works only
                        // when the active DAL is SQLCe.
                        if (!Aegis.OK(Session) || Session.UserID == 0)
                            return (ERes.AuthorizationError, BA.NoBytes);
                        string bkFile = data.ToS();
                        if (!bkFile.IsFile())
                            return (ERes.Fail, DataLib.ToB("Backup file doesn't exist"));

                        SQLCe sqlce = DAL as SQLCe;
                        if (sqlce == null)
                            return (ERes.Fail, DataLib.ToB("Switch to SQL compact for this operation."));

                        // A restore counts as successful only when a connection can then be
                        // opened. Otherwise the failure message is returned.
                        if (sqlce.RestoreDBFile(bkFile))
                        {
                            using (var conn = DAL.OpenConnection())
                                if (conn != null)
                                {
                                    return (ERes.OK, "".ToB());
                                }
                        }
                        return (ERes.Fail, "Database restore failed".ToB());
                    }
                default:  // unrecognised op or incorrect data
                    return (ERes.UnsupportedOp, "Unsupported Op".ToB());
            }

            // Builds the BeginSession reply: session features, days until licence expiry (-1 when
            // there is no lock), then the session id, concatenated in that order.
            byte[] ka()
            {
                int daysleft = LockServer.Lock != null ? (int)(LockServer.Lock.Expiry - Server.Today).TotalDays : -1;
                return Session != null ? Session.Features.ToB().Add(daysleft.ToB()).Add(Session.SessionID.ToB()) : BA.NoBytes;
            }
        }
        /// <summary>
        /// Exposes configuration values to clients, except the database password, which is always
        /// withheld as null whatever the case of section and key.
        /// </summary>
        public string GetINIValue(string section, string key)
        {
            if (section.EqualsIC("Database") && key.EqualsIC("Password"))
                return null;
            return BA.Ini[section].GetS(key, null);
        }

        #endregion
        #region VFS Members

        /// <summary>
        /// The id is cast to Id, so a client must send that type. A revision of -1 loads the
        /// current revision, and a null url defaults to "_.curl".
        /// </summary>
        public Stream Load(object id, short revision, string url)
        {
            try
            {
                Id docid = (Id)id;
                return VFS.Read(docid, RevID(docid, ref revision), url ?? "_.curl");
            }
            catch (Exception err) { Out(err); throw new FaultException(err.Message); }
        }

        /// <summary>
        /// Reads several documents and packs each into one in-memory zip under "Data\" plus the
        /// reference's text form, using fastest compression.
        /// </summary>
        public Stream LoadBatch(List<ContentRefMsg> docrefs)
        {
            using (var outStream = new MemoryStream())
            {
                try
                {
                    using (var archive = new System.IO.Compression.ZipArchive(outStream, System.IO.Compression.ZipArchiveMode.Create))
                    {
                        foreach (var docref in docrefs)
                        {
                            Id docid = (Id)docref.ID;
                            short revision = docref.Revision;
                            string url = docref.Url ?? "_.curl";
                            // Revision -1 is resolved per document, so a batch may mix fixed and
                            // current revisions. Any failed read aborts the whole batch with a
                            // FaultException.
                            using (var data = VFS.Read(docid, RevID(docid, ref revision), url))
                            {
                                var fileName = @"Data\" + docref.ToS();
                                var archiveEntry = archive.CreateEntry(fileName, System.IO.Compression.CompressionLevel.Fastest);
                                using (var zipStream = archiveEntry.Open())
                                    data.CopyTo(zipStream);
                            }
                        }
                    }
                    // The bytes are copied into a fresh stream after the archive is disposed,
                    // because the zip's central directory is only written on dispose and outStream
                    // itself is disposed on return.
                    return new MemoryStream(outStream.ToArray());
                }
                catch (Exception err) { Out(err); throw new FaultException(err.Message); }
            }
        }

        public void Save(ContentMsg content)
        {
            try
            {
                Stream data = content.Data;
                Id docid = (Id)content.Id;
                short revision = content.Revision;
                string url = content.Url;

                // A revision of -1 is written as the document's current revision, and the client's
                // hash is passed through with the data.
                short version = RevID(docid, ref revision);
                VFS.Write(data, docid, version, url, content.Hash);
            }
            catch (Exception err) { Out(err); throw new FaultException(err.Message); }
        }

        public Tuple<short, byte[]> GetThumbnail(object id, short revision)
        {
            short format = 0;
            // Failures are not rethrown here: when Act.Try yields null, the format captured so far
            // is returned with null data.
            var x = Act.Try(() =>
            {
                byte[] data = VFS.GetThumbnail((Id)id, revision, out format);
                return Tuple.Create(format, data);
            });
            if (x != null)
                return x;
            else
                return Tuple.Create(format, (byte[])null);
        }

        public void SetThumbnail(object id, short revision, byte[] data, short format)
        {
            try
            {
                VFS.InsertThumbnail((Id)id, revision, format, data);
            }
            catch (Exception err) { Out(err); throw new FaultException(err.Message); }
        }
        #endregion
        #region ServerSide RevLabel Cache

        /// <summary>
        /// Id 0 always maps to revision 0, and the ref parameter is overwritten too. Revision -1 is
        /// replaced by Documents.RevisionID. Any other value passes through unchanged, so callers
        /// see the resolved value in both the result and the ref argument.
        /// </summary>
        internal short RevID(Id id, ref short revision)
        {
            if (id == 0) return revision = 0;
            if (revision == -1) // query current revision
                revision = Query<short>("SELECT RevisionID FROM Documents WHERE ID={0}", id);
            return revision;
        }

        #endregion
        #region Asynchronous Events

        /// <summary>
        /// Callbacks this session subscribed, kept so Dispose can remove them from the shared
        /// static maps.
        /// </summary>
        readonly HashSet<IPXCallback> mSinks = new HashSet<IPXCallback>();
        /// <summary>
        /// Static queue of fired events, shared across sessions, and drained as a whole by
        /// NotifyChanged.
        /// </summary>
        static List<EventData> sEvents = new List<EventData>();
        /// <summary>
        /// sSinksByEvent and sEventsBySink are kept as mirror images of each other, and both are
        /// changed only while holding the sSinksByEvent lock.
        /// </summary>
        static readonly Dictionary<EventKey, HashSet<IPXCallback>> sSinksByEvent = new Dictionary<EventKey, HashSet<IPXCallback>>();
        static readonly Dictionary<IPXCallback, HashSet<EventKey>> sEventsBySink = new Dictionary<IPXCallback, HashSet<EventKey>>();

        internal Session Session;

        /// <summary>
        /// Last day each warning id was shown to this session, used by WarnToday to limit each
        /// warning to once a day.
        /// </summary>
        readonly Dictionary<string, DateTime> mWarnings = new Dictionary<string, DateTime>();
        public void FireEvent(EventData e)
        {
            if (e == null) return;
            lock (sEvents) sEvents.Add(e);
            // Delivery is deferred rather than done inline, so events fired close together are
            // queued and sent by a later NotifyChanged pass.
            Act.Delay(NotifyChanged, 250, 25, true); // 1 timer typically encompasses multiple UIDs
        }
        /// <summary>
        /// Drains the queue, groups events by subscribed callback, and sends each callback one
        /// OnEvent call with all of its events. An event matching several of a sink's keys is sent
        /// only once, because it is collected in a HashSet.
        /// </summary>
        private static void NotifyChanged()
        {
            try
            {
                List<EventData> events;
                lock (sEvents)
                {
                    // The queue is copied and cleared under its lock, so events fired while
                    // delivery runs wait for the next pass.
                    events = sEvents.ToList();
                    sEvents.Clear();
                }
                if (events.IsBlank()) return;

                var displist = new Dictionary<IPXCallback, HashSet<EventData>>();
                // Collecting out the necessary information inside the lock scope; so that all the 
                // remote method calls (blocking calls) are executed outside the scope of the lock        
                lock (sSinksByEvent)
                {
                    events.ForEach(e => e.EventKeys.ForEach(k =>
                    {
                        if (sSinksByEvent.TryGetValue(k, out var sinks)) sinks.ForEach(cb =>
                        {
                            if (!displist.TryGetValue(cb, out var ce)) displist[cb] = ce = new HashSet<EventData>();
                            ce.Add(e);
                        });
                    }));
                }

                if (displist.IsBlank()) return;
                displist.ForEach((pair) =>
                {
                    try
                    {// client error shouldn't clog up
                        // A failing client is logged and skipped so the remaining callbacks are
                        // still notified. The outer catch swallows everything else, because this
                        // runs off a delayed call.
                        pair.Key.OnEvent(pair.Value.ToArray());
                    }
                    catch (Exception err) { BA.Out(EOut.Error, err.ToString()); }
                });
            }
            catch { }
        }
        /// <summary>
        /// subscribe for event notifications
        /// </summary>
        public void WatchEvent(EventFilter ev)
        {
            // No callback channel means no subscription. The callback is recorded locally before
            // being registered in the shared maps.
            var cb = Callback;
            if (cb == null) return;
            mSinks.Add(cb);
            Watch(cb, ev);
        }
        public void UnwatchEvent(EventFilter ev)
        {
            var cb = Callback;
            if (cb == null) return;
            mSinks.Remove(cb);
            Unwatch(cb, ev);
        }

        /// <summary>
        /// Adds each filter key to both maps, creating sets as needed. A null filter is ignored,
        /// though the lock is still taken.
        /// </summary>
        private static void Watch(IPXCallback cb, EventFilter ev)
        {
            lock (sSinksByEvent)
            {
                if (ev == null) return;

                if (!sEventsBySink.TryGetValue(cb, out var events))
                    sEventsBySink[cb] = events = new HashSet<EventKey>();
                ev.Keys.ForEach(k => events.Add(k));

                foreach (var key in ev.Keys)
                {
                    if (!sSinksByEvent.TryGetValue(key, out var sinks))
                        sSinksByEvent[key] = sinks = new HashSet<IPXCallback>();
                    sinks.Add(cb);
                }
            }
        }
        /// <summary>
        /// A null filter removes every key the sink watches. Otherwise only the listed keys are
        /// removed, and the sink's entry is dropped once none remain. Key sets left empty are
        /// removed from sSinksByEvent.
        /// </summary>
        private static void Unwatch(IPXCallback sink, EventFilter ev) // unwatch all
        {
            lock (sSinksByEvent)
            {
                HashSet<EventKey> keys = new HashSet<EventKey>();
                if (sEventsBySink.TryGetValue(sink, out var evts))
                {
                    if (ev == null) keys.AddRange(evts); else keys.AddRange(ev.Keys);
                    // When removing the listed keys empties the sink's set, ev is set to null so
                    // the next line forgets the sink entirely.
                    if (ev != null && evts.RemoveRange(ev.Keys) && evts.Count == 0) ev = null;
                    if (ev == null) sEventsBySink.Remove(sink);

                    foreach (var key in keys)
                    {
                        if (sSinksByEvent.TryGetValue(key, out var sinks))
                        {
                            sinks.Remove(sink);
                            if (sinks.Count == 0)
                                sSinksByEvent.Remove(key);
                        }
                    }
                }
            }
        }

        private void WarnToday(string msgId, params object[] args)
        {
            try
            {
                // tell them off for smth every day
                mWarnings.TryGetValue(msgId, out var value);
                // When no entry exists TryGetValue yields default(DateTime), which does not equal
                // Today, so the first warning of a day always goes through.
                if (value == Today) return; // displayed warning msg recently (today)
                // The warning goes straight to this session's callback, not to the shared queue,
                // and carries the message id and its arguments.
                var evts = new[] { new EventData { Event = EventID.ServerMsg, Op = EventOp.Deleted, Item = msgId, Args = args } };
                Callback?.OnEvent(evts);
                // The day is recorded only after sending; if OnEvent throws, the catch skips the
                // record and the warning is tried again on the next call.
                mWarnings[msgId] = Today;
            }
            catch { }
        }

        #endregion
        #region IDisposable Members
        /// <summary>
        /// Runs when the session instance ends: it deregisters the session, removes every event
        /// subscription this instance added, then releases the session. Each cleanup error is
        /// swallowed so later steps still run.
        /// </summary>
        public void Dispose()
        {
            Aegis.RemoveSession(this);

            mSinks.ForEach(sink =>
            {
                try { Unwatch(sink, null); } catch { }
            });
            mSinks.Clear();

            try { Session?.Release(); } catch { }
        }
        #endregion
        #region Task Locks
        /// <summary>
        /// A task lock entry is identified by task, user and session. Created and Expiry hold
        /// BA.TSNow timestamps, and Expiry is compared directly with the current timestamp.
        /// </summary>
        private class LockKey : IEquatable<LockKey>
        {
            public string Session;
            public Id User;
            public long Task;
            public int Created;
            public int Expiry;
            public override int GetHashCode()
            {
                return (Session + "|" + User + "|" + Task + "|" + Expiry).GetHashCode();
            }

            public bool Equals(LockKey other)
            {
                if (other == null) return false; return Task == other.Task && User == other.User && Session == other.Session;
            }

            public override bool Equals(object obj)
            {
                return base.Equals(obj as LockKey);
            }
        }
        /// <summary>
        /// All sessions share this list, and every read and write holds _sLock. Lookups search by
        /// task id only, so a task has at most one entry.
        /// </summary>
        private static readonly List<LockKey> sLocks = new List<LockKey>();
        private static readonly object _sLock = new object();

        /// <summary>
        /// Takes, renews, steals an expired lock, or releases, depending on whether the task
        /// already has an entry and whether duration is positive. On conflict it returns
        /// TaskLockInUse with the holder's "user,session" text.
        /// </summary>
        private (ERes err, byte[] dat) AcquireTaskLock(long taskid, int duration)
        {
            ERes err = ERes.OK;
            byte[] data = null;
            int now = BA.TSNow;
            lock (_sLock)
            {
                var session = Session;
                // Both authorization checks run inside the lock, on a local copy of Session.
                if (session == null) return (ERes.AuthorizationError, null);
                if (session.UserID == 0) return (ERes.AuthorizationError, null);

                var lockkey = sLocks.FirstOrDefault(x => x.Task == taskid);
                if (lockkey == null)
                {
                    if (duration > 0)
                    {
                        lockkey = new LockKey { Session = session.SessionID, User = session.UserID, Task = taskid, Created = now };
                        // Example: now 1000 and duration 60 give Expiry 1060. The lock stays valid
                        // while Expiry is not below the current timestamp.
                        lockkey.Expiry = lockkey.Created + duration;
                        data = taskid.ToB();
                        sLocks.Add(lockkey);
                        BA.Out(EOut.Info, "Lock for task " + taskid + " taken(1) for " + duration + " s");
                    }
                    else
                    {
                        // Releasing a task that has no lock is reported as an invalid task id.
                        err = ERes.InvalidTaskId;
                        data = taskid.ToB();
                        BA.Out(EOut.Warning, "Invalid task id " + taskid);
                    }
                }
                else if (duration > 0)
                {
                    // The same user in the same session renews by moving Expiry to now plus
                    // duration; Created stays unchanged.
                    if ((lockkey.User == session.UserID) && (lockkey.Session == session.SessionID))
                    {
                        lockkey.Expiry = now + duration;
                        BA.Out(EOut.Info, "Lock for task " + taskid + " renewed for " + duration + " s");
                    }
                    else if (lockkey.Expiry < now)
                    {
                        lockkey.Session = session.SessionID;
                        lockkey.User = session.UserID;
                        lockkey.Created = now;
                        lockkey.Expiry = lockkey.Created + duration;
                        data = taskid.ToB();
                        BA.Out(EOut.Info, "Lock for task " + taskid + " taken(2) for " + duration + " s");
                    }
                    else
                    {
                        err = ERes.TaskLockInUse;
                        data = string.Format("{0},{1}", lockkey.User, lockkey.Session).ToB();
                        BA.Out(EOut.Warning, "Lock for task " + taskid + " in use(1): " + string.Format("{0},{1}", lockkey.User, lockkey.Session));
                    }
                }
                else if (((lockkey.User == session.UserID) && (lockkey.Session == session.SessionID)) || (lockkey.Expiry < now))
                {
                    sLocks.Remove(lockkey);
                    BA.Out(EOut.Info, "Lock for task " + taskid + (lockkey.Expiry < now ? " expired" : " released"));
                }
                else
                {
                    err = ERes.TaskLockInUse;
                    data = string.Format("{0},{1}", lockkey.User, lockkey.Session).ToB();
                    BA.Out(EOut.Info, "Lock for task " + taskid + " in use(2): " + string.Format("{0},{1}", lockkey.User, lockkey.Session));
                }
            }
            return (err, data);
        }
        /// <summary>
        /// Returns False when the task has no live lock, removing an expired entry as a side
        /// effect; otherwise OK with the holder's user id.
        /// </summary>
        private (ERes, byte[]) CheckTaskLock(long taskid)
        {
            ERes err = ERes.OK;
            int now = BA.TSNow;
            lock (_sLock)
            {
                var session = Session;
                if (session == null) return (ERes.AuthorizationError, null);
                if (session.UserID == 0) return (ERes.AuthorizationError, null);

                var lockkey = sLocks.FirstOrDefault(x => x.Task == taskid);
                if (lockkey == null)
                    return (ERes.False, null);
                else if (lockkey.Expiry < now)
                {
                    sLocks.Remove(lockkey);
                    return (ERes.False, null);
                }
                else
                    return (err, lockkey.User.ToB());
            }
        }
        /// <summary>
        /// A null session removes only expired locks; otherwise it removes every lock held by that
        /// session and user. The list is walked backwards so RemoveAt does not shift entries still
        /// to be visited.
        /// </summary>
        private static void FreeLocks(Session session)
        {
            lock (_sLock)
            {
                if (session == null) // just expired locks
                {
                    int now = BA.TSNow;
                    for (int i = sLocks.Count - 1; i >= 0; i--)
                        if (sLocks[i].Expiry < now)
                            sLocks.RemoveAt(i);
                }
                else
                {
                    for (int i = sLocks.Count - 1; i >= 0; i--)
                        if ((sLocks[i].Session == session.SessionID) && (sLocks[i].User == session.UserID))
                            sLocks.RemoveAt(i);
                }
            }
        }

        #endregion
        #region DAL - Specific Members
        // some important static resources

        static int sFixID = 0;
        private const int TRIALS = 10;
        /// <summary>
        /// Stored in each Contents row written by SetContent. GetContent decompresses blobs only
        /// for version 2 or above.
        /// </summary>
        private const int ContentVersion = 3;

        /// <summary>
        /// Runs a non-query and returns affected rows, with 0 for blank SQL. It goes through
        /// TryExec for retries.
        /// </summary>
        public int Exec(QueryData Q)
        {
            if (Q.S.IsBlank()) return 0;
            return TryExec(C =>
            {
                OutExec(Q);
                // On SQLStd, or when the text does not end with ';', the SQL runs as one command.
                // Otherwise it is split on ';' and each non-blank part runs with the same
                // arguments. Example: "A;B;" splits into "A", "B" and "", and runs two commands
                // whose counts are summed.
                if ((IsStd) || !Q.S.EndsWith(";")) // need to split ops as execute block not used
                    return C.CreateCommand(Q.S, Q.Args).ExecuteNonQuery();
                else
                {
                    var qs = Q.S.Split(';');
                    int ret = 0;
                    for (int i = 0; i < qs.Length; i++)
                        if (!qs[i].IsBlank())
                            ret += C.CreateCommand(qs[i], Q.Args).ExecuteNonQuery();
                    return ret;
                }
            }, Q);
        }

        /// <summary>
        /// Runs every query in one transaction on one reused command, clearing parameters between
        /// queries. If any query fails, the error callback rolls back and TryExec may replay the
        /// whole batch on a fresh connection.
        /// </summary>
        public int BatchExec(BatchQuery batch)
        {
            DbTransaction T = null;
            return TryExec(C =>
            {
                int ret = 0;
                T = C.BeginTransaction();
                DbCommand cmd = C.CreateCommand(T);
                var first = true;
                foreach (var Q in batch.Qs)
                {
                    OutExec(Q, first);
                    first = false;
                    cmd.Parameters.Clear();
                    cmd.CommandText = Q.S;
                    Q.Args?.ForEach(pair => cmd.AddParameter(pair.Key, pair.Value));
                    ret += cmd.ExecuteNonQuery();
                }
                T.Commit();
                T.Dispose();
                return ret;
            }, batch.Qs.FirstOrDefault(), (ex, iter) =>
            { if (T != null) { T.SafeRollback(); T.Dispose(); } });
        }

        public int ExecInsert(QueryData Q)
        {
            return TryExec(C =>
            {
                int ret = 0;
                OutExec(Q);
                var S = Q.S;
                var A = Q.Args;
                if (IsStd)
                {
                    S += "; SELECT SCOPE_IDENTITY();";
                    ret = (int)(decimal)C.CreateCommand(S, A).ExecuteScalar();
                }
                else
                {
                    DbCommand cmd = C.CreateCommand(S, A);
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        cmd.CommandText = "SELECT @@IDENTITY";
                        ret = (int)(decimal)cmd.ExecuteScalar();
                    }
                }
                return ret;
            }, Q);
        }

        public int BatchExecInsert(BatchQuery batch)
        {
            DbTransaction T = null;
            return TryExec(C =>
            {
                int ret = 0;
                T = C.BeginTransaction();
                DbCommand cmd = C.CreateCommand(T);
                var first = true;
                foreach (var Q in batch.Qs)
                {
                    OutExec(Q, first);
                    first = false;
                    cmd.Parameters.Clear();
                    cmd.CommandText = Q.S;
                    Q.Args?.ForEach(pair => cmd.AddParameter(pair.Key, pair.Value));
                    if (ret == 0)
                    {
                        if (IsStd)
                        {
                            cmd.CommandText += "; SELECT SCOPE_IDENTITY();";
                            // A non-decimal scalar, such as a null from an insert that produced no
                            // identity, leaves ret at 0, so the next query is again treated as the
                            // identity-producing insert.
                            ret = cmd.ExecuteScalar() is decimal d ? (int)d : 0;
                        }
                        else if (cmd.ExecuteNonQuery() > 0)
                        {
                            cmd.CommandText = "SELECT @@IDENTITY";
                            ret = (int)(decimal)cmd.ExecuteScalar();
                        }
                    }
                    else
                    {
                        cmd.AddParameter("@id", ret);
                        cmd.ExecuteNonQuery();
                    }
                }
                T.Commit();
                T.Dispose();
                return ret;
            }, batch.Qs.FirstOrDefault(), (ex, iter) =>
            { if (T != null) { T.SafeRollback(); T.Dispose(); } });
        }

        /// <summary>
        /// calls function needing a DB connection with appropriate retrials and error analyses
        /// </summary>
        private T TryExec<T>(Func<DbConnection, T> fnDo, QueryData query, Action<DBException, int> fnErr = null)
        {
            // faultid starts from the shared counter and is used to spread the back-off of
            // concurrent retries.
            int faultid = sFixID;
            for (int iter = 0; iter < TRIALS; iter++)
            {
                DbConnection conn = null;
                try
                {
                    conn = GetConnection();
                    T ret = fnDo(conn);
                    if (iter > 0)
                    {
                        faultid = Interlocked.Increment(ref sFixID);
                        if (BA.DeveloperMC) // if thread is already in transaction mode it's difficult to synchronise the debugging messages
                        {
                            string s = query.S.Substring(0, Math.Min(query.S.Length, 32));
                            Console.WriteLine(string.Format("{0}: {1} - {2}. Successeded on retrial {3}. {4}", faultid, DateTime.Now.DTToTS(), Thread.CurrentThread.ManagedThreadId, iter, s));
                        }
                    }
                    return ret;
                }
                catch (Exception error)
                {
                    DBException err = DAL.ConvertError(error);
                    fnErr?.Invoke(err, iter);
                    // With no WCF operation context the call is in-process, so the converted error
                    // is thrown at once without retrying.
                    if (OperationContext.Current == null)
                        throw err; // in process call

                    // Only error codes inside the RetrialStart to RetrialEnd range are retried, up
                    // to TRIALS attempts. Unique key violations are rethrown without logging.
                    if ((iter == TRIALS - 1) || (err.ErrorCode < EDbError.RetrialStart) || (err.ErrorCode > EDbError.RetrialEnd))
                    {
                        if (err.ErrorCode != EDbError.UniqueKeyViolation) Out(error, query);
                        throw new FaultException(err.Message);
                    }
                    // Back-off grows with the attempt number. Example: thread id 7, faultid 3
                    // gives (7 + 3 + 1) * 2 = 22 ms after the second attempt and 44 ms after the
                    // third, while the first retry follows at once because iter is 0.
                    Thread.Sleep((((Thread.CurrentThread.ManagedThreadId % 15) + faultid % TRIALS + 1) * (iter + iter)));
                    continue;
                }
                finally { conn?.Dispose(); }
            }
            return default;
        }

        #endregion
        #region DAL Query

        public PXTableData Query(QueryMsg query)
        {
            try
            {
                return new PXTableData(QueryTable(query.Q));
            }
            catch (Exception err) { Out(err, query.Q); throw new FaultException(DAL.ConvertError(err).Message); }
        }

        /// <summary>
        /// Reads all rows of the result into a flat list through ReadList. Flags == 0 is passed as
        /// its boolean option. Blank SQL returns an empty list, after the query has still been
        /// logged.
        /// </summary>
        public List<object> QueryList(QueryData query)
        {
            List<object> ret = new List<object>();
            string sql = query.S;
            var args = query.Args;
            try
            {
                OutQuery(query);
                if (sql.IsBlank()) return ret;
                using (var conn = GetConnection())
                using (var reader = conn.CreateCommand(sql, args).ExecuteReader())
                    reader.ReadList(ret, query.Flags == 0);
            }
            catch (Exception err) { Out(err, query); throw new FaultException(DAL.ConvertError(err).Message); }
            return ret;
        }

        /// <summary>
        /// Inserts or updates the Contents row for document, revision and url, then its hash and
        /// blob, all on one connection under TryExec's retries. It returns the row id and its RV
        /// read as a bigint.
        /// </summary>
        public (Id, ulong) SetContent(Id docid, short revision, string url, int bytes, string hash, byte[] data)
        {
            return TryExec(C =>
            {
                bool neo = false;
                // A null url is stored as "_", matching GetContent and GetContentRV, so all three
                // find the same row.
                if (url == null) url = "_";
                if (hash == null) hash = string.Empty;
                var id = C.Query<Id>("SELECT ID FROM Contents WHERE DocID={0} AND Revision={1} AND Url={2}", docid, revision, url);

                if (id.IsNil())
                {
                    neo = true;
                    id = C.ExecInsert("INSERT INTO Contents (DocID, Revision, Url, UserID, TStamp, UID, Bytes, Version) Values ({0},{1},{2},{3},{4},{5},{6},{7})",
                                        docid, revision, url, UserID, DateTime.Now.DTToTS(), Guid.NewGuid(), bytes, ContentVersion);
                }
                else
                    C.Exec("UPDATE Contents SET UserID={1}, TStamp={2}, Bytes={3}, Version={4} WHERE ID={0}", id, UserID, DateTime.Now.DTToTS(), bytes, ContentVersion);

                // RV is read right after the Contents insert or update and before the hash and
                // blob writes.
                var rv = (ulong)C.Query<long>("SELECT CAST (RV AS bigint) AS RV FROM Contents WHERE ID={0}", id);

                if (!hash.IsBlank())
                {
                    // For a new row the hash and blob rows cannot exist yet, so the existence
                    // query is skipped and they are inserted directly.
                    if (neo || C.Query<Id>("SELECT ID FROM ContentHashes WHERE ID={0}", id).IsNil())
                        C.Exec("INSERT INTO ContentHashes (ID, Hash) VALUES ({0}, {1})", id, hash);
                    else
                        C.Exec("UPDATE ContentHashes SET Hash={1} WHERE ID={0}", id, hash);
                }

                if (data != null)
                {
                    // Empty data is stored uncompressed; GetContent relies on this by skipping
                    // decompression for zero-length blobs.
                    if (data.Length != 0)
                        data = data.Compressed();
                    if (neo || C.Query<Id>("SELECT ID FROM Blobs WHERE ID={0}", id).IsNil())
                        C.Exec("INSERT INTO Blobs (ID, Data) VALUES ({0}, {1})", id, data);
                    else
                        C.Exec("UPDATE Blobs SET Data={1} WHERE ID={0}", id, data);
                }
                return (id, rv);
            }, new QueryData { S = "SET CONTENT..." });
        }

        public byte[] GetContent(Id docid, short revision, string url)
        {
            // Reads a 32-bit length from the start of the inflated stream. When it equals the
            // expected size, exactly that many bytes are read; otherwise the rest of the stream is
            // returned as is.
            byte[] Decompressed(byte[] data, int bytes)
            {
                using (DeflateStream str = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
                {
                    int decomp = str.ReadInt32();
                    if (decomp != bytes)
                    {
                        if (BA.DeveloperMC) BA.Out(EOut.Warning, string.Format("Decompress: size mismatch {0} != {1}.", bytes, decomp));
                        MemoryStream m = new MemoryStream();
                        str.CopyTo(m);
                        return m.ToArray();
                    }
                    data = new byte[decomp];
                    str.FullRead(data);
                    return data;
                }
            }
            try
            {
                if (url == null) url = "_";
                using (var conn = GetConnection())
                {
                    var data = conn.QueryRow("SELECT ID, Version, Bytes FROM Contents WHERE DocID={0} AND Revision={1} AND Url={2}", docid, revision, url);
                    if (data.IsBlank()) return null;
                    int bytes = (int)data[2];
                    byte[] cont = conn.Query<byte[]>("SELECT Data from Blobs WHERE ID={0}", data[0]);
                    var cver = (short)data[1];
                    // Only non-empty blobs with Version 2 or above are inflated. Older or empty
                    // blobs are returned exactly as stored, and a missing row gives null.
                    if ((cont != null) && (cont.Length != 0) && (cver >= 2))
                    {
                        // Example: a Version 2 row for "_.pxt" whose Bytes is 1000 is expected to
                        // inflate to 1022 bytes.
                        if (cver == 2 && url == "_.pxt") bytes += 22; // PXT Footer Appended to the content (old version)
                        cont = Decompressed(cont, bytes);
                    }
                    return cont;
                }
            }
            catch (Exception err) { Out(err); throw new FaultException(DAL.ConvertError(err).Message); }
        }

        public ulong GetContentRV(Id docid, short revision, string url)
        {
            try
            {
                if (url == null) url = "_";
                using (var conn = GetConnection()) return GetContentRV(conn, docid, revision, url);
            }
            catch (Exception err) { Out(err); throw new FaultException(DAL.ConvertError(err).Message); }
        }
        private ulong GetContentRV(DbConnection C, Id docid, short revision, string url)
        {
            if (url == null) url = "_";
            return (ulong)C.Query<long>("SELECT CAST (RV AS bigint) AS RV FROM Contents WHERE DocID={0} AND Revision={1} AND Url={2}", docid, revision, url);
        }

        /// <summary>
        /// Returns the first column of the first row, or default(T) for no rows or DBNull. The
        /// value is cast directly to T, so it must already be that exact type; an int column read
        /// as long throws InvalidCastException.
        /// </summary>
        public T Query<T>(string query, params object[] args)
        {
            object res = null;
            // reduce the 3 roundtrips (2 ExecSQLScalar and 1 for error handling) to 1 here
            try
            {   // call a special reader when querying strings and blobs, which reads the first row as type T
                using (var conn = GetConnection())
                using (var reader = conn.CreateCommand(query, args).ExecuteReader(CommandBehavior.SingleRow))
                    if (reader.Read())
                    {
                        res = reader[0];
                        if (res == DBNull.Value) res = null;
                    }
            }
            catch (Exception error)
            {
                Out(error, query.PrintQ(args));
                throw new FaultException(DAL.ConvertError(error).Message);
            }

            if (res == null)
                return default;
            else
                return (T)res;
        }

        /// <summary>
        /// Same single-value read as Query&lt;T&gt;, but it returns the raw object and logs the
        /// query text before running it.
        /// </summary>
        public object QueryOne(QueryData query)
        {
            object res = null;
            // reduce the 3 roundtrips (2 ExecSQLScalar and 1 for error handling) to 1 here

            try
            {   // call a special reader when querying strings and blobs, which reads the first row as type T
                OutQuery(query);
                using (var conn = GetConnection())
                using (var reader = conn.CreateCommand(query.S, query.Args).ExecuteReader(CommandBehavior.SingleRow))
                    if (reader.Read())
                    {
                        res = reader[0];
                        if (res == DBNull.Value) res = null;
                    }
            }
            catch (Exception error)
            {
                Out(error, query);
                throw new FaultException(DAL.ConvertError(error).Message);
            }
            return res;
        }
        /// <summary>
        /// Fills one DataTable from every query in the batch on a shared connection, so rows from
        /// all queries are appended into the same table.
        /// </summary>
        public PXTableData QueryBatch(BatchQueryMsg query)
        {
            try
            {
                using (var conn = GetConnection())
                {
                    System.Data.DataTable dt = new System.Data.DataTable { TableName = "Data" };
                    bool first = true;
                    foreach (var Q in query.Batch.Qs)
                    {
                        OutQuery(Q, first);
                        first = false;
                        using (var adapt = DAL.CreateAdapter(Q.S, conn))
                        {
                            if (Q.Args != null && adapt.SelectCommand != null)
                                Q.Args.ForEach(pair => adapt.SelectCommand.AddParameter(pair.Key, pair.Value));
                            adapt.Fill(dt);
                        }
                    }
                    return new PXTableData(dt);
                }
            }
            catch (Exception error)
            {
                Out(error, query.Batch.Qs.FirstOrDefault());
                throw new FaultException(DAL.ConvertError(error).Message);
            }
        }

        /// <summary>
        /// Static, so it can run without a session. Parameters are added only when the adapter has
        /// a select command.
        /// </summary>
        internal static System.Data.DataTable QueryTable(QueryData query)
        {
            var args = query.Args;
            try
            {
                OutQuery(query);
                using (var conn = GetConnection())
                {
                    System.Data.DataTable dt = new System.Data.DataTable { TableName = "Data" };
                    using (var adapt = DAL.CreateAdapter(query.S, conn))
                    {
                        if (args != null && adapt.SelectCommand != null)
                            args.ForEach(pair => adapt.SelectCommand.AddParameter(pair.Key, pair.Value));
                        adapt.Fill(dt);
                        return dt;
                    }
                }
            }
            catch (Exception error)
            {
                Out(error, query);
                throw new FaultException(DAL.ConvertError(error).Message);
            }
        }

        #endregion
        #region DAL - Additional db switch

        /// <summary>
        /// True when Info selected the server-based SQLStd backend; Exec, ExecInsert and
        /// BatchExecInsert branch on this.
        /// </summary>
        internal static bool IsStd => DAL is SQLStd;
        internal static IDAL DAL => Info.DAL;
        public bool UsingSQLBackup => true;
        #endregion

        #region syncconn - observe DbConnection throttling

        private static readonly object _syncConn = new object();

        /// <summary>
        /// Only opening the connection is serialized. The caller then owns and disposes the
        /// connection, and uses it outside the lock.
        /// </summary>
        private static DbConnection GetConnection()
        {
            lock (_syncConn)
            {
                return DAL.OpenConnection();
            }
        }

        #endregion

        #region Initialise

        private static DbInfo Info;

        /// <summary>
        /// Settings are loaded once when the type is first used, before any session runs.
        /// </summary>
        static PServer()
        {
            Init();
        }
        private static void Init()
        {
            Info = GetDbInfo();
        }

        internal static DbInfo GetDbInfo()
        {
            // Reads from the "Database" section of the ini settings.
            BA.Ini.SetSection("Database");
            string loc = BA.DBLocation;
            var dbinfo = new DbInfo
            {
                Location = Path.GetFullPath(loc),
                DBServer = BA.Ini.GetS("DBServer"),
                DBName = BA.Ini.GetS("DBName"),
                SQLLogin = BA.Ini.GetN("SQLLogin") > 0,
                UserName = BA.Ini.GetS("DBUser"),
                Password = BA.Ini.GetS("Password")
            };

            // A blank DBName defaults to "DradetorDB", and a stored password is decrypted before
            // use.
            if (dbinfo.DBName.IsBlank()) dbinfo.DBName = "DradetorDB";
            if (!dbinfo.Password.IsBlank()) dbinfo.Password = dbinfo.Password.Decrypt();
            // A configured DBServer selects SQLStd; otherwise SQLCe is used with the local
            // location. The chosen DAL is initialised with the full settings before being
            // returned.
            dbinfo.DAL = ((!dbinfo.DBServer.IsBlank()) ? (IDAL)new SQLStd() : (IDAL)new SQLCe());
            dbinfo.DAL.Init(dbinfo);
            return dbinfo;
        }

        #endregion                          
    }
}
