/*
 * Wraps a part as it appears on a bill of materials. Quantity, job status, job item ID and drawing
 * tag all come from the BOMItem rather than from a job item, and quantity edits are written back
 * to that BOMItem.
 */
using Dradetor.Nesting;

namespace Dradetor
{
    //======================================================================
    public class BOMPart : PartVM
    {
        //======================================================================

        public readonly BOMItem BOM;

        //======================================================================

        public BOMPart(Part part, BOMItem bi) : base(part)
        {
            BOM = bi;
            FlatIcon = true;
            mQty = bi.Qty;
        }

        //======================================================================

        public override ItemStatus JobItemStatus => mItemStatus ?? (mItemStatus = JobStatus.Get(BOM.ParentID, BOM.ID, true));
        public override Id JobItemID => BOM.ID;
        /// <summary>
        /// Uses the part's own revision when the BOM revision is zero or negative.
        /// </summary>
        public override string DwgTag => LytPart.GetPartName(BOM.ID, ID, (int)(BOM.Revision <= 0 ? Item.RevisionID : BOM.Revision));

        public bool Dirty { get; set; }

        protected override void SetItemQty()
        {
            BOM.Qty = mQty;
        }
    }
}
