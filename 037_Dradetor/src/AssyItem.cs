/*
 * Wraps assembly and component records in view-model collections built on Documents. AssyItems
 * also acts as a tree node, so a tree can use it as its root: its own items are the children, its
 * label carries the item count, and Highlight marks fetched assemblies by ID and colours those
 * with dirty layouts. Components copies quantities from a BOM array, set by the caller, onto each
 * batch of fetched component view models before the base class handles them.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;

namespace Dradetor
{
    /// <summary>
    /// Represents the collection of assembly view models shown as the root node of the assembly tree.
    /// Inherits from Documents and implements ITreeNode.
    /// </summary>
    class AssyItems : Documents<Assy, AssyVM>, ITreeNode, INotifyPropertyChanged
    {
        #region Constructors //=======================================================================

        public AssyItems() : this(new QueryBuilder<Assy>()) { }
        /// <summary>
        /// The factory passed to the base wraps each fetched Assy in a new AssyVM.
        /// </summary>
        public AssyItems(QueryBuilder<Assy> query) : base(a => new AssyVM(a), query)
        {
        }
        #endregion

        #region Properties //=========================================================================

        public bool    IsEnabled { get; set; } = true;
        public string  Background { get; set; } = "Transparent";
        public bool    CanPick { get; set; }
        /// <summary>
        /// Count can change on refresh, so Refresh raises a change notification for this label.
        /// </summary>
        public string  Label => $"{XLator.XL(176)}  `{Count}`";
        public string  Description => null;
        public object  Tip    => null;
        public bool    IsSelected { get; set; }
        public bool    IsExpanded { get; set; }
        public bool    IsPicked { get; set; }
        /// <summary>
        /// Returning the collection itself makes the fetched assemblies the children of this node.
        /// </summary>
        public IList   Children => this;
        public ITreeNode Parent { get; set; }

        #endregion

        #region Methods //=============================================================================
        internal void Highlight(IList<Id> items)
        {
            // Only view models that have already been fetched are touched. Callers pass null to
            // turn every highlight off.
            foreach (var x in mFetched.Values)
            {
                x.IsHighlighted = !items.IsBlank() && items.Contains(x.ID);
                // Dirty is recomputed from the layouts on every pass, so the yellow background
                // follows the current layout state.
                x.Dirty = x.Lyts.Any(y => y.Item.Dirty);
                x.Background = x.Dirty ? "#D8D83D" : "Transparent"; 
            }
        }

        protected override void Refresh()
        {
            base.Refresh();
            Changed(nameof(Label));
        }
        #endregion

    }

    /// <summary>
    /// Represents a collection of components and provides information about their bill of materials (BOM) and quantity.
    /// </summary>
    class Components : Documents<Component, ComponentVM>
    {
        #region Members //=============================================================================

        public BOMItem[] BOM;
        #endregion

        #region Contructor //=========================================================================

        public Components() : this(new QueryBuilder<Component>()) { }
        public Components(QueryBuilder<Component> query) : base(c => new ComponentVM(c), query)
        {
        }
        #endregion

        #region Methods //=============================================================================

        protected override void OnItemsFetched(IList<ComponentVM> items)
        {
            if (!BOM.IsBlank())
            {
                // The first BOM entry with a matching ItemID supplies the quantity. For example,
                // entry {ItemID 7, Qty 3} gives the view model with ID 7 a Qty of 3; unmatched
                // items keep their own Qty.
                items.ForEach(x => { var f = BOM.FirstOrDefault(y => y.ItemID == x.ID); if (f != null) x.Qty = f.Qty; });
            }
            base.OnItemsFetched(items);
        }
        #endregion
    }
}
