/*
 * Finds spots on a sheet where a part can be placed and adds the part there. PixmapIter scans a
 * sheet pixel map for positions where a part's map is clear, testing a coarse cell in the Mini
 * maps before the 8 by 8 block of full-resolution positions under it, in an order set by the start
 * corner. PartInserter builds the layout's occupancy map once from the sheet, its margins, holes
 * and the placements already on it. It then takes the first clear point from each of a part's
 * iterators, scores the candidates by how far they sit toward the start edge and adds the winner
 * as a placement, merging its map so later inserts see it.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;

namespace Flux
{
    /// <summary>
    /// The scan cursor lives in the mX and mY fields rather than in locals, so Pts resumes where an
    /// earlier enumeration stopped, and once it has run to the end it yields nothing more.
    /// </summary>
    internal class PixmapIter
    {
        private readonly PixelMap mSheet;
        private readonly PixelMap mPart;
        private readonly PixelMap mSheetM;
        private readonly PixelMap mPartM;
        private readonly int mXMax;
        private readonly int mYMax;
        /// <summary>
        /// When true, x is the outer loop and each column is scanned fully in y before moving on;
        /// otherwise each row is scanned fully in x.
        /// </summary>
        private readonly bool mxFirst;
        private readonly bool miRightToLeft;
        private readonly bool miTopToDown;
        /// <summary>
        /// Coarse cursor in Mini cells; each cell covers full-resolution positions cell*8 to
        /// cell*8+7.
        /// </summary>
        int mX;
        int mY;
        /// <summary>
        /// Empty bounds mean no bevel test; IsClear only builds a bevel box when the part's bound
        /// is not empty.
        /// </summary>
        private readonly Bound2 mSheetBevelingBound = Bound2.Empty;
        private readonly Bound2 mPartBevelBound = Bound2.Empty;
        private readonly Vector2 mBevelOffset;
        private readonly Bound2 mSheetBevelingBoundM = Bound2.Empty;
        private readonly Bound2 mPartBevelBoundM = Bound2.Empty;
        private readonly Vector2 mBevelOffsetM;
        private readonly bool miConsiderSheetBevelMargin;
        public PixmapIter(PixelMap sheet, PixelMap part, 
                          ECorner startCorner, 
                          Bound2 sheetBevelingBound, 
                          (Bound2 b, Vector2 v) partBevelInfo,
                          bool considerBevelMargin,
                          bool xFirst = true)
        {
            mSheet = sheet;
            mPart = part;

            mSheetBevelingBound = sheetBevelingBound;
            mPartBevelBound = partBevelInfo.b;
            mBevelOffset = partBevelInfo.v;
            miConsiderSheetBevelMargin = considerBevelMargin;

            mSheetM = sheet.Mini;
            mPartM = part.Mini;

            // The bevel offset and bounds are divided by 8 to match the Mini maps, the same factor
            // the scan undoes with << 3.
            mBevelOffsetM = mBevelOffset / 8d;
            if (!mSheetBevelingBound.IsEmpty)
                mSheetBevelingBoundM = new Bound2(mSheetBevelingBound.XMin / 8f,
                                                  mSheetBevelingBound.YMin / 8f,
                                                  mSheetBevelingBound.XMax / 8f,
                                                  mSheetBevelingBound.YMax / 8f);

            if(!mPartBevelBound.IsEmpty)
                mPartBevelBoundM = new Bound2(mPartBevelBound.XMin / 8f,
                                              mPartBevelBound.YMin / 8f,
                                              mPartBevelBound.XMax / 8f,
                                              mPartBevelBound.YMax / 8f);


            // Coarse positions run from 0 to mXMax-1, keeping the part's Mini map inside the
            // sheet's. Example: sheet Mini 100 wide, part Mini 20 wide gives mXMax 80. With no
            // part Mini map nothing is subtracted.
            mXMax = mSheetM.Size.X - (mPartM?.Size.X ?? 0);
            mYMax = mSheetM.Size.Y - (mPartM?.Size.Y ?? 0);

            mxFirst = xFirst;

            // Left and bottom corners keep the default start of 0 and count up; right corners
            // start at the last column and count down.
            if (startCorner is ECorner.BottomRight or ECorner.TopRight)
            {
                mX = mXMax - 1;
                miRightToLeft = true;
            }

            // Top corners start at the highest y row, so top means large y here and the scan runs
            // toward y = 0.
            if (startCorner is ECorner.TopLeft or ECorner.TopRight)
            {
                mY = mYMax - 1;
                miTopToDown = true;
            }
        }
        //=========================================================================================
        public PixelMap Map => mPart;
        //=========================================================================================
        public IEnumerable<NPoint2> Pts
        {
            get
            {
                if (mxFirst)
                {
                    if (miRightToLeft)
                    {
                        if (miTopToDown)
                        {
                            while (mX >= 0)
                            {
                                // A coarse cell that passes the Mini test is expanded to its 8
                                // full-resolution columns and rows, scanned in the same direction
                                // as the coarse cursor. Example: mX = 3 gives x from 31 down to
                                // 24.
                                int minX = mX << 3;
                                int maxX = minX + 8;

                                while (mY >= 0)
                                {
                                    if (IsClear(mX, mY, true))
                                    {
                                        int minY = mY << 3;
                                        int maxY = minY + 8;

                                        for (int x = maxX - 1; x >= minX; x--)
                                            for (int y = maxY - 1; y >= minY; y--)
                                                if (IsClear(x, y, false))
                                                    yield return new NPoint2(x, y);
                                    }

                                    mY--;
                                }

                                // After a column is done, y restarts at its starting end for the
                                // next column.
                                mY = mYMax - 1;
                                mX--;
                            }
                        }
                        else
                        {
                            while (mX >= 0)
                            {
                                // In this branch maxX holds the lower edge and minX the upper
                                // edge, so x runs from minX-1 down to maxX.
                                int maxX = mX << 3;
                                int minX = maxX + 8;

                                while (mY < mYMax)
                                {
                                    if (IsClear(mX, mY, true))
                                    {
                                        int minY = mY << 3; 
                                        int maxY = minY + 8;

                                        for (int x = minX - 1; x >= maxX; x--)
                                            for (int y = minY; y < maxY; y++)
                                                if (IsClear(x, y, false))
                                                    yield return new NPoint2(x, y);
                                    }

                                    mY++;
                                }

                                mY = 0;
                                mX--;
                            }
                        }
                    }
                    else
                    {
                        if (miTopToDown)
                        {
                            while (mX < mXMax)
                            {
                                int minX = mX << 3; ;
                                int maxX = minX + 8;

                                while (mY >= 0)
                                { 
                                    if (IsClear(mX, mY, true))
                                    {
                                        int minY = mY << 3;
                                        int maxY = minY + 8;

                                        for (int x = minX; x < maxX; x++)
                                            for (int y = maxY - 1; y >= minY; y--)
                                                if (IsClear(x, y, false))
                                                    yield return new NPoint2(x, y);
                                    }

                                    mY--;
                                }

                                mY = mYMax - 1;
                                mX++;
                            }
                        }
                        else
                        {
                            while (mX < mXMax)
                            {
                                int maxX = mX << 3; ;
                                int minX = maxX + 8;

                                while (mY < mYMax)
                                {
                                    if (IsClear(mX, mY, true))
                                    {
                                        int minY = mY << 3;
                                        int maxY = minY + 8;

                                        for (int x = maxX; x < minX; x++)
                                            for (int y = minY; y < maxY; y++)
                                                if (IsClear(x, y, false))
                                                    yield return new NPoint2(x, y);
                                    }

                                    mY++;
                                }

                                mY = 0;
                                mX++;
                            }
                        }
                    }
                }
                else
                {
                    // Row-first branches: the loop variable x walks y coordinates and y walks x
                    // coordinates, so IsClear(y, x) and NPoint2(y, x) put them back in (x, y)
                    // order.
                    if (miRightToLeft)
                    {
                        if (miTopToDown)
                        {
                            while (mY >= 0)
                            {
                                int minY = mY << 3;
                                int maxY = minY + 8;

                                while (mX >= 0)
                                {
                                    if (IsClear(mX, mY, true))
                                    {
                                        int minX = mX << 3;
                                        int maxX = minX + 8;

                                        for (int x = maxY - 1; x >= minY; x--)
                                            for (int y = maxX - 1; y >= minX; y--)
                                                if (IsClear(y, x, false))
                                                    yield return new NPoint2(y, x);
                                    }

                                    mX--;
                                }

                                mX = mXMax - 1;
                                mY--;
                            }
                        }
                        else
                        {
                            while (mY < mYMax)
                            {
                                int maxY = mY << 3; ;
                                int minY = maxY + 8;

                                while (mX >= 0)
                                {
                                    if (IsClear(mX, mY, true))
                                    {
                                        int minX = mX << 3;
                                        int maxX = minX + 8;

                                        for (int x = maxY; x < minY; x++)
                                            for (int y = maxX - 1; y >= minX; y--)
                                                if (IsClear(y, x, false))
                                                    yield return new NPoint2(y, x);
                                    }

                                    mX--;
                                }

                                mX = mXMax - 1;
                                mY++;
                            }
                        }
                    }
                    else
                    {
                        if (miTopToDown)
                        {
                            while (mY >= 0)
                            {
                                int minY = mY << 3; ;
                                int maxY = minY + 8;

                                while (mX < mXMax)
                                {
                                    if (IsClear(mX, mY, true))
                                    {
                                        int minX = mX << 3;
                                        int maxX = minX + 8;

                                        for (int x = maxY - 1; x >= minY; x--)
                                            for (int y = minX; y < maxX; y++)
                                                if (IsClear(y, x, false))
                                                    yield return new NPoint2(y, x);
                                    }

                                    mX++;
                                }
                                
                                mX = 0;
                                mY--;
                            }
                        }
                        else
                        {
                            while (mY < mYMax)
                            {
                                int maxY = mY << 3; ;
                                int minY = maxY + 8;

                                while (mX < mXMax)
                                {
                                    if (IsClear(mX, mY, true))
                                    {
                                        int minX = mX << 3;
                                        int maxX = minX + 8;

                                        for (int x = maxY; x < minY; x++)
                                            for (int y = minX; y < maxX; y++)
                                                if (IsClear(y, x, false))
                                                    yield return new NPoint2(y, x);
                                    }

                                    mX++;
                                }
                                mX = 0;
                                mY++;
                            }
                        }
                    }
                }
            }
        }
        //=========================================================================================
        private bool IsClear(int x, int y, bool checkMini)
        { 
            // Without the bevel margin only the pixel maps decide, at full or Mini scale.
            if(!miConsiderSheetBevelMargin)
            {
                if (!checkMini)
                    return mSheet.IsClear(mPart, x, y);

                return mSheetM.IsClear(mPartM, x, y);
            }

            // Full-resolution or Mini values are picked together so the bevel box is built at the
            // same scale as the map test.
            var (sheet,
                 part,
                 partBevelBound,
                 bevelOffset,
                 sheetBevelingBound) = !checkMini ? (mSheet,
                                                     mPart,
                                                     mPartBevelBound,
                                                     mBevelOffset,
                                                     mSheetBevelingBound) : (mSheetM,
                                                                              mPartM,
                                                                              mPartBevelBoundM,
                                                                              mBevelOffsetM,
                                                                              mSheetBevelingBoundM);

            if(!partBevelBound.IsEmpty)
            {
                var partSize = partBevelBound.Size;
                // The part's bevel box is placed at the candidate plus the offset, rounded by
                // adding 0.5 and truncating. Example: offset (2.6, 1.4) at (10, 10) gives a box
                // starting at (13, 11).
                var min = new NPoint2(x + (int)(bevelOffset.X + 0.5), y + (int)(bevelOffset.Y + 0.5));

                var bevelBound = new Bound2(min.X, min.Y, min.X + partSize.X, min.Y + partSize.Y);

                // A box reaching outside the sheet's machining bound rejects the position before
                // the costlier pixel test runs.
                if (!sheetBevelingBound.Contains(bevelBound))
                    return false;
            }

            return sheet.IsClear(part, x, y);
       }
    }

    //========================================================================================
    public class PartInserter
    {
        public readonly Layout Lay;
        public readonly NestJob Job;
        /// <summary>
        /// Occupancy map of the sheet; Insert(FillerInsert) merges each placed part into it so
        /// later searches avoid that area.
        /// </summary>
        PixelMap mLayoutMap;
        /// <summary>
        /// Null when the sheet fits within the machine's machining bound.
        /// </summary>
        private PixelMap mBevelLayMap;
        /// <summary>
        /// Caches the NestPart found for each drawing; a failed lookup is cached as null too, so it
        /// is not repeated.
        /// </summary>
        private Dictionary<Drawing2, NestPart> mPartMap = new Dictionary<Drawing2, NestPart>();
        Bound2 mBevelMachingBound;
        double mSmall;
        bool mNestInHoles;
        bool miConsiderBevelMargin;

        //========================================================================================
        public PartInserter(Layout lay, NestJob job) 
        { 
            Lay = lay;
            Job = job;

            // The map must exist before SuggestInsert, which searches it.
            InItMap(); 
        }
        //========================================================================================
        public Point2 DefaultInsertPt(NestPart np)
        {
            // Parks a part below the sheet: x starts at 0 and moves past the right edge of every
            // placement lying wholly below y = 0.
            double x = 0;

            foreach (FlatArranger.Placement pcmt in Lay.Children)
            {
                Bound2 b = pcmt.GetBound();

                if (b.YMax < 0)
                    x = Math.Max(x, b.XMax);
            }

            // Shifts the drawing so its left edge sits at x and its top 10 units below 0. Example:
            // x 120, drawing XMin 5 and YMax 40 give (115, -50).
            return new Point2(x - np.Part.Dwg.Bound.XMin, -np.Part.Dwg.Bound.YMax - 10);
        }
        //========================================================================================
        public void Insert(NestJob.FillerInsert insert)
        {
            // Merging before adding the placement keeps the map in step with Lay, so the next
            // SuggestInsert sees this part.
            mLayoutMap.Merge(insert.Map, insert.Pt.X, insert.Pt.Y);

            NestInsert i = insert.Insert;

            Lay.Children.Add(new FlatArranger.Placement(i.Part.Part.CutTech, (Point2)i.Pts.First(), i.Angle));
        }
        //========================================================================================
        public void Insert(NestPart np)
        {
            // With no clear spot the part is parked off the sheet unrotated, where InItMap later
            // skips it.
            var insert = SuggestInsert(np);

            if (insert == null)
                Lay.Children.Add(new FlatArranger.Placement(np.Part.CutTech, 
                                                            DefaultInsertPt(np), 0));
            else
                Insert(insert);
        }
        //========================================================================================
        public NestJob.FillerInsert SuggestInsert(NestPart np)
        {
            var nis = new List<NestJob.FillerInsert>();

            // Calls for the same NestPart wait on each other rather than running their iterator
            // scans side by side.
            lock(np)
            {
                // Each iterator is scanned on its own thread; the bevel margin applies only if the
                // sheet exceeds the machining bound and the part has bevel contours.
                Parallel.ForEach(np.GetPixMapIterators(mLayoutMap,
                                                       Lay.SheetGrain,
                                                       Job.StartCorner,
                                                       mBevelMachingBound,
                                                       miConsiderBevelMargin && np.HasBevelContours,
                                                       false),
                    iter =>
                    {
                        foreach (var pt in iter.Pts)
                        {
                            // The list is shared across threads, hence the lock; break keeps only
                            // the first clear point, so each iterator adds at most one candidate.
                            lock (nis)
                            {
                                nis.Add(new NestJob.FillerInsert(null, np, pt, iter.Map));
                                break;
                            }
                        }
                    });
            }

            if (nis.Count > 0)
            {
                var corner = Job.StartCorner;                          

                foreach (var nij in nis)
                {
                    // The part centroid is rotated by the candidate's angle and moved to its
                    // insert point, giving the centroid's placed position.
                    var p = nij.Part.Part.Dwg.Centroid;
                    p = p.Rotate(nij.Insert.Angle);
                    p = p + nij.Insert.Pts.First();

                    // Product is 10 times the rounded bound edge plus the centroid x, so the edge
                    // toward the start corner dominates and the centroid breaks near ties.
                    // Example: XMin 12.345 and centroid x 40.1 give 123.5 + 40.1 = 163.6. From a
                    // right corner the sum uses XMax and is negated, so the lowest Product is
                    // still the best.
                    if (corner.OnLeftEdge())
                        nij.Product = 10 * nij.Bound.XMin.Round(2) + p.X.Round(2);
                    else
                        nij.Product = -(10 * nij.Bound.XMax.Round(2) + p.X.Round(2));
                }

                var best90 = nis.Where(a =>
                {
                    // The angle is rounded to whole degrees before the test, so 89.7 counts as 90
                    // and a right angle, while 45 does not.
                    double deg = a.Insert.Angle.R2D();
                    int a90 = (int)(deg + 0.5) % 90;

                    return a90 == 0;
                }).MinByOrDefault(a => a.Product);

                // MinByOrDefault above gives null when no candidate has a right angle; MinBy here
                // can rely on nis being non-empty.
                var best = nis.MinBy(a => a.Product);

                // The best right-angle candidate is preferred unless its XMin lies more than 10%
                // of the overall best's width past the overall best's XMin, or, from a right
                // corner, its XMax lies that far left of the overall best's XMax.
                if (best90 == null || (corner.OnLeftEdge()
                        ? best90.Bound.XMin > best.Bound.XMin + best.Bound.Width * 0.1
                        : best90.Bound.XMax < best.Bound.XMax - best.Bound.Width * 0.1))
                    return best;

                return best90;
            }

            // Null means no iterator found any clear position.
            return null;
        }
        //========================================================================================
        private void InItMap()
        {
            // Collects the outlines that mark space on the sheet: the full sheet rectangle, the
            // usable area inside the margins, holes and the parts already placed.
            var plines = new List<Pline>();
            Size2 sheetSize = Lay.SheetSize;

            plines.Add(Pline.MakeRectangle(0, 0, sheetSize.X, sheetSize.Y));

            Margin2 margin = Lay.SheetMargin;
            // Half the bridge widens the usable area past each margin. Example: sheet 3000 by
            // 1500, margins 10, bridge 4 gives the rectangle (8, 8) to (2992, 1492).
            double bridge = Job.Bridge / 2.0;
            double reqDist = Job.Config.ReqSpaceAroundAppPath;

            if (Lay.IsRectangleSheet)
            {
                plines.Add(Pline.MakeRectangle(new Bound2(
                                                margin.Left - bridge,
                                                margin.Bottom - bridge, 
                                                sheetSize.X - margin.Right + bridge, 
                                                sheetSize.Y - margin.Top + bridge)));
            }
            else
            { 
                // For a shaped sheet the margin rectangle is intersected with the largest loop of
                // the outline offset by margin.Left - bridge - 0.001, and the largest resulting
                // region is kept. Only margin.Left sets the outline offset.
                plines.Add(Boolean.Intersection(
                                Pline.MakeRectangle(new Bound2(
                                                margin.Left - bridge,
                                                margin.Bottom - bridge,
                                                sheetSize.X - margin.Right + bridge,
                                                sheetSize.Y - margin.Top + bridge)),
                                Lay.SheetOutline.Offset(margin.Left - bridge - 0.001).MaxBy(a => a.Area))
                                .MaxBy(a => a.Area));
            }

            // Inner contours are offset by the same amount with the opposite sign, and every
            // resulting loop is added.
            foreach (var pline in Lay.SheetContours)
                if(!pline.IsOuter)
                    plines.AddRange(pline.Offset(-margin.Left + bridge));

            mSmall = Job.Small;
            mNestInHoles = Job.NestInHoles;

            foreach (FlatArranger.Placement pcmt in Lay.PartPlacements)
            { 
                Bound2 b = pcmt.GetBound();

                // Placements whose bound lies wholly off the sheet, such as parts parked by
                // DefaultInsertPt, do not occupy the map.
                if (b.XMax < 0 || b.XMin > sheetSize.X || b.YMax < 0 || b.YMin > sheetSize.Y)
                    continue;

                plines.AddRange(GetPlines(pcmt));
            }

            // Half the bridge and half of ReqSpaceAroundAppPath go to the map along with the
            // outlines.
            mLayoutMap = new PixelMap(plines, 
                                      bridge, 
                                      reqDist / 2, 
                                      true, 
                                      2);

            var (_, machiningBound) = Job.Config.Machine.GetSheetMachiningBounds(sheetSize);

            mBevelMachingBound = machiningBound;

            // The bevel margin check is used only when the sheet does not fit the machine's
            // machining bound.
            miConsiderBevelMargin = !Job.Config.Machine.WillSheetFitInMachiningBound(sheetSize);

            mBevelLayMap = Job.Config.Machine.WillSheetFitInMachiningBound(Lay.SheetSize) ? 
                           null :
                           new(new List<Pline>(2)
                               {
                                   Pline.MakeRectangle(0, 0, sheetSize.X, sheetSize.Y),
                                   Pline.MakeRectangle(mBevelMachingBound)
                               },
                               2,
                               2,
                               true,
                               2);


        }
        //========================================================================================
        private IEnumerable<Pline> GetPlines(FlatArranger.Placement pcmt)
        {
            // The NestPart is found through the drawing owner's NestID and cached per drawing.
            var dwg = pcmt.OriginalTech.Dwg;

            if (!mPartMap.TryGetValue(dwg, out var np))
                mPartMap[dwg] = np = Job.GetPart(dwg.Owner.Info.NestID);

            // Placements whose part the job does not know add no outlines.
            if (np == null)
                return [];

            // Each outline is cloned before it is moved to the placement point, so Move does not
            // act on the objects GetRotatedPlines returned.
            return np.GetRotatedPlines(pcmt, true, mNestInHoles, mSmall)
                     .Select(a => a.Clone().Move(pcmt.Pt.X, pcmt.Pt.Y));
        }
        //=========================================================================================
    }
}
