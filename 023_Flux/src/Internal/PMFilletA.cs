/*
 * Nibbles each fillet arc on the outer contour with one circle-nibbling tool. It picks the
 * smallest-diameter tool whose radius is at least 0.414214 times the arc radius plus MinOverhang,
 * places a quarter-turn ArcPunch around the arc centre and marks the arc covered. A fillet that no
 * tool qualifies for is left uncovered.
 */
using System;
using System.Collections.Generic;
using Flux.Hula;

namespace Flux.Internal;

/// <summary>
/// PATPattern builder class PMFilletA -> builds punches to nibble fillets on outer contours.
/// </summary>
internal class PMFilletA : PatternMaker
{
    protected override EFlags Flags => EFlags.OnlyOuter;

    protected override void DoProcess(PATData data)
    {
        List<short> fillets = data.Fillets;
        PunchCAMSettings cs = data.Settings;
        double minOverhang = cs.Metrics.MinOverhang;
        foreach (short s in fillets)
        {
            int index = s;
            PToolUsable? chosenTool = null;
            Segment arc = data.Segs[index];
            double rad = arc.Radius;
            foreach (PToolUsable tu in data.PAT.Tools)
            {
                if (!tu.IsCircleNibbling)
                    continue;
                PTool pt = tu.Tool;
                double toolRad = pt.Params[0] / 2.0;
                if (toolRad < rad * 0.414214 + minOverhang)
                    continue;
                // Keeps the smallest diameter. On equal diameters the tool found first stays.
                if (chosenTool == null || chosenTool.Tool.Params[0] > pt.Params[0])
                    chosenTool = tu;
            }
            if (chosenTool == null)
                continue;
            PTool tool = chosenTool.Tool;
            double chRad = tool.Params[0] / 2.0;
            Point2 cen = arc.Center;
            // The start point lies rad + chRad from the arc centre, toward the arc's start A, so
            // the tool circle just touches the arc from outside.
            Point2 a = cen.RadialMove(rad + chRad, cen.AngleTo(arc.A));
            int cnt = cs.GetArcNibblePunchCount(tool, rad, Angles.HalfPI, false);
            Add(chosenTool, new ArcPunch(data.Ent, data.Tech.Config, tool, 0.0, arc.Center, a, Angles.HalfPI, cnt, false, 0.0));
            data.SetCovered(index);
        }
    }
}
