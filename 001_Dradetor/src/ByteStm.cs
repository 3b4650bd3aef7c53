using System;
using System.Text;

namespace Dradetor;

/// <summary>
/// A growable byte buffer with separate read and write positions. Fixed-size values are copied in
/// raw native byte order, so the writer and the reader must share the same endianness.
/// </summary>
public class ByteStm
{
    public ByteStm() { mData = new byte[0]; ReadPtr = WritePtr = 0; }
    /// <summary>
    /// Wraps the array without copying it, with everything already in it treated as written.
    /// </summary>
    public ByteStm(byte[] data) { mData = data; ReadPtr = 0; WritePtr = data.Length; }

    byte[] mData;       //can't be readonly because then we couldn't resize it
    public int ReadPtr;
    public int WritePtr;

    public unsafe bool ReadBoolean() { bool b; Read(&b, 1); return b; }
    /// <summary>
    /// A char takes 2 bytes, since it is UTF-16.
    /// </summary>
    public unsafe char ReadChar() { char b; Read(&b, 2); return b; }
    public DateTime ReadDateTime() { return DateTime.FromBinary(ReadInt64()); }
    public unsafe Int16 ReadInt16() { Int16 b; Read(&b, 2); return b; }
    public unsafe Int32 ReadInt32() { Int32 b; Read(&b, 4); return b; }
    public unsafe Int64 ReadInt64() { Int64 b; Read(&b, 8); return b; }
    public unsafe UInt16 ReadUInt16() { UInt16 b; Read(&b, 2); return b; }
    public unsafe UInt32 ReadUInt32() { UInt32 b; Read(&b, 4); return b; }
    public unsafe UInt64 ReadUInt64() { UInt64 b; Read(&b, 8); return b; }
    public byte ReadByte() { return mData[ReadPtr++]; }
    public sbyte ReadSByte() { return (sbyte)mData[ReadPtr++]; }
    public unsafe Single ReadSingle() { Single b; Read(&b, 4); return b; }
    public unsafe double ReadDouble() { double b; Read(&b, 8); return b; }
    public void Read(byte[] data) { Array.Copy(mData, ReadPtr, data, 0, data.Length); ReadPtr += data.Length; }

    public byte[] ReadByteArray()
    {
        // Length is stored as a varint, with -1 standing for null.
        int n = ReadIntV();
        if (n == -1)
            return null;

        var r = new byte[n];
        Array.Copy(mData, ReadPtr, r, 0, n);
        ReadPtr += n;

        return r;
    }

    public Guid ReadGuid()
    {
        byte[] bytes = new byte[16];
        Array.Copy(mData, ReadPtr, bytes, 0, 16);
        ReadPtr += 16;
        return new Guid(bytes);
    }

    public string ReadString()
    {
        int c = ReadIntV();
        if (c == -1)
            return null;

        var r = Encoding.GetEncoding("utf-8").GetString(mData, ReadPtr, c);
        ReadPtr += c;

        return r;
    }

    /// <summary>
    /// Decodes a 7-bit little-endian varint. Each byte's high bit means that more bytes follow. The
    /// stored value is n+1, so -1 encodes as 0.
    /// </summary>
    public unsafe int ReadIntV()            //stolen mercilessly from protobuf
    {
        int sh = 0;
        int n = 0;
        for (;;)
        {
            byte byt = 0;
            Read(&byt, 1);   //we must do this instead of ReadByte() so we don't convert byte -> int -> byte if the highbit is on

            if ((byt & 0x80) == 0)        //on this branch, there are no more bytes
            {
                if (sh > 0)
                    n |= ((int)byt) << sh;
                else // kill an op in the 1-byte case
                    n = ((int)byt);
                break;
            }
            if (sh > 0)
                n |= ((int)(byt & 0x7f)) << sh;
            else // kill an op in the 1-byte case
                n = ((int)(byt & 0x7f));
            sh += 7;
        }

        // Reverses the +1 applied in WriteIntV. For example, the single byte 0x03 decodes to 2.
        return n - 1;
        //as far as I can tell, there are no Write's you can do on ints where the highbit is on.
        //but I didn't know that, and since the +1, -1 operation is essentially free, I'm just
        //going to do it. Worst case scenario, we don't gain anything, and we'll have to waste
        //a few resource in the future to fix it.
    }

