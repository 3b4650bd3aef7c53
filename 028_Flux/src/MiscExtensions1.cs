/*
 * Small shared helpers: linear interpolation of points, vectors and numeric arrays, direction and
 * corner arithmetic on EDir9 and ECorner, whole-stream text reading, and comparisons with a
 * tolerance. Every Along overload computes a*(1-f)+b*f, so f=0 gives a, f=1 gives b, and values
 * outside 0..1 extrapolate. The array overloads apply the scalar Along to each element pair and
 * use EQ and IsZero to hand back an input array itself at either end.
 */
using System.Collections.Immutable;

namespace Flux;

public static class MiscExtensions1
{
    public static Point2 Along(this double f, Point2 a, Point2 b)
    {
        // ff weights a and f weights b; for example f=0.25, a.X=0 and b.X=8 give 0*0.75+8*0.25=2.
        double ff = 1d - f;
        return new Point2(a.X * ff + b.X * f, a.Y * ff + b.Y * f);
    }

    public static Point3 Along(this double f, Point3 a, Point3 b)
    {
        double ff = 1d - f;
        return Geo.P3(a.X * ff + b.X * f, a.Y * ff + b.Y * f, a.Z * ff + b.Z * f);
    }
    public static Vector3 Along(this double f, Vector3 a, Vector3 b)
    {
        double ff = 1d - f;
        return Geo.V3(a.X * ff + b.X * f, a.Y * ff + b.Y * f, a.Z * ff + b.Z * f);
    }

    public static ImmutableArray<float> Along(this double f, ImmutableArray<float> a, ImmutableArray<float> b)
    {
        // EQ has a 1e-6 tolerance, so f=0.9999995 already returns b itself, without building a new
        // array.
        if (f.EQ(1.0)) return b;
        if (f.IsZero()) return a;
        // Zip stops at the shorter array, so arrays of unequal length give a result as long as the
        // shorter one.
        return a.Zip(b, (c, d) => f.Along(c, d)).ToIArray();
    }

    public static ImmutableArray<double> Along(this double f, ImmutableArray<double> a, ImmutableArray<double> b)
    {
        if (f.EQ(1.0)) return b;
        if (f.IsZero()) return a;
        return a.Zip(b, (c, d) => f.Along(c, d)).ToIArray();
    }

    public static EDir9 Horizontal(this EDir9 dir)
    {
        // The enum value is read as an index into a 3x3 grid stored row by row; value%3 is the
        // column, so column 0 gives W, column 2 gives E and the middle column gives Nil.
        switch ((int)dir % 3)
        {
            case 0: return EDir9.W;
            case 2: return EDir9.E;
            default: return EDir9.Nil;
        }
    }

    public static EDir9 Vertical(this EDir9 dir)
    {
        // value/3 is the row: row 0 gives N, row 2 gives S and the middle row gives Nil.
        switch ((int)dir / 3)
        {
            case 0: return EDir9.N;
            case 2: return EDir9.S;
            default: return EDir9.Nil;
        }
    }

    /// <summary>
    /// Mirrors the grid index through its center: 0 and 8 swap, 3 and 5 swap, and 4 maps to itself.
    /// </summary>
    public static EDir9 Opposite(this EDir9 dir) => (EDir9)(8 - (int)dir);

    /// <summary>
    /// horizontal=true swaps left and right; otherwise top and bottom are swapped. Any other value
    /// comes back unchanged.
    /// </summary>
    public static ECorner Flip(this ECorner cor, bool horizontal)
    {
        return cor switch
        {
            ECorner.BottomLeft => horizontal ? ECorner.BottomRight : ECorner.TopLeft,
            ECorner.BottomRight => horizontal ? ECorner.BottomLeft : ECorner.TopRight,
            ECorner.TopRight => horizontal ? ECorner.TopLeft : ECorner.BottomRight,
            ECorner.TopLeft => horizontal ? ECorner.TopRight : ECorner.BottomLeft,
            _ => cor
        };
    }

    /// <summary>
    /// Top corners get +1 in y and right corners +1 in x. Any other value gives the zero vector.
    /// </summary>
    public static Vector2 DirectionVector(this ECorner cor)
    {
        return cor switch
        {
            ECorner.BottomLeft => new Vector2(-1d, -1d),
            ECorner.BottomRight => new Vector2(1d, -1d),
            ECorner.TopLeft => new Vector2(-1d, 1d),
            ECorner.TopRight => new Vector2(1d, 1d),
            _ => Vector2.Zero
        };
    }

    /// <summary>
    /// Gives the diagonally opposite corner; other values come back unchanged.
    /// </summary>
    public static ECorner Opposite(this ECorner cor) =>
        cor switch
        {
            ECorner.BottomLeft => ECorner.TopRight,
            ECorner.TopRight => ECorner.BottomLeft,
            ECorner.BottomRight => ECorner.TopLeft,
            ECorner.TopLeft => ECorner.BottomRight,
            _ => cor
        };

    // Not to be used with gerber or .g and similar files because comments and special blobs like PickPlcace
    public static string ReadAllText(this Stream stm)
    {
        // A null stream gives null, unlike ReadAllLines, which gives an empty list.
        if (stm == null) return null;
        // Disposing the StreamReader also disposes stm, so the caller cannot use the stream
        // afterwards.
        using var rd = new StreamReader(stm);
        return rd.ReadToEnd();
    }

    public static List<string> ReadAllLines(this Stream stm)
    {
        var result = new List<string>();
        if (stm != null)
        {
            using var rd = new StreamReader(stm);
            while (true)
            {
                var line = rd.ReadLine();
                // ReadLine returns null only at end of stream; empty lines come back as "" and are
                // kept.
                if (line == null) break;
                result.Add(line);
            }
        }
        return result;
    }

    /// <summary>
    /// A null value counts as false.
    /// </summary>
    public static bool True(this bool? data) => data == true;


    public static void Clear<T>(this T[] array)
    {
        // A null array is ignored; otherwise every element is reset to default(T).
        if (array != null)
            Array.Clear(array, 0, array.Length);
    }

    private const double FEPS = 1e-6;

    /// <summary>
    /// The tolerance is absolute, so for large floats such as 1e7, where adjacent values are 1
    /// apart, this amounts to exact equality.
    /// </summary>
    public static bool EQ(this float a, float b) => Math.Abs(a - b) < FEPS;

    /// <summary>
    /// Returns false if both a and b are NaN.
    /// </summary>
    public static bool AnDiff(this float a, float b) => !(a.IsNaN() ? b.IsNaN() : a.EQ(b));

    public static bool EQ(this float a, float b, double delta) => Math.Abs(a - b) < delta;

    public static bool EQ(this double a, double b) => Math.Abs(a - b) < 1e-6;

    public static bool EQ(this double a, double b, double fThreshold) => Math.Abs(a - b) < fThreshold;

    /// <summary>
    /// Compares magnitudes only, so 2 and -2 count as equal.
    /// </summary>
    public static bool EQAbs(this double a, double b, double fThreshold)
    {
        return Math.Abs(Math.Abs(a) - Math.Abs(b)) < fThreshold;
    }

    /*
     * Same as c.ToList() but will pad result to at least nElems elements.
     */
    public static List<T> ToList<T>(this IEnumerable<T> collection, int nElemCount)
    {
        // Collections longer than nElemCount are kept whole; only shorter ones are padded with
        // default(T).
        var result = collection.ToList();
        while (result.Count < nElemCount) result.Add(default(T));
        return result;
    }
}
