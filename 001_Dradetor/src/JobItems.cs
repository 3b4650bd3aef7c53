/*
 * Pages through parts by querying job items. Each fetched page resolves the part and job of every
 * job item through one shared DBSet, wraps them in PartVM, attaches content revision values and
 * raises the fetched event. Reading an item through the indexer watches its job ID, so a remote
 * change to that part resets JobStatus for the job.
 */
using Flux;
using Aegis;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dradetor
{
  public class JobItems : Documents<Part, PartVM>
  {
    private readonly QueryBuilder<JobItem> mQ;

    #region Constructors
    public JobItems() : this(new QueryBuilder<JobItem>()) {}

    public JobItems(IEnumerable<Id> ids) : this()
    {
      // Limits the query to the given job item IDs and orders it by priority, then due date, then
      // part name.
      mQ.AppendWhere("JobItems.ID IN ({0})", ids)
        .SetOrderBy("Priority", true).AppendOrderBy("DueDate", false).AppendOrderBy("PartName", false);
    }

    public JobItems(QueryBuilder<JobItem> query) : base(new JobItemQuery(query))
    {
      mQ = query;
    }
		#endregion

		#region Properties
		public override PartVM this[int index]
		{
			get
      {
        var i = base[index];
        // The watch is keyed by the job ID, so OnRemoteItemChanged runs for this part when that
        // job changes.
        WatchItem(i.JobItem.JobID, i);
        return i;
      }
    }

		public event Action<IList<PartVM>> ItemsLoaded
    {
      add => Provider.ItemsFetched += value;
      remove => Provider.ItemsFetched -= value;
    }
		#endregion

		#region Methods
		protected override void OnRemoteItemChanged(PartVM item)
    {
      base.OnRemoteItemChanged(item);
      if (item?.JobItem != null)
        JobStatus.Reset(item.JobItem.JobID);
    }
		#endregion
		#region Inner Types
		class JobItemQuery : QueryBuilder<JobItem, PartVM>
    {
      /// <summary>
      /// The DBSet is shared by FetchRange and GetPart, so the parts and jobs of a page are looked
      /// up in bulk before GetPart reads them row by row.
      /// </summary>
      readonly DBSet mDB = new DBSet(false);
      public JobItemQuery(QueryBuilder<JobItem> query) : base(query, null)
      {
        FnMapper = GetPart;
      }

      public override IList<PartVM> FetchRange(int offset, int count)
      {
        var jis = Q.FetchRange(offset, count);
        var parts = mDB.Parts[jis.Select(x => x.PartID)].ToArray();
        var jobs = mDB.Documents[jis.Select(x => x.JobID)].ToArray();
        var vms = jis.Select(u => GetPart(u)).ToList();
        if (vms.Count > 0)
        {
          // Keys each part by ID, revision and URL so that one GetContentRV call serves the whole
          // page; a part with no entry receives the default value from TryGetValue.
          var d = vms.Select(x => (key: (id: x.ID, rev: x.Item.RevisionID, url: x.Item.GetUrl()), part: x.Item));
          var rvs = DB.GetContentRV(d.Select(x => x.key));
          d.ForEach(x => { rvs.TryGetValue(x.key, out var r); x.part.SetContentRV(x.key.url, r); });
        }
        // ItemsLoaded subscribers receive this same list before it is returned.
        RaiseItemFetched(vms);
        return vms;
      }
      PartVM GetPart(JobItem ji)
      {
        var p = mDB.Parts[ji.PartID];
        var j = mDB.Documents[ji.JobID] as Job;
        return new PartVM(p, ji, j);
      }
    }
		#endregion
	}
}
