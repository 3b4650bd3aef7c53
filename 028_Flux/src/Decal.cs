/*
 * Stores optional typed properties in one compact byte array: a header byte, then entries made of
 * a two-byte id written low byte first, a one-byte length and the encoded value. Each id is
 * registered with a named value type, whose encoder and decoder the static constructor sets up,
 * and with a default that Get returns when the entry is absent. Set appends or overwrites an
 * entry, Erase removes one by shifting the later bytes down, and a null array means no entries.
 */
using System;
using System.Collections.Generic;

namespace Flux;

public static class Decal {
    private static readonly List<DecalEntry> sList = [];
    private static readonly Dictionary<int, DecalEntry> sDict = [];
    private static Dictionary<string, DataTypeEntry> sTypeDict = [];

    /// <summary>
    /// A null or empty array clones to null, matching the no-entries form.
    /// </summary>
    public static byte[] Clone(byte[] decal) {
        if (decal == null || decal.Length == 0) return null;
        var a = new byte[decal.Length];
        Array.Copy(decal, a, decal.Length);
        return a;
    }

    public static void Erase(ref byte[] data, DE id) {
        // IndexOf returns the offset just past the id, so n-2 is where the entry starts, and m is
        // moved past the length byte and the payload to where the entry ends.
        int n = IndexOf(data, id), m = n;
        if (n != -1) {
            n -= 2;
            int s = ReadLength(data, ref m);
            m += s;
            int l = m - n;
            int r = data.Length - m;
            // An array holding only the header byte and this entry becomes null; for example, a
            // 12-byte array with one 8-byte double has l = 11 and is dropped whole.
            if (data.Length == l + 1) { data = null; return; }
            for (int i = 0; i < r; i++) data[n + i] = data[m + i];
            Array.Resize(ref data, data.Length - l);
        }
    }

    public static void EraseM(ref byte[] data, params DE[] ids) { foreach (var id in ids) Erase(ref data, id); }

    private static int IndexOf(byte[] data, DE id) {
        if (data == null) return -1;
        // Scans from offset 1, past the header byte, hopping from entry to entry by id and length;
        // it returns the offset of the length byte, or -1 when the id is absent or data is null.
        for (int i = 1; i < data.Length;) {
            ushort n = BitConverter.ToUInt16(data, i);
            i += 2;
            if (n == (ushort)id) return i;
            int length = ReadLength(data, ref i);
            i += length;
        }
        return -1;
    }

    private static int ReadLength(byte[] data, ref int n) { int b = data[n]; n = n + 1; return b; }

    public static void RegisterType(string name, Type type, Func<object, byte[]> encoder, Func<byte[], int, int, object> decoder) {
        DataTypeEntry a = new() { Type = type, Encoder = encoder, Decoder = decoder };
        sTypeDict[name] = a;
    }

    public static void Register(DE id, string type, object defvalue) {
        var decal = new DecalEntry() { Type = sTypeDict[type], Default = defvalue };
        // Ids below 13 live in a list indexed by id, with gaps filled by null, and keep their
        // default exactly as given; higher ids go to the dictionary.
        if ((int)id < 13) {
            while (sList.Count <= (int)id) sList.Add(null);
            sList[(int)id] = decal;
            return;
        }
        // For dictionary ids an empty-string default means no default, and any other default is
        // converted to the registered type so that Get can cast it.
        if (defvalue is string z && z == "") defvalue = null;
        if (defvalue != null) decal.Default = Converter.Convert(defvalue, decal.Type.Type);
        sDict[(int)id] = decal;
    }

