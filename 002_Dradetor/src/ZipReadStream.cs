namespace Dradetor;

/// <summary>
/// A read-only stream over a zip entry that knows the entry's length (the entry's own stream does
/// not tell it).
/// </summary>
public sealed class ZipReadStream : Stream {
    private readonly Stream mInner;
    private readonly long mLength;
    private long mPos;

    public ZipReadStream(Stream inner, long length) {
        mInner = inner;
        mLength = length;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => mLength;

    public override long Position {
        get => mPos;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) {
        int n = mInner.Read(buffer, offset, count);
        mPos += n;
        return n;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing) {
        if (disposing) mInner.Dispose();
        base.Dispose(disposing);
    }
}
