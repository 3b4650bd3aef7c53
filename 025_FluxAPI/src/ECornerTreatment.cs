namespace Flux.API
{
    // This enumeration describes what to do at a cut path corner during laser cutting
    public enum ECornerTreatment : short
    {
        DoNothing, // no corner treatment ( on Scutter)
        Rounding,  // default corner treatment. introduces a radius, uses generally a bigger cordis to perform it
        Looping,   // introduces a geometric detour, uses generally a small cordis to do it
        Dwell,     // introduces a laser beam stop at every detected corner
        Cool,      // Added inspection step during translation, tells the main DWG and assembler not to care
        Stop,      // Added inspection step during translation, tells the main DWG and assembler not to care
        Slowdown,  // Added inspection step during translation, tells the main DWG and assembler not to care
        /// <summary>
        /// The three Bevel values are extra inspection steps run after unfolding, not geometric
        /// treatments like Rounding or Looping.
        /// </summary>
        BevelSharpCorner,          // Additional Inspection done after UNFOLD translation
        BevelCylindricalRounding,  // Additional Inspection done after UNFOLD translation
        BevelConicalPoint,         // Additional Inspection done after UNFOLD translation
    }
}
