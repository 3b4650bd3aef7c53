/*
 * Models one nesting pattern: a set of part inserts placed on one sheet and repeated Qty times
 * within a NestJob. Derived figures (payload, part area, payload bound, packing rect, thumbnail)
 * are cached in fields. A zero, Zero or null value marks a cache as stale; PartsChanged and the
 * change handlers reset them, and the next read recomputes. When a Layout is attached, the pattern
 * watches it and rebuilds its inserts from the layout's placements, while sheet changes are pushed
 * into the layout. Quantity changes reach the job through MergePattern as deltas, and the work
 * notes count how many of each part are nested.
 */
using System.Windows.Media.Imaging;
namespace Flux
{
    public class NestPattern
    {
        NestJob mJob;
        /// <summary>
        /// Zero means not yet computed, so a pattern whose real payload is zero recomputes on every
        /// read; the same holds for mBiasedPayload and mPartArea.
        /// </summary>
        double mPayload;
        double mBiasedPayload;
        /// <summary>
        /// Zero means ungrouped; otherwise it holds the group of the first grouped insert, and
        /// CanInsert uses it to keep a pattern to one group.
        /// </summary>
        int mGroup = 0;
        List<NestInsert> mParts = new();
        int mQty = 1;
        NestSheet mSheet;
        double mPartArea;
        internal int mUID;
        internal Bound2 SecBound = Bound2.Empty;
        /// <summary>
        /// Null until the Layout getter creates it or a constructor receives one, and null again
        /// after ForgetLayout.
        /// </summary>
        Layout? mLayout;
        // Held as object so the class also loads where no imaging library is present (Mono).
        object? _thumbnail;
        /// <summary>
        /// Bound2.Zero marks the cached packing rectangle as stale; SheetRect rebuilds it on the
        /// next read.
        /// </summary>
        Bound2 _sheetRect = Bound2.Zero;
        /// <summary>
        /// Bound2.Zero marks the cache stale, and PartsChanged resets it to Zero.
        /// </summary>
        Bound2 _payloadBound = Bound2.Zero;
        /// <summary>
        /// Null when built by the public or layout constructor, or after DropNotes; every member
        /// that reads Notes.Remain dereferences it without a check.
        /// </summary>
        NestJob.WorkNotes? mNotes;


        internal NestPattern(NestJob owner, NestSheet sheet, NestJob.WorkNotes? strategy)
        {
            mJob = owner;
            mSheet = sheet;
            mNotes = strategy;
            Init();
        }

        public NestPattern(NestJob owner, NestSheet sheet) : this(owner, sheet, null) { }

        /// <summary>
        /// Init runs before mLayout is set, so the first packing rect comes from the sheet alone.
        /// UpdateInserts then fills mParts from the layout's placements, and finally the layout is
        /// pointed back at this pattern.
        /// </summary>
        internal NestPattern(NestJob owner, Layout layout, NestSheet sheet)
        {
            mJob = owner;
            mSheet = sheet;
            Init();
            mLayout = layout;
            mLayout.PWatch(OnLayPropChanged);
            UpdateInserts();
            mLayout.Pattern = this;
        }

        void Init()
        {
            // Subscribing here lets sheet grain, size and margin changes reach the layout through
            // OnSheetPropChanged.
            mSheet.PWatch(OnSheetPropChanged);
            _sheetRect = mSheet.PackingRect(mJob.Bridge, mJob.Config);
        }

        NestPattern() { }

        /// <summary>
        /// Re-creates the sheet and layout subscriptions and the layout's back-reference, which the
        /// other constructors set up themselves.
        /// </summary>
        [PostLoad]
        void PostLoad()
        {
            if (mLayout != null)
            {
                mLayout.PWatch(OnLayPropChanged);
                mLayout.Pattern = this;
            }
            mSheet.PWatch(OnSheetPropChanged);
        }

        public NestJob Job => mJob;
        /// <summary>
        /// Fraction of the sheet covered by parts; part area 600 on a sheet of area 1000 gives 0.6,
        /// and Waste gives 0.4.
        /// </summary>
        public double PackEfficiency => PartArea / mSheet.Area;

