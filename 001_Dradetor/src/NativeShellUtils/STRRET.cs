using System.Runtime.InteropServices;

namespace Dradetor.NativeShellUtils
{
    /// <summary>
    /// A string returned by a shell folder (Windows STRRET): a wide string pointer, an offset into
    /// the item id, or an inline ANSI buffer, told apart by uType.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 272)]
    internal struct STRRET
    {
        [FieldOffset(0)] public uint uType;
        [FieldOffset(8)] public nint pOleStr;
        [FieldOffset(8)] public uint uOffset;
    }
}
