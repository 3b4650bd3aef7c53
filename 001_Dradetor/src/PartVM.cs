/*
 * View model around a Part that links it to an optional job item, job, machine and flat drawing.
 * It builds per-machine ToolingVM and per-group ToolingGrpVM lists on first use. Quantity edits go
 * through SetItemQty, which subclasses override to write to their own source. The job status is
 * fetched once and cached until a Refresh that is not NoReload. Refresh also drops the cached FX
 * part and clears the drawing when the part's RV has changed since the drawing was attached.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using static System.Math;

namespace Dradetor;
    //**********************************************************************

    public class PartVM : DocVM<Part>, ITechItem
    {
        ERotationConstraint mRotation;

        protected int mQty;
        int mQtyNested;
        public bool EditQty, EditName;
        protected Job mJob;
        protected ItemStatus mItemStatus;
        public bool FlatIcon;
        bool mHighlighted;
        IFlatDrawing mDwg;

        //======================================================================
        List<ToolingVM> mToolings;
        public IList<Machine> SelectedMachines;
        //======================================================================
        List<ToolingGrpVM> mToolingsGrp;
        //======================================================================
        //======================================================================
        ulong mRV;

        //======================================================================

        public PartVM(Part part) : base(part)
        {
        }

        /// <summary>
        /// Fetches the part and the job by the job item's IDs, then hands them to the main
        /// constructor.
        /// </summary>
        public PartVM(JobItem ji) : this(DB.FetchOne<Part>(ji.PartID), ji, DB.FetchOne<Job>(ji.JobID))
        {
        }

        public PartVM(Part part, JobItem ji, Job job) : base(part)
        {
            Job = job;
            if (ji != null)
            {
                // Runs SetItemQty while JobItem is still unset, so the job item's own quantity is
                // left as it was.
                Qty = ji.Qty;
                JobItem = ji;
                FlatIcon = true;
            }
        }

        //======================================================================

        public int Qty
        {
            get { return mQty; }
            set
            {
                mQty = value;
                SetItemQty();
            }
        }

        public ERotationConstraint Rotation
        {
            get { return mRotation; }
            set
            {
                mRotation = value;
            }
        }

        /// <summary>
        /// Called by the Qty setter after mQty changes. The base version writes the value to the
        /// job item, if there is one.
        /// </summary>
        protected virtual void SetItemQty()
        {
            if (JobItem != null)
                JobItem.Qty = mQty;
        }

        public int QtyNested
        {
            get { return mQtyNested; }
            set
            {
                // An unchanged value raises no notification. A change is copied into the job
                // status, which is fetched first if needed, and announced only when a status
                // exists.
                if (value == mQtyNested)
                    return;

                mQtyNested = value;

                if (JobItemStatus is ItemStatus st)
                {
                    st.Nested = value;
                    Changed(nameof(JobItemStatus));
                }
            }
        }

        public virtual Job Job
        {
            get { return mJob; }
            set
            {
                mJob = value;
            }
        }

        public JobItem JobItem { get; set; }

        public virtual Id JobItemID => JobItem?.ID ?? 0;
        /// <summary>The name the part has in drawings of layouts: job item, part and revision.</summary>
        public virtual string DwgTag => LytPart.GetPartName(JobItemID, ID, Item.RevisionID);

        public virtual ItemStatus JobItemStatus
        {
            // Null without a job item. Otherwise it is fetched once and kept in mItemStatus until
            // Refresh clears it, and Set can also fill it.
            get { return JobItem == null ? null : mItemStatus ?? (mItemStatus = JobStatus.Get(JobItem.JobID, JobItem.ID, false)); }
        }

        public bool IsHighlighted
        {
            get { return mHighlighted; }
            set
            {
                if (mHighlighted == value)
                    return;
                mHighlighted = value;
                if (Dwg != null)
                    Dwg.IsHighlighted = value;
                Changed(nameof(IsHighlighted));
            }
        }

        public IFlatDrawing Dwg
        {
            get { return mDwg; }
            set
            {
                mDwg = value;

                // Records the part's RV at the moment a drawing is attached, so Refresh can tell
                // when the drawing no longer matches the part.
                if (mDwg != null && Item.RV > 0)
                    mRV = Item.RV;
            }
        }

        public Machine Machine
        {
            get; set;
        }

        public string Label
        {
            get
            {
                return $"*{Item.Name}*" + (Machine != null ? $"`-{Machine.Name}`" : "");
            }
        }

        public IList<ToolingVM> Toolings
        {
            get
            {
                // Built once, with one ToolingVM per machine in SelectedMachines if that is set at
                // first access, otherwise per machine in standard order. Later changes to
                // SelectedMachines do not rebuild the list.
                if (mToolings != null)
                    return mToolings;

                mToolings = new List<ToolingVM>();

                IEnumerable<Machine> machines = Machine.All.StdOrderBy();
                if (SelectedMachines != null)
                    machines = SelectedMachines;
                foreach (Machine mac in machines)
                {
                    mToolings.Add(new ToolingVM(this, mac));
                }
                return mToolings;
            }
        }

        public IList<ToolingGrpVM> ToolingsGrp
        {
            get
            {
                var _group = PX.Env.ToolingGroup;
                // With grouping off, each read returns a fresh empty list that replaces any cached
                // one.
                if (_group == EToolingGroup.NONE)
                {
                    mToolingsGrp = new List<ToolingGrpVM>();
                    return mToolingsGrp;
                }

                if (!mToolingsGrp.IsNull())
                    return mToolingsGrp;

                mToolingsGrp = new List<ToolingGrpVM>();

                // Only available NC machines take part in grouping.
                var machines = Machine.All.StdOrderBy().Where(x => x is NCMachine && x.IsAvailable);

                if (_group == EToolingGroup.TECH)
                {
                    foreach (var grp in machines.GroupBy(x => x.Tech).ToDict(x => x.Key, x => x.ToList()))
                    {
                        mToolingsGrp.Add(new ToolingGrpVM(this, grp.Value, grp.Key));
                    }
                }
                else
                {
                    // Groups by technology and brand but labels each group by technology only, so
                    // one technology can produce several groups.
                    foreach (var grp in machines.GroupBy(x => new { x.Tech, x.Brand }).ToDict(x => x.Key, x => x.ToList()))
                    {
                        mToolingsGrp.Add(new ToolingGrpVM(this, grp.Value, grp.Key.Tech));
                    }
                }

                return mToolingsGrp;
            }
        }

        Document ITechItem.Item => Item;

        //======================================================================

        public override void Refresh(bool silent)
        {
            mPart = null;
            base.Refresh(silent);

            // Clears the drawing only when the reloaded part has a positive RV that differs from
            // the recorded one, so a drawing of an older state is not kept.
            if (!Item.IsNull() && mRV != Item.RV && Item.RV > 0)
            {
                Dwg = null;
                mRV = Item.RV;
            }

            if (NoReload == false)
                mItemStatus = null;

            if (!silent)
                Changed(nameof(Toolings));
        }

        Flux.API.Part mPart;

        public Flux.API.Part LoadFX()
        {
            // Loaded on the first call and kept until the next Refresh.
            return mPart ??= PartUtils.LoadFX(Item);
        }

        public bool Open(bool iReadOnly)
        {
            return PartUtils.Open(Item, Machine);
        }

        public void Set(ItemStatus status)
        {
            mItemStatus = status;
        }
        public override string ToString()
        {
            return Item?.Name;
        }
        public override IProperty GetProp(string property)
        {
            // Tries the part first, then the job item, then the job, then the base class, and
            // returns the first non-null result.
            return GetProp(Obj, property) ?? GetProp(JobItem, property) ?? GetProp(Job, property) ?? base.GetProp(property);
        }

        public IEnumerable<Work> WorkSteps { get; internal set; }
    }
