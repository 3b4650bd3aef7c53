namespace Flux;

/// <summary>
/// Takes a collection of points and returns them in a sorted order based on optimising the encountered distances from their
/// positions to the next.  
/// </summary>
public class BandSorter
{
    [Flags]
    public enum EFlags
    {
        Default = 0,
        XFirst = 1 << 0,
        YFirst = 1 << 1,
        EndCorner = 1 << 2,
        ShortestDist = 1 << 3,
        Staggered = 1 << 4,
        // Names the belt sorters use
        Nil = Default, none = Default,
        sortinXFirst = XFirst, sortinYFirst = YFirst, staggeredSortin = Staggered,
        BeltXFirst = XFirst, BeltYFirst = YFirst, BeltStaggered = Staggered
    }

    #region Member vars

    int mBandsUsed;
    char mDirUsed;
    Point2f[] mPts;
    Point2f[] mPtsOrig;
    Func<int,int,double> mFnGetDistance;
    Item[] mItems; 
    Point2 mptCorner;
    Point2? mptSecondCorner;
    EFlags mFlags;
    int mcBands;
    float mBias;
    int[] maBandNo;
    int mBandNoLowLimit;
    const int MAX_BANDS = 256;

    #endregion

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="pts">Array of points to sort</param>
    public BandSorter(IList<Point2f> pts, Func<int,int,double>? fnGetDistBetween = null)
    {
        // Coordinates are rounded to three decimals on a private copy, so the caller's list is
        // never mirrored or biased by Sort.
        mPtsOrig = pts.Select(a => new Point2f(a.X.Round(3), a.Y.Round(3))).ToArray();

        mFnGetDistance = fnGetDistBetween;
    }

    /// <summary>
    /// Final number of bands used in last sort
    /// </summary>
    public int BandsUsed => mBandsUsed;

    /// <summary>
    /// Dimension of travel through points in last sort
    /// </summary>
    public char DirUsed => mDirUsed;

    /// <summary>
    /// Sorts the array into a band ordered sort with the given number of bands, or 0 to find optimal number.
    /// </summary>
    /// <param name="flags">Control Flags</param>
    /// <param name="cBands">Number of bands to use in sort.  Pass 0 for automatic optimal band calculation.</param>
    /// <param name="corner">Corner the sweep it begins at.</param>
    /// <param name="bias">How much the smaller dimension is bias'd +0.0 to 1.0</param>
    public IList<int> Sort(EFlags flags, int cBands, ECorner corner, double bias, ECorner? secondCorner=null)
    {
        // Sort out flags
        if ((flags & (EFlags.XFirst|EFlags.YFirst)) == 0)
        {
            // When neither axis is requested, both are tried and the shorter result wins.
            flags |= EFlags.XFirst | EFlags.YFirst;
        }

        // Save options
        mFlags = flags;
        // Zero means search for the best band count; anything above MAX_BANDS is capped at 256.
        mcBands = cBands.Clamp(0, MAX_BANDS);
        mBias = (float)bias;
        // Bias only makes sense when a single axis is swept; with both axes tried it is forced to
        // 1 so the two runs compare on equal scales.
        if ((flags&(EFlags.XFirst|EFlags.YFirst))==(EFlags.XFirst|EFlags.YFirst))
            mBias = 1;

        // Mirror points to get the corner we need
        float fx = 1, fy = 1;
        // Mirroring makes every corner look like BottomLeft, so the rest of the sorter only
        // handles one case. Each call mirrors a fresh copy of the original points, so an earlier
        // Sort on the same instance does not carry over.
        switch (corner)
        {
            case ECorner.BottomRight: fx = -1; break;
            case ECorner.TopLeft: fy = -1; break;
            case ECorner.TopRight: fx = fy = -1; break;
        }
        mPts = (Point2f[])mPtsOrig.Clone();
        for (int i = mPts.Length-1; i >=0; i--)
        {
            mPts[i] = new Point2f(mPts[i].X * fx, mPts[i].Y * fy);
        }

        // Get the corner point
        var bounds = new Bound2(mPts);
        mptCorner = bounds.GetCorner(ECorner.BottomLeft);

        // Optional second corner target
        mptSecondCorner = null;
        if (secondCorner != null)
        {
            var sec = secondCorner!.Value;
            // The second corner is mirrored the same way as the points, so it names the same
            // physical corner after the flip.
            if (fx == -1) sec = sec.Flip(true);
            if (fy == -1) sec = sec.Flip(false);
            mptSecondCorner = bounds.GetCorner(sec);
        }

        IList<int> indices;
        if ((flags & EFlags.ShortestDist) != 0)
        {
                indices = DoShortestDistSort();
        }
        else if ((flags & EFlags.Staggered) != 0)
        {
            indices = DoStaggeredSort();
        }
        else
        {
            indices = DoBandSort();
        }

        // EndCorner reverses the finished order, so the sweep ends at the chosen corner instead of
        // starting there.
        if ((flags & EFlags.EndCorner) != 0)
            indices.ReverseInPlace();

        return indices;
    }