        public double Waste => (1.0 - PartArea / mSheet.Area);
        /// <summary>
        /// True once every good part is Complete in the notes; it dereferences mNotes, so it needs
        /// notes to be attached.
        /// </summary>
        public bool WillBeLastPattern => mJob.GoodParts.All(a => mNotes.Remain[a.Index].Complete);
        public bool HasBevelContours => mParts.Any(a => a.Part.HasBevelContours);
        public double Payload
        {
            get
            {
                if (mPayload == 0)
                    mPayload = mParts.Sum(a => a.Qty * a.Part.Payload);
                return mPayload;
            }
        }
        public double BiasedPayload
        {
            get
            {
                if (mBiasedPayload == 0)
                    mBiasedPayload = (mParts.Sum(a => a.Qty * a.Part.BiasedPayload) * Job.PackingBias(GetMaxQty())).Round(3);
                return mBiasedPayload;
            }
        }
        public int Group => mGroup;
        /// <summary>
        /// Weights each insert by its payload squared; an insert of 2 parts with payload 3 adds 18.
        /// </summary>
        public double UltraBiasedPayload => mParts.Sum(a => a.Qty * a.Part.Payload * a.Part.Payload).Round(3);
        public double AccuratePayload => mParts.Sum(a => a.Qty * a.Part.Data.AccuratePayload);
        public int Qty
        {
            get => mQty;
            set
            {
                // The job receives the change before it is stored: going from 2 to 5 copies merges
                // +3.
                mJob.MergePattern(this, value - mQty);
                mQty = value;
                if (mLayout != null)
                    mLayout.Copies = value;
            }
        }
        public NestSheet Sheet => mSheet;
        public List<NestInsert> Elements => mParts;
        public int PartsOnSheet => mParts.Sum(a => a.Qty);
        public double PartArea
        {
            get
            {
                // The loop adds into the field directly, which works because the field is zero
                // whenever the loop runs.
                if (mPartArea == 0)
                    foreach (NestInsert nestInsert in mParts)
                        mPartArea += nestInsert.Part.Part.Dwg.Area * nestInsert.Qty;
                return mPartArea;
            }
        }
        /// <summary>
        /// Adds the areas of each part's non-outer closed polylines (its holes), times the insert
        /// quantity.
        /// </summary>
        public double HolesArea => mParts.Sum(a => a.Part.Part.Dwg.ClosedPlines.Where(b => !b.Pline.IsOuter).Sum(b => b.Pline.Area) * a.Qty);
        /// <summary>
        /// Counts distinct parts by UID, so two inserts of the same part count once.
        /// </summary>
        public int PartVariety => mParts.Select(a => a.Part.mUID).Distinct().Count();
        public IEnumerable<NestPart> PartsPlaced => mParts.Select(a => a.Part).Distinct();
        public int UID => mUID;
        Bound2 SheetRect
        {
            get
            {
                // Uses the sheet's packing rect while the layout keeps the sheet's size; otherwise
                // it uses the layout's own bound.
                if (_sheetRect.IsZero)
                    _sheetRect = mLayout.SheetSize.Equals(mSheet.Size) ? mSheet.PackingRect(mJob.Bridge, mJob.Config) : mLayout.Bound;
                return _sheetRect;
            }
        }
        /// <summary>
        /// Decides whether the leftover strip runs along X (true) or along Y, by comparing the
        /// sheet's packing rect with the payload bound.
        /// </summary>
        bool PackedPartsHorizontally
        {
            get
            {
                var sheetBounds = SheetRect;
                var tmpBound = PayloadBound;
                var minRemnant = mJob.Config.Settings.Layout.Skeleton.MinRemnantSheetWidth;
                var rectWasteWidth = sheetBounds.Width - tmpBound.Width;
                var wasteHeight = sheetBounds.Height - tmpBound.Height;
                // When both leftovers are narrower than a usable remnant, the choice follows the
                // sheet's longer side. The 1e-6 lets a value within tolerance of the minimum count
                // as reaching it.
                if (rectWasteWidth < minRemnant - 1e-6 && wasteHeight < minRemnant - 1e-6)
                    return sheetBounds.Width > sheetBounds.Height - 1e-6;

                // Compares the leftovers as fractions of the sheet, cross-multiplied. For a
                // 3000x1500 rect, a 2000x1400 payload and a 100 minimum, the leftovers are 1000
                // and 100. Both reach the minimum, and 1000*1500 > 100*3000, so the result is
                // horizontal.
                if (rectWasteWidth.EQ(wasteHeight) || (rectWasteWidth > minRemnant - 1e-6 && wasteHeight > minRemnant - 1e-6))
                    return rectWasteWidth * sheetBounds.Height > wasteHeight * sheetBounds.Width;

                return rectWasteWidth > wasteHeight;
            }
        }
        public double LengthUsed
        {
            get
            {
                var tmpBound = PayloadBound;

                if (tmpBound.IsEmpty)
                    return 0;
                if (PackedPartsHorizontally)
                    return mJob.StartCorner.OnLeftEdge() || HasBevelContours ? tmpBound.XMax - SheetRect.XMin : SheetRect.XMax - tmpBound.XMin;
                else
                    return mJob.StartCorner.OnBottomEdge() || HasBevelContours ? tmpBound.YMax - SheetRect.YMin : SheetRect.YMax - tmpBound.YMin;
            }
        }

