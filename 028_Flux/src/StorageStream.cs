/*
 * Exposes one stream inside a COM structured-storage file as a .NET Stream. The constructor opens
 * the root storage, then each backslash-separated sub-storage, then opens the final stream for
 * reading or creates it for writing, keeping every storage in mStgs from outermost to innermost.
 * Reads, writes and seeks go straight to the IStream. Flush commits the stream and then each
 * storage from innermost outward, and Dispose flushes before releasing the stream and then the
 * storages in reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Flux.Internal;

namespace Flux;

public sealed class StorageStream : Stream
{
    private bool mDisposed;

    private readonly bool miReadOnly;

    private readonly IStream mpStm;

    private readonly List<IStorage> mStgs = [];

        public StorageStream(string stgfile, string stream, bool iRead = true)
    {
        miReadOnly = iRead;

        IStorage pStg;
        try
        {
            var flags = STGM.SHARE_DENY_WRITE;
            // Read mode opens the root with SHARE_DENY_WRITE; write mode asks for exclusive
            // read-write access.
            if (!iRead)
                flags = STGM.READWRITE | STGM.SHARE_EXCLUSIVE;
            Marshal.ThrowExceptionForHR(SafeNativeMethods.StgOpenStorage(stgfile, null,
                flags,
                IntPtr.Zero, 0, out pStg));
        }
        catch (Exception e)
        {
            throw new IOException("Cannot open storage '" + stgfile + "'", e);
        }

        mStgs.Add(pStg);

        // All segments but the last name nested storages: A\B\S opens A, then B inside A, then
        // stream S inside B.
        var path = stream.Split('\\');
        for (var i = 0; i < path.Length - 1; i++)
        {
            try
            {
                mStgs.Last().OpenStorage(
                    path[i],
                    null,
                    iRead ? STGM.SHARE_EXCLUSIVE : STGM.READWRITE | STGM.SHARE_EXCLUSIVE,
                    IntPtr.Zero,
                    0,
                    out pStg
                );
                mStgs.Add(pStg);
            }
            catch (Exception e)
            {
                throw new IOException($"Cannot open sub-storage '{path[i]}' in '{stgfile}'", e);
            }
        }

        try
        {
            if (iRead)
                mStgs.Last().OpenStream(
                    path.Last(),
                    IntPtr.Zero,
                    STGM.SHARE_EXCLUSIVE,
                    0,
                    out mpStm
                );
            else
                mStgs.Last().CreateStream(
                    path.Last(),
                    STGM.READWRITE | STGM.SHARE_EXCLUSIVE | STGM.CREATE,
                    0, 0,
                    out mpStm);
        }
        catch (Exception e)
        {
            throw new Exception($"Cannot open stream '{stream}' in '{stgfile}'", e);
        }
    }

        ~StorageStream()
    {
        Dispose(false);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        // The flag makes repeated calls, such as the finalizer after an explicit Dispose, do
        // nothing.
        if (mDisposed)
            return;

        if (mpStm != null)
        {
            // Runs before mDisposed is set, because Flush returns early once the flag is true.
            Flush();
            Marshal.ReleaseComObject(mpStm);
        }

        mDisposed = true;

        // Released innermost first, the reverse of the order in which they were opened.
        for (var i = mStgs.Count - 1; i >= 0; i--)
            Marshal.ReleaseComObject(mStgs[i]);
        mStgs.Clear();
    }

    public override bool CanRead
    {
        get => true;
    }

    public override bool CanSeek
    {
        get => true;
    }

    public override bool CanWrite
    {
        get => !miReadOnly;
    }

    public override void Flush()
    {
        if (miReadOnly || mDisposed)
            return;

        mpStm.Commit(STGC.DEFAULT);

        // Storages are committed after the stream, from the innermost outward.
        for (var i = mStgs.Count - 1; i >= 0; i--)
            mStgs[i].Commit(STGC.DEFAULT);
    }

    /// <summary>
    /// In read-only mode the size is fetched once and cached; a writable stream fetches it each time.
    /// </summary>
    long mnLength = -1;

    public override long Length
    {
        get
        {
            if (mnLength == -1 || !miReadOnly)
            {
                mpStm.Stat(out var st, STATFLAG.NONAME);
                mnLength = st.cbSize;
            }

            return mnLength;
        }
    }

    public override long Position
    {
        get
        {
            // A zero-length seek from the current position reports the position without moving it.
            mpStm.Seek(0, STREAM_SEEK.CUR, out var res);
            return res;
        }
        set
        {
            mpStm.Seek(value, STREAM_SEEK.SET, out _);
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        uint res;
        if (offset == 0)
            mpStm.Read(buffer, (uint)count, out res);
        else
        {
            var buff = new byte[count];
            mpStm.Read(buff, (uint)count, out res);
            Array.Copy(buff, 0, buffer, offset, (int)res);
        }
        return (int)res;

    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        var option = origin switch
        {
            SeekOrigin.Begin => STREAM_SEEK.SET,
            SeekOrigin.End => STREAM_SEEK.END,
            _ => STREAM_SEEK.CUR
        };

        // The native seek returns the new absolute position, which is passed back unchanged.
        mpStm.Seek(offset, option, out var res);

        return res;

    }

    public override void SetLength(long value)
    {
        mpStm.SetSize(value);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (offset == 0)
            mpStm.Write(buffer, (uint)count, out _);
        else
        {
            // A nonzero offset copies count bytes starting at offset into a temporary buffer, so
            // the native call always starts at index zero.
            var buff = new byte[count];
            Array.ConstrainedCopy(buffer, offset, buff, 0, count);
            mpStm.Write(buff, (uint)count, out _);
        }
    }
}
