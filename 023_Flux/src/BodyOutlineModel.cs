/*
 * Groups the trim regions of a body into body regions and outline regions and builds a BodyOutline
 * for each outline. Create picks the grouping from the trim counts. The constructors store the
 * body regions before building outlines, because each outline reads them back through this model.
 * ArrangeOutlines then moves the longest outline to the end of the list.
 */
namespace Flux
{
    internal class BodyOutlineModel
    {
        #region Public Methods

        /// <summary>
        /// Returns null when no rule applies. Example of the second rule: two regions with three
        /// trims each plus three regions with two trims; the two become body regions and the three
        /// become outline regions.
        /// </summary>
        internal static BodyOutlineModel? Create(IList<TrimRegion> regions, SurfacesInfo info)
        {
            if (regions.Count == 1)
                return new BodyOutlineModel(regions[0], info);

            var arr1v2Regions = regions.Where(a => (a.Trims.Count() != 2)).ToList();

            if (arr1v2Regions.Count == 2 &&
                arr1v2Regions[0].Trims.Count() == arr1v2Regions[1].Trims.Count())
            {
                var arr2v2Regions = regions.Where(a => (a.Trims.Count() == 2)).ToList();
                if (arr2v2Regions.Count == arr1v2Regions[0].Trims.Count())
                    return new BodyOutlineModel(arr1v2Regions, arr2v2Regions, info);
            }
            // Four two-trim regions are sorted by total trim length; appending the shortest makes
            // Skip(1).Take(2) the middle two as body regions and Skip(3) the longest plus the
            // shortest as outlines.
            if (regions.All(a => a.Trims.Count() == 2) &&
                regions.Count == 4)
            {
                var ordered = regions.OrderBy(a => a.ComputeTrimsLengthSum()).ToList();
                ordered.Add(ordered[0]);

                return new BodyOutlineModel(bodyRegions:ordered.Skip(1).Take(2), ordered.Skip(3), info);
            }
            return null;
        }

        #endregion

        #region Private Methods

        private BodyOutlineModel(IEnumerable<TrimRegion> bodyRegions, IEnumerable<TrimRegion> outlineRegions, SurfacesInfo info)
        {
            mBodyRegions = bodyRegions.ToList();
            mInfo = info;
            mBodyOutlines = outlineRegions.Select(a => new BodyOutline(body: this, outlineRegion: a, info)).ToList();
            ArrangeOutlines();
        }

        private BodyOutlineModel(TrimRegion bodyRegion, SurfacesInfo info)
        {
            mBodyRegions = new List<TrimRegion> { bodyRegion };
            mInfo = info;
            // One body region: each of its trims becomes a thin outline.
            mBodyOutlines = bodyRegion.Trims.Select(a => new BodyOutline(body: this, outlineLoop: a, info)).ToList();
            ArrangeOutlines();
        }

        /// <summary>
        /// Typically called to get the drilling trim or vice versa
        /// </summary>
        public IEnumerable<TrimRegion> OutlineRegions => mBodyOutlines.Where(a => a.CoreRegion is not null).Select(a => a.CoreRegion);
        public IEnumerable<BodyOutline> Outlines      => mBodyOutlines;
        /// <summary>
        /// Swaps roles: the wall regions become body regions and the former body regions become
        /// outlines.
        /// </summary>
        public BodyOutlineModel InvertedRegionType()  => new(OutlineRegions, BodyRegions, mInfo);
        
        private void ArrangeOutlines()
        {
            var maxLenLoopInx = -1;
            var maxLen = 0.0;
            // Determine the longest body outline against the body region
            for (int i = 0; i < mBodyOutlines.Count; i++)
            {
                // On a tie the earlier outline is kept because the comparison is strict; if every
                // length is 0, nothing moves.
                var outline_regions_len = mBodyOutlines[i].GetGCurves().Sum(a => TrimUtil.ApproxGCurveLength(a));
                if (outline_regions_len > maxLen)
                {
                    maxLen = outline_regions_len;
                    maxLenLoopInx = i;
                }
            }
            // Move the element to the end of the list (to match body region dir)
            if (maxLenLoopInx != -1 && maxLenLoopInx != mBodyOutlines.Count - 1)
            {
                // Adding before removing keeps maxLenLoopInx valid, since the copy is placed after
                // it.
                mBodyOutlines.Add(mBodyOutlines[maxLenLoopInx]);
                mBodyOutlines.RemoveAt(maxLenLoopInx);
            }
        }

        #endregion

        #region Private Fields

        private readonly List<TrimRegion>  mBodyRegions;
        private readonly List<BodyOutline> mBodyOutlines;
        private readonly SurfacesInfo      mInfo;

        #endregion

        #region Public Properties

        public IReadOnlyList<TrimRegion> BodyRegions => mBodyRegions;

        #endregion
    }
}
