/*
 * Builds the UI set for one tooling of a part: a machine header, navigation up to the part and to
 * the next or previous tooling on an available machine, and a choice to select similar toolings.
 * Selecting similar toolings applies the criteria to this tooling and copies them into
 * ToolingsGlob's static selection.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dradetor {

    internal class ToolingGlob : ItemGlob<ToolingVM> {

        public ToolingGlob (ToolingVM tooling) : base (tooling) => mVM = tooling;

        public override void GetUI (List<GElement> set) {
            base.GetUI (set);
            // Removing the handler before adding it keeps a single OnItemRefreshed handler however
            // often GetUI runs.
            mVM.Part.PropertyChanged -= OnItemRefreshed;

            set.AddHeader (XLator.XL (mVM.Machine));

            set.AddNavigate (GNavigate.EDir.Up, EGTag.Part, () => SetSelection (mVM.Part));

            set.AddNavigate (GNavigate.EDir.Next, EGTag.Next, () => Goto (1));

            set.AddNavigate (GNavigate.EDir.Prev, EGTag.Prev, () => Goto (-1));

            if (mVM.Part?.List != null && mVM.Item != null) {
                set.AddSelection (EGTag.SelectSimilarToolings, SelectSimilar);
            }

            mVM.Part.PropertyChanged += OnItemRefreshed;
        }
        void Goto (int delta) {
            // Only toolings on available machines take part. The index from pos.Wrap over their
            // count picks the next or previous one.
            List<ToolingVM> toolings = mVM.Part.Toolings.Where (x => x.Machine.IsAvailable).ToList ();
            int pos = toolings.IndexOf (x => x.Machine == mVM.Machine);
            ToolingVM tooling = toolings[pos.Wrap (toolings.Count, delta)];
            tooling.IsSelected = true;
            mVM.IsSelected = false;
            SetSelection (tooling);
        }
        public override void GetTips (List<GElement> set) {
            set.AddInfo (XLator.XL (mVM.Machine), mVM.ErrorCode);
        }
        void SelectSimilar () {
            int i = UI.PickOne (new string[] {
                XLator.XL(EGTag.SelectInAllParts),
                XLator.XL(EGTag.SelectInThisPart),
            }, -1, true);
            if (i < 0) {
                return;
            }

            // Choice 0 matches across all parts. Choice 1 adds ThisParent and drops Doc to stay
            // within this part.
            ESelect select = ESelect.Phase | ESelect.Machine | ESelect.Doc;

            if (i == 1) {
                select = (select | ESelect.ThisParent) & ~ESelect.Doc;
            }

            SelectOptions (select);
        }
        void SelectOptions (ESelect sel) {

            GlobHost.ShowPinned = true;

            ItemUIUtils.ApplySelection (mVM, sel, null);

            // ToolingsGlob's picked list is cleared first, then set to sel.
            ToolingsGlob.SetSelection (0);
            ToolingsGlob.SetSelection (sel);
        }
        void EditTooling () {
            mVM.Part.Machine = mVM.Machine;
            Hub.Edit (mVM.Part, EditOption.None);
        }
    }
}
