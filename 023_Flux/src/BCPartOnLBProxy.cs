/*
 * Holds a read-only reference to a cell, fixed when the proxy is built.
 */
namespace Flux
{
    internal class BCPartOnLBProxy
    {
        public readonly BCellTech Cell;
        public BCPartOnLBProxy(
            BCellTech cell)
        {
            Cell = cell;
        }
    }
}