    private int[] DoBandSort()
    {
        // No points?
        if (mPts.Length == 0)
            return BA.NoInts;

        // Create an array of items to sort
        mItems = new Item[mPts.Length];

        // Create a bloody great array of Y values
        var ysplit = new int[mPts.Length];

        // Other stuff
        var lstYSplit = new List<Band>();
        var lstYPts = new List<int>();
        var bestPtsIdx = new int[mPts.Length];
        // Starts at MaxValue so the first band count tried always becomes the best.
        double fDistTotalBest = double.MaxValue;
        var testPtsIdx = new int[mPts.Length];

        // Try x and y order
        for (var order = EFlags.XFirst; order <= EFlags.YFirst; order++)
        {
            // Cast to an enum, order++ runs from XFirst (1) to YFirst (2), so at most two passes
            // run.
            if ((mFlags & order) == 0)
                continue;

            // Y first?
            if (order == EFlags.YFirst)
            {
                // Mirror all the X and Ys
                for (int i = mPts.Length - 1; i >= 0; i--)
                {
                    // For the Y-first pass X and Y are swapped, so the band code can always cut on
                    // Y and sweep along X.
                    mPts[i] = new Point2f(mPts[i].Y, mPts[i].X);
                }

                // Mirror the corner point
                mptCorner = new Point2(mptCorner.Y, mptCorner.X);
                if (mptSecondCorner != null)
                    mptSecondCorner = new Point2(mptSecondCorner.Value.Y, mptSecondCorner.Value.X);
            }


            // Clear from previous run
            lstYSplit.Clear();

            // Get all the Y values
            for (int i = mPts.Length - 1; i >= 0; i--)
            {
                // Y is scaled by the bias before it is rounded to band rows, so a bias of 0.5
                // halves the spacing between bands.
                mPts[i] = new Point2f(mPts[i].X, mPts[i].Y * mBias);
                ysplit[i] = (int)(mPts[i].Y + 0.5);
            }

            // Bias the corner point as well
            mptCorner = mptCorner.WithY(mptCorner.Y * mBias);
            if (mptSecondCorner != null)
                mptSecondCorner = mptSecondCorner.Value.WithY(mptSecondCorner.Value.Y * mBias);

            // Sort the Y values
            Array.Sort(ysplit);

            // Get enough info to create the band numbers
            int yLowLimit = (int)(ysplit[0] - 0.5);
            int yHighLimit = (int)(ysplit.Final() + 0.5);

            mBandNoLowLimit = yLowLimit;
            // Covers every rounded Y from the lowest to the highest. For example, Y values 3..10
            // give 8 entries, indexed by y minus 3.
            maBandNo = new int[yHighLimit - yLowLimit + 1];

            // Build the item array
            for (int i = mPts.Length - 1; i >= 0; i--)
            {
                var item = new Item()
                {
                    Idx = i,
                    X = (int)(mPts[i].X + 0.5),
                    Y = (int)(mPts[i].Y + 0.5)
                };
                mItems[i] = item;
            }

            // Find the yvalue changes
            int yLast = ysplit[0];
            for (int i = 1; i < ysplit.Length; i++)
            {
                int y = ysplit[i];
                if (y != yLast)
                {
                    // Each gap between neighbouring distinct Y values becomes a candidate split at
                    // its midpoint. For example, rows 2 and 8 give DY 6 and YMid 5.
                    lstYSplit.Add(new Band()
                    {
                        DY = y - yLast,
                        YMid = (y + yLast) / 2
                    });
                }
                yLast = y;
            }

            // Sort by dy descending
            lstYSplit.Sort((a, b) => b.DY - a.DY);


            // Try from 1 to big number bands
            int limit = mcBands.Clamp(0, lstYSplit.Count);
            // Band counts are tried in order. Bands n use the n-1 widest gaps, so cutting at the
            // largest empty stretches comes first.
            for (int cBands = 1; cBands <= MAX_BANDS; cBands++)
            {
                // If a specific number of bands requested, then
                // don't keep going after we've done that number
                if (limit != 0 && limit != cBands)
                    continue;

                 // No more sensible band sets
                if (cBands > lstYSplit.Count + 1)
                    break;

                // Build the y splitters
                lstYPts.Clear();
                for (int i = 0; i < (cBands - 1); i++)
                {
                    lstYPts.Add(lstYSplit[i].YMid);
                }


                // Sort with n bands
                SortWithNBands(lstYPts, testPtsIdx);

                // How far's that?
                double fDistTotal;
                if (mFnGetDistance==null)
                {
                    fDistTotal = testPtsIdx.SelectPair((a, b) => ServoDist(mPts[a], mPts[b])).Sum();
                }
                else
                {
                    fDistTotal = testPtsIdx.SelectPair((a, b) => mFnGetDistance(a,b)).Sum();
                }
                // A fixed target corner adds the trip from the last point to it, so endings near
                // that corner score better.
                if (mptSecondCorner != null)
                {
                    fDistTotal += ServoDist(mPts[testPtsIdx[testPtsIdx.Length-1]], mptSecondCorner.Value);
                }

                // Figure the best result, but bias in favour of fewer bands
                double bestness = (100 - (double)(cBands - mBandsUsed) / (double)cBands) / 100.0;
                if (fDistTotal < fDistTotalBest * bestness)
                {
                    fDistTotalBest = fDistTotal;
                    Array.Copy(testPtsIdx, bestPtsIdx, testPtsIdx.Length);
                    mDirUsed = order == EFlags.XFirst ? 'X' : 'Y';

                    mBandsUsed = cBands;
                }
            }

            // Do buggery to things back to how they were before
            if (order == EFlags.XFirst && (mFlags & EFlags.YFirst) != 0)
            {
                for (int i = mPts.Length - 1; i >= 0; i--)
                {
                    mPts[i] = new Point2f(mPts[i].X, mPts[i].Y / mBias);
                }

                mptCorner = mptCorner.WithY(mptCorner.Y / mBias);
                if (mptSecondCorner != null)
                    mptSecondCorner = mptSecondCorner.Value.WithY(mptSecondCorner.Value.Y / mBias);
            }
        }

        // Return the array
        return bestPtsIdx;
    }

