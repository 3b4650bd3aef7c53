/*
 * Punches a whole hole with one hit when a tool of the same shape fits it. For standard shapes,
 * tool parameters are compared with the shape's arguments under that shape's fudge tolerance. The
 * first tool in list order that fits and allows the shape angle is placed at the shape centre.
 * Custom shapes are matched by outline similarity in DoProcessCustomShape. If nothing fits, no
 * punch is added.
 */
using System;

namespace Flux.Internal;

/// <summary>
/// PATPattern builder class PMSinglePunch -> A single punch maybe with slugout.
/// </summary>
internal class PMSinglePunch : PatternMaker
{
    protected override EFlags Flags => EFlags.HoleSlugout | EFlags.SinglePunch;

    protected override void DoProcess(PATData data)
    {
        ShapeId id = data.Shape.Id;
        if (id == ShapeId.Custom)
        {
            DoProcessCustomShape(data);
            return;
        }

        PunchFudgeSettings fudge = data.Settings.Fudge;
        foreach (PToolUsable tu in data.PAT.Tools)
        {
            PTool tool = tu.Tool;
            if (tool.Shape != id || !tu.AngleOK(data.Shape.Angle))
                continue;

            bool ok;
            switch (id)
            {
                case ShapeId.Round:
                {
                    // The shape argument is doubled before it is compared with the tool parameter,
                    // so an argument of 5 matches a tool of 10.
                    double d1 = tool.Params[0];
                    double d2 = data.Shape.Args[0] * 2.0;
                    ok = fudge.PFRound.Valid(d2, d1);
                    break;
                }
                case ShapeId.Square:
                {
                    double s1 = tool.Params[0];
                    double s2 = data.Shape.Args[0];
                    ok = fudge.PFSquare.Valid(s2, s1);
                    break;
                }
                case ShapeId.Rectangle:
                case ShapeId.ObRound:
                {
                    double l1 = tool.Params[0], w1 = tool.Params[1];
                    double l2 = data.Shape.Args[0], w2 = data.Shape.Args[1];
                    ok = id == ShapeId.Rectangle
                        ? fudge.PFRectLength.Valid(l2, l1) && fudge.PFRectWidth.Valid(w2, w1)
                        : fudge.PFObroundLength.Valid(l2, l1) && fudge.PFObroundWidth.Valid(w2, w1);
                    break;
                }
                // Other shapes compare every tool parameter with the shape argument at the same
                // index under PFOther. One miss rejects the tool.
                default:
                {
                    ok = true;
                    FTolerance fPOther = fudge.PFOther;
                    for (int i = 0; i < tool.Params.Length; ++i)
                    {
                        double p1 = tool.Params[i];
                        double p2 = data.Shape.Args[i];
                        if (fPOther.Valid(p2, p1))
                            continue;
                        ok = false;
                        break;
                    }
                    break;
                }
            }

            if (ok)
            {
                Add(tu, new SinglePunch(data.Ent, data.Tech.Config, tool, tu.GetToolAngle(data.Shape.Angle),
                    data.Shape.Cen));
                return;
            }
        }
    }

    /// <summary>
    /// Tries custom tools that have exactly one geometry outline. SimilarTo, with PFOther.Pos as
    /// its fuzz, returns the angle and position used for the punch, or null when the outlines
    /// differ.
    /// </summary>
    private void DoProcessCustomShape(PATData data)
    {
        double fuzz = data.Settings.Fudge.PFOther.Pos;
        foreach (PToolUsable pat in data.PAT.Tools)
        {
            PTool tool = pat.Tool;
            if (tool.Shape != ShapeId.Custom || tool.Geometry.Length != 1)
                continue;
            Tuple<double, Vector2>? tuple = tool.Geometry[0]
                .SimilarTo(data.Pline, !pat.Indexing, fuzz);
            if (tuple != null)
            {
                Add(pat, new SinglePunch(data.Ent, data.Tech.Config, tool, tuple.Item1, (Point2)tuple.Item2));
                return;
            }
        }
    }
}
