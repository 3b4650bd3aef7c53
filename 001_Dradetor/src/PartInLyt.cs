/*
 * Describes one part placed on a layout and shares out layout-wide figures among the layout's
 * parts. Each figure getter calls LoadProps, which loads all of the layout's PartInLyt parts from
 * the database in one batch and refreshes any not yet loaded. It then fills the cached fields of
 * every part that has a CutTooling for the layout's machine. Run time is split by each part's
 * share of estimated tooling time. Parts area and sheet area are split by weight share, or by
 * bounding-box area share when some part has no positive weight.
 */
using System.Linq;

namespace Dradetor
{
    //======================================================================

    public class PartInLyt : PartVM
    {
        //======================================================================

        float mWeight, mArea, mSheetArea;
        float mEstimatedTime;
        int mPierce;
        float mCutLength;
        int mHitCount;

        /// <summary>
        /// Set by LoadProps on any part of the layout, not only on the one whose getter started the
        /// pass. A part without a matching CutTooling keeps it false, so its figures stay zero and
        /// each of its getters runs the pass again.
        /// </summary>
        bool mLoaded;

        //======================================================================

        public PartInLyt(Part part, LytVM lyt, LytPart lp, JobItem ji) : base(part)
        {
            Lyt = lyt;
            LytPart = lp;
            mQty = lp.Qty;
            JobItem = ji;
            FlatIcon = true;
        }

        //======================================================================

        public LytVM Lyt { get; private set; }

        public LytPart LytPart { get; private set; }

        public override Job Job
        {
            get
            {
                if (mJob != null)
                    return mJob;

                // Found by matching the job item's JobID among the layout's jobs, then cached. A
                // null JobItem or no match gives null, which is not cached, so the lookup runs
                // again next time.
                return mJob = Lyt.Jobs.FirstOrDefault(x => x.ID == JobItem?.JobID)?.Item;
            }
        }

        public float Weight
        {
            get
            {
                LoadProps();
                return mWeight;
            }
        }

        public float Area
        {
            get
            {
                LoadProps();
                return mArea;
            }
        }

        public float SheetArea
        {
            get
            {
                LoadProps();
                return mSheetArea;
            }
        }

        public float EstimatedTime
        {
            get
            {
                LoadProps();
                return mEstimatedTime;
            }
        }

        public override string DwgTag => LytPart.GetPartName();

        public int PierceCount
        {
            get
            {
                LoadProps();
                return mPierce;
            }
        }

        public float CutLength
        {
            get
            {
                LoadProps();
                return mCutLength;
            }
        }

        public int HitCount
        {
            get
            {
                LoadProps();
                return mHitCount;
            }
        }

        void LoadProps()
        {
            if (mLoaded)
                return;

            var parts = Lyt.Parts.OfType<PartInLyt>().ToList();
            using (DB.Load<Part>(parts.Select(x => x.ID)))
            {
                parts.Where(x => x.IsLoaded == false).ForEach(y => y.Refresh());
                var toolings = parts
                                .SelectMany(x => x.Toolings.Where(y => y.Machine.ID == Lyt.Machine.ID))
                                .ToList();
                // Sum over the layout of quantity times estimated time. Entries that are not
                // CutTooling give null, which Sum skips.
                var total = toolings.Sum(x => x.Part.Qty * (x.Item as CutTooling)?.EstimatedTime);
                var lytSize = parts.Sum(x => x.Qty * x.Item.Size2D.X * x.Item.Size2D.Y);
                var sheetArea = Lyt.Item.Width * Lyt.Item.Height;
                var wt = parts.Sum(x => x.Qty * x.Item.Weight);
                var weighed = parts.All(x => x.Item.Weight > 0f);

                foreach (var tgrp in toolings)
                {
                    if (!(tgrp.Part is PartInLyt part))
                        continue;
                    if (tgrp.Item is not CutTooling tooling)
                        continue;

                    part.mLoaded = true;
                    part.mWeight = part.Item.Weight * part.Qty;
                    // A zero total gives each part 1. Otherwise, for example, qty 2 at 30 s out of
                    // a 120 s total on a 600 s layout run time gives 2*30*600/120 = 300.
                    part.mEstimatedTime = total.GetValueOrDefault() == 0f ? 1f : part.Qty * tooling.EstimatedTime * Lyt.Item.RunTime / total.GetValueOrDefault();
                    if (weighed)
                    {
                        // Example: qty 2 at weight 5 out of a total weight of 20, with PartsArea
                        // 1000, gives 2*5*1000/20 = 500.
                        part.mArea = part.Qty * part.Item.Weight * Lyt.Item.PartsArea / wt;
                        part.mSheetArea = part.Qty * part.Item.Weight * sheetArea / wt;
                    }
                    else
                    {
                        part.mArea = part.Qty * part.Item.Size2D.X * part.Item.Size2D.Y * Lyt.Item.PartsArea / lytSize;
                        part.mSheetArea = part.Qty * part.Item.Size2D.X * part.Item.Size2D.Y * sheetArea / lytSize;
                    }
                    part.mPierce = tooling.PierceCount;
                    part.mCutLength = tooling.CutLength;
                    part.mHitCount = tooling.HitCount;
                }
            }
        }
    }
}
