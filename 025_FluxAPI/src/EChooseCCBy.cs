namespace Flux.API
{
    // This enumeration specifies the type of contour color choice
    public enum EChooseCCBy
    {
        /// <summary>
        /// Maximum = 0 is also what an unset field holds, which makes it the default.
        /// </summary>
        Maximum = 0,    // Default, which contour color has max number of tags
        Average = 1,    // Which contour color has most average (centroid) tag loc
        Area = 2        // Which contour color has max polygonal area
    }
}
