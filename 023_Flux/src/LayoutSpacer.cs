/*
 * Spreads the parts of a layout apart along X, Y or both. SpaceOutParts first slides all content
 * onto the left and bottom margins. For each requested axis it then rebuilds a pixel occupancy map
 * and re-places every part in sorted order through GetShiftedInsertPoint, trying a larger gap on
 * each pass until a pass fails. The last pass that placed every part supplies the new pins, after
 * which the layout children are rebuilt, centred and adapted. Pattern.UnTrackLayout and a
 * temporary bridge value cover the whole call, and the finally block calls TrackLayout and resets
 * the bridge.
 */
namespace Flux;

public class LayoutSpacer : IDisposable
{
    private readonly NestPattern Pattern;
    private readonly Layout Lay;
    private readonly NestJob Job;
    private readonly NewLayJob J;
    /// <summary>
    /// Occupancy map rebuilt by InitMap at the start of every pass. GetShiftedInsertPoint tests
    /// against it and each placed part is merged into it, so later parts in the sort order must
    /// avoid earlier ones.
    /// </summary>
    private PixelMap mLayoutMap;

    public LayoutSpacer(Layout lay)
    {
        Lay = lay;
        // When the layout has no pattern, a NewLayJob is created and kept in J. Pattern and Job
        // are read from lay after that, and Dispose disposes J and sets Lay.Pattern back to null.
        if (lay.Pattern is null)
            J = new NewLayJob(lay, true);
        Pattern = lay.Pattern;
        Job = Pattern.Job;
    }

    public bool SpaceOutParts(bool inX, bool inY, int startShift = 1)
    {
        bool result = false;
        try {
            Pattern.UnTrackLayout();
            // TempBridge is one less than Bridge but at least 1, e.g. Bridge 3 gives 2 and Bridge
            // 1 gives 1. The finally block resets it to -1.
            Pattern.Job.TempBridge = Math.Max(1, Pattern.Job.Bridge - 1);


            var oldContentBound = Lay.ContentBound;
            var margin = Lay.SheetMargin;
            var adjustBy = Vector2.Zero;
            // adjustBy is the offset that brings the content bound's minimum corner onto the left
            // and bottom margins for each requested axis, e.g. margin.Left 5 and XMin 12 give -7.
            if (inX)
                adjustBy.X = margin.Left - oldContentBound.XMin;
            if (inY)
                adjustBy.Y = margin.Bottom - oldContentBound.YMin;
            var areEnougnSpaces = !adjustBy.EQ(Vector2.Zero);
            if (areEnougnSpaces)
            {
                // Step 0, move the things to the left bottom, as much as possible
                foreach (var piece in Lay.Children)
                    piece.Pt += adjustBy;
            }

            // Each Item keeps its placement, part, original bound (used only for sorting) and a
            // PinPt that the axis passes update.
            var parts = Lay.PartPlacements
                .Select(a => new Item() {
                    Pcmt = a, Np = Job.GetPart(a.OriginalTech.Dwg.Owner),
                    Bound = a.GetBound(),
                    PinPt = a.Pt
                }).ToList();
            if (parts.Count == 0)
                return false;

            // k 0 handles X and k 1 handles Y. The Y pass starts from the PinPt values the X pass
            // wrote.
            for (int k = 0; k < 2; k++) {
                // Step 1, sort all the parts, the smaller ones, move them closer and project
                if (k == 0) {
                    if (!inX)
                        continue;
                    parts.Sort(Item.CompareXQ);
                } else {
                    if (!inY)
                        continue;
                    parts.Sort(Item.CompareYQ);
                }

                // The gap doubles each pass, e.g. startShift 1 tries 1, 2, 4, 8, 16, 32 and 64. A
                // pass that fails to fit some part ends the loop, leaving UpdatedInsert from the
                // last pass that fitted every part.
                for (int i = startShift; i < 65; i *= 2) {
                    InitMap(k == 1);
                    bool canFit = true;
                    foreach (var item in parts) {
                        item.CurrentInsert = GetShiftedInsertPoint(item, item.Pcmt.Angle, item.PinPt, i, k == 1);
                        if (item.CurrentInsert is null) {
                            canFit = false;
                            break;
                        }
                        // Merging at the chosen location makes this part an obstacle for the parts
                        // that follow in the same pass.
                        mLayoutMap.Merge(item.CurrentInsert.Map, (int)item.CurrentInsert.Pt.X, (int)item.CurrentInsert.Pt.Y);
                    }
                    if (canFit) {
                        foreach (var item in parts)
                            item.UpdatedInsert = item.CurrentInsert;
                    } else
                        break;
                }

                // Step 2, update the new parts to layout
                if (parts[0].UpdatedInsert != null) {
                    if (k == 0) {
                        foreach (var item in parts) {
                            // Only the coordinate of the current axis changes. UpdatedInsert is
                            // cleared so the next axis starts without a previous result.
                            item.PinPt = new Point2(item.UpdatedInsert.Insert.Pt0.X, item.PinPt.Y);
                            item.UpdatedInsert = null;
                        }
                    } else {
                        foreach (var item in parts) {
                            item.PinPt = new Point2(item.PinPt.X, item.UpdatedInsert.Insert.Pt0.Y);
                            item.UpdatedInsert = null;
                        }
                    }
                    result = true;
                }
            }

            if (result) {
                // Children are replaced by new placements at the updated pins, keeping tech, angle
                // and mirroring. This replaces the old children that Step 0 shifted.
                Lay.Children.Clear();
                foreach (var item in parts)
                    Lay.Children.Add(new FlatArranger.Placement(item.Pcmt.Tech, item.PinPt, item.Pcmt.Angle, item.Pcmt.Mirrored));
                Lay.CenterContents(inX, inY);
                Lay.ProcessAdapters();
                return true;
            }
            
            // undo
            if (areEnougnSpaces)
            {
                // No axis produced a full pass, so the Step 0 shift is reversed on the existing
                // children.
                foreach (var piece in Lay.Children)
                    piece.Pt -= adjustBy;
            }
            return false;
        } finally {
            // Runs on every exit, including the early return when there are no parts.
            Pattern.TrackLayout(result);
            Pattern.Job.TempBridge = -1;
        }
    }

