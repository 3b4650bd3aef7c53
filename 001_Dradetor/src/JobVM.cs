using Aegis.API;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Dradetor.PX;

namespace Dradetor {
	/// <summary>
	/// View model for a job, exposing its parts and layouts as lazily loaded lists and keeping one
	/// selection across both.
	/// </summary>
	public class JobVM : DocVM<Job>, IVList {

		/// <summary>
		/// The index of a state in this list is its sort rank, so reordering it reorders the
		/// layouts view; states not listed get index -1 and sort before all listed ones.
		/// </summary>
		readonly List<S> WStates = [S.Unknown]; // Do not change this order. Used for sorting layouts by WorkState.

		IVModel mSelected;
		JobItems mParts, mOldParts;
		Layouts mLyts, mOldLyts;

		public JobVM(Job job) : base(job) { }

		public override string Title { get => Item.JobNumber.ToString(); }

		public IVModel Selection {
			get => mSelected;
			set {
				// Skipping an unchanged value avoids deselecting and reselecting the same item and
				// raising a needless change notice.
				if (mSelected == value) {
					return;
				}
				if (mSelected != null) {
					mSelected.IsSelected = false;
				}
				mSelected = value;
				if (value != null) {
					mSelected.IsSelected = true;
				}
				Changed(nameof(Selection));
			}
		}

		/// <summary>
		/// The kind of the current selection decides which list is searched, so mixed part and
		/// layout selections are never returned together.
		/// </summary>
		public IEnumerable<IVModel> Selections => Selection is LytVM ? Lyts.Where(x => x.IsSelected) : Parts.Where(x => x.IsSelected);

		public bool GoTo(int delta) {
			// Stepping stays within the list of the current selection's kind; with no selection it
			// steps through parts.
			var list = Selection is LytVM ? Lyts as IList : Parts as IList;
			if (list.Count == 0) { return false; }

			// IndexOf gives -1 when nothing in the list is selected, and Wrap is given that index
			// together with the count and the step.
			var index = list.IndexOf(Selection).Wrap(list.Count, delta);
			Selection = list[index] as DocVM;

			// b/c Hub's somewhat flaky with selections
			Hub.SetSelection(Selections.Cast<object>().ToList());

			return true;
		}

		public void Select(IVModel vm, ESelect flags = ESelect.Nil) {
			if (vm is LytVM)
				Lyts.Select(vm, flags);
			else
				Parts.Select(vm, flags);
		}

		public IList<PartVM> Parts { get { LoadParts(); return mParts; } }
		public IList<LytVM> Lyts { get { LoadLayouts(); return mLyts; } }

		/// <summary>
		/// Group Sheets by sizes
		/// </summary>
		public (List<NestSummary> sizes, int totalSheets, int totalParts) GetNestSummaries() {
			var summaries = new List<NestSummary>();
			// Empty job: returns an empty list and zero totals without touching the sheet lookups.
			if (Lyts.IsBlank()) { return (summaries, 0, 0); }

			var digit = Env.UIDecimals;
			// Groups are keyed by a display string, so two sheets of equal size that differ only
			// in remnant state land in separate groups, the remnant one marked with a trailing
			// star.
			var sizes = Lyts.OrderBy(x => x.Item.Material).ThenBy(x => x.Item.Thickness)
				.GroupBy(x => $"{PrimaryMat(x.Item)} {x.Item.Width.ToUnit(digit)} x " +
					$"{x.Item.Height.ToUnit(digit)}{(IsRemnantSheet(x.Item) ? "*" : "")}");
			int totalsheets = 0, totalparts = 0;
			foreach (var size in sizes) {
				int sheetcount = size.Sum(x => x.Copies);
				// Part quantity counts every copy: a layout with 3 copies and 12 parts adds 36.
				int partqty = size.Sum(x => x.Copies * x.Item.TotalParts);
				totalsheets += sheetcount;
				totalparts += partqty;
				summaries.Add(new(size.Key, sheetcount, partqty,
					size.Sum(x => x.TotalRunTime)));
			}
			return (summaries, totalsheets, totalparts);

			string PrimaryMat(Layout lyt) =>
				lyt.RM.IsBlank() ? $"{lyt.Material}, {lyt.Thickness.ToUnit(digit)}" : lyt.RM;

			bool IsRemnantSheet(Layout lyt) =>
				Sheet.GetAll(new[] { lyt.RM }).FirstOrDefault(s => s.ID == lyt.SheetID).IsRemnant();
		}


