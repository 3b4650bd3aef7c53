/*
 * Picks shared BA spans for the bend operations that need gauges by grouping them into lanes.
 * DoPlace builds one Data per qualifying op and sorts them by leftmost span. It then splits that
 * ordered list greedily into contiguous lanes, one cut at a time, up to mBACnt lanes. GetScore
 * intersects the span lists within each lane and writes the result into each Data's LSpan. Each op
 * is then handed its lane's common spans to place, and every op is parked against the X span of
 * all ops together.
 */
namespace Flux;

using System;
using System.Linq;
using System.Collections.Generic;

internal class BAPlacerRefine
{
    private readonly BendTech mTech;
    private List<Data> mData;
    private readonly BendMachine mMC;
    private readonly int mBACnt;
    private bool mSplitFailed;
    private readonly double mBAContactWidth;
    private class Data
    {
        public int Lane;
        public BendOp Op;
        public List<BAPlacer.Span> Lines;
        /// <summary>
        /// Spans common to every op in this lane; written only by GetScore, so it stays null until
        /// a score has been taken.
        /// </summary>
        public List<BAPlacer.Span> LSpan;     // selected line

        public Data(BendOp op)
        {
            Op = op;
            Lines = op.BAPlacer.GetSpanData(BAPlacer.Span.Empty).Item2.OrderBy(a => a.Min).ToList();
        }

        public double LWidth
        {
            get
            {
                // Runs from the first span's Min to the last span's Max, e.g. [0,100] and
                // [300,400] give 400; -1 when empty.
                if (LSpan.Count != 0)
                    return LSpan.Final().Max - LSpan[0].Min;
                return -1;
            }
        }

        public override string ToString()
        {
            var width = LSpan.Sum(a => a.Length);
            return $"Op:{Op.SeqNo + 1} Lane:{Lane} Sum:{width.ToS(0)}";
        }



        /// <summary>
        /// Lines is sorted by Min in the constructor, so this is the leftmost point; ops with no
        /// lines are removed before this is read.
        /// </summary>
        public double XMin { get { return Lines[0].Min; } }
    }

    public void DoPlace()
    {
        SplitIntoLanes();
        if (mSplitFailed == false || LaneCount > 1)
        {
            foreach (var op in mTech.Ops)
            {
                var item = mData.FirstOrDefault(a => a.Op == op);
                // item is null for ops not taking part; LSpan is null when no score was ever
                // taken, e.g. with no Data or mBACnt of 1 or less.
                if (item?.LSpan != null)
                    op.BAPlacer.TryPlaceBA(item.LSpan.ToArray());
            }
        }

        var boundAll = new Bound3(mTech.Ops.Select(a => a.BoundAt0));

        foreach (var op in mTech.Ops)
            op.BAPlacer.ParkBAIfRequired(0, 1, boundAll.XSpan, BAPlacer.Span.Empty);           //##  zero call, only for parking
    }

    //  split in as many lines as possible (max is ba count)
    //
    //  1.sort descending by length
    //  2.split in lanes, max ba count
    private void SplitIntoLanes()
    {
        var allOps = mTech.Ops.OrderByDescending(a => a.XFullSpan.Length).ToList();
        mData = allOps.Where(a => a.NeedsGauges && !a.DoesBaseplaneSwingDown).Select(a => new Data(a)).ToList();
        mData.RemoveIf(a => a.Lines.Count == 0);	    //ops has no BA in ba sett but requires BA
        // Lane defaults to 0, so all ops start in one lane; lanes are always contiguous runs in
        // this XMin order.
        mData = mData.OrderBy(a => a.XMin).ToList();
        if (mData.Count == 0) return;
        while (LaneCount < mBACnt)
            if (!TrySplit()) break;
    }
    
