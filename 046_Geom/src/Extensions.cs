/*
 * Helpers for short number formatting and for testing the low two bits of a polyline Tag, where 2
 * marks an outer loop and 1 a hole.
 */
namespace Geom
{
    static class Extensions
    {
        public static string ToS(this double f)
        {
            string s = f.ToString("#.###");
            if (s == "")
                s = "0";
            return s;
        }

        public static bool IsOuter(this Pline p)
        {
            return (p.Tag & 3) == 2;
        }

        public static bool IsHole(this Pline p)
        {
            return (p.Tag & 3) == 1;
        }

        public static bool AllSet (this int n, int mask)
        {
            return (n & mask) == mask;
        }
    }
}