        public Bound2 PayloadBound
        {
            get
            {
                // Unions each insert's rotated outline moved to Pt0 and, for arrays, extended by
                // the pitches. A 100-wide outline with 3 columns at pitch 120 reaches Pt0.X + 100
                // + 240.
                if (_payloadBound.IsZero)
                {
                    _payloadBound = Bound2.Empty;
                    foreach (var ni in mParts)
                    {
                        var bound = ni.Part.Data.NOutline.OriginalOutline.Rotate(ni.Angle).Bound;
                        _payloadBound.Union(new Point2(ni.Pt0.X + bound.XMin, ni.Pt0.Y + bound.YMin));
                        _payloadBound.Union(new Point2(bound.XMax + ni.Pt0.X + ((ni.Cols - 1) * ni.ColPitch), bound.YMax + ni.Pt0.Y + ((ni.Rows - 1) * ni.RowPitch)));
                    }
                }
                return _payloadBound;
            }
        }

        /// <summary>
        /// Divides by the sheet extent along the same direction that LengthUsed measured.
        /// </summary>
        public double LengthUtilization => LengthUsed / (PackedPartsHorizontally ? SheetRect.Width : SheetRect.Height);

        public Layout Layout
        {
            get
            {
                if (mLayout == null)
                {
                    // Created on first access. The new layout is watched and linked back so that
                    // its edits flow into UpdateInserts.
                    mLayout = new(this);
                    mLayout.PWatch(OnLayPropChanged);
                    mLayout.Pattern = this;
                }
                return mLayout;
            }
        }

        /// <summary>
        /// Drops the subscription and the reference, but unlike UnTrackLayout it leaves the
        /// layout's Pattern link as it was.
        /// </summary>
        internal void ForgetLayout()
        {
            if (mLayout != null)
            {
                mLayout.PUnwatch(OnLayPropChanged);
                mLayout = null;

            }
        }

        internal void RefreshLayout()
        {
            if (mLayout == null)
                return;
            // Unsubscribing first means change notices raised while the children are rebuilt reach
            // no handler here. TrackLayout then re-subscribes and fires SheetCopies, which resyncs
            // the inserts once.
            UnTrackLayout();
            mLayout.Children.Clear();
            mLayout.AddElementsFromPattern(this);
            TrackLayout();
        }

        public BitmapSource Thumbnail
        {
            get
            {
                if (_thumbnail == null)
                {
                    // Collisions are brought up to date before rendering so the image matches the
                    // current layout.
                    if (Layout.CollisionDirty)
                        Layout.RecomputeCollisions(false);
                    var bound = Layout.Bound.InflatedL(5);
                    // Renders the layout bound, widened by 5, at one eighth scale: a bound of
                    // 805x405 gives a 100x50 image. The cache is cleared on Data and Transformable
                    // changes and by UpdateInserts.
                    _thumbnail = Lux.RenderToFigure(new Scene(new LayoutVM(Layout, true, true), bound) { BgrdColor = Color32.Transparent }, new NPoint2((int)(bound.Width / 8), (int)(bound.Height / 8))).Bitmap;
                }
                return (BitmapSource)_thumbnail;
            }
        }


        public bool HasTwinline => mParts.Any(a => a.CommonlineLength > 0);

        /// <summary>
        /// Adds inserts and books their quantities as nested in the notes. The group is taken from
        /// the first grouped insert only while none is set, so PartsChanged is called with false.
        /// </summary>
        internal void AddParts(params NestInsert[] nis)
        {
            if (BA.DeveloperMC && nis.Any(a => !CanInsert(a.Part)))
                Except.Unexpected();
            mParts.AddRange(nis);
            foreach (var ni in nis)
                Notes.Remain[ni.Part.Index].Nested += ni.Qty;
            if (mGroup == 0)
                foreach (var ni in nis.Where(a => a.Part.Group != 0))
                {
                    mGroup = ni.Part.Group;
                    break;
                }
            PartsChanged(false);
        }

        /// <summary>
        /// Adds one insert and updates the group, but does not touch the notes counts;
        /// UpdateInserts builds inserts this way.
        /// </summary>
        internal void AddPart2(NestInsert ni)
        {
            mParts.Add(ni);
            if (mGroup == 0 && ni.Part.Group != 0)
                mGroup = ni.Part.Group;
            PartsChanged(false);
        }