    public unsafe void WriteBoolean(bool b) { Write(&b, 1); }
    public unsafe void WriteChar(char c) { Write(&c, 2); }
    public void WriteDateTime(DateTime dt) { WriteInt64(dt.ToBinary()); }
    public unsafe void WriteInt16(Int16 n) { Write(&n, 2); }
    public unsafe void WriteInt32(Int32 n) { Write(&n, 4); }
    public unsafe void WriteInt64(Int64 n) { Write(&n, 8); }
    public unsafe void WriteUInt16(UInt16 n) { Write(&n, 2); }
    public unsafe void WriteUInt32(UInt32 n) { Write(&n, 4); }
    public unsafe void WriteUInt64(UInt64 n) { Write(&n, 8); }
    public unsafe void WriteByte(byte b) { Write(&b, 1); }
    public unsafe void WriteSByte(sbyte b) { Write(&b, 1); }
    public unsafe void WriteSingle(Single f) { Write(&f, 4); }
    public unsafe void WriteDouble(double f) { Write(&f, 8); }

    public void WriteByteArray(byte[] data)
    {
        if (data == null)
        {
            WriteIntV(-1);
            return;
        }

        int c = data.Length;
        WriteIntV(c);
        EnsureSpace(c);

        Array.Copy(data, 0, mData, WritePtr, c);
        WritePtr += c;
    }

    public void WriteByteArray2(byte[] data, int start, int count)
    {
        EnsureSpace(count);
        Array.Copy(data, start, mData, WritePtr, count);
        WritePtr += count;
    }

    public void WriteGuid(Guid guid)
    {
        byte[] bytes = guid.ToByteArray();
        EnsureSpace(16);
        Array.Copy(bytes, 0, mData, WritePtr, 16);
        WritePtr += 16;
    }

    public void WriteString(string s)               //we pass our byte-level functions to memory streams as
    {                                               //much as we can, but this is the first time we're actually
        if (s == null)                              //being an intelligent layer.
        {                                           //only support win-unicode.
            WriteIntV(-1);
            return;
        }
        WriteByteArray(Encoding.GetEncoding("utf-8").GetBytes(s));
    }

    /// <summary>
    /// Values from -1 up to int.MaxValue-1 are accepted. For example, 200 becomes 201, which is
    /// written as 0xC9 0x01.
    /// </summary>
    public unsafe void WriteIntV(int n)            //protobuf stole this from google, so now I'm stealing it back.
    {
        // Shifting by one lets null (-1) encode as the single byte 0. int.MaxValue wraps to
        // negative and is rejected.
        n++;

        if (n < 0)
            throw new ArgumentOutOfRangeException(nameof(n));

        for (;;)
        {
            if (n < 0x80)
            {
                // This writes the low byte of n, which depends on a little-endian layout.
                Write(&n, 1); // fits
                return;
            }
            int b = (n & 0x7F) | 0x80;
            Write(&b, 1);

            n >>= 7;
        }
    }

    public byte PeekByte { get { return mData[ReadPtr]; } }

    /// <summary>
    /// Shrinks the internal array to WritePtr and returns that array itself, so later writes will
    /// have to regrow it.
    /// </summary>
    public byte[] Data { get { Trim(); return mData; } }
    public byte[] UntrimmedData { get { return mData; } }
    public bool EOF { get { return ReadPtr >= WritePtr; } }

    void EnsureSpace(int space)
    {
        int avail = mData.Length;
        var newEnd = WritePtr + space;

        if (avail < newEnd)
            Array.Resize(ref mData, Math.Max(newEnd + 16, avail * 2));
    }

    /// <summary>
    /// There is no bounds check beyond indexing mData[ReadPtr]. Reading past WritePtr but still
    /// inside capacity returns stale bytes.
    /// </summary>
    public unsafe void Read(void* dest, int cb)
    {
        fixed (byte* src = &mData[ReadPtr])
        {
            Buffer.MemoryCopy(src, dest, cb, cb);
        }
        ReadPtr += cb;
    }

    public void Skip(int n=1)
    {
        ReadPtr += n;
    }

    void Trim()
    {
        Array.Resize(ref mData, WritePtr);
    }

    public unsafe void Write(void* src, int cb)
    {
        EnsureSpace(cb);

        byte* p = (byte*)src;
        for (int i = 0; i < cb; i++)
            mData[WritePtr++] = p[i];
    }

    /// <summary>
    /// Moves bytes out of src, advancing both src's read position and this buffer's write position.
    /// </summary>
    public void Write(ByteStm src, int cb)
    {
        EnsureSpace(cb);

        Array.Copy(src.mData, src.ReadPtr, mData, WritePtr, cb);
        WritePtr += cb;
        src.ReadPtr += cb;
    }
}
