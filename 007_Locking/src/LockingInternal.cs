/*
 * Declares internal types for the locking library: ERR result codes, OP operation numbers and the
 * ILock contract for license state, feature checks and sessions. OP numbers fall into three
 * ranges: 0 to 2, 1001 to 1005 and 10001 to 10009. ERR gives Busy the same value as ServerBusy,
 * and OP gives Ping the same value as GetVersion.
 */
using System;
using System.ServiceModel;
using Locking.Net;
using Locking.API;

namespace Locking
{
    /// <summary>
    /// Values are implicit, so OK is 0 and each later member is one more; inserting a member shifts
    /// every value after it.
    /// </summary>
    enum ERR
    {
        OK,
        False,
        AuthorizationError,
        InvalidArgs,
        InvalidSerialNo,
        UsedSerialNo,
        ActivateLimitReached,
        ServerBusy,
        Internal,
        IncorrectProduct,
        IncorrectToolVersion,
        InvalidSignature,
        DBMissing,
        Fail,
        Communication,
        InvalidSession,
        SessionExpired,
        SessionDenied,
        UnsupportedOp,
        IncorrectSystemtime,
        RequestExpired,
        InvalidLeaseToken,
        SerialReleasedOrDeactivated,
        /// <summary>
        /// Because Busy equals ServerBusy, ToString on that value may yield either name.
        /// </summary>
        Busy = ServerBusy,
    }

    enum OP
    {
        #region V2 API
        GetVersion = 0,
        /// <summary>
        /// Ping shares value 0 with GetVersion, so the two are indistinguishable at run time.
        /// </summary>
        Ping = GetVersion,
        TSNow = 1,
        TSLastSchemaUpdate = 2,

        Activate = 1001,
        Release = 1002,
        Renew = 1003,
        UpdateProduct = 1004,
        GetSerialTimestamp = 1005,

        CheckProduct = 10001,
        CheckFeature = 10002,
        TakeFeature = 10003,
        ReleaseFeature = 10004,
        BeginSession = 10005,
        QuerySession = 10006,
        EndSession = 10007,
        GetData = 10008,
        ResetSession = 10009,
        #endregion V2 API
    }

    interface ILock
    {
        int ProductID { get; }
        string ProductName { get; }
        int ProductVersion { get; }
        ELockError Status { get; }
        DateTime Expiry { get; }
        string Serial { get; }
        string Email { get; }
        string User { get; }
        string Pool { get; }
        EFlags Flags { get; }
        int Version { get; }

        ELockError CheckProduct(int product, int version);
        /// <summary>
        /// The bool reports success, and the out caps value carries the returned capability bits.
        /// </summary>
        bool Check(int product, int feature, out ulong caps);
        bool Take(int product, int feature);
        bool Release(int product, int feature);
        bool BeginSession();
        /// <summary>
        /// Unlike BeginSession and EndSession, this returns an ELockError, so callers get a
        /// specific failure reason.
        /// </summary>
        ELockError CheckSession();
        bool EndSession();
        string GetData(string schema, string args);
    }
}
