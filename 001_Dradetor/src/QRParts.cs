namespace Dradetor;

/// <summary>
/// A growable string of bits, most significant bit of each value first.
/// </summary>
internal sealed class QRBitBuffer
{
    readonly List<bool> mBits = new();

    public QRBitBuffer() { }

    /// <summary>The bits of the bytes, 8 per byte.</summary>
    public QRBitBuffer(byte[] data)
    {
        foreach (byte b in data)
            Add(b, 8);
    }

    /// <summary>The low bitsEach bits of every value, one after the other.</summary>
    public QRBitBuffer(int[] values, int bitsEach)
    {
        foreach (int v in values)
            Add(v, bitsEach);
    }

    /// <summary>
    /// The number of bits. Growing a byte-aligned buffer fills it with the QR pad codewords 0xEC
    /// and 0x11 in turn (other growth adds zero bits); shrinking cuts the end.
    /// </summary>
    public int Length
    {
        get => mBits.Count;
        set
        {
            if (value < mBits.Count)
            {
                mBits.RemoveRange(value, mBits.Count - value);
                return;
            }
            bool pad = mBits.Count % 8 == 0;
            for (int n = 0; mBits.Count < value; n++)
            {
                int need = value - mBits.Count;
                if (pad && need >= 8)
                    Add(n % 2 == 0 ? 0xEC : 0x11, 8);
                else
                    mBits.Add(false);
            }
        }
    }

    public QRBitBuffer Add(int value, int nbits)
    {
        for (int i = nbits - 1; i >= 0; i--)
            mBits.Add(((value >> i) & 1) != 0);
        return this;
    }

    public bool GetBit(int index) => mBits[index];

    /// <summary>The bits as bytes; a last partial byte is filled with zero bits.</summary>
    public byte[] ToBytes()
    {
        var result = new byte[(mBits.Count + 7) / 8];
        for (int i = 0; i < mBits.Count; i++)
            if (mBits[i])
                result[i >> 3] |= (byte)(0x80 >> (i & 7));
        return result;
    }
}

/// <summary>
/// The Reed-Solomon generator of the QR code for a number of error correction codewords, over
/// GF(256) with the field polynomial 0x11D.
/// </summary>
internal sealed class ReedSolomonPoly
{
    static readonly byte[] sExp = new byte[512];
    static readonly byte[] sLog = new byte[256];
    static readonly Dictionary<int, ReedSolomonPoly> sCache = new();

    static ReedSolomonPoly()
    {
        int x = 1;
        for (int i = 0; i < 255; i++)
        {
            sExp[i] = (byte)x;
            sLog[x] = (byte)i;
            x <<= 1;
            if (x >= 256)
                x ^= 0x11D;
        }
        for (int i = 255; i < 512; i++)
            sExp[i] = sExp[i - 255];
    }

    static byte Mul(byte a, byte b) => a == 0 || b == 0 ? (byte)0 : sExp[sLog[a] + sLog[b]];

    readonly byte[] mGen; // coefficients of x^(n-1) .. x^0 of the monic generator (leading 1 left out)

    ReedSolomonPoly(int degree)
    {
        // (x - a^0)(x - a^1)...(x - a^(degree-1))
        var gen = new byte[degree];
        gen[degree - 1] = 1;
        byte root = 1;
        for (int i = 0; i < degree; i++)
        {
            for (int j = 0; j < degree; j++)
            {
                gen[j] = Mul(gen[j], root);
                if (j + 1 < degree)
                    gen[j] ^= gen[j + 1];
            }
            root = Mul(root, 2);
        }
        mGen = gen;
    }

    public static ReedSolomonPoly Get(int degree)
    {
        lock (sCache)
        {
            if (!sCache.TryGetValue(degree, out var p))
                sCache[degree] = p = new ReedSolomonPoly(degree);
            return p;
        }
    }

    /// <summary>The error correction codewords of a data block.</summary>
    public byte[] GetECCBytes(byte[] data)
    {
        var rem = new byte[mGen.Length];
        foreach (byte b in data)
        {
            byte factor = (byte)(b ^ rem[0]);
            Array.Copy(rem, 1, rem, 0, rem.Length - 1);
            rem[rem.Length - 1] = 0;
            for (int i = 0; i < rem.Length; i++)
                rem[i] ^= Mul(mGen[i], factor);
        }
        return rem;
    }
}
