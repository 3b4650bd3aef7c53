/*
 * Declares two empty proxy classes and a third that pairs a cell component with an integer index,
 * both fixed at construction.
 */
using System;

namespace Flux
{
    internal class BCameraProxy
    { }

    internal class BRobotRailProxy
    { }

    internal class BSuctionCupProxy
    {
        public readonly CellComponent Component;
        public readonly int Index;

        public BSuctionCupProxy(
            CellComponent comp,
            int index)
        {
            Component = comp;
            Index = index;
        }
    }
}
