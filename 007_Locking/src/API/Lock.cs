/*
 * Wraps one product's license and drives its session life cycle. Static InitSession stores the
 * license source (a file or a server URL) and the session mode, which every Lock shares. An
 * instance loads its ILock lazily on the first access to License; that access also records the
 * instance as Current and, unless the mode is Explicit, begins the session. BeginSession can open
 * a server session in floating mode, hooks process exit in Auto mode and snapshots the product
 * check into mStatus, while EnableSessionValidation starts a self-rescheduling ValidateSession
 * that may raise SessionExpired and exit the process. All session work is serialised on the single
 * static _sync object.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Locking.Net;
using static Locking.LUtil;
using Locking.UI;
using AppDomain = System.AppDomain;

namespace Locking.API
{
    public class Lock
    {
        /// <summary>
        /// Process-wide source, set only by InitSession and read by License, IsFloating,
        /// MetalockLicense, Register and ShowUI.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        static ILockSrc? LockSource = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static ELockSession LockSession = ELockSession.Auto;

        /// <summary>
        /// Static, so it is shared by every instance: only the first BeginSession in floating mode
        /// opens a server session, and EndSession clears the flag again.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        static bool siSessionStarted = false;

        /// <summary>
        /// Set once by EnableSessionValidation, so repeated calls (Status calls it on every read)
        /// do not stack extra validation timers.
        /// </summary>
        bool mSessionValidationEnabled;
        /// <summary>
        /// When not OK, this overrides the license's own status in the Status getter. It starts as
        /// LibraryNotInitialized in the public constructor, is reset to OK when License loads, and
        /// can then be set by the local-only check or by the product check in BeginSession.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] ELockError   mStatus;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] ILock?        mLicense;
        /// <summary>
        /// Makes BeginSession do its work at most once per instance.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] bool          miSessionBound = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal ILockSrc? Src;

        /// <summary>
        /// Does not load anything; loading waits for the first License access. For a metalock
        /// source the rejection of floating-type licenses is switched off here.
        /// </summary>
        public Lock(Product product)
        {
            Product = product;
            if (MetalockLicense) mEnsureLocal = false;
            mStatus = ELockError.LibraryNotInitialized;
        }

        /// <summary>
        /// Wraps an already loaded license, so License returns it directly without consulting
        /// LockSource or beginning a session.
        /// </summary>
        internal Lock(ILock src)
        {
            Product   = new(src.ProductID, src.ProductName);
            mLicense  = src;
            if (src is LocalLock ll) Src = ll.LockFile;
        }

        static readonly object _sync = new object();

        public string    Email              => License.Email;
        public DateTime  Expiry             => License.Expiry;
        /// <summary>
        /// Gives 0 when the loaded license is not a LocalLock.
        /// </summary>
        public int       LicenseRevision    => (License as LocalLock)?.TSModified ?? 0;
        public bool      IsLeased           => License.Flags.HasFlag(EFlags.Leased);
        public string?   Pool               => License.Pool;
        public Product   Product            { get; private set; }

        public string    Serial             => License.Serial;

        public int       ProductVersion     => License.ProductVersion;
        internal int     LicenseVersion     => License.Version;
        public ELockError Status
        {
            // Precedence: a non-OK mStatus wins, otherwise the license's own status is used. A
            // LockException supplies its code and any other exception maps to ConnectionError.
            // Every read also tries to enable session validation.
            get {
                var status = ELockError.OK;
                try { status = License.Status; } catch (LockException ex) { status = ex.Error; } catch { status = ELockError.ConnectionError; }
                if (mStatus != ELockError.OK) status = mStatus;
                EnableSessionValidation();
                return status;
            }
        }
        public string?    User               => License.User;

        /// <summary>
        /// A product of 0 means this lock's own product; see PID.
        /// </summary>
        public bool      Check(int feature, int product = 0) => License.Check(PID(product), feature, out _);
        public ulong     GetCaps(int feature, int product = 0)
        {
            License.Check(PID(product), feature, out var caps);
            return caps;
        }
        public string    GetData(string schema="", string args="")  => License?.GetData(schema, args);

        public bool      Take(int feature, int product = 0) => License.Take(PID(product), feature);
        public bool      Release(int feature, int product = 0) => License.Release(PID(product), feature);

        /// <summary>
        /// Depends only on the static source: true when InitSession was given a LockUrl.
        /// </summary>
        public static bool IsFloating    => LockSource is LockUrl;
        /// <summary> True when the licence last used in this process is valid. </summary>
        public static bool IsAegisLicensed() => Current.IsOK();
        /// <summary>
        /// In Explicit mode the License getter does not begin a session and ValidateSession does
        /// nothing. The caller then drives BeginSession and EndSession itself.
        /// </summary>
        bool CanValidateSession          => LockSession != ELockSession.Explicit;

        public void BeginSession()
        {
            lock (_sync)
            {
                if (miSessionBound) return;
                // NB: we bind the session only in floating mode
                if (!siSessionStarted && IsFloating) siSessionStarted = License.BeginSession();
                if (LockSession == ELockSession.Auto)
                {
                    // If we are in auto mode, we might be doing server hosting or an app (whose session would be explicit).
                    // For metalock, we always need to release the session before shutdown -- so we bind (handle) to any events that might lead to a process termination
                    AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
                    AppDomain.CurrentDomain.DomainUnload += CurrentDomain_ProcessExit;
                    
                    // enable session validation
                    EnableSessionValidation();
                }

                // save the license state -- it will become unavailable once session is over
                if (mStatus <= ELockError.OK && License.Status <= ELockError.OK)
                    mStatus = License.CheckProduct(Product.ProductID, Product.Version);
                // Set last, after the product check, so later License accesses do not bind the
                // session again.
                miSessionBound = true;
            }
        }
        
        /// <summary>
        /// With several handlers, Invoke returns only the last handler's result. Only a false from
        /// it keeps the session; true, or no handlers at all, ends the session and exits the
        /// process.
        /// </summary>
        public static event Func<ELockError, bool>? SessionExpired;

        /// <summary>
        /// Enables periodic session validation once the license is valid (or always for metalock sessions).
        /// 
        /// If validation fails, SessionExpired event is raised (in delegates).
        /// This can be used to ask if user wants to keep the session alive (until the next event) or not.
        /// If the delegate-chain replies with false, the session is kept alive; otherwise the program shuts down.
        /// </summary>
        void EnableSessionValidation()
        {
            lock (_sync)
            {
                if (mSessionValidationEnabled)              return;
                // An invalid license is not polled, except in Metalock mode, where polling starts
                // regardless.
                if (License.Status != ELockError.OK && LockSession != ELockSession.Metalock) return;

                mSessionValidationEnabled = true;
                // Schedules the first check; ValidateSession re-arms itself after that.
                ActAfter.Delay(ValidateSession, 30, int.MaxValue);
            }
        }

        void ValidateSession()
        {
            // This return sits outside the try, so it skips the rescheduling in finally. Once
            // validation is off, or the mode is Explicit, the polling chain stops here.
            if (!CanValidateSession || !mSessionValidationEnabled)
                return;

            try
            {
                var status = DoCheckSession();
                // In Metalock mode a failed check is ignored and polling simply continues.
                if (status != ELockError.OK && LockSession != ELockSession.Metalock)
                {
                    if (SessionExpired?.Invoke(status) == false)
                        return;

                    // The session is ended before exiting so that a floating session is closed
                    // rather than left open.
                    EndSession();
                    Environment.Exit(-1);
                }
            }
            finally
            {
                // The finally block runs even when a handler returned false or an exception
                // escapes, so the next check is always scheduled. This gives the "until the next
                // event" behaviour described above.
                ActAfter.Delay(ValidateSession, 30, int.MaxValue);
            }
        }

        public bool      CheckSession() => DoCheckSession() == ELockError.OK;
        
        /// <summary>
        /// Failures become codes instead of exceptions: a LockException gives its own error,
        /// anything else gives Unknown.
        /// </summary>
        ELockError DoCheckSession()
        {
            lock (_sync)
                try { return License.CheckSession(); }
                catch (LockException ex) { return ex.Error; }
                catch { return ELockError.Unknown; }
        }
        public void      EndSession()
        {
            lock (_sync)
            {
                // The pending check is cancelled first, so a scheduled validation cannot fire on a
                // session that is being ended.
                ActAfter.Cancel(ValidateSession);

                if (LockSession != ELockSession.Explicit)
                {
                    AppDomain.CurrentDomain.ProcessExit -= CurrentDomain_ProcessExit;
                    AppDomain.CurrentDomain.DomainUnload -= CurrentDomain_ProcessExit;
                    // In Auto or Metalock mode the server session is ended only if this process
                    // started one; with a local file source it returns after unhooking the exit
                    // handlers. In Explicit mode License.EndSession always runs.
                    if (!siSessionStarted) return;
                }

                License.EndSession();
                siSessionStarted = false;
            }
        }

        /// <summary>
        /// Updated on every License access, so it names the last Lock whose license was touched.
        /// IsAegisLicensed reads it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        static   internal Lock?      Current  { get; private set; }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal          ILock      License
        {
            get {
                Current = this;
                if (mLicense != null)           return mLicense;
                // InitSession has not been called yet.
                if (LockSource == null)   throw new ApplicationException(ELockError.LibraryNotInitialized.ToString());
                Src     = LockSource;
                // Clears the LibraryNotInitialized status set by the public constructor.
                mStatus = ELockError.OK;

                if (IsFloating)
                {
                    var url = LockSource as LockUrl;
                    IPC.SetLocalUrl(url);
                    mLicense = LUtil.GetLicense(url, LockSession);
                    mEnsureLocal = false;
                }
                else
                {
                    var file = LockSource as LockFile;
                    IPC.ResetUrl();
                    mLicense = LUtil.GetLicense(file, false);
                    // A floating-type license found in a local file is marked
                    // IncorrectLicenseType, unless the constructor disabled this check for a
                    // metalock source.
                    if (mEnsureLocal && mLicense.Flags.HasFlag(EFlags.Floating))
                        mStatus = ELockError.IncorrectLicenseType;
                }

                // mLicense is already assigned at this point, so BeginSession's own License reads
                // return the cached license instead of re-entering the loading path.
                if (CanValidateSession) BeginSession();

                return mLicense;
            }
        }

        bool     mEnsureLocal = true;

        /// <summary>
        /// Any file source counts when the mode is Metalock. Otherwise the file name must be
        /// metalock.lock in any letter case, so a file named Metalock.LOCK matches; a URL source
        /// never does.
        /// </summary>
        static bool  MetalockLicense => LockSource is LockFile file && (LockSession == ELockSession.Metalock || String.Equals(Path.GetFileName(file.Path), "metalock.lock", StringComparison.InvariantCultureIgnoreCase));

        /// <summary>
        /// PID(0) gives Product.ProductID, while PID(101) gives 101.
        /// </summary>
        int      PID(int pid) => pid == 0 ? Product.ProductID : pid;

        void     CurrentDomain_ProcessExit(object? sender, EventArgs e)
        {
            EndSession();
        }

        // Static
        public static ILockSrc InitSession(ILockSrc src, ELockSession mode = ELockSession.Auto)
        {
            // Points IPC at the server URL or clears it, matching what License does when it loads.
            // Only later License loads see the new source and mode; already loaded locks keep
            // theirs.
            if (src is LockFile) IPC.ResetUrl();
            else                 IPC.SetLocalUrl(src as LockUrl);
            LockSource  = src;
            LockSession = mode;

            return src;
        }

        public static bool       Ping(LockUrl? url = null) => LUtil.Ping();

        public static Lock? Register(Product product)
        {
            // If the existing license is valid it is returned as is. Otherwise the dialog runs,
            // and on success a fresh Lock is built so the newly activated license is loaded. On
            // failure the invalid lock is returned.
            if (LockSource is not LockFile file)  throw new LockException(ELockError.MissingLicenseFile);

            var L = new Lock(product);
            if (L.IsOK())                               return L;

            if (RegisterDlg.Run(product, file))
                L = new Lock(product);

            return L;
        }
        /// <summary>
        /// Uses the static source as the file. With a URL source the IsFloating check in the next
        /// overload throws InvalidLicenseOperation.
        /// </summary>
        public static Lock?       Register(Product product, string serial, string username, string email) => Register(product, serial, username, email, LockSource as LockFile);

        public static Lock? Register(Product product, string serial, string username, string email, LockFile file)
        {
            // The order of checks decides which error the caller sees: floating, then product,
            // then serial, then user details.
            if (IsFloating)                             throw new LockException(ELockError.InvalidLicenseOperation);
            if (product.ProductID == 0)                 throw new LockException(ELockError.InvalidProductName);
            if (! serial.CheckSerial(product))          throw new LockException(ELockError.InvalidSerial);
            if (!username.CheckUser(email))             throw new LockException(ELockError.InvalidUserDetails);

            byte[]? request = null;

            try
            {
                request = LUtil.MakeLicenseRequest(product.ProductID, username, email, serial);
                if (LUtil.Activate(request, file))
                {
                    // Cleared on success so the finally block does not save it. On failure or on
                    // an exception the request is written beside the license file with the
                    // extension .request, so app.lock becomes app.request.
                    request = null;
                    return new Lock(product);
                }
                
                return null;
            }
            catch (LockException ex) { throw ex; }
            catch (Exception ex) { throw new LockException(ELockError.Unknown, ex.Message); }
            finally
            {
                if (request != null && file != null)
                    DataLib.SaveRequest(request, Path.ChangeExtension(file.Path, "request"));
            }
        }

        /// <summary>
        /// Runs the same checks as Register, but no request file is saved when activation fails.
        /// </summary>
        public static async Task<Lock?> RegisterAsync(Product product, string serial, string username, string email, LockFile file)
        {
            if (IsFloating)                     throw new LockException(ELockError.InvalidLicenseOperation);
            if (product.ProductID == 0)         throw new LockException(ELockError.InvalidProductName);
            if (! serial.CheckSerial(product))  throw new LockException(ELockError.InvalidSerial);
            if (!username.CheckUser(email))     throw new LockException(ELockError.InvalidUserDetails);

            try
            {
                var request = LUtil.MakeLicenseRequest(product.ProductID, username, email, serial);
                return await LUtil.ActivateAsync(request, file) ? new Lock(product) : null;
            }
            catch (LockException ex) { throw ex; }
            catch (Exception ex) { throw new LockException(ELockError.Unknown, ex.Message); }
        }

        public static async Task<bool> UpdateAsync(string serial, LockFile file, bool iRenew = true)
        {
            try
            {
                // iRenew true renews the license for this serial; false releases it. Failures are
                // mapped to LockException in the same way as in Register.
                return iRenew ? await LUtil.RenewAsync(serial, file) : await LUtil.ReleaseAsync(serial, file);
            }
            catch (LockException ex) { throw ex; }
            catch (Exception ex) { throw new LockException(ELockError.Unknown, ex.Message); }
        }
        public static bool Update(string serial, LockFile file, bool iRenew = true)
        {
            try
            {
                return iRenew ? LUtil.Renew(serial, file) : LUtil.Release(serial, file);
            }
            catch (LockException ex) { throw ex; }
            catch (Exception ex) { throw new LockException(ELockError.Unknown, ex.Message); }
        }

        public static bool ShowUI(Product product)
        {
            if (LockSource is not LockFile file)        throw new LockException(ELockError.MissingLicenseFile);
            return RegisterDlg.Run(product, file);
        }
    }
}
