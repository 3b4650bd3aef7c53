namespace Flux;

/// <summary>
/// Ant Colony algorithm to optimise the shortest travel distance through a set of items
/// </summary>
/// <remarks>
/// This version first considers the pending items in the grid cells around the current position,
/// and only falls back to all pending items when none of those can be reached.
/// </remarks>
public class SpatialAntColonySort(int cItems, ITSProblem manager)
{
    readonly int mcItems = cItems;
    readonly ITSProblem mManager = manager;
    readonly float[] mDists = BA.MakeArray(-1f, cItems*cItems);
    readonly byte[] mPheremones = BA.MakeArray<byte>(0, cItems * cItems);

    const int ANTS = 300;
    const int ITERATIONS = 30;
    const int CELLDIV = 100;

    struct City
    {
        public bool Visited;
        public int NextUnvisitedCity;
        public int PrevUnvisitedCity;

        public City(int i)
        {
            Visited = false;
            NextUnvisitedCity = i + 1;
            PrevUnvisitedCity = i - 1;
        }
    }

    /// <summary>
    /// Run the algoritm and get the sorted result indices
    /// </summary>
    public List<int> Sort(out double fTravelDistance)
    {
        PrepareGrids();

        Solution best = new() { Seq = null!, Travel = double.MaxValue };
        var results = new List<Solution>(ANTS);
        var rng = new Random(6);
        var seq = new List<int>(mcItems);

        // Run the number of goes
        for (int iter = 0; iter < ITERATIONS; iter++)
        {
            results.Clear();

            // Get a set of ants running
            for (int iant = 0; iant < ANTS; iant++)
            {
                ResetCells();

                // Compute how much pheremone influences how the ant chooses to crawl
                double antMod = ((double)iant / 60);

                // Create a candidate sequence
                seq.Clear();

                var cities = Enumerable
                    .Range(0, mcItems)
                    .Select(x => new City(x))
                    .ToArray();

                while (seq.Count < mcItems)
                {
                    int best_j = -1;

                    if (seq.Count == 0)
                    {
                        // Every tour starts at item 0. Later items are picked from the end point
                        // of the last item.
                        best_j = 0;
                    }
                    else
                    {
                        int i = seq.Last();
                        double dist = double.MaxValue;

                        // First only the unvisited items in the 3x3 cells around the current end
                        // point are tried. The scan over all pending items runs only if none of
                        // those can be reached.
                        for (int pass = 0; pass < 2; pass++)
                        {
                            var targets = pass == 0 ? GetPendingProximates(i, cities) : GetPendingItems(cities);

                            foreach (int j in targets)
                            {
                                if (mManager.CanGoTo(j))
                                {
                                    var d = GetDist(i, j, iant % 2 == 0);
                                    if (iant > 0 || iter > 0)
                                        d *= antMod + rng.NextDouble();
                                    if (d < dist)
                                    {
                                        dist = d;
                                        best_j = j;
                                    }
                                }
                            }

                            if (best_j >= 0)
                                break;
                        }
                    }

                    seq.Add(best_j);
                    cities[best_j].Visited = true;
                    mManager.Visited(best_j);

                    // The unvisited items form a doubly linked list. Unlinking the chosen one lets
                    // GetPendingItems skip everything already visited.
                    var c = cities[best_j];
                    if (c.PrevUnvisitedCity >= 0)
                    {
                        cities[c.PrevUnvisitedCity].NextUnvisitedCity = c.NextUnvisitedCity;
                    }

                    if (c.NextUnvisitedCity < mcItems)
                    {
                        cities[c.NextUnvisitedCity].PrevUnvisitedCity = c.PrevUnvisitedCity;
                    }
                }

                // Score how good this sequence is
                results.Add(new Solution()
                {
                    Seq = seq.ToList(),
                    Travel = GetTotalTravelOfSequence(seq)
                });

                // Try again...
                for (int i = seq.Count - 1; i > 0; i--)
                {
                    mManager.Unvisit(seq[i]);
                }
            }

            // Evaporate pheremones
            EvaporatePheremone();

            // Sort the results
            results.Sort((a, b) => a.Travel < b.Travel ? -1 : (a.Travel > b.Travel ? 1 : 0));

            // For best three results, deposit pheremone
            foreach (var s in results.DistinctBy(a => a.Travel).Take(3))
            {
                s.Seq.ForEachPair((i1, i2) => DepositPheremone(i1, i2));
                if (s.Travel < best.Travel)
                    best = s;
            }

            // Periodically clear the pheremone cache to get
            // away from local optima.
            if (iter % 6 == 5)
            {
                ClearPheremone();
            }

        } // ITERATIONS

        fTravelDistance = best.Travel;
        return best.Seq;
    }

    void ClearPheremone()
    {
        for (int i = 0, last = mPheremones.Length; i < last; i++)
        {
            mPheremones[i] = 0;
        }
    }

    void DepositPheremone(int i, int j)
    {
        mPheremones[i * mcItems + j] |= 32;
    }

