using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;


namespace Geom
{
    [Guid("F8FC95F2-4577-439F-84F2-0C6C2A4D2BCC")]
    public class BridgeCutter : IBridgeCutter
    {
        private List<bool> mBridged = new List<bool>();  // did any gem use the nth pline of the plineset

        /// <summary>
        /// Sizes are in the outline's own units; xBlock and yBlock bound the union box of a merged
        /// piece.
        /// </summary>
        public void SetParameters(double xBlock, double yBlock, double fBridgeWidth,
                            double fBridgeLen, double fDistFromCorner)
        {
            mxBlock = xBlock;
            myBlock = yBlock;
            mfLength = fBridgeLen;
            mfWidth = fBridgeWidth;
            // A bridge must sit at least its own width from a corner, so the corner margin is
            // never smaller than the width.
            mfCorner = Math.Max(fDistFromCorner, mfWidth);
        }

        private Pline TryBridge(Pline p1, Pline p2)
        {
            if (p1 == null || p2 == null)
                return null;
            if (p1.Open || p2.Open)
                return null;

            var rect1 = p1.Bound;
            var rect2 = p2.Bound;
            var new_rect = rect1.Union2(rect2);

            // is the by-x and by-y bound of the combined shape valid
            if (new_rect.Width > this.mxBlock || new_rect.Height > this.myBlock)
                return null;

            // are the shapes too far apart to make a bridge
            if (rect2.L > rect1.R + this.mfLength || rect2.R < rect1.L - this.mfLength)
                return null;

            if (rect2.B > rect1.T + this.mfLength || rect2.T < rect1.B - this.mfLength)
                return null;

            // if they are apart in both directions, no straight bridge can join them
            if (rect2.L > rect1.R || rect2.R < rect1.L)
            {
                if (rect2.B > rect1.T || rect2.T < rect1.B)
                    return null;
            }

            // polyline 1 segment 
            int imin1 = 0;

            // polyline 2 segment
            int imin2 = 0;

            // distance between the segment end points or their mid points
            double fDistMin = Double.MaxValue;

            // parameter values for at which we want to attach the bridge
            double fPar1 = 0;
            double fPar2 = 0;
            for (int i = 0; i < p1.Count; ++i)
            {
                var seg1 = p1.GetEdge(i);

                double fLen = seg1.Length;
                // An edge shorter than two corner margins has no point far enough from both
                // corners to carry a bridge.
                if (fLen < 2 * mfCorner)
                    continue;

                // Tries the edge midpoint and the two points exactly mfCorner from each end; on a
                // 20-long edge with mfCorner 3 these are 0.5, 0.15 and 0.85.
                var cmp = new double[] { 0.5, mfCorner / fLen, 1 - mfCorner / fLen };
                foreach (double f1 in cmp)
                {
                    var pt1 = seg1.GetPointAt(f1);
                    double fParam2;
                    var pt2 = p2.GetClosestPoint(pt1, out fParam2);

                    double dist = pt1.DistTo(pt2);
                    // Requiring a gain of more than EPSILON keeps the first of nearly equal
                    // candidates instead of letting rounding noise replace it.
                    if (dist > fDistMin - Const.EPSILON)
                        continue;

                    // A closest-point parameter equal to Count lies at the closing vertex;
                    // stepping back keeps the truncation below on the last real edge.
                    if (Util.Equal(fParam2, p2.Count))
                        fParam2 -= Const.EPSILON;

                    int iEdge2 = (int)fParam2;
                    var seg2 = p2.GetEdge(iEdge2);
                    fParam2 -= (double)iEdge2;
                    if (seg2.Length < 2 * mfCorner)
                        continue;

                    // Moves the match on p2 away from its corners by the same margin used on p1,
                    // which can lengthen the distance, so it is measured again.
                    Util.Clamp(ref fParam2, mfCorner / seg2.Length, 1 - mfCorner / seg2.Length);
                            pt2 = seg2.GetPointAt(fParam2);

                    dist = pt1.DistTo(pt2);
                    if (dist > fDistMin - Const.EPSILON)
                        continue;

                    fDistMin = dist;

                    fPar1 = (double)i + f1;
                    fPar2 = (double)iEdge2 + fParam2;
                }
            }

            // fDistMin stays MaxValue when no edge is long enough, so this also rejects outlines
            // with no usable edges.
            if (fDistMin > mfLength)
                return null;
            
            // cut contour at these two points
            var seg11 = p1.GetEdge((int)fPar1);
            // Converts half the bridge width into edge-parameter units: a 2-wide bridge on a
            // 40-long edge gives 1/40 = 0.025 on each side of the attach point.
            double fHalfBridgeSegParam = mfWidth / (2.0 * seg11.Length);
            double d1 = fPar1 + fHalfBridgeSegParam;
            // Adding Count wraps the end parameter past the start, so the slice goes the long way
            // round the closed outline and leaves out only the gap for the bridge.
            double d2 = fPar1 - fHalfBridgeSegParam + p1.Count;
            var q1 = p1.Slice(d1, d2);

            var seg22 = p2.GetEdge((int)fPar2);
            fHalfBridgeSegParam = mfWidth / (2.0 * seg22.Length);
            d1 = fPar2 + fHalfBridgeSegParam;
            d2 = fPar2 - fHalfBridgeSegParam + p2.Count;
            var q2 = p2.Slice(d1, d2);

            // Joining the two open slices end to end yields one outline whose two bridge strips
            // are the straight runs between the slice ends.
            q1.Append(q2);
            q1.Open = false;
            return q1;
        }

