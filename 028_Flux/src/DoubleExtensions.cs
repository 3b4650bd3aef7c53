namespace Flux;

public static class DoubleExtensions
{
    /// <summary>Interpolate between <paramref name="a"/> and <paramref name="b"/> at <paramref name="fLie"/>.  Use LieOn to undo.</summary>
    public static double Along(this double fLie, double a, double b) => a * (1 - fLie) + b * fLie;

    /// <returns>true if inclusively between <paramref name="a"/> and <paramref name="b"/>.</returns>
    public static bool Between(this double f, double a, double b) => f >= a && f <= b;

    /// <summary>Clamp value.</summary>
    public static double Clamp(this double val, double min, double max)
        => val < min ? min : val > max ? max : val;

    // Clamp to (0,1)
    public static double Clamp(this double val) => val < 0 ? 0 : val > 1 ? 1 : val;

    public static double Clamp(this double val, DRange range) => val < range.Min ? range.Min : val > range.Max ? range.Max : val;

    /// <summary>
    /// Returns -1 for an empty sequence. On a tie the earlier index wins, because only a strictly
    /// smaller difference replaces the best.
    /// </summary>
    public static int ClosestIndex(this IEnumerable<double> seq, double v)
    {
        int iBest = -1;
        double dBest = double.MaxValue;
        int i = 0;
        foreach (double d in seq) {
            double dDiff = Math.Abs(d - v);
            if (dDiff < dBest) {
                iBest = i;
                dBest = dDiff;
            }
            i++;
        }
        return iBest;
    }

    /// <summary>An and compare -- true if different and at least one is not NaN</summary>
    public static bool AnDiff(this double a, double b)
        => double.IsNaN(a) ? !double.IsNaN(b) : a != b;

    /// <summary>Degrees to radians conversion.</summary>
    public static double D2R(this double degrees) => degrees / 57.2957795130823209;

    /// <returns>true if <paramref name="a"/> is an integer within 1e-6.</returns>
    public static bool IsInteger(this double a) => a.EQ(Math.Round(a));

    /// <returns>true if <paramref name="a"/> is an integer within <paramref name="tolerance"/>.</returns>
    public static bool IsInteger(this double a, double tolerance) => a.EQ(Math.Round(a), tolerance);

    public static bool IsOdd(this double a)
    {
        // convert to int - round because a self-intersection loop sometimes had direction -1.0000000000000269e+000
        int i = (int)Math.Round(a);  // -2^31 <= i < 2^31
        // Rounding first absorbs tiny floating-point error. Values outside the int range do not
        // convert to a meaningful int.
        return (i & 1) == 1;         // odd ints have the low bit is set (for both +/-)
    }

    /// <summary>Find a interpolation lie `f` of the range of `a` to `b`</summary>
    public static double LieOn(this double f, double a, double b) => (f - a) / (b - a);

    public static bool IsNaN(this double fValue) => double.IsNaN(fValue);

    /// <returns>True if close to zero; 6 zeroes assuming normal scale.</returns>
    public static bool IsZero(this double a) => a > -0.000001 && a < 0.000001;

    /// <summary>Return true if the number is closed to zero, as specified by <paramref name="delta"/></summary>
    public static bool IsZero(this double a, double delta) => Math.Abs(a) < delta;

