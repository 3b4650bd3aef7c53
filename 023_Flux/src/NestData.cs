/*
 * Derives candidate nesting cells for one part: bounding rectangles for a single copy, rows and
 * columns of copies, touching pairs, and arrays of pairs, each with its size, spacing and unit
 * placements. The constructor computes area figures and the thin/long flag from the part's nest
 * outline. The Cells property builds the cell list on first read, using no-fit outlines that NFP
 * and RotNFP compute once and cache frozen. Every candidate passes through AddToCells, where
 * NestCell.Rank drops dominated entries. The list is then filtered by rotation constraint and
 * common-line length, sorted and post-processed, and Prep forces all of these caches in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    public partial class NestData
    {
        /// <summary>
        /// Result of RefreshLongPartSetting: which side of the drawing bound is the short one, or
        /// No when neither side qualifies or the slat option is off.
        /// </summary>
        public enum EThinLong
        {
            No,
            Horizontal,
            Vertical,
        }

        private class StSeg
        {
            internal readonly Segment Seg;
            internal readonly List<Segment> Overlapping = new List<Segment>();
            public StSeg(Segment seg) { Seg = seg; }
        }

        /// <summary>
        /// Object version read in PostLoad; stays 0 for instances built by the public constructor.
        /// </summary>
        private int _loadVersion;

        #region Fields

        /// <summary>
        /// Null until Cells is first read, then holds the built and sorted list.
        /// </summary>
        List<NestCell> mCells;
        /// <summary>
        /// Left at 0 when the nest outline is empty, because the constructor returns before
        /// assigning them.
        /// </summary>
        readonly double mFuzzyPayload, mPayload;
        double mAccuratePayload;
        readonly double mBiasedPayload;
        EThinLong mThinLong;
        /// <summary>
        /// Outline rotated by pi, built on first use through RotNOutline.
        /// </summary>
        NestOutline _rotNOutline;
        #endregion

        readonly Part mOwner;
        readonly NestPart.ERotationConstraints mRoc;
        readonly bool miNoPairedCells;
        int mNextUID;
        Pline _rotNFP;
        Pline _kwrotNFP;
        Pline _NFP;
        Pline _kwNFP;
        NestOutline mNOutline;
        /// <summary>
        /// mCellDiscriminate is a hundredth of the outline bound diagonal. It is the tolerance
        /// handed to NestCell.Rank, and the floor for point spacing when sampling NFP edges.
        /// </summary>
        double mHalfBridge, mKerfWidth, mCellDiscriminate;
        /// <summary>
        /// Built in Cells only when kerf width is positive, before the kerf-aware array pass and
        /// before any pair or pair-array common-line lengths are computed.
        /// </summary>
        CLValidator _CLValidator;

        /// <summary>
        /// Sets only the owner, rotation and geometry fields, then returns early if the nest
        /// outline is empty. Otherwise it fills the payload figures, the cell tolerance and the
        /// thin/long flag. Cells are not built here.
        /// </summary>
        public NestData(Part part, double halfBridge, NestPart.ERotationConstraints roc, LayoutSettings set, double kerfWidth, bool iNoPairsReq = false)
        {
            // Quadratic scale factor on the area divided by 1e6. Example: an area of 1e6 gives x =
            // 1, so 0.5 - 0.05 + 1.05 = 1.5; an area near 0 gives about 1.05.
            double getBias(double boundArea)
            {
                boundArea /= 1e6;
                return 0.5 * boundArea * boundArea - 0.05 * boundArea + 1.05;
            }

            mOwner = part;
            mOwner.Dwg.PrepareForCAM();
            mRoc = roc;
            mHalfBridge = halfBridge;
            mKerfWidth = kerfWidth;
            // The bridge width passed down is floored at 1e-6, so a zero half bridge still
            // requests a positive offset.
            mNOutline = mOwner.GetNestOutline(Math.Max(mHalfBridge * 2, 1e-6), mKerfWidth, true, true);
            miNoPairedCells = iNoPairsReq;

            if (mNOutline.IsEmpty)
                return;

            mBiasedPayload = mPayload = mNOutline.OriginalOutline.Area;
            mAccuratePayload = mOwner.Dwg.Area;

            var a = mNOutline.OriginalOutline.Bound;
            // Free rotation measures the oriented minimum box; any other constraint uses the
            // axis-aligned bound.
            if (roc == NestPart.ERotationConstraints.Free)
                mFuzzyPayload = mNOutline.OriginalOutline.OBBSize.Area;  // this is good default, with other options we might need to increase or decrease this amt
            else
                mFuzzyPayload = a.Area;

            // For D180 and above the bias is driven by the squared diagonal, otherwise by the box
            // area. Example: payload 400 in a 20 x 30 bound gives bias about 1.05, so biased
            // payload is about 420.
            mBiasedPayload *= getBias(roc >= NestPart.ERotationConstraints.D180 ? a.Diagonal * a.Diagonal : mFuzzyPayload);
            // Averages the biased payload with the box area. Continuing the example: (420 + 600) /
            // 2 is about 510.
            mFuzzyPayload = (mBiasedPayload + mFuzzyPayload) * 0.5;

            mCellDiscriminate = a.Diagonal / 100;
            RefreshLongPartSetting(set);
        }

        // For deserialization
        NestData()
        { }
        /// <summary>
        /// Stored data older than version 10 gets AccuratePayload recomputed from the drawing area;
        /// this needs mOwner to be loaded already.
        /// </summary>
        [PostLoad]
        void PostLoad()
        {
            _loadVersion = AuType.ObjVersion;
            if (_loadVersion < 10)
                mAccuratePayload = mOwner.Dwg.Area;
        }

        /// <summary>
        /// Resets to No first, so a null settings object or a disabled option clears any earlier
        /// flag.
        /// </summary>
        public void RefreshLongPartSetting(LayoutSettings set)
        {
            mThinLong = EThinLong.No;

            if (set == null)
                return;
            if (set.Nest.LongPartsAcrossSlats)
            {
                double brBound = set.Support.SlatDistance;
                var partBound = mOwner.Dwg.PlineBound;
                // Horizontal needs the height below twice the width and below twice the slat
                // distance. Example: a 100 x 30 bound with slats 50 apart gives 30 < 200 and 30 <
                // 100, so Horizontal.
                if (partBound.Height < partBound.Width * 2 + 1e-6 && partBound.Height < brBound * 2 - 1e-6)
                    mThinLong = EThinLong.Horizontal;
                else
                {
                    // Vertical is tested only when Horizontal failed, with width and height
                    // swapped.
                    if (partBound.Width < partBound.Height * 2 + 1e-6 && partBound.Width < brBound * 2 - 1e-6)
                        mThinLong = EThinLong.Vertical;
                }
            }
        }

        /// <summary>
        /// True when the part's long direction, rotated by the given angle, points mostly along Y.
        /// Parts without a thin/long flag are never penalized.
        /// </summary>
        public bool PenalizeForThisAngle(double angle, bool slatsAlongX)
        {
            if (mThinLong == EThinLong.No)
                return false;
            // Starts from unit X when the flag is Horizontal and slats are not along X, or the
            // reverse; otherwise from unit Y. Example: Horizontal, slatsAlongX false, angle pi/2
            // gives a Y component of magnitude 1, so the method returns true.
            Vector2 thinLongXAxis = (((mThinLong == EThinLong.Horizontal) ^ slatsAlongX) ? new Vector2(1, 0) : new Vector2(0, 1)).Rotated(angle);
            if (Math.Abs(thinLongXAxis.Y) > 0.85)
                return true;
            return false;
        }


        #region Properties

        internal int Version => _loadVersion;
        /// <summary>
        /// Lazily builds the cell list in stages. Order matters because later stages read mCells
        /// and the cached NFPs filled by earlier ones.
        /// </summary>
        public IList<NestCell> Cells
        {
            get
            {
                if (mCells == null)
                {
                    mCells = new List<NestCell>();

                    #region singletons

                    // Singletons go in first so GoodPointsOnNFP, called from GetArrayCells, can
                    // read their angles when Ang is not positive.
                    var singletonCells = GetSingletonCells();
                    mCells.AddRange(singletonCells);
                    #endregion

                    #region array cells

                    var arrayCells = GetArrayCells(false);
                    if (mKerfWidth > 0)
                    {
                        // Must exist before the kerf-aware pass on the next line and before any
                        // pair common-line length is computed.
                        _CLValidator = new CLValidator(mKerfWidth, mHalfBridge * 2);
                        var pairs = GetArrayCells(true).Where(a => a.CommonlineLength > 0).ToList();
                        // Merges the plain array cells into the kerf-aware ones with positive
                        // common line, keeping only cells Rank does not dominate.
                        foreach (var one in arrayCells)
                            AddToCells(pairs, one);
                        arrayCells = pairs;
                    }
                        
                    // Discards the singletons added above; from here mCells holds only array, pair
                    // and pair-array cells.
                    mCells.Clear(); 
                    mCells.AddRange(arrayCells);

                    // For Ang of 90 or less, each array cell also gets a copy rotated by 90
                    // degrees.
                    if (Ang <= 90)
                        mCells.AddRange(arrayCells.Select(a => a.MakeRotated90()));
                    #endregion

                    #region paired cells

                    if (!miNoPairedCells)
                    {
                        var pairCells = new List<(NestCell cell, bool consider180)>();
                        if (mKerfWidth > 0)
                            pairCells.AddRange(GetPairCells(true));
                        pairCells.AddRange(GetPairCells(false));

                        foreach (var one in pairCells)
                            AddToCells(mCells, one.cell);

                        //Tie them up into arrays (consider P targets of singletons?) - this is like brick laying?
                        {
                            // Pair arrays grow from pairs marked consider180 whose first unit
                            // angle is zero, plus every Pair-kind cell that survived in mCells.
                            var pcells = pairCells.Where(a => a.consider180 && DoubleExtensions.IsZero(a.cell.Units[0].Angle)).Select(a => a.cell).Union(mCells.Where(a => a.Kind == NestCell.EKind.Pair)).ToList();
                            if (mKerfWidth > 0)
                                GatherPairArrayCells(mCells, pcells, true);
                            GatherPairArrayCells(mCells, pcells, false);
                        }
                    }

                    // Offset constraints keep only cells whose units all sit at a quarter turn.
                    // D180Offset accepts either sign; D360Offset accepts only +pi/2.
                    if (mRoc == NestPart.ERotationConstraints.D180Offset)
                        mCells.RemoveIf(a => a.Units.Any(x => !MiscExtensions1.EQ(Math.Abs(x.Angle), Math.PI / 2)));
                    else if (mRoc == NestPart.ERotationConstraints.D360Offset)
                        mCells.RemoveIf(a => a.Units.Any(x => !MiscExtensions1.EQ(x.Angle, Math.PI / 2)));
                    #endregion

                    #region last minute cleanups

                    if (mKerfWidth > 0)
                    {
                        if (mCells.Any(a => a.KW))
                        {
                            // Cutoff is half the largest common line among kerf-aware cells.
                            // Example: a maximum of 80 gives 40, so a kerf-aware cell with 30 is
                            // removed.
                            var cutOffCL = mCells.Where(a => a.KW).Select(a => a.CommonlineLength).Max() * 0.5;
                            // Remove any cell with many repeats and low common-line
                            mCells.RemoveIf(a => a.KW && a.CommonlineLength < cutOffCL);
                        }
                    }

                    // Sorting uses NestCell's own ordering; post-processing runs last, on the
                    // final set only.
                    mCells.Sort();
                    mCells.ForEach(a => a.PostProcess(mNOutline.HalfBridgeOutline));
                    #endregion
                }
                return mCells;
            }
        }

        public double FuzzyPayload => mFuzzyPayload;
        public double Payload => mPayload;
        public double AccuratePayload => mAccuratePayload;
        public double BiasedPayload => mBiasedPayload;
        public EThinLong ThinLong => mThinLong;

        public NestOutline NOutline => mNOutline;

        NestOutline RotNOutline => _rotNOutline ?? (_rotNOutline = mNOutline.Rotated(Math.PI));

        public Part Owner => mOwner;

        public NestPart.ERotationConstraints Roc => mRoc;

        public bool NoPairedCells => miNoPairedCells;

        /// <summary>
        /// Both Offset constraints behave as 90 here; every other constraint uses its enum value.
        /// </summary>
        int Ang => mRoc == NestPart.ERotationConstraints.D180Offset || mRoc == NestPart.ERotationConstraints.D360Offset ? 90 : (int)mRoc;

        /// <summary>
        /// Touching offsets between two copies in the same orientation: the points where axis lines
        /// through the origin cross the self no-fit outline.
        /// </summary>
        List<Point2> GoodPointsOnNFP(bool kw)
        {
            var pts = new List<Point2>();
            // With a positive Ang the lines are the X axis, plus the Y axis for D90. Otherwise
            // each singleton's angle and its perpendicular are used, so mCells must already hold
            // the singletons.
            if (Ang > 0)
            {
                NFP(kw).GetFastIntersections(Point2.Zero, 0, pts);
                if (Ang == (int)NestPart.ERotationConstraints.D90)
                    NFP(kw).GetFastIntersections(Point2.Zero, Math.PI / 2, pts);
            }
            else
            {
                foreach (var one in mCells.Where(a => a.Kind == NestCell.EKind.Singleton))
                {
                    NFP(kw).GetFastIntersections(Point2.Zero, -one.Units[0].Angle, pts);
                    NFP(kw).GetFastIntersections(Point2.Zero, -one.Units[0].Angle + Math.PI / 2, pts);
                }
            }

            /* Remove points that lead to retrogates on the boundary. These are points that are not accessible by payload moves only - even if we rotate both parts 180 degrees*/
            for (var a = pts.Count - 1; a >= 0; a--)
            {
                // Keeps points on or above the line y = -x, with a small tolerance. Example: (1,
                // -0.5) is kept, (1, -2) is dropped, and (-1, 0.5) is dropped because 0.5 < 1.001.
                var pt = pts[a];
                if (pt.X >= 0)
                {
                    if (pt.Y < -pt.X - 0.001)
                        pts.RemoveAt(a);
                }
                else
                {
                    if (pt.Y < -pt.X + 0.001)
                        pts.RemoveAt(a);
                }
            }
            return pts;
        }


        /// <summary>
        /// Plain counter storage; nothing in this class changes it.
        /// </summary>
        internal int NextUID
        {
            get => mNextUID;
            set => mNextUID = value;
        }

        /// <summary>
        /// NFP of the outline against its pi-rotated copy, plain or kerf version. Only the piece
        /// with the largest bound area is kept, then frozen and cached.
        /// </summary>
        Pline RotNFP(bool kw)
        {
            if (kw)
                return _kwrotNFP ?? (_kwrotNFP = mNOutline.KWOutline.ComputeNFP(RotNOutline.KWOutline).MaxBy(a => a.Bound.Area).Freeze());
            return _rotNFP ?? (_rotNFP = mNOutline.ComputeNFP(RotNOutline).MaxBy(a => a.Bound.Area).Freeze());
        }

        /// <summary>
        /// Self NFP; the kerf version uses ComputeNFPWithSelf on the kerf outline. Cached like
        /// RotNFP, so callers share one frozen instance.
        /// </summary>
        Pline NFP(bool kw)
        {
            if (kw)
                return _kwNFP ?? (_kwNFP = mNOutline.KWOutline.ComputeNFPWithSelf().MaxBy(a => a.Bound.Area).Freeze());
            return _NFP ?? (_NFP = mNOutline.ComputeNFP(mNOutline).MaxBy(a => a.Bound.Area).Freeze());
        }

        /// <summary>
        /// Non-kerf cells report 0. Kerf cells are measured against the kerf outline with curves,
        /// using the validator built in Cells.
        /// </summary>
        public float GetCommonlineLength(NestCell cell)
        {
            if (!cell.KW)
                return 0;
            return (float)_CLValidator.GetCommonlineLength(cell, mNOutline.KWOutlineWithCurves);
        }

        #endregion

        /// <summary>
        /// Warms the rotated outline, then the plain NFPs, then the kerf NFPs when kerf width is
        /// positive, and finally the cell list.
        /// </summary>
        public void Prep()
        {
            _ = RotNOutline;

            NFP(false);
            RotNFP(false);
            if (mKerfWidth > 0)
            {
                NFP(true);
                RotNFP(true);
            }
            _ = Cells;
        }
        #region Cell creation funcs

        /// <summary>
        /// Returns false when the new cell is rejected. Kerf cells without a positive common line
        /// are rejected outright.
        /// </summary>
        bool AddToCells(List<NestCell> cells, NestCell one)
        {
            //Prefer cells that have no wasted space and are arrays

            //If we need KW compatibility, the cell must have non-zero external CL
            if (one.KW && one.CommonlineLength <= 0)
                return false;
            // Walks backwards so RemoveAt does not shift unvisited entries. Rank 1 means an
            // existing cell wins; -1 means the new one displaces it.
            for (var b = cells.Count - 1; b >= 0; b--)
            {
                var cmp = cells[b].Rank(one, mCellDiscriminate);
                if (cmp == 1)
                    return false;
                if (cmp == -1)
                    cells.RemoveAt(b);
            }

            cells.Add(one);
            return true;
        }

        /// <summary>
        /// Each accepted touching offset defines a row direction; spacing along the column is then
        /// found from the NFP. Up to two cells are produced per offset.
        /// </summary>
        List<NestCell> GetArrayCells(bool kw)
        {
            var pts = mNOutline.HalfBridgeOutline.RawPts.ToArray();
            var nfp = NFP(kw);
            var cells = new List<NestCell>();
            var tempPts = new List<Point2>();

            //Points to consider are only those on the outline midway
            foreach (var pt in GoodPointsOnNFP(kw))
            {
                var ptVector = (Vector2)pt;          //sliding window X axis
                var rowAngle = Math.Atan2(ptVector.Y, ptVector.X);
                var colAngle = rowAngle + Math.PI / 2;

                // Keeps row angles from 0 up to just below pi/2. Example: (10, 0) passes, while
                // (0, 10) and (-5, 5) do not.
                if ((-rowAngle >= -Math.PI / 2 + 1e-6 && -rowAngle <= 1e-6))
                {
                    var rowVector = Vector2.UnitVec(colAngle);

                    // Row-aligned bound of the half-bridge points, giving the cell width and
                    // height.
                    var lb = Geo.GetAlignedBound(pts, rowAngle);
                    tempPts.Clear();
                    if (nfp.GetFastIntersections(Point2.Zero, colAngle, tempPts))
                    {
                        //Find the size of our direction vector
                        double colLen = ptVector.Length;
                        // Nearest NFP crossing on the positive column side of the origin: the
                        // smallest gap at which the next row touches.
                        double step = tempPts.Where(a => (a - Point2.Zero).Dot(rowVector) > 0).Min(a => a.DistTo(Point2.Zero));

                        double newStep = step;
                        double newColumnLength = colLen;
                        // Steps outward by whole row pitches in both directions until a probe line
                        // misses the NFP. Each hit widens newStep or newColumnLength to its
                        // farthest crossing.
                        for (var xDirection = -1; xDirection <= 1; xDirection += 2)
                        {
                            for (var tries = 1;; tries++)
                            {
                                var altRefPt = Point2.Zero.RadialMove(colLen * tries * xDirection, rowAngle);
                                tempPts.Clear();
                                if (!nfp.GetFastIntersections(altRefPt, colAngle, tempPts))
                                    break;
                                var localRowLen = tempPts.Max(a => a.DistTo(altRefPt));
                                newStep = Math.Max(newStep, localRowLen);
                            }

                            for (var tries = 1;; tries++)
                            {
                                var altRefPt = Point2.Zero.RadialMove(step * tries * xDirection, colAngle);
                                tempPts.Clear();
                                if (!nfp.GetFastIntersections(altRefPt, rowAngle, tempPts))
                                    break;

                                var localColLength = tempPts.Max(a => a.DistTo(altRefPt));
                                newColumnLength = Math.Max(newColumnLength, localColLength);
                            }
                        }

                        // The unit places the outline at the bound's lower-left corner in
                        // row-aligned terms.
                        var refPt = new Point2(lb.XMin, lb.YMin);
                        var refPtRot = refPt.Rotate(rowAngle);
                        var cell = new NestCell(this, lb.Width, lb.Height, colLen, newStep, Payload, NestCell.EKind.Array, kw);
                        cell.SetUnit(new NestCell.Unit(rowAngle, refPtRot.Rotate(-rowAngle)));

                        cells.Add(cell);

                        // Add the subrow only if compatible with the row - this compatibility is checked using the NFP above
                        if (!newColumnLength.EQ(colLen, 0.01)
                            || !newStep.EQ(step, 0.01))
                        {
                            cell = new NestCell(this, lb.Width, lb.Height, newColumnLength, step, Payload, NestCell.EKind.Array, kw);
                            cell.SetUnit(new NestCell.Unit(rowAngle, refPtRot.Rotate(-rowAngle)));
                            cells.Add(cell);
                        }
                    }
                }
            }

            return cells;
        }

        /// <summary>
        /// Lazily yields pair placements: a second copy, pi-rotated for constraints up to
        /// D180Offset, set at each touching point. Each combined point set becomes one cell per
        /// bounding box, plus a 90-degree variant when Ang is below D180.
        /// </summary>
        IEnumerable<(NestCell cell, bool consider180)> GetPairCells(bool kw)
        {
            // For constraints up to D180Offset (181), the second part of a pair is the 180 degree copy.
            var oneIsRotated = (int)mRoc <= (int)NestPart.ERotationConstraints.D180Offset;
            // A tenth of the outline diagonal; GetPointsOn uses it as the edge length that can
            // mark a vertex consider180.
            var extraBound = mNOutline.HalfBridgeOutline.Bound.Diagonal * 0.1;
            var outlineOne = oneIsRotated ? RotNOutline.HalfBridgeOutline : mNOutline.HalfBridgeOutline;
            var ptsOne = mNOutline.HalfBridgeOutline.RawPts.ToArray();
            var ptsTwo = outlineOne.RawPts.ToArray();
            var ptsAll = ptsOne.ToList();
            var nfp = oneIsRotated ? RotNFP(kw) : NFP(kw);
            var rotAngle = oneIsRotated ? Math.PI : 0d;

            IEnumerable<(Point2 pt, bool consider180)> points = null;
            var stationary = GetOutline(false, kw);
            
            // For the rotated case, the sums of the bound's min and max coordinates, which is
            // twice its center; otherwise the origin.
            var zeroPt = oneIsRotated ? Geo.P2(stationary.ExactBound.XMax + stationary.ExactBound.XMin, stationary.ExactBound.YMax + stationary.ExactBound.YMin) : Point2.Zero;
            if (!kw)
                points = GetPointsOn(nfp, zeroPt, 0, Math.Max(5, mCellDiscriminate), extraBound);
            else
                points = GetPointsOn_KW(nfp, mNOutline.KWOutlineWithCurves, oneIsRotated ? RotNOutline.KWOutlineWithCurves : mNOutline.KWOutlineWithCurves, zeroPt, Ang, extraBound);

            foreach (var it in points)
            {
                // The first copy's points stay at the front of ptsAll and the shifted second copy
                // is appended; they are removed again after each point.
                var shift = (Vector2)it.pt;
                ptsAll.AddRange(ptsTwo.Select(a => a + shift));
                foreach (var box in GetOBBBoxes(ptsAll))
                {
                    // Unit one undoes the box rotation and origin. Unit two adds rotAngle and is
                    // offset by the same shift in the rotated frame.
                    var cell = new NestCell(this, box.Width, box.Height, Payload, NestCell.EKind.Pair, kw) { 
                        Units = new[] { new NestCell.Unit { Angle = -box.Angle, Shift = -(Vector2)box.Org.Rotate(-box.Angle) },
                                        new NestCell.Unit { Angle = -box.Angle + rotAngle, Shift = -(Vector2)((box.Org - shift).Rotate(-box.Angle)) }},
                    };
                    cell.CommonlineLength = GetCommonlineLength(cell);
                    yield return (cell, it.consider180);

                    if (Ang < (int)NestPart.ERotationConstraints.D180)
                    {
                        cell = new NestCell(this, box.Height, box.Width, Payload, NestCell.EKind.Pair, kw) { 
                            Units = new[] { new NestCell.Unit { Angle = -box.Angle, Shift = -(Vector2)box.Org.Rotate(-box.Angle) },
                                            new NestCell.Unit { Angle = -box.Angle + rotAngle, Shift = -(Vector2)((box.Org - shift).Rotate(-box.Angle)) }},
                        };
                        cell.RotateUnits90();
                        cell.CommonlineLength = GetCommonlineLength(cell);
                        yield return (cell, it.consider180);
                    }
                }

                // Restores ptsAll to the first copy's points before the next touching point.
                ptsAll.RemoveRange(ptsOne.Length, ptsTwo.Length);
            }
        }
        /// <summary>
        /// Tries to repeat each pair as a unit along rows and columns. Pair arrays are added to
        /// cells through AddToCells, using the union of NFPs the second slot brings.
        /// </summary>
        void GatherPairArrayCells(List<NestCell> cells, List<NestCell> pairCells, bool kw)
        {
            // There is a cell that is a pair, so consider building up an array
            var pairKinds = pairCells.Where(a => !kw || a.KW).ToList();

            // Skips the whole pass when the smallest pair's area is within 1 of twice the smallest
            // singleton's. Example: a singleton of 50 and a pair of 100.5 return early.
            var singleton = cells.Where(a => a.Kind == NestCell.EKind.Singleton).MinByOrDefault(a => a.Bound.Area);
            var minPair = pairKinds.MinByOrDefault(a => a.Bound.Area);
            if (singleton != null && minPair != null)
            {
                if (minPair.Bound.Area.EQ(singleton.Bound.Area * 2, 1))
                    return;
            }

            var tmpPts = new List<Point2>();
            var ptsOne = NFP(kw);
            var ptsOneRot = RotNFP(kw);
            var planePts = NFP(false);
            var planePtsOneRot = RotNFP(false);

            // The rotated NFP is turned by pi before being moved to the second slot.
            var ptsTwoRot = ptsOneRot.Clone().Rotate(Math.PI);  //rotate NFP (not pgon) forward for positioning.
            var kwPtsTwoRot = kw ? (planePtsOneRot.Clone().Rotate(Math.PI)) : ptsTwoRot;

            foreach (var pair in pairKinds)
            {
                var units = pair.Units;
                var slotA = units[0];
                var slotB = units[1];
                var neighborRotationAngleB = slotB.Angle - slotA.Angle;
                // True when both slots share one orientation; outlineTwo is then the unrotated
                // outline.
                var isFlipped = neighborRotationAngleB.IsZero();
                var outlineTwo = (isFlipped? mNOutline : RotNOutline).HalfBridgeOutline;

                // Second slot's offset from the first, expressed in the first slot's unrotated
                // frame.
                var abShift = (slotB.Shift - slotA.Shift).Rotated(-slotA.Angle);

                var ptsTwoFour = new Pline[3];
                var kwPtsTwoFour = new Pline[3];
                ptsTwoFour[0] = ptsOne;
                kwPtsTwoFour[0] = planePts;

                // Same orientation: the forbidden region is the self NFP at the origin and at plus
                // and minus abShift.
                if (isFlipped)
                {
                    ptsTwoFour[1] = ptsOne.Clone().Move(abShift);
                    ptsTwoFour[2] = ptsOne.Clone().Move(-abShift);
                    if (kw)
                    {
                        kwPtsTwoFour[1] = planePts.Clone().Move(abShift);
                        kwPtsTwoFour[2] = planePts.Clone().Move(-abShift);
                    }
                }
                else
                {
                    ptsTwoFour[1] = ptsTwoRot.Clone().Move(abShift);
                    var dispShift = new Point2(abShift.X / 2, abShift.Y / 2);
                    // Combines a translation by -abShift with a rotation by the slots' relative
                    // angle about half of abShift, to place the third NFP copy.
                    var xform = Matrix2.Rotation(dispShift, neighborRotationAngleB) * Matrix2.Translation(-abShift);
                    ptsTwoFour[2] = ptsTwoFour[1].Clone().Xform(xform);
                    if (kw)
                    {
                        kwPtsTwoFour[1] = kwPtsTwoRot.Clone().Move(abShift);
                        kwPtsTwoFour[2] = kwPtsTwoFour[1].Clone().Xform(xform);
                    }
                }

                // When kw is true, ptsAll comes from the kerf NFPs and kwPtsAll from the plain
                // ones. Without kw both names refer to the same outline.
                var ptsAll = Boolean.Union(ptsTwoFour).MaxBy(a => a.Bound.Area);
                var kwPtsAll = kw ? Boolean.Union(kwPtsTwoFour).MaxBy(a => a.Bound.Area) : ptsAll;

                var ptsToTry = mNOutline.HalfBridgeOutline.RawPts.Concat(outlineTwo.RawPts.Select(a => a + abShift)).ToArray();
                // With kw there are three passes: plain points with kerf columns, then the two
                // mixed pairings. Without kw there is one pass.
                for (var mixIdx = 0; mixIdx < (kw ? 3 : 1); mixIdx++)
                {
                    var ptsForColumns = mixIdx < 2 ? ptsAll : kwPtsAll;
                    var ptsToUse = mixIdx == 0 || mixIdx == 2 ? ptsAll : kwPtsAll;
                    foreach (var it in GetPointsOn(ptsToUse, Point2.Zero, Ang, Math.Max(5, mCellDiscriminate), double.MaxValue))
                    {
                        // When Ang exceeds D180, offsets pointing to negative X are skipped.
                        if (Ang > (int)NestPart.ERotationConstraints.D180 && it.pt.X < 0)
                            continue;

                        var shift = (Vector2)it.pt;
                        var rowAngle = Math.Atan2(shift.Y, shift.X);           //rot row angle
                        var colAngle = rowAngle + Math.PI / 2;              //rot column angle
                        var rowVector = Vector2.UnitVec(colAngle);

                        var lb = Geo.GetAlignedBound(ptsToTry, rowAngle);
                        tmpPts.Clear();
                        if (ptsForColumns.GetFastIntersections(Point2.Zero, colAngle, tmpPts))
                        {
                            //Find the size of our direction vector
                            var colLen = shift.Length;
                            var step = tmpPts.Where(a => (a - Point2.Zero).Dot(rowVector) > 0).Min(a => a.DistTo(Point2.Zero));
                            var newStep = step;
                            var newColumnLength = colLen;

                            // Unlike GetArrayCells, this also probes xDirection 0, which tests
                            // only the origin once, then breaks.
                            for (var xDirection = -1; xDirection <= 1; xDirection++)
                            {
                                for (var tries = 1;; tries++)
                                {
                                    var altRefPt = Point2.Zero.RadialMove(colLen * tries * xDirection, rowAngle);
                                    tmpPts.Clear();
                                    if (!ptsForColumns.GetFastIntersections(altRefPt, colAngle, tmpPts))
                                        break;
                                    var localStepLength = tmpPts.Max(a => a.DistTo(altRefPt));
                                    newStep = Math.Max(newStep, localStepLength);
                                    if (xDirection == 0)
                                        break;
                                }

                                for (var tries = 1;; tries++)
                                {
                                    var altRefPt = Point2.Zero.RadialMove(step * tries * xDirection, colAngle);
                                    tmpPts.Clear();
                                    if (!ptsToUse.GetFastIntersections(altRefPt, rowAngle, tmpPts))
                                        break;

                                    var localColumnLength = tmpPts.Max(a => a.DistTo(altRefPt));
                                    newColumnLength = Math.Max(newColumnLength, localColumnLength);
                                    if (xDirection == 0)
                                        break;
                                }
                            }

                            var refPt = new Point2(lb.XMin, lb.YMin);

                            // Pair-Array since pair cells have only pair of symbols
                            var refPtRot = refPt.Rotate(rowAngle);
                            // Unit B keeps the pair's relative angle and its slot offset, rotated
                            // into the row frame.
                            var unitA = new NestCell.Unit { Angle = -rowAngle, Shift = -(Vector2)refPtRot.Rotate(-rowAngle) };
                            var unitB = new NestCell.Unit { Angle = -rowAngle + neighborRotationAngleB, Shift = unitA.Shift + (slotB.Shift - slotA.Shift).Rotated(-rowAngle - slotA.Angle) };

                            var cell = new NestCell(this, lb.Width, lb.Height, colLen, newStep, Payload, NestCell.EKind.PairArray, kw || pair.KW);
                            cell.Units = new[] { unitA, unitB };
                            cell.CommonlineLength = GetCommonlineLength(cell);
                            AddToCells(cells, cell);

                            // Below D180, each variant is repeated with width and height swapped
                            // and the units turned 90 degrees.
                            if (Ang < (int)NestPart.ERotationConstraints.D180)
                            {
                                cell = new NestCell(this, lb.Height, lb.Width, newStep, colLen, Payload, NestCell.EKind.PairArray, kw || pair.KW);
                                cell.Units = new[] { unitA, unitB };
                                cell.RotateUnits90();
                                cell.CommonlineLength = GetCommonlineLength(cell);
                                AddToCells(cells, cell);
                            }

                            // Add the subrow only if compatible with the row - this compatibility is checked using the NFP above
                            if (!newColumnLength.EQ(colLen, 0.01)
                                || !newStep.EQ(step, 0.01))
                            {
                                cell = new NestCell(this, lb.Width, lb.Height, newColumnLength, step, Payload, NestCell.EKind.PairArray, kw || pair.KW);
                                cell.Units = new[] { unitA, unitB };
                                cell.CommonlineLength = GetCommonlineLength(cell);
                                AddToCells(cells, cell);

                                if (Ang < (int)NestPart.ERotationConstraints.D180)
                                {
                                    cell = new NestCell(this, lb.Height, lb.Width, step, newColumnLength, Payload, NestCell.EKind.PairArray, kw || pair.KW);
                                    cell.Units = new[] { unitA, unitB };
                                    cell.RotateUnits90();
                                    cell.CommonlineLength = GetCommonlineLength(cell);
                                    AddToCells(cells, cell);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With ang 0, samples every NFP edge and adds the edge crossings with the axis lines
        /// through org. With other values, returns only the crossings of the horizontal line, plus
        /// the vertical line when ang is 90.
        /// </summary>
        static List<(Point2 pt, bool consider180)> GetPointsOn(Pline pline, Point2 org, int ang, double step, double longSegCutoff)
        {
            var pts = new List<(Point2 pt, bool consider180)>();

            //try to get the intersections on the edges of the NFP directly (since axis aligned)
            if (ang == 0)
            {
                // Starts from the last edge's length so the first vertex sees its wrap-around
                // neighbor.
                var prevLen = pline[pline.Count - 1].Length;
                for (var a = 0; a < pline.Count; a++)
                {
                    var seg = pline[a];
                    var curLen = seg.Length;

                    // Evenly spaced fractions from 0 up to just below 1. Example: length 37 with
                    // step 5 gives 7 points; length 3 gives 2; length 500 is capped at 20.
                    var numPts = IntExtensions.Clamp((int)(curLen / step), 2, 20);
                    for (var pt = 0; pt < numPts; pt++)
                        pts.Add((seg.GetPointAt((double)pt / numPts), pt == 0 && (curLen >= longSegCutoff || prevLen >= longSegCutoff) && pline.GetTurnAngle(a) < 0));

                    // A sign change, beyond a small tolerance, means the edge crosses the vertical
                    // line through org. The crossing is inserted at the front, flagged false.
                    if ((seg.A.X - org.X) * (seg.B.X - org.X) < -0.01)
                    {
                        var amt = (org.X - seg.A.X) / (seg.B.X - seg.A.X);
                        pts.Insert(0, (seg.GetPointAt(amt), false));
                    }

                    if ((seg.A.Y - org.Y) * (seg.B.Y - org.Y) < -0.01)
                    {
                        var amt = (org.Y - seg.A.Y) / (seg.B.Y - seg.A.Y);
                        pts.Insert(0, (seg.GetPointAt(amt), false));
                    }

                    prevLen = curLen;
                }

                return pts;
            }

            // These points are never marked consider180.
            List<Point2> intersections = new List<Point2>();
            pline.GetFastIntersections(org, 0, intersections);
            if (ang == 90)
                pline.GetFastIntersections(org, Math.PI / 2, intersections);
            foreach (var pt in intersections)
                pts.Add((pt, false));

            return pts;
        }

        /// <summary>
        /// Shifts of the moving outline that lay one of its straight edges end to end against an
        /// opposite straight edge of the stationary one and that lie on the no-fit outline, so the
        /// two parts touch there and can share a common cut line.
        /// </summary>
        static List<(Point2 pt, bool consider180)> GetPointsOn_KW(Pline nfp, Outline stationary, Outline moving, Point2 org, int ang, double extraBound)
        {
            var pts = new List<(Point2 pt, bool consider180)>();
            // Only straight moving edges longer than 1e-3 are compared.
            var movingSegs = moving.Plines.SelectMany(a => a.Segs).Where(a => !a.IsCurved && a.Length > 1e-3).ToList();
            foreach (var s in stationary.Plines.SelectMany(a => a.Segs).Where(a => !a.IsCurved && a.Length > 1e-3))
            {
                var dir = (s.B - s.A).Normalized();
                foreach (var m in movingSegs)
                {
                    // Continues unless the two unit directions cancel, that is, the edges run
                    // exactly opposite.
                    if (((m.B - m.A).Normalized() + dir).Length > 1e-6)
                        continue;
                    // Two end-to-end shifts: the moving end meeting the stationary start, and the
                    // moving start meeting the stationary end.
                    foreach (var shift in new[] { s.A - m.B, s.B - m.A })
                    {
                        var pt = (Point2)shift;
                        // Accepted only within 0.01 of the NFP and when no equal point is already
                        // listed.
                        if (nfp.DistTo(pt) < 1e-2 && !pts.Any(a => a.pt.EQ(pt)))
                            pts.Add((pt, false));
                    }
                }
            }
            return pts;
        }

        #endregion

        #region singletons

        /// <summary>
        /// One cell per bounding box that WorthAddingSingleton accepts against the boxes kept so
        /// far.
        /// </summary>
        public List<NestCell> GetSingletonCells()
        {
            var cells = new List<NestCell>();

            foreach (var box in GetOBBBoxes(mNOutline.HalfBridgeOutline.RawPts.ToList()))
            {
                // May remove earlier cells from the list when the new box dominates them.
                if (WorthAddingSingleton(cells, box.Width, box.Height))
                {
                    var cell = new NestCell(this, box.Width, box.Height, Payload, NestCell.EKind.Singleton, false);

                    cell.SetUnit(new NestCell.Unit(box.Angle, box.Org.Rotate(-box.Angle)));

                    cells.Add(cell);
                }
            }

            return cells;
        }
        /// <summary>
        /// Free rotation uses the OBBComputer boxes. Otherwise there is the axis-aligned box, plus,
        /// for D90, a quarter-turned box with swapped sides anchored at the maximum X corner.
        /// </summary>
        public IList<OBBox> GetOBBBoxes(IList<Point2> pts)
        {
            if (Ang == (int)NestPart.ERotationConstraints.Free)
                return new OBBComputer(pts).Boxes;
            var bound = new Bound2(pts);
            var ret = new List<OBBox> { 
                new OBBox(new Point2(bound.XMin, bound.YMin), bound.Width, bound.Height, 0) };
            if (Ang == (int)NestPart.ERotationConstraints.D90)
                ret.Add(new OBBox(new Point2(bound.XMax, bound.YMin), bound.Height, bound.Width, Math.PI / 2));
            return ret;
        }

        #endregion

        /// <summary>
        /// Picks the half-bridge or kerf outline, in its own or the pi-rotated orientation.
        /// </summary>
        Outline GetOutline(bool rotated, bool kw)
        {
            if (rotated)
                return !kw ? RotNOutline.HalfBridgeOutline : RotNOutline.KWOutline;
            else
                return !kw ? mNOutline.HalfBridgeOutline : mNOutline.KWOutline;
        }


        #region Utility functions

        /// <summary>
        /// Compares the new box with kept ones, using a tolerance of 1 per side. An empty list
        /// always accepts.
        /// </summary>
        static bool WorthAddingSingleton(List<NestCell> cells, double xbound, double ybound)
        {
            var ret = false;
            if (cells.Count == 0) return true;
            for (var a = cells.Count - 1; a >= 0; a--)
            {
                var cell = cells[a];
                // -1 means the kept cell is smaller on this side, 1 larger, 0 equal within
                // tolerance.
                var xr = cell.XBound.EQ(xbound, 1) ? 0 : cell.XBound < xbound ? -1 : 1;
                var yr = cell.YBound.EQ(ybound, 1) ? 0 : cell.YBound < ybound ? -1 : 1;

                var min = xr < yr ? xr : yr;
                var max = xr > yr ? xr : yr;
                // One side smaller and one larger: accepted at once, without checking the
                // remaining cells.
                if (min == -1 && max == 1)
                    return true;
                // Kept cell no larger on either side and smaller on one. Example: kept 100 x 50
                // against new 100.5 x 60 gives 0 and -1, so the new box is rejected.
                if (min == -1 && max == 0)
                    return false;
                // Kept cell no smaller on either side and larger on one: it is removed and the new
                // box is marked worth adding.
                if (min >= 0 && max == 1)
                {
                    cells.RemoveAt(a);
                    ret = true;
                }

                // Equal sides within tolerance: the smaller area wins, and on a tie the kept cell
                // stays.
                if (min == 0 && max == 0)
                {
                    if (cell.XBound * cell.YBound <= xbound * ybound)
                    {
                        return false;
                    }
                    else
                    {
                        cells.RemoveAt(a);
                        ret = true;
                    }
                }

            }

            return ret;
        }

        #endregion
    }
}
