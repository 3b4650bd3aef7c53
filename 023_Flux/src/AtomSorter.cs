/*
 * Adapts a list of cut atoms to ITSProblem so TSPSolver can order them. Node 0 is the start point
 * and node i is atom i-1, so every member that takes an index subtracts one and treats zero as a
 * special case. Start and end points are cached once at construction and read by the distance
 * methods during the search. Visited and Unvisit mark atoms done or undone as the solver walks the
 * nodes.
 */
using System.Collections.Generic;

namespace Flux {
    /// This class implements ITSProblem such that it can optimize the order of cutting CutAtoms.
    public class AtomSorter : ITSProblem {
        private readonly List<CutAtom> mAtoms;
        private readonly Int32       mcAtoms;
        private List<Point2f>        mStarts;
        private List<Point2f>        mEnds;
        private Point2f              mStartPoint;
        /// <summary>
        /// Null when the caller passes a nil end point, and EndDistFrom then counts the final leg
        /// as zero.
        /// </summary>
        private Point2f?             mEndPoint;
        private BandSorter.EFlags    mBeltFlags;

        public AtomSorter(IEnumerable<CutAtom> atoms, Point2 startPoint, Point2 endPoint, Sheaf.EBeltSortDir beltDir) {
            mAtoms = atoms.ToList();
            mcAtoms = mAtoms.Count;
            CacheStartEndPoints();
            SetStartPoint(startPoint);
            if(!endPoint.IsNil)
                mEndPoint = (Point2f) endPoint;
            // Any belt direction other than the three named ones maps to no band sort flags.
            if(beltDir == Sheaf.EBeltSortDir.XFirst)
                mBeltFlags = BandSorter.EFlags.sortinXFirst;
            else if(beltDir == Sheaf.EBeltSortDir.YFirst)
                mBeltFlags = BandSorter.EFlags.sortinYFirst;
            else if(beltDir == Sheaf.EBeltSortDir.Staggered)
                mBeltFlags = BandSorter.EFlags.staggeredSortin;
            else
                mBeltFlags = BandSorter.EFlags.none;
        }

        public IEnumerable<CutAtom> Sort(Boolean preferBandSort = false) {
            var s = new TSPSolver(this);
            // Skip(1) drops the leading node of the solver's order, and each remaining index is
            // shifted down by one back into mAtoms; with three atoms, indexes 1..3 map to
            // mAtoms[0..2].
            return s.Sort(preferBandSort, mBeltFlags, false).Skip(1).Select(a => mAtoms[a - 1]);
        }

        #region ITSProblem implementation
        public Boolean CanGoTo(Int32 index) {
            if(index == 0) return true;
            var atom = mAtoms[index - 1]; // -1 : offset for the start node
            return atom.Entity.CanGoTo(atom);
        }

        // This is the "NP" in NP-Complete. This eventually bonks to DistBetween as the search
        // progresses so that should be optimized where possible.
        public Double DistBetween(Int32 a, Int32 b) {
            if(a == 0)
                return CutLib.ServoDist(mStartPoint, mStarts[b - 1]);
            return ADistBetween(a - 1, b - 1);
        }

        public double EndDistFrom(int a) {
            return mEndPoint == null ? 0.0 : CutLib.ServoDist(mEnds[a - 1], mEndPoint.Value);
        }

        public Int32 Count { get { return mcAtoms + 1; } } // plus one for the start node

        public Point2f GetEndPoint(Int32 a) => a == 0 ? mStartPoint : mEnds[a - 1];
        public Point2f GetMidPoint(Int32 a) => a == 0 ? mStartPoint : mAtoms[a - 1].Midpoint;
        public Point2f GetStartPoint(Int32 a) => a == 0 ? mStartPoint : mStarts[a - 1];
        public void Unvisit(Int32 a) { if(a > 0) mAtoms[a - 1].Undone(); }
        public void Visited(Int32 a) { if(a > 0) mAtoms[a - 1].Done(); }
        #endregion

        private void CacheStartEndPoints() { // precompute to speed up DistBetween
            // An atom whose pierce point can move is entered and left at its midpoint, so its
            // start and end are the same point in both lists.
            mStarts = mAtoms.Select(a => a.CanMovePiercePoint ? a.Midpoint : (Point2f) a.Start).ToList();
            mEnds = mAtoms.Select(a => a.CanMovePiercePoint ? a.Midpoint : (Point2f) a.End).ToList();
        }

        private Double ADistBetween(Int32 aIndex, Int32 bIndex) { // this runs really super-fast per loop - it's crazy
            var dist = CutLib.ServoDist(mEnds[aIndex], mStarts[bIndex]);
            var prevAtom = mAtoms[aIndex];
            // A leg that leaves a route-around entity with a fixed pierce point and crosses that
            // entity's outline costs double, e.g. a servo distance of 10 becomes 20.
            if(prevAtom.Entity.RouteAround && !prevAtom.CanMovePiercePoint) {
                var prevPline = prevAtom.Entity.Pline;
                var end = (Point2) mEnds[aIndex];
                var start = (Point2) mStarts[bIndex];
                if(prevPline.HasIntersections(end, start, false))
                    dist *= 2.0;
            }
            return dist;
        }

        /// <summary>
        /// Only mStartPoint changes; the cached atom starts and ends stay as they were.
        /// </summary>
        public void SetStartPoint(Point2 startPoint) {
            mStartPoint = (Point2f) startPoint;
        }
    } // AtomSorter

} // ns
