/*
 * Represents one closed loop of trim edges, which can be linked to one owning region and one
 * partner loop on the opposite side of a shared boundary. Each link is set once, and the shape
 * description is recognized from the edges on first access and then cached.
 */
using System.Diagnostics;

namespace Flux
{
    internal class TrimLoop
    {
        private StdShapeDesc3? _stdShapeDesc3;

        private readonly Curve3[] mEdges;

        private TrimRegion mOwnerRegion;
        private TrimLoop mPairLoop;

        public TrimLoop(IList<Curve3> loopEdges)
        {
            mEdges = loopEdges.ToArray();
        }

        public IReadOnlyList<Curve3> GCurves => mEdges;

        public TrimLoop Pair => mPairLoop;

        public TrimRegion Region => mOwnerRegion;

        public StdShapeDesc3 ShapeDesc
        {
            get
            {
                if (_stdShapeDesc3.HasValue) // Lazy initialization
                {
                    return _stdShapeDesc3.Value;
                }

                
                // Recognition runs on the first access only. Later reads return the stored value
                // in _stdShapeDesc3.
                var desc = new ShapeRecognizer3(mEdges).Recognize();

                _stdShapeDesc3 = desc;
                return desc;
            }
        }

        /// <summary>
        /// Couples only in this direction; the other loop needs its own call. The loops match when
        /// the other loop's first edge has a PairId equal to the EdgeId of some edge here. On no
        /// match, returns false and leaves mPairLoop unchanged.
        /// </summary>
        public bool SetAsPair(TrimLoop loop)
        {
            // The assert checks that pairing happens at most once per loop, in debug builds only.
            Debug.Assert(mPairLoop == null, "Program Error: Trim loop already coupled");
            var id = loop.mEdges[0].PairId;

            var ok = mEdges.Any(a => a.EdgeId == id);
            if (ok)
            {
                mPairLoop = loop;
            }
            return ok;
        }

        public void SetRegion(TrimRegion region)
        {
            Debug.Assert(mOwnerRegion == null, "Program Error: Loop already has owner region");
            mOwnerRegion = region;
        }
    }
}
