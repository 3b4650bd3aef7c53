/*
 * Builds the UI element set for a group of parts. It swaps the material, customer and due-date
 * entries for buttons that act on every part, and adds "select by" and "deselect" entries for the
 * criteria the parts differ or agree on. Applied criteria live in the static sPicked list, which
 * persists across instances until GlobHost reports the glob closed. Each GetUI call keeps only the
 * criteria every part still shares one value for and offers the rest when the parts split into
 * several values. A batch load started in the constructor stays open until OnAttach disposes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dradetor.Controls;
using Dradetor.Net;

namespace Dradetor {

    using PartPair = ValueTuple<ESelect, EGTag>;

    internal class PartsGlob : DocsGlob<PartVM> {

        /// <summary>
        /// Criteria applied so far, shared by every instance. Duplicates are never added, and
        /// SetSelection(0) empties the list.
        /// </summary>
        private static List<ESelect> sPicked = new List<ESelect>();

        /// <summary>
        /// Maps each criterion to the tag of its selection entry. The pair with criterion 0 is a
        /// divider: the entries after it read job-item data and are dropped when the parts have no
        /// job item.
        /// </summary>
        private static readonly PartPair[] sPartSelections = new PartPair[] {
            new PartPair (ESelect.Material     , EGTag.SelectByLayoutMaterial),
            new PartPair (ESelect.Phase        , EGTag.SelectByLayoutState),
            new PartPair (ESelect.PartCustomer , EGTag.SelectByPartCustomer),
            new PartPair (ESelect.Bends        , EGTag.SelectByBendCount),
            new PartPair (ESelect.Grain        , EGTag.SelectByGrain),
            new PartPair (ESelect.Twinline     , EGTag.SelectByPartTwinline),
            new PartPair (ESelect.Edited       , EGTag.SelectByPartUserEdited),
            new PartPair (0                    , EGTag.None),
            new PartPair (ESelect.JobID        , EGTag.SelectByJobID),
            new PartPair (ESelect.JobRef       , EGTag.SelectByJobRef),
            new PartPair (ESelect.Customer     , EGTag.SelectByJobItemCustomer),
            new PartPair (ESelect.DueDate      , EGTag.SelectByJobItemDueDate),
            new PartPair (ESelect.Priority     , EGTag.SelectByJobItemPriority),
        };

        /// <summary>
        /// Handle returned by DB.Load for the parts' batch; it is disposed in OnAttach.
        /// </summary>
        private readonly IDisposable mBatchCache;

        /// <summary>
        /// Captures mVMs. It is used both as the UI predicate and to recheck a picked material
        /// before it is applied.
        /// </summary>
        private Func<object, bool> CanChangeRawMaterial;

        private Func<object, bool> CanChangeCustomer;

        /// <summary>
        /// Picked criteria last only as long as the glob host stays open.
        /// </summary>
        static PartsGlob () {
            GlobHost.GlobClosed += () => sPicked.Clear ();
        }

        public PartsGlob (IEnumerable<PartVM> vms) : base (vms) {

            // Only parts whose item is a Document with a nonzero StateID go into the batch load.
            mBatchCache = DB.Load<Part> (from x in vms
                                         where x.Item is Document doc && doc.StateID != 0
                                         select x.ID);

            (from x in vms where !x.IsLoaded select x).ForEach (vm => vm.Refresh ());
            DB.CanReadWrite (from x in vms select x.Item);

            CanChangeRawMaterial = rm => ItemUIUtils.CanChangeRawmaterial (mVMs, rm as IMaterial);
            CanChangeCustomer = cust => ItemUIUtils.CanChangeCustomer (mVMs, cust as Customer);
        }
        /// <summary>
        /// Zero means clear all. Any other value is appended once, so repeated picks of the same
        /// criterion leave a single entry.
        /// </summary>
        internal static void SetSelection (ESelect sel) {
            if (sel == 0) {
                sPicked.Clear ();
                return;
            }
            if (!sPicked.Contains (sel)) {
                sPicked.Add (sel);
            }
        }
        public override void GetUI (List<GElement> set) {

            // If any part is not in a list, the set is left untouched and base.GetUI is not
            // called.
            if (mVMs.Any (x => x.List.IsNull ())) {
                return;
            }

            // Whether job-item criteria apply is judged by the first part only.
            bool hasJobItems = !mVMs.First ().JobItem.IsNull ();

            // A RawMaterial entry keeps its control and only gets the predicate. An AssignMaterial
            // entry is replaced by a button that runs ChangeRawMaterial.
            int i = set.IndexOf (x => x.Tag == EGTag.AssignMaterial || x.Tag == EGTag.RawMaterial);
            if (i >= 0) {
                if (set[i].Tag == EGTag.AssignMaterial) {
                    set[i] = new GButton (EGTag.AssignMaterial, ChangeRawMaterial);
                }
                set[i].SetValuePredicate = CanChangeRawMaterial;
            }

            i = set.IndexOf (x => x.Tag == EGTag.AssignCustomer);
            if (i >= 0) {
                set[i] = new GButton (EGTag.AssignCustomer, ChangeCustomer);
                set[i].SetValuePredicate = CanChangeCustomer;
            }

            i = set.IndexOf (x => x.Tag == EGTag.SetDueDate);
            if (i >= 0) {
                set[i] = new GButton (EGTag.SetDueDate, PickDuedate);
                // When a due-date button is present, the order-id entry is removed.
                set.RemoveIf (x => x.Tag == EGTag.SetOrderID);
            }

            // Without a selected part there is no value to label deselection entries with, so the
            // method returns before base.GetUI.
            PartVM vm = mVMs.FirstOrDefault (x => x.IsSelected);
            if (vm == null) {
                return;
            }

            IEnumerable<PartPair> all = sPartSelections;
            if (!hasJobItems) {
                // pos > 0 guards against a missing divider (-1); Take(pos) keeps only the part
                // criteria before the divider.
                int pos = sPartSelections.IndexOf (x => x.Item1 == 0);
                if (pos > 0) {
                    all = sPartSelections.Take (pos);
                }
            }
            Dictionary<ESelect, EGTag> select = all.ToDict (x => x.Item1, x => x.Item2);

            // Drops the divider key, which is still present when the job-item entries were kept.
            select.Remove (0);

            // With job items, Material is replaced by RawMaterial under the same tag, and the
            // dictionary is rebuilt from a list with that entry at the front.
            if (hasJobItems) {
                select.Remove(ESelect.Material);
                List<KeyValuePair<ESelect, EGTag>> list = select.ToList ();
                list.Insert(0, new KeyValuePair<ESelect, EGTag> (ESelect.RawMaterial, EGTag.SelectByLayoutMaterial));
                select = list.ToDict(x => x.Key, y => y.Value);
            }

            // Selection and deselection entries are added only when at least one criterion is
            // already picked.
            if (!sPicked.IsBlank ()) {

                // sPicked is copied and cleared, then refilled with only the criteria that all
                // parts still share one value for. A criterion the parts now differ on is dropped.
                ESelect[] did = sPicked.ToArray ();
                SetSelection (0);

                foreach (ESelect sel in did) {
                    // Example: bend counts 2, 2, 2 form one group, so Bends stays picked and shows
                    // "Bends : 2" from the selected part. Counts 2, 2, 4 form two groups, so Bends
                    // is dropped.
                    if (mVMs.GroupBy (x => x.GetValue (sel)).Count () <= 1) {
                        SetSelection (sel);
                        switch (sel) {
                            case ESelect.Bends:
                                set.AddDeselection (XLator.XL (Str.Bends) + " : " + vm.GetValue (sel), () => Unselect (sel));
                                break;
                            case ESelect.JobID:
                                set.AddDeselection (XLator.XL (Str.JobID) + " : " + vm.GetValue (sel), () => Unselect (sel));
                                break;
                            case ESelect.JobRef:
                                set.AddDeselection (XLator.XL (Str.JobRef) + " : " + vm.GetValue (sel), () => Unselect (sel));
                                break;
                            case ESelect.Customer:
                                set.AddDeselection (XLator.XL (Str.Customer) + " : " + vm.GetValue (sel), () => Unselect (sel));
                                break;
                            case ESelect.Priority:
                                set.AddDeselection (XLator.XL (Str.Priority) + " : " + vm.GetValue (sel), () => Unselect (sel));
                                break;
                            case ESelect.DueDate:
                                set.AddDeselection (XLator.XL (Str.DueDate) + " : " + vm.GetValue (sel), () => Unselect (sel));
                                break;
                            case ESelect.Grain:
                                set.AddDeselection (XLator.XL (Str.Grain) + " : " + vm.GetValue (sel), () => Unselect (sel));
                                break;
                            case ESelect.Twinline:
                                set.AddDeselection (XLator.XL (Str.Twinline) + " : " + vm.GetValue (sel), () => Unselect (sel));
                                break;
                            case ESelect.PartCustomer:
                                set.AddDeselection (XLator.XL (Str.Customer) + " : " + vm.GetValue (sel), () => Unselect (sel));
                                break;
                            case ESelect.Edited:
                                set.AddDeselection (XLator.XL (Str.Edited) + " : " + vm.GetValue (sel), () => Unselect (sel));
                                break;
                            default:
                                // Criteria without a case here, such as Material, Phase or
                                // RawMaterial, are labelled with their bare value.
                                set.AddDeselection (vm.GetValue (sel), () => Unselect (sel));
                                break;
                        }
                        // A criterion already shown for deselection is not offered again as a
                        // selection.
                        select.Remove (sel);
                    }
                }

                // A remaining criterion is offered only if the parts split into more than one
                // value. Its groups are handed to SelectChoices for the picker.
                foreach ((ESelect sel, EGTag tag) in select) {
                    var grps = mVMs.GroupBy (x => x.GetValue (sel));
                    if (grps.Count () > 1) {
                        set.AddSelection (tag, () => SelectChoices (grps, sel));
                    }
                }
            }
            base.GetUI (set);
        }
        /// <summary>
        /// The batch cache from the constructor is released after the base attach.
        /// </summary>
        protected override void OnAttach () {
            base.OnAttach ();
            mBatchCache.Dispose ();
        }
        /// <summary>
        /// Asks for a material and applies it to every part not already using that material name.
        /// It then runs one silent Material transition over the changed parts.
        /// </summary>
        private void ChangeRawMaterial () {

            IMaterial raw = MaterialPickerDlg.Pick (mVMs.Select (x => x.Item));
            if (raw == null) {
                return;
            }
            if (!CanChangeRawMaterial (raw)) {
                return;
            }

            var vms = new List<IVModel> ();
            var its = new List<IWorkItem> ();
            using (IProgressMeter pm = Hub.SetProgress (null)) {

                // The extra tenth covers the final Apply. Example: 10 parts give a maximum of 11,
                // with ten steps in the loop and (int)(changed × 0.1) after Apply.
                pm.SetMaximum ((int) (1.1 * mVMs.Count ()));

                foreach (PartVM vm in mVMs) {
                    // Cancelling stops the loop, but parts already changed are still passed to
                    // Apply below.
                    if (pm.IsCancelled ()) {
                        break;
                    }
                    pm.ReportOne ();
                    Part i = vm.Item;

                    if (i.RM == raw.Name) {
                        continue;
                    }

                    // Only parts for which ApplyMaterial returns true join the Apply batch.
                    if (ItemUIUtils.ApplyMaterial (i, raw)) {

                        its.Add (vm.Item);
                        vms.Add (vm);
                    }
                }

                if (vms.Count > 0) {
                    FSMExtensions.Apply (new TArgs (T.Material, its, vms) { Silent = true });
                    pm.Report ((int) (vms.Count * 0.1));
                }
                // A refresh runs only while some criterion is picked.
                if (sPicked.Count > 0) {
                    ItemUIUtils.DoRefresh ();
                }
            }
        }
        /// <summary>
        /// Applies a picked customer part by part. The progress maximum is one step per part plus
        /// the closing ReportOne.
        /// </summary>
        private void ChangeCustomer () {
            Customer cst = CustomerPickerDlg.Pick (from PartVM x in mVMs select x.Item);
            if (cst == null) {
                return;
            }

            if (!CanChangeCustomer (cst)) {
                return;
            }

            using (IProgressMeter pm = Hub.SetProgress (null)) {

                pm.SetMaximum (1 + mVMs.Count ());
                foreach (PartVM vm in mVMs) {
                    if (pm.IsCancelled ()) {
                        break;
                    }
                    pm.ReportOne ();
                    // Picking the translated "unassigned" choice skips parts whose customer is
                    // already blank. A part that already holds the picked customer name is skipped
                    // too.
                    if (cst.Name.EqualsIC (XLator.XL (EChoice.UnAssigned)) && vm.Item.Customer.IsBlank ()) {
                        continue;
                    }
                    if (cst.Name == vm.Item.Customer) {
                        continue;
                    }
                    ItemUIUtils.ApplyCustomer (vm.Item, cst);
                }
                pm.ReportOne ();
                if (sPicked.Count > 0) {
                    ItemUIUtils.DoRefresh ();
                }
            }
        }
        /// <summary>
        /// Returns early if the first part has no job item. Otherwise the dialog opens at that job
        /// item's due date, and a negative result means cancel.
        /// </summary>
        private void PickDuedate () {
            JobItem j = mVMs.FirstOrDefault ()?.JobItem;
            if (j == null) {
                return;
            }

            int date = PXDatePicker.Pick(j.DueDate);
            if (date < 0) {
                return;
            }

            foreach (PartVM vm in mVMs) {
                // Only job items whose date differs are saved, each followed by an update event
                // for the part's ID.
                if ((j = vm.JobItem) != null && j.DueDate != date) {
                    j.DueDate = date;
                    DB.Save (j);
                    DB.FireEvent (P.JobItem, vm.ID, EventOp.Update);
                }
            }
        }
        /// <summary>
        /// Shows the group keys for sel. The chosen group's first part serves as the template for
        /// ApplySelection, and sel is added to sPicked beforehand.
        /// </summary>
        private void SelectChoices (IEnumerable<IGrouping<string, PartVM>> grps, ESelect sel) {

            GlobHost.ShowPinned = true;

            int i = UI.PickOne (grps.Select (x => x.Key));
            if (i < 0) {
                return;
            }
            SetSelection (sel);
            ItemUIUtils.ApplySelection (grps.ElementAt (i).First (), sel, sPicked);
        }
        /// <summary>
        /// RemoveSelection gets the first part and the shared sPicked list.
        /// </summary>
        private void Unselect (ESelect sel) {
            GlobHost.ShowPinned = true;
            ItemUIUtils.RemoveSelection (mVMs.First (), sel, sPicked);
        }
    }
}
