using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

// COM declarations of OLE structured storage (ole32): compound files and their property sets.
// They work on Windows only.
namespace Dradetor.Internal
{
    [Flags]
    public enum STGM : int
    {
        READ = 0x00000000,
        WRITE = 0x00000001,
        READWRITE = 0x00000002,
        SHARE_DENY_NONE = 0x00000040,
        SHARE_DENY_READ = 0x00000030,
        SHARE_DENY_WRITE = 0x00000020,
        SHARE_EXCLUSIVE = 0x00000010,
        PRIORITY = 0x00040000,
        CREATE = 0x00001000,
        CONVERT = 0x00020000,
        FAILIFTHERE = 0x00000000,
        DIRECT = 0x00000000,
        TRANSACTED = 0x00010000,
        DELETEONRELEASE = 0x04000000,
    }

    public enum STGC : int
    {
        DEFAULT = 0,
        OVERWRITE = 1,
        ONLYIFCURRENT = 2,
        DANGEROUSLYCOMMITMERELYTODISKCACHE = 4,
        CONSOLIDATE = 8,
    }

    public enum STREAM_SEEK : int
    {
        SET = 0,
        CUR = 1,
        END = 2,
    }

    public enum STATFLAG : int
    {
        DEFAULT = 0,
        NONAME = 1,
        NOOPEN = 2,
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct STATSTG
    {
        public IntPtr pwcsName;
        public int type;
        public long cbSize;
        public FILETIME mtime;
        public FILETIME ctime;
        public FILETIME atime;
        public int grfMode;
        public int grfLocksSupported;
        public Guid clsid;
        public int grfStateBits;
        public int reserved;
    }

