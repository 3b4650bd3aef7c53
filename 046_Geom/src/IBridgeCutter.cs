using System;
using System.Runtime.InteropServices;

namespace Geom
{
    [Guid("95121E62-E897-4801-B191-12277D747313")]
    public interface IBridgeCutter
    {
        // Set values
        void SetParameters(double xBlock, double yBlock, double fBridgeWidth, double fBridgeLen, double fDistFromCorner);

        // Evaluate
        IPlineSet Process(IPlineSet input);

        // If true, line n in input was bridged
        bool IsBridged(int n);
    }
}