    /// <summary>
    /// Sort the points by shortest distance from the corner to nearest
    /// unused point forward using a slow N^2 algorithm.
    /// </summary>
    private List<int> DoShortestDistSort()
    {
        int cPts = mPts.Length;
        var ret = new List<int>(cPts);

        bool[] bUsed = new bool[cPts];

        // Greedy nearest-neighbour starting from the sweep corner. Squared distance is enough for
        // comparison. Ties go to the lowest index.
        Point2f pt = mptCorner;
        for (int i = 0; i < cPts; i++)
        {
            double dist = double.MaxValue;
            int idx = 0;

            for (int j = 0; j < cPts; j++)
            {
                if (!bUsed[j])
                {
                    double d1 = pt.DistToSq(mPts[j]);
                    if (d1 < dist)
                    {
                        dist = d1;
                        idx = j;
                    }
                }
            }

            ret.Add(idx);
            bUsed[idx] = true;
            pt = mPts[idx];
        }
        return ret;
    }

    private List<int> DoStaggeredSort()
    {
        int cPts = mPts.Length;
        // With fewer than three points the order has no effect, so they are returned as given.
        if (cPts < 3)
            return Enumerable.Range(0, cPts).ToList();

        var ret = new List<int>(cPts);
        bool[] bUsed = new bool[cPts];

        // Find closest point to start
        double dist = double.MaxValue;
        int any = 0;
        for (int i = 0; i < cPts; i++)
        {
            var d1 = mptCorner.DistToSq(mPts[i]);
            if (d1 < dist)
            {
                dist = d1;
                any = i;
            }
        }

        // First guy is fixed
        ret.Add(any);
        bUsed[any] = true;

        // Calc the others
        for (int j = 0; j < (cPts - 1); j++)
        {
            dist = double.MinValue;
            for (int i = 0; i < cPts; i++)
            {
                if (!bUsed[i])
                {
                    var d1 = double.MaxValue;
                    // Staggered order picks the unused point farthest from the recent path. The
                    // last 17 points each count, with older ones weighted by sqrt(age), so a point
                    // two steps back counts 1.41 times its distance.
                    for (int n = 1, nLast = Math.Min(18, ret.Count+1); n < nLast; n++)
                    {
                        var distNew = mPts[ret[ret.Count-n]].DistTo(mPts[i]) * Math.Sqrt(n);
                        d1 = Math.Min(d1, distNew);
                    }
                    if (d1 > dist)
                    {
                        dist = d1;
                        any = i;
                    }
                }
            }

            ret.Add(any);
            bUsed[any] = true;
        }

        return ret;
    }

