/*
 * Abstract base that adds the content callback to VFS's folder layout and declares the thumbnail
 * and write operations that ChunkManager implements.
 */
using System.Collections.Concurrent;
using System.IO;

namespace Dradetor
{
    internal abstract class ContentManager : VFS
    {
        protected IVFSCallback mCB;

        public abstract byte[] GetThumbnail(Id docid, short rev, out short format);
        public abstract (Id, ulong) InsertThumbnail(Id docid, short revision, short format, byte[] data);
        public abstract (Id, ulong) Write(Stream stmSrc, Id docid, short revision, string url, string hash);

        public ContentManager(string localpath, IVFSCallback cb) : base(localpath)
        {
            mCB = cb;
        }
    }
}