    /// <summary>Format a number using a printf style format.</summary>
    public static string Printf(this double f, string fmt)
    {
        int width = 0;
        int decimals = -1;
        char type = '\0';
        bool zfill = false;
        bool lj = false;
        bool seenDot = false, fFirst = true;
        bool sign = false;
        bool trim = false;
        // Flags count only before the first digit or dot; "0" after that is a width or decimals
        // digit. Scanning stops at the first type letter.
        foreach (char ch in fmt)
            if (ch == '%')
                continue;
            else if (ch == '-' & fFirst)
                lj = true;
            else if (ch == '0' & fFirst)
                zfill = true;
            else if (ch == '+' & fFirst)
                sign = true;
            else if (ch == '~' & fFirst)
                trim = true;
            else if (ch == '.') {
                if (seenDot)
                    return null;
                seenDot = true;
                fFirst = false;
            } else if (char.IsDigit(ch)) {
                if (seenDot) {
                    if (decimals < 0)
                        decimals = 0;
                    decimals = decimals * 10 + (ch - '0');
                } else {
                    width = width * 10 + (ch - '0');
                }
                fFirst = false;
            } else if ("fFgGxX".Contains(ch)) {
                type = ch;
                break;
            }
        // With no type letter, the whole format is ignored and the number is printed with
        // invariant culture.
        if (type == 0)
            return f.ToString(BA.InvariantCulture);
        if (decimals == -1)
            decimals = 6;
        string s;
        if (char.ToUpper(type) == 'X')
            s = ((int)f).ToString(type.ToString(BA.InvariantCulture));
        else
            s = f.ToString(type + decimals.ToString());
        if (sign && f >= 0)
            s = "+" + s;
        // Padding happens after any sign is added, and zeros go after the sign: "%+08.2f" on 3.5
        // gives "+0003.50".
        int pad = width - s.Length;
        if (pad > 0)
            if (lj)
                s += new string(' ', pad);
            else
                s = zfill ? s.Insert(s[0] == '-' || s[0] == '+' ? 1 : 0, new string('0', pad)) : new string(' ', pad) + s;
        // Trimming runs after padding, so with "~" a left-justified field loses its padding
        // spaces.
        if (trim)
            s = s.TrimEnd('0').TrimEnd('.');
        return s;
    }

    public static double Round(this double a, double leastcount) => leastcount * Math.Round(a / leastcount);
    public static float Round(this float a, double leastcount) => (float)(leastcount * Math.Round(a / leastcount));

    /// <summary>Like Math.Round except returns double with at most <paramref name="decimals"/> internal decimals; y!=-0</summary>
    public static double Round(this double a, int decimals = 0)
    {
        a = Math.Round(a, decimals);
        // Turns a -0.0 result into 0.0, so it prints without a minus sign.
        return a == 0.0 ? 0.0 : a;
    }

    /// <summary>Round integers up for positive and down for negative.</summary>
    public static int RoundN(this double a) => a < 0 ? (int)(a - 0.5) : (int)(a + 0.5);

    /// <summary>Radians to degrees conversion.</summary>
    public static double R2D(this double radians) => radians * 57.2957795130823209;

    // Return sign of f relative to the range a..b: 0 when inside the range or (with iFudge) at one of its limits
    public static int Sign(this double f, double a, double b, bool iFudge = true)
    {
        int iRet = 1;
        if (b < a) {
            // Reversing a and b, so also swap the returned signs
            BA.Swap(ref a, ref b);
            iRet = -1;
        }

        // With iFudge, values within the EQ tolerance of either limit count as inside, not just
        // exact matches.
        if (iFudge && (f.EQ(a) || f.EQ(b)))  // Equals alone doesn't work since values are subject to rounding
            return 0;
        if (f < a)
            return -iRet;
        if (f > b)
            return iRet;
        return 0;
    }

    // is a > threshold positive, < -threshold negative, other 0
    public static int Sign(this double a, double threshold = 1e-6) => a > threshold ? 1 : a < -threshold ? -1 : 0;

    /// <returns>String rounded to 6 decimals, with spurious minus signs removed.</returns>
    public static string ToS(this double a) => ToS(a, 6);

    /// <param name="cDecimals">The number of digits to round to.</param>
    public static string ToS(this double a, int cDecimals)
    {
        if (cDecimals == -1)
            cDecimals = 6;
        // Unminus removes the "-" that rounding can leave on small negative values, such as
        // -0.0000001 printing as "-0".
        return Math.Round(a, cDecimals).ToString(BA.InvariantCulture).Unminus();
    }

    /// <summary>Convert <paramref name="f" /> radians to degrees and ToS that to <paramref name="decimals" /> with a ° sign</summary>
    public static string ToSAngle(this double f, int decimals = -1)
    {
        if (decimals == -1)
            decimals = 3;
        return R2D(f).ToS(decimals) + "°";
    }
}
