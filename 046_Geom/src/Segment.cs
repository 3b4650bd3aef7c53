/*
 * A mutable value type of six doubles and three flags with no methods, so every assignment copies
 * all fields.
 */
using System;
using System.Runtime.InteropServices;

namespace Geom
{
    /// <summary>
    /// The fixed GUID gives this type a stable identity for COM interop.
    /// </summary>
    [Guid("DD69CC0F-822F-4ADA-8E6C-8FA130C2939F")]
    public struct Segment
    {
        public Double X1;
        public Double Y1;
        public Double X2;
        public Double Y2;
        public Double XC;
        public Double YC;
        public Boolean Curved;
        public Boolean CCW;
        public Boolean Circle;
    }
}
