namespace Flux.API
{
    // This enumerations describes line type, including Continuous, Dot, Dash, DashDot, Border, Center, Hidden, Phantom
    public enum ELType
    {
        /// <summary>
        /// Explicit values 0 to 9; keep them.
        /// </summary>
        Continuous = 0,
        Dot = 1,
        Dash = 2,
        DashDot = 3,
        Border = 4,
        Center = 5,
        Hidden = 6,
        Dash2 = 7,
        DashDotDot = 8,
        Phantom = 9,
    }
}
