/*
 * Describes one outline of a body: either a wall region with two trim loops, each paired with a
 * loop on one of the owning model's two body regions, or a single trim loop of a thin part. Every
 * query first resolves which loop to read through GetTrimLoop. It then samples that loop's curves
 * and evaluates the surface found by each curve's edge to build stances (a point plus a normal),
 * optionally transformed. For a thin part both faces share one loop, so the other face is
 * expressed by negating normals. Shape kind and frustum height are computed on first use and
 * cached.
 */
using System.Diagnostics;

namespace Flux
{
    internal class BodyOutline
    {
        #region Public Methods

        /// <summary>
        /// Wall-region form: GetTrimLoop maps each face to the paired loop on the model's body
        /// regions, so the model must already hold its body regions when these outlines are
        /// queried.
        /// </summary>
        public BodyOutline(BodyOutlineModel body, TrimRegion outlineRegion, SurfacesInfo info)
        {
            mBodyModel = body;
            mOutlineRegion = outlineRegion;
            mInfo = info;
        }

        /// <summary>
        /// Thin-part form: mOutlineRegion stays null, so CoreRegion returns null and IsThin is
        /// true.
        /// </summary>
        public BodyOutline(BodyOutlineModel body, TrimLoop outlineLoop, SurfacesInfo info)
        {
            mBodyModel = body;
            mInfo = info;
            mTrimLoop = outlineLoop;
        }

        /// <summary>
        /// Yields, for each curve of the chosen loop, its sampled stances and a line flag. Each
        /// sample's second value is the curve's index plus the sample's own parameter, so a sample
        /// at 0.5 on the third curve is tagged 2.5. The same list instance is cleared and refilled
        /// for each curve, so a caller must read or copy it before advancing the enumeration.
        /// </summary>
        public IEnumerable<(IList<(Stance, double)>, bool?)> GetSegInfo2(bool otherFace, double tolerance)
        {
            var trimLoop = GetTrimLoop(otherFace);
            bool invertStance = IsThin && otherFace;
            var stanceInfos = new List<(Stance, double)>();
            int startLie = 0;
            foreach (var gc in trimLoop.GCurves)
            {
                stanceInfos.Clear();
                foreach (var split_info in TrimUtil.GCurveDiscretizationInfos(gc, tolerance))
                {
                    var surface = mInfo.SurfaceByEdge(gc.EdgeId);
                    var uv = surface.GetUV(split_info.Item1);
                    var norm = surface.EvalNormal(uv.X, uv.Y);
                    if (invertStance)
                        norm = -norm;
                    stanceInfos.Add((new Stance(split_info.Item1, norm), startLie + split_info.Item2));
                }
                // A curve reported as both line and arc counts as a line; a curve that is neither
                // leaves the flag null.
                bool? isLine = null;
                if (gc.IsLine)
                    isLine = true;
                else if (gc.IsArc)
                    isLine = false;
                yield return (stanceInfos, isLine);
                startLie++;
            }
        }

        public (Stance, Stance) GetSegEndStances(bool otherFace, int segIdx, Matrix3 xfm)
        {
            var trimLoop = GetTrimLoop(otherFace);
            bool invertStance = IsThin && otherFace;
            var gc = trimLoop.GCurves[segIdx];
            var surface = mInfo.SurfaceByEdge(gc.EdgeId);
            var spt = gc.Start;
            var ept = gc.End;
            // Normals are taken at the curve's own endpoints on the surface of its edge, before
            // the transform is applied to point and normal together.
            var sn = GetSurfaceNormal(surface, spt, invertStance);
            var en = GetSurfaceNormal(surface, ept, invertStance);
            return (new Stance(spt, sn).Transformed(xfm),
                    new Stance(ept, en).Transformed(xfm));
        }

        public IEnumerable<(Stance, double)> GetSegStanceSamples(bool otherFace, int segIdx, double tolerance, Matrix3 xfm)
        {
            var trimLoop = GetTrimLoop(otherFace);
            bool invertStance = IsThin && otherFace;
            var gc = trimLoop.GCurves[segIdx];
            var surface = mInfo.SurfaceByEdge(gc.EdgeId);
            // The sample parameter is scaled by this approximate length, so a parameter of 0.25 on
            // a 40-unit curve is reported as 10.
            var curveLength = TrimUtil.ApproxGCurveLength(gc);
            foreach (var split_info in TrimUtil.GCurveDiscretizationInfos(gc, tolerance))
            {
                var norm = GetSurfaceNormal(surface, split_info.Item1, invertStance);
                yield return (new Stance(split_info.Item1, norm).Transformed(xfm), split_info.Item2 * curveLength); 
            }
        }