        const bool PRESORT_PLINES = true;
        public IPlineSet Process(IPlineSet input)
        {
            var unbridged = new List<Pline>();
            var bridged = new List<Pline>();
            for (int i = 0; i < input.Count; ++i)
            {
                var p = (Pline)input.GetPline(i);
                // Tag keeps the index in the input so IsBridged can be answered after sorting and
                // merging.
                p.Tag = i;
                unbridged.Add(p);
            }
            // Sorting by the lower-left corner makes neighbours tend to be tried together.
            if (PRESORT_PLINES)
                unbridged = unbridged
                            .OrderBy(a => a.Bound.L + a.Bound.B)
                            .ToList();

            // First, try and process all of the plines in order
            for (int i = 0; i < input.Count; ++i)
            {
                bool bAdded = false;
                for (int j = 0; j < unbridged.Count; ++j)
                {
                    var p1 = unbridged[j];
                    if (p1 == null)
                        continue;

                    // look in already bridged
                    for (int k = 0; k < bridged.Count; ++k)
                    {
                        var p = TryBridge(p1, bridged[k]);
                        if (p != null)
                        {
                            bridged[k] = p;
                            // Merged entries are set to null rather than removed so indices j and
                            // k stay valid during the scan.
                            unbridged[j] = null;
                            p1 = null;
                            bAdded = true;
                            break;
                        }
                    }
                    if (p1 == null)
                        continue;

                    // look in already unbridged
                    for (int k = 0; k < j; ++k)
                    {
                        if (unbridged[k] == null)
                            continue;
                        var p = TryBridge(p1, unbridged[k]);
                        if (p != null)
                        {
                            bridged.Add(p);
                            unbridged[j] = null;
                            unbridged[k] = null;
                            bAdded = true;
                            break;
                        }
                    }
                }
                if (!bAdded)
                    break;
            }

            // finaly look to see if we can make bridges out of the plines made from
            // bridges
            for (int i = 1; i < bridged.Count; ++i)
            {
                for (int j = 0; j < i; ++j)
                {
                    var p = TryBridge(bridged[i], bridged[j]);
                    if (p != null)
                    {
                        // Appended results are reached later by the outer loop, letting merged
                        // pieces merge again.
                        bridged.Add(p);
                        bridged[i] = null;
                        bridged[j] = null;
                        break;
                    }
                }
            }

            // Every input counts as bridged unless it is still left in unbridged; outlines that
            // are never merged are not put in the output.
            mBridged.Clear();
            for (int i = 0; i < input.Count; ++i)
                mBridged.Add(true);
            for (int i = 0; i < unbridged.Count; ++i)
            {
                var p = unbridged[i];
                if (p != null)
                    mBridged[p.Tag] = false;
            }

            IPlineSet output = new PlineSet();
            foreach (var p in bridged)
                if (p != null)
                    output.AddPline(p);

            return output;
        }

        public bool IsBridged(int n)
        {
            // Indices outside the last Process call report false instead of throwing.
            return n < mBridged.Count && mBridged[n];
        }

        // maximum horizontal extent of a gem
        double mxBlock = 500;

        // maximum vertical extent of a gem
        double myBlock = 500;

        // width of the bridge band between gems
        double mfWidth = 1;

        // length of the bridge band in the direction ray from pline to pline
        double mfLength = 10;

        // specifies how far bridges can attach from the corner
        double mfCorner = 3;
    }
}
