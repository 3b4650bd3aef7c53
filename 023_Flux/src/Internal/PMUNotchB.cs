/*
 * Nibbles each U-notch, formed by a segment, an arc and a closing segment, with one straight
 * LinePunch. It uses the first circle-nibbling tool whose diameter matches the arc diameter within
 * the notch-width tolerance. All three segments are then marked covered.
 */
using System;
using System.Collections.Generic;
using Flux.Hula;

namespace Flux.Internal;

internal class PMUNotchB : PatternMaker
{
    protected override EFlags Flags => EFlags.OnlyOuter;

    protected override void DoProcess(PATData data)
    {
        List<short> uNotchSegs = data.UNotchSegs;
        if (uNotchSegs.Count == 0)
            return;
        Pline pline = data.Pline;
        int count = pline.Count;
        PunchCAMSettings cs = data.Settings;
        FTolerance fPFNotchWidth = cs.Fudge.PFNotchWidth;
        double minOverhang = cs.Metrics.MinOverhang;
        Segment[] segs = data.Segs;
        foreach (short item in uNotchSegs)
        {
            int index = item;
            int arcIndex = (index + 1) % count;
            int endIndex = (index + 2) % count;
            double radius = segs[arcIndex].Radius;
            foreach (PToolUsable pat in data.PAT.Tools)
            {
                if (!pat.IsCircleNibbling)
                {
                    continue;
                }
                PTool tool = pat.Tool;
                double toolRad = tool.Params[0] / 2.0;
                if (!fPFNotchWidth.Valid(radius * 2.0, toolRad * 2.0))
                {
                    continue;
                }
                // The flavour byte minus one, times a quarter turn, gives the direction from the
                // notch mouth toward the arc. Flavour 1 gives 0 and flavour 3 gives π.
                double tangAngle = (double)((byte)data.Flavor[index] - 1) * Angles.HalfPI;
                // The line starts MinOverhang outside the midpoint of the mouth and ends where the
                // tool edge reaches the far side of the arc.
                Point2 p = segs[index].A.Midpoint(segs[endIndex].B).RadialMove(0.0 - minOverhang, tangAngle);
                Point2 end = segs[arcIndex].Center.RadialMove(radius - toolRad, tangAngle);
                int lineNibblePunchCount = cs.GetLineNibblePunchCount(tool, p.DistTo(end));
                Add(pat, new LinePunch(data.Ent, data.Tech.Config, tool, 0.0, p, end, lineNibblePunchCount));
                data.SetCovered(index);
                data.SetCovered(arcIndex);
                data.SetCovered(endIndex);
                break;
            }
        }
    }
}