        public IReadOnlyList<Curve3> GetGCurves(bool otherFace = false) => GetTrimLoop(otherFace).GCurves;

        public ShapeId FrustumShape
        {
            get
            {
                if (_shapeId is not null)
                    return (ShapeId)_shapeId;
                _shapeId = RecognizeFrustumShape();
                return (ShapeId)_shapeId;
            }
        }

        /// <summary>
        /// Returns the default descriptor when the two loops are not similar; otherwise the thin
        /// loop's descriptor or that of the region's first trim.
        /// </summary>
        public StdShapeDesc3 ShapeDesc => (FrustumShape == ShapeId.None)? default : (mTrimLoop?.ShapeDesc ?? mOutlineRegion.Trims.First().ShapeDesc);

        public double FrustumHeight
        {
            get
            {
                // NaN marks "not computed"; when the shape is None the value stays NaN and is
                // returned as such. A thin part gets height 0, a wall region the distance between
                // its first and last trims' centers.
                if (_frustumHeight.IsNaN() && FrustumShape != ShapeId.None)
                {
                    // Frustum depth is defined as the distance between the cen points of its bounding circles
                    if (mTrimLoop is not null)
                        _frustumHeight = 0;
                    else
                        _frustumHeight = mOutlineRegion.Trims.First().ShapeDesc.Cen.DistTo(mOutlineRegion.Trims.Last().ShapeDesc.Cen);
                }
                return _frustumHeight;
            }
        }

        public bool IsThin => mTrimLoop is not null;

        public Stance GetStance(bool otherFace, int segIdx, Point3 pt)
        {
            var curves = GetTrimLoop(otherFace).GCurves;
            // Wraps the index, so an index equal to the curve count addresses the first curve.
            segIdx = segIdx % curves.Count;
            var gc = curves[segIdx];
            var surface = mInfo.SurfaceByEdge(gc.EdgeId);
            var uv = surface.GetUV(pt);
            var norm = surface.EvalNormal(uv.X, uv.Y);
            if (IsThin && otherFace)
                norm = -norm;
            return new Stance(pt, norm);
        }

        #endregion

        #region Private Methods

        private TrimLoop GetTrimLoop(bool otherFace = false)
        {
            if (mOutlineRegion is not null)
            {
                // Face false reads body region 1 and true reads body region 0; the loop returned
                // is the partner of this wall's trim that lies on that region. First throws if no
                // trim is paired with it.
                var cutFace = mBodyModel.BodyRegions[otherFace ? 0 : 1]; // otherFace means from mountFace view
                return mOutlineRegion.Trims.First(a => a.Pair.Region == cutFace).Pair;
            }
            // A thin outline has one loop, so both faces return it and only the sign of the normal
            // differs.
            return mTrimLoop;
        }

        private ShapeId RecognizeFrustumShape()
        {
            if (mTrimLoop is not null)
                return mTrimLoop.ShapeDesc.Id;

            // Expects exactly two trims; a shape is reported only when both descriptors are
            // similar, for example two circles of equal diameter, otherwise None.
            var items = mOutlineRegion.Trims.Select(a => a.ShapeDesc).ToList();
            Debug.Assert(items.Count == 2);
            if (!items[0].IsSimilar(items[1]))
                return ShapeId.None;
            return items[0].Id;
        }

        private static Vector3 GetSurfaceNormal(Surface surface, Point3 pt, bool inverted)
        {
            var uv = surface.GetUV(pt);
            var surfNorm = surface.EvalNormal(uv.X, uv.Y);
            if (!inverted)
                return surfNorm;
            return -surfNorm;
        }

        #endregion

        #region Private Fields

        private double _frustumHeight = double.NaN;
        private ShapeId? _shapeId;
        private readonly BodyOutlineModel mBodyModel;
        private readonly TrimRegion mOutlineRegion;
        private readonly TrimLoop   mTrimLoop;
        private readonly SurfacesInfo mInfo;

        #endregion

        #region Public Properties

        /// <summary>
        /// Returns null if this part is a thin part
        /// </summary>
        public TrimRegion CoreRegion => mOutlineRegion;

        #endregion
    }
}
