/*
 * Exposes one stream inside a COM structured storage file as a .NET Stream. The constructor opens
 * the root storage and then each backslash-separated name except the last as a nested sub-storage,
 * keeping them all in mStgs from outer to inner. It then opens or creates the stream named by the
 * last part. Reads, writes and seeks go straight to that IStream; Flush commits the stream and
 * then each storage from inner to outer, and Close releases them in the same inner-first order.
 */
using Atom;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Atom
{
	public class StorageStream : Stream
	{
		[DllImport("ole32.dll")]
		static extern int StgOpenStorage
		(
			[MarshalAs(UnmanagedType.LPWStr)] string pwcsName,
			IStorage pstgPriority,
			STGM grfMode,
			IntPtr snbExclude,
			uint reserved,
			out IStorage ppstgOpen
		);

		/// <summary>
		/// Cached only in read-only mode, where -1 means the length has not been queried yet.
		/// </summary>
		long mnLength = -1;
		bool miReadOnly = false;

		List<IStorage> mStgs = new List<IStorage>();
		IStream mpStm = null;

		public StorageStream(string stgfile, string stream, FileMode mode, FileAccess access)
		{
			miReadOnly = access == FileAccess.Read;
			IStorage pstg;
			try
			{
				// A read-only open lets other readers share the root storage, while a writable
				// open demands exclusive access.
				STGM f = STGM.SHARE_DENY_WRITE;
				if (miReadOnly == false)
					f = STGM.READWRITE | STGM.SHARE_EXCLUSIVE;
				Marshal.ThrowExceptionForHR(StgOpenStorage(stgfile, null, f, IntPtr.Zero, 0, out pstg));
			}
			catch ( Exception e )
			{
				throw new IOException(string.Format("Cannot open storage {0}",stgfile),e);
			}
			mStgs.Add(pstg);
			// E.g. the path a\b\data opens sub-storage a, then b inside it, then the stream data
			// in b.
			string[] arr = stream.Split('\\');
			for (int i = 0 ; i < arr.Length-1 ; ++i)
			{
				try
				{
					mStgs.Last().OpenStorage(arr[i], null, miReadOnly ? STGM.SHARE_EXCLUSIVE : STGM.READWRITE | STGM.SHARE_EXCLUSIVE, IntPtr.Zero, 0, out pstg);
					mStgs.Add(pstg);
				}
				catch ( Exception e )
				{
					ReleaseStorage();
					throw new IOException(string.Format("Cannot open sub-storage {0} in {1}",arr[i],stgfile),e);
				}
			}
			
			try
			{
				if ( !miReadOnly )
				{
					STGM f = STGM.DIRECT | STGM.SHARE_EXCLUSIVE | (access == FileAccess.ReadWrite ? STGM.READWRITE : STGM.WRITE);
					// Create and CreateNew both create or overwrite the stream through
					// STGM.CREATE, and OpenOrCreate falls back to creating when opening yields no
					// stream.
					bool bCreate = mode == FileMode.Create || mode == FileMode.CreateNew;
					if ( mode == FileMode.Open || mode == FileMode.OpenOrCreate )
					{
						mStgs.Last().OpenStream(arr.Last(), IntPtr.Zero, f, 0, out mpStm);
						if ( mpStm == null )
						{
							if ( mode == FileMode.OpenOrCreate )
								bCreate = true;
							else
								throw new IOException();
						}
					}
					if ( bCreate )
						mStgs.Last().CreateStream(arr.Last(), f | STGM.CREATE, 0, 0, out mpStm);
				}
				else
					mStgs.Last().OpenStream(arr.Last(), IntPtr.Zero, STGM.SHARE_EXCLUSIVE, 0, out mpStm);
			}
			catch ( Exception e)
			{
				ReleaseStorage();
				throw new IOException(string.Format("Cannot open stream {0} in {1}",stream,stgfile),e);
			}
		}

		public StorageStream(string stgfile, string stream, bool iRead = true)
			: this(stgfile, stream, iRead ? FileMode.Open : FileMode.Create, iRead ? FileAccess.Read : FileAccess.ReadWrite)
		{
		}

		public override void Close()
		{
			base.Close();
			// Flushing and releasing happen only once, because mpStm is cleared after the first
			// Close.
			if (mpStm != null)
			{
				Flush();
				Marshal.ReleaseComObject(mpStm);
				mpStm = null;
				ReleaseStorage();
			}
		}

		void ReleaseStorage()
		{
			for (int i = mStgs.Count-1 ; i >= 0 ; --i)
				Marshal.ReleaseComObject(mStgs[i]);
			mStgs.Clear();
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanSeek
		{
			get { return true; }
		}

		public override bool CanWrite
		{
			get { return !miReadOnly; }
		}

		public override void Flush()
		{
			if ( !miReadOnly && mpStm != null )
			{
				mpStm.Commit(STGC.DEFAULT);
				for (int i = mStgs.Count-1 ; i >= 0 ; --i )
					mStgs[i].Commit(STGC.DEFAULT);
			}
		}

		public override long Length
		{
			get
			{
				// A writable stream can change size, so its length is queried on every call.
				if (mnLength == -1 || !miReadOnly)
				{
					System.Runtime.InteropServices.ComTypes.STATSTG ss;
					mpStm.Stat(out ss, STATFLAG.NONAME);
					mnLength = ss.cbSize;
				}
				return mnLength;
			}
		}

		public override long Position
		{
			get
			{
				long nPos;
				mpStm.Seek(0, STREAM_SEEK.CUR, out nPos);
				return nPos;
			}
			set
			{
				long nPos;
				mpStm.Seek(value, STREAM_SEEK.SET, out nPos);
			}
		}
		public override int Read(byte[] buffer, int offset, int count)
		{
			uint n;
			// IStream.Read fills from the start of the array it is given, so a nonzero offset goes
			// through a temporary buffer and only the n bytes actually read are copied.
			if (offset == 0)
				mpStm.Read(buffer, (uint)count, out n);
			else
			{
				byte[] chunk = new byte[count];
				mpStm.Read(chunk, (uint)count, out n);
				Array.Copy(chunk, 0, buffer, offset, (int)n);
			}
			return (int)n;
		}

		public override long Seek(long offset, System.IO.SeekOrigin origin)
		{
			// Current is the default, so any origin other than Begin or End seeks relative to the
			// current position.
			STREAM_SEEK f = STREAM_SEEK.CUR;
			switch (origin)
			{
				case System.IO.SeekOrigin.Begin:
					f = STREAM_SEEK.SET;
					break;
				case System.IO.SeekOrigin.End:
					f = STREAM_SEEK.END;
					break;
			}
			long nPos;
			mpStm.Seek(offset, f, out nPos);
			return nPos;
		}

		public override void SetLength(long value)
		{
			mpStm.SetSize(value);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			uint nWritten;
			// As in Read, a nonzero offset first copies the slice into a temporary buffer that
			// starts at index 0.
			if (offset == 0)
				mpStm.Write(buffer, (uint)count, out nWritten);
			else
			{
				byte[] bbb = new byte[count];
				Array.ConstrainedCopy(buffer, offset, bbb, 0, count);
				mpStm.Write(bbb, (uint)count, out nWritten);
			}
		}
	}
}
