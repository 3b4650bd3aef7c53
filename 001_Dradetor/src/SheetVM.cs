/*
 * Wraps a Sheet for display, given either directly or found by ID. Its display quantity can differ
 * from the sheet's stock quantity.
 */
using System.Linq;


namespace Dradetor
{
    public class SheetVM : ItemVM
    {
        /// <summary>
        /// A negative value means no override, so DisplayQty shows the sheet's Qty, or 0 when there
        /// is no sheet.
        /// </summary>
        int mDisplayQty = -1;

        public SheetVM(Sheet sht) => Item = sht;

        public SheetVM(Id sheetid) => Item = Sheet.GetAll().Where(x => x.ID == sheetid).FirstOrDefault();

        public override string Title => $"{Item}";
        public override Id ID => Item?.ID ?? 0;
        public override Bag Obj => Item;
        public Sheet Item { get; private set; }
        public int DisplayQty
        {
            get
            {
                if (mDisplayQty >= 0)
                    return mDisplayQty;
                else return Item?.Qty ?? 0;
            }
            set
            {
                if (value == mDisplayQty)
                    return;
                mDisplayQty = value;
            }
        }
        public bool IsCheckBoxVisible { get; set; }
        public bool IsQtyEdited { get; set; }

        public override void Refresh(bool silent)
        {
            if (Item is null)
                return;

            var sheetid = Item.ID;
            // Fetches the sheet again by ID from Sheet.All. If it is gone, Item becomes null and
            // later refreshes return at once.
            Item = Sheet.All.Where(x => x.ID == sheetid).FirstOrDefault();

            if (!silent)
                Changed(nameof(Item));
        }

    }
}
