using System.Reflection;

namespace Dradetor;

public partial class JobStatus
{
	/// <summary>
	/// The status of the job (or assembly) summed over its items, kept until <see cref="Reset"/>; reload
	/// reads it again.
	/// </summary>
	public static JobStatus Get(Id jobid, bool assy = false, bool reload = false)
	{
		lock (_syncobject)
		{
			if (reload)
				Reset(jobid);
			if (sStatus.TryGetValue(jobid, out var status))
				return status;
			status = new JobStatus(Query(jobid, assy).Select(ToItem).ToList());
			sStatus[jobid] = status;
			return status;
		}
	}

	/// <summary>
	/// The status of one item of the job; an item the job's status does not hold yet (being added)
	/// shows qAdd ordered and to do.
	/// </summary>
	public static ItemStatus Get(Id jobid, bool assy, bool reload, Id itemid, int qAdd)
		=> Get(jobid, assy, reload).Items.TryGetValue(itemid, out var item) ? item : new ItemStatus { ID = itemid, Ordered = qAdd, Todo = qAdd };

	/// <summary>Forgets every job's status, so the next Get reads them again.</summary>
	public static void Reset()
	{
		lock (_syncobject)
		{
			sStatus.Clear();
			sCachedIds.Clear();
			sCached.Clear();
		}
	}

	/// <summary>Forgets the job's status, so the next Get reads it again.</summary>
	public static void Reset(Id jobid)
	{
		lock (_syncobject)
		{
			sStatus.Remove(jobid);
			if (sCachedIds.Remove(jobid))
				sCached.RemoveAll(x => x.GetID("ID") == jobid);
		}
	}

	/// <summary>One row of the status query: the item's ID and its counts, by field name.</summary>
	static ItemStatus ToItem(Bag row)
	{
		var item = new ItemStatus { ID = row.GetID("ItemID") };
		foreach (var field in typeof(ItemStatus).GetFields(BindingFlags.Public | BindingFlags.Instance).Where(x => x.FieldType == typeof(int)))
			field.SetValue(item, row.GetN(field.Name));
		item.Nested = row.GetN(nameof(ItemStatus.Nested));
		return item;
	}
}
