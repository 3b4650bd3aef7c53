using System;
using Locking.Net;

namespace Locking.API
{
    /// <summary>
    /// Bits 0x01 and 0x02 are left unused, so values combine as a bitmask, e.g. Floating | Leased =
    /// 0x0C.
    /// </summary>
    [Flags]
    public enum EFlags
    {
        None = 0,
        Floating = 0x04,
        Leased = 0x08,
    }

    /// <summary>
    /// Members after OK are numbered implicitly in order, so new codes must be appended before
    /// Unknown to keep existing numbers stable.
    /// </summary>
    public enum ELockError
    {
        OK = 0,                                 // Success
        False,                                  // unspecified failure
        SerialExpired,                          // used serial expired
        IDExpired,                              // unused serial expired
        SignatureChanged,                       // signature verification failed
        UnsupportedDBVersion,                   // local DB requires update
        UsedSerialNo,                           // when activating already used serial no
        InvalidOrDamagedData,                   // bad data
        UnsupportedProductVersion,              // SW too old?
        ConnectionError,                        // DB connection failed
        CommunicationError,                     // server comm error
        SessionError,                           // server session error
        InvalidProductName,
        InvalidSerial,
        InvalidUserDetails,
        LibraryNotInitialized,                  // API not initialized
        NOLICENSE,                              // name used by applications; the same code as MissingLicenseFile
        MissingLicenseFile = NOLICENSE,
        InvalidLicenseOperation,
        ActivationError,                        // AKA server error, or any otherwise unmapped
        AuthorizationError,                     // user not authorized operation
        UnsupportedClientVersion,               // API too old
        IncorrectLicenseType,                   // cannot perfom opreration with selected license type
        ActivationRequestExpired,               // the client-server clock difference too big 
        SystemClockRegressed,                   // Server clock updated and license removed
        InvalidLicenseLease,                    // Floating license lease token issue (client or server)
        LicenseUpdated,                         // Floating license details updated (by BLM/VFA/Token manager)
        SerialDeactivated,                      // used serial revoked
        LicenseLeaseExpired,                    // Floating license lease expired
        LicenseExpired,                         // license file expired (by network time) while in use
        LicenseCorrupted,                       // license file no longer readable while in use
        /// <summary>
        /// Set explicitly to -1 so it stays outside the ordered range of real results.
        /// </summary>
        Unknown = -1,                           // indeterminate
    }
    /// <summary>
    /// Auto is 0 and is therefore the default for an uninitialised field.
    /// </summary>
    public enum ELockSession
    {
        Auto,
        Explicit, // From checkin/out API
        Metalock, // From checkin/out API with metalock lease session
        // Names used by applications and servers; they run as Auto sessions.
        Silent = Auto,
        DefaultUI = Auto,
        Fennoza = Auto,
    }
}
