namespace Flux.API
{
    // This enumeration describes CNC sheet slitting corners
    public enum ECorner : byte
    {
        BottomLeft  = 0,
        BottomRight = 1,
        TopRight    = 2,
        TopLeft     = 3,
    }
}
