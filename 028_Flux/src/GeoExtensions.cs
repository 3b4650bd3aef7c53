/*
 * Sorts spans by Min and folds together neighbours whose gap is at most mingap, measures a span
 * sequence through a DRange built from it, and converts Point2 to a System.Windows Point.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Flux
{
    public static class GeoExtensions
    {
        public static double Length(this IEnumerable<DRange> spans)
        {
            return new DRange(spans).Length;
        }


        public static List<DRange> Merge(this IEnumerable<DRange> seq, double mingap)
        {
            var spans = seq.OrderBy(a => a.Min).ToList();
            for (var i = spans.Count - 1; i >= 1; --i)
            {
                var span1 = spans[i - 1];
                var span2 = spans[i];
                // With mingap 1, [0,2] and [2.5,4] merge because 2 >= 1.5, while [0,2] and [4,5]
                // stay separate.
                if (span1.Max >= span2.Min - mingap)
                {
                    span1 += span2;
                    spans[i - 1] = span1;
                    spans.RemoveAt(i);
                    // Re-check the grown span against the next one before moving on.
                    if (i < spans.Count) ++i;
                }
            }
            return spans;
        }


        public static Point ToPoint(this Point2 pt)
        {
            return new Point(pt.X, pt.Y);
        }
    }
}
