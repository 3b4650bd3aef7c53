/*
 * Punches rectangular notches on the outer contour, each given by three consecutive segments
 * starting at a RectNotchSegs entry. DoProcess measures the notch and asks the subclass's IsOK to
 * fill in hit counts and the covered size for every rectangular tool in both orientations. It
 * keeps the best candidate by DatumCompare and places a single punch or a grid from the notch
 * corner. PMRectNotchA accepts only one-hit punches, while PMRectNotchB also allows grids.
 */
using System;
using System.Collections.Generic;

namespace Flux.Internal;

/// <summary>
/// PMRectNotch working base class.
/// </summary>
internal abstract class PMRectNotch : PatternMaker
{
    /// <summary>
    /// Notch size along X and Y for the current notch, which IsOK reads; the two values are swapped
    /// for Up and Down notches.
    /// </summary>
    protected double mDX, mDY;
    protected FTolerance mTolerance;
    /// <summary>
    /// True if slugout tool shall NOT be used.
    /// </summary>
    protected bool mNoRectSlug;
    private List<Data>? mData;
    
    protected abstract bool IsOK(PunchCAMSettings settings, ref Data d);
    
    protected override EFlags Flags => EFlags.OnlyOuter;

    protected override void DoProcess(PATData data)
    {
        List<short> rectNotchSegs = data.RectNotchSegs;
        if (rectNotchSegs.Count == 0)
            return;
        int count = data.Pline.Count;
        PunchCAMSettings cs = data.Settings;
        Data matchData = default;
        mTolerance = cs.Fudge.PFNotchWidth;
        mNoRectSlug = !cs.SlugoutWithRectTool;
        double maxSlugoutSize = cs.MaxSlugoutSize;
        double maxSlugoutArea = cs.MaxSlugoutArea;
        // With the SinglePunch flag (PMRectNotchA), the size and area limits are lifted.
        if ((Flags & EFlags.SinglePunch) != 0)
            maxSlugoutSize = maxSlugoutArea = double.MaxValue;
        foreach (short item in rectNotchSegs)
        {
            int index = item;
            int i1 = (index + 1) % count;
            int i2 = (index + 2) % count;
            // Rectangle case
            if (data.IsCovered(index) || data.IsCovered(i1) || data.IsCovered(i2))
                continue;

            mDX = data.Len(index);
            mDY = data.Len(i1);
            if (mDX > maxSlugoutSize || mDY > maxSlugoutSize || mDX * mDY > maxSlugoutArea)
                continue;

            PATData.EFlavor flavour = data.Flavor[index];
            // Up and Down swap the lengths. XOpen false sends IsOK into the branch where the X
            // size must match the tool and Y is counted as a slot.
            if (flavour == PATData.EFlavor.Down || flavour == PATData.EFlavor.Up)
            {
                (mDX, mDY) = (mDY, mDX);
                matchData.XOpen = false;
            }
            else
            {
                matchData.XOpen = true;
            }

            mData?.Clear();
            foreach (PToolUsable pat in data.PAT.Tools)
            {
                PTool tool = pat.Tool;
                if (!tool.Shape.IsRectangle())
                    continue;
                for (int i = 0; i < 2; i++)
                {
                    // A square turned by 90° is the same shape, so only its first orientation is
                    // tried.
                    if (i == 1 && tool.Shape == ShapeId.Square)
                        continue;
                    if (!pat.AngleOK(i * Angles.HalfPI))
                        continue;
                    // Data is a struct, so each Add stores a copy that the next orientation cannot
                    // alter.
                    matchData.TUse = pat;
                    matchData.Rotate = i == 1;
                    if (!IsOK(cs, ref matchData))
                        continue;
                    mData ??= new List<Data>();
                    mData.Add(matchData);
                }
            }

            if (mData == null || mData.Count == 0)
                continue;
            // Best candidate first: fewest total hits, then tools already used, then the smallest
            // tool area.
            mData.Sort(DatumCompare);
            Data datum = mData[0];
            PTool tool2 = datum.TUse.Tool;
            tool2.GetLenAndWid(out double len, out double wid);
            Point2 b = data.Segs[index].B;
            // Sketch coordinates here.
            double sx = 1.0, sy = 1.0;
            // The signs choose the quadrant, relative to segment end B, that holds the punch
            // centre. Down mirrors X, Right mirrors both and Up mirrors Y.
            switch (flavour)
            {
                case PATData.EFlavor.Down: sx = -1.0; break;
                case PATData.EFlavor.Right: sx = sy = -1.0; break;
                case PATData.EFlavor.Up: sy = -1.0; break;
            }

            // One hit becomes a plain punch placed half the covered size from B. Otherwise a
            // GridPunch spreads Cols x Rows hits over a Width x Height rectangle.
            if (datum.Cols == 1 && datum.Rows == 1)
            {
                Add(datum.TUse, new SinglePunch(data.Ent, data.Tech.Config, tool2, 
                    datum.Rotate ? Angles.HalfPI : 0.0, b.Move(sx * datum.Width / 2.0, sy * datum.Height / 2.0)));
            }
            else
            {
                StdShapeDesc d = new()
                {
                    Cen = b.Move(sx * datum.Width / 2.0, sy * datum.Height / 2.0),
                    Angle = 0.0,
                    Id = ShapeId.Rectangle, Args = new double[] { datum.Width, datum.Height }
                };
                GridPunch p = new(data.Ent, data.Tech.Config, tool2, datum.Rotate ? Angles.HalfPI * 1.0 : 0.0, 
                    d, datum.Cols, datum.Rows);
                Add(datum.TUse, p);
            }

            data.SetCovered(index);
            data.SetCovered(i1);
            data.SetCovered(i2);
        }
    }

