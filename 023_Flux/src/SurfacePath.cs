namespace Flux
{
    /// <summary>
    /// Represents an abstractive trim path, it includes information about the path segments' 3d shape and their 
    /// accumulative distance along the path.
    /// </summary>
    public class SurfacePath
    {
        #region Public Methods

        internal SurfacePath(BodyOutline outline, Matrix3 assemblyXfm, bool otherSide = false)
        {
            mOutline = outline;
            AssemblyXfm = assemblyXfm;
            mOtherSide = otherSide;
        }

        public (int, int, int) GetContourSegsInfo()
        {
            int totalSegsCount = 0;
            int numArcCurves = 0;
            int numLines = 0;
            foreach (var gc in mOutline.GetGCurves(mOtherSide))
            {
                if (gc.IsArc && !gc.IsLine)
                    numArcCurves++;
                else if (gc.IsLine)
                    numLines++;
                totalSegsCount++;
            }
            return (totalSegsCount, numArcCurves, numLines);
        }

        /// <summary>
        /// This function returns whether the ENTIRE path is directed upwards or not
        /// </summary>
        public bool FacesUpwards(Matrix3 mountXfm)
        {
            // If the min normal angle is at least 135 degs, the entire path faces upwards.
            var xfm = AssemblyXfm * mountXfm;
            // Uses the smallest Z attitude over all samples taken with tolerance 1 as the worst
            // case.
            var minAngle = mOutline.GetSegInfo2(mOtherSide, 1).SelectMany(a => a.Item1).Select(a => a.Item1.Transformed(xfm)).Min(a => a.Attitude.Z);
            return minAngle >= TrimTech.Ang135;
        }

        /// <summary>
        /// Flatten out and get the "trim-point" info for this path.
        /// </summary>
        public IEnumerable<Point3> GetPathPoints(Matrix3 mountXfm)
        {
            var xfm = AssemblyXfm * mountXfm;
            foreach (var gcInfo in mOutline.GetSegInfo2(mOtherSide, 1))
            {
                // Drops the last sample of each curve because it repeats the next curve's first
                // point.
                foreach (var seg in gcInfo.Item1.Select(a => a.Item1.Transformed(xfm)).SkipLast(1))
                    yield return seg.Position;
            }
        }

        /// <summary>
        /// Should be called to create the other "transversal" of this trim path (the 
        /// inner side surface)
        /// </summary>
        public SurfacePath CreatePairedSurfPath() => new(mOutline, AssemblyXfm, otherSide: !mOtherSide);

        public (Stance, Stance) GetSegEndStances(int segIdx, Matrix3 mountXfm) => mOutline.GetSegEndStances(mOtherSide, segIdx, AssemblyXfm * mountXfm);

        public IEnumerable<(Stance, double)> GetSegStanceSamples(int segIdx, double tolerance, Matrix3 mountXfm) => mOutline.GetSegStanceSamples(mOtherSide, segIdx, tolerance, AssemblyXfm * mountXfm);

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns a collection of 3 tuples that is composed of: the source gcurve, the distance range along the entire path 
        /// and the source segment's index (0 .. N - 1)
        /// </summary>
        private IEnumerable<(Curve3, DRange, int)> GetSegInfos()
        {
            double offset = 0;
            var gcurves = mOutline.GetGCurves(mOtherSide).ToList();
            // The loop count comes from GCurves while the indexing uses the list copy; both read
            // the same loop.
            for (int segIdx = 0; segIdx < GCurves.Count(); segIdx++)
            {
                var gc = gcurves[segIdx];
                double length = TrimUtil.ApproxGCurveLength(gc);
                yield return (gc, new DRange(offset, offset + length), segIdx);
                // Ranges run end to end, e.g. lengths 3 and 5 give [0,3] and [3,8].
                offset += length;
            }
        }

        #endregion

        #region Private Fields

        private List<(Curve3, DRange, int)> _segInfos;
        private readonly BodyOutline mOutline;
        private readonly bool        mOtherSide;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the transformation matrix from the (traversal) assembly coordinate system to the part's coordinates.
        /// </summary>
        public Matrix3 AssemblyXfm { get; }

        public StdShapeDesc3 FrustumDesc   => mOutline.ShapeDesc;
        public double        FrustumDepth  => mOutline.FrustumHeight;
        public double        Length        => GCurves.Sum(a => TrimUtil.ApproxGCurveLength(a)); // Length in 3D
        /// <summary>
        /// Computed on first access and cached after that.
        /// </summary>
        public IEnumerable<(Curve3, DRange, int)> SegInfos => _segInfos ?? (_segInfos = GetSegInfos().ToList());
        public IEnumerable<Curve3>  GCurves => mOutline.GetGCurves(mOtherSide);

        #endregion
    }
}
