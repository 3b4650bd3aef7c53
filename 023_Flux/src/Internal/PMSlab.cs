/*
 * Covers an outline by slicing it into rectangles and punching each one with a rectangular tool. A
 * subclass first sets mData and mNoRectSlug, then calls GatherRects. GatherRects slices with
 * PunchSlabSlicer and lets GatherTools list the fitting tool layouts for each rectangle. When that
 * succeeds, MakeTooling places a punch or grid from the first layout of each rectangle.
 * PMSlabNotch applies this to slab notches on the outer contour, and PMSlabSlugout to slab holes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux.Internal;

/// <summary>
/// PMSlab Pattern maker working base class.
/// </summary>
internal abstract class PMSlab : PatternMaker
{
    /// <summary>
    /// One sliced rectangle, its free sides, and the candidate tool layouts found for it (null if
    /// there are none).
    /// </summary>
    protected struct PRect
    {
        public Bound2d R;
        public PunchSlabSlicer.EFree Free;
        public List<PRectTool>? Tools;
    }

    /// <summary>
    /// One tool layout: its hit counts and the rectangle RT it actually covers, which can extend
    /// past R on free sides.
    /// </summary>
    protected struct PRectTool
    {
        public PToolUsable TUse;
        public bool Rotate;
        public int Cols, Rows;
        public Bound2d RT; // Actual covered rect
    }

    protected List<PRect>? mRects;
    protected PATData mData;
    protected bool mNoRectSlug;
    
    protected bool GatherTools(ref PRect pr)
    {
        PunchCAMSettings settings = mData.Settings;
        FTolerance pOther = settings.Fudge.PFOther;
        foreach (PToolUsable pat in mData.PAT.Tools)
        {
            PTool tool = pat.Tool;
            if (!tool.Shape.IsRectangle())
                continue;
            for (int i = 0; i < 2; i++)
            {
                if (i == 1 && tool.Shape == ShapeId.Square)
                    continue;
                if (!pat.AngleOK(i * Angles.HalfPI))
                    continue;
                tool.GetLenAndWid(out double len, out double wid);
                if (i == 1)
                    (len, wid) = (wid, len);
                // On a free side, GetSlotPunchCount returns a covered width oW that may exceed the
                // rectangle. With neither side free, GetHolePunchCount must fit the width within
                // PFOther, and oW stays the rectangle width.
                bool isLeft = (pr.Free & PunchSlabSlicer.EFree.Left) != 0;
                bool isRight = (pr.Free & PunchSlabSlicer.EFree.Right) != 0;

                int cols;
                double oW;
                // noSlug is set only when rect slugout is off and the tool is narrower along this
                // axis than across it by more than 0.001.
                bool noSlug = mNoRectSlug && len < wid - 0.001;
                if (isLeft || isRight)
                    cols = settings.GetSlotPunchCount(pr.R.Width, len, len, out oW, noSlug);
                else
                    cols = settings.GetHolePunchCount(oW = pr.R.Width, len, pOther, noSlug);

                if (cols == 0)
                    continue;

                bool isUp = (pr.Free & PunchSlabSlicer.EFree.Up) != 0;
                bool isDown = (pr.Free & PunchSlabSlicer.EFree.Down) != 0;
                double oH;
                int rows;
                noSlug = mNoRectSlug && wid < len - 0.001;
                if (isUp || isDown)
                    rows = settings.GetSlotPunchCount(pr.R.Height, wid, wid, out oH, noSlug);
                else
                    rows = settings.GetHolePunchCount(oH = pr.R.Height, wid, pOther, noSlug);

                if (rows == 0)
                    continue;

                // The rectangle grows to the covered size only toward free sides, and splits the
                // extra evenly when both are free. Example: width 10, oW 12, only Left free moves
                // XMin out by 2.
                Bound2d rt = pr.R;
                double wX = oW - rt.Width;
                if (isLeft && isRight)
                {
                    rt.XMin -= wX / 2;
                    rt.XMax += wX / 2;
                }
                else if (isLeft)
                    rt.XMin -= wX;
                else if (isRight)
                    rt.XMax += wX;

                double hY = oH - rt.Height;
                if (isUp && isDown)
                {
                    rt.YMin -= hY / 2;
                    rt.YMax += hY / 2;
                }
                else if (isUp)
                    rt.YMax += hY;
                else if (isDown)
                    rt.YMin -= hY;

                // Every fitting tool and orientation is appended in tool-list order, with no
                // sorting. MakeTooling uses the first.
                pr.Tools ??= new List<PRectTool>();
                PRectTool prt = new();
                prt.TUse = pat;
                prt.Rotate = i == 1;
                prt.Cols = cols;
                prt.Rows = rows;
                prt.RT = rt;
                pr.Tools.Add(prt);
            }
        }

        return pr.Tools != null;
    }

    /// <summary>
    /// Returns false when slicing fails or the sliced area exceeds MaxSlugoutArea. It also returns
    /// false when rectangles exist but none found a tool. Rectangles without tools stay in mRects
    /// with null Tools.
    /// </summary>
    protected bool GatherRects(Pline input)
    {
        PunchSlabSlicer psl = new(input);
        if (!psl.Slice())
            return false;

        // Test against max slugout area
        if (psl.Rects.Sum(rect => rect.Item1.Area) > mData.Settings.MaxSlugoutArea)
            return false;

        mRects ??= new List<PRect>();
        mRects.Clear();
        bool allHaveTools = true;
        // anyHaveTools stays set during the loop, so one rect without tools does not stop the gathering.
        bool anyHaveTools = true;
        foreach ((Bound2d rect, PunchSlabSlicer.EFree free) in psl.Rects)
        {
            PRect pr = new() { R = rect, Free = free };
            if (!GatherTools(ref pr))
            {
                allHaveTools = false;
                if (!anyHaveTools)
                    break;
            }
            mRects.Add(pr);
        }

        anyHaveTools = mRects.Any(r => r.Tools != null);
        if (!anyHaveTools && !allHaveTools)
            return false;
        return true;
    }

    /// <summary>
    /// Needs a prior successful GatherRects. For each rectangle with tools, a 1x1 layout becomes a
    /// SinglePunch at RT's centre and larger layouts become a GridPunch over RT.
    /// </summary>
    protected void MakeTooling()
    {
        foreach (PRect rect in mRects!)
        {
            if (rect.Tools == null)
                continue;
            PRectTool prTool = rect.Tools[0];
            PTool tool = prTool.TUse.Tool;
            double angle = prTool.Rotate ? Angles.HalfPI : 0.0;
            if (prTool.Cols == 1 && prTool.Rows == 1)
                Add(prTool.TUse, new SinglePunch(mData.Ent, mData.Tech.Config, tool, angle, prTool.RT.Center));
            else
            {
                StdShapeDesc gShape = new StdShapeDesc()
                    { Id = ShapeId.Rectangle, Angle = 0.0, Cen = prTool.RT.Center, Args = new [] {prTool.RT.Width, prTool.RT.Height } };
                GridPunch gp = new(mData.Ent, mData.Tech.Config, tool, angle, gShape, prTool.Cols, prTool.Rows);
                Add(prTool.TUse, gp);
            }
        }
    }
}

/// <summary>
/// PMSlabNotch pattern maker -> Nibble or punch main outer inner slab notches.
/// </summary>
internal class PMSlabNotch : PMSlab
{
    protected override EFlags Flags => EFlags.OnlyOuter;

    protected override void DoProcess(PATData data)
    {
        // Each entry packs the first segment index in the high 16 bits and the last in the low 16
        // bits. Example: 0x00030007 gives i1 = 3 and i2 = 7.
        List<uint> slabSegs = data.SlabSegs;
        Bound2d bound = data.Bound;
        mData = data;
        PunchCAMSettings cs = data.Settings;
        mNoRectSlug = !cs.SlugoutWithRectTool;
        double mss = cs.MaxSlugoutSize;
        foreach (uint seg in slabSegs)
        {
            Point2 strBase = Point2.Nil;
            int i1 = (int)seg >>> 16;
            int i2 = (int)seg & 0xffff;
            // The key is the flavour at i1 times ten plus the flavour at i2. Four keys add a
            // corner of data.Bound to close the outline, four close it directly, and all others
            // are skipped.
            switch ((byte)data.Flavor[i1] * 10 + (byte)data.Flavor[i2])
            {
                 // LR
                case 21: strBase = new Point2(bound.XMax, bound.YMin); break;
                // TR
                case 32: strBase = new Point2(bound.XMax, bound.YMax); break;
                // TL
                case 43: strBase = new Point2(bound.XMin, bound.YMax); break;
                // BR
                case 14:
                    strBase = new Point2(bound.XMin, bound.YMin);
                    break;
                // BL
                case 13:
                    // RB
                case 24:
                    // LT
                case 31:
                    // LB
                case 42:
                    break;
                default:
                    continue;
            }

            // Segments i1..i2 are copied, reversed and closed, with the corner added when one was
            // chosen, to form the outline that GatherRects slices.
            Pline invert = data.Pline.Slice(i1, i2 + 1);
            invert.Reverse().TagLastSegment();
            if (!strBase.IsNil)
            {
                invert.Add(strBase);
                invert.TagLastSegment();
            }
            invert.IsClosed = true;

            Bound2 ibound = invert.Bound;
            // Notches wider or taller than MaxSlugoutSize are skipped.
            if (ibound.Width > mss || ibound.Height > mss)
                continue;

            if (!GatherRects(invert))
                continue;
            MakeTooling();
            // Make sure that potential wrap-around covers index from 0 -> count - 1
            int cnt = data.Pline.Count;
            // Example: with 10 segments, i1 = 8 and i2 = 1 become 8..11, which covers segments 8,
            // 9, 0 and 1.
            while (i2 < i1)
                i2 += cnt;
            for (int i = i1; i <= i2; ++i)
                data.SetCovered(i % cnt);
        }
    }
}

internal class PMSlabSlugout : PMSlab
{
    protected override EFlags Flags => EFlags.HoleSlugout;

    /// <summary>
    /// Runs only for slab holes whose bounding box fits MaxSlugoutSize. No segments are marked
    /// covered here.
    /// </summary>
    protected override void DoProcess(PATData data)
    {
        if (!data.IsSlabHole)
            return;
        PunchCAMSettings cs = data.Settings;
        Bound2 pb = data.Pline.Bound;
        if (pb.Width > cs.MaxSlugoutSize || pb.Height > cs.MaxSlugoutSize)
            return;
        mData = data;
        mNoRectSlug = !cs.SlugoutWithRectTool;

        if (!GatherRects(data.Pline))
            return;
        MakeTooling();
    }
}
