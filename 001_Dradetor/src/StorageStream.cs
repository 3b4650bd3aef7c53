/*
 * Presents one stream inside a structured-storage compound file as a seekable .NET Stream. The
 * constructor opens the root storage, then each nested storage named by the backslash-separated
 * path, then the final stream. In write mode that stream is created or replaced. The opened
 * storages are kept root first in mStgs, and the stream is held in mpStm. Disposal commits the
 * stream and then the storages from the inside out, and releases them in the same reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Dradetor.Internal;

namespace Dradetor
{
    public sealed class StorageStream : Stream
    {
        public StorageStream(string stgfile, string stream, bool iRead = true)
        {
            miReadOnly = iRead;
            IStorage lpStg;
            try
            {
                // Read mode lets other openers read the file but not write it; write mode takes
                // the file exclusively.
                var access = STGM.SHARE_DENY_WRITE;
                if (!iRead)
                {
                    access = STGM.READWRITE | STGM.SHARE_EXCLUSIVE;
                }
                Marshal.ThrowExceptionForHR(NativeMethods.StgOpenStorage(stgfile, null, access, IntPtr.Zero, 0, out lpStg));
            }
            catch (Exception ex)
            {
                throw new IOException("Cannot open storage {0}".Fmt(stgfile), ex);
            }
            mStgs.Add(lpStg);
            // For "A\B\C", storages A and then B are opened inside the root, and C is the stream.
            // A path with no backslash names a stream directly in the root.
            var substg = stream.Split('\\');
            for (var iss = 0; iss < substg.Length - 1; iss++)
            {
                try
                {
                    // Elements inside a storage are opened share-exclusive in both modes, as the
                    // structured storage API expects for nested elements.
                    mStgs.Last().OpenStorage(substg[iss], null, iRead ? STGM.SHARE_EXCLUSIVE : STGM.READWRITE | STGM.SHARE_EXCLUSIVE, IntPtr.Zero, 0, out lpStg);
                    mStgs.Add(lpStg);
                }
                catch (Exception ex)
                {
                    // Storages already opened are released before the error is rethrown, so a
                    // failed constructor holds no COM references.
                    ReleaseStorage();
                    throw new IOException("Cannot open sub-storage {0} in {1}".Fmt(substg[iss], stgfile), ex);
                }
            }
            try
            {
                if (!iRead)
                {
                    // CREATE replaces any existing stream of that name, so writing starts from an
                    // empty stream.
                    mStgs.Last().CreateStream(substg.Last(), STGM.READWRITE | STGM.SHARE_EXCLUSIVE | STGM.CREATE, 0, 0, out mpStm);
                }
                else
                {
                    mStgs.Last().OpenStream(substg.Last(), IntPtr.Zero, STGM.SHARE_EXCLUSIVE, 0, out mpStm);
                }
            }
            catch (Exception ex)
            {
                ReleaseStorage();
                throw new IOException("Cannot open stream {0} in {1}".Fmt(stream, stgfile), ex);
            }
        }
         ~StorageStream()
         {
             Dispose(false);
         }
        protected override void Dispose(bool disposing)
        {
            // The null check makes a second Dispose do nothing. The finalizer path also commits
            // and releases, because these are COM references rather than managed objects.
            base.Dispose(disposing);
            if (mpStm != null)
            {
                this.Flush();
                Marshal.ReleaseComObject(mpStm);
                mpStm = null;
                ReleaseStorage();
            }
        }
        void ReleaseStorage()
        {
            for (var iss = mStgs.Count - 1; iss >= 0; iss--)
            {
                Marshal.ReleaseComObject(mStgs[iss]);
            }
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
            if (!miReadOnly && mpStm != null)
            {
                // The stream is committed before its parents, and then each storage from innermost
                // to root, so every level takes in its child's changes before it is itself
                // committed.
                mpStm.Commit(STGC.DEFAULT);
                for (int iss = mStgs.Count - 1; iss >= 0; iss--)
                {
                    mStgs[iss].Commit(STGC.DEFAULT);
                }
            }
        }

        public override long Length
        {
            get
            {
                // In read-only mode the size is read once and cached; a writable stream reads it
                // each time.
                if (mnLength == -1 || !miReadOnly)
                {
                    // NONAME asks Stat not to return the element name, since only the size is
                    // needed.
                    mpStm.Stat(out var p, STATFLAG.NONAME);
                    mnLength = p.cbSize;
                }
                return mnLength;
            }
        }

        public override long Position
        {
            get
            {
                // Seeking by 0 from the current point is the only way shown to read the position.
                mpStm.Seek(0, STREAM_SEEK.CUR, out var p);
                return p;
            }
            set
            {
                mpStm.Seek(value, STREAM_SEEK.SET, out _);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // IStream reads from the start of the array, so a non-zero offset goes through a
            // temporary buffer, and only the bytes actually read are copied.
            if (offset == 0)
            {
                mpStm.Read(buffer, (uint) count, out var read);
                return (int) read;
            }

            var tmp = new byte[count];
            mpStm.Read(tmp, (uint) count, out var read2);
            Array.Copy(tmp, 0, buffer, offset, (int) read2);
            return (int) read2;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // SeekOrigin.Current keeps this default of CUR.
            var org = STREAM_SEEK.CUR;
            switch (origin)
            {
                case SeekOrigin.Begin:
                    org = STREAM_SEEK.SET;
                    break;
                case SeekOrigin.End:
                    org = STREAM_SEEK.END;
                    break;
            }
            mpStm.Seek(offset, org, out var pos);
            return pos;
        }

        public override void SetLength(long value)
        {
            mpStm.SetSize(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (offset == 0)
            {
                mpStm.Write(buffer, (uint) count, out var written);
                return;
            }
            var tmp = new byte[count];
            // ConstrainedCopy throws before copying anything if offset and count do not fit inside
            // the buffer.
            Array.ConstrainedCopy(buffer, offset, tmp, 0, count);
            mpStm.Write(tmp, (uint) count, out var written2);
        }

        private bool miReadOnly;
        private IStream mpStm;
        /// <summary>
        /// -1 means the length has not been read yet.
        /// </summary>
        private long mnLength = -1;
        /// <summary>
        /// Ordered root first; ReleaseStorage and Flush walk it in reverse.
        /// </summary>
        private List<IStorage> mStgs = new List<IStorage>();

    }
}
