using System;

namespace Flux {
    public static partial class Geo {
        /// <summary>Angles in radians under the names the engine uses.</summary>
        public const double
            Deg45 = Math.PI / 4,
            Deg90 = Math.PI / 2,
            Deg180 = Math.PI,
            Deg360 = Math.PI * 2,
            TAU = Math.PI * 2,
            HALFPI = Math.PI / 2,
            cHalfPI = Math.PI / 2,
            Pi = Math.PI,
            HalfPi = Math.PI / 2;

        /// <summary>Equal within the geometric tolerance (Epsilon).</summary>
        public static bool WEq(double a, double b) => Math.Abs(a - b) < Epsilon;

        /// <summary>Angle constants of the dimension entities.</summary>
        public static class Tol {
            public const double PiTimes2 = Math.PI * 2;
        }
    }
}
