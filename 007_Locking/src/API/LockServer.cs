/*
 * Facade for floating-license server code: static members start, stop and trace LocalService, and
 * Register attaches a client Session to a LocalService session record. Session keeps user, OS and
 * application values supplied by the client. It copies them into its SessionInfo (Data) whenever
 * either side changes, so they can be set before or after registration. Take, Release and Query
 * forward to SessionInfo and LocalService and turn the outcomes into ELockError codes. Usage
 * logging is delayed until a user name is known.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Locking.Net;
using Log = Locking.Net.Log;

namespace Locking.API
{
    public static class LockServer
    {
        public static DateTime    NetTime => Locking.Net.NetTime.Now();

        /// <summary>
        /// License of the local service, provided for floating license server implementations.
        /// </summary>
        public static Lock? Lock => LocalService.L;
        public static bool  Start(LockFile file) => LocalService.Start(file);
        /// <summary>
        /// Each call adds another handler to Log.Trace; passing null adds nothing.
        /// </summary>
        public static void  SetDebugTracer(Action<string>? tracer) => Log.Trace += tracer;
        public static void  DumpSessions() => LocalService.DumpSessions();
        public static void  Stop() => LocalService.Stop();

        static public ELockError Register(Session session)
        {
            // AddSession gives null on failure, which becomes SessionError. This overload discards
            // the exists result.
            if (LocalService.AddSession(session.SessionID, session.User, session.OS, session.ClientIP, out _) is { } data)
            {
                session.Data = data;
                return ELockError.OK;
            }

            return ELockError.SessionError;
        }
        static public ELockError Register(Session session, out bool exists)
        {
            if (LocalService.AddSession(session.SessionID, session.User, session.OS, session.ClientIP, out exists) is { } data)
            {
                session.Data = data;
                return ELockError.OK;
            }

            return ELockError.SessionError;
        }

        static public ELockError Register(Session session, int product, int version, out bool exists)
        {
            if (LocalService.AddSession(session.SessionID, session.User, session.OS, session.ClientIP, out exists) is { } data)
            {
                // The product is recorded only for a positive product id; 0 or a negative id
                // leaves the session's product alone.
                if (product > 0) LocalService.UpdateProduct(data.SessionID, product, version);
                session.Data = data;
                return ELockError.OK;
            }

            return ELockError.SessionError;
        }

        public class Session
        {
            string? mApp;
            /// <summary>
            /// Like OS and User below, the setter pushes the value into Data straight away if the
            /// session is already registered.
            /// </summary>
            public string?  ClientApp { get => mApp;  set {
                        mApp  = value;
                        UpdateData();
            }}
            public string?  ClientIP;
            string? mOS;
            public string?  OS        { get => mOS;   set {
                        mOS    = value;
                        UpdateData();
            }}
            public string?  SessionID;
            string? mUser;
            public string?  User      { get { return mUser; } set {
                mUser = value;
                UpdateData();
                // The first log entry is written once a non-blank user is set.
                if (!mUser.IsBlank())
                    Data?.Log(); /* If user not identified yet then delay logging */
            } }

            public string? UsageSummary => Data?.UsageSummary;

            LocalService.SessionInfo? mData;

            public virtual ELockError Take(int product, int feature)
            {
                if (Data == null)   return ELockError.SessionError;
                if (Data.Take(product, feature))
                {
                    if (!mUser.IsBlank())
                        Data?.Log(); /* If user not identified yet then delay logging */
                    return ELockError.OK;
                }

                // Separates an expired session (SessionError) from a feature that was simply
                // refused (False).
                if (Data.IsExpired) return ELockError.SessionError;
                return ELockError.False;
            }

            public virtual ELockError Release(int product, int feature)
            {
                if (Data == null)   return ELockError.SessionError;
                if (Data.Release(product, feature))
                {
                    Data.Log(true);
                    return ELockError.OK;
                }

                return ELockError.False;
            }
            public virtual ELockError Release()
            {
                if (Data == null)   return ELockError.SessionError;
                // Removes the record from the service and detaches it; later calls on this Session
                // return SessionError.
                LocalService.RemoveSession(SessionID)?.Log(true);    Data = null;
                return ELockError.OK;
            }

            public virtual bool Query()
            {
                if (Data == null)                   return false;
                // True only while the service still knows the session and the server's own license
                // is valid.
                if (LocalService.QuerySession(Data.SessionID) == null) return false;
                return LockServer.Lock.IsOK();
            }

            /// <summary>
            /// The setter calls UpdateData, so values set before registration reach the new
            /// SessionInfo.
            /// </summary>
            internal LocalService.SessionInfo? Data { get => mData; set {
                mData = value;
                UpdateData();
            } }

            void UpdateData()
            {
                if (Data != null)
                {
                    if (!mUser.IsBlank()) Data.User = mUser;
                    if (!mOS.IsBlank()) Data.OS = mOS;
                    // User and OS overwrite the record each time, but Application is written only
                    // while the record has none, so the first name sticks. Blank values never
                    // clear a field.
                    if (!mApp.IsBlank() && Data.Application.IsBlank()) Data.Application = mApp;
                }
            }
        }
    }
}
