
namespace Flux.Internal;

/// <summary>Cover corner segments with a single punch or a few punch.</summary>
/// <remarks>This is an abstract class. Derived class must implement the method <see cref="IsOK"/>.</remarks>
internal abstract class PMCornerL : PatternMaker
{
    protected double mDX;
    protected double mDY;
    protected bool mSlugoutWithRectTool;
    private List<Data>? mData;

    protected abstract bool IsOK(PunchCAMSettings settings, ref Data d);

    protected override EFlags Flags => EFlags.OnlyOuter;

    /// <summary>Attempt to cover inner loops corners with a single punch.</summary>
    /// <param name="data">a unique copy of the state variables for a CAM procedure</param>
    protected override void DoProcess(PATData data)
    {
        var segs = data.CornerLSegs;
        // CornerLSegs holds the indices of the first segment of each L corner; the second is the
        // next segment, wrapping to index 0 at the end of the polyline.
        if (segs.Count == 0) return;
        var n = data.Pline.Count;

        var settings = data.Settings;
        Data p = new();
        mSlugoutWithRectTool = settings.SlugoutWithRectTool;
        double maxSlug = settings.MaxSlugoutSize;
        double maxArea = settings.MaxSlugoutArea;
        // In single-punch mode the size limits are lifted, so corners of any size are tried one
        // hit per side.
        if ((Flags & EFlags.SinglePunch) != 0) maxSlug = maxArea = double.MaxValue; // Increases punch count, punch one segment at a time
        foreach (var i in segs)
        {
            var j = i;
            var k = (j + 1) % n;
            // A corner is skipped if either leg is already covered, so no edge gets punched twice.
            if (data.IsCovered(j) || data.IsCovered(k)) continue;

            mDX = data.Len(j);
            mDY = data.Len(k);
            if (mDX > maxSlug || mDY > maxSlug || mDX * mDY > maxArea) continue;

            // Swap the lengths for vertical flavors
            var flv1 = data.Flavor[j];
            // For Up or Down flavours the legs are swapped, so mDX always runs along the tool
            // length before rotation.
            if (flv1 == PATData.EFlavor.Down || flv1 == PATData.EFlavor.Up) (mDY, mDX) = (mDX, mDY);

            // Prepare to find the best tool
            mData?.Clear();
            foreach (var tuse in data.PAT.Tools)
            {
                // Check if tool is rectangular
                var tool = tuse.Tool;
                if (tool.Shape.IsRectangle())
                {
                    for (var straight = 0; straight < 2; straight++)
                    {
                        // Slot tools (O) are never tried rotated.
                        if (straight == 1 && tool.Shape == ShapeId.O) continue; // No rotated slot tool punches
                        if (tuse.AngleOK(straight * Const.PIOver2))
                        {
                            p.TUse = tuse;
                            p.Rotate = straight == 1;
                            if (IsOK(settings, ref p))
                            {
                                mData ??= [];
                                mData.Add(p);
                            }
                        }
                    }
                }
            }
            if (mData is not null && mData.Count != 0) // If something is good, register the punch
            {
                // Get the best tool
                mData.Sort(DatumCompare);
                p = mData[0];
                var tool = p.TUse.Tool;
                tool.GetLenAndWid(out var len, out var wid);
                // Rotation swaps the footprint used to offset the single punch from the corner
                // point.
                if (p.Rotate) (len, wid) = (wid, len);

                // Add a tooling
                var q = data.Segs[j].B;
                var fx = 1d;
                var fy = 1d;
                // The signs place the punch on the inner side of the corner: Left keeps +x +y,
                // Down flips x, Right flips both, and Up flips y.
                switch(data.Flavor[j])
                {
                case PATData.EFlavor.Down:
                    fx = -1d;
                    break;
                case PATData.EFlavor.Right:
                    fx = fy = -1d;
                    break;
                case PATData.EFlavor.Up:
                    fy = -1d;
                    break;
                }

                // Add PFTool full complement, knife and PInterpreter will fix the problem along the short side
                if (p.Cols == 1 && p.Rows == 1)
                {
                    // A single hit is centred half a tool length and half a tool width from the
                    // corner point.
                    Add(p.TUse, new SinglePunch(data.Ent, data.Tech.Config, tool, p.Rotate ? Const.PIOver2 : 0, 
                                                q.Move(fx * len / 2, fy * wid / 2)));
                }
                else
                {
                    // For a grid, the rectangle covered is the Width × Height that
                    // GetSlotPunchCount returned, placed from the same corner.
                    var desc = new StdShapeDesc
                    {
                        Cen = q.Move(fx * p.Width / 2, fy * p.Height / 2),
                        Angle = 0d, Id = ShapeId.R, Args = [p.Width, p.Height]
                    };
                    var grid = new GridPunch(data.Ent, data.Tech.Config, tool, p.Rotate ? Const.PIOver2 : 0, desc, p.Cols, p.Rows);
                    Add(p.TUse, grid);
                }
                // Both legs are marked covered so later makers and later corners skip them.
                data.SetCovered(j);
                data.SetCovered(k);
            }
        }
    }

    protected struct Data
    {
        public PToolUsable TUse;
        public bool Rotate;
        public int Cols;
        public int Rows;
        public double Width;
        public double Height;
    }

    /// <summary>Compare rectangular tools to choose the least one but used.</summary>
    private static int DatumCompare(Data d1, Data d2)
    {
        // Rectangular punch - based on less punches first
        var comp = (d1.Cols * d1.Rows).CompareTo(d2.Cols * d2.Rows);
        if (comp != 0) return comp;

        // Used punch first
        if (d1.TUse.Used != d2.TUse.Used) return !d1.TUse.Used ? 1 : -1;

        // Use smaller tool
        d1.TUse.Tool.GetLenAndWid(out var len1, out var wid1);
        d2.TUse.Tool.GetLenAndWid(out var len2, out var wid2);
        return (len1 * wid1).CompareTo(len2 * wid2);
    }
}

internal class PMCornerLA : PMCornerL
{
    protected override EFlags Flags => base.Flags | EFlags.SinglePunch;

    protected override bool IsOK(PunchCAMSettings settings, ref Data d)
    {
        d.TUse.Tool.GetLenAndWid(out var len, out var wid);
        if (d.Rotate) (len, wid) = (wid, len);

        // This rule is applied only to small segments (for tolerances) without wasting much tool steel
        d.Cols = settings.GetSlotPunchCount(mDX, len, out d.Width, false);
        // Variant A accepts only a tool that clears both legs with exactly one hit each.
        if (d.Cols != 1) return false;
        d.Rows = settings.GetSlotPunchCount(mDY, wid, out d.Height, false);
        if (d.Rows != 1) return false;
        return true;
    }
}

internal class PMCornerLB : PMCornerL
{
    /// <summary>Apply a more relaxed rule to only very small punch width.</summary>
    protected override bool IsOK(PunchCAMSettings settings, ref Data d)
    {
        d.TUse.Tool.GetLenAndWid(out var len, out var wid);
        if (d.Rotate) (len, wid) = (wid, len);

        // This rule is applied only to small segments (for tolerances) without wasting much tool steel
        d.Cols = settings.GetSlotPunchCount(mDX, len, out d.Width, !mSlugoutWithRectTool && len < wid);
        if (d.Cols == 0) return false;
        d.Rows = settings.GetSlotPunchCount(mDY, wid, out d.Height, !mSlugoutWithRectTool && wid < len);
        if (d.Rows == 0) return false;
        return true;
    }
}
