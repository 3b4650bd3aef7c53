/*
 * Writes layout views to CSV files and attaches batch-loaded worksteps to parts. ExportCSV writes
 * one row per part of each layout on an enabled machine, repeating that layout's header cells and
 * leaving a blank line after each layout; in job mode it also adds a state cell, copies layout
 * files into a Layouts folder and writes Layouts.csv there. ExportCompletionCSV loads every
 * referenced job up front, then writes part rows grouped by layout. FillWorksteps gives each part
 * a shared loader, so the first enumeration of any part's worksteps fetches Work records for the
 * whole batch in one query.
 */
using System.Collections;

namespace Dradetor;

public static class ItemExtensions
{
	public static void ExportCSV(this IEnumerable<LytVM> lyts, string path, DBSet db, bool isJobExport = false)
	{
		if (lyts.IsBlank()) return;
		string fields = "Machine,Sheet,Layout,Copies,Packing,UniqueParts,TotalPartQty{0},PartName,PartQty,PartOrder".Fmt(isJobExport ? ",State" : "");
		List<string[]> list = new() { fields.Split(',') };

		List<string> row = new();
		foreach (var view in lyts.OrderBy(x => x.Machine?.ID).ThenBy(x => x.WorkState))
		{
			var lyt = view.Item;
			var machine = view.Machine;
			// Layouts without an enabled machine give no rows and no blank separator line.
			if (machine.IsNull() || !machine.IsEnabled) continue;

			List<string> first = new() { machine.Name, "\"{0} {1}\"".Fmt(lyt.RM, new Size2(lyt.Width, lyt.Height).ToUnitS(-1)), "\"{0}\"".Fmt(lyt.Name.GetNameWOExtn()), "{0}".Fmt(lyt.Copies) };
			// Packing is written as a percentage, so 0.85 becomes 85.
			first.Add("{0}".Fmt((100 * lyt.Packing).Round()));
			first.Add("{0}".Fmt(lyt.Parts.Count));
			first.Add("{0}".Fmt(lyt.Parts.Sum(x => x.Qty)));
			// header is the same list as first, not a copy, so the state cell added below lands in
			// it too.
			List<string> header = first;
			if (isJobExport)
			{
				header.Add(lyt.StateID.XL());
				string file = lyt.GetFile("");
				if (file.IsFile())
				{
					var outfile = Directory.CreateDirectory(Path.Combine(path, "Layouts"));
					// An existing copy of the layout file is overwritten.
					File.Copy(file, Path.Combine(outfile.FullName, Path.GetFileName(file)), true);
					if (machine.IsMCAM) lyt.DownloadParts(outfile.FullName, db, machine);
				}
			}
			foreach (var item in view.Parts)
			{
				var jItem = item.JobItem;
				var part = item.Item;
				if (jItem == null) continue;
				// row is reused for every part; ToArray stores a snapshot, so earlier rows are not
				// changed by the next Clear.
				row.Clear();
				row.AddRange(header);
				// The ="..." form makes spreadsheets show the part name as text.
				row.Add("=\"{0}\"".Fmt(part.Name));
				row.Add(item.Qty.ToString());
				row.Add(jItem.PONumber);
				list.Add(row.ToArray());
			}
			list.Add(Array.Empty<string>());
		}
		// In job mode path names a folder; otherwise it is the CSV file itself.
		File.WriteAllLines(isJobExport ? Path.Combine(path, "Layouts.csv") : path, list.Select(x => string.Join(",", x)));
	}

