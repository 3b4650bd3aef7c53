/*
 * Binary reading and writing on streams. Primitives are copied byte for byte from their in-memory
 * form, so the byte order is the machine's own. Strings are stored as an Int32 byte count followed
 * by UTF-8 bytes, with -1 marking null. Fixed-size reads and writes all pass through the single
 * static 16-byte mBuffer, so calls from different threads must not overlap. Primitive reads go
 * through ReadFull and throw IOException when the stream ends early.
 */
using static System.Text.Encoding;

namespace Flux;

public static class StreamExtensions
{
    /// <summary>
    /// Scratch space for every value of at most 16 bytes; a Guid, the largest, fills it.
    /// </summary>
    private static readonly byte[] mBuffer = new byte[16];

    /// <summary>
    /// Any nonzero byte is true; ReadByte's -1 at end of stream also reads as true.
    /// </summary>
    public static bool ReadBoolean(this Stream stm) => (stm.ReadByte() != 0);

    public static sbyte ReadSByte(this Stream stm) => (sbyte)stm.ReadByte();

    public static unsafe char ReadChar(this Stream stm)
    {
        char v;
        // Passes the address of the local, so Read fills its 2 bytes directly.
        Read(stm, &v, 2);
        return v;
    }

    public static unsafe short ReadInt16(this Stream stm)
    {
        short v;
        Read(stm, &v, 2);
        return v;
    }

    public static unsafe ushort ReadUInt16(this Stream stm)
    {
        ushort v;
        Read(stm, &v, 2);
        return v;
    }

    public static unsafe int ReadInt32(this Stream stm)
    {
        int v;
        Read(stm, &v, 4);
        return v;
    }

    public static unsafe uint ReadUInt32(this Stream stm)
    {
        uint v;
        Read(stm, &v, 4);
        return v;
    }

    public static unsafe long ReadInt64(this Stream stm)
    {
        long v;
        Read(stm, &v, 8);
        return v;
    }

    public static unsafe ulong ReadUInt64(this Stream stm)
    {
        ulong v;
        Read(stm, &v, 8);
        return v;
    }

    public static unsafe float ReadSingle(this Stream stm)
    {
        float v;
        Read(stm, &v, 4);
        return v;
    }

    public static unsafe double ReadDouble(this Stream stm)
    {
        double v;
        Read(stm, &v, 8);
        return v;
    }

    public static unsafe Guid ReadGuid(this Stream stm)
    {
        Guid id;
        Read(stm, &id, 16);
        return id;
    }

    public static string ReadString(this Stream stm)
    {
        int cb = ReadInt32(stm);
        // -1 is the null marker written by Write(string).
        if (cb == -1) return null;
        // Negative lengths always throw; lengths longer than the remaining data are caught only
        // when the stream can seek and report its length.
        if (cb < 0 || (stm.CanSeek && cb > stm.Length - stm.Position))
            throw new IOException($"Invalid string length {cb}");
        // Strings of up to 16 bytes reuse mBuffer and avoid a new array.
        if (cb <= 16)
        {
            stm.Read(mBuffer, 0, cb);
            return UTF8.GetString(mBuffer, 0, cb);
        }
        byte[] array = new byte[cb];
        stm.Read(array, 0, cb);
        return UTF8.GetString(array);
    }

    public static byte[] ReadAllBytes(this Stream stm)
    {
        // Reads from the current position to the end, so the stream must support Length; the
        // remaining count is cast to int.
        return stm.ReadBytes((int)(stm.Length - stm.Position));
    }

    public static byte[] ReadBytes(this Stream stm, int length)
    {
        byte[] buffer = new byte[length];
        ReadFull(stm, buffer, length);
        return buffer;
    }

    private static void ReadFull(Stream stm, byte[] buffer, int length)
    {
        int total = 0;
        // Stream.Read may return fewer bytes than asked for, so the loop keeps going until all are
        // in; a return of 0 means end of stream.
        while (total < length)
        {
            int read = stm.Read(buffer, total, length - total);
            if (read == 0)
                throw new IOException("Unexpected end of stream");
            total += read;
        }
    }

