/*
 * Builds surfaces of revolution from the trim machine's swing profile at a given tilt. Profile X
 * becomes x and Y becomes z, and the points are stepped about the Z axis by a fixed angle. Each
 * step gives one band pairing every point with its rotated copy, and the bands go to
 * Mesh3.MakeFenceWall. The funnel mesh sweeps the whole circle, while a pie-slice mesh sweeps one
 * slice centred on a chosen rotation.
 */
using static Flux.MathNames;
namespace Flux
{
    internal class SorMeshBuilder
    {
        readonly Point2[] mPts;

        private SorMeshBuilder(IEnumerable<Point2> profilePts)
        {
            // Profile points go through EnsureMonotonicY with a 0.1 lift before any mesh is built.
            mPts = EnsureMonotonicY(profilePts, .1).ToArray();
        }

        public static Mesh3 CreateFunnelProximityMesh(TrimTech tech, double tilt, int slices = 8, int slicePanels = 4,
            Matrix3 xfm = null)
        {
            var profile = tech.TrimMachine.GetSwingSorProfile(tilt);
            var bld = new SorMeshBuilder(profile);
            // For example, 8 slices of 4 panels give 32 bands, each TAU/32 wide.
            var m = bld.CreateSorMesh(slices * slicePanels);
            return xfm != null ? m.Xform(xfm) : m;
        }

        public static Mesh3 CreatePiesliceMesh(TrimTech tech, double tilt, int sliceCount = 8, int slicePanels = 4,
            double rotation = 0)
        {
            var profile = tech.TrimMachine.GetSwingSorProfile(tilt);
            var bld = new SorMeshBuilder(profile);
            var sliceSpan = TAU / sliceCount;
            var pts = bld.mPts.Select(a => new Point3(a.X, 0, a.Y)).ToList();
            {
                // Starting half a slice back centres the slice on rotation. With 8 slices and
                // rotation 0, the four TAU/32 panels run from -TAU/16 to +TAU/16.
                var rot = Matrix3.Rotation(EAxis.Z, rotation - sliceSpan / 2);
                pts = pts.Select(a => a * rot).ToList();
            }

            var de = TAU / (sliceCount * slicePanels);
            var rot0 = Matrix3.Rotation(EAxis.Z, de);
            var seams = new List<List<Point3>>();
            for (var i = 0; i < slicePanels; ++i)
            {
                var pts2 = new List<Point3>();
                for (var j = 0; j < pts.Count; ++j)
                {
                    var a = pts[j];
                    pts2.Add(a);
                    a *= rot0;
                    pts2.Add(a);
                    // Writing the rotated point back makes the next panel start where this one
                    // ended.
                    pts[j] = a;
                }
                seams.Add(pts2);
            }
            
            return Mesh3.MakeFenceWall(seams);
        }

        public static IEnumerable<Mesh3> CreatePiesliceMeshes(TrimTech tech, double tilt, int sliceCount = 8,
            int slicePanels = 4)
        {
            var sliceSpan = TAU / sliceCount;
            for (var i = 0; i < sliceCount; ++i)
            {
                // Rotations 0, TAU/sliceCount, 2·TAU/sliceCount and so on place the slices edge to
                // edge around the full circle.
                var rot = i * sliceSpan;
                yield return CreatePiesliceMesh(tech, tilt, sliceCount, slicePanels, rot);
            }
        }

        private Mesh3 CreateSorMesh(int samples)
        {
            return Mesh3.MakeFenceWall(GetPanelLatitudeLines(mPts, samples));
        }

        private IEnumerable<List<Point3>> GetPanelLatitudeLines(IEnumerable<Point2> pts2, int samples)
        {
            var pts = pts2.Select(a => new Point3(a.X, 0, a.Y)).ToList();
            var rot = Matrix3.Rotation(EAxis.Z, TAU / samples);
            for (int _i = 0; _i < samples; _i++)
            {
                var line = new List<Point3>();
                for (var j = 0; j < pts.Count; ++j)
                {
                    var a = pts[j];
                    line.Add(a);
                    a *= rot;
                    line.Add(a);
                    pts[j] = a;
                }
                yield return line;
            }
        }

        /// <summary>
        /// A point whose Y equals, by EQ, the previous input point's Y is lifted by adjY. Because
        /// last keeps the input Y, heights 5, 5, 5 become 5, 5.1, 5.1.
        /// </summary>
        private static IEnumerable<Point2> EnsureMonotonicY(IEnumerable<Point2> pts, double adjY)
        {
            var last = double.MinValue;
            foreach (var a in pts)
            {
                if (a.Y.EQ(last))
                    yield return Geo.P2(a.X, last + adjY);
                else
                    yield return a;
                last = a.Y;
            }
        }
    }
}
