/*
 * COM-visible polyline: points are added as lines or arcs and read back per segment, with an open
 * flag and a user tag.
 */
using System;
using System.Runtime.InteropServices;

namespace Geom
{
    [Guid ("6408255F-6D81-4A63-A87A-CC931AA4E57B")]
    public interface IPline
    {
        void AddLine(double x, double y);

        void AddArc(double x, double y, double xc, double yc, bool iCCW);

        Segment GetSeg(int n);

        int Count { get;  }

        bool Open { get; set; }

        int Tag { get; set; }


    }
}
