using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace Flux
{
    /// <summary>
    /// Sequential layout keeps the field order Left, Top, Right, Bottom for native interop, so the
    /// fields must not be reordered.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        // window coordinate space has origin at upper left
        public int Left, Top, Right, Bottom;
    }
}
