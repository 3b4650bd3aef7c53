
namespace Flux.Internal;

/// <summary>Cover chamfers of type A (square side 45 degrees) with substituted square tools.</summary>
internal class PMChamferA : PatternMaker
{
    private double mMinOverhang, mMaxOverhang;
    private List<Tuple<PToolUsable, int, double>>? mTools = null;

    protected override EFlags Flags => EFlags.OnlyOuter;

    protected override void DoProcess(PATData data)
    {
        // Cover chamfer segments only
        var chams = data.Chamfers;
        if (chams.Count == 0) return;
        var settings = data.Settings;
        var metrics = settings.Metrics;
        mMinOverhang = metrics.MinOverhang;
        // The larger of the two overhang limits bounds how far the square tool may project beyond
        // the segment.
        mMaxOverhang = Math.Max(metrics.MaxTOverhang, metrics.MaxPOverhang);

        foreach (var i in chams)
        {
            var i1 = i;
            var seg = data.Segs[i1];
            var d = seg.Length;

            // Reset this data at each loop
            if (mTools is not null) mTools.Clear();
            foreach (var tuse in data.PAT.Tools)
            {
                // Consider only square side 45 degrees tools
                if (tuse.IsSquare45)
                {
                    var tool = tuse.Tool;


                    // The maximum width of a tool can be wider than the length of the segment as long as the maxTOverhang is respected
                    // The minimum overhang constraint is strict - we don't want to generate machine alarms for a small overhang respect
                    // to the moment in which the knife incurs in the segment
                    // Where W is the diagonal, which is also the maximum width
                    // W < (2*MO + L1) <= L1 + W
                    // W < L2
                    // W < MaxTOverhang + L1+ W * sqrt(2)/2
                    // W * (1 - sqrt(2)/2) < L1 + MaxTOverhang
                    // W * sqrt(2)/2 < L1 + MaxTOverhang
                    var t = tool.Params[0];
                    // The constant 0.707107 is sqrt(2)/2, the half-diagonal factor of a square
                    // turned by 45 degrees. For example, with MinOverhang 1 and t 10, (1 + 10) ×
                    // 0.707107 ≈ 7.78 must not exceed the overhang limit.
                    if ((mMinOverhang + t) * 0.707107 > mMaxOverhang) continue;

                    // We always cover chamfers in a single path and therefore we don't try to split a long chamfer into multiple punches
                    var len = settings.GetSlotPunchCount(seg.Length / 2, t, out var wid, false);
                    if (len == 0) continue;

                    // Save the tool, the rotation angle, the width, and the leg length
                    mTools ??= [];
                    mTools.Add(Tuple.Create(tuse, len, wid));
                }
            }

            // Compare tools and pick a winner
            if (mTools is not null && mTools.Count != 0)
            {
                mTools.Sort(CompareTools);
                var item = mTools[0];
                var tuse = item.Item1;
                var n = item.Item2;
                var tool = tuse.Tool;
                var wtool = tool.Params[0];
                var wpun = item.Item3;
                // Hits are spread evenly from the half-tool offset to wpun. With n of 1, only the
                // first offset wtool / 2 is used.
                var add = (n > 1) ? (wpun - wtool / 2) / (n - 1) : 0.0;
                var p = seg.Midpoint;
                var a = seg.GetSlopeAt(0);
                var a2 = a - Const.PIOver2;
                for (var j = 0; j < n; j++)
                {
                    var d3 = wtool / 2 + (double)j * add;
                    // The punch length shrinks as the offset moves inward, padded by the minimum
                    // overhang at both ends and floored at 0.0001 so it stays positive.
                    var len0 = Math.Max(d - 2*d3 + wtool + 2 * mMinOverhang, 0.0001);  // Real punch length
                    var n3 = settings.GetSlotPunchCount(len0, wtool, out var wid2, false);
                    // When no count fits, short lengths get one hit and longer ones two, spanning
                    // exactly len0.
                    if (n3 == 0) { n3 = (len0 < wtool) ? 1 : 2; wid2 = len0; } // Force punch with tolerance if data parameters are too loose
                    // Each row is offset perpendicular to the chamfer (slope minus 90 degrees)
                    // from the midpoint, and hits are spread along the slope.
                    var c3 = p.RadialMove(d3, a2);
                    var dx3 = wid2 / 2 - wtool / 2;
                    var p1 = c3.RadialMove(-dx3, a);
                    var p2 = c3.RadialMove(dx3, a);
                    if (n3 == 1)
                        Add(tuse, new SinglePunch(data.Ent, data.Tech.Config, tool, Const.PI45 /*Square*/, p1.Midpoint(p2)));
                    else
                        Add(tuse, new LinePunch(data.Ent, data.Tech.Config, tool, Const.PI45 /*Square*/, p1, p2, n3, 0));
                }
                data.SetCovered(i1);
            }
        }
    }

    public static int CompareTools(Tuple<PToolUsable, int, double> a, Tuple<PToolUsable, int, double> b)
    {
        // The one with the minimum number of punches wins. 
        var c = a.Item2.CompareTo(b.Item2);
        if (c != 0) return c;

        // In the case of a draw, the smallest tool wins.
        return a.Item1.Tool.Params[0].CompareTo(b.Item1.Tool.Params[0]);
    }
}