		public int TotalProcessTime => Lyts.Sum(x => x.TotalRunTime);

		/// <summary>
		/// Save a report in specified directory
		/// </summary>
		/// <param name="report"></param>
		/// <returns> file name </returns>
		public string ExportReport(IReportMaker report, EReportKind kind = EReportKind.Default) {
			// Label reports get the translated print-label text added to the file name so they sit
			// beside the default report.
			var iSLabel = kind == EReportKind.Label;

			var vm = this;
			var dir = ExpandPath(Dradetor.PX.Settings.Report.JobReportsExportPath);
			if (dir.IsBlank()) {
				Out(EOut.Error, Str.JobReportLocationInvalid); return null;
			}
			if (!Directory.Exists(dir)) {
				// The folder is created on demand and given user access before the report is
				// written.
				Directory.CreateDirectory(dir).SetUserAccess();
			}
			var file = vm.Item.JobRef + (iSLabel ? XLator.XL(Str.PrintLabel) : "") + "." + report.ReportType;
			var fpath = Path.Combine(dir, file);
			var dt = report.MakeReport(vm, kind);
			// An existing file with the same job reference and type is overwritten.
			File.WriteAllBytes(fpath, dt);
			return fpath;
		}

		/// <summary>
		/// Called by PartVM.NotifyStateChanged()...
		/// param is a part or a list of parts or a layout or a null
		/// </summary>
		public void Highlight(object obj) {
			try {
				// Null clears highlights both on job parts and on every layout already loaded.
				if (obj == null) {
					HighlightParts(null);
					mLyts?.ForEach(x => x.Highlight(null));
					return;
				}
				if (obj is PartVM vm) { // One part selected
					var mypart = vm;
					// A part coming from a layout is a different object, so the matching job part
					// is found by drawing tag.
					if (!Parts.Contains(vm)) { // from laytvm, need to find equal part in Job
						vm = mParts.FirstOrDefault(x => x.DwgTag == mypart.DwgTag);
					}
					if (vm == null) { return; }
					// Parts with cut progress are highlighted through the layouts too; other parts
					// are marked alone after clearing the rest.
					if (vm.JobItemStatus?.AnyCutProgress == true) {
						HighlightParts([vm.DwgTag]);
					} else {
						vm.IsHighlighted = false; // Remove Highlight from all other part
						ClearHighlights();
						vm.IsHighlighted = true;
					}
				} else if (obj is LytVM lyt) { // One layout selected
					HighlightLyt(lyt);
				} else if (ObjectExtenstions.IsEnumerableOf(obj, out IEnumerable<PartVM> parts)) {
					// Only parts with a positive cut queue count are highlighted from a list; if
					// none qualify all highlights are cleared.
					var ids = parts.Where(x => x.JobItemStatus?.InCutQ > 0).Select(x => x.DwgTag);
					if (LinqExtensions.IsBlank(ids)) {
						ClearHighlights();
					} else {
						HighlightParts(ids);
					}
				}
			}
			finally {
				// Listeners are always told, even if highlighting threw, and their own errors are
				// swallowed so they cannot replace the original exception.
				try { ItemHighlighted?.Invoke(obj); } catch { }
			}

			void HighlightLyt(LytVM lyt) {
				if (lyt.Dwg == null) { return; }
				// parts in layout can includes  deleted parts!
				var partTags = lyt.Dwg.GetParts().ToArray();
				// Layouts are skipped here because the layout highlights itself with the returned
				// list, which holds only tags present in the job.
				var list = HighlightParts(partTags, true);
				lyt.Highlight(list);
			}
		}

		public event Action<object> ItemHighlighted;

		public override void Refresh(bool silent) {
			// With NoReload set, cached parts and layouts are kept.
			if (NoReload) { base.Refresh(silent); return; }

			JobStatus.Reset(ID);
			if (mParts != null) {
				mParts.Unwatch();
				// The old lists are kept so the next load can reuse drawings whose revision is
				// unchanged.
				mOldParts = mParts;
			}
			if (mLyts != null) {
				mLyts.Unwatch();
				mOldLyts = mLyts;
			}
			mParts = null;
			mLyts = null;
			base.Refresh(silent);
		}

