/*
 * Provides a comparer that sorts tool pieces longest first, and a check of whether a tool can be
 * flipped on a given machine.
 */
using System.Collections.Generic;
using Flux.Hula;

namespace Flux
{
    internal class BToolPieceDescending : IComparer<BTool.Piece>
    {
        public static readonly BToolPieceDescending It = new BToolPieceDescending();
        public int Compare(BTool.Piece x, BTool.Piece y)
        {
            return y.Length.CompareTo(x.Length);
        }
    }

    public static class BToolExtensions
    {
        public static bool CanFlip(this BTool tool, BendMachine mac)
        {
            // Upper tools also need the machine's automatic flip; lower tools need only the tool's
            // own CanFlip.
            return (!tool.IsUpper || mac.CanAutoFlipTool) && tool.CanFlip;
        }
    }
}