    public void Dispose()
    {
        if (J != null)
        {
            J.Dispose();
            Lay.Pattern = null;
        }
    }

    /// <summary>
    /// Scans from the part's current cell in +X or +Y one pixel at a time while the part map stays
    /// inside the layout map. The first clear cell starts a run, and the cell is returned once the
    /// run counter reaches shift, e.g. shift 1 returns the second clear cell after the first. If an
    /// obstacle ends the run first, the result steps back validCount/2 cells, e.g. counter 3 at a
    /// blocked cell 14 gives 13. That fallback is dropped, and the scan goes on, when it lies
    /// before the previous pass's insert. Returns null once the scan leaves the map.
    /// </summary>
    private NestJob.FillerInsert GetShiftedInsertPoint(Item item, double angle, Point2 currentPt, int shift, bool yShift)
    {
        NestPart np = item.Np;
        var map = np.GetPixMap(angle);
        NPoint2 loc = new NPoint2(
            (int)Math.Ceiling(currentPt.X - map.Shift.X),
            (int)Math.Ceiling(currentPt.Y - map.Shift.Y));
        int validCount = -1;

        do {
            var valid = mLayoutMap.IsClear(map, loc.X, loc.Y);
            if (valid) {
                if (validCount < 0)
                    validCount = 0;
                else if (validCount++ == shift) {
                    return new NestJob.FillerInsert(null, np, loc, map);
                }
            } else if (validCount >= 0) {
                var loc2 = yShift ?
                    new NPoint2(loc.X, loc.Y - validCount / 2) :
                    new NPoint2(loc.X - validCount / 2, loc.Y);
                if (item.UpdatedInsert != null && (
                    (yShift && loc2.Y < item.UpdatedInsert.Pt.Y) ||
                    (!yShift && loc2.X < item.UpdatedInsert.Pt.X)))
                    validCount = -1;
                else
                    return new NestJob.FillerInsert(null, np, loc2, map);
            }
            if (yShift)
                loc.Y++;
            else
                loc.X++;
        } while (loc.X + map.Size.X <= mLayoutMap.Size.X &&
            loc.Y + map.Size.Y <= mLayoutMap.Size.Y);

        return null;
    }

