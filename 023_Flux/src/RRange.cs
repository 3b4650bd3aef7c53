using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Flux
{
    /// <summary>
    /// - Represents an offset-range on a rolling (circular) axis
    /// - in the stride-Clone problem, this defines a region of which a fixed-position clone-stride should not fall in 
    /// - Since the rolling-range acts like a circle, an RRange is defined by a start-position [0..RollingLength] and its
    ///   length from the start-position to the end-position (i.e. [start+0 .. start+length])
    /// - Although the length of the RRange is relative to its start-point, the actual position of the RRange-ends need not
    ///   be restricted to the boud [0..RollingLength], a ctor and method [Shifted] are included to enable the moving of 
    ///   the span along the (hypothetical-circle's) arc
    /// </summary>
    internal readonly struct RRange
    {
        private const double Tolerance = 1e-6;

        public readonly double Start;
        public readonly double End;
        public readonly double RollingLength;

        /// <summary>
        /// Moves start back into [0, rollingLength) by one period while keeping Length; End may
        /// then pass RollingLength.
        /// </summary>
        public RRange(double start, double end, double rollingLength)
        {
            Debug.Assert(rollingLength >= (end - start), "RRange: Span length longer than rolling-length" /* not an issue, but it may point to unmatched param-range */);
            Debug.Assert(start <= end, $"RRange: Possibly inverted range (Start: {start}, End: {end}, Length: {end - start})" /* not an issue, but it may point to unmatched param-range */);

            if (start < 0)
            {
                start += rollingLength;
                end += rollingLength;
            }
            else if (start > rollingLength - RRange.Tolerance)
            {
                start -= rollingLength;
                end -= rollingLength;
                // Keeps float rounding from leaving a tiny nonzero start after wrapping.
                if (start.IsZero())
                {
                    start = 0;
                }
            }

            Debug.Assert(start >= 0 && start < rollingLength - RRange.Tolerance, "RRange: Normalization failed" /* issue */);

            (Start, End, RollingLength) = (start, end, rollingLength);
        }

        public RRange(double start, double rollingLength) : this(start, start + rollingLength, rollingLength) { }
        public RRange(double rollingLength) : this(0, rollingLength) { }

        public double Length => End - Start;

        public IEnumerable<double> RangeValues(double stride)
        {
            yield return Start;

            // Rounds up the count so no step exceeds stride, e.g. length 10, stride 3 gives 4
            // steps of 2.5.
            var numSteps = (int)((Length + stride - RRange.Tolerance) / stride);
            var tstep = Length / numSteps; // actual-stride

            for (int i = 1; i < numSteps; i++)
            {
                var val = Start + i * tstep;
                // Middle values are wrapped into the rolling range, but Start and End are returned
                // as stored.
                yield return (val + RollingLength) % RollingLength;
            }

            yield return End;
        }

        /// <summary>
        /// Remaining pieces of this range after removing each sub-range; empty if all is covered.
        /// </summary>
        public IEnumerable<RRange> Subtract(IEnumerable<RRange> subtractRanges)
        {
            List<RRange> spans = new() { this };

            subtractRanges.ForEach(a => Subtract(spans, a));

            return spans;
        }

        RRange Negated() // complement of the range within the rolling length
        {
            var endInRange = End < RollingLength;
            var start = endInRange ? End : End - RollingLength;        // the range's End is the negation's start ...
            var end = endInRange ? Start + RollingLength : Start;      // ... and its Start likewise the negation's end
            Debug.Assert(end - start == RollingLength - Length, "RRange: Negated failed");
            return new(start, end, RollingLength);
        }

        /// <summary>
        /// Goes backwards so removals and inserts at i do not move entries still to be visited.
        /// </summary>
        static void Subtract(List<RRange> spans, RRange sub)
        {
            var rollingLength = sub.RollingLength;
            if (sub.End > rollingLength + RRange.Tolerance)
                Subtract(spans, new RRange(0, sub.End - rollingLength, rollingLength));
            for (int i = spans.Count - 1; i >= 0; i--) // keep track if delete/replace-item is later
            {
                RRange curSpan = spans[i];

                Debug.Assert(curSpan.RollingLength.EQ(rollingLength), "RRRange.Subtract");

                // Only overlaps deeper than the tolerance count; a mere touch leaves the span as
                // it is.
                if (sub.Start + RRange.Tolerance <= curSpan.End && sub.End - RRange.Tolerance >= curSpan.Start)
                {
                    var subCoversStart = sub.Start < curSpan.Start + RRange.Tolerance;
                    var subCoversEnd = sub.End > curSpan.End - RRange.Tolerance;

                    if (subCoversStart && subCoversEnd)
                        spans.RemoveAt(i);
                    else if (subCoversStart)
                        spans[i] = new RRange(sub.End, curSpan.End, rollingLength);
                    else if (subCoversEnd)
                        spans[i] = new RRange(curSpan.Start, sub.Start, rollingLength);
                    else
                    {
                        // A sub inside the span splits it in two; the left part is inserted before
                        // the right.
                        spans[i] = new RRange(sub.End, curSpan.End, rollingLength);
                        spans.Insert(i, new RRange(curSpan.Start, sub.Start, rollingLength));
                    }
                }
            }

            // Removes slivers of zero length left over from cuts near the tolerance.
            spans.RemoveIf(a => a.Length.IsZero());
        }

        private RRange Shifted(double shift)
        {
            shift = shift % RollingLength;
            return new RRange(Start + shift, End + shift, RollingLength);
        }
    }
}
