/*
 * Hosts a local TCP service that hands out license feature seats to client sessions, and keeps a
 * clock that resists being set back. Each call to Perform decodes a line-based request, and
 * PerformOp checks the schema and the session before dispatching on the operation. Sessions live
 * in a shared static table keyed by token, and each SessionInfo counts the seats it took so they
 * can be released together on end, expiry or reset. The license (Lic) and its Lock wrapper (L) are
 * static and are reloaded whenever the license's modified stamp changes; sessions bound to the old
 * license then retake their seats on the new one. Start must run before calls arrive and Stop
 * shuts the host down, while NetTime supplies every timestamp and falls back to network time
 * sources when the local clock looks unreliable.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceModel.Channels;

using Locking.API;
using Locking.UI;

using LX = Locking.API.Lib;
using LR = Locking.API.ELockResult;
using LE = Locking.API.ELockError;
using LU = Locking.LUtil;

namespace Locking.Net
{
    #region class LocalService
    /// <summary>
    /// Serves ILocking requests; instance fields hold only the caller's endpoint identity, while
    /// licenses, sessions and the log are static and shared by all instances and threads.
    /// </summary>
    internal class LocalService : ILocking, IDisposable
    {
        /// <summary>
        /// Serializes loading and replacing the license so Lic, L and TSLicense change together.
        /// </summary>
        private static readonly object sLicLock = new object();
        /// <summary>
        /// Recent log lines captured from Log.Trace in Start and read newest first by GetData
        /// "Logs"; guarded by locking the list itself.
        /// </summary>
        private static readonly List<string> sLog = new List<string>();
        /// <summary>
        /// The single service host, opened by Start and closed by Stop.
        /// </summary>
        private static ServiceHost sHost;

        /// <summary>
        /// Process id that Stop kills when positive; zero means none.
        /// </summary>
        internal static int WebsiteProcess = 0;
        /// <summary>
        /// TSModified stamp of the license as last loaded; CheckLicense reloads when the license
        /// reports a different stamp.
        /// </summary>
        internal static int TSLicense = 0;
        /// <summary>
        /// Lock built over Lic; sessions that have a product are refused while it is null or its
        /// Status is not OK.
        /// </summary>
        internal static Lock L = null;
        /// <summary>
        /// Current license; null when loading failed, which makes most operations answer
        /// MissingLicFile.
        /// </summary>
        internal static LU.LocalLock Lic;

        #region SessionInfo
        /// <summary>
        /// One client session: who connected, which product it uses, and how many seats of each
        /// product:feature it holds on its bound Lock.
        /// </summary>
        internal class SessionInfo {
            public int Product;
            public int Version;
            public string User, OS, SessionID, ClientIP;
            private string mApplication;
            internal LU.LocalLock Lock;
            /// <summary>
            /// Seat counts keyed "product:feature", e.g. two takes of feature 3 of product 7 give
            /// "7:3" → 2; a key is removed when its count falls to zero.
            /// </summary>
            private readonly Dictionary<string, int> Usage = new Dictionary<string, int>();
            #region Constructor
            /// <summary>
            /// Binds the new session to whatever license is current at creation; QuerySession later
            /// rebinds it if the license is replaced.
            /// </summary>
            public SessionInfo()
            {
                TSLastQuery = TSStart = NetTime.Now();
                Lock = LocalService.Lic;
            }
            #endregion

            #region Properties
            /// <summary>
            /// Shows the IPv6 loopback address as localhost; other addresses pass through
            /// unchanged.
            /// </summary>
            public string Address => ClientIP == "::1" ? "localhost" : ClientIP;
            public DateTime TSLastQuery { get; internal set; }
            public DateTime TSStart { get; private set; }
            /// <summary>
            /// Resolves the product name from the license once and caches it; without a license it
            /// returns the product number uncached, and an unknown product yields null, which is
            /// recomputed on each read.
            /// </summary>
            public string Application
            {
                get
                {
                    if (mApplication != null) return mApplication;
                    if (Lic == null) return Product.ToString();
                    var prod = Lic.Products.FirstOrDefault(p => p.ProductID == Product);
                    return mApplication = prod != null ? prod.Name : null;
                }
                set => mApplication = value;
            }
            /// <summary>
            /// Reports usage from the current static license, not necessarily the lock this session
            /// is bound to.
            /// </summary>
            public string UsageSummary => Lic.UsageSummary;
            /// <summary>
            /// A session counts as expired once more than 75 seconds have passed since its last
            /// query, as measured by NetTime.
            /// </summary>
            public bool IsExpired => (NetTime.Now() - TSLastQuery).TotalSeconds > 75;
            #endregion

            #region Take, Release, ReleaseAll
            /// <summary>
            /// Takes one seat of a feature and records it in Usage; the first product taken also
            /// becomes the session's product.
            /// </summary>
            public bool Take(int product, int feature)
            {
                // If the license was replaced, rebinding first moves this session's held seats
                // onto the new lock.
                if (!ReferenceEquals(Lic, Lock)) RefreshFeatures();
                if (Lock == null) return false;
                string key = $"{product}:{feature}";
                // At most two attempts: when the lock refuses with a positive out value, one
                // expired session holding this feature is evicted and the take retried; if none
                // can be evicted the loop stops.
                for (int i = 0; i < 2; i++)
                {
                    if (Lock.Take(product, feature, out int x))
                    {
                        if (Product == 0) Product = product;
                        Usage.TryGetValue(key, out int n);
                        n++; Usage[key] = n;
                        return true;
                    }
                    if (x > 0 && !ReleaseExpiredSessions(product, feature, true)) break;
                }
                return false;
            }

            /// <summary>
            /// Releases one seat only if this session holds one, so a client cannot free seats it
            /// did not take; returns false otherwise.
            /// </summary>
            public bool Release(int product, int feature)
            {
                if (Lock == null) return false;
                string key = $"{product}:{feature}";
                Usage.TryGetValue(key, out int n);
                if (n > 0) {
                    n--;
                    if (n == 0) Usage.Remove(key); else Usage[key] = n;
                    Lock.Release(product, feature);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Iterates a snapshot because Release edits Usage; each key is split back into product
            /// and feature and released as many times as its count.
            /// </summary>
            public void ReleaseAll()
            {
                if (Lock == null) return;
                foreach (var e in Usage.ToArray())
                {
                    string[] s = e.Key.Split(':');
                    int pid = int.Parse(s.First());
                    int fid = int.Parse(s.Last());
                    for (int i = 0; i < e.Value; i++) Release(pid, fid);
                }
            }
            #endregion

            #region Internal
            /// <summary>
            /// Moves held seats from the old lock to the current Lic: releases them all on the old
            /// lock, rebinds, then retakes each seat the same number of times. Returns false if
            /// there is no lock or any retake fails, and callers then drop the session; with
            /// nothing held it returns true without rebinding.
            /// </summary>
            internal bool RefreshFeatures()
            {
                if (Lock == null) return false;
                if (Usage.IsNullOrEmpty()) return true;
                var saved = Usage.ToArray();
                ReleaseAll();
                // Rebinding happens after the release, so the old lock gets every seat back before
                // the new one is used.
                if ((Lock = LocalService.Lic) == null) return false;
                foreach (var e in saved)
                {
                    string[] s = e.Key.Split(':');
                    int pid = int.Parse(s.First());
                    int fid = int.Parse(s.Last());
                    for (int i = 0; i < e.Value; i++)
                        if (!Take(pid, fid)) return false;
                }
                return true;
            }
            #endregion

            #region IsUsingFeature, Log
            /// <summary>
            /// True only when the session holds at least one seat of this product and feature; used
            /// to pick which expired sessions to evict.
            /// </summary>
            internal bool IsUsingFeature(int product, int feature)
            {
                bool f = Usage.TryGetValue($"{product}:{feature}", out int n);
                return f && n > 0;
            }

            /// <summary>
            /// Writes a connected or disconnected line, and aborted marks a session closed by
            /// ResetSession. Sessions without a resolvable application name are not logged, and any
            /// error while logging is swallowed.
            /// </summary>
            internal void Log(bool exit = false, bool aborted = false)
            {
                try {
                    if (Application.IsBlank()) return;
                    string msg = exit ? "disconnected" : "connected";
                    string end = aborted ? " (Session terminated)" : "";
                    Net.Log.Out($"{Application} {msg}. Host: '{Address}', User: {User}{end}");
                } catch {}
            }

            #endregion
        } // class SessionInfo
        #endregion

        /// <summary>
        /// All live sessions keyed by token; every access locks the dictionary, and the lock is
        /// reentrant, so QuerySession and RemoveSession can run while it is held.
        /// </summary>
        private static readonly Dictionary<string, SessionInfo> sSessions = new Dictionary<string, SessionInfo>();

        private string mSessionID = "";
        private string mClientIP = "";

        #region Constructor
        /// <summary>
        /// Runs when the host creates an instance for an incoming call, so OperationContext.Current
        /// is available; the fallback session id joins the remote address and the channel session
        /// id with spaces stripped, e.g. "::1[abc]".
        /// </summary>
        public LocalService() {
            var ctx = OperationContext.Current;
            var p = ctx.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            mSessionID = (p?.Address + '[' + ctx.SessionId + ']').Replace(" ", "");
            mClientIP = p?.Address;
        }
        #endregion

        #region Perform
        /// <summary>
        /// Entry point for every request: decodes the payload and keeps its flags so the reply is
        /// encoded the same way. Failures become result codes rather than faults: a LockException
        /// returns SessionDenied with its message, anything else a generic internal error, and both
        /// error replies are plain UTF-8 without the flags encoding.
        /// </summary>
        public Tuple<int, byte[]> Perform(int operation, byte[] data)
        {
            try {
                Tuple<int, byte[]> r = PerformOp(operation, DataLib.DecodeS(data, out ushort flags, out _));
                return Tuple.Create(r.Item1, DataLib.EncodeS(r.Item2, flags));
            }catch (LockException x) {
                return Pack(ERR.SessionDenied, x.Message);
            } catch (Exception e) {
                Console.WriteLine(e);
                return Pack(ERR.Internal, "Internal error 3");
            }
        }
        #endregion

        #region PerformOp
        private Tuple<int, byte[]> PerformOp(int operation, byte[] data)
        {
            OP op = (OP)operation;
            var lines = DataLib.ToLines(DataLib.ToS(data));
            if (lines.Length != 0 && lines[0] != "1" && lines[1] != "1") return Tuple.Create((int)LR.SchemaMismatch, DataLib.ToB("Schema mismatch"));
            if (op == OP.Ping) return Pack(ERR.OK, "1");
            if (op == OP.TSNow) return Tuple.Create((int)ERR.OK, DataLib.ToB(NetTime.Now().ToFileTimeUtc()));
            string sessionid = "";
            SessionInfo session = null;
            if (lines.Length > 1)
            {
                sessionid = lines[Idx(0)];
                if (op != OP.BeginSession)
                {
                    session = QuerySession(sessionid);
                    if (session == null) return Tuple.Create((int)LR.NOT_ACTIVATED, DataLib.ToB("Invalid session"));
                    // EndSession skips this check so an expired session can still close. Otherwise
                    // the session is refused if it is expired, or if it has chosen a product while
                    // the lock L is missing or its status is not OK.
                    if (op != OP.EndSession && (session.IsExpired || session.Product > 0 && (L == null || !LX.OK(L.Status)))) 
                        return Tuple.Create((int)LR.SESSION_EXPIRED, DataLib.ToB("Session expired"));
                }
            }
            switch (op)
            {
                #region BeginSession
                // Creates or reuses a session and returns three lines: the schema "1", the current
                // NetTime as a file time, and the session token the client must send from then on.
                case OP.BeginSession:
                    session = AddSession(this, lines);
                    if (session == null) return Tuple.Create((int)ERR.SessionDenied, DataLib.ToB("Session denied"));
                    string snew = "1" + Environment.NewLine + NetTime.Now().ToFileTimeUtc() + Environment.NewLine + session.SessionID;
                    return Tuple.Create((int)ERR.OK, DataLib.ToB(snew));
                #endregion
                #region QuerySession, EndSession
                // QuerySession needs only the validation above, which also refreshed the session's
                // last query time; EndSession additionally releases the session's seats and logs
                // the disconnect.
                case OP.QuerySession:
                case OP.EndSession:
                {
                    var res = ERR.OK;
                    if (op == OP.EndSession)
                    {
                        session = RemoveSession(sessionid);
                        if (session == null) res = ERR.InvalidSession;
                        else session.Log(true);
                    }
                    return Tuple.Create((int)res,null as byte[]);
                }
                #endregion
                #region Renew
                // Renews through LU.Renew with the license serial and lock file; on success the
                // license is reloaded if its stamp changed, and every session is re-queried so it
                // moves its seats to the new license.
                case OP.Renew:
                    if (Lic == null) return Tuple.Create((int)LR.MissingLicFile, DataLib.ToB("Missing license file"));
                    var r = LU.Renew(Lic.Serial, Lic.LockFile) ? ERR.OK : ERR.InvalidSession;
                    if (r == ERR.OK) {
                        CheckLicense();
                        RefreshSessions();
                        Log.Out("License renewed");
                    }
                    return Tuple.Create((int)r,DataLib.ToB(""));
                #endregion
                #region ResetSession
                case OP.ResetSession:
                    if (Lic == null) return Tuple.Create((int)LR.MissingLicFile, DataLib.ToB("Missing license file"));
                    string sid = lines[Idx(1)];
                    if (sid == "?")
                    {
                        lock (sSessions) sSessions.Clear();
                        GetLicense(Lic.LockFile);
                        Log.Out("Closed all open sessions...");
                        return Tuple.Create((int)ERR.OK, DataLib.ToB(""));
                    }
                    if (!sid.IsBlank())
                    {
                        string token = "";
                        lock (sSessions) 
                        { 
                            // Finds the dictionary key for the given SessionID; if several match,
                            // the last one wins.
                            foreach (var x in sSessions) if (x.Value.SessionID == sid) token = x.Key;
                        }
                        if (!token.IsBlank())
                        {
                            // Releases the target's seats and logs it as terminated.
                            RemoveSession(token).Log(true, true);
                            return Tuple.Create((int)ERR.OK, DataLib.ToB(""));
                        }
                    }
                    // An unknown target is a refusal: InvalidSession would tell the caller that its own session is gone.
                    return Tuple.Create((int)ERR.False, DataLib.ToB("Invalid session id"));
                #endregion
                #region CheckProduct
                case OP.CheckProduct:
                {
                    if (Lic == null) return Tuple.Create((int)LR.MissingLicFile, DataLib.ToB(""));
                    int.TryParse(lines[Idx(1)], out int pid);
                    int.TryParse(lines[Idx(2)], out int ver);
                    if (!UpdateProduct(sessionid, pid, ver)) return Tuple.Create((int)LR.NOT_ACTIVATED, DataLib.ToB("Invalid session"));
                    session.Log(false);
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("1");
                    LE res = Lic.CheckProduct(pid, ver);
                    sb.AppendLine(Lic.ProductID.ToString() ?? "");
                    sb.AppendLine(Lic.ProductName);
                    sb.AppendLine(Lic.Serial);
                    sb.AppendLine(Lic.User);
                    sb.AppendLine(Lic.Email);
                    sb.AppendLine($"{(int)Lic.Flags}");
                    sb.AppendLine(Lic.Expiry.ToString("yyyyMMdd"));
                    // The reported status is the product check result when that fails, otherwise
                    // the overall license status.
                    if (res == LE.OK) res = Lic.Status;
                    sb.AppendLine(((int)res).ToString() ?? "");
                    sb.AppendLine(Lic.ProductVersion.ToString());
                    return Pack(ERR.OK, sb.ToString());
                }
                #endregion
                #region CheckTakeReleaseFeature
                case OP.CheckFeature:
                case OP.TakeFeature:
                case OP.ReleaseFeature:
                if (Lic == null) return Tuple.Create((int)LR.MissingLicFile, DataLib.ToB(""));
                int.TryParse(lines[Idx(1)], out int pd);
                int.TryParse(lines[Idx(2)], out int fd);
                if (op == OP.CheckFeature)
                {
                    ulong max = 0;
                    // Check replies with the maximum in both cases; on a refusal with a positive
                    // out value it evicts one expired session using the feature and checks once
                    // more.
                    for (int i = 0; i < 2; i++)
                    {
                        if (Lic.Check(pd, fd, out max, out int x)) return Pack(ERR.OK, max.ToString());
                        if (x > 0 && !ReleaseExpiredSessions(pd, fd, true)) break;
                    }
                    return Pack(ERR.False, max.ToString());
                }
                else if (op == OP.TakeFeature)
                {
                    if (session.Take(pd, fd)) return Tuple.Create((int)ERR.OK, new byte[0]);
                    // A failed take on an expired session reports SESSION_EXPIRED; any other
                    // failed take or release falls through to Busy.
                    if (session.IsExpired) return Tuple.Create((int)LR.SESSION_EXPIRED, DataLib.ToB(""));
                }
                else if (op == OP.ReleaseFeature)
                {
                    if (session.Release(pd, fd)) return Tuple.Create((int)ERR.OK, new byte[0]);
                }
                return Tuple.Create((int)ERR.Busy, new byte[0]);
                #endregion
                #region GetData
                case OP.GetData:
                if (Lic == null) return Tuple.Create((int)LR.MissingLicFile, DataLib.ToB(""));
                string what = lines[Idx(1)];
                string txt = "";
                if (what.EqualsIC("Sessions"))
                {
                    StringBuilder sb = new StringBuilder("[SESSIONS]\nID,StartTime,Address,User,Product");
                    var A = GetSessions();
                    for (int i = 0; i < A.Length; i++) {
                        var x = A[i];
                        sb.AppendLine();
                        string d = x.TSStart.ToString("yyyy-MM-dd HH:mm:ss");
                        sb.Append($"{x.SessionID},{d},{x.Address},{x.User},{x.Application}");
                    }
                    txt = sb.ToString();
                }
                else if (what.EqualsIC("Logs")) {
                    var sb = new StringBuilder("[LOGS]\nLogText");
                    lock (sLog) { for (int i = sLog.Count-1; i >= 0; i--) sb.AppendLine().Append(sLog[i]); }
                    txt = sb.ToString();
                } else txt = Lic.GetData(what, lines[Idx(2)]);
                return Tuple.Create((int)ERR.OK, DataLib.ToB(txt));
            #endregion
            default: return Pack(ERR.UnsupportedOp, "");
            }
        }
        private static int Idx(int at) => 2 + at;
        #endregion

        #region Pack
        /// <summary>
        /// A null text gives a null payload, so the reply carries only the result code.
        /// </summary>
        private Tuple<int, byte[]> Pack(ERR result, string txt)
        {
            return txt == null
            ? Tuple.Create((int)result, null as byte[])
            : Tuple.Create((int)result, Encoding.UTF8.GetBytes(txt));
        }
        #endregion

        #region Start/Stop
        /// <summary>
        /// Loads the license, asks an interactive user to register when its status is not OK, hooks
        /// log capture and opens the TCP endpoint; returns whether the host is running.
        /// </summary>
        internal static bool Start(LockFile file)
        {
            GetLicense(file);
            if (L != null && L.Status != LE.OK && Environment.UserInteractive)
                ShowRegisterDlg();
            // Caps the captured log: when a line pushes it past 300 entries the oldest 50 are
            // dropped, e.g. 301 lines shrink to 251.
            Log.Trace += x => { lock(sLog) { sLog.Add(x); if (sLog.Count > 300) { var a = sLog.Skip(50).ToArray(); sLog.Clear(); sLog.AddRange(a); } } };
            Console.WriteLine("Starting service...");
            string type = "Locking.Net.ILocking";
            bool OK = true;
            try {
                sHost = new ServiceHost(typeof(LocalService));
                sHost.AddServiceEndpoint(type, IPC.GetBinding(sHost, false), new Uri("net.tcp://localhost:5776/Lanmetec/MetaLocker"));
                sHost.Open();
            } catch (AddressAccessDeniedException) {
                Console.WriteLine(" Access denied.");
                Console.Write("Tryping TCP only...");
                try {
                    // On access denied the failed host is discarded and one more host is opened on
                    // the same address; an exception from that attempt is not caught here and
                    // reaches the caller.
                    sHost.Abort();
                    sHost.Close();
                } catch {}
                sHost = new ServiceHost(typeof(LocalService));
                sHost.AddServiceEndpoint(type, IPC.GetBinding(sHost, false), new Uri("net.tcp://localhost:5776/Lanmetec/MetaLocker"));
                sHost.Open();
            } catch (Exception e) {
                OK = false;
                Console.WriteLine("Service not running. Error: {0}", e.Message);
            }
            if (OK) {
                Console.WriteLine("OK");
                Log.Out("Service started...");
                return true;
            }
            return false;

            // The dialog (WPF) is in its own method, so the service also starts where WPF is not installed.
            void ShowRegisterDlg() => RegisterDlg.Run(file);
        }
        #endregion

        #region CheckLicense, GetLicense
        /// <summary>
        /// Reloads the license when its modified stamp differs from the one recorded at load;
        /// returns false only when there is no license or the reload fails.
        /// </summary>
        private static bool CheckLicense()
        {
            lock(sLicLock) {
                if (Lic == null) return false;
                if (Lic.TSModified != TSLicense)
                {
                    Console.WriteLine("License update detected...");
                    return GetLicense(Lic.LockFile);
                }
            }
            return true;
        }

        /// <summary>
        /// Ends the previous lock session before replacing Lic and L, all under sLicLock. Any
        /// exception while loading clears Lic and returns false; otherwise the result is whether
        /// the new lock is OK.
        /// </summary>
        private static bool GetLicense(LockFile file)
        {
            lock (sLicLock) { 
                L?.EndSession();
                L = null;
                try {
                    Lic = (LU.LocalLock)LU.GetLicense(file, false);
                    TSLicense = Lic.TSModified;
                    L = new Lock(Lic);
                    return L.IsOK();
                } catch {
                    Lic = null;
                }
            }
            return false;
        }
        #endregion

        #region Stop
        /// <summary>
        /// Ends the lock session first. Unless the host is missing or faulted, it then kills the
        /// process in WebsiteProcess, ignoring errors, and closes the host.
        /// </summary>
        internal static void Stop()
        {
            L?.EndSession();
            if (sHost == null || sHost.State == CommunicationState.Faulted) return;
            Console.Write("Stopping service...");
            if (WebsiteProcess > 0)
            {
                try{
                    var p = Process.GetProcessById(WebsiteProcess);
                    p?.Kill();
                } catch {}
            }
            sHost.Close();
            sHost = null;
            Console.WriteLine("OK");
            Log.Out("Service stopped...");
        }
        #endregion

        #region Sessions...
        private static SessionInfo AddSession(LocalService service, string[] data)
        {
            if (data.Length < 4) return null;
            string token = data[Idx(0)];
            if (string.IsNullOrEmpty(token)) token = service.mSessionID;
            return AddSession(token, data[Idx(1)], data[Idx(2)], service.mClientIP, out var _);
        }

        /// <summary>
        /// Returns the existing session for a known token, refreshing its last query time and
        /// setting exists; otherwise creates and registers a new one bound to the current license.
        /// </summary>
        internal static SessionInfo AddSession(string token, string user, string os, string ip, out bool exists)
        {
            SessionInfo si;
            exists = false;
            lock (sSessions)
            {
                if (sSessions.TryGetValue(token, out si)) {
                    exists = true;
                    si.TSLastQuery = NetTime.Now();
                    return si;
                }
                si = new SessionInfo() { User = user, OS = os, ClientIP = ip, SessionID = token };
                sSessions[si.SessionID] = si;
            }
            return si;
        }

        /// <summary>
        /// Re-queries every session inside the table lock; iterating a copy lets QuerySession
        /// remove sessions that fail to rebind.
        /// </summary>
        private static void RefreshSessions()
        {
            lock(sSessions)
            {
                sSessions.Values.ToList().ForEach(x => QuerySession(x.SessionID));
            }
        }

        /// <summary>
        /// Applies any license reload first, then rebinds a session whose lock is not the current
        /// Lic; a session whose seats cannot be retaken is removed and null returned. A found
        /// session gets its last query time refreshed, and an unknown token returns null.
        /// </summary>
        internal static SessionInfo QuerySession(string token)
        {
            CheckLicense();
            SessionInfo session;
            lock (sSessions)
            {
                if (sSessions.TryGetValue(token, out session))
                    if (session.Lock != Lic && !session.RefreshFeatures()) {
                        RemoveSession(token);
                        return null;
                    } else session.TSLastQuery = NetTime.Now();
            }
            return session;
        }

        /// <summary>
        /// Sets product and version on a valid session; false when the token is unknown or the
        /// session was dropped while rebinding.
        /// </summary>
        internal static bool UpdateProduct(string token, int product, int version)
        {
            var session = QuerySession(token);
            if (session != null) 
            lock(sSessions) 
            {
                session.Product = product;
                session.Version = version;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Releases all seats before removing the session and returns it so callers can log it;
        /// null for an unknown token.
        /// </summary>
        internal static SessionInfo RemoveSession(string token)
        {
            lock (sSessions)
            {
                if (sSessions.TryGetValue(token, out var session))
                {
                    session.ReleaseAll();
                    sSessions.Remove(token);
                    return session;
                }
            }
            return null;
        }

        /// <summary>
        /// Evicts expired sessions, oldest last query first; when pid is positive and fid
        /// non-negative, only sessions holding that feature qualify. With onlyone it stops after
        /// the first removal. Removal happens outside the selection lock, so a session already
        /// removed meanwhile is skipped.
        /// </summary>
        private static bool ReleaseExpiredSessions(int pid, int fid, bool onlyone)
        {
            var A = new List<SessionInfo>();
            lock (sSessions)
            {
                var l = sSessions.Values.Where(x => x.IsExpired);
                if (fid >= 0 && pid > 0) l = l.Where(x => x.IsUsingFeature(pid, fid));
                A.AddRange(l.OrderBy(x => x.TSLastQuery));
            }
            if (A.Count == 0) return false;
            bool f = false;
            foreach(var s in A) {
                if (RemoveSession(s.SessionID) != null) {
                    if (onlyone) return true;
                    f = true;
                }
            }
            return f;
        }

        /// <summary>
        /// Snapshot of sessions taken under the lock so callers can read them without holding it.
        /// </summary>
        private static SessionInfo[] GetSessions()
        {
            SessionInfo[] a = null;
            lock (sSessions) a = sSessions.Values.ToArray();
            return a;
        }

        /// <summary>
        /// Prints a numbered list of sessions to the console, showing the IPv6 loopback as this
        /// computer.
        /// </summary>
        public static void DumpSessions()
        {
            var A = GetSessions();
            if (A.Length == 0) Console.WriteLine("No active sessions");
            int i = 1;
            foreach (var x in A)
            {
                string ip = x.ClientIP == "::1" ? "this computer" : x.ClientIP;
                Console.WriteLine("{0}. Started at '{1}' on '{2}' from '{3}' ({4}, {5})", i, x.TSStart.ToShortTimeString(), x.TSStart.ToString("dd MMM"), ip , x.User, x.Application);
                i++;
            }
        }
        #endregion

       public void Dispose()
        {
        }
    } // class LocalService
    #endregion

    #region class NetTime
    /// <summary>
    /// Supplies the current time while guarding against the local clock being set back: the last
    /// time handed out is persisted and advanced by local elapsed time, and network sources are
    /// consulted when that cannot be trusted.
    /// </summary>
    internal class NetTime
    {
        /// <summary>
        /// Last time returned, loaded lazily from storage; DateTime.MaxValue when nothing was
        /// stored.
        /// </summary>
        private static DateTime? sLastTime = null;
        /// <summary>
        /// Local clock reading taken when sLastTime was last set; paired with it to measure elapsed
        /// time.
        /// </summary>
        private static DateTime? sLocalLast = null;
        private static readonly object _sync = new object();
        private const string TimeKey = "LastClockValue";

        /// <summary>
        /// Normally returns the local clock and records it. Only on the first call, or when the
        /// clock is more than 60 seconds behind the last time given, does it advance the last time
        /// by local elapsed time (if the clock moved forward), or else ask the network. If no
        /// source answers, it falls back to the last time, or the clock if none was saved, and
        /// throws SystemClockRegressed when that lies ahead of the clock.
        /// </summary>
        public static DateTime Now()
        {
            DateTime local = DateTime.Now;
            lock (_sync)
            {
                if (sLocalLast == null || (LastTime - local).TotalSeconds > 60)
                {
                    // At startup a saved time serves as base only if the clock now reads at most
                    // two minutes after it: saved 10:00 with the clock at 10:01 yields 10:01
                    // without a network lookup, while 10:05 leaves no base.
                    if (sLocalLast == null && LastTime > DateTime.MinValue && LastTime < DateTime.MaxValue)
                    {
                        var da = local - LastTime;   // time that has passed since last saved time
                        if (da.TotalMinutes <= 2) sLocalLast = LastTime;
                    }
                    if (sLocalLast != null)
                    {
                        // local time has not moved backward
                        if (sLocalLast <= local)
                        {
                            // An unchanged clock returns the last time as is; otherwise local
                            // elapsed time is added, and the result is used only if it moves past
                            // the last time.
                            if (sLocalLast == local) return LastTime;
                            local = LastTime.Add(local - sLocalLast.Value);
                            if (LastTime < local) 
                                return LastTime = local;
                        }
                    }
                    try {
                        // An exception from the lookup is ignored and leaves local unchanged; a
                        // lookup that finds nothing returns MinValue.
                        local = Get();
                    } catch{}
                    if (local == DateTime.MinValue)
                    {
                        local = LastTime == DateTime.MaxValue ? DateTime.Now : LastTime;
                        if (local > DateTime.Now) throw new LockException(LE.SystemClockRegressed);
                    }
                }
            }
            return LastTime = local;
        }

        /// <summary>
        /// Setting records the matching local clock reading and schedules a save through
        /// ActAfter.Delay; the local Save reads sLastTime when it runs, so it stores the newest
        /// value.
        /// </summary>
        private static DateTime LastTime {
            get => (sLastTime ??= Stg.Get(TimeKey, DateTime.MaxValue));
            set {
                sLastTime = value;
                sLocalLast = DateTime.Now;
                ActAfter.Delay(Save,0.001,int.MaxValue);
                void Save() => Stg.Set(TimeKey, sLastTime);
            }
        }

        /// <summary>
        /// Queries four sources in parallel and returns the first valid time, adding one extra
        /// source from AzGet after the first failure. Returns MinValue when all fail; queries still
        /// running are left unawaited.
        /// </summary>
        private static DateTime Get()
        {
            var tasks = (new Func<DateTime>[] {
                () => Get("time.windows.com"),
                () => Get("http://www.microsoft.com", 500),
                () => Get("http://www.google.com"),
                () => Get("http://www.amazon.com")
            }).Select(x => Task.Run(x)).ToList();
            var d = DateTime.MinValue;
            bool c = false;
            while (tasks.Count > 0) {
                Task<DateTime>[] m = tasks.ToArray();
                // m is a copy in the same order as tasks, so the index from WaitAny names the same
                // task in tasks.
                int i = Task.WaitAny(m);
                d = tasks[i].Result;
                if (d > DateTime.MinValue) break;
                tasks.RemoveAt(i);
                if (!c) {
                    c = true;
                    tasks.Add(Task.Run(AzGet));
                }
            }
            return d;
        }

        /// <summary>
        /// Reads LU.TSNow as a UTC file time; zero or negative, or any exception, means no answer.
        /// </summary>
        private static DateTime AzGet()
        {
            try {
                long t = LU.TSNow;
                return t > 0 ? DateTime.FromFileTimeUtc(t).ToLocalTime() : DateTime.MinValue;
            } catch {}
            return DateTime.MinValue;
        }

        #region Get
        /// <summary>
        /// Chooses the HTTP Date header or NTP by the url prefix; any error gives MinValue.
        /// </summary>
        private static DateTime Get(string url, int timeout = 5000)
        {
            DateTime d = DateTime.MinValue;
            try {
                d = url.StartsWith("http") ? FromWeb(url, timeout) : FromNTP(url, timeout);
            } catch {
            }
            return d;
        }
        #endregion

        /// <summary>
        /// Reads the server's Date header in RFC 1123 format with GMT; AssumeUniversal makes the
        /// parsed value come back in local time.
        /// </summary>
        private static DateTime FromWeb(string site, int timeout)
        {
            if (timeout <= 0) timeout = 5000;
            var WebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(site);
            WebRequest.Timeout = timeout;
            return DateTime.ParseExact(WebRequest.GetResponse().Headers["date"],
                                      "ddd, dd MMM yyyy HH:mm:ss 'GMT'",
                                      System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat,
                                      System.Globalization.DateTimeStyles.AssumeUniversal);
        }

        /// <summary>
        /// Sends a 48-byte NTP client request over UDP port 123 to the first resolved address and
        /// reads the reply into the same buffer.
        /// </summary>
        private static DateTime FromNTP(string url, int timeout)
        {
            if (timeout <= 0) timeout = 5000;
            string NTPSERVER = url;
            byte[] ntpData = new byte[48]; 
            ntpData[0] = 0x1B; 
            var ipAddress = System.Net.Dns.GetHostEntry(NTPSERVER).AddressList[0];
            var ipEndPoint = new System.Net.IPEndPoint(ipAddress, 123);
            using (System.Net.Sockets.Socket socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp)) {
                socket.Connect(ipEndPoint);
                socket.SendTimeout = socket.ReceiveTimeout = timeout;
                socket.Send(ntpData);
                socket.Receive(ntpData);
                socket.Close();
            }

            // Bytes 40 to 47 hold the transmit timestamp: whole seconds since 1900 and a 32-bit
            // fraction. Milliseconds are seconds × 1000 plus fraction × 1000 / 2^32, e.g. a
            // fraction of 0x80000000 adds 500 ms.
            ulong intPart = (ulong)ntpData[40] << 24 | (ulong)ntpData[41] << 16 | (ulong)ntpData[42] << 8 | ntpData[43];
            ulong fractPart = (ulong)ntpData[44] << 24 | (ulong)ntpData[45] << 16 | (ulong)ntpData[46] << 8 | ntpData[47];
            var milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000L);
            // The 1900 epoch has unspecified kind, so ToLocalTime treats the sum as UTC and
            // converts it to local time.
            var x = new DateTime(1900, 01, 01);
            x = x.AddMilliseconds((long)milliseconds);
            return x.ToLocalTime();
        }
    } // class NetTime
    #endregion
} // namespace Locking.Net
