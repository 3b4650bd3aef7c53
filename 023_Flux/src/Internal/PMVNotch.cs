/*
 * Punches each V-notch on the outer contour, made of a segment and the one after it, with a square
 * tool turned 45°. Tools that pass the overhang check are scored by slot count and sorted with
 * PMChamferA.CompareTools, and the first one sets the number of rows. Rows step perpendicular from
 * the first segment's midpoint, each row a line of hits along that segment, and each row is
 * mirrored onto the second segment. Both segments are then marked covered.
 */
using System;
using System.Collections.Generic;

namespace Flux.Internal;

internal class PMVNotch : PatternMaker
{
    private double mMinOverhang;
    private double mMaxOverhang;
    /// <summary>
    /// Candidates for each notch: the tool, its slot hit count (used as the row count) and its slot
    /// length. The list is reused and cleared for every notch.
    /// </summary>
    private List<Tuple<PToolUsable, int, double>>? mTools;

    protected override EFlags Flags => EFlags.OnlyOuter;

    protected override void DoProcess(PATData data)
    {
        List<short> vNotchSegs = data.VNotchSegs;
        if (vNotchSegs.Count == 0)
            return;
        int count = data.Pline.Count;
        PunchCAMSettings cs = data.Settings;
        mMinOverhang = cs.Metrics.MinOverhang;
        mMaxOverhang = cs.Metrics.MaxPOverhang;
        foreach (short item in data.VNotchSegs)
        {
            int index = item;
            int next = (index + 1) % count;
            Segment s1 = data.Segs[index];
            Segment s2 = data.Segs[next];
            double length = s1.Length;

            mTools?.Clear();
            foreach (PToolUsable pat in data.PAT.Tools)
            {
                if (!pat.IsSquare45)
                    continue;
                PTool tool = pat.Tool;
                double pSize = tool.Params[0];
                if ((mMinOverhang + pSize) * 0.707107 <= mMaxOverhang)
                {
                    // Counts the hits needed along half the segment plus half a tool, minus the
                    // overhang. Zero rejects the tool.
                    int punches = cs.GetSlotPunchCount(s1.Length / 2.0 + pSize / 2.0 - mMinOverhang, pSize, out double slotLen);
                    if (punches != 0)
                    {
                        if (mTools == null)
                            mTools = new List<Tuple<PToolUsable, int, double>>();
                        mTools.Add(Tuple.Create(pat, punches, slotLen));
                    }
                }
            }

            if (mTools == null || mTools.Count == 0)
                continue;
            mTools.Sort(PMChamferA.CompareTools);

            // All tools are good at this point, so choose the best sorted.
            PToolUsable tu = mTools[0].Item1;
            int rows = mTools[0].Item2;
            double distUnder = 0.0;
            PTool tool2 = tu.Tool;
            double pSize2 = tool2.Params[0];
            // Row spacing. Example: length 20, tool size 4 and 3 rows give (10 − 2) / 2 = 4.
            if (rows > 1)
                distUnder = (length / 2.0 - pSize2 / 2.0) / (rows - 1);
            // Equal arrangement
            Point2 midpoint1 = s1.Midpoint;
            double slopeAt = s1.GetSlopeAt(0.0);
            double ang1 = slopeAt - Angles.HalfPI;
            Point2 midpoint2 = s2.Midpoint;
            double slopeAt2 = s2.GetSlopeAt(0.0);
            double ang2 = slopeAt2 - Angles.HalfPI;
            for (int i = 0; i < rows; ++i)
            {
                // Row i sits pSize/2 + i·spacing from the midpoint. pos and after start out equal
                // (8 for row 0 in the example above), then pos is refit to the slot length that
                // GetSlotPunchCount returns.
                double offset = pSize2 / 2.0 + (double)i * distUnder;
                double pos = length / 2.0 - offset;
                double after = length / 2.0 - distUnder * i - pSize2 / 2.0;
                int punches2 = cs.GetSlotPunchCount(pos + after + pSize2, pSize2, out double slotLen2);
                pos = slotLen2 - after - pSize2;
                // The last row is a single punch at the row centre.
                if (i == rows - 1)
                    punches2 = 1;
                if (i == rows - 1)
                    pos = after = 0.0;
                Point2 cen = midpoint1.RadialMove(offset, ang1);
                Point2 a1 = cen.RadialMove(0.0 - pos, slopeAt);
                Point2 a2 = cen.RadialMove(after, slopeAt);
                if (punches2 == 1)
                    Add(tu, new SinglePunch(data.Ent, data.Tech.Config, tool2, Angles.QuarterPI, a2));
                else
                    Add(tu, new LinePunch(data.Ent, data.Tech.Config, tool2, Angles.QuarterPI, a1, a2, punches2));
                // Break single
                if (punches2 > 1)
                {
                    // The mirrored row on the second segment starts one step further toward a2 and
                    // has one hit fewer, which drops its first hit position.
                    cen = midpoint2.RadialMove(offset, ang2);
                    a1 = cen.RadialMove(0.0 - after, slopeAt2);
                    a2 = cen.RadialMove(pos, slopeAt2);
                    double step = a1.DistTo(a2) / (punches2 - 1);
                    a1 = a1.RadialMove(step, a1.AngleTo(a2));
                    punches2--;
                    if (punches2 == 1)
                        Add(tu, new SinglePunch(data.Ent, data.Tech.Config, tool2, Angles.QuarterPI, a2));
                    else
                        Add(tu, new LinePunch(data.Ent, data.Tech.Config, tool2, Angles.QuarterPI, a1, a2, punches2));
                }
            }

            data.SetCovered(item);
            data.SetCovered(next);
        }
    }
}
