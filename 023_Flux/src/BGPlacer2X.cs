/*
 * Places the machine's back gauges along X in one shared set of positions used by every bend op.
 * Each op that needs gauges becomes a Data entry holding the X intervals where a gauge may touch
 * it. Entries sorted by left edge are split into contiguous lanes for as long as TrySplit finds a
 * split that raises GetScore. ComputeBGXPositions then hands gauges to lanes, widest lane first,
 * and AssignBGPos writes the X values into each op's gauges. DoPlace runs these steps in this
 * order, and each step relies on the Lane and LSpan values left by the step before.
 */
namespace Flux;

internal class BGPlacer2X
{
    BendTech mTech;

    List<Data> mData;
    BendMachine mMC;
    double mBGGap;
    double mBGWidth;
    BGPlacer mPlacer;

    public BGPlacer2X(BendTech tech)
    {
        mTech = tech;
        mMC = tech.BMachine;
        // Minimum spacing between neighbouring positions, taken as the first gauge's GapToNext
        // plus 1.
        mBGGap = mMC.Gauges[0].GapToNext + 1;
        // Used to inset the outermost positions of a lane from the lane's ends.
        mBGWidth = tech.BGSurfaces[0].OfType<FlatBGSurfDef>().MaxOrDefault(a => a.DX);
    }

    public void DoPlace()
    {
        SplitIntoLanes();
        var bgPos = ComputeBGXPositions();
        AssignBGPos(bgPos);
    }

    /// <summary>
    /// Converts the shared X positions into op-local X by subtracting the op's MappingPt.X. Gauge i
    /// of every op gets pos[i], so an op cannot have more gauges than there are positions.
    /// </summary>
    void AssignBGPos(double[] pos)
    {
        foreach (var BendOp in mTech.Ops)
        {
            var bgData = BendOp.Gauges;
            // Every gauge of an op is given the op's largest pullback Y, which levels the
            // pullbacks across that op.
            double bgZMax = bgData.MaxOrDefault(a => a.Pullback.Y);

            for (var index = 0; index < bgData.Length; index++)
            {
                var bg = bgData[index];
                var pb = Geo.V3(bg.Pullback.X, bgZMax, bg.Pullback.Z);
                bg.Set(Geo.V3(pos[index] - BendOp.MappingPt.X, bg.Vec.Y, bg.Vec.Z), -2, pb,
                    bg.IsEngaged, bg.IsTangent, bg.Poorness);
            }
        }
    }

    double[] ComputeBGXPositions()
    {
        List<int> lanesDone = [];
        int cBGs = mMC.BGCount;
        var cLane = LaneCount;
        List<double> res = [];
        while (cLane > 0)
        {
            // Lanes already served score lowest, so the widest remaining lane by LWidth is picked
            // next. A lane whose LSpan is empty also scores -1, so it is only picked after the
            // wider lanes.
            Data data = mData.MaxBy(a => lanesDone.Contains(a.Lane) ? double.NegativeInfinity : a.LWidth);
            // Example: with 4 gauges and 2 lanes, the first lane asks for 2 gauges. The last lane
            // then asks for everything left, which is 2 if the first lane received both of its
            // gauges.
            int benefit = cBGs > cLane ? 2 : 1;

            if (cLane == 1)
            {
                benefit = cBGs;
            }

            var poss = TryAllotBGs(data.Lane, benefit);

            // Every member of the lane records the same positions, so ToString and later steps see
            // the lane's choice.
            foreach (var item in mData.Where(d => d.Lane == data.Lane))
            {
                item.BGPos = poss;
            }

            res.AddRange(poss);
            cBGs = cBGs - poss.Length;
            lanesDone.Add(data.Lane);
            --cLane;
        }

        res.Sort();

        // Gauges left over after all lanes are served are stacked one gap apart past the rightmost
        // position, starting from 0 if there is none.
        while (cBGs > 0)
        {
            double x0 = res.Count > 0 ? res.Last() : 0;
            res.Add(x0 + mBGGap);
            --cBGs;
        }

        cBGs = mMC.BGCount;

        for (var i = 0; i < cBGs; i++)
        {
            res[i] = Math.Round(res[i], 0);
        }

        // This step needs BGCount to be at least 2. It pushes the last position and the first
        // position outward so each is at least one gap from its neighbour.
        res[cBGs - 1] = Math.Max(res[cBGs - 1], res[cBGs - 2] + mBGGap);
        res[0] = Math.Min(res[0], res[1] - mBGGap);
        return res.ToArray();
    }