        /// <summary>
        /// An ungrouped pattern or an ungrouped part always fits. A group-2 pattern accepts group 0
        /// or 2 and rejects group 3.
        /// </summary>
        internal bool CanInsert(NestPart part)
        {
            if (mGroup == 0 || part.Group == 0)
                return true;
            return mGroup == part.Group;
        }

        internal void Clear()
        {
            // With notes attached, this takes back the nested counts and resets the free
            // rectangles to the single start rect, so a fresh pack can begin.
            if (mNotes != null)
            {
                foreach (var ni in mParts)
                    mNotes.Remain[ni.Part.Index].Nested -= ni.Qty;
                mNotes.Rects.Clear();
                mNotes.Rects.Add(Notes.StartRect);
            }
            mParts.Clear();
            PartsChanged(true);
        }

        /// <summary>
        /// Orders patterns that will be last before all others, and among those puts the smaller
        /// usable sheet first. Other patterns are ordered by higher pack efficiency first. It never
        /// returns 0.
        /// </summary>
        internal int Compare(NestPattern other)
        {
            if (!WillBeLastPattern)
            {
                if (!other.WillBeLastPattern)
                    return PackEfficiency > other.PackEfficiency ? -1 : 1;
                return 1;
            }
            if (other.WillBeLastPattern)
                return mSheet.UsableArea < other.mSheet.UsableArea ? -1 : 1;
            return -1;
        }

        internal void DoPack()
        {
            mJob.PackBiggestNFirst(this);
        }

        internal void DropNotes()
        {
            mNotes = null;
        }

        /// <summary>
        /// Clears every part-derived cache. With iRecomputeGroup, the group becomes that of the
        /// first grouped insert, or 0 if there is none.
        /// </summary>
        internal void PartsChanged(bool iRecomputeGroup)
        {
            mPayload = mBiasedPayload = mPartArea = 0;
            _payloadBound = Bound2.Zero;
            if (iRecomputeGroup)
            {
                /// optimization to force a call to reassess the group, allowing us to avoid
                /// redundantly calling it multiple times in AddParts.
                mGroup = 0;
                foreach (var ni in mParts)
                {
                    if (ni.Part.Group != 0)
                    {
                        mGroup = ni.Part.Group;
                        return;
                    }
                }
            }
        }

        internal void RedoLayoutName(int index)
        {
            if (mLayout != null)
            {
                // Names are 1-based: index 0 in job "A" gives "A_1". CodeDirty is set so the
                // layout's code is regenerated.
                mLayout.Name = $"{mJob.Name}_{index + 1}";
                mLayout.CodeDirty = true;
            }
        }

        internal void Removed()
        {
            mLayout?.PUnwatch(OnLayPropChanged);
            mLayout?.Removed();
        }

        internal bool RemoveSoloPlacements()
        {
            var anyRemoved = false;
            // Walks backwards so that RemoveAt does not shift entries still to be visited.
            for (var i = mParts.Count - 1; i >= 0; i--)
            {
                var ni = mParts[i];
                // Only single-kind inserts of one part whose part is not yet Complete are removed,
                // so Nested drops by exactly 1 for each.
                if (ni.Qty == 1 && ni.Kind == NestInsert.EKind.Single && !Notes.Remain[ni.Part.Index].Complete)
                {
                    mParts.RemoveAt(i);
                    Notes.Remain[ni.Part.Index].Nested--;
                    anyRemoved = true;
                }
            }
            if (anyRemoved)
                PartsChanged(true);
            return anyRemoved;
        }

        public bool RemoveParts(HashSet<NestPart> parts)
        {
            var anyRemoved = false;
            if (mLayout == null)
            {
                for (var i = mParts.Count - 1; i >= 0; i--)
                {
                    var ni = mParts[i];
                    if ((parts.Contains(ni.Part)))
                    {
                        mParts.RemoveAt(i);
                        // The count is scaled by this pattern's repeat count: an insert of 4 on a
                        // pattern run 3 times subtracts 12 from the part's Nested.
                        ni.Part.Quantity.Nested -= ni.Qty * Qty;
                        anyRemoved = true;
                    }
                }
                if (anyRemoved)
                    PartsChanged(true);
            }
            else
            {
                // With a layout, children are matched by NestID against part UIDs. A composite
                // child is removed if any of its placements matches.
                var partsUID = parts.Select(a => a.mUID).ToHashSet();
                for (var i = mLayout.Children.Count - 1; i >= 0; i--)
                {
                    var child = mLayout.Children[i];
                    if (child.OriginalTech is ICompositeFlatTech cft)
                    {
                        if (cft.PartPlacements.Any(x => partsUID.Contains(x.OriginalTech.Dwg.Owner.Info.NestID)))
                        {
                            child.Remove();
                            anyRemoved = true;
                        }
                    }
                    else if (partsUID.Contains(child.OriginalTech.Dwg.Owner.Info.NestID))
                    {
                        child.Remove();
                        anyRemoved = true;
                    }
                }
            }
            return anyRemoved;
        }