    /// <summary>
    /// The obstacles are the sheet rectangle and the usable area bounded by the right and top
    /// margins. On the axis being shifted, that bound is pushed out by half the bridge.
    /// </summary>
    private void InitMap(bool yShift)
    {
        var obv = new List<Pline>();

        var size = Lay.SheetSize;
        obv.Add(Pline.MakeRectangle(0, 0, size.X, size.Y));

        var margin = Lay.SheetMargin;
        double extend = Job.Bridge / 2;
        double appForce = Job.Config.ReqSpaceAroundAppPath;

        obv.Add(Pline.MakeRectangle(new Bound2(
            0, 0,
            yShift ? size.X - margin.Right : size.X - margin.Right + extend,
            yShift ? size.Y - margin.Top + extend : size.Y - margin.Top)));

        mLayoutMap = new PixelMap(obv, extend, appForce / 2, true, 2);
    }

    public class Item
    {
        /// <summary>
        /// Coordinates within this distance count as equal, so the comparers fall through to their
        /// next key.
        /// </summary>
        private const double Tolerance = 0.001;

        public FlatArranger.Placement Pcmt;
        public Point2 PinPt;
        
        public NestPart Np;
        public Bound2 Bound;
        public NestJob.FillerInsert UpdatedInsert;
        public NestJob.FillerInsert CurrentInsert;

        /// <summary>
        /// Orders by left edge, then bottom edge. SpaceOutParts uses it to sort for the X pass.
        /// </summary>
        public static int CompareXQ(Item a, Item b)
        {
            if (a.Bound.XMin < b.Bound.XMin - Tolerance)
                return -1;
            if (b.Bound.XMin < a.Bound.XMin - Tolerance)
                return 1;
            if (a.Bound.YMin < b.Bound.YMin - Tolerance)
                return -1;
            if (b.Bound.YMin < a.Bound.YMin - Tolerance)
                return 1;
            return 0;
        }

        /// <summary>
        /// If one bound lies wholly left of the other (within tolerance), it comes first.
        /// Otherwise, if their Y ranges do not overlap, the lower one comes first. Otherwise the
        /// order is by right edge, then CompareXQ.
        /// </summary>
        public static int CompareX(Item a, Item b)
        {
            if (a.Bound.XMax < b.Bound.XMin + Tolerance)
                return -1;
            if (b.Bound.XMax < a.Bound.XMin + Tolerance)
                return 1;
            if (a.Bound.YMin > b.Bound.YMax - Tolerance
                || b.Bound.YMin > a.Bound.YMax - Tolerance) {
                if (a.Bound.YMin < b.Bound.YMin)
                    return -1;
                return 1;
            }
            if (a.Bound.XMax < b.Bound.XMax - Tolerance)
                return -1;
            if (b.Bound.XMax < a.Bound.XMax - Tolerance)
                return 1;
            return CompareXQ(a, b);
        }

        /// <summary>
        /// Orders by bottom edge, then left edge. SpaceOutParts uses it to sort for the Y pass.
        /// </summary>
        public static int CompareYQ(Item a, Item b)
        {
            if (a.Bound.YMin < b.Bound.YMin - Tolerance)
                return -1;
            if (b.Bound.YMin < a.Bound.YMin - Tolerance)
                return 1;
            if (a.Bound.XMin < b.Bound.XMin - Tolerance)
                return -1;
            if (b.Bound.XMin < a.Bound.XMin - Tolerance)
                return 1;
            return 0;
        }

        /// <summary>
        /// Same rules as CompareX with the X and Y axes swapped.
        /// </summary>
        public static int CompareY(Item a, Item b)
        {
            if (a.Bound.YMax < b.Bound.YMin + Tolerance)
                return -1;
            if (b.Bound.YMax < a.Bound.YMin + Tolerance)
                return 1;
            if (a.Bound.XMin > b.Bound.XMax - Tolerance
                || b.Bound.XMin > a.Bound.XMax - Tolerance) {
                if (a.Bound.XMin < b.Bound.XMin)
                    return -1;
                return 1;
            }
            if (a.Bound.YMax < b.Bound.YMax - Tolerance)
                return -1;
            if (b.Bound.YMax < a.Bound.YMax - Tolerance)
                return 1;
            return CompareYQ(a, b);
        }
    }
}
