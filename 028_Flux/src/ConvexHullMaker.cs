/*
 * Builds a 3D convex hull incrementally: the constructor shuffles the points and moves a
 * non-degenerate starting tetrahedron into the first four slots, and Process seeds a Polyhedron
 * with those four, feeds in each remaining point in array order, then compacts it.
 */
namespace Flux;

public class ConvexHullMaker
{
    public ConvexHullMaker(IEnumerable<Point3> pts)
    {
        mPts = pts.ToArray();
        // The fixed seed makes the shuffle, and so the hull's build order, the same on every run
        // for the same input.
        var rnd = new Random(3);
        int n = mPts.Length;

        for (int i = 0; i < n; i++) {
            int iRand = rnd.Next(n);
            (mPts[i], mPts[iRand]) = (mPts[iRand], mPts[i]);
        }

        for (int i = 2; i < n; i++) {
            if (!mPts[0].EQ(mPts[1]))
                break;
            (mPts[1], mPts[i]) = (mPts[i], mPts[1]);
        }
        for (int i = 3; i < n; i++) {
            if (!mPts[2].DistToLine(mPts[0], mPts[1]).IsZero())
                break;
            (mPts[2], mPts[i]) = (mPts[i], mPts[2]);
        }

        var plane1 = new PlaneDef(mPts[0], mPts[1], mPts[2]);
        for (int i = 3; i < n; i++) {
            (mPts[3], mPts[i]) = (mPts[i], mPts[3]);
            var dist = plane1.SignedDist(mPts[3]);
            if (!dist.IsZero()) {
                // A negative distance puts the fourth point behind the plane through the first
                // three; swapping points 1 and 2 reverses that plane's orientation.
                if (dist < 0)
                    (mPts[1], mPts[2]) = (mPts[2], mPts[1]);
                break;
            }
        }
    }
    public ConvexHullMaker(IEnumerable<Point3f> pts) : this(pts.Select(a => (Point3)a))
    {
    }

    public Polyhedron Process()
    {
        int n = mPts.Length;
        var polyhedron = new Polyhedron(mPts[0], mPts[1], mPts[2], mPts[3]);
        for (int i = 4; i < n; i++) {
            LastAdded = mPts[i];
            polyhedron.AddToHull(i, mPts[i]);
        }
        polyhedron.Compact();
        return polyhedron;
    }

    private Point3[] mPts;
    public Point3 LastAdded;
}
