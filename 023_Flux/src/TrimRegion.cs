namespace Flux
{
    /// <summary>
    /// A trim region consistes of a set of <see cref="Surface"/>s that all around connected at least at their trim loops.
    /// At least one of these loops is unpaired and marks the boundary of the region.
    /// Also all these surfaces do not have any "sharp" edges between them.
    /// </summary>
    internal class TrimRegion
    {
        private readonly Surface[] mSurfaces;
        private readonly List<TrimLoop> mLoops = new List<TrimLoop>();

        public TrimRegion(IEnumerable<Surface> regionSurfaces)
        {
            mSurfaces = regionSurfaces.ToArray();
        }

        /// <summary>
        /// Builds one region per surface group with its loops, then links loops whose edges pair
        /// up. Returns false only when developer checks find a one-way link.
        /// </summary>
        public static bool CreateConnectedRegions(List<List<Surface>> regions, List<List<List<Curve3>>> regionLoops, 
            out List<TrimRegion> createdRegions)
        {
            var crs = new List<TrimRegion>();

            // Form Regions, The Trim Loops are not yet connected to their pairs

            for (var i = 0; i < regions.Count; i++)
            {
                var cr = new TrimRegion(regions[i]);

                foreach (var edges in regionLoops[i])
                {
                    cr.AddTrimLoop(new TrimLoop(edges));
                }

                crs.Add(cr);
            }
            createdRegions = crs.ToList();

            // Collect all loops from all Regions

            var loops = crs.SelectMany(a => a.Trims).ToList();

            // Pair loops - This also removes pair duplication

            for (var i = 0; i < loops.Count; i++)
            {
                var loopA = loops[i];

                // Starting at j = i + 1 keeps a loop from being tested against itself; a match
                // removes the partner from the list.
                for (var j = i + 1; j < loops.Count; j++)
                {
                    var loopB = loops[j];

                    if (loopA.SetAsPair(loopB))
                    {
                        // The matched loop leaves the list so it is not paired again from its own
                        // turn.
                        loops.RemoveAt(j); // Remove Duplication
                        var ok = loopB.SetAsPair(loopA);

                        if (BA.DeveloperMC && !ok)
                        {
                            FX.Out(EOut.Warning, "Loop pair coupling fail");
                            return false;
                        }
                        break;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// True when the region has exactly two loops, as with a band between two outlines.
        /// </summary>
        public bool IsOutline => mLoops.Count == 2;

        public Surface[] GSurfaces => mSurfaces;

        public IEnumerable<TrimLoop> Trims => mLoops;

        internal void AddTrimLoop(TrimLoop loop)
        {
            mLoops.Add(loop);
            loop.SetRegion(this);
        }

        public double ComputeTrimsLengthSum()
        {
            return mLoops.Sum(a => QuickLoopPerimeter(a));
        }

        private double QuickLoopPerimeter(TrimLoop l) => l.GCurves.Sum(a => TrimUtil.ApproxGCurveLength(a));
    }
}