    [ComImport, Guid("0000000c-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStream
    {
        void Read([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pv, uint cb, out uint pcbRead);
        void Write([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pv, uint cb, out uint pcbWritten);
        void Seek(long dlibMove, STREAM_SEEK dwOrigin, out long plibNewPosition);
        void SetSize(long libNewSize);
        void CopyTo(IStream pstm, long cb, out long pcbRead, out long pcbWritten);
        void Commit(STGC grfCommitFlags);
        void Revert();
        void LockRegion(long libOffset, long cb, int dwLockType);
        void UnlockRegion(long libOffset, long cb, int dwLockType);
        void Stat(out STATSTG pstatstg, STATFLAG grfStatFlag);
        void Clone(out IStream ppstm);
    }

    [ComImport, Guid("0000000b-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStorage
    {
        void CreateStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, STGM grfMode, uint reserved1, uint reserved2, out IStream ppstm);
        void OpenStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IntPtr reserved1, STGM grfMode, uint reserved2, out IStream ppstm);
        void CreateStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, STGM grfMode, uint reserved1, uint reserved2, out IStorage ppstg);
        void OpenStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IStorage pstgPriority, STGM grfMode, IntPtr snbExclude, uint reserved, out IStorage ppstg);
        void CopyTo(uint ciidExclude, IntPtr rgiidExclude, IntPtr snbExclude, IStorage pstgDest);
        void MoveElementTo([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IStorage pstgDest, [MarshalAs(UnmanagedType.LPWStr)] string pwcsNewName, uint grfFlags);
        void Commit(STGC grfCommitFlags);
        void Revert();
        void EnumElements(uint reserved1, IntPtr reserved2, uint reserved3, out object ppenum);
        void DestroyElement([MarshalAs(UnmanagedType.LPWStr)] string pwcsName);
        void RenameElement([MarshalAs(UnmanagedType.LPWStr)] string pwcsOldName, [MarshalAs(UnmanagedType.LPWStr)] string pwcsNewName);
        void SetElementTimes([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, ref FILETIME pctime, ref FILETIME patime, ref FILETIME pmtime);
        void SetClass(ref Guid clsid);
        void SetStateBits(uint grfStateBits, uint grfMask);
        void Stat(out STATSTG pstatstg, STATFLAG grfStatFlag);
    }

    /// <summary>Property ids and kinds of a PROPSPEC.</summary>
    public static class PROPSPEC
    {
        public const uint Lpwstr = 0;
        public const uint PropId = 1;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct PropSpecData
    {
        [FieldOffset(0)] public uint propertyId;
        [FieldOffset(0)] public IntPtr name;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PropSpec
    {
        public uint kind;
        public PropSpecData data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct STATPROPSTG
    {
        public IntPtr lpwstrName;
        public int propid;
        public ushort vt;
    }

    /// <summary>
    /// A PROPVARIANT holding the simple value kinds of document properties.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct PropVariant
    {
        [FieldOffset(0)] public ushort vt;
        [FieldOffset(8)] public IntPtr pointerValue;
        [FieldOffset(8)] public long longValue;
        [FieldOffset(8)] public int intValue;
        [FieldOffset(8)] public short shortValue;
        [FieldOffset(8)] public double doubleValue;
        [FieldOffset(8)] public float floatValue;
        [FieldOffset(8)] public byte byteValue;
        [FieldOffset(16)] public IntPtr pointerValue2;

        /// <summary>The value as a .NET object (null for kinds not held here).</summary>
        public object Value
        {
            get
            {
                switch (vt)
                {
                    case 2: return shortValue;            // VT_I2
                    case 3: return intValue;              // VT_I4
                    case 4: return floatValue;            // VT_R4
                    case 5: return doubleValue;           // VT_R8
                    case 11: return shortValue != 0;      // VT_BOOL
                    case 16: return (sbyte)byteValue;     // VT_I1
                    case 17: return byteValue;            // VT_UI1
                    case 18: return (ushort)shortValue;   // VT_UI2
                    case 19: return (uint)intValue;       // VT_UI4
                    case 20: return longValue;            // VT_I8
                    case 21: return (ulong)longValue;     // VT_UI8
                    case 30: return Marshal.PtrToStringAnsi(pointerValue); // VT_LPSTR
                    case 31: return Marshal.PtrToStringUni(pointerValue);  // VT_LPWSTR
                    case 8: return Marshal.PtrToStringBSTR(pointerValue);  // VT_BSTR
                    case 64: return DateTime.FromFileTimeUtc(longValue);   // VT_FILETIME
                    default: return null;
                }
            }
        }

        /// <summary>Frees what the value holds.</summary>
        public void Clear() => NativeMethods.PropVariantClear(ref this);
    }

    [ComImport, Guid("00000139-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumSTATPROPSTG
    {
        [PreserveSig]
        int Next(uint celt, out STATPROPSTG rgelt, out int pceltFetched);
        void Skip(uint celt);
        void Reset();
        void Clone(out IEnumSTATPROPSTG ppenum);
    }

    [ComImport, Guid("00000138-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPropertyStorage
    {
        void ReadMultiple(uint cpspec, [In, MarshalAs(UnmanagedType.LPArray)] PropSpec[] rgpspec, [Out, MarshalAs(UnmanagedType.LPArray)] PropVariant[] rgpropvar);
        void WriteMultiple(uint cpspec, ref PropSpec rgpspec, ref PropVariant rgpropvar, uint propidNameFirst);
        void DeleteMultiple(uint cpspec, [MarshalAs(UnmanagedType.LPArray)] PropSpec[] rgpspec);
        void ReadPropertyNames(uint cpropid, [MarshalAs(UnmanagedType.LPArray)] uint[] rgpropid, [Out, MarshalAs(UnmanagedType.LPArray)] string[] rglpwstrName);
        void WritePropertyNames(uint cpropid, ref uint rgpropid, [MarshalAs(UnmanagedType.LPWStr)] ref string rglpwstrName);
        void DeletePropertyNames(uint cpropid, [MarshalAs(UnmanagedType.LPArray)] uint[] rgpropid);
        void Commit(STGC grfCommitFlags);
        void Revert();
        IEnumSTATPROPSTG Enum();
        void SetTimes(ref FILETIME pctime, ref FILETIME patime, ref FILETIME pmtime);
        void SetClass(ref Guid clsid);
        void Stat(out IntPtr pstatpsstg);
    }

    [ComImport, Guid("0000013A-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPropertySetStorage
    {
        IPropertyStorage Create(ref Guid rfmtid, ref Guid pclsid, int grfFlags, int grfMode);
        IPropertyStorage Open(ref Guid rfmtid, int grfMode);
        void Delete(ref Guid rfmtid);
        void Enum(out object ppenum);
    }
}