		/// <summary>
		/// Sets the isHighlighted flag on part-in-job and part-type-in-lyt
		/// </summary>
		/// <param name="partTags"></param>
		/// <param name="iSkipInLayouts"> avoid updating parts in layout in order to avoid infinite loop</param>
		/// <returns> only job part dwgtags that are highlighted!</returns>
		IEnumerable<string> HighlightParts(IEnumerable<string> partTags, bool iSkipInLayouts = false) {
			// update parts' highlight in job
			Parts.ForEach(x => x.IsHighlighted = false);
			// An empty or null tag set leaves every part unhighlighted and returns null rather
			// than an empty list.
			if (partTags.IsBlank()) { return null; }
			var tempList = new List<string>();
			foreach (var item in Parts) {
				if (partTags.Contains(item.DwgTag)) {
					item.IsHighlighted = true;
					tempList.Add(item.DwgTag);
				}
			}

			if (iSkipInLayouts) { partTags = null; }

			// update parts' highlight in layouts
			mLyts?.ForEach(x => x.Highlight(partTags));
			// Each highlight schedules a clear after 30 seconds, so highlights are temporary.
			Act.Delay(ClearHighlights, Consts.AutoClearDelay); // 30 secs
			return tempList;
		}

		void ClearHighlights() {
			// The delayed clear can run after the job item is gone.
			if (Item == null) { return; }
			Parts.ForEach(x => x.IsHighlighted = false);
			mLyts?.ForEach(x => x.Highlight(null));
		}

		void LoadParts() {
			if (mParts != null) { return; }
			var items = Item.Items;
			mParts = new JobItems(items.Select(x => x.ID));
			// For a job with no items the loaded handler is never attached, and the old parts are
			// not released.
			if (mParts.Count == 0) { return; }
			var dict = mOldParts?.ToDict(x => x.JobItem.ID, x => x);
			mOldParts = null; // to allow for GC
			mParts.ItemsLoaded += items => {
				foreach (var item in items) {
					item.FlatIcon = true;
					item.List = this;
					// A prior drawing is reused only when the revision matches, which avoids
					// reloading an unchanged drawing.
					if (dict?.TryGetValue(item.JobItem.ID, out var prior) == true
						&& prior.Item.RV == item.Item.RV) {
						item.Dwg = prior.Dwg;
					}
				}
				items.FillWorksteps();
			};
		}

		void LoadLayouts() {
			if (mLyts != null) return;
			mLyts = new Layouts(Item.Lyts) { LoadLayoutParts = PX.Env.ShowLayoutPriorityAndDue };
			var oldLytsDict = mOldLyts?.ToDict(x => x.ID, x => x);
			var showDuePrio = Env.ShowLayoutPriorityAndDue;
			mLyts.ItemsLoaded += items => {
				foreach (var item in items) {
					item.List = this;
					if (oldLytsDict?.TryGetValue(item.ID, out var prior) == true
						&& prior.Item.RV == item.Item.RV) {
						item.Dwg = prior.Dwg;
					}
				}
				if (items is List<LytVM> list) {
					list.Sort((x, y) => {
						int z = WStates.IndexOf(x.WorkState).CompareTo(WStates.IndexOf(y.WorkState));
						// Priority and due date only break ties within a work state, and only when
						// both layouts have parts.
						if (z == 0 && showDuePrio && !x.Parts.IsBlank() && !y.Parts.IsBlank()) {
							// sort by highest priority and then by earliest due date
							// not in the model because priority and duedate of jobitems can be updated anytime in frame!
							// and those updates are not sent to models
							// JobItemEx does get all updates!
							z = y.Parts.Max(a => a.JobItem.Priority).CompareTo(x.Parts.Max(a => a.JobItem.Priority));
							if (z != 0) { return z; }
							// Earlier due date sorts first; the title is the last tie-break so the
							// order is stable.
							z = x.Parts.Min(a => a.JobItem.DueDate) - y.Parts.Min(a => a.JobItem.DueDate);
						}
						if (z == 0) {
							z = x.Title.CompareTo(y.Title);
						}
						return z;
					});
				}
			};
		}

		/// <summary>
		/// Just the model. Some properties won't be used in the ui
		/// </summary>
		public record NestSummary(string SheetSize, int SheetQty, int PartQty, int TotalRunTime);
	}
}
