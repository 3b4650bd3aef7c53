/*
 * Lists layouts with content revisions requested. After each load, one query reads the workstate
 * of every loaded layout. When LoadLayoutParts is set, the layouts' parts and job items are also
 * prefetched under a part cache.
 */
using Flux;
using Aegis;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Dradetor
{
  public class Layouts : Documents<Layout, LytVM>
  {
    #region Constructors
    private bool mLoadParts;

    public Layouts() : this(new QueryBuilder<Layout>()) {}

    public Layouts(IEnumerable<Id> ids) : this()
    {
      SetIDs(ids);
    }

    public Layouts(QueryBuilder<Layout> query) : base(l => new LytVM(l), query)
    {
      mFetchContentRevs = true;
      ItemsLoaded += OnItemsLoaded;
    }
    #endregion
    #region Properties
    public bool LoadLayoutParts
    {
      private get => mLoadParts; set
      {
        mLoadParts = value;
        // Any set installs a fetch callback that loads the layouts by ID, while the value itself
        // only decides prefetching in OnItemsLoaded.
        Q.FetchItemsCB = s => LoadItems<Layout>(s);
      }
    }
    #endregion
    #region Methods
    private void OnItemsLoaded(IList<LytVM> coll)
    {
      if (coll.Count == 0)
        return;
      // Preload items workstates
      var q = Queries.Get("LayoutWorkstate");
      var res = DB.Query(q, coll.Select(x => x.ID)).ToBags();
      // A layout missing from the query result keeps its current WorkState.
      var fstates = res.ToDict(x => x.GetID("ItemID"), x => x.Get<S>("StateID"));
      coll.ForEach(x => { if (fstates.TryGetValue(x.ID, out S r)) x.WorkState = r; });
      if (mLoadParts)
        PreFetchParts(coll);
    }

    [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
    void PreFetchParts(IList<LytVM> coll)
    {
      var lparts = coll.SelectMany(x => x.Item.Parts);
      // The part fetches run inside the cache scope, which ends with the using block. The method
      // stops early when either fetch comes back blank.
      using (DB.EnableCache<Part>())
      {
        var pitems = DB.Fetch<Part>(lparts.Select(x => x.PartID).Distinct());
        if (pitems.IsBlank())
          return;
        var jitems = DB.Fetch<JobItem>(lparts.Select(x => x.JobItemID).Distinct());
        if (jitems.IsBlank())
          return;
        var parts = coll.SelectMany(x => x.Parts).ToList();
      }
    }

    IList<T> LoadItems<T>(IEnumerable<Id> ids) where T : Document
    {
      // The loaded items are copied to a list before the load handle is disposed.
      using(var ditems = DB.Load<T>(ids))
        return ditems.OfType<T>().ToList();
    }
    #endregion
  }
}
