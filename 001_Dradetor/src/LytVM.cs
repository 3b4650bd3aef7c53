/*
 * Wraps a Layout document for the UI: it builds its part and job lists from the database on first
 * read, caches the machine, and holds the layout drawing. Highlighting runs both ways: a job's
 * ItemHighlighted event reaches JobItemHighlighted, and Highlight stores tags until the drawing
 * has parts. Selecting a part here also selects the matching part in its job. Refresh clears the
 * caches and drops the drawing only when the stored revision has changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using static Dradetor.PX;

namespace Dradetor {
	public class LytVM : DocVM<Layout>, ITechItem, IVList {

		public Action<object> DeleteCB;

		public readonly string DwgFile, ICFile;
		public string NCFile;
		ILytDrawing mDwg;

		string[] mPendingHighlightTags;

		public bool EditName;

		public S WorkState = S.None; // used for sorting in the frame's layouts view. See JobVM too.

		IList<PartVM> mParts;
		Jobs mJobs;
		Machine mMac;
		IVModel mSelected;
		Nesting.Nest mNest;
		ulong mRV;


		public LytVM(Layout lyt) : base(lyt) { }

		/// <summary>
		/// Built from a nesting result: the drawing and code file paths come from the nest, and the
		/// nest is kept in mNest.
		/// </summary>
		public LytVM(Nesting.Nest lyt) : base(lyt.L) {
			DwgFile = lyt.Path;
			ICFile = lyt.CodeFile;
			DrawToScale = .08;
			NoReload = true;
			mNest = lyt;
		}

		public override string Title { get => Item.Name.GetPathWOExtn(); }

		public string Label { get => "*" + Path.GetFileNameWithoutExtension(Item.Name) + "*" + (Machine != null ? "`-" + Machine.Name + "`" : ""); }

		public int Copies { get => Item.Copies; } // sheets to be produced
		public int TotalRunTime => Item.RunTime * Item.Copies;

		public List<RemnantData> Remnants { get => Item.Remnants; }

		public string PkgName => Item.PkgName;

		public double DrawToScale { get; set; }


		/// <summary>
		/// Layout drawing for NC generation - need to set DrawToMMScale and AmendPaths
		/// Initialize before opening doc in dwg (and ILytDrawingNC) to avoid dwg reload
		/// </summary>
		public ILytDrawing Dwg {
			get => mDwg;
			set {
				// True only when no drawing was set before and tags are waiting; the Loaded
				// handler then replays those tags once the element is loaded.
				bool firstLoad = mDwg == null && !mPendingHighlightTags.IsBlank();
				mDwg = value;
				if (mDwg != null) {
					// mRV records the revision this drawing belongs to; Refresh compares it to
					// Item.RV. A revision of 0 is never recorded.
					if (Item.RV > 0) {
						mRV = Item.RV;
					}
				}
				if (firstLoad) {
					if (Dwg is FrameworkElement fe) {
						fe.Loaded += (a, b) => {
							Highlight(mPendingHighlightTags);
						};
					}
				}
			}
		}

		public int Highlighted { get; private set; }

		/// <summary>
		/// Highlight parts by color in the layout
		/// </summary>
		/// <param name="parts"> dwgtags </param>
		public void Highlight(IEnumerable<string> parts) {
			// The old count lets Changed fire only when the count differs, and the finally block
			// does this even if Dwg.Highlight throws.
			var cnt = Highlighted;
			try {
				Highlighted = 0;
				mPendingHighlightTags = null;
				// When there is no drawing or it has no parts, the tags wait in
				// mPendingHighlightTags for the Dwg setter. Otherwise a layout where none of the
				// given tags matched is dimmed to 0.5, and clearing restores full opacity.
				if (Dwg?.GetParts().IsBlank() == false) {
					var dwgUI = (UIElement)Dwg;
					Highlighted = Dwg.Highlight(parts);
					if (parts.IsBlank()) { dwgUI.Opacity = 1; }
					else { dwgUI.Opacity = Highlighted == 0 ? 0.5 : 1; }
				} else {
					mPendingHighlightTags = parts?.ToArray();
				}
			}
			finally {
				if (cnt != Highlighted) {
					Changed(nameof(Highlighted));
				}
			}
		}

		public bool Open(bool iReadOnly) => Item.Open();


		public bool GoTo(int delta) {
			// Steps through parts when a part is selected and through jobs otherwise; returns
			// false when the layout has no parts.
			if (Parts.IsBlank()) { return false; }
			var list = Selection is PartVM ? Parts as IList : Jobs as IList;
			if (list.Count == 0) { return false; }

			var index = list.IndexOf(Selection).Wrap(list.Count, delta);
			Selection = list[index] as DocVM;
			// The selections are taken after the new selection is set and passed to the Hub.
			var selections = Selections.OfType<DocVM>().ToList();

			// b/c Hub's somewhat flaky with selections
			Hub.SetSelection(selections);

			return true;
		}

		/// <summary>
		/// Works on the cached mParts, which the Parts getter fills.
		/// </summary>
		public void Select(IVModel vm, ESelect flags = ESelect.Nil) => mParts.Select(vm, flags);
		public void SelectLayout(IList<LytVM> lyts, IVModel vm, ESelect flags = ESelect.Nil) => lyts.Select(vm, flags);


		public Machine Machine {
			get {
				if (mMac != null) return mMac;
				mMac = Machine.Get(Item.MachineID);
				return mMac;
			}
			set => mMac = value;
		}

		public IList<PartVM> Parts {
			get {
				// An empty list counts as blank, so it is rebuilt on every read. Parts and job
				// items are fetched with two queries on distinct IDs, then one PartInLyt is made
				// per layout part entry.
				if (!mParts.IsBlank()) return mParts;
				var parts = DB.Fetch<Part>(Item.Parts.Select(x => x.PartID).Distinct()); // Only for PartVM.Length...
				var items = DB.Fetch<JobItem>(Item.Parts.Select(x => x.JobItemID).Distinct());
				mParts = new List<PartVM>();
				foreach (var lp in Item.Parts) {
					JobItem ji = items.FirstOrDefault(x => x.ID == lp.JobItemID);
					mParts.Add(new PartInLyt(parts.FirstOrDefault(y => lp.PartID == y.ID), this, lp, ji) { List = this });
				}
				mParts.FillWorksteps();
				return mParts;
			}
		}

		public IList<JobVM> Jobs {
			get {
				if (mJobs != null) return mJobs;
				mJobs = new Jobs(Item.GetJobs());
				// When a JobVM owns this layout, it takes the place of its fresh copy so both
				// share state; otherwise this layout subscribes to each job's ItemHighlighted.
				if (List is JobVM jvm) { // reuse refreshed job
					for (int i = 0; i < mJobs.Count; i++) {
						if (mJobs[i].ID == jvm.ID) {
							mJobs[i] = jvm;
							break;
						}
					}
				} else {
					for (int i = 0; i < mJobs.Count; i++) { // attach ownership
						mJobs[i].ItemHighlighted += JobItemHighlighted;
					}
				}
				return mJobs;
			}
		}
		void JobItemHighlighted(object obj) {   // sent from job
			// Clears every part's highlight and marks the one with the same DwgTag; if none
			// matches, an empty tag list clears the drawing.
			if (obj is not PartVM part) return; // obj - jobvm.part == partinlayout
			PartVM found = null;
			foreach (var item in Parts) {
				item.IsHighlighted = false; // remove highlight from all other parts
				if (item.DwgTag == part.DwgTag) {
					found = item;
				}
			}
			if (found == null) {
				Highlight(BA.NoStrings);
				return;
			}
			Highlight([part.DwgTag]);
			found.IsHighlighted = true;
		}

		Document ITechItem.Item => Item;

		public IVModel Selection {
			get => mSelected;
			set {
				// The previous item's IsSelected is left as it is. For a PartInLyt, the first
				// loaded job that holds the same JobItem ID selects it.
				mSelected = value;
				if (value != null) {
					value.IsSelected = true;
				}
				if (mJobs != null) {
					if (value is PartInLyt part) {
						for (int i = 0; i < mJobs.Count; i++) {
							var item = mJobs[i].Parts.FirstOrDefault(x => x.JobItem.ID == part.JobItem.ID);
							if (item != null) {
								mJobs[i].Selection = item;
								break;
							}
						}
					}
				}
			}
		}

		public IEnumerable<IVModel> Selections => Selection is JobVM ? Jobs.Where(x => x.IsSelected) : Parts.Where(x => x.IsSelected);

		public override void Refresh(bool silent) {
			mParts = null;
			mJobs = null;
			mMac = null;
			base.Refresh(silent);
			// The drawing is dropped only on a new positive revision, so one that was never opened
			// isn't loaded. WorkState drives the layout sort in JobVM.
			if (mRV != Item.RV && Item.RV > 0) {
				Dwg = null; // avoid opening doc if it never was opened!
				mRV = Item.RV;
			}
			WorkState = DB.Query<S>("SELECT StateID FROM Works WHERE ItemID={0} AND ItemType={1}", ID, P.Layout);
			if (!silent) {
				Changed(nameof(Parts));
				Changed(nameof(Jobs));
			}
		}

	}
}
