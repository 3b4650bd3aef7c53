/*
 * Lets the user pick parts from a catalog panel, set a quantity for each, and then add them to an
 * assembly or a job. The constructor builds the layout: a top bar with data-source and group-by
 * combos and a search box, the catalog panel on the left, and on the right a thumbnail with a list
 * of picked parts, each with a spin box. When the panel raises PartDataChanged, OnPartPicked
 * rebuilds the picked list from the panel's picked rows and keeps quantities already entered for
 * parts of the same name. Run shows the dialog and, when it returns true, passes the picked list
 * to UpdateAssyParts or UpdateJobParts, which append new PartVM entries to the caller's list and,
 * when one is given, to the assembly or job. The group-by choice, data source and edit-all flag
 * are static, so they carry over to the next window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dradetor.Controls;
using System.Windows.Data;

namespace Dradetor
{
	[PStatic]
	public partial class PartCatalog : PXWindow
	{
		#region Members

		/// <summary>
		/// Static so the last grouping and data source chosen seed the combos and the panel of the
		/// next window.
		/// </summary>
		private static PartCatalogPanel.ECol sGroupBy;
		private static PartCatalogPanel.EDataSource sMode;

		private ComboBox		mGCombo, mModeCombo;
		private Label			mLabel, mLabelCount, mGroupByLabel;
		private PXListView mPickedPartsListView;
		private List<PartVM>	mParts;

		/// <summary>
		/// The list Run hands on after the dialog; the Add button's command is enabled only while
		/// it holds at least one entry.
		/// </summary>
		private List<PickedPart> mPickedPartList = new List<PickedPart>();
		private PartCatalogPanel mPartCatalogPanel;
		private PXSearchBox mSearch;
		private Border mThumbnail;
		private TextBlock mPartLbl;
		private PXCheckBox mEditAllCheckBox;

		/// <summary>
		/// Shared edit-all state; both the checkbox handler and the F2 shortcut write it so it
		/// stays in step with the checkbox.
		/// </summary>
		[PStatic]
		internal static bool sIsEditAll;

		#endregion

		public PartCatalog(List<PartVM> parts)
        {
			Init(XLator.XL(Str.AddParts), EFlag.DefaultDlg);
			Panel.Margin = Geo.Thk(6);

			{
				// Kept only so Run can pass it to the update methods after the dialog closes.
				mParts = parts;
				mSearch = new PXSearchBox { Width = 250d, BorderThickness = Geo.Thk(1), Margin = Geo.Thk(0), Height = 24, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
				MaxHeight = 520;
				MinWidth = 550;
				mSearch.TextBox.Set(VerticalAlignment.Center);
				mSearch.TextBox.PromptText = string.Format(XLator.XL(Str.EnterAnySearchValue), Str.parts.ToString());
				mSearch.Background = FBrush.CtrlBgrd;

				var sp = new DockPanel() { MinWidth = 250 };      // left panel group

				var dp = new DockPanel().Set(HorizontalAlignment.Stretch).SetMargin(4, 0, 3, 0).SetMinWidth(250);
				var bt = new Border() { Child = dp };
				mThumbnail = new Border { Margin = new Thickness(0, 0, 0, 5), Background = Theme.ScreenBgrd.ToBrush() }.SetPadding(3);
				mPartLbl = UI.MakeTextBlock("", Theme.EFont.Emphasized).Set(HorizontalAlignment.Right).Set(VerticalAlignment.Bottom).SetMargin(3, 5);

				// header (label | edit all check box)
				var hp = new DockPanel();
				mLabel = UI.MakeLabel(Str.Parts).Set(HorizontalAlignment.Left);
				mEditAllCheckBox = UI.MakeCheckBox(XLator.XL(Str.EditAll), sIsEditAll).Set(HorizontalAlignment.Right).SetMargin(0, 2);
				hp.Add(mLabel, Dock.Left);
				hp.Add(mEditAllCheckBox, Dock.Right);
				dp.Add(hp, Dock.Top);
				mEditAllCheckBox.IsCheckedChanged += (a, b) => { sIsEditAll = mEditAllCheckBox.IsChecked; };

				mPickedPartsListView = new PXListView { MinHeight = 250d, HorizontalContentAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent }.SetMargin(2).SetPadding(3);

				// top panel (include; dropdowns; search)
				var lp = new DockPanel();
				var tl = UI.MakeLabel(Str.include).SetMargin(2, 0, 6, 5);
				lp.Add(tl, Dock.Left);

				// Offered data sources are all enum values, minus Orders and Assemblies when the
				// licence lacks those features.
				var lToUse = Enum.GetValues(typeof(PartCatalogPanel.EDataSource)).Cast<PartCatalogPanel.EDataSource>().ToList();
				if (!Lic.Orders) lToUse.Remove(PartCatalogPanel.EDataSource.Orders);
				if (!Lic.Kitting) lToUse.Remove(PartCatalogPanel.EDataSource.Assemblies);

				mModeCombo = UI.MakeCombo(lToUse).SetMinWidth(100).SetHeight(24).SetMargin(0, 0, 4, 2).Set(HorizontalAlignment.Left);
				mModeCombo.SelectedIndex = (int)sMode; mModeCombo.SelectionChanged += OnModeSelectionChange;
				lp.Add(mModeCombo, Dock.Left);

				mGroupByLabel= UI.MakeLabel(Str.group).Set(HorizontalAlignment.Left).SetMargin(5, 0, 6, 5);
				lp.Add(mGroupByLabel, Dock.Left);

				var gl = new PartCatalogPanel.ECol[] { PartCatalogPanel.ECol.None, PartCatalogPanel.ECol.RM, PartCatalogPanel.ECol.Thickness, PartCatalogPanel.ECol.State, PartCatalogPanel.ECol.Modified, PartCatalogPanel.ECol.Grain };

				mGCombo = UI.MakeCombo(gl).SetMinWidth(100).SetHeight(24).SetMargin(0, 0, 4, 2).Set(HorizontalAlignment.Left);
				// Set before the SelectionChanged handler is attached further down, so this
				// initial selection doesn't write back to the panel.
				mGCombo.SelectedValue = sGroupBy;
				lp.Add(mGCombo, Dock.Left);

				lp.Add(mSearch, Dock.Right);

				Panel.Add(lp, Dock.Top);

				// left body 
				mPartCatalogPanel = new() { DataSource = sMode, GroupBy = sGroupBy };
				sp.Add(mPartCatalogPanel, Dock.Top);

				// buttons
				var m = new DockPanel();

				var a = UI.MakeButton(Str.Add).Set(HorizontalAlignment.Left).SetMargin(0, 5, 0, 0).SetWidth(80).SetHeight(24);
				m.Add(a, Dock.Left);

				var c = UI.MakeButton(Str.cancel).Set(HorizontalAlignment.Left).SetMargin(6, 5, 0, 0).SetWidth(80).SetHeight(24);
				m.Add(c, Dock.Left);

				mLabelCount = UI.MakeLabel("").Set(VerticalAlignment.Top);
				dp.Add(mLabelCount, Dock.Bottom);

				dp.Children.Add(mPickedPartsListView);
				var bp = UI.MakeGridWithSplitter(mThumbnail, bt, GetType().Name + ".ThumbnailPartDetails", 0.4);
				bp.Children.Add(mPartLbl);
				var cp = UI.MakeGridWithSplitter(sp, bp, GetType().Name + ".PartsListviewDetails", 0.7, true);

				Panel.Add(cp, Dock.Top);
				Panel.Add(m, Dock.Top);

				c.Click += (s, e) =>
				{
					Cancelled = true;
					Close();
				};

				mGCombo.SelectionChanged += (a,b) =>
				{
					// One assignment updates both the panel and the static value remembered for
					// later windows.
					mPartCatalogPanel.GroupBy = sGroupBy = (PartCatalogPanel.ECol)mGCombo.SelectedValue;
				};

				mPickedPartsListView.SelectionChanged += PickedPartSelected;

				mSearch.TextBox.TextChanged += (a, b) => { mPartCatalogPanel.SearchText = mSearch.Text; };

				// Second argument is the can-execute check, so Add stays disabled until something
				// is picked.
				a.Command = new RelayCommand((x) =>
				{
					DialogResult = true;
					Close();
				}, x => mPickedPartList.Count > 0);

				mPartCatalogPanel.PartDataChanged += OnPartPicked;
				// With an empty picked list this shows a count of 0 in the header and a total of
				// 0.
				UpdateLabels();

				// keyboard shortcuts
				KeyDown += (s, e) =>
				{
					switch (e.Key)
					{
						// Ctrl+F moves focus to the search box; F2 toggles edit-all and updates
						// the static flag to match.
						case Key.F:
							if (UI.CtrlPressed)
							{
								mSearch.TextBox.Focus(); Keyboard.Focus(mSearch.TextBox);
							}
							break;
						case Key.F2:
							mEditAllCheckBox.IsChecked = !mEditAllCheckBox.IsChecked;
							sIsEditAll = mEditAllCheckBox.IsChecked;
							break;
					}
				};
			}
		}

		private void OnModeSelectionChange(object sender, SelectionChangedEventArgs e)
		{
			// Visibility is reset first so the grouping controls come back when switching away
			// from Assemblies; Hidden keeps their layout space.
			mGCombo.Visibility = mGroupByLabel.Visibility = Visibility.Visible;
			var mode = (PartCatalogPanel.EDataSource)mModeCombo.SelectedValue;
			if (mode == PartCatalogPanel.EDataSource.Assemblies)
				mGCombo.Visibility = mGroupByLabel.Visibility = Visibility.Hidden;

			mPartCatalogPanel.DataSource = sMode = mode;
		}

		private void PickedPartSelected(object sender, SelectionChangedEventArgs e)
			=> UpdateThumbnail(((mPickedPartsListView.SelectedItem as DockPanel)?.DataContext as PickedPart)?.PrtData);

		private void UpdateThumbnail(Part P)
		{
			// Cleared first so a part without a thumbnail never shows the previous part's image or
			// name.
			void EraseThumbnail() { mThumbnail.Child = new Border(); mPartLbl.Text = ""; }
			EraseThumbnail();
			if (P == null)
				return;
			var tb = DB.GetThumbnail(P);
			if (tb.IsNull())
				return;
			var imageSource = UI.LoadBitmapFromStream(new System.IO.MemoryStream(tb), false);
			var i = new Image
			{
				Width = PX.StdThumbSize.X,
				Height = PX.StdThumbSize.Y,
				Stretch = Stretch.Uniform,
				Source = imageSource
			};
			mThumbnail.Child = i;
			mPartLbl.Text = P.Name;
		}

		private void OnPartPicked(PartCatalogPanel.PartInfo info)
		{
			UpdateThumbnail(info?.PartData);
			// The picked list is rebuilt from scratch each time the panel reports a change.
			var pp = mPartCatalogPanel.Parts.Where(x => x.IsPicked).ToList();
			if (pp.Count == 0)
			{
				mPickedPartList.Clear();
				mPickedPartsListView.Items.Clear();
				UpdateLabels();
				return;
			}
			var list = new List<PickedPart>();
			mPickedPartsListView.DataContext
				= new PickedPart();
			mPickedPartsListView.Items.Clear();

			// Rows without PartData are skipped.
			foreach (var item in pp.Where(x => x.PartData != null))
			{
				// Matched by name against the previous list, so a quantity typed earlier survives
				// the rebuild.
				var existingItem = mPickedPartList.Where(x => x.PrtName == item.Name).FirstOrDefault();
				var pick = new PickedPart
				{
					PrtData = existingItem.IsNull() ? item.PartData : existingItem.PrtData,
					OrderID = item.OrderID,
					PartOrder = item.PartOrder
				};
				var q = 1;
				if (!existingItem.IsNull())
				{
					q = existingItem.Qty;
				}
				else if (mPickedPartList.Contains(pick))
				{
					q = mPickedPartList.Where(x => x.PrtName == pick.PrtName).Select(y => y.Qty).First();
				}
				// A positive quantity on the panel row wins; otherwise the remembered one is kept.
				// Example: row Qty 0 and earlier 5 gives 5; row Qty 3 gives 3; a new part with row
				// Qty 0 gives 1.
				pick.Qty = item.Qty <= 0 ? q : item.Qty;
				list.Add(pick);
			}
			// Cleared only after the loop, because the loop reads the old entries to recover
			// quantities.
			mPickedPartList.Clear();
			foreach (var p in list)
			{
				var dp = new DockPanel
				{
					DataContext = p,
					Background = Brushes.Transparent
				};
				var lb = new TextBlock
				{
					HorizontalAlignment = HorizontalAlignment.Left,
					MinWidth = 160,
					Background = Brushes.Transparent
				};
				// Quantities are limited to 1 through 100000 in steps of 1.
				var sb = new PXSpinBox(p.Qty, 1, 100000, 1)
				{
					Margin = Geo.Thk(2, 0, 0, 0),
					Tag = p,
					MaxWidth = 120
				}.Set(HorizontalAlignment.Stretch);

				var binding = new Binding("PrtName");
				lb.SetBinding(TextBlock.TextProperty, binding);

				dp.Add(lb, Dock.Left);
				dp.Add(sb, Dock.Right);

				mPickedPartsListView.Items.Add(dp);
				// Focusing a spin box selects its row, so the thumbnail follows the row being
				// edited.
				sb.GotKeyboardFocus += (k, b) => { mPickedPartsListView.SelectedItem = dp; };
				sb.ValueChanged += (s, e) =>
					{
						var spin = s as PXSpinBox;
						spin.Focus();
						(spin.Tag as PickedPart).Qty = (int)spin.Value;
						// edit all?
						if (mEditAllCheckBox.IsChecked)
						{
							// Sets the last spin box of every row to this value; this handler
							// writes Qty only for its own row, and other rows' Qty changes only
							// through their own ValueChanged handlers.
							mPickedPartsListView.Items.Cast<DockPanel>().ToList().
								ForEach(x => x.Children.OfType<PXSpinBox>().Last().Value = spin.Value);
						}
						UpdateLabels();
					};
			}
			mPickedPartList.AddRange(list);
			UpdateLabels();
		}

		private void UpdateLabels()
		{
			// Header counts distinct picked parts, the second label sums quantities. Example: two
			// parts with 3 and 4 show 2 and 7.
			var r = mPickedPartList.Count > 1 ? Str.Parts : Str.Part;
			var label = $"{XLator.XL(r)}  `{mPickedPartList.Count}`";
			mLabel.Content = label.Render();

			var partCount_s = mPickedPartList.Sum(x => x.Qty);
			mLabelCount.Content = XLator.XL(Str.PipeParts, partCount_s).Render();
		}

		/// <summary>
		/// Updates parts and the assembly or job only when the dialog returns true; the result is
		/// false only when Cancelled is set, which the Cancel button does.
		/// </summary>
		internal static bool Run(ref List<PartVM> parts, DocVM jobOrAssy, bool isAssembly = false, bool isOrder = false)
		{
			var window = new PartCatalog(parts);
			window.Focus();
			if (PX.RunDialog(window))
			{
				if (isAssembly) UpdateAssyParts(jobOrAssy as AssyVM, window.mPickedPartList, window.mParts);
				else UpdateJobParts(jobOrAssy as JobVM, window.mPickedPartList, window.mParts, isOrder);
			}

			// Selection is cleared whatever the outcome.
			Hub.Selection = null;
			return !window.Cancelled;
		}

		private static void UpdateAssyParts(AssyVM assyVM, IEnumerable<PickedPart> picked, IList<PartVM> parts)
		{
			// Sequence numbers for PO numbers continue from the current part count. Example: 4
			// parts means the first new PO uses 5.
			var count = parts.Count;
			var date = DateTime.Today.AddDays(3);
			foreach (var p in picked)
			{
				var bom = new BOMItem();
				var tmp = new BOMPart(p.PrtData, bom)
				{
					Qty = p.Qty,
					IsPicked = true,
					JobItem = new JobItem
					{
						PartID = p.PrtData.ID,
						PartRevision = p.PrtData.RevisionID,
						_Errors = [],
						PONumber = PX.NewPONumber(PX.GetNextAssyNumber(), ++count),
						PartName = p.PrtData.Name,
						Qty = p.Qty,
						DueDate = BConverters.DTToDue(date),
						Priority = EPriority.Medium
					}
				};
				tmp.BOM.ItemID = p.PrtData.ID;
				tmp.BOM.ProfileID = P.Default;
				tmp.BOM.Qty = p.Qty;
				tmp.BOM.Revision = p.PrtData.RevisionID;
				// A part already present by ID, or by name ignoring case, is not added to the list
				// or the assembly, though the sequence counter has still advanced.
				var exists = parts.Any(x => x.ID == tmp.ID
										|| StringExtensions.EqualsIC(x.Item.Name, tmp.Item.Name));
				if (!exists)
					parts.Add(tmp);
				if (!assyVM.IsNull() && !exists)
				{
					assyVM.Item.Items.Add(new AssyItem
					{
						ItemID = p.PrtData.ID,
						Qty = p.Qty,
						Revision = p.PrtData.RevisionID
					});
					assyVM.Item.BOM.Add(tmp.BOM);
				}
			}
		}

		private static void UpdateJobParts(JobVM job, IEnumerable<PickedPart> picked, IList<PartVM> parts, bool isOrder = false)
		{
			// Uses the given job's number, or asks for the next job number when no job is passed.
			int jobnum = !job.IsNull() ? job.Item.JobNumber : PX.GetNextJobNumber();

			// Finds the highest sequence among PO numbers of the form "job-seq" for this job.
			// Example: "120-3", "120-7", "121-9" with job 120 gives 7, so the next new PO is
			// 120-8. Orders always start from 0.
			int GetPOMax()
			{
				int _max = 0;
				if (isOrder) return _max;

				foreach (var p in parts)
				{
					var po = p.JobItem.PONumber;
					var i = po.LastIndexOf("-");

					if (i >= 0 && int.TryParse(po[0..i], out int jnvalue) && jnvalue == jobnum)
					{
						if (int.TryParse(po[(i + 1)..po.Length], out int snvalue))
							if (snvalue > _max)
								_max = snvalue;
					}
				}
				return _max;
			}

			var count = GetPOMax();
			var date = DateTime.Today.AddDays(3);
			var jobRow = DB.FetchOne<Job>(Job.OrderID);
			// With no job passed, a job is built from the fetched row with its items emptied, so
			// later steps always have a job to add to.
			if (job == null)
			{
				job = new JobVM(jobRow);
				job.Item.Items.Clear();
			}
			foreach (var p in picked)
			{
				if (isOrder)
				{
					// if the part is already in the order, add to its Qty
					var matchingPart_IDAndDesc = parts.FirstOrDefault(x => x.Item.ID == p.PrtData.ID);
					if (matchingPart_IDAndDesc != null)
					{
						matchingPart_IDAndDesc.JobItem.Qty += p.Qty;
						matchingPart_IDAndDesc.Qty += p.Qty;
						continue;
					}
				}

				// A picked part tied to an order reuses its existing job item, found by the order
				// number with "OR" removed (e.g. "OR42" gives 42), the part ID and the fetched job
				// row's ID, and moves it to this job.
				if (!p.OrderID.IsBlank())
				{
					var jitem = DB.FetchOne<JobItem>("OrderID={0} AND PartID={1} AND JobID={2}",
							int.Parse(p.OrderID.Replace("OR", "")), p.PrtData.ID, jobRow.ID);
					jitem.JobID = job.ID;
					jitem.Qty = p.Qty;
					// An existing order item keeps its PO number; a blank one gets the next
					// sequence and advances the counter.
					if (jitem.PONumber.IsBlank())
					{
						jitem.PONumber = PX.NewPONumber(jobnum, ++count);
					}

					PartVM tmp = new(p.PrtData)
					{
						Qty = p.Qty,
						IsPicked = true,
						JobItem = jitem
					};

					job.Item.Items.Add(jitem);
					parts.Add(tmp);
					continue;
				}

				PartVM ptmp = new(p.PrtData)
				{
					Qty = p.Qty,
					IsPicked = true,
					JobItem = new JobItem
					{
						PartID = p.PrtData.ID,
						PartRevision = p.PrtData.RevisionID,
						_Errors = [],
						PartName = p.PrtData.Name,
						Qty = p.Qty,
						DueDate = BConverters.DTToDue(date),
						Priority = EPriority.Medium
					}
				};
				// An explicit part order number wins; otherwise orders get a blank PO and jobs get
				// the next sequence.
				if (!p.PartOrder.IsBlank())
					ptmp.JobItem.PONumber = p.PartOrder;
				else ptmp.JobItem.PONumber = isOrder ? "" : PX.NewPONumber(jobnum, ++count);

				if (!job.IsNull())
					job.Item.Items.Add(ptmp.JobItem);
				parts.Add(ptmp);
			}
		}

		/// <summary>
		/// Row model for the picked list; PrtName follows PrtData and is null when there is no
		/// part.
		/// </summary>
		private class PickedPart
		{
			public string PrtName => PrtData?.Name;
			public Part PrtData { get; set; }
			public int Qty { get; set; }
			public string JobID { get; set; }
			public string OrderID { get; set; }
			public string PartOrder { get; set; }
		}

		private partial class PartWarningDlg : PXWindow
		{
			/// <summary>
			/// Shows the warning dialog modally, clears the selection, and reports success unless
			/// Cancelled was set, regardless of the dialog result.
			/// </summary>
			internal static bool Run(List<PartVM> parts, List<PickedPart> addedprts, JobVM job)
			{
				var window = new PartWarningDlg(parts, addedprts, job);
				window.Focus();
				PX.RunDialog(window);
				Hub.Selection = null;
				return !window.Cancelled;
			}
		}
	}
}
