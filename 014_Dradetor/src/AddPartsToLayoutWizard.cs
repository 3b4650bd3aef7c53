/*
 * Adds pending job items to existing layouts by re-nesting them, through four steps: select
 * layouts, set part quantities, nest and review, save. LoadParts fills PartsList with pending
 * items that match the chosen layouts' material and machine, leaving out those whose in-process
 * quantity already covers what is pending. OnNextStep turns the selected parts into mPartsTodo,
 * keeping only parts narrower than the widest layout of the same RM, and shows them in a
 * JobItemData table where quantities can be edited. CreateNestJob passes the layouts and each
 * part's quantity and rotation to RepackLayouts, and UpdateSummary counts the added parts in the
 * results.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Flux.API;
using Microsoft.Win32;
using Dradetor.Controls;
using Dradetor.Nesting;

namespace Dradetor;

//-----------------------------------------------------------------------
//  AddPartsToLayoutWizard
//-----------------------------------------------------------------------

internal class AddPartsToLayoutWizard : RedoLayoutsWizard
{
	public AddPartsToLayoutWizard(IEnumerable<Layout> lyts) : base(lyts, sSteps, Str._Add)
	{
	}

	/// <summary>
	/// Order of the wizard steps, passed to the base wizard.
	/// </summary>
	private static readonly EGTag[] sSteps =
	{
		EGTag.SelectLayouts,
		EGTag.SetPartQty,
		EGTag.NestAndReview,
		EGTag.SaveResults
	};
		
	/// <summary>
	/// With apply false the method only reports whether the step can be entered, and returns early
	/// without building any list.
	/// </summary>
	protected override async Task<bool> OnNextStep(EGTag to, bool apply)
	{
		bool res;

		switch (to)
		{
			case EGTag.SetPartQty:

				if (apply)
				{
					// Applying clears the list so it is rebuilt from the current selection; a
					// probe reuses an existing list.
					mPartsTodo.Clear();
				}
				if (mPartsTodo.IsBlank())
				{
					foreach (var grp in PartsList.SelectedItems.OfType<PartVM>().GroupBy(x => x.Item.RM))
					{
						// The widest source layout of the same RM sets the limit, e.g. layouts
						// 1200 and 1500 wide give w = 1500, so a 1400 part is kept and a 1500 part
						// is skipped because the test is strict.
						float w = mSrcLayouts.Where(x => x.Item.RM == grp.Key).Max(x => x.Item.Width);
						// Loads the group's jobs so a missing customer and the item rotation can
						// be read from them.
						var db = new DBSet(true);
						db.Jobs.Load(grp.Select(x => x.Job.ID));
						foreach (var part in grp)
						{
							var item = part.Item;
							if (item.Size2D.X < w)
							{
								if (!apply)
								{
									return true;
								}
								if (part.JobItem.Customer.IsBlank())
								{
									part.JobItem.Customer = db.Jobs[part.Job.ID]?.Items
										.Where(x => x.ID == part.JobItem.ID).FirstOrDefault()?.Customer;
								}
								// A missing job gives rotation 0, and -1 maps to
								// ERotationConstraint.Any.
								int rot = db.Jobs[part.Job.ID]?.GetItemRotation(part.JobItemID) ?? 0;
								mPartsTodo.Add(new PartVM(item, part.JobItem, part.Job)
								{
									Qty = part.JobItemStatus.NestableQty,
									EditQty = false,
									NoReload = true,
									Rotation = rot == -1 ? ERotationConstraint.Any : (ERotationConstraint)rot
								});
							}
						}
					}
				}
				// No part fits any layout, so the step cannot be entered.
				if (mPartsTodo.Count == 0)
				{
					return false;
				}
				if (!apply)
				{
					return true;
				}

				// The part list has changed, so earlier nest results no longer apply.
				ResetNestResults();

				var json = new JobItemData(mPartsTodo)
				{
					NestingPage = true
				};
				PXTable qTbl = new(json);
				Push(qTbl, Str._PartsToCut, mPartsTodo.Count);
				return true;

			case EGTag.NestAndReview:
				// A total quantity of zero leaves nothing to nest and blocks the step.
				if (mPartsTodo.Sum(x => x.Qty) == 0)
				{
					return false;
				}
				if (apply)
				{
					// The list is built once and then reused on later visits.
					if (RepackList == null)
					{
						RepackList = ItemTemplates.MakeList<JobItem>()
										.SetWrapPanel()
									.GroupBy("RM");
						RepackList.ItemsSource = mPartsTodo;
						RepackList.SelectionMode = SelectionMode.Extended;
					}
					Push(RepackList, Str._PartsToCut, mPartsTodo.Count);
				}
				break;
		}

		res = await base.OnNextStep(to, apply);
		return res;
	}

	protected override bool OnPrevStep(EGTag to)
	{
		if (to == EGTag.SetPartQty)
		{
			// Going back to the quantity step sets Nested to 0 on each part's status.
			mPartsTodo.ForEach(x => x.JobItemStatus.Nested = 0);
		}
		return base.OnPrevStep(to);
	}

	protected override NestActivity CreateNestJob()
	{
		// Each part is passed as a (JobItem ID, quantity, rotation) tuple.
		return new RepackLayouts(mSrcLayouts.Select(x => x.ID),					//Layouts
								 mPartsTodo.Select(x => (x.JobItem.ID, x.Qty, x.Rotation)), //Parts
								 mMeter);
	}

	protected override void LoadParts()
	{
		// With no layouts, the available-parts list is emptied and shown with a count of 0.
		if (mSrcLayouts.Count == 0)
		{
			if (PartsList != null)
			{
				PartsList.ItemsSource = null;
				Push(PartsList, Str._PartsAvail, 0);
			}
			return;
		}

		//find all the pending JobItems viable for nesting onto the layouts...

		var lyts = mSrcLayouts.Select(x => x.Item);
		var mids = lyts.Select(x => x.MachineID).Distinct().ToArray();
		var xBags = DB.Query(Queries.Get("PendingItemsByMaterialAndMachine"),
							 lyts.Select(x => x.RM).ToArray(), mids, Job.OrderID).ToBags();
		var jobitemIds = xBags.Select(x => x.GetID("ID")).ToList(); //jobitems that don't have enough nested

		//find all the JobItems already suitably nested on the layouts (bundled qty>=qty pending)...

		var bags = DB.Query(Queries.Get("JobItemInProcess"), jobitemIds).ToBags();
		if (!bags.IsBlank())
		{
			for (int i = 0; i < xBags.Count; i++)
			{
				var x = xBags[i];
				var b = bags.FirstOrDefault(q => q.GetID("ID") == x.GetID("ID"));
				// An item is dropped once its in-process quantity covers what is pending, e.g.
				// pending 5 with 5 in process is removed, while pending 6 is kept.
				if (b != null && x.GetN("Pending") <= b.GetN("InProcess"))
				{
					jobitemIds.Remove(x.GetID("ID"));
				}
			}
		}

		//show job items pending <EXCEPT> the ones already nested...

		ICollection<PartVM> parts = new List<PartVM>();
		if (!jobitemIds.IsBlank())
		{
			var q = new QueryBuilder<JobItem>();
			q.AppendWhere("JobItems.ID IN ({0})", jobitemIds);
			q.AppendOrderBy(AuColumn.Get("JobItems.Priority"), true)
			 .AppendOrderBy(AuColumn.Get("JobItems.DueDate"), false)
			 .AppendOrderBy(AuColumn.Get("JobItems.JobID"), false);
			parts = new JobItems(q); //Job items that are pending
		}
		if (PartsList == null)
		{
			PartsList ??= ItemTemplates.MakeList<JobItem>();
			// Wrap panel and RM grouping are applied only up to 200 parts; larger lists keep the
			// default layout.
			if (parts.Count <= 200)
			{
				PartsList.SetWrapPanel().GroupBy("RM");
			}
			PartsList.SelectionMode = SelectionMode.Extended;
		}
		PartsList.ItemsSource = parts;
		Push(PartsList, Str._PartsAvail, parts.Count);

		PartsList.SelectedItem = parts.FirstOrDefault();
		// Links the parts list to LytList so parts already in a layout can be highlighted.
		PartsList.EnablePartsInLayoutHighlight(LytList);
	}

	protected override void UpdateSummary()
	{
		// Nothing to update until the results grid is loaded.
		if (mResGrid?.IsLoaded != true)
		{
			return;
		}
		var grid = mResGrid;
		var tags = mPartsTodo.Select(x => x.DwgTag).ToArray();
		int nAdded = 0;
		mResults.ForEach
		(l =>
		{
			l.Highlight(tags);
			// Each layout adds its highlighted parts times its copies, e.g. 3 highlighted with 2
			// copies adds 6.
			nAdded += l.Highlighted * l.Copies;
		});
		UpdateTitle(grid, Str._Results, XLator.XL(Str._ParInLyts, nAdded));
		PX.PumpMessages();
	}
}

//-----------------------------------------------------------------------
//  JobItemData
//-----------------------------------------------------------------------

internal class JobItemData : NewJobData
{
	public JobItemData(IList<PartVM> parts) : base(parts, ENewJob.NestInLayout, true)
	{
		if (!mColumns.Contains(Str._PartNeedQty))
		{
			mColumns.Add(Str._PartNeedQty);
		}
		// Moves the need column right after Quantity, e.g. [A, Quantity, B, Need] gives qi = 3 and
		// ji = 1; after the removal it is inserted at 2, giving [A, Quantity, Need, B].
		int qi = mColumns.IndexOf(Str._PartNeedQty);
		int ji = mColumns.IndexOf(Str._Quantity);
		if (qi != -1)
		{
			mColumns.RemoveAt(qi);
			ji++;
			mColumns.Insert(ji, Str._PartNeedQty);
		}
		CanPickRows = true;
	}

	/// <summary>
	/// Only the Quantity and need columns can be edited.
	/// </summary>
	public override bool IsReadOnly(object row, int col) =>
		mColumns[col] != Str._Quantity && mColumns[col] != Str._PartNeedQty;

	public override void GetRange(object row, int col, out double min, out double max)
	{
		if (mColumns[col] == Str._Quantity && row is PartVM part)
		{
			// Quantity ranges from 0 to the part's nestable quantity, or to its current Qty when
			// it has no status.
			min = 0;
			max = part.Qty;
			if (part.JobItemStatus is { } status) max = status.NestableQty;
		}
		else
		{
			base.GetRange(row, col, out min, out max);
		}
	}

	public override object GetData(object row, int col)
	{
		var str = mColumns[col];
		if (row is PartVM part)
		{
			if (str == Str._Quantity)
			{
				return part.Qty;
			}
			if (str == Str._PartStatus)
			{
				// On the nesting page the queued quantity is added to the part's own quantity for
				// the status display.
				var jsXx = JobStatus.Get(part.Job.ID, false, true, part.JobItemID,
											qAdd: NestingPage ? part.Qty + part.JobItemStatus.InQueueQty : part.Qty);
				var ctrl = new PXWorkQ(PXWorkQ.EFlag.None){ Width = 80, Height = 18, HorizontalAlignment = HorizontalAlignment.Center }
					.SetMargin(0, 2)
					.SetStatus(jsXx);
				return ctrl;
			}
		}
		else if (str == Str._PartStatus)
		{
			// Rows that are not parts show nothing in the status column.
			return null;
		}
		return base.GetData(row, col);
	}
}
