/*
 * Packs a position and its normal into 18 bytes, with the normal starting at byte 12.
 */
using System.Runtime.InteropServices;

namespace Flux;

[StructLayout(LayoutKind.Explicit, Size = 18)]
public struct PosNormal {
    [FieldOffset(0)] public readonly Point3f Pos;
    [FieldOffset(12)] public readonly Vector3h Normal;

    public PosNormal(Point3f pos, Vector3h normal) { Pos = pos; Normal = normal; }
}
