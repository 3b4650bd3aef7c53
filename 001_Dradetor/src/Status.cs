/*
 * Holds per-item production quantities and sums them into job totals, backed by a static cache of
 * status rows. Load runs the status query once for many job IDs and replaces earlier cached rows
 * for those IDs; Query serves cached rows for known jobs and otherwise queries per job.
 * Aggregation adds each public int field of every item into the job status by reflection.
 * Overshoot is cached in _mnQtyOver and cleared only when Nested is set.
 */
using System.Reflection;

namespace Dradetor;

public partial class JobStatus : ItemStatus
{
	readonly static object _syncobject = new();

	static readonly Dictionary<Id, JobStatus> sStatus = new();

	static List<Bag> sCached = new();

	/// <summary>
	/// IDs of the rows in sCached, kept so Query can test membership without scanning the rows.
	/// </summary>
	static HashSet<Id> sCachedIds = new();

	internal Dictionary<Id, ItemStatus> Items = new();

	private JobStatus() { }

	public JobStatus(IEnumerable<ItemStatus> breakdown)
	{
		// Items is filled only when every entry has a non-null ID; totals are aggregated either
		// way, and a repeated ID keeps the last entry.
		if (!breakdown.Any(x => x.ID == Id.Null)) breakdown.ForEach(x => Items[x.ID] = x);
		Aggregate(this, breakdown);
	}

	/// <summary>
	/// Job overshoot is the sum of item overshoots, computed once and then reused.
	/// </summary>
	public int Overshoot => _mnQtyOver ??= Items.Values.Sum(x => x.Overshoot);

	/// <summary>
	/// status can be retrived through <see cref="Get"/>
	/// </summary>
	public static void Load(IEnumerable<Id> jobids, bool assy = false)
	{
		Id[] ids = jobids.ToArray();	//load status into memory for faster access
		// Stale rows for these IDs are dropped first so a reload does not duplicate them.
		if (sCachedIds.RemoveRange(ids))
		{
			List<Bag> moribund = sCached.Where(x => ids.Contains(x.GetID("ID"))).ToList();
			sCached.RemoveRange(moribund);
		}
		// The single-ID filter is rewritten to IN so one query covers every ID.
		List<Bag> bags = DB.Query(Queries.Get(assy ? "Assy.Status" : "Job.Status").Replace("={0}", " IN ({0})"), ids).ToBags();
		sCachedIds.AddRange(bags.Select(x => x.GetID("ID")));
		sCached.AddRange(bags);
	}

	static IEnumerable<Bag> Query(Id jobid, bool assy)
	{
		if (sCachedIds.Contains(jobid)) return sCached.Where(x => x.GetID("ID") == jobid);
		return DB.Query(Queries.Get(assy ? "Assy.Status" : "Job.Status"), jobid).ToBags();
	}

	public static ItemStatus Get(Id jobid, Id itemid, bool assy = false)
	{
		// An item missing from the job gets a new status with all quantities zero.
		if (!Get(jobid, assy, false).Items.TryGetValue(itemid, out ItemStatus item))
			item = new() { ID = itemid };
		return item;
	}

	void Aggregate() => Aggregate(this, Items.Values);

	static void Aggregate(JobStatus status, IEnumerable<ItemStatus> items)
	{
		// Only public int instance fields are summed; other fields such as ID are skipped, and
		// properties such as Nested are not included.
		var fields = typeof(ItemStatus).GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.FieldType == typeof(int)).ToArray();
		foreach (var x in items)
			foreach (var field in fields)
			{
				int v = (int)field.GetValue(x);
				int s = (int)field.GetValue(status);
				// Sums are added onto the status's current values, so totals build on whatever it
				// already holds.
				field.SetValue(status, v + s);
			}
	}
}

public class ItemStatus
{
	public Id ID;
	static ItemStatus()
	{
		AuType.Get(typeof(ItemStatus)).AllFields.ForEach(x => x.Tag = EFieldTag.Std);
	}

	/// <summary>
	/// order qty
	/// </summary>
	public int Ordered;

	/// <summary>
	/// finished qty
	/// </summary>
	public int Completed;

	public int Processing;

	public int InCutQ;
	public int InBendQ;
	public int Cutting;
	public int Bending;

	int mQtyNested;
	/// <summary>
	/// Setting Nested clears the cached overshoot; setting other fields does not.
	/// </summary>
	public int Nested { get => mQtyNested; set { mQtyNested = value; _mnQtyOver = null; } }

	public int Nesting;
	public int BendPlanned;

	public int NestableQty =>
		BendPlanned > 0 ? ActualBendPlanned : ActualTodo;

	public int ActualTodo => BendPlanned > 0 ? Todo : Todo - Nested;

	public int ActualBendPlanned => BendPlanned > 0 ? BendPlanned - Nested : 0;

	public bool AnyProgress => Completed < Ordered &&
		(BendPlanned > 0 || AnyCutProgress) && Error == 0;

	public bool AnyCutProgress => NestableQty != Ordered;

	public int Error;
	public int NestError;
	public int Todo;
	public int InMiscQ;
	public int SheetError;

	protected int? _mnQtyOver;
	public int Overshoot
	{
		get
		{
			if (_mnQtyOver.HasValue) return _mnQtyOver.Value;

			int qtyTodo = ActualTodo;
			int qtyBend = ActualBendPlanned;

			if (BendPlanned == 0)
			{
				if (Nested > Todo) qtyTodo = 0;
			}
			else
				if (Nested > BendPlanned) qtyBend = 0;

			// The sum of every quantity minus Ordered; a positive result means more is accounted
			// for than was ordered.
			_mnQtyOver = Completed + qtyBend + Nested + Nesting + InMiscQ + InCutQ + Cutting + InBendQ + Bending + Processing + Error + NestError + qtyTodo - Ordered + SheetError;
			return _mnQtyOver.Value;
		}
	}

	public int InQueueQty => InCutQ + InBendQ;
}
