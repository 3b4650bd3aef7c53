namespace Flux;

/// <summary>
/// Ant Colony algorithm to optimise the shortest travel distance through a set of items
/// </summary>
public class AntColonySort(int cItems, ITSProblem manager)
{
    readonly int mcItems = cItems;
    readonly ITSProblem mManager = manager;
    readonly float[] mDists = BA.MakeArray(-1f, cItems*cItems);
    readonly byte[] mPheremones = BA.MakeArray<byte>(0, cItems * cItems);

    const int ANTS = 300;
    const int ITERATIONS = 30;

    /// <summary>
    /// Run the algoritm and get the sorted result indices
    /// </summary>
    public List<int> Sort(out double fTravelDistance)
    {
        Solution best = new() { Seq = null!, Travel = double.MaxValue };
        var results = new List<Solution>(ANTS);
        // The fixed seed makes the result the same for the same input.
        var rng = new Random(6);

        // Run the number of goes
        for (int iter = 0; iter < ITERATIONS; iter++)
        {
            results.Clear();

            // Get a set of ants running
            for (int iant = 0; iant < ANTS; iant++)
            {
                // Compute how much pheremone influences how the ant chooses to crawl
                double antMod = ((double)iant / 60);

                // Create a candidate sequence
                List<int> seq = Enumerable.Range(0, mcItems).ToList();
                for (int i = 1; i < mcItems; i++)
                {
                    int best_j = i;
                    double dist = double.MaxValue;
                    for (int j = i; j < mcItems; j++)
                    {
                        if (mManager.CanGoTo(seq[j]))
                        {
                            var d = GetDist(seq[i - 1], seq[j],  iant % 2 == 0);
                            // The very first ant runs without randomness. It is a plain greedy
                            // tour and acts as the baseline.
                            if (iant > 0 || iter > 0)
                                d *= antMod + rng.NextDouble();
                            if (d < dist)
                            {
                                dist = d;
                                best_j = j;
                            }
                        }
                    }

                    mManager.Visited(seq[best_j]);
                    if (i != best_j)
                    {
                        seq.Swap(i, best_j);
                    }
                }

                // Score how good this sequence is
                results.Add(new Solution()
                {
                    Seq = seq,
                    Travel = GetTotalTravelOfSequence(seq)
                });

                // Try again...
                for (int i = seq.Count - 1; i > 0; i--)
                {
                    // Index 0 stays visited. The first item is always fixed and the manager is
                    // never told to unvisit it.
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
                // Clearing every six iterations (after 5, 11, ...) lets the search leave a route
                // it has settled into.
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

    void DepositPheremone(int i,int j)
    {
        // Each deposit sets bit 5 (32). Evaporation halves the value every iteration, so recent
        // use weighs more. The highest value, 63, cuts a distance by about 40%.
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
        // -1 marks a distance not yet computed. The cache is filled lazily from DistBetween.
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
        total += mManager.EndDistFrom(seq[seq.Count-1]);
        return total;
    }

    struct Solution
    {
        public List<int> Seq;
        public double Travel;
    }
}
