/*
 * Describes a stock sheet for nesting: its size, margins, grain, stock quantity, and optional
 * contours. The contours are either holes in a rectangular sheet or a set that includes an outer
 * shape. Area and usable area are computed one of three ways, depending on whether the sheet is a
 * plain rectangle, a rectangle with holes, or a shaped outline. The grain, margin and size setters
 * raise change notices only on a real change, and watchers such as NestPattern relay them.
 * PackingRect and GetPlinesForFillerAlgo derive the packable region from the margins, the bridge
 * gap and the machine's bounds.
 */
using PCp = System.Runtime.CompilerServices.CallerFilePathAttribute;
using PCl = System.Runtime.CompilerServices.CallerLineNumberAttribute;
using System.Collections.Immutable;

namespace Flux
{
    public class NestSheet : INotifyPropChanged
    {
        EGrain mGrain;
        Margin2 mMargin;
        int mPriority;
        int mQty;
        Size2 mSize;
        /// <summary>
        /// Null means no contours; both the setter and ImportSheetContours store null instead of an
        /// empty array.
        /// </summary>
        Pline[]? mSheetContours;
        int mUID;
        int _used;
        [AuDefault("")] string mName;
        PropChangedHandler? mPCHandler;

        public double Area
        {
            get
            {
                // A simple rectangle uses its full size, a rectangle with holes subtracts the hole
                // areas, and a shaped sheet counts outer contours as positive and inner ones as
                // negative.
                if (IsSimpleRectangle)
                    return Size.Area;
                if (IsRectangular)
                    return Size.Area - mSheetContours.Sum(a => a.Area);
                return mSheetContours.Sum(a => a.IsOuter ? a.Area : -a.Area);
            }
        }
        public EGrain Grain
        {
            get => mGrain;
            set
            {
                if (mGrain != value)
                {
                    mGrain = value;
                    PFire(EProp.SheetGrain);
                }
            }
        }
        public bool HasContours => mSheetContours != null;
        public bool IsSimpleRectangle
        {
            get
            {
                // A sheet with holes still counts as simple when every hole lies outside the
                // margin region, widened by 0.001, so Area and UsableArea ignore those holes.
                if (!HasContours)
                    return true;
                if (mSheetContours.Any(x => x.IsOuter))
                    return false;
                var nestRegion = new Bound2(mMargin.Left,
                                            mMargin.Bottom,
                                            mSize.X - mMargin.Right,
                                            mSize.Y - mMargin.Top).InflatedL(.001);
                return !mSheetContours.Any(a => nestRegion.Intersects(a.Bound));
            }
        }
        public bool IsRectangular => mSheetContours == null ? true : !mSheetContours.Any(x => x.IsOuter);
        public Margin2 Margin
        {
            get => mMargin;
            set
            {
                if (!mMargin.EQ(value))
                {
                    mMargin = value;
                    PFire(EProp.SheetMargin);
                }
            }
        }
        public int Priority
        {
            get => mPriority;
            set => mPriority = value;
        }
        public int Qty
        {
            get => mQty;
            set => mQty = value;
        }
        /// <summary>
        /// Clamped at zero: Qty 5 with Used 7 gives 0.
        /// </summary>
        public int Remain => Math.Max(0, Qty - Used);
        public Size2 Size
        {
            get => mSize;
            set
            {
                // Sizes equal within 1e-6 count as unchanged, so no notice fires.
                if (!mSize.EQ(value, 1e-6))
                {
                    mSize = value;
                    PFire(EProp.SheetSize);
                }
            }
        }
        public ImmutableArray<Pline> SheetContours
        {
            get => mSheetContours.ToIArray();
            set
            {
                if (value.IsDefaultOrEmpty)
                    mSheetContours = null;
                else
                    mSheetContours = value.ToArray();
            }
        }
        public int UID
        {
            get => mUID;
            set => mUID = value;
        }
        public double UsableArea
        {
            get
            {
                if (IsSimpleRectangle)
                    return (Size.X - mMargin.Left - mMargin.Right) * (Size.Y - mMargin.Top - mMargin.Bottom);
                if (IsRectangular)
                    return (Size.X - mMargin.Left - mMargin.Right) * (Size.Y - mMargin.Top - mMargin.Bottom) - mSheetContours.Sum(a => a.Area);
                // A shaped sheet ignores margins here and uses contour areas alone.
                return mSheetContours.Where(a => a.IsOuter).Sum(a => a.Area) - mSheetContours.Where(a => !a.IsOuter).Sum(a => a.Area);
            }
        }

        public int Used
        {
            get { return _used; }
            set { _used = value; }
        }

