using System;
using System.Collections.Generic;

namespace Flux.Internal;

/// <summary>
/// Punches each small outer semicircle with one round tool at the arc centre. Arcs whose radius
/// exceeds MaxPOverhang plus 0.001 are skipped. Otherwise the first round tool in list order whose
/// diameter matches twice the radius within PFOther is used and the segment is marked covered.
/// </summary>
internal class PMSemiCircle : PatternMaker
{
    protected override EFlags Flags => EFlags.OnlyOuter;

    protected override void DoProcess(PATData data)
    {
        List<short> semicircleSegs = data.SemicircleSegs;
        if (semicircleSegs.Count == 0)
            return;
        PunchCAMSettings settings = data.Settings;
        double maxPOverhang = settings.Metrics.MaxPOverhang;
        FTolerance fPOther = settings.Fudge.PFOther;
        foreach (short item in semicircleSegs)
        {
            int index = item;
            Segment segment = data.Segs[index];
            if (segment.Radius > maxPOverhang + 0.001)
                continue;
            foreach (PToolUsable pat in data.PAT.Tools)
            {
                PTool tool = pat.Tool;
                if (tool.Shape == ShapeId.Round && fPOther.Valid(segment.Radius * 2.0, tool.Params[0]))
                {
                    Add(pat, new SinglePunch(data.Ent, data.Tech.Config, tool, 0.0, segment.Center));
                    data.SetCovered(index);
                    break;
                }
            }
        }
    }
}
