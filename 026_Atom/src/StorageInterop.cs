namespace Atom {
	using System;
	using System.Runtime.InteropServices;
	using System.Runtime.InteropServices.ComTypes;

	// COM structured storage (ole32) declarations used by StorageStream. The vtable order is
	// the one the interfaces define; slots after the last one used are not declared.

	[Flags]
	internal enum STGM : int {
		DIRECT = 0x00000000,
		READ = 0x00000000,
		WRITE = 0x00000001,
		READWRITE = 0x00000002,
		SHARE_EXCLUSIVE = 0x00000010,
		SHARE_DENY_WRITE = 0x00000020,
		CREATE = 0x00001000,
	}

	[ComImport, Guid("0000000b-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal interface IStorage {
		void CreateStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, STGM grfMode, uint reserved1, uint reserved2, out IStream ppstm);
		void OpenStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IntPtr reserved1, STGM grfMode, uint reserved2, out IStream ppstm);
		void CreateStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, STGM grfMode, uint reserved1, uint reserved2, out IStorage ppstg);
		void OpenStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IStorage pstgPriority, STGM grfMode, IntPtr snbExclude, uint reserved, out IStorage ppstg);
		void CopyTo(uint ciidExclude, IntPtr rgiidExclude, IntPtr snbExclude, IStorage pstgDest);
		void MoveElementTo([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IStorage pstgDest, [MarshalAs(UnmanagedType.LPWStr)] string pwcsNewName, uint grfFlags);
		void Commit(STGC grfCommitFlags);
	}

	[ComImport, Guid("0000000c-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal interface IStream {
		void Read([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pv, uint cb, out uint pcbRead);
		void Write([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pv, uint cb, out uint pcbWritten);
		void Seek(long dlibMove, STREAM_SEEK dwOrigin, out long plibNewPosition);
		void SetSize(long libNewSize);
		void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten);
		void Commit(STGC grfCommitFlags);
		void Revert();
		void LockRegion(long libOffset, long cb, int dwLockType);
		void UnlockRegion(long libOffset, long cb, int dwLockType);
		void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, STATFLAG grfStatFlag);
	}
}
