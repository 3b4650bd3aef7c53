/*
 * Lists jobs with JobNumber greater than zero. Reading a job through the indexer refreshes the job
 * if it has no items. It also watches its items' part IDs, moving those watches when a different
 * view model instance appears for the same job.
 */
using Flux;
using Aegis;
using System.Collections.Generic;

namespace Dradetor
{
  public class Jobs : Documents<Job, JobVM>
  {
    /// <summary>
    /// Maps a job ID to the view model whose part watches are currently registered.
    /// </summary>
    Dictionary<Id, JobVM> mWatchingParts = new Dictionary<Id, JobVM>();

    #region Constructors
    public Jobs() : this(new QueryBuilder<Job>())
    {
      Q.AppendWhere("JobNumber > 0");
    }

    public Jobs(IEnumerable<Id> ids) : this()
    {
      SetIDs(ids);
    }

    public Jobs(QueryBuilder<Job> query) : base(p => new JobVM(p), query)
    {
      query.AppendWhere("JobNumber > 0");
    }
		#endregion

		#region Properties
		public override JobVM this[int index]
		{
			get
			{
        var vm = base[index];
        if(!vm.Item.IsNull())
        {
          if(vm.Item.Items.IsBlank())
            vm.Refresh();
          // Watches are rewired only when the instance changes, so repeated reads of one job add
          // no duplicate watches.
          if(!mWatchingParts.TryGetValue(vm.ID, out var oldVM) || vm != oldVM)
          {
            oldVM?.Item.Items.ForEach(x => UnwatchItem(x.PartID, oldVM));
            vm.Item.Items.ForEach(x => WatchItem(x.PartID, vm));
            mWatchingParts[vm.ID] = vm;
          }
        }
        return vm;
      }
    }
    #endregion
  }
}