    private static int DatumCompare(Data d1, Data d2)
    {
        // Example: a 1x3 layout (3 hits) sorts before a 2x2 layout (4 hits), whatever the tools
        // are.
        int byCount = (d1.Cols * d1.Rows).CompareTo(d2.Cols * d2.Rows);
        if (byCount != 0)
            return byCount;
        if (d1.TUse.Used != d2.TUse.Used)
            return d1.TUse.Used ? -1 : 1;
        d1.TUse.Tool.GetLenAndWid(out double a, out double a2);
        d2.TUse.Tool.GetLenAndWid(out double b, out double b2);
        return (a * a2).CompareTo(b * b2);
    }

    /// <summary>
    /// One candidate: the tool, its orientation, the hit counts along X and Y, and the covered
    /// width and height that IsOK computed.
    /// </summary>
    protected struct Data
    {
        public PToolUsable TUse;
        public bool Rotate;
        public int Cols;
        public int Rows;
        public double Width;
        public double Height;
        public bool XOpen;
    }
}

internal class PMRectNotchA : PMRectNotch
{
    protected override EFlags Flags => base.Flags | EFlags.SinglePunch;

    /// <summary>
    /// Accepts a tool only if a single hit clears the notch. The closed side must match the tool
    /// within the notch-width tolerance, and the open side must need exactly one slot hit.
    /// </summary>
    protected override bool IsOK(PunchCAMSettings settings, ref Data d)
    {
        d.TUse.Tool.GetLenAndWid(out double len, out double wid);
        // A 90° rotation swaps the tool's length and width in sketch space.
        if (d.Rotate)
            BA.Swap(ref len, ref wid);
        if (d.XOpen)
        {
            // Strict height
            if (!mTolerance.Valid(mDY, wid))
                return false;
            d.Rows = 1;
            d.Height = mDY;
            d.Cols = settings.GetSlotPunchCount(mDX, len, out d.Width);
            if (d.Cols != 1)
                return false;
        }
        else
        {
            // Strict width
            if (!mTolerance.Valid(mDX, len))
                return false;
            d.Cols = 1;
            d.Width = mDX;
            d.Rows = settings.GetSlotPunchCount(mDY, wid, out d.Height);
            if (d.Rows != 1)
                return false;
        }
        return true;
    }
}

internal class PMRectNotchB : PMRectNotch
{
    /// <summary>
    /// Allows multi-hit grids. Across the closed side the count comes from GetHolePunchCount within
    /// tolerance, and along the open side from GetSlotPunchCount. A count of zero rejects the tool.
    /// </summary>
    protected override bool IsOK(PunchCAMSettings settings, ref Data d)
    {
        d.TUse.Tool.GetLenAndWid(out double len, out double wid);
        if (d.Rotate)
            BA.Swap(ref len, ref wid);
        if (d.XOpen)
        {
            d.Height = mDY;
            // The no-slug flag is passed only when rect slugout is off and the tool is narrower in
            // this direction than across it by more than 0.001.
            d.Rows = settings.GetHolePunchCount(mDY, wid, mTolerance, mNoRectSlug && wid < len - 0.001);
            if (d.Rows == 0)
                return false;
            d.Cols = settings.GetSlotPunchCount(mDX, len, out d.Width, mNoRectSlug && len < wid - 0.001);
            if (d.Cols == 0)
                return false;
        }
        else
        {
            d.Width = mDX;
            d.Cols = settings.GetHolePunchCount(mDX, len, mTolerance, mNoRectSlug && len < wid - 0.001);
            if (d.Cols == 0)
                return false;
            d.Rows = settings.GetSlotPunchCount(mDY, wid, out d.Height, mNoRectSlug && wid < len - 0.001);
            if (d.Rows == 0)
                return false;
        }
        return true;
    }
}
