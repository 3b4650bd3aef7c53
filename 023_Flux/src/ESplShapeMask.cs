/*
 * Bit mask of shape kinds where each member is a single bit, spread over positions up to 48, so
 * shape sets combine with bitwise OR.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Flux
{
    [Flags] public enum ESplShapeMask: ulong
    {
        Circle                  = 2,
        Rectangle               = 1 << 4,
        FilletedRectangle       = 1ul << 48,
        ChamferedRectangle      = 1 << 12,
        Polygon                 = 1ul << 40,
        ChamferedPolygon        = 1ul << 42,
        FilletedPolygon         = 1ul << 41,
        Obround                 = 1 << 3,
        SingleD                 = 1 << 6,
        /// <summary>
        /// 128 is bit 7, just above SingleD at bit 6.
        /// </summary>
        DoubleD                 = 128,
        Arcslot                 = 1ul << 13,
        SquareArcslot           = 1ul << 39,
    }
}
