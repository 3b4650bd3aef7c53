/*
 * Maps an offset along a chain of consecutive ranges to the index of the range that holds it, plus
 * that range's start and end offsets. Cumulative end offsets are built on first use. A sentinel
 * slot sits just below zero, and the last end is pushed out by a small fuzz, so offsets of exactly
 * 0 or the total length still land in the first or last range. Lookup is a binary search over
 * these offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace Flux
{
    internal class RangeBlockSearch
    {
        const double OffsetFuzzFactor = 1e-6;

        double[] _Offsets;

        public RangeBlockSearch(IEnumerable<double> rangeLengths)
        {
            RangeLengths = rangeLengths.ToList();
        }

        /// <summary>
        /// Removes the fuzz added to the last end, so this equals the plain sum of the lengths.
        /// </summary>
        public double TotalLength => EndOffsets.Last() - OffsetFuzzFactor;
        public IReadOnlyList<double> RangeLengths { get; }

        /// <summary>
        /// Searches the pairs [EndOffsets[mid-1], EndOffsets[mid]], with mid starting at 1 because
        /// slot 0 is the sentinel; the reported bounds have the fuzz taken off. For lengths {2, 3}
        /// the ends are {-1e-6, 2, 5+1e-6}: offset 3 returns (1, 2, 5). Offset exactly 2 returns
        /// (0, 0, 2), because a shared boundary resolves to the lower range.
        /// </summary>
        public (int idx, double start, double end) GetBlockInfo(double offset)
        {
            var lo = 1;
            var hi = EndOffsets.Count() - 1;

            while (lo <= hi)
            {
                var mid = (lo + hi) / 2;
                var midVal = EndOffsets[mid];

                if (offset > midVal)
                    lo = mid + 1;
                else if (offset < EndOffsets[mid - 1])
                    hi = mid - 1;
                else
                {
                    var prevEndOffset = EndOffsets[mid - 1];

                    if (mid - 1 == 0)
                        prevEndOffset += OffsetFuzzFactor;

                    var endOffset = midVal;

                    if (mid == EndOffsets.Length - 1) // is last item in block-range?
                        endOffset -= OffsetFuzzFactor;

                    Debug.Assert(prevEndOffset < offset + OffsetFuzzFactor && endOffset > offset - OffsetFuzzFactor, "Dev: RangeBlockSearch.GetBlockInfo");

                    return (mid - 1, prevEndOffset, endOffset);
                }
            }
            // Reached for offsets outside [-fuzz, total+fuzz], and for an empty list of lengths,
            // where hi starts below lo.
            throw new IndexOutOfRangeException($"Internal: {nameof(RangeBlockSearch)}.{nameof(GetBlockInfo)} - range not found");
        }


        double[] EndOffsets
        {
            get
            {
                if (_Offsets == null)
                {
                    _Offsets = new double[RangeLengths.Count + 1]; // besides the obvious reason to extend length by one, senitels simplify offset-range search at beg/end

                    _Offsets[0] = -OffsetFuzzFactor;
                    var offset = 0.0;
                    for (int i = 0; i < RangeLengths.Count; i++)
                    {
                        _Offsets[1 + i] = offset += RangeLengths[i];
                    }

                    _Offsets[^1] += OffsetFuzzFactor; // last offset fuzzed-out to make float-comparisions with this point clear
                }
                return _Offsets;
            }
        }
    }
}