    /// <summary>
    /// Sorts the points array with the given number of via points.
    /// </summary>
    /// <param name="ysplit">Location of the Y split boundaries</param>
    /// <param name="result">Receives the sorted point indices</param>
    private void SortWithNBands(List<int> ysplit, int[] result)
    {
        ysplit.Sort();
        for (int i = 0; i < ysplit.Count; i++)
        {
            // Rows from each split up to the next split get band i+1. Rows below the first split
            // stay 0 because the array is fresh for each pass.
            int yLow = ysplit[i] - mBandNoLowLimit;
            int yHigh = maBandNo.Length;
            if (i < ysplit.Count - 1)
                yHigh = ysplit[i + 1] - mBandNoLowLimit;

            for (int y = yLow; y < yHigh; y++)
            {
                maBandNo[y] = i + 1;
            }
        }


        for (int i = mPts.Length - 1; i >= 0; i--)
        {
            var y = mItems[i].Y;
            mItems[i].NBand = maBandNo[y - mBandNoLowLimit];
        }


        // Sort the array
        Array.Sort(mItems, CompareByBand.It);


        // The corner is taken as the previous row only for the first band. Later bands use the Y
        // of the item just before them.
        int yLast = (int)mptCorner.Y;
        int j0 = 0;
        for (int i = 1, j1 = mItems.Length; i <= j1; i++)
        {
            if (i == j1 || CompareByBand.It.Compare(mItems[i], mItems[j0]) != 0)
            {
                // Minimum sort required?
                if (i > j0 + 1)
                {
                    int ysmax = int.MinValue, ysmin = int.MaxValue;
                    for (int j = j0; j < i; j++)
                    {
                        var y = mItems[j].Y;
                        if (y < ysmin)
                            ysmin = y;
                        if (y > ysmax)
                            ysmax = y;
                    }

                    if (j0 > 0)
                        yLast = mItems[j0 - 1].Y;

                    // Items in the same band and within FUDGE of the same X are sorted up or down
                    // in Y, whichever starts nearer the previous item.
                    if (yLast < (ysmax + ysmin) / 2)
                    {
                        Array.Sort(mItems, j0, i - j0, CompareYAscending.It);
                    }
                    else
                    {
                        Array.Sort(mItems, j0, i - j0, CompareYDescending.It);
                    }
                }
                j0 = i;
            }
        }

        for (int i = 0; i < result.Length; i++)
        {
            result[i] = mItems[i].Idx;
        }
    }

    /// <summary>
    /// How long does it take a servo to travel from a to b?
    /// </summary>
    /// <param name="a">Start point</param>
    /// <param name="b">End point</param>
    /// <returns>Total servo travel distance</returns>
    static double ServoDist(Point2f a, Point2f b)
    {
        // Travel time is the larger of dx and dy, the Chebyshev distance, which fits axes that
        // move at the same time.
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;

        if (dx < 0)
            dx = -dx;
        if (dy < 0)
            dy = -dy;
        return dx > dy ? dx : dy;
    }


    /// <summary>
    /// Band comparer
    /// </summary>
    class CompareByBand : IComparer<Item>
    {
        public static CompareByBand It = new();

        const int FUDGE = 3;

        public int Compare(Item a, Item b)
        {
            // First sort by yband
            int c = a.NBand - b.NBand;
            if (c != 0)
                return c;

            // Less than a bit away on the x-component sort by band
            c = a.X - b.X;
            // Odd bands run X descending and even bands ascending, so the sweep goes back and
            // forth.
            if ((a.NBand & 1) != 0)
                c = -c;
            // Items closer than 3 in X count as equal, so they form a column that is then ordered
            // by Y.
            if (-FUDGE < c && c < FUDGE)
                c = 0;

            return c;
        }
    }

    /// <summary>
    /// Give different coordinates sort by their y component
    /// </summary>
    class CompareYAscending : IComparer<Item>
    {
        public static CompareYAscending It = new();
        public int Compare(Item a, Item b)
        {
            return a.Y - b.Y;
        }
    }
    class CompareYDescending : IComparer<Item>
    {
        public static CompareYDescending It = new();
        public int Compare(Item a, Item b)
        {
            return b.Y - a.Y;
        }
    }

    struct Band
    {
        public int DY;
        public int YMid;
    }

    struct Item
    {
        public int Idx;
        public int X;
        public int Y;
        public int NBand;
    }

}