    public static T[] ReadLegoArray<T>(this Stream stm, Func<Stream, T> reader, int nSize)
    {
        // d16: first comes mode, then comes the array
        int mode = stm.ReadInt32();
        // The header is four Int32 values: mode, size, count and dim. Only mode and count are
        // checked; size and dim are read so the position moves past them.
        int size = stm.ReadInt32();
        if (nSize != mode)
            throw new IOException($"Size mismatch in Array.Load (expected {nSize}, found {mode})");

        int count = stm.ReadInt32();
        int dim = stm.ReadInt32();
        if (count < 0 || (stm.CanSeek && count > stm.Length - stm.Position))
            throw new IOException($"Invalid element count {count} in Array.Load");
        var results = new T[count];
        // Elements are read in order by the caller's reader, which must consume exactly one
        // element each time.
        for (int i = 0; i < count; ++i)
            results[i] = reader(stm);
        return results;
    }

    /// <summary>
    /// Reads a fixed-width field of cb bytes; the text ends at the first zero byte and is then
    /// trimmed. For example, bytes "AB" then two zeros with cb=4 give "AB".
    /// </summary>
    public static string ReadSz(this Stream stm, int cb)
    {
        byte[] buffer = new byte[cb];
        stm.Read(buffer, 0, cb);
        for (int i = 0; i < cb; ++i)
        {
            if (buffer[i] == 0)
            {
                cb = i;
                break;
            }
        }
        string result = ASCII.GetString(buffer, 0, cb);
        return result.Trim();
    }

    private static unsafe void Read(Stream stm, void* p, int n)
    {
        // n must not exceed 16, the size of mBuffer.
        ReadFull(stm, mBuffer, n);
        byte* b = (byte*)p;
        for (int i = 0; i < n; ++i)
            b[i] = mBuffer[i];
    }

    public static void Skip(this Stream stm, int cb)
    {
        if (stm.CanSeek)
        {
            stm.Position += cb;
            return;
        }
        // A stream that cannot seek is advanced by reading cb bytes into a throwaway buffer.
        byte[] buffer = new byte[cb];
        stm.Read(buffer, 0, cb);
    }

    public static unsafe void Write(this Stream stm, bool v) => Write(stm, &v, 1);

    public static unsafe void Write(this Stream stm, sbyte v) => Write(stm, &v, 1);

    public static unsafe void Write(this Stream stm, char v) => Write(stm, &v, 2);

    public static unsafe void Write(this Stream stm, double v) => Write(stm, &v, 8);

    public static unsafe void Write(this Stream stm, float v) => Write(stm, &v, 4);

    public static void Write(this Stream stm, byte v) => stm.WriteByte(v);

    public static unsafe void Write(this Stream stm, int v) => Write(stm, &v, 4);

    public static unsafe void Write(this Stream stm, long v) => Write(stm, &v, 8);

    public static unsafe void Write(this Stream stm, short v) => Write(stm, &v, 2);

    public static unsafe void Write(this Stream stm, uint v) => Write(stm, &v, 4);

    public static unsafe void Write(this Stream stm, ulong v) => Write(stm, &v, 8);

    public static unsafe void Write(this Stream stm, ushort v) => Write(stm, &v, 2);

    public static unsafe void Write(this Stream stm, Guid id) => Write(stm, &id, 16);

    public static void Write(this Stream stm, string s)
    {
        if (s == null)
        {
            // Writes -1 as the length, which ReadString turns back into null.
            stm.Write(-1);
            return;
        }
        byte[] bytes = UTF8.GetBytes(s);
        stm.Write(bytes.Length);
        stm.Write(bytes, 0, bytes.Length);
    }

    private static unsafe void Write(Stream stm, void* p, int n)
    {
        byte* b = (byte*)p;
        // Copies the value's n bytes into mBuffer and then writes them in one call.
        for (int i = n - 1; i >= 0; --i) mBuffer[i] = b[i];
        stm.Write(mBuffer, 0, n);
    }
}
