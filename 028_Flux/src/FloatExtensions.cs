using System;
using System.Linq;

namespace Flux
{
    public static class FloatExtensions
    {
        public static float Along(this double fLie, float a, float b)
        {
            // fLie 0 gives a and 1 gives b; values outside 0..1 extrapolate, e.g. 1.5 along 2..4
            // gives 5.
            return (float)(a * (1.0 - fLie) + b * fLie);
        }


        public static bool Between(this float f, double a, double b)
        {
            return f >= a && f <= b;
        }


        public static float Clamp(this float val, double min, double max)
        {
            // A NaN val fails both tests and comes back unchanged.
            if (val < min) return (float)min;
            if (val > max) return (float)max;
            return val;
        }


        public static float Clamp(this float val, DRange range)
        {
            if (val < range.Min) return range.Min;
            if (val > range.Max) return range.Max;
            return val;
        }


        /**<summary>Convert radians to degrees.</summary>*/
        public static float R2D(this float radians) { return (float)(radians * 57.29577951308232); }


        /**<summary>Convert degrees to radians.</summary>*/
        public static float D2R(this float degrees) { return (float)(degrees / 57.29577951308232); }


        /**<summary>Determine whether the float is roughly close to an integer</summary>*/
        public static bool IsInteger(this float a) { return MiscExtensions1.EQ((double)a, Math.Round((double)a)); }


        /**<summary>Test whether the specified floating point value is "Not a Number".</summary>*/
        public static bool IsNaN(this float fValue) { return float.IsNaN(fValue); }


        /**<summary>Returns true if the float f is exclusively within the range a and b.</summary>*/
        public static bool IsWithin(this float f, float a, float b) { return f > a && f < b; }


        /**<summary>Returns true if the float is so close to zero that the
        conversion to a string will be zero.</summary>*/
        public static bool IsZero(this float a) { return Math.Abs(a) < 0.000001; }


        public static string ToS(this float a)
        {
            // Unminus is applied after rounding so a tiny negative does not print as "-0".
            return (Math.Round((double)a, 6)).ToString(BA.InvariantCulture).Unminus();
        }


        public static double Round(this float f, int decimals)
        {
            var round = Math.Round((double)f, decimals);
            // Returns positive zero for a result of -0.0, so it never prints as "-0".
            return round == 0.0 ? 0.0 : round;
        }


        /**<summary>Return this float rounded to an int.
        (Math.Round works differently.)</summary>*/
        public static int RoundN(this float a)
        {
            // Halves round away from zero: 2.5 gives 3 and -2.5 gives -3, while Math.Round gives 2
            // and -2.
            return a >= 0.0f ? (int)(a + 0.5) : (int)(a - 0.5);
        }


        public static string ToS(this float a, int decimals)
        {
            return Math.Round((double)a, decimals)
                .ToString(BA.InvariantCulture).Unminus();
        }


        public static float ToFloat(this string s, float fDefault = 0.0f)
        {
            float value;
            // Any parse failure, including a null or empty string, gives fDefault.
            if (BA.TryParse(s, out value)) return value;
            return fDefault;
        }

    }
}
