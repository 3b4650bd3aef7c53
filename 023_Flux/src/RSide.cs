/*
 * Rectangle sides stored as a byte, from Bottom at zero to Left.
 */
namespace Flux
{
    public enum RSide : byte
    {
        Bottom,
        Right,
        Top,
        Left,
    }
}