    public static void Set(ref byte[] data, DE id, object value) {
        var decal = GetDecalEntry(id);
        if (value == null) { Erase(ref data, id); return; }
        byte[] encoded = decal.Type.Encoder(value);
        int start = IndexOf(data, id);
        // A stored entry with the same encoded length is overwritten in place; one with a
        // different length is erased and appended again at the end.
        if (start != -1 && ReadLength(data, ref start) != encoded.Length) {
            Erase(ref data, id); start = -1;
        }
        if (start == -1) {
            // Entry size is the payload plus two id bytes plus the length bytes; a new array for
            // an 8-byte double is 1 + 11 = 12 bytes, with the id at 1-2, the length at 3 and the
            // payload from 4.
            int z = encoded.Length + 2 + (encoded.Length > 127 ? 2 : 1);
            if (data == null) {
                data = new byte[1 + z];
                start = 3;
                data[0] = 68;
            } else {
                start = data.Length + 2;
                Array.Resize(ref data, data.Length + z);
            }
            int iid = (int)id;
            data[start - 2] = (byte)(iid & 255);
            data[start - 1] = (byte)(iid / 256);
            WriteLength(data, ref start, encoded.Length);
        }
        Array.Copy(encoded, 0, data, start, encoded.Length);
    }

    /// <summary>
    /// Ids must have been registered first, or the lookup fails.
    /// </summary>
    private static DecalEntry GetDecalEntry(DE id) => (int)id < 13 ? sList[(int)id] : sDict[(int)id];

    public static Type GetType(DE id) => GetDecalEntry(id).Type.Type;

    public static T Get<T>(byte[] data, DE id) {
        int start = IndexOf(data, id);
        var decal = GetDecalEntry(id);
        // A missing entry yields the registered default, so T must match the type of that default.
        if (start == -1) return (T)decal.Default;
        int length = ReadLength(data, ref start);
        // Decoders receive the payload offset and length; only the string decoder uses the length.
        return (T)decal.Type.Decoder.Invoke(data, start, length);
    }

    public static bool TryGetValue<T>(byte[] data, DE id, out T value) {
        int start = IndexOf(data, id);
        if (start == -1) { value = default; return false; }
        int length = ReadLength(data, ref start);
        value = (T)GetDecalEntry(id).Type.Decoder.Invoke(data, start, length);
        return true;
    }

    private static void WriteLength(byte[] data, ref int n, int len) {
        // Lengths are stored in one byte, so payloads over 127 bytes are refused.
        if (len > 127) throw new NotSupportedException();
        data[n] = (byte)len;
        n = n + 1;
    }

    static Decal() {
        RegisterType("double", typeof(double), a => BitConverter.GetBytes((double)a), (b, n, l) => BitConverter.ToDouble(b, n));
        RegisterType("float", typeof(float), a => BitConverter.GetBytes((float)a), (b, n, l) => BitConverter.ToSingle(b, n));
        RegisterType("int", typeof(int), a => BitConverter.GetBytes((int)a), (b, n, l) => BitConverter.ToInt32(b, n));
        RegisterType("short", typeof(short), a => BitConverter.GetBytes((short)a), (b, n, l) => BitConverter.ToInt16(b, n));
        RegisterType("bool", typeof(bool), a => new byte[] { (byte)((bool)a ? 1 : 0) }, (b, n, l) => b[n] != 0);
        RegisterType("byte", typeof(byte), a => new byte[] { (byte)a }, (b, n, l) => b[n]);
        RegisterType("string", typeof(string), a => System.Text.Encoding.UTF8.GetBytes((string)a), (b, n, l) => System.Text.Encoding.UTF8.GetString(b, n, l));
        RegisterType("Color32", typeof(Color32), a => BitConverter.GetBytes(((Color32)a).Value), (b, n, l) => new Color32(BitConverter.ToUInt32(b, n)));
        Register(DE.Area, "double", 0.0);
        Register(DE.Perimeter, "double", 0.0);
        Register(DE.TagStr, "string", null);
        Register(DE.Thickness, "double", 0.0);
        Register(DE.ZLevel, "float", 0f);
        Register(DE.ColorOverride, "Color32", Color32.Nil);
        Register(DE.PierceDwell, "short", (short)0);
        Register(DE.EscapeDwell, "short", (short)0);
    }
}

class DataTypeEntry { public Type Type; public Func<object, byte[]> Encoder; public Func<byte[], int, int, object> Decoder; }
class DecalEntry { public DataTypeEntry Type; public object Default; }