    /// <summary>
    /// Uses the lane's common intervals, falling back to the first member's own intervals when the
    /// lane shares none. If the gauges do not fit, it retries with one gauge fewer. The recursion
    /// stops at one gauge, so only a first call with cBGs of 0 or less throws.
    /// </summary>
    double[] TryAllotBGs(int nLane, int cBGs)
    {
        var spans = mData.FirstOrDefault(a => a.Lane == nLane).LSpan;

        if (spans.Count == 0)
        {
            spans = mData.FirstOrDefault(a => a.Lane == nLane).Spans;
        }

        if (cBGs == 1)
        {
            Span span = spans.MaxBy(a => a.Length);
            return [span.Mid];
        }

        if (cBGs > 1)
        {
            // Example: with spans from 0 to 1000 and a width of 50, xf is 50, xl is 950 and len is
            // 900. Two gauges then land at 50 and 950, provided 900 exceeds the gap.
            double xf = spans[0].X0 + mBGWidth;
            double xl = spans.Last().X1 - mBGWidth;
            double len = xl - xf;

            if (len > ((cBGs - 1) * mBGGap))
            {
                return IntExtensions.Generate(cBGs).Select(a => xf + (a * len / (cBGs - 1))).ToArray();
            }

            return TryAllotBGs(nLane, cBGs - 1);
        }

        throw new ArgumentOutOfRangeException(nameof(cBGs));
    }

    void SplitIntoLanes()
    {
        mPlacer = new BGPlacer(mTech);
        List<BendOp> renamedOps = mTech.Ops.OrderByDescending(a => a.XFullSpan.Length).ToList();
        mData = renamedOps.Where(a => a.NeedsGauges).Select(a => new Data(a, mPlacer)).ToList();
        // Removing ops without lines keeps Lines[0] valid for XMin.
        mData.RemoveIf(a => a.Lines.Count == 0);

        // Lanes are always contiguous runs of this X-ordered list, because a split raises the lane
        // of a whole suffix. This keeps lane numbers non-decreasing.
        mData = mData.OrderBy(a => a.XMin).ToList();

        if (mData.Count == 0)
        {
            return;
        }

        // Max channels has not been attained
        while (LaneCount < mMC.BGCount && TrySplit())
        {
        }

        // The returned positions are discarded here; the call fills BGPos on each entry, and
        // DoPlace computes the positions again.
        ComputeBGXPositions();
    }

    /// <summary>
    /// Tries each boundary between adjacent entries of the same lane, shifting the whole suffix up
    /// one lane, scoring the result, then undoing the shift.
    /// </summary>
    bool TrySplit()
    {
        double s = GetScore();

        // length of the best split result until now
        double l = s;
        int index = -1;

        for (int i = 1; i < mData.Count; ++i)
        {
            if (mData[i - 1].Lane == mData[i].Lane)
            {
                // allot to next channel
                for (int j = i; j < mData.Count; ++j)
                {
                    ++mData[j].Lane;
                }

                var s1 = GetScore();

                if (s1 > l)
                {
                    l = s1;
                    index = i;
                }

                // restore 
                for (int j = i; j < mData.Count; ++j)
                {
                    --mData[j].Lane;
                }
            }
        }

        bool condition = false;

        if (index != -1)
        {
            // A split must raise the score by more than 100 per entry. The one exception is a
            // current score of 0, where any positive result is accepted.
            bool accept = l > s + (100 * mData.Count);

            if (s == 0 && l > 0)
            {
                accept = true;
            }

            if (accept)
            {
                for (int j = index; j < mData.Count; ++j)
                {
                    ++mData[j].Lane;
                }

                condition = true;
            }
        }

        // Trial scoring left LSpan from the last trial, so this call rebuilds LSpan for the
        // accepted lanes.
        GetScore();
        return condition;
    }

    /// <summary>
    /// Keeps a running intersection of intervals within each lane and copies it back to every
    /// earlier member of the lane. After the loop, all members hold the lane's full common
    /// intervals.
    /// </summary>
    double GetScore()
    {
        List<Span> span = null;

        for (int i = 0; i < mData.Count; ++i)
        {
            if (i > 0 && mData[i - 1].Lane != mData[i].Lane)
            {
                span = null;
            }

            if (span == null)
            {
                span = mData[i].Spans;
            }
            else
            {
                span = Intersect(span, mData[i].Spans);
            }

            for (int j = i; j >= 0; --j)
            {
                if (mData[i].Lane == mData[j].Lane)
                {
                    mData[j].LSpan = span;
                }
            }
        }

        double x = 0;

        // Each member adds its lane's common length, so lanes with more members weigh more. Three
        // ops sharing 200 units contribute 600.
        foreach (var item in mData.SelectMany(a => a.LSpan))
        {
            x += item.X1 - item.X0;
        }

        return x;
    }