    void EvaporatePheremone()
    {
        for (int index = 0, last = mPheremones.Length; index < last; index++)
        {
            mPheremones[index] = (byte)(mPheremones[index] >> 1);
        }
    }

    double GetDist(int i, int j, bool iAppendPheremone)
    {
        // Get distance from chache
        int pos = i * mcItems + j;
        var d = mDists[pos];

        // Build if necessary
        if (d == -1)
        {
            mDists[pos] = d = (float)mManager.DistBetween(i, j);
        }

        // Allow how much pheremone to influence ant movement
        if (iAppendPheremone)
            return d * (1 - 0.0063 * mPheremones[pos]);
        else
            return d;
    }


    double GetTotalTravelOfSequence(List<int> seq)
    {
        double total = 0;
        for (int i = 1, c = seq.Count; i < c; i++)
        {
            total += GetDist(seq[i - 1], seq[i], false);
        }

        // We have to add the distance from end to finish too
        total += mManager.EndDistFrom(seq[seq.Count - 1]);
        return total;
    }

    Bound2 mBound;
    int mXDivs, mYDivs;
    double mColumnPitch;
    double mRowPitch;

    private void PrepareGrids()
    {
        // Get the overall bounds for all the items
        mBound = Bound2.Empty;
        foreach (int i in Enumerable.Range(0,mcItems))
        {
            mBound.Union(mManager.GetStartPoint(i));
            mBound.Union(mManager.GetEndPoint(i));
        }
        // The bounds are enlarged so points on the far edge still fall inside the last cell index.
        mBound = mBound.InflatedL(0.1);

        // There are at least 6 cells along the longer side, plus one per 100 items. The shorter
        // side is scaled by the aspect ratio, with at least 1 cell.
        int cells = Math.Max(mcItems/CELLDIV,6);
        if (mBound.Width > mBound.Height)
        {
            mXDivs = cells;
            mYDivs = (int)Math.Max(1, mXDivs * (mBound.Height / mBound.Width));
        }
        else
        {
            mYDivs = cells;
            mXDivs = (int)Math.Max(1, mYDivs * (mBound.Width / mBound.Height));
        }

        mColumnPitch = mBound.Width / mXDivs;
        mRowPitch = mBound.Height / mYDivs;
       
        // First value of every element is the number of visited items moved to the end of this list
        mGrid = new List<int>[mXDivs, mYDivs];
        for (int i = 0; i < mcItems; i++)
        {
            var st = mManager.GetStartPoint(i);
            int cx = (int)((st.X - mBound.XMin) / mColumnPitch);
            int cy = (int)((st.Y - mBound.YMin) / mRowPitch);

            var lst = mGrid[cx, cy];
            if (lst==null)
            {
                // Slot 0 of each cell list counts the visited items moved to its tail. Items are
                // grouped by start point, but lookups use the previous item's end point.
                lst = new List<int>() { 0 };
                mGrid[cx, cy] = lst;
            }

            lst.Add(i);
        }
    }

    List<int>[,] mGrid = null!;

    List<int>? GetCellItems(int column, int row)
    {
        if (column < 0 || column >= mXDivs || row < 0 || row >= mYDivs)
            return null;

        return mGrid[column, row];
    }

    IEnumerable<int> GetPendingProximates(int a, City[] items)
    {
        var pt = mManager.GetEndPoint(a);
        int column = (int)((pt.X - mBound.XMin) / mColumnPitch);
        int row = (int)((pt.Y - mBound.YMin) / mRowPitch);

        // For all the rows near to hand
        for (int destRow = row - 1; destRow <= row + 1; destRow++)
        {
            for (int destColumn = column - 1; destColumn <= column + 1; destColumn++)
            {
                var lst = GetCellItems(destColumn, destRow);
                if (lst == null)
                    continue;

                // Only the front part is scanned. Each scan moves at most one visited item to the
                // tail, so the scanned range shrinks a step at a time.
                int cUnvisited = lst.Count - lst[0];
                int toMove = -1;
                for (int i = 1; i < cUnvisited; i++)
                {
                    if (items[lst[i]].Visited)
                    {
                        toMove = i;
                    }
                    else
                    {
                        yield return lst[i];
                    }
                }

                // Swap the visited one to the end to keep unvisited at front
                if (toMove != -1)
                {
                    lst[0]++;
                    if (toMove != cUnvisited-1)
                    {
                        lst.Swap(toMove, cUnvisited - 1);
                    }
                }
            }
        }
    }

    IEnumerable<int> GetPendingItems(City[] items)
    {
        for (int k = 0; k < mcItems; k=items[k].NextUnvisitedCity)
        {
            if (items[k].Visited)
                continue;

            yield return k;
        }
    }

    private void ResetCells()
    {
        var grid = mGrid;
    
        foreach (var lst in grid)
        {
            // The visited counts are reset for each ant, since every tour starts with all items
            // pending.
            if (lst!=null)
                lst[0] = 0;
        }
    }

    struct Solution
    {
        public List<int> Seq;
        public double Travel;
    }
}