        internal void SetMaxQty()
        {
            // Sets the count directly, without the MergePattern call that the Qty setter makes.
            mQty = GetMaxQty();
        }

        /// <summary>
        /// Returns how many copies of the pattern the remaining part allowances and sheet stock
        /// permit, optionally with one more of a candidate part.
        /// </summary>
        internal int GetMaxQty(int partIndexToAdd = -1)
        {
            if (mJob.Parts.Count == 0 || Elements.Count == 0)
                return 1;
            var qtys = new int[mJob.Parts.Count];
            foreach (var ni in Elements)
                qtys[ni.Part.Index] += ni.Qty;
            if (partIndexToAdd >= 0)
                qtys[partIndexToAdd]++;
            int qtyToNest = int.MaxValue;
            for (var i = 0; i < qtys.Length; i++)
            {
                // Each used part limits the copies by integer division. With part A at 3 per sheet
                // and 10 allowed, the limit is 3. With part B at 1 per sheet and 5 allowed, it is
                // 5. Four sheets remaining then gives 3.
                if (qtys[i] != 0)
                    qtyToNest = Math.Min(qtyToNest, mJob.Parts[i].Quantity.Allowed / qtys[i]);
            }
            return Math.Min(qtyToNest, mSheet.Remain);
        }

        internal void UnTrackLayout()
        {
            if (mLayout != null)
            {
                mLayout.PUnwatch(OnLayPropChanged);
                // The link is cleared only if the layout still points here, so a layout taken over
                // by another pattern keeps its link.
                if (mLayout.Pattern == this)
                    mLayout.Pattern = null;
            }
        }

        internal void TrackLayout(bool updateLayout = true)
        {
            if (mLayout == null) return;
            mLayout.PWatch(OnLayPropChanged);
            mLayout.Pattern = this;
            if (updateLayout)
                OnLayPropChanged(this, EProp.SheetCopies);
        }

        void OnLayPropChanged(object sender, EProp prop)
        {
            if (prop == EProp.SheetCopies)
            {
                // Takes the current copies out of the job's totals, rebuilds the inserts, and adds
                // the copies back, so the job counts the new contents.
                mJob.MergePattern(this, -mQty);
                UpdateInserts();
                mJob.MergePattern(this, mQty);
            }
            else if (prop == EProp.LayoutElems)
                UpdateInserts();
            else if (prop == EProp.Context5)
            {
                // Routes through the Qty setter, so the job receives the difference in copies.
                if (sender is Layout layout)
                    Qty = layout.Copies;
            }
            else if (prop == EProp.Data || prop == EProp.Transformable)
                _thumbnail = null;
            // Every notice marks the job modified. A sheet size change also makes SheetRect
            // recompute.
            mJob.Modified = true;
            if (prop == EProp.SheetSize)
                _sheetRect = Bound2.Zero;
        }

        /// <summary>
        /// Mirrors sheet grain, size, contours and margin into the layout. Size and margin changes
        /// invalidate the cached packing rect.
        /// </summary>
        void OnSheetPropChanged(object sender, EProp prop)
        {
            if (mLayout == null)
                return;
            switch (prop)
            {
                case EProp.SheetGrain:
                    mLayout.SheetGrain = mSheet.Grain;
                    break;
                case EProp.SheetSize:
                    mLayout.SheetSize = mSheet.Size;
                    mLayout.SheetContours = mSheet.SheetContours;
                    _sheetRect = Bound2.Zero;
                    break;
                case EProp.SheetMargin:
                    mLayout.SheetMargin = mSheet.Margin;
                    _sheetRect = Bound2.Zero;
                    break;
            }
        }

        void UpdateInserts()
        {
            Clear();
            // Each placement becomes a single insert at its point and angle, with the part looked
            // up by NestID.
            foreach (var plc in Layout.PartPlacements)
            {
                var part = mJob.GetPart(plc.OriginalTech.Dwg.Owner.Info.NestID);
                AddPart2(new NestInsert(part, plc.Pt, plc.Angle, NestInsert.EKind.Single));
            }
            _thumbnail = null;
        }

        internal NestJob.WorkNotes Notes { set => mNotes = value; get => mNotes; }
    }
}