    private bool TrySplit()
    {
        var score1 = GetScore();
        var max = score1;
        var splitPos = -1;
        for (int i = 1; i < mData.Count; i++)
        {
            // Trial cut: shifting op i and all after it up one lane starts a new lane at i, then
            // the shift is undone after scoring.
            if (mData[i - 1].Lane == mData[i].Lane)
            {
                for (int j = i; j < mData.Count; j++)
                    mData[j].Lane++;

                var score = GetScore();
                if (score > max)
                {
                    max = score;
                    splitPos = i;
                }

                for (int j = i; j < mData.Count; j++)
                    mData[j].Lane--;
            }
        }

        var perform = false;
        if (splitPos != -1)
        {
            // A cut is kept only if it gains more than 100 per op, e.g. 4 ops at score 1000 need
            // more than 1400.
            var relative = max > score1 + 100 * mData.Count;
            if (score1 == 0 && max > 0) relative = true;  //split from bad to better   
            if (relative)
            {
                for (int i = splitPos; i < mData.Count; i++)
                    mData[i].Lane++;
                perform = true;
            }
        }
        else
            mSplitFailed = true;

        // Trial scoring left LSpan matching the last trial, so rescoring makes it match the lanes
        // actually kept.
        GetScore();
        return perform;
    }

    /// <summary>
    /// Keeps a running intersection per lane and copies each new value back to earlier lane
    /// members, so all end with the full lane intersection. Returns 0 if any op's shared length is
    /// below mBAContactWidth.
    /// </summary>
    private double GetScore()
    {
        List<BAPlacer.Span> prev = null;
        for (int i = 0; i < mData.Count; i++)
        {
            if (i > 0 && mData[i - 1].Lane != mData[i].Lane)
                prev = null;
            if (prev == null)
                prev = mData[i].Lines;
            else
                prev = Intersect(prev, mData[i].Lines);
            for (int j = i; j >= 0; j--)
            {
                if (mData[i].Lane == mData[j].Lane)
                    mData[j].LSpan = prev;
            }
        }

        var res = 0.0;
        foreach (var lSpan in mData.SelectMany(a => a.LSpan))
            res += lSpan.Length;

        if (mData.Any(a => a.LSpan.Sum(b => b.Length) < mBAContactWidth))
            return 0;

        return res;
    }

    /// <summary>
    /// Keeps pairwise overlaps longer than 1 with hard-limit flags ORed, e.g. [0,100] and [50,200]
    /// give [50,100], then merges overlapping results.
    /// </summary>
    private List<BAPlacer.Span> Intersect(List<BAPlacer.Span> set1, List<BAPlacer.Span> set2)
    {
        var aList = new List<BAPlacer.Span>();
        foreach (var a in set1)
        {
            foreach (var b in set2)
            {
                var minX = Math.Max(a.Min, b.Min);
                var maxX = Math.Min(a.Max, b.Max);
                if (maxX > minX + 1)
                    aList.Add(new BAPlacer.Span(minX, maxX, a.LowHardLimit || b.LowHardLimit, a.HighHardLimit || b.HighHardLimit));
            }
        }
        aList = aList.OrderBy(a => a.Min).ToList();
        // Walking backwards lets RemoveAt drop the merged entry without shifting entries not yet
        // visited.
        for(var i = aList.Count-1; i >= 1; i--)
        {
            var span1 = aList[i - 1];
            var span2 = aList[i];
            if(span1.Max > span2.Min )
            {
                var minLow = span1.LowHardLimit || span2.LowHardLimit;
                var minHigh = span1.HighHardLimit || span2.HighHardLimit;
                aList[i - 1] = new BAPlacer.Span(span1.Min, Math.Max(span1.Max, span2.Max), minLow, minHigh);
                aList.RemoveAt(i);
            }
        }
        return aList;
    }

    private int LaneCount
    {
        get
        {
            // Lanes start at 0 and never decrease along the list, so the last op's lane plus one
            // is the count.
            if (mData.Count != 0)
                return mData.Last().Lane + 1;
            return 0;
        }
    }
}