        public string Name { get => mName; set => mName = value; }
        internal void GetAngles(NestPart part, out int startAngleDeg, out int angleStepDeg)
        {
            // When both the sheet and the part have a grain, the step is the constraint's integer
            // value truncated to a multiple of 10, but never below 180. The start is 0 when the
            // grains match and 90 when they cross.
            if (Grain != EGrain.None && part.Grain != EGrain.None)
            {
                int angle = (int)part.Rotate;
                angleStepDeg = Math.Max(180, angle / 10 * 10);
                startAngleDeg = Grain == part.Grain ? 0 : 90;
                // For constraints beyond D90, the start becomes 360 when it differs from the
                // part's own start angle.
                if (part.Rotate > NestPart.ERotationConstraints.D90)
                {
                    NestPart.GetAngles(part.Rotate, out var ss, out var _);
                    if (startAngleDeg != ss)
                        startAngleDeg = 360;
                }
            }
            else
                NestPart.GetAngles(part.Rotate, out startAngleDeg, out angleStepDeg);
        }

        public bool ImportSheetContours(Drawing2? dwg)
        {
            if (dwg != null)
            {
                dwg.DoQuickMarkInOut(false);
                var outer = dwg.OuterPline;
                // Without an outer polyline, it returns false and leaves the sheet unchanged.
                if (outer == null)
                    return false;
                // Moves the contours so the outer bound's minimum corner sits at the origin, and
                // takes the sheet size from that bound.
                var vector = new Vector2(-outer.Bound.XMin, -outer.Bound.YMin);
                mSize = new(outer.Bound.Width, outer.Bound.Height);
                // A rectangular outline keeps only the holes. Any other outline keeps every closed
                // contour, including the outer one.
                if (outer.ShapeDesc.Id == ShapeId.Rectangle)
                    mSheetContours = dwg.ClosedPlines.Where(a => !a.Pline.IsOuter).Select(a => a.Pline.Clone().Move(vector.X, vector.Y).Freeze()).ToArray();
                else
                    mSheetContours = dwg.ClosedPlines.Select(a => a.Pline.Clone().Move(vector.X, vector.Y).Freeze()).ToArray();
                if (mSheetContours.Length == 0)
                    mSheetContours = null;
            }
            else
                mSheetContours = null;
            // mSize was set directly, so the Size setter's notice did not fire; this single
            // SheetSize notice covers both the size and the contours.
            PFire(EProp.SheetSize);
            return true;
        }

        public Bound2 PackingRect(double bridgeGap, CutConfig config)
        {
            // Each margin edge moves outward by half the bridge gap. A 1000x500 sheet with margins
            // of 10 and a bridge of 4 gives 8..992 by 8..492, before the result is combined with
            // the machine's bounds for this size.
            var halfBridge = bridgeGap / 2;
            Bound2 rect = new(mMargin.Left - halfBridge,
                              mMargin.Bottom - halfBridge,
                              mSize.X - mMargin.Right + halfBridge,
                              mSize.Y - mMargin.Top + halfBridge);
            return rect * config.Machine.GetSheetMachiningBounds(mSize).Item1;
        }


        internal List<Pline> GetPlinesForFillerAlgo(Bound2 limitingRect, double bridge, CutConfig config)
        {
            List<Pline> plines = [];
            // Creates offset from sheet outline inwards
            if (IsRectangular)
            {
                // The full sheet rectangle comes first, followed by the packing region clipped to
                // limitingRect. The largest piece of that intersection is kept.
                plines.Add(Pline.MakeRectangle(0, 0, mSize.X, mSize.Y));
                var packingRect = PackingRect(bridge, config);
                plines.Add(packingRect.EQ(limitingRect) ? Pline.MakeRectangle(packingRect) :
                                                          Boolean.Intersection(Pline.MakeRectangle(limitingRect), Pline.MakeRectangle(packingRect)).MaxBy(a => a.Area));
            }
            else
            {
                // A shaped sheet offsets its outer contour by the left margin, less half the
                // bridge and 0.001, and uses the left margin for every side.
                plines.AddM(Pline.MakeRectangle(0, 0, mSize.X, mSize.Y),
                            Boolean.Intersection(Pline.MakeRectangle(limitingRect),
                                                 mSheetContours.First(x => x.IsOuter).Offset(mMargin.Left - bridge * 0.5 - 0.001).MaxBy(a => a.Area)).MaxBy(a => a.Area));
            }
            if (mSheetContours != null)
                foreach (var plin in mSheetContours)
                {
                    // Each hole is offset by the negated amount, and every resulting piece is
                    // added.
                    if (!plin.IsOuter)
                        plines.AddRange(plin.Offset(-mMargin.Left + bridge * 0.5));
                }
            return plines;
        }

        /// <summary>
        /// The caller's file and line are filled in by the compiler through the caller-info
        /// attributes.
        /// </summary>
        public void PWatch(PropChangedHandler handler, [PCp] string file = "", [PCl] int line = 0) => BA.PWatch(ref mPCHandler, handler, file, line);

        public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler, handler);

        public void PFire(EProp prop) => mPCHandler.Fire(this, prop);
    }
}
