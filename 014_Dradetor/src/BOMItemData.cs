/*
 * Shows a list of BOM parts as a table built on the new-job table, with only the quantity column
 * editable and nothing editable in read mode. The displayed quantity comes from the BOM line,
 * while an edit writes to the part's own Qty and rejects values of zero or less. The job-status
 * column draws a status widget and, on the nesting page, adds the queued quantity. Import mode
 * adds an error-description column.
 */
using Dradetor.Controls;


namespace Dradetor;


/// <summary>
/// Table data for a list of BOM parts.
/// </summary>
class BOMItemData : NewJobData
{
	public BOMItemData(IList<PartVM> parts, bool? readmode = null, bool importing = false)
		: base(parts, ENewJob.Normal, true)
	{
		mReadMode = readmode;
		// Only a read mode of true blocks row picking; null and false both allow it.
		CanPickRows = mReadMode != true;

		DropColumn(Str.Note);
		DropColumn(Str.Part);
		DropColumn(Str.Length);
		DropColumn(Str.Mass);
		DropColumn(Str.Profile);

		if (importing)
			mColumns.Add(Str.ErrorDesc);
		ShowErrorDesc = importing;
	}


	public override bool SetData(object row, int col, object data)
	{
		if (row is BOMPart job && mColumns[col] == Str.Qty)
		{
			if (job.IsNull())
				return base.SetData(row, col, data);

			// A null entry falls back to the current Qty. An entry of 0 or less returns false and
			// leaves Qty unchanged.
			var qty = PX.Convert<int>(data.IsNull() ? job.Qty : data);
			if (qty <= 0)
				return false;

			job.Qty = qty;
			InvokePropChanged(Str.Qty);
			return true;
		}

		return base.SetData(row, col, data);
	}


	public override object GetData(object row, int col)
	{
		var job = row as BOMPart;
		var se = mColumns[col];
		if (se == Str.Qty)
		{
			if (!job.IsNull())
				return job.BOM.Qty;
			return base.GetData(row, col);
		}
		else if (se == Str.JobStatus)
		{
			if (!job.IsNull())
			{
				var js = JobStatus.Get(job.BOM.ParentID, true, true, job.BOM.ID,
					NestingPage ? job.BOM.Qty + job.JobItemStatus.InQueueQty : job.BOM.Qty);
				return new PXWorkQ(PXWorkQ.EFlag.None) { Width = 80, Height = 18, HorizontalAlignment = System.Windows.HorizontalAlignment.Center }.SetMargin(0, 0, 0, 2).SetStatus(js);
			}

			return null;
		}

		return base.GetData(row, col);
	}


	public override (St, E) GetStatus(object row, int col)
	{
		return base.GetStatus(row, col);
	}


	public override bool IsReadOnly(object row, int col)
	{
		return mReadMode == true || mColumns[col] != Str.Qty;
	}


	public override void GetRange(object row, int col, out double min, out double max)
	{
		// The range applies when read mode is null or true. It runs from 0 to the part's Qty, or
		// to NestableQty when a status is present; Qty 12 with 8 nestable allows 0 to 8.
		if (mReadMode != false && mColumns[col] == Str.Qty && row is PartVM bv)
		{
			min = 0;
			max = bv.Qty;

			if (bv.JobItemStatus is ItemStatus f)
				max = f.NestableQty;
		}
		else
			base.GetRange(row, col, out min, out max);
	}


	/// <summary>
	/// The column is removed from both lists, so it is neither shown nor editable.
	/// </summary>
	void DropColumn(Str col)
	{
		mColumns.Remove(col);
		mEditable.Remove(col);
	}


	bool? mReadMode;
}
