/*
 * Adapts a list of cut entities to ITSProblem so TSPSolver can order whole entities, with node 0
 * as the start point and node i as entity i-1. Each entity is entered at its first atom's start
 * and left at its last atom's end. Every node is always reachable, and visit marking does nothing.
 */
using System.Collections.Generic;

namespace Flux {
    /// This class implements ITSProblem such that it can optimize the order of cutting CutEntities. 
    public class CutEntitySorter : ITSProblem { // Used to sort cut entities for path optimization problem solution
        private List<CutEntity> mInput;
        private Point2         mStartPoint;
        private Point2         mEndPoint;

        public CutEntitySorter(List<CutEntity> ents, Point2 startPoint, Point2 endPoint) {
            mInput = ents;
            mStartPoint = startPoint;
            mEndPoint = endPoint;
        }

        public IEnumerable<CutEntity> Sort() {
            var sorter = new TSPSolver(this);
            return sorter.Sort(false, BandSorter.EFlags.none, true).Skip(1).Select(a => mInput[a - 1]);
        }

        #region ITSProblem implementation
        public Boolean CanGoTo(Int32 index) { return true; } // ah, a naked N! :-)
        public Int32 Count { get { return mInput.Count + 1; } }
        /// <summary>
        /// The cost runs from the previous entity's last atom end, or from the start point for node
        /// 0, to the next entity's first atom start.
        /// </summary>
        public Double DistBetween(Int32 a, Int32 b) { return CutLib.ServoDist(a == 0 ? mStartPoint : mInput[a - 1].LastAtom.End, mInput[b - 1].FirstAtom.Start); }
        public Double EndDistFrom(Int32 a) { return CutLib.ServoDist(a == 0 ? mStartPoint : mInput[a - 1].LastAtom.End, mEndPoint); }
        public Point2f GetEndPoint(Int32 a) { return (Point2f) (a == 0 ? mStartPoint : mInput[a - 1].LastAtom.End);}
        /// <summary>
        /// A node's midpoint is the centre of the entity's bounding box.
        /// </summary>
        public Point2f GetMidPoint(Int32 a) { return a == 0 ? (Point2f) mStartPoint : mInput[a - 1].Entity.Bound.Midpoint;}
        public Point2f GetStartPoint(Int32 a) { return (Point2f) (a == 0 ? mStartPoint : mInput[a - 1].FirstAtom.Start);}
        public void Unvisit(Int32 a) { }
        public void Visited(Int32 a) { }
        #endregion
    } // CutEntitySorter
} // ns
