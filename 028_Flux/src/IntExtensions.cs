using System.Collections;

namespace Flux;

public static class IntExtensions
{
    /// <summary>How many bits are set</summary>
    public static int BitCount(this uint mask)
    {
        int count = 0;
        for (int i = 0; i < 32; i++) {
            if ((mask & 1) != 0)
                count++;
            mask >>= 1;
        }
        return count;
    }
    public static int BitCount(this ulong mask)
    {
        int count = 0;
        for (int i = 0; i < 64; i++) {
            if ((mask & 1) != 0)
                count++;
            mask >>= 1;
        }
        return count;
    }

    /// <returns>True iff <paramref name="n"/> inclusively between <paramref name="min"/> and <paramref name="max"/>.</returns>
    public static bool Between(this int n, int min, int max) => n >= min && n <= max;

    /// <returns>n clamped to be between min and max</returns>
    public static int Clamp(this int n, int min, int max)
        => n < min ? min : n > max ? max : n;

    /// <summary>Degrees to radians conversion.</summary>
    public static double D2R(this int degrees) => degrees / 57.2957795130823209;

    /// <returns>All of the factors of the number</returns>
    public static IEnumerable<int> Factors(this int n)
    {
        // A perfect square yields its root twice, so 16 gives 1,16,2,8,4,4. Zero and negative n
        // give nothing.
        int limit = (int)Math.Sqrt(n + 0.00001);  // fudge for  iffy precision
        for (int i = 1; i <= limit; i++)
            if (n % i == 0) {
                yield return i;
                yield return n / i;
            }
    }

    /// <summary>Call <paramref name="action" /> <paramref name="n" /> times, passing 0, 1, .., n-1</summary>
    public static void ForEach(this int n, Action<int> action) => Generate(n).ForEach(action);

    /// <returns>List of <paramref name="n"/> values: 0, 1, .., n-1</returns>
    public static IEnumerable<int> Generate(this int n) => Enumerable.Range(0, n);

    public static IEnumerable<T> Generate<T>(this int n, Func<int, T> selector) => Enumerable.Range(0, n).Select(selector);

    /// <returns>True if lowest bit is on.</returns>
    /// <remarks>Some say this definition indeed includes negative numbers</remarks>
    public static bool IsOdd(this int n) => (n & 1) == 1;

    // this implementation of modulus will always yield a number between 0 and max-1 (inclusive) no matter how negative the call
    public static int Mod(this int n, int max)
    {
        // Adding max until n is non-negative takes time that grows with how negative n is. max
        // must be positive, or this never ends.
        for (; n < 0; n += max)
            ;
        return n % max;
    }

    /// <returns>Compact description of integers used in some UI</returns>
    public static string ToCSVBrief(this IList<int> a)
    {
        string rs = "";
        for (int i = 0; i < a.Count; i++) {
            int j = i;
            // Finds the end j of the run of consecutive values starting at i.
            while (j < a.Count && a[j] - a[i] == j - i)
                j++;    // Sum of a[k]+k is constant for i<=k<j
            if (rs != "")
                rs += ",";
            // Only runs of three or more are collapsed: [1,2,3,5,6] gives "1..3,5,6".
            if (j - i > 2) {
                rs += $"{a[i]}..{a[j - 1]}";
                i = j - 1;
            } else
                rs += $"{a[i]}";
        }
        return rs;
    }

    /// <summary>Run method again and again until <paramref name="n" /> times expires.</summary>
    public static void Times(this int n, Action a)
    {
        for (int i = 0; i < n; i++)
            a();
    }

    /// <returns>+d or -d as a string</returns>
    public static string WithSign(this int n) => n > 0 ? "+" + n.ToString() : n.ToString();

    /// <returns> <paramref name="n"/> <paramref name="delta"/>, wrapping at max (0..max-1) </returns>
    /// <param name="n">value</param>
    /// <param name="max">Wrap at this value</param>
    /// <param name="delta">Amount to step by</param>
    public static int Wrap(this int n, int max, int delta)
    {
        if (max == 0)
            return n;

        // This works only when n + max + delta is not negative, meaning delta is at least -max for
        // n in 0..max-1.
        return (n + max + delta) % max;
    }
}
