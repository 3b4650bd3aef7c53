namespace Flux {
    public static partial class Geo {
        /// <summary>General geometric tolerance (same as Epsilon).</summary>
        public const double Eps = Epsilon;
        /// <summary>2*PI.</summary>
        public const double kTau = 2 * Math.PI;
    }
}
