/*
 * Extension methods that give the static Lock API a fluent form, so a caller can write
 * product.Register() or src.InitSession(). Most of them simply forward to Lock, LUtil or
 * RegisterDlg. ToS turns an ELockError into readable text using the sErrorMsgs table. CheckSerial
 * and CheckUser are the input checks that Lock.Register and RegisterAsync run before they build an
 * activation request.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Locking.API;
using Locking.Net;
using Locking.UI;

namespace Locking.API
{
    public static class Lib
    {
        /// <summary>
        /// A null Lock counts as not OK. Reading Status on a non-null one can itself load the
        /// license and start its session through Lock.License.
        /// </summary>
        public static bool IsOK(this Lock L)                                                                  => L != null && L.Status == ELockError.OK;

        public static ILockSrc InitSession(this ILockSrc src)                                                  => Lock.InitSession(src);
        /// <summary>
        /// Both overloads end in Lock.InitSession, which sets process-wide static state that every
        /// Lock reads. Call it before creating or using any Lock.
        /// </summary>
        public static ILockSrc InitSession(this ILockSrc src, ELockSession session)                            => Lock.InitSession(src, session);

        /// <summary>
        /// Reading Serial goes through Lock.License, so this call can load the license as a side
        /// effect before LUtil looks up the revision.
        /// </summary>
        public static ELockError FetchLicenseRevision(this Lock L, out int rv)                                => LUtil.GetLicenseRevision(L.Serial, out rv);

        public static Lock?       Register(this Product product)                                               => Lock.Register(product);
        public static Lock?       Register(this Product product, string serial, string username, string email, LockFile file) => Lock.Register(product, serial, username, email, file);
        public static async Task<Lock?> RegisterAsync(this Product product, string serial, string username, string email, LockFile file) => await Lock.RegisterAsync(product, serial, username, email, file);
        /// <summary>
        /// Runs the registration dialog for an already constructed lock and returns whatever
        /// RegisterDlg.Run reports.
        /// </summary>
        public static bool        ShowUI(this Lock L)                                                          => RegisterDlg.Run(L);

        public static string      ToS(this ELockError err)
        {
            var str = err.ToString();
            // A code in the table gives, for example, "Connection error (ConnectionError)". A code
            // absent from the table, such as OK, gives just the enum name "OK".
            if (sErrorMsgs.TryGetValue(err, out var msg))
                return msg + " (" + str + ")";
            return str;
        }

        public static bool        OK(this ELockError err) => err == ELockError.OK;

        /// <summary> Registration input: a serial must be given for a product. </summary>
        internal static bool      CheckSerial(this string serial, Product product)                           => !serial.IsBlank() && product.ProductID != 0;
        /// <summary> Registration input: a user name and an e-mail address of the form name@domain.tld. </summary>
        internal static bool      CheckUser(this string user, string email)                                  => !user.IsBlank() && !email.IsBlank()
                                                                                                                 && System.Text.RegularExpressions.Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        public static readonly bool Developer = false;

        /// <summary>
        /// Read only by ToS. The collection initializer adds each entry with Add, so listing the
        /// same enum value twice would throw when the class is first initialised.
        /// </summary>
        static Dictionary<ELockError, string> sErrorMsgs = new() {
            {ELockError.Unknown, "Unknown error"},
            {ELockError.SerialExpired, "The serial is expired"},
            {ELockError.IDExpired, "Offline signature expired"},
            {ELockError.SignatureChanged, "Signature doesn't match"},
            {ELockError.UnsupportedDBVersion, "Usupported license version"},
            {ELockError.UsedSerialNo, "Serial number is already in use"},
            {ELockError.InvalidOrDamagedData, "Invalid license file"},
            {ELockError.UnsupportedProductVersion, "License is not valid for this product version"},
            {ELockError.ConnectionError, "Connection error"},
            {ELockError.CommunicationError, "The service returned unexpected result"},
            {ELockError.SessionError, "Licensing session is expired"},
            {ELockError.InvalidProductName, "Product name doesn't match"},
            {ELockError.InvalidSerial, "Serial number doens't exist"},
            {ELockError.InvalidUserDetails, "Invalid user name or email"},
            {ELockError.MissingLicenseFile, "License database file is missing"},
            {ELockError.IncorrectLicenseType, "Incorrect license type"},
            {ELockError.ActivationRequestExpired, "Activation request has expired"},
            {ELockError.AuthorizationError, "Current operation is not authorized or needs administrator previledges"},
            {ELockError.SystemClockRegressed, "The system clock is not valid"},
            {ELockError.InvalidLicenseLease, "The license lease is not valid"},
            {ELockError.LicenseUpdated, "The license has been updated"},
            {ELockError.SerialDeactivated, "The license has been released/deactivated"},
            {ELockError.LicenseLeaseExpired, "The license lease has expired. Connect to internet to update lease" },
        };
    }
}