    /// <summary>
    /// Keeps pairwise overlaps longer than 1 unit, sorts them by X0, then merges overlapping pieces
    /// from the back.
    /// </summary>
    List<Span> Intersect(List<Span> set1, List<Span> set2)
    {
        List<Span> res = [];

        foreach (var item1 in set1)
        {
            foreach (var item2 in set2)
            {
                var x0 = Math.Max(item1.X0, item2.X0);
                var x1 = Math.Min(item1.X1, item2.X1);

                if (x1 > x0 + 1)
                {
                    res.Add(new Span(x0, x1));
                }
            }
        }

        res = res.OrderBy(a => a.X0).ToList();

        for (int i = res.Count - 1; i >= 1; --i)
        {
            var item2 = res[i];
            var item1 = res[i - 1];

            if (item1.X1 > item2.X0)
            {
                res[i - 1] = new Span(item1.X0, Math.Max(item1.X1, item2.X1));
                res.RemoveAt(i);
            }
        }

        return res;
    }

    /// <summary>
    /// Relies on lane numbers being non-decreasing along mData.
    /// </summary>
    int LaneCount => mData.Count == 0 ? 0 : mData.Last().Lane + 1;

    struct Span
    {
        public double X0;
        public double X1;

        public Span(double x0, double x1)
        {
            X0 = x0;
            X1 = x1;
        }

        public double Length => X1 - X0;
        public double Mid => (X0 + X1) / 2;
    }

    class Data
    {
        public int Lane;
        public BendOp Op;
        public Bound3 Bound;
        public List<BGPlacer.XLine> Lines;
        public List<Span> LSpan;
        public double[] BGPos;

        public Data(BendOp op, BGPlacer placer)
        {
            Op = op;
            Bound = Bound3.Empty;

            foreach (var item in op.ZeroPoseSheet.Entries)
                Bound.Union(item.Bound);

            bool doTrim = false;
            placer.AutoPlace(op, -1);
            var xLines = placer.XLines.OrderBy(a => a.X0).ToList();

            for (int i = xLines.Count - 1; i >= 0; --i)
            {
                var item = xLines[i];

                // Lines at the sheet's largest Y are widened by 35 on each side. Other lines
                // shorter than 90 are dropped, and longer ones shrink by 45 on each side, so a
                // 0–200 line becomes 45–155.
                if (item.Y.EQ(Bound.YMax))
                {
                    item.X0 -= 35;
                    item.X1 += 35;
                    xLines[i] = item;
                    doTrim = true;
                }
                else if (item.X1 - item.X0 < 90)
                {
                    xLines.RemoveAt(i);
                }
                else
                {
                    item.X0 += 45;
                    item.X1 -= 45;
                    xLines[i] = item;
                }
            }

            // Once any line lies at the largest Y, only lines at that Y are kept.
            if (doTrim)
            {
                xLines.RemoveIf(a => !a.Y.EQ(Bound.YMax));
            }

            xLines = xLines.OrderBy(a => a.X0).ToList();

            // Iterating from the back lets RemoveAt happen without skipping entries. Each merged
            // line keeps the Y and Z of its left partner.
            for (int i = xLines.Count - 1; i >= 1; --i)
            {
                var item2 = xLines[i];
                var item1 = xLines[i - 1];

                if (item1.X1 > item2.X0)
                {
                    xLines[i - 1] = new BGPlacer.XLine(item1.X0, Math.Max(item1.X1, item2.X1), item1.Y, item1.Z, placer.MC);
                    xLines.RemoveAt(i);
                }
            }

            Lines = xLines.OrderBy(a => a.X0).ToList();
        }

        /// <summary>
        /// Total extent from the first common interval's start to the last one's end, gaps
        /// included.
        /// </summary>
        public double LWidth

            => LSpan.Count == 0 ? -1 : LSpan.Final().X1 - LSpan[0].X0;

        public List<Span> Spans
            => Lines
            .Select(a => new Span(a.X0, a.X1))
            .ToList();

        public override string ToString()
        {
            double l = LSpan.Sum(a => a.X1 - a.X0);
            return $"Op:{Op.SeqNo + 1} Lane:{Lane} Sum:{l.ToS(0)}";
        }

        public double XMin => Lines[0].X0;
    }
}
