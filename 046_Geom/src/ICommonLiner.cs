using System;
using System.Runtime.InteropServices;

namespace Geom
{
    [Guid ("579D975C-13E3-4449-AC86-C26B696AA033")]
    public interface ICommonLiner
    {
        void SetInput(IPlineSet input); // .Set
        void MarkCommon(); // .Markup
        IPlineSet PostProcess(int nType); // .Commit

        bool HasCommonLines(int n);
        UInt32 GetSharePair(int n);

        // Parameters to control the lead in out perimeter cutting aspect of the algo.

        // Clockwise etc ... boolean
        bool HolesCCW { get; set; }
        bool OuterCCW { get; set; }

        // Pierce points, expressed in percentage along the line.

        double HolePierceAt { get; set; }
        double OuterPierceAt { get; set; }

        double ApproachLength { get; set; }

        double EscapeLength { get; set; }


        // If hole joining is on we try to join up the holes rather than joining them to the
        // outer cutline.
        bool JoinHoles { get; set; }

        int Version { get; set; }

        // Percentage of a common line to overlap with the next one.
        double CLCOverlap { get; set; }
    }
}
