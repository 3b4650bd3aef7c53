/*
 * Holds three integer coordinates in a fixed 12-byte layout, with an "x,y,z" text form that the
 * string constructor reads back.
 */
using System.Runtime.InteropServices;

namespace Flux;

[StructLayout(LayoutKind.Explicit, Size = 12), AuPrimitive]
public struct NPoint3 {
    [FieldOffset(0)] public readonly int X;
    [FieldOffset(4)] public readonly int Y;
    [FieldOffset(8)] public readonly int Z;

    public NPoint3(int x, int y, int z) { X = x; Y = y; Z = z; }
    public NPoint3(string s) {
        var a = s.SplitCSV(',');
        X = a[0].ToInt();
        Y = a[1].ToInt();
        Z = a[2].ToInt();
    }

    public override string ToString() => $"{X},{Y},{Z}";
    public bool IsZero => X == 0 && Y == 0 && Z == 0;

    public readonly bool EQ(NPoint3 a) => X == a.X && Y == a.Y && Z == a.Z;

    /// <summary>
    /// Copies the raw 12 bytes of the struct, so offsets 0, 4 and 8 for X, Y and Z are the stream
    /// format.
    /// </summary>
    unsafe static NPoint3 FromByteStm(ByteStm stm) {
        NPoint3 np;
        stm.Read(&np, sizeof(NPoint3));
        return np;
    }

    unsafe static void ToByteStm(NPoint3 np, ByteStm stm) => stm.Write(&np, sizeof(NPoint3));
}
