/*
 * Shows a nested sheet as a SheetVM found by its SheetID. It builds a pipe-joined search text from
 * title, comments and translated grain, adding the heat number and a remnant label when they
 * apply.
 */
using Dradetor.Nesting;

namespace Dradetor
{
    public class NestSheetVM : SheetVM
    {
        public readonly NestSheet NS;
        public readonly string SearchTag;

        public bool IsVisible { get; set; } = true;

        public NestSheetVM(NestSheet ns) : base(ns.SheetID)
        {
            NS = ns;
            SearchTag = $"{Title}|{Item.Comments}|{Item.Grain.XL()}";
            if (Item.HeatNumber.IsBlank() == false)
                SearchTag += $"|{Item.HeatNumber}";
            if (Item.IsRemnant())
                SearchTag += $"|{Str.RemnantSheet.XL()}";
        }

        public override string Title => $"{Item}";
        public override Id ID => Item?.ID ?? 0;
        public override Bag Obj => Item;
    }
}
