using System.Runtime.InteropServices;
using System.Text;
using Dradetor.NativeShellUtils;

namespace Dradetor.Internal
{
    /// <summary>
    /// An item of the Windows shell namespace (a special folder such as the network, or one of the
    /// items under it), read through the shell's folder interfaces.
    /// </summary>
    internal sealed class ShellItem
    {
        readonly IShellFolder mParent;
        readonly nint mPidl;

        /// <summary>The special folder csidl (one of the CSIDL values).</summary>
        public ShellItem(Environment.SpecialFolder csidl)
        {
            Marshal.ThrowExceptionForHR(SHGetDesktopFolder(out mParent));
            Marshal.ThrowExceptionForHR(SHGetSpecialFolderLocation(0, (int)csidl, out mPidl));
        }

        ShellItem(IShellFolder parent, nint pidl)
        {
            mParent = parent;
            mPidl = pidl;
        }

        /// <summary>The name the shell shows for the item.</summary>
        public string DisplayName
        {
            get
            {
                mParent.GetDisplayNameOf(mPidl, 0, out var sr);
                var sb = new StringBuilder(260);
                ShlWapi.StrRetToBuf(ref sr, mPidl, sb, (uint)sb.Capacity);
                return sb.ToString();
            }
        }

        /// <summary>The items under this one that flags selects.</summary>
        public IEnumerator<ShellItem> GetEnumerator(SHCONTF flags)
        {
            var iid = typeof(IShellFolder).GUID;
            Marshal.ThrowExceptionForHR(mParent.BindToObject(mPidl, 0, ref iid, out var obj));
            var folder = (IShellFolder)obj;
            if (folder.EnumObjects(0, flags, out var items) != 0 || items == null)
                yield break;
            while (items.Next(1, out var child, out var fetched) == 0 && fetched == 1)
                yield return new ShellItem(folder, child);
        }

        [DllImport("shell32.dll")]
        static extern int SHGetDesktopFolder(out IShellFolder ppshf);

        [DllImport("shell32.dll")]
        static extern int SHGetSpecialFolderLocation(nint hwnd, int csidl, out nint ppidl);

        [ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellFolder
        {
            [PreserveSig] int ParseDisplayName(nint hwnd, nint pbc, [MarshalAs(UnmanagedType.LPWStr)] string name, out uint eaten, out nint pidl, ref uint attrs);
            [PreserveSig] int EnumObjects(nint hwnd, SHCONTF flags, out IEnumIDList items);
            [PreserveSig] int BindToObject(nint pidl, nint pbc, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object obj);
            [PreserveSig] int BindToStorage(nint pidl, nint pbc, ref Guid riid, out nint obj);
            [PreserveSig] int CompareIDs(nint lparam, nint pidl1, nint pidl2);
            [PreserveSig] int CreateViewObject(nint hwnd, ref Guid riid, out nint obj);
            [PreserveSig] int GetAttributesOf(uint count, ref nint pidls, ref uint attrs);
            [PreserveSig] int GetUIObjectOf(nint hwnd, uint count, ref nint pidls, ref Guid riid, nint reserved, out nint obj);
            [PreserveSig] int GetDisplayNameOf(nint pidl, uint flags, out STRRET name);
            [PreserveSig] int SetNameOf(nint hwnd, nint pidl, [MarshalAs(UnmanagedType.LPWStr)] string name, uint flags, out nint pidlOut);
        }

        [ComImport, Guid("000214F2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IEnumIDList
        {
            [PreserveSig] int Next(uint celt, out nint pidl, out uint fetched);
            [PreserveSig] int Skip(uint celt);
            [PreserveSig] int Reset();
            [PreserveSig] int Clone(out IEnumIDList copy);
        }
    }
}
