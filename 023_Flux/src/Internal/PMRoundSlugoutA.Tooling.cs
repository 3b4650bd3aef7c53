using System;

namespace Flux.Internal;

internal partial class PMRoundSlugoutA
{
    /// <summary>
    /// Nibbles the round hole with tool mTools[mn]: a full circle of hits whose centres run one tool
    /// radius inside the hole edge, starting on the +X side of the hole centre.
    /// </summary>
    private void MakeTooling(PATData data)
    {
        var tuse = mTools![mn];
        var tool = tuse.Tool;
        double holeRad = data.Shape.Args[0];
        Point2 cen = data.Shape.Cen;
        Point2 start = cen.RadialMove(holeRad - tool.Params[0] / 2.0, 0.0);
        int cnt = data.Settings.GetArcNibblePunchCount(tool, holeRad, 2 * Math.PI, true);
        Add(tuse, new ArcPunch(data.Ent, data.Tech.Config, tool, 0.0, cen, start, 2 * Math.PI, cnt, false, 0.0));
    }
}
