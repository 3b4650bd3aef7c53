/*
 * Gives Bound2 a midpoint and a union that returns a new box spanning both inputs.
 */
namespace Flux;

public static class Bound2Extensions // not 'extensions' only because of conflicting Bound3
{
    public static Point2 MidPoint(this Bound2 b) => Geo.P2((b.XMin + b.XMax) / 2, (b.YMin + b.YMax) / 2);

    public static Bound2 Union(this Bound2 b, Bound2 b2)
    {
        double xmin = Math.Min(b.XMin, b2.XMin);
        double xmax = Math.Max(b.XMax, b2.XMax);
        double ymin = Math.Min(b.YMin, b2.YMin);
        double ymax = Math.Max(b.YMax, b2.YMax);
        // Example: (0,0)-(2,2) with (1,-1)-(3,1) gives xmin 0, ymin -1, xmax 3, ymax 2.
        return new Bound2(xmin, ymin, xmax, ymax);
    }
}
