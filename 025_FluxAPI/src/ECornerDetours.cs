namespace Flux.API
{
    // This enumeration describes corners detours options available
    public enum ECornerDetours
    {
        /// <summary>
        /// RoundLoop and LoopRound set the order in which the two methods are tried, not a mix of
        /// both.
        /// </summary>
        None = 0,   // Turn detours setting off
        Round = 1,  // Default, rounding occurs on corners that do not fit in the laser beam
        Loop = 2,   // Loops occur instead, loops fit the beam by definition
        RoundLoop = 3,  // Try round round first, if it fails try loops
        LoopRound = 4,  // Try loop round first, if it fails try rounding
    }
}
