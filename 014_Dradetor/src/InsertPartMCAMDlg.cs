/*
 * Two dialogs for adding parts to a layout, both built on InsertPartDlg. The MCAM dialog wraps a
 * stored copy of the layout as a baseline and inserts parts through MCAM. It also polls on a timer
 * started when the dialog loads. On each tick it rereads the layout object, recomputes each part's
 * QtyNested against the baseline and shows the layout's error code. The timer stops and the dialog
 * closes once MCAM gives no layout object. The Flux dialog only collects a choice: its buttons
 * close the window and SelectedParts returns either every part or the list's selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Flux.API;
using Dradetor.Nesting;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Dradetor
{
    public class InsertPartMCAMDlg : InsertPartDlg
    {
        /// <summary>
        /// Polling interval in milliseconds for the timer created in OnDlgLoaded.
        /// </summary>
        static double sDelay = 400;
        string mCadPath = null;
        PartVM mPartVM = null;
        Button mInsert = null;
        Button mInsertAll = null;
        DispatcherTimer mTimer = null;
        /// <summary>
        /// Zero means no layout has been read yet, so RefreshParts skips its unchanged-hash early
        /// return on the first pass.
        /// </summary>
        int mLastHash = 0;
        /// <summary>
        /// Baseline layout: nested counts are measured against its part quantities, and it is what
        /// each insert is passed to MCAM with.
        /// </summary>
        Dradetor.Nesting.Nest mOrigLyt = null;
        Dradetor.Nesting.Nest mActiveLyt = null;

        /// <summary>
        /// Public static flag; within this class it is only cleared, on unload.
        /// </summary>
        public static bool IsOpen = false;

        public InsertPartMCAMDlg(Layout lyt) : base(lyt)
        {
            // Loads the layout again from the database by the ID of Lyt and wraps it as the
            // baseline Nest.
            Layout origLyt = DB.Load<Layout>(Lyt.ID, (short)-1);
            mOrigLyt = new Nest(origLyt);

            mInsert = PXWindow.MakeButton(XLator.XL(Str.Insert)).SetMinWidth(80).SetMargin(2);
            mInsert.IsEnabled = false;
            mInsert.HorizontalAlignment = HorizontalAlignment.Left;

            // The row index is saved before inserting and focused again afterward.
            mInsert.Click += (a, b) =>
            {
                int selectedIndex = PartsList.SelectedIndex;
                InsertPartInLyt();
                PartsList.FocusAt(selectedIndex);
            };

            mInsertAll = PXWindow.MakeButton(XLator.XL(Str.InsertAll)).SetWidth(80).SetMargin(2);
            mInsertAll.IsEnabled = false;
            mInsertAll.Click += (a, b) =>
            {
                InsertAllCopies();
            };

            BottomControlsPanel.Children.Add(mInsert);
            BottomControlsPanel.Children.Add(mInsertAll);

            SearchBox.GotFocus += (a, b) =>
            {
                SearchBoxFocused();
            };
            // Buttons come back only if a row is still selected, and MCAM.Activate is called only
            // once a layout object has been read.
            Activated += (a, b) =>
            {
                if (!PartsList.SelectedItem.IsNull())
                {
                    mInsert.IsEnabled = true;
                    mInsertAll.IsEnabled = true;
                }
                if (!mActiveLyt.IsNull())
                {
                    MCAM.Activate();
                }
            };

            // Losing activation disables both buttons, so they can only be clicked while this
            // dialog is active.
            Deactivated += (a, b) =>
            {
                mInsert.IsEnabled = false;
                mInsertAll.IsEnabled = false;
            };
        }

        void RefreshParts()
        {
            if (Parts.IsNull())
            {
                return;
            }

            // Once a hash is stored, the rest is skipped while the active layout's hash is
            // unchanged or equals int.MinValue.
            if (mLastHash != 0)
            {
                if (mActiveLyt != null)
                {
                    int hash = mActiveLyt.GetModified();
                    if (hash == int.MinValue || hash == mLastHash)
                    {
                        return;
                    }
                }
            }

            // No layout object means the timer is stopped and cleared, so later ticks do nothing,
            // and the dialog closes.
            Nest lytObj = MCAM.GetLayoutObject(CutMac);
            if (lytObj == null)
            {
                if (mTimer != null)
                {
                    mTimer.Stop();
                }
                mTimer = null;
                base.Close();
                return;
            }
            
            mLastHash = lytObj.GetModified();
            // Hash and layout are stored before the update, so they stay current even if the
            // update throws.
            mActiveLyt = lytObj;
            try
            {
                //step 1 - update any parts that decreased/deleted:
                foreach (KeyValuePair<Dradetor.Nesting.NestPart,int> activePart in lytObj.Parts)
                {
                    // Parts are matched to the baseline by JobItemID, not by part ID.
                    LytPart origLytPart = mOrigLyt.L.Parts.Where( x => x.JobItemID == activePart.Key.JobItemID ).FirstOrDefault();
                    if (!origLytPart.IsNull())
                    {
                        // Same quantity as the baseline means no copies were added since the
                        // dialog opened.
                        if (activePart.Value == origLytPart.Qty)
                        {
                            PartVM pVM = Parts.Where(x => x.JobItemID == activePart.Key.JobItemID).FirstOrDefault();
                            if (!pVM.IsNull())
                            {
                                pVM.QtyNested = 0;
                            }
                        }
                        else
                        {
                            // Example: baseline 3, active 5 gives QtyNested 2; active 2 gives
                            // delta -1, and QtyNested is left unchanged.
                            int delta = activePart.Value - origLytPart.Qty;
                            if (delta >= 0)
                            {
                                PartVM pVM = Parts.Where(x => x.JobItemID == activePart.Key.JobItemID).FirstOrDefault();
                                if (!pVM.IsNull())
                                {
                                    pVM.QtyNested = delta;
                                }
                            }
                        }

                    }
                    else
                    {
                        // A part missing from the baseline counts every copy in the active layout
                        // as newly nested.
                        PartVM pVM = Parts.Where(x => x.JobItemID == activePart.Key.JobItemID).FirstOrDefault();
                        if (!pVM.IsNull())
                        {
                            pVM.QtyNested = activePart.Value;
                        }
                    }
                }

                //clean out any remaining parts that are now zero
                foreach (PartVM part in Parts)
                {
                    // The loop above visits only parts present in the layout, so parts no longer
                    // in it are reset to zero here.
                    if (!lytObj.Parts.Keys.Any(x => x.JobItemID == part.JobItemID))
                    {
                        part.QtyNested = 0;
                    }
                }

                //update with results from MCAM
                Lyt = lytObj.L;
                // The label is cleared first so an earlier error does not remain once the layout
                // has no error.
                LblLytWarn.Content = "";
                if (Lyt.ErrorCode != E.Null)
                {
                    LblLytWarn.Content = XLator.XL(Lyt.ErrorCode);
                }
                UpdateLytDetails();
            }
            catch ( Exception e)
            {
                
            }
        }

        /// <summary>
        /// Tick handler; ticks arriving after the timer field was cleared are ignored.
        /// </summary>
        void WatchMCAMLayoutPane()
        {
            if (mTimer == null)
            {
                return;
            }
            RefreshParts();
        }

        public override int GetUniquePartCount()
        {
            // The count comes from MCAM's current layout rather than from Lyt.
            return MCAM.GetUniquePartCount();
        }

        protected override void OnDlgLoaded()
        {
            base.OnDlgLoaded();

            // A DispatcherTimer raises Tick on the dispatcher thread, so RefreshParts can touch
            // the controls directly.
            mTimer = new DispatcherTimer(DispatcherPriority.Normal);

            mTimer.Tick += (a, b) =>
            {
                WatchMCAMLayoutPane();
            };

            mTimer.Interval = TimeSpan.FromMilliseconds(sDelay);
            mTimer.Start();
        }

        protected override void OnDlgUnloaded()
        {
            base.OnDlgUnloaded();
            if (mTimer != null)
            {
                mTimer.Stop();
            }
            mTimer = null;
            IsOpen = false;
        }

        /// <summary>
        /// The clicked row is stored in mPartVM, which InsertAllCopies uses later.
        /// </summary>
        protected override void OnItemClicked(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                mInsert.IsEnabled = true;
                mInsertAll.IsEnabled = true;
                mPartVM = PartsList.SelectedItem as PartVM;
            }
        }

        protected override void OnItemDblClicked(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                InsertPartInLyt();
            }
        }
        /// <summary>
        /// Refreshing the view clears the selection and disables the insert buttons.
        /// </summary>
        protected override void RefreshCollectionView()
        {
            base.RefreshCollectionView();
            SearchBoxFocused();
        }
        void SearchBoxFocused()
        {
            PartsList.SelectedItem = null;
            mInsert.IsEnabled = false;
            mInsertAll.IsEnabled = false;
        }

        /// <summary>
        /// Inserts one copy of the selected row; when its NestableQty is zero the user must
        /// confirm, and the list refreshes only if MCAM reports success.
        /// </summary>
        void InsertPartInLyt()
        {
            mPartVM = PartsList.SelectedItem as PartVM;
            if (!mPartVM.IsNull())
            {
                Part origPart = DB.Load<Part>(mPartVM.ID, (short)-1);

                mCadPath = Local.GetFile(origPart, CutMac);
                Id jobPartID = mPartVM.ID;                          // This is the ID used by JobItem also
                Id jobItemID = mPartVM.JobItemID;
                int revID = mPartVM.Item.RevisionID;
                // The name passed to MCAM together with the CAD path is built from job item ID,
                // part ID and revision.
                string pdgFileName = LytPart.GetPartName(jobItemID, jobPartID, revID);
                if (mPartVM.JobItemStatus.NestableQty == 0)
                {
                    if (!Hook.Ask(XLator.XL(Str.InsertPart), XLator.XL(Str.InsertPartNoOverages, mPartVM.Item.Name)))
                    {
                        return;
                    }
                }
                if (MCAM.InsertPartInLayout(mOrigLyt, mCadPath, pdgFileName))
                {
                    RefreshParts();
                }
            }
        }

        /// <summary>
        /// Works on mPartVM, the last clicked or inserted row, not on the list's current selection.
        /// </summary>
        void InsertAllCopies()
        {
            if (mPartVM.IsNull())
            {
                return;
            }

            Part origPart = DB.Load<Part>(mPartVM.ID, (short)-1);

            mCadPath = Local.GetFile(origPart, CutMac);
            Id jobPartID = mPartVM.ID;                          // This is the ID used by JobItem also
            Id jobItemID = mPartVM.JobItemID;
            int revID = mPartVM.Item.RevisionID;
            string pdgFileName = LytPart.GetPartName(jobItemID, jobPartID, revID);

            // Example: NestableQty 3 leads to three inserts, with only the first call passing true
            // as its last argument.
            int newQty = mPartVM.JobItemStatus.NestableQty;
            // Zero or negative nestable quantity inserts nothing and skips the refresh.
            if (newQty < 1)
            {
                return;
            }

            for (int i = 0; i < newQty; i++)
            {
                MCAM.InsertPartInLayout(mOrigLyt, mCadPath, pdgFileName,i == 0);
                // After each insert, MCAM checks the baseline layout; on failure the insert is
                // undone, a message names the part and the loop stops.
                if (!MCAM.IsLayoutValid(mOrigLyt))
                {
                    MCAM.UndoLayout();
                    MsgBox.Display(MsgBox.EStyle.OK, XLator.XL(Str.NestingError), XLator.XL(Str.PartFailedToInsert, mPartVM.Item.Name));
                    break;
                }
            }
            // The list is refreshed once after all inserts rather than after each one.
            RefreshParts();
        }
    }


    /// <summary>
    /// Picks parts without inserting them: Select closes with the list selection, and Select all
    /// closes with every part.
    /// </summary>
    public class InsertPartFluxDlg : InsertPartDlg
    {
        IEnumerable<PartVM> mSelected = null;
        Button mPick = null;
        Button mPickAll = null;

        public InsertPartFluxDlg(Layout lyt) : base(lyt)
        {
            mPick = PXWindow.MakeButton(XLator.XL(Str.SelectPart)).SetMinWidth(80).SetMargin(2);
            mPick.IsEnabled = false;
            mPick.HorizontalAlignment = HorizontalAlignment.Left;
            mPick.Click += (a, b) =>
            {
                Close();
            };
            BottomControlsPanel.Add(mPick);

            mPickAll = PXWindow.MakeButton(XLator.XL(Str.SelectAllParts)).SetMinWidth(80).SetMargin(2);
            mPickAll.HorizontalAlignment = HorizontalAlignment.Left;
            mPickAll.Click += (a, b) =>
            {
                // Setting mSelected makes SelectedParts return all parts regardless of the list
                // selection.
                mSelected = Parts;
                Close();
            };
            BottomControlsPanel.Add(mPickAll);
        }

        public override int GetUniquePartCount()
        {
            return Lyt.Parts.Count;
        }

        public IEnumerable<PartVM> SelectedParts
        {
            // mSelected is set only by Select all; otherwise the current selection is filtered to
            // PartVM items.
            get { return mSelected ?? PartsList.SelectedItems.OfType<PartVM>(); }
        }

        protected override void OnDlgLoaded()
        {
            base.OnDlgLoaded();
            // Extended mode lets several rows be chosen for SelectedParts.
            PartsList.SelectionMode = SelectionMode.Extended;
            // Select all starts disabled when the list is empty.
            if (PartsList.Items.Count == 0)
            {
                mPickAll.IsEnabled = false;
            }
            UpdateLytDetails();
        }

        protected override void OnItemClicked(object sender, MouseButtonEventArgs e)
        {
            // Any click, whatever the button, enables Select.
            mPick.IsEnabled = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancelling clears the list selection before closing, so SelectedParts then yields no
            // list items unless mSelected was set.
            if(Cancelled)
            {
                PartsList.SelectedIndex = -1;
            }
            base.OnClosed(e);
        }
    }
}
