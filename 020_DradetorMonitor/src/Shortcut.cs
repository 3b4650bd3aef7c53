using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Dradetor.Monitor
{
    /// <summary>
    /// Reads and writes shell shortcuts (.lnk) through the shell's ShellLink object, including the
    /// AppUserModel id (and toast activator CLSID) that desktop programs need for toast notifications.
    /// </summary>
    internal class Shortcut
    {
        /// <summary>True when the shortcut exists and carries exactly these values.</summary>
        public bool CheckShortcut(string path, string target, string args, string description, string workDir,
                                  ShortcutWindowState state, string icon, string appId, Guid activator)
        {
            if (!File.Exists(path)) return false;
            var link = (IShellLinkW)new CShellLink();
            try
            {
                ((IPersistFile)link).Load(path, 0);
                var sb = new StringBuilder(1024);
                link.GetPath(sb, sb.Capacity, IntPtr.Zero, 0);
                if (!string.Equals(sb.ToString(), target, StringComparison.OrdinalIgnoreCase)) return false;
                sb.Clear(); link.GetArguments(sb, sb.Capacity);
                if (sb.ToString() != (args ?? "")) return false;
                sb.Clear(); link.GetDescription(sb, sb.Capacity);
                if (sb.ToString() != (description ?? "")) return false;
                sb.Clear(); link.GetWorkingDirectory(sb, sb.Capacity);
                if (!string.Equals(sb.ToString(), workDir ?? "", StringComparison.OrdinalIgnoreCase)) return false;
                link.GetShowCmd(out int cmd);
                if (cmd != ShowCmd(state)) return false;
                sb.Clear(); link.GetIconLocation(sb, sb.Capacity, out _);
                if (!string.Equals(sb.ToString(), icon ?? "", StringComparison.OrdinalIgnoreCase)) return false;
                var store = (IPropertyStore)link;
                if (GetString(store, AppUserModelID) != (appId ?? "")) return false;
                return activator == Guid.Empty || GetGuid(store, ToastActivatorCLSID) == activator;
            }
            finally { Marshal.ReleaseComObject(link); }
        }

        /// <summary>Writes (or overwrites) the shortcut with these values.</summary>
        public void InstallShortcut(string path, string target, string args, string description, string workDir,
                                    ShortcutWindowState state, string icon, string appId, Guid activator)
        {
            var link = (IShellLinkW)new CShellLink();
            try
            {
                link.SetPath(target);
                link.SetArguments(args ?? "");
                link.SetDescription(description ?? "");
                link.SetWorkingDirectory(workDir ?? "");
                link.SetShowCmd(ShowCmd(state));
                if (!string.IsNullOrEmpty(icon)) link.SetIconLocation(icon, 0);
                var store = (IPropertyStore)link;
                if (!string.IsNullOrEmpty(appId)) SetValue(store, AppUserModelID, new PropVariant(appId));
                if (activator != Guid.Empty) SetValue(store, ToastActivatorCLSID, new PropVariant(activator));
                store.Commit();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                ((IPersistFile)link).Save(path, true);
            }
            finally { Marshal.ReleaseComObject(link); }
        }

        static int ShowCmd(ShortcutWindowState state) => state switch
        {
            ShortcutWindowState.Maximized => 3, // SW_SHOWMAXIMIZED
            ShortcutWindowState.Minimized => 7, // SW_SHOWMINNOACTIVE
            _ => 1,                             // SW_SHOWNORMAL
        };

        static readonly PropertyKey AppUserModelID = new PropertyKey(new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3"), 5);
        static readonly PropertyKey ToastActivatorCLSID = new PropertyKey(new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3"), 26);

        static void SetValue(IPropertyStore store, PropertyKey key, PropVariant value)
        {
            try { store.SetValue(ref key, ref value); }
            finally { PropVariantClear(ref value); }
        }

        static string GetString(IPropertyStore store, PropertyKey key)
        {
            store.GetValue(ref key, out var pv);
            try { return pv.vt == VT_LPWSTR ? Marshal.PtrToStringUni(pv.p) : ""; }
            finally { PropVariantClear(ref pv); }
        }

        static Guid GetGuid(IPropertyStore store, PropertyKey key)
        {
            store.GetValue(ref key, out var pv);
            try { return pv.vt == VT_CLSID ? Marshal.PtrToStructure<Guid>(pv.p) : Guid.Empty; }
            finally { PropVariantClear(ref pv); }
        }

        const ushort VT_LPWSTR = 31, VT_CLSID = 72;

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct PropertyKey
        {
            public Guid fmtid;
            public uint pid;
            public PropertyKey(Guid g, uint id) { fmtid = g; pid = id; }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PropVariant
        {
            public ushort vt;
            ushort r1, r2, r3;
            public IntPtr p;
            IntPtr p2;

            public PropVariant(string s) : this() { vt = VT_LPWSTR; p = Marshal.StringToCoTaskMemUni(s); }
            public PropVariant(Guid g) : this()
            {
                vt = VT_CLSID;
                p = Marshal.AllocCoTaskMem(Marshal.SizeOf<Guid>());
                Marshal.StructureToPtr(g, p, false);
            }
        }

        [DllImport("ole32.dll")]
        static extern int PropVariantClear(ref PropVariant pvar);

        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        class CShellLink { }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
            void Resolve(IntPtr hwnd, uint fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("886D8EEB-8CF2-4446-8D02-CDBA1DBDCF99")]
        interface IPropertyStore
        {
            void GetCount(out uint cProps);
            void GetAt(uint iProp, out PropertyKey pkey);
            void GetValue(ref PropertyKey key, out PropVariant pv);
            void SetValue(ref PropertyKey key, ref PropVariant pv);
            void Commit();
        }
    }
}
