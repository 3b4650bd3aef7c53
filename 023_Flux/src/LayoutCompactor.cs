using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    internal class GravityProfile
    {
        private Bound2 Bound;
        private int Left;
        private int Right;
        private int Width;
        private int Bottom;
        private int Top;
        private int Height;
        private int[] BottomProfile; // The part's profile as seen from below
        private int[] TopProfile;    // The part's profile as seen from above
        private int[] LeftProfile;   // The part's profile as seen from the left side
        private int[] RightProfile;  // The part's profile as seen from the right side
        private const int INTERLOCKFUDGE = 2;
        private const int MOVEFUDGE = 2;
        private const int INSERTSAFETYFUDGE = 2;

        public GravityProfile(Outline outline)
        {
            Compute(outline);
        }

        public void Draw(bool iVertical, bool iLesser) // This one for debug
        {
            var oldLayer = Lux.Layer;
            Lux.Layer = ELayer.Scrap;

            var pts = new List<Point2>();
            if (iVertical)
            {
                int y = Bottom;
                foreach (var x in (iLesser ? LeftProfile : RightProfile))
                    pts.Add(new Point2(x, y++));
            }
            else // Horizontal
            {
                int x = Left;
                foreach (var y in (iLesser ? BottomProfile : TopProfile))
                    pts.Add(new Point2(x++, y));
            }
            Lux.Draw(EDraw.Circle, pts);

            Lux.Layer = oldLayer;
        }

        /// <summary>
        /// Returns the lowest Y offset at which this part, shifted by x, clears the ground array.
        /// The result is the largest ground minus bottom gap over the overlapped columns. It
        /// returns int.MaxValue when the part lies wholly outside the ground. It returns
        /// int.MinValue when the overlap is no wider than twice INTERLOCKFUDGE, because then no
        /// column is tested.
        /// </summary>
        public int GetDescentLimit(int[] ground, double x)
        {
            var attempt = x.RoundN();
            var start = Left + attempt;     // Where profile's left edge would land
            var end   = Right + attempt;    // Where its right edge would land

            if (end < 0 || start > ground.Length) 
                return int.MaxValue; // Completely off to one side

            int max = int.MinValue;
            // INTERLOCKFUDGE columns at each end are skipped, so a part may overhang its
            // neighbour's edge by two pixels. For example, a ground of 100 with start 0 tests
            // columns 2 to 97.
            int minX = Math.Max(0, start) + INTERLOCKFUDGE;
            int maxX = Math.Min(ground.Length, start + Width) - INTERLOCKFUDGE;
            for (int i = minX; i < maxX; i++)
                max = Math.Max(max, ground[i] - BottomProfile[i - start]);
            return max;
        }

        /// <summary>
        /// The horizontal twin of GetDescentLimit. It gives the leftmost X offset at which the
        /// part, shifted by y, clears the wall, and it has the same int.MaxValue and int.MinValue
        /// edge results.
        /// </summary>
        public int GetScootLimit(int[] lwall, double y)
        {
            var attempt = y.RoundN();
            var bottom = Bottom + attempt;
            var top = Top + attempt;

            if (top < 0 || bottom > lwall.Length)
                return int.MaxValue; // Completely off to top or bottom

            int max = int.MinValue;
            int minY = Math.Max(0, bottom) + INTERLOCKFUDGE;
            int maxY = Math.Min(lwall.Length, bottom + Height) - INTERLOCKFUDGE;
            for (int i = minY; i < maxY; i++)
                max = Math.Max(max, lwall[i] - LeftProfile[i - bottom]);
            return max;
        }

        /// <summary>
        /// Tries a leftward placement first, stepping up one pixel at a time from the bottom of
        /// sheetBound. If that fails, it tries a downward placement, stepping right one pixel at a
        /// time. The first fit wins, and the result is the part offset, not its corner.
        /// </summary>
        public NPoint2? TryAndInsert(int[] lw, int[] gr, Bound2 sheetBound)
        {
            // Offsets are chosen so the part's own bottom and top sit INTERLOCKFUDGE inside the
            // sheet bound.
            var attemptY = -Bottom + sheetBound.YMin.RoundN() + INTERLOCKFUDGE;
            var lastY = sheetBound.YMax.RoundN() - Top - INTERLOCKFUDGE;
            var listX = sheetBound.XMax.RoundN(); 
            while (attemptY <= lastY)
            {
                var sleft = GetScootLimit(lw, attemptY); // Can we scoot it?
                // An int.MinValue limit makes this test always pass. In that case the returned X
                // is int.MinValue.
                if (sleft + Right < listX - INTERLOCKFUDGE)
                    return new NPoint2(sleft, attemptY);

                ++attemptY; // Move up a bit and try again
            }

            var attemptX = -Left + sheetBound.XMin.RoundN() + INTERLOCKFUDGE;
            var lastX = sheetBound.XMax.RoundN() - Right - INTERLOCKFUDGE;
            var topY = sheetBound.YMax.RoundN();
            while (attemptX <= lastX)
            {
                var sdown = GetDescentLimit(gr, attemptX);
                if (sdown + Top < topY - INTERLOCKFUDGE)
                    return new NPoint2(attemptX, sdown);

                ++attemptX;
            }

            return null; // No room at all
        }

        /// <summary>
        /// Asks whether other, placed at offset v from this part, sits over a dip in this part's
        /// top. If so, moving one down would drag the other with it. The first checks reject cases
        /// where the X spans cannot overlap, or other lies wholly below this part's top.
        /// </summary>
        public bool IsInterlockedForDescent(GravityProfile other, Vector2 v)
        {
            var dx = v.X.RoundN();
            var dy = v.Y.RoundN();

            var ox = other.Left + dx - Left; // Other profile's relative start relative to this one
            if (ox < -other.Width || ox > Width || dy + other.Bottom > Top)
                return false; // No possible interlock

            // A second test on the real bounds with a 0.001 tolerance, since the rounded spans can
            // touch when the parts do not.
            if (v.X + other.Bound.XMax < Bound.XMin + 0.001 ||
                v.X + other.Bound.XMin > Bound.XMax - 0.001)
                return false; // We are not within moving distance

            // Any point where this profile is lower\less than the other is an interlock
            for (int i = Math.Max(0, ox), e = Math.Min(ox + other.Width, Width); i < e; i++)
                if (TopProfile[i] > other.BottomProfile[i - ox] + dy + INTERLOCKFUDGE)
                    return true; // Interlock

            return false; // No (potential) interlock
        }

        /// <summary>
        /// The horizontal twin of IsInterlockedForDescent. It compares this part's right profile
        /// against other's left profile, using other's offset v.
        /// </summary>
        public bool IsInterlockedForScoot(GravityProfile other, Vector2 v)
        {
            var dx = v.X.RoundN();
            var dy = v.Y.RoundN();

            var oy = other.Bottom + dy - Bottom; // Other profile's relative start relative to this one
            if (oy < -other.Height || oy > Height || dx + other.Left > Right)
                return false; // No possible interlock

            if (v.Y + other.Bound.YMax < Bound.YMin + 0.001 ||
                v.Y + other.Bound.YMin > Bound.YMax - 0.001)
                return false; // We are not within moving distance

            // Any point where this profile is lesser\righter than the other is an interlock
            for (int i = Math.Max(0, oy), e = Math.Min(oy + other.Height, Height); i < e; i++)
                if (RightProfile[i] > other.LeftProfile[i - oy] + dx + INTERLOCKFUDGE)
                    return true; // Interlock

            return false; // No interlock
        }

        /// <summary>
        /// Raises the ground to this part's top profile at position (px, py). Columns off the array
        /// are skipped, and the ground never lowers.
        /// </summary>
        public void UpdateGroundProfile(int[] ground, int px, int py)
        {
            var startX = px + Left;
            var end = startX + Width;
            for (int i = Math.Max(0, startX), e = Math.Min(ground.Length, end); i < e; i++)
                ground[i] = Math.Max(ground[i], TopProfile[i - startX] + py);
        }

        /// <summary>
        /// Pushes the left wall out to this part's right profile. It takes the max per row, so the
        /// wall only grows.
        /// </summary>
        public void UpdateLeftWallProfile(int[] lwall, int px, int py)
        {
            var startY = py + Bottom;
            var end = startY + Height;
            for (int i = Math.Max(0, startY), e = Math.Min(lwall.Length, end); i < e; i++)
                lwall[i] = Math.Max(lwall[i], RightProfile[i - startY] + px);
        }

        /// <summary>
        /// Records one raster pixel against all four profiles. Indices are clamped so a rounding
        /// overshoot at the bound edge lands in the first or last column or row instead of running
        /// off the array.
        /// </summary>
        private void CheckinPixel(int X, int Y)
        {
            var x = (X - Left).Clamp(0, Width - 1);
            var y = (Y - Bottom).Clamp(0, Height - 1);

            BottomProfile[x] = Math.Min(BottomProfile[x], Y);
            TopProfile[x]    = Math.Max(TopProfile[x], Y);
            LeftProfile[y]   = Math.Min(LeftProfile[y], X);
            RightProfile[y]  = Math.Max(RightProfile[y], X); 
        }

        /// <summary>
        /// Builds the four profiles in absolute rounded coordinates of the rotated outline. Width
        /// and Height are inclusive spans, so a bound from 3 to 7 gives 5 columns.
        /// </summary>
        private void Compute(Outline outline)
        {
            Bound = outline.Bound;
            Left = Bound.XMin.RoundN(); 
            Right = Bound.XMax.RoundN();
            Width = (Right - Left) + 1;
            Bottom = Bound.YMin.RoundN();
            Top = Bound.YMax.RoundN();
            Height = (Top - Bottom) + 1;

            // The sentinels let Min and Max take the first plotted pixel as is. Seal then replaces
            // any cell that no segment reached.
            BottomProfile = Enumerable.Repeat(int.MaxValue, Width).ToArray();
            TopProfile = Enumerable.Repeat(int.MinValue, Width).ToArray();
            LeftProfile = Enumerable.Repeat(int.MaxValue, Height).ToArray();
            RightProfile = Enumerable.Repeat(int.MinValue, Height).ToArray();

            foreach (var pl in outline.Plines)
                foreach (var seg in pl.Segs)
            {
                // This is a rudimentary raster which should be sufficient for our purposes,
                // because everything is or can be fully optimized so it lands on raster boundaries.
                var s = seg;
                PlotLine(s.A.X.RoundN(), s.A.Y.RoundN(), s.B.X.RoundN(), s.B.Y.RoundN());
            }

            Seal(); // Seal off any open sides - we're doing hulls here, not plotting
        }

        // This makes profiles complete - there will be no inaccessible interlocks
        private void Seal()
        {
            var v = int.MaxValue;
            var profiles = new int[][] { BottomProfile, TopProfile, LeftProfile, RightProfile };
            foreach (var p in profiles)
            {
                for (int i = 0, l = p.Length; i < l; ++i)
                    if (p[i] == v)
                        if (i > 0)
                            p[i] = p[i - 1];
                        else
                            p[i] = p.First(n => n != v);
                // Alternates the sentinel to match the order of the profiles array: MaxValue for
                // Bottom, MinValue for Top, MaxValue for Left, MinValue for Right.
                if (v == int.MaxValue)
                    v = int.MinValue;
                else
                    v = int.MaxValue;
            }
        }

        #region Line Raster Plotter (Adapted from Wikipedia)
        
        private void PlotLine(int x1, int y1, int x2, int y2)
        {
            if (x1 == x2)
            {
                if (y2 < y1)
                    BA.Swap(ref y1, ref y2);
                for (var y = y1; y <= y2; y++)
                    CheckinPixel(x1, y);
                return;
            }

            if (y1 == y2)
            {
                if (x2 < x1)
                    BA.Swap(ref x1, ref x2);
                for (var x = x1; x <= x2; x++)
                    CheckinPixel(x, y1);
                return;
            }

            if (Math.Abs(y2 - y1) < Math.Abs(x2 - x1))
            {
                if (x1 > x2)
                    PlotLineLow(x2, y2, x1, y1);
                else
                    PlotLineLow(x1, y1, x2, y2);
            }
            else
            {
                if (y1 > y2)
                    PlotLineHigh(x2, y2, x1, y1);
                else
                    PlotLineHigh(x1, y1, x2, y2);
            }
        }

        private void PlotLineLow(int x1, int y1, int x2, int y2)
        {
            var dx = x2 - x1;
            var dy = y2 - y1;
            var yi = 1;
            if (dy < 0)
            {
                yi = -1;
                dy = -dy;
            }
            var D = 2 * dy - dx;
            var y = y1;

            for (var x = x1; x <= x2; x++)
            {
                CheckinPixel(x, y);
                if (D > 0)
                {
                    y = y + yi;
                    D = D - 2 * dx;
                }
                D = D + 2 * dy;
            }
        }

        private void PlotLineHigh(int x1, int y1, int x2, int y2)
        {
            var dx = x2 - x1;
            var dy = y2 - y1;
            var xi = 1;
            if (dx < 0)
            {
                xi = -1;
                dx = -dx;
            }
            var D = 2 * dx - dy;
            var x = x1;

            for (var y = y1; y <= y2; y++)
            {
                CheckinPixel(x, y);
                if (D > 0)
                {
                    x = x + xi;
                    D = D - 2 * dy;
                }
                D = D + 2 * dx;
            }
        }

        #endregion
    }
    
    public class LayoutCompactor
    {
        private readonly NestPattern mPattern;
        private Size2 mSheetSize;
        private Margin2 mSheetMargins;
        private readonly List<Instance> mIs;
        private readonly Dictionary<NestPart, Item> mPartMap;
        private bool miModified, miInserted;
        private int mGroup;

        public LayoutCompactor(NestPattern pattern)
        {
            mPattern = pattern;
            mSheetSize = pattern.Sheet.Size;
            mSheetMargins = pattern.Sheet.Margin;
            mGroup = pattern.Group;

            mIs = new List<Instance>();
            mPartMap = new Dictionary<NestPart, Item>();
            foreach (var it in pattern.Elements) // From the NestJob into our synthesized mIs list
            {
                var item = GetItem(it.Part);
                foreach (var pt in it.Pts)
                    mIs.Add(new Instance(item, (Point2)pt, it.Angle));
            }
        }

        /// <summary>
        /// Runs a left pass, a down pass, and then a second left pass, whose wall feeds DoInserts.
        /// The pattern is rewritten only when something moved and, if parts were given, at least
        /// one was inserted.
        /// </summary>
        public bool Do(IList<NestPart> sortedParts)
        {
            CompactLeftwards();
            CompactDownwards();

            if (miModified) // We can't possibly gain by re-doing this unless something changed
            {
                var lw = CompactLeftwards();
                if (sortedParts != null)
                    DoInserts(lw, null, sortedParts);

                // When no part list is given, any movement alone is enough to write back.
                if (miInserted || sortedParts == null)
                {
                    // Write the result back to the pattern
                    // Note that we retained our insertions
                    mPattern.Elements.Clear();
                    foreach (var it in Inserts)
                        mPattern.Elements.Add(new NestInsert(it.Part, it.Position, it.Angle, NestInsert.EKind.Filler, false));
                    mPattern.PartsChanged(true);
                    return true; // Compaction was worthwhile
                }
            }

            return false;
        }

        /// <summary>
        /// Pops instances from the end of the sorted queue, which is the lowest CompareTo order,
        /// and moves each one with any interlocked partner. Each part then adds itself to the wall,
        /// so later parts stop against it. The wall has one entry per sheet row, starting at the
        /// left margin.
        /// </summary>
        public int[] CompactLeftwards()
        {
            // On the first pass, left\bottom margin is zero and for subsequent ones it is the previous compaction
            var wall = Enumerable.Repeat(mSheetMargins.Left.RoundN(), mSheetSize.Y.RoundN()).ToArray(); // Here it is

            foreach (var inst in mIs)
                inst.InGravityMode = false;

            var q = new List<Instance>(mIs);
            SortQ(q);

            while (q.Count > 0)
            {
                var current = q.RemoveLast(); // This one starts out the operation as a block of 1
                var block = GetMovingBlock(current, q, true);
                if (block != null)
                {
                    // Now for a fairly involved thing. We need to find the compaction limit by computing the 
                    // distance from each member of the moving block to each pixel in the hull of the object 
                    // it intersects with - taking the closest of all and compacting until that is zero.
                    var limit = double.MaxValue;
                    foreach (var blk in block)
                    {
                        var sl = blk.GP.GetScootLimit(wall, blk.Position.Y);
                        limit = Math.Min(limit, sl == int.MinValue ? 0.0 : blk.Position.X - sl - 1.0);
                    }

                    if (limit > 0 && limit != double.MaxValue)
                    {
                        foreach (var blk in block)
                            blk.Scoot(limit);
                        // Moving a pair can change interlock counts for the rest, so the queue is
                        // re-ranked. A single part is not re-ranked.
                        if (block.Count > 1)
                            SortQ(q);

                        miModified = true;
                    }
                }

                // This runs even when nothing moved, so unmoved parts still block the ones behind
                // them.
                current.GP.UpdateLeftWallProfile(wall, current.Position.X.RoundN(), current.Position.Y.RoundN());
            }

            return wall;
        }

        /// <summary>
        /// The vertical twin of CompactLeftwards. The ground has one entry per sheet column,
        /// starting at the bottom margin.
        /// </summary>
        public int[] CompactDownwards()
        {
            // On the first pass, left\bottom margin is zero and for subsequent runs it is whatever we did previously
            var ground = Enumerable.Repeat(mSheetMargins.Bottom.RoundN(), mSheetSize.X.RoundN()).ToArray(); // Here it is

            foreach (var inst in mIs)
                inst.InGravityMode = true;

            var q = new List<Instance>(mIs);
            SortQ(q);

            while (q.Count > 0) 
            {
                var current = q.RemoveLast(); // This one starts out the operation as a block of 1
                var block = GetMovingBlock(current, q, false);
                if (block != null)
                {
                    // Now for a fairly involved thing. We need to find the compaction limit by computing the 
                    // distance from each member of the moving block to each pixel in the hull of the object 
                    // it intersects with - taking the closest of all and compacting until that is zero.
                    var limit = double.MaxValue;
                    foreach (var blk in block)
                    {
                        var dl = blk.GP.GetDescentLimit(ground, blk.Position.X);
                        limit = Math.Min(limit, dl == int.MinValue ? 0.0 : blk.Position.Y - dl - 1.0);
                    }

                    if (limit > 0 && limit != double.MaxValue)
                    {
                        foreach (var blk in block)
                            blk.Descend(limit);
                        if (block.Count > 1)
                            SortQ(q);

                        miModified = true;
                    }
                }

                current.GP.UpdateGroundProfile(ground, current.Position.X.RoundN(), current.Position.Y.RoundN());
            }

            return ground;
        }

        /// <summary>
        /// Flips every instance to left-first ordering and re-sorts mIs in place before yielding.
        /// Reading this changes the order of mIs.
        /// </summary>
        public IEnumerable<Insert> Inserts
        {
            get
            {
                foreach (var inst in mIs)
                    inst.InGravityMode = false;
                mIs.Sort();
                mIs.Reverse();
                foreach (var it in mIs)
                    yield return new() 
                    {
                        Part = it.Itm.Part,
                        Position = it.Position,
                        Angle = it.Angle
                    };
            }
        }
        
        private bool CanInsert(NestPart part)
        {
            // A part can go in if either group is 0 or both groups are equal. This only applies
            // once the pattern itself accepts the part.
            if (mPattern.CanInsert(part))
                if (mGroup == 0 || part.Group == 0) // Intended to allow multi-group patterns
                    return true;
                else if (mGroup == part.Group)
                    return true;
            return false;
        }

        // Deliberately a limited-effort exercise, that optimizes the fewest parts possible
        private void DoInserts(int[] lw, int[] gr, IList<NestPart> parts)
        {
            var notes = mPattern.Notes;
            var minSize = (notes.StartRect.Area - mPattern.Payload) * 0.2;

            if (lw == null)
            {
                lw = Enumerable.Repeat(mSheetMargins.Left.RoundN(), mSheetSize.Y.RoundN()).ToArray();
                foreach (var inst in mIs)
                    inst.GP.UpdateLeftWallProfile(lw, inst.Position.X.RoundN(), inst.Position.Y.RoundN());
            }

            if (gr == null)
            {
                gr = Enumerable.Repeat(mSheetMargins.Bottom.RoundN(), mSheetSize.X.RoundN()).ToArray();
                foreach (var inst in mIs)
                    inst.GP.UpdateGroundProfile(gr, inst.Position.X.RoundN(), inst.Position.Y.RoundN());
            }

            foreach (var part in parts)
            {
                if (notes.Remain[part.Index].Finished || part.Payload > minSize || !CanInsert(part))
                    continue;

                var itm = GetItem(part);
                mPattern.Sheet.GetAngles(part, out int from, out int incr);
                for (var angle = from; angle < 360; angle += incr)
                {
                    var gp = itm.GetGP(IntExtensions.D2R(angle));
                    while (!notes.Remain[part.Index].Finished)
                    {
                        var pt = gp.TryAndInsert(lw, gr, notes.StartRect);
                        if (pt == null)
                            break;

                        var itmp = pt.Value;
                        mIs.Add(new Instance(itm, new Point2(itmp.X, itmp.Y), angle.D2R()));
                        notes.Remain[part.Index].Nested += 1;

                        if (mGroup == 0 && part.Group != 0)
                            mGroup = part.Group; // The first one we insert in a group-0 sheet sets the pattern group

                        // The profiles are updated at once, so the next attempt at this or any
                        // other part sees the newly placed copy.
                        gp.UpdateGroundProfile(gr, itmp.X, itmp.Y);
                        gp.UpdateLeftWallProfile(lw, itmp.X, itmp.Y);
                        miInserted = true;
                    }
                }
            }
        }

        private Item GetItem(NestPart part)
        {
            if (!mPartMap.TryGetValue(part, out var item))
                mPartMap[part] = item = new Item(part);
            return item;
        }

        // Gathers the instance together with whatever is interlocked with it; blocks of more than two are not moved
        private static List<Instance> GetMovingBlock(Instance current, List<Instance> queue, bool iScoot)
        {
            var block = new List<Instance> { current };
            for (int i = 0; i < block.Count; i++)
            {
                var member = block[i];
                foreach (var other in queue)
                {
                    if (!block.Contains(other))
                    {
                        var v = other.Position - member.Position;
                        if (iScoot)
                        {
                            if (member.GP.IsInterlockedForScoot(other.GP, v))
                                block.Add(other);
                        }
                        else if (member.GP.IsInterlockedForDescent(other.GP, v))
                            block.Add(other);
                    }

                    if (block.Count > 2)
                        return null; // Too big to move
                }
            }
            return block;
        }

        /// <summary>
        /// Counts for each instance, up to 2, how many others it interlocks with in the current
        /// mode, then sorts. The cap keeps counts in the range 0 to 2.
        /// </summary>
        private static void SortQ(List<Instance> queue)
        {
            foreach (var inst in queue)
                inst.InterlockCount = 0;

            for (int i = queue.Count - 1; i > 0; i--)
            {
                var later = queue[i];
                for (int j = i - 1; j >= 0; j--)
                {
                    var earlier = queue[j];
                    if (later.InterlockCount < 2 && later.IsInterlockedForMovement(earlier))
                        later.InterlockCount++;
                    if (earlier.InterlockCount < 2 && earlier.IsInterlockedForMovement(later))
                        earlier.InterlockCount++;
                }
            }

            queue.Sort();
        }

        public struct Insert
        {
            public NestPart Part;
            public double Angle;
            public Point2 Position;
        }

        private class Item
        {
            public readonly NestPart Part;
            private readonly Dictionary<int, GravityProfile> mGPMap = new ();

            public Item(NestPart part)
            {
                Part = part;
            }

            /// <summary>
            /// Profiles are cached by the angle in hundredths of a degree after normalising, so
            /// rotations within 0.005 degrees share one profile.
            /// </summary>
            public GravityProfile GetGP(double angle)
            {
                var index = (int)Math.Round(Geo.NormalizeAngle(angle).R2D() * 100.0);
                if (mGPMap.TryGetValue(index, out var value))
                    return value;

                return mGPMap[index] = new GravityProfile(Part.Data.NOutline.HalfBridgeOutline.Rotate(angle));
            }
        }

        private class Instance : IComparable<Instance>
        {
            public readonly Item Itm;
            public readonly double Angle;
            public Point2 Position;
            public bool InGravityMode;
            private GravityProfile _gp;
            /// <summary>
            /// NaN marks the cached edges as not yet computed. Scoot and Descend shift them in step
            /// with Position, and NaN minus any amount stays NaN.
            /// </summary>
            private double _left = double.NaN, _btm = double.NaN;

            public Instance(Item itm, Point2 position, double angle)
            {
                Itm = itm;
                Position = position;
                Angle = angle;
            }

            public double Left
            {
                get
                {
                    if (double.IsNaN(_left))
                        _left = Position.X + Itm.Part.GetRotatedBound(Angle).XMin;
                    return _left;
                }
            }

            public double Bottom
            {
                get
                {
                    if (double.IsNaN(_btm))
                        _btm = Position.Y + Itm.Part.GetRotatedBound(Angle).YMin;
                    return _btm;
                }
            }

            public GravityProfile GP
            {
                get
                {
                    if (_gp == null)
                        _gp = Itm.GetGP(Angle);
                    return _gp;
                }
            }

            public int InterlockCount { get; set; }

            public void Descend(double amount)
            {
                Position = Position.MoveY(-amount); 
                _btm -= amount;
            }

            public bool IsInterlockedForMovement(Instance other)
            {
                return InGravityMode ?
                    GP.IsInterlockedForDescent(other.GP, other.Position - Position) :
                    GP.IsInterlockedForScoot(other.GP, other.Position - Position);
            }

            public void Scoot(double amount)
            {
                Position = Position.MoveX(-amount);
                _left -= amount;
            }

            /// <summary>
            /// The order is reversed so that higher interlock counts sort first and the
            /// least-placed part sorts last. Position comparisons use a tolerance of 1 for Bottom
            /// in gravity mode and 0.001 elsewhere. Ties fall back to the part index.
            /// </summary>
            public int CompareTo(Instance other)
            {
                // Returns 1 if this one's index is less than the other, etc.
                // Want to sort on X position first because of the way compaction works.
                if (InterlockCount < other.InterlockCount)
                    return 1;
                if (InterlockCount > other.InterlockCount)
                    return -1;

                if (InGravityMode)
                {
                    // We are appropriately lesser if we are lower down
                    var t = Bottom;
                    var o = other.Bottom;
                    if (t < o - 1)
                        return 1;
                    if (t > o + 1)
                        return -1;
    
                    // Equally low - lesser if we are left of the other
                    t = Left; 
                    o = other.Left;
                    if (t < o - 0.001)
                        return 1;
                    if (t > o + 0.001)
                        return -1;
                }
                else
                {
                    // Appropriately lesser if we are more to the left
                    var t = Left; 
                    var o = other.Left;
                    if (t < o - 0.001)
                        return 1;
                    if (t > o + 0.001)
                        return -1;
    
                    // We are equally left - lesser if we are lower
                    t = Bottom;
                    o = other.Bottom;
                    if (t < o - 0.001)
                        return 1;
                    if (t > o + 0.001)
                        return -1;
                }

                // Keep insertions in a nice order
                return other.Itm.Part.Index - Itm.Part.Index;
            }
        }
    }
}