	public static void ExportCompletionCSV(this IEnumerable<LytVM> lyts, string path, string filename, DBSet? db = null)
	{
		if (lyts.IsBlank() || path.IsBlank() || filename.IsBlank()) return;
		db ??= new DBSet(true);

		string dir = PX.ExpandPath(path);
		try
		{
			// Failure is ignored here and surfaces only when the file is written below.
			Directory.CreateDirectory(dir);
		}
		catch { }

		string fields = "Layout,JobRef,PartName,PartOrder,Machine,Sheet,SheetCount,HeatNo,Qty,NestedQty";
		List<string[]> list = new(1) { fields.Split(',') };

		// c is a deferred query, so the two uses below each run the selection again.
		var c = lyts.Select(lyt => (lyt, lyt.Item.GetJobs(), lyt.Parts.OfType<PartInLyt>()));
		// All distinct jobs are loaded in one call so the db.Jobs lookups below find them.
		db.Jobs.Load(c.SelectMany(x => x.Item2).Distinct());

		// Rows are sorted by layout ID, job ref and part title, then grouped by view ID; GroupBy
		// keeps first-appearance order, so groups follow that sort.
		foreach (var item in c.SelectMany(x => x.Item3.Select(y => (y, db.Jobs[y.JobItem.JobID], y.Lyt))).OrderBy(x => x.Item3.Item.ID).ThenBy(x => x.Item2.JobRef).ThenBy(x => x.Item1.Title).GroupBy(x => x.Item3.ID))
		{
			// A blank line goes before every group except the first, since the list then holds
			// only the field names.
			if (list.Count > 1) list.Add(Array.Empty<string>());
			var t1 = item.First();
			Layout lyt = t1.Item3.Item;
			Machine machine = t1.Item3.Machine;
			// With no matching sheet, the Sheet and HeatNo cells are null and are written empty.
			Sheet? sheet = Sheet.GetAll(lyt.RM).FirstOrDefault(x => x.ID == lyt.SheetID);
			foreach (var t in item)
			{
				JobItem jItem = t.Item1.JobItem;
				Job job = t.Item2;
				// A disabled machine suppresses the group's rows, but its separator line has
				// already been added.
				if (machine.IsNull() || !machine.IsEnabled) continue;
				list.Add(new string[] { "\"{0}\"".Fmt(lyt.Name.GetNameWOExtn()), "=\"{0}\"".Fmt(job.JobRef), "=\"{0}\"".Fmt(jItem.PartName), jItem.PONumber, "{0}".Fmt(machine.Name), sheet?.XL(), "{0}".Fmt(lyt.Copies), sheet?.HeatNumber, "{0}".Fmt(jItem.Qty), "{0}".Fmt(t.Item1.Qty) });
			}
		}
		File.WriteAllLines(Path.Combine(dir, filename + ".csv"), list.Select(x => string.Join(",", x)));
	}

	// Gives each part lazily loaded worksteps.
	// Work items of the whole batch are fetched together on first access.
	public static void FillWorksteps(this IEnumerable<PartVM> items)
	{
		// Parts without a job item get no loader and keep their current WorkSteps.
		PartVM[] batch = items.Where(x => x.JobItem != null).ToArray();
		if (batch.Length == 0) return;

		for (int index = 0; index < batch.Length; index++)
		{
			// Every loader shares the same array and knows only its own index.
			batch[index].WorkSteps = new BatchWorkstepLoader(batch, index);
		}
	}

	private class BatchWorkstepLoader : IEnumerable<Work>
	{
		private readonly PartVM[] mBatch;
		private readonly int mN = -1;

		public BatchWorkstepLoader(PartVM[] batch, int n) => (mBatch, mN) = (batch, n);

		public IEnumerator<Work> GetEnumerator() => FetchAll();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		private IEnumerator<Work> FetchAll()
		{
			// Only distinct, non-null job item IDs go into the query.
			var ids = mBatch.Select(x => x.JobItemID).Distinct().Where(x => x != Id.Null).ToArray();
			if (ids.IsBlank())
			{
				// With no IDs, every part gets an empty array, so no query is made.
				mBatch.ForEach(x => x.WorkSteps = Array.Empty<Work>());
				return mBatch[mN].WorkSteps?.GetEnumerator();
			}
			var works = DB.Fetch<Work>("JobItem IN ({0})", ids);
			for (int index = 0; index < mBatch.Length; index++)
			{
				var item = mBatch[index];
				// Replacing WorkSteps with plain arrays means later enumerations of any part in
				// the batch read memory instead of querying again.
				item.WorkSteps = works.Where(x => x.JobItem == item.JobItemID).ToArray();
			}

			return mBatch[mN].WorkSteps?.GetEnumerator();
		}
	}
}
