/*
 * Declares P/Invoke entry points for OLE automation, structured storage and property-set storage,
 * PROPVARIANT cleanup, NetApi server enumeration, COM task memory and GDI object deletion. The
 * functions return raw status codes instead of throwing, so callers check results themselves.
 * Memory handed back by NetServerEnum must be released with NetApiBufferFree.
 */
using System;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;

namespace Dradetor.Internal
{
    /// <summary>
    /// SuppressUnmanagedCodeSecurity skips the runtime's permission stack walk on each native call,
    /// on runtimes that enforce code access security.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public class NativeMethods : SafeNativeMethods {

        /// <summary>
        /// Returns an HRESULT and the running object registered in the Running Object Table for the
        /// given CLSID.
        /// </summary>
        [DllImport("oleaut32.dll", EntryPoint = "GetActiveObject")]
        internal static extern int GetActiveObject(ref Guid rclsid, IntPtr pvReserved, [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

        /// <summary>
        /// Returns the HRESULT; the caller throws on a failing one (Mono ignores PreserveSig on DllImport).
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "StgOpenStorage")]
        internal static extern int StgOpenStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IStorage pstgPriority, STGM grfMode, IntPtr snbExclude, uint reserved, out IStorage ppstgOpen);

        /// <summary>
        /// The status comes back as an unsigned HRESULT, so failures are values with the high bit
        /// set rather than negative numbers.
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "StgOpenStorageEx", CharSet = CharSet.Unicode)]
        internal static extern uint StgOpenStorageEx([MarshalAs(UnmanagedType.LPWStr)] string name, int accessMode, int storageFileFormat, int fileBuffering, IntPtr options, IntPtr reserved, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] ref IPropertySetStorage propertySetStorage);

        /// <summary>
        /// Releases whatever the PROPVARIANT owns, such as strings or arrays, and resets it to
        /// empty.
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "PropVariantClear")]
        internal static extern int PropVariantClear(ref PropVariant pvar);

        /// <summary>
        /// On success pBuf points to a buffer of server records allocated by NetApi, which the
        /// caller must release with NetApiBufferFree.
        /// </summary>
        [DllImport("Netapi32", SetLastError = true, CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern int NetServerEnum(string ServerNane,
                                                        int dwLevel,
                                                        ref IntPtr pBuf,
                                                        int dwPrefMaxLen,
                                                        out int dwEntriesRead,
                                                        out int dwTotalEntries,
                                                        int dwServerType,
                                                        string domain,
                                                        out int dwResumeHandle
                                                    );

        [DllImport("Netapi32", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern int NetApiBufferFree(IntPtr pBuf);

        /// <summary>
        /// Frees memory allocated by the COM task allocator, such as strings returned by COM calls.
        /// </summary>
        [DllImport("ole32.dll")]
        internal static extern void CoTaskMemFree(IntPtr pv);

        /// <summary>
        /// Frees a GDI object handle, such as the one returned by Bitmap.GetHbitmap, which the
        /// managed object does not release.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        internal static extern IntPtr DeleteObject(IntPtr hDc);

    }
}
