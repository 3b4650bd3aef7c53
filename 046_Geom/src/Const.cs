namespace Geom
{
    static class Const
    {
        // CLC gets very confused utilizing horizontal or vertical directions when mixed with square corners.
        // The bias is to break that up some by rotating (let's say 0.75 radians)

        public static double BIAS = 0.75;

        /// <summary>
        /// Absolute tolerance shared by the point and lie comparisons.
        /// </summary>
        public static double EPSILON = 0.000001;
    }
}
