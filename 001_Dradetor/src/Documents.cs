/*
 * Keeps a paged, lazily loaded list of document view models in step with database change
 * notifications. Each item read through the indexer is recorded under its ID. While wired to
 * DBEvents, file events queue IDs under a lock. Delayed callbacks then either refresh the whole
 * list, when the provider's count differs, or mark the watched view models for the queued IDs
 * dirty. Wiring follows a view's visibility and unloading, and any collection change empties both
 * the watch list and the queue.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using Dradetor.Net;

using EOp = Dradetor.Net.EventOp;
namespace Dradetor
{
public class Documents<U, V> : VCollection<V>, IObservableItems where U : Document where V : DocVM<U>
{
  #region === Public interface ==========================
  public    Documents(IItemsProvider<V> itemsProvider)   : base(itemsProvider) {}
  public    Documents(Func<U,V> fnUV)                    :  this(fnUV, new QueryBuilder<U>()) {}

  public    Documents(Func<U,V> fnUV, QueryBuilder<U> query)
  : base(new QueryBuilder<U,V>(query, fnUV))
  {
    mQuery             = query;
    CollectionChanged += OnCollectionChanged;
    ((QueryBuilder<U, V>)Provider).ItemsFetched += OnItemsFetched;
  }

  /// <summary>
  /// Within the shown code, CollectionChanged is raised only as the Reset from Refresh, when all
  /// pages are dropped. The lock is the one OnDbEvents and HandleEvents use for mEvented. mFetched
  /// is not cleared here.
  /// </summary>
  private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
  {
    lock (mEvented)
    {
      mWatchList.Clear();
      mEvented.Clear();
    }
  }

  public event Action<IList<V>> ItemsLoaded;
  /// <summary>
  /// Registers each item handed out, so that later change events for its ID can reach it. WatchItem
  /// skips the default value returned for a slot that is not loaded.
  /// </summary>
  public override V this[int index]
  {
    get
    {
      var item = base[index];
      WatchItem(item);
      return item;
    }
  }


  protected void SetIDs(IEnumerable<Id> ids)
  {
    // The {0} placeholder goes to AppendWhere together with ids. A blank set becomes ID IN (0),
    // and OnDbEvents never queues ID 0.
    var IDs = "{0}";
    if (ids.IsBlank())
      IDs = "0";
    mQuery.AppendWhere("Documents.ID IN (" + IDs + ")", ids);
  }
  /// <summary>
  /// Each handler is removed before it is added, so repeated calls with the same view subscribe
  /// only once. mWired guards the database subscription.
  /// </summary>
  public void    Watch(UIElement view)
  {
    Watch();
    if (view != null)
    {
      var fv = view as FrameworkElement;
      if (fv != null)
      {
        fv.Unloaded -= OnUnloaded;
        fv.Unloaded += OnUnloaded;
      }
      view.IsVisibleChanged -= OnVisibilityChanged;
      view.IsVisibleChanged += OnVisibilityChanged;
    }
  }
  private void   Watch()
  {
    if (!mWired)
    {
      DBEvents.DBChanged += OnDbEvents;
      mWired = true;
    }
  }
  public void    Unwatch()
  {
    if (mWired)
    {
      DBEvents.DBChanged -= OnDbEvents;
      mWired             =  false;
    }
  }
  public void    Unwatch(UIElement view)
  {
    Unwatch();
    if (view is FrameworkElement fv)
      fv.Unloaded -= OnUnloaded;
    if (view != null)
      view.IsVisibleChanged -= OnVisibilityChanged;
  }
  protected void WatchItem(V item)
  {
    if (item != null)
      WatchItem(item.ID, item);
  }
  protected void WatchItem(Id id, DocVM item)
  {
    if (!mWatchList.TryGetValue(id, out var list))
      mWatchList[id] = list = new HashSet<DocVM>();
    list.Add(item);
    if (item is V item1)
      mFetched[id] = item1;
  }
  protected void UnwatchItem(Id id, DocVM item)
  {
    if (!mWatchList.TryGetValue(id, out var list))
      return;
    list.Remove(item);
  }
  /// <summary>
  /// When a subclass sets mFetchContentRevs, one DB.GetContentRV call looks up keys of ID, revision
  /// and local URL. An item with no match gets the default value from TryGetValue. ItemsLoaded is
  /// raised in either case.
  /// </summary>
  protected virtual void OnItemsFetched(IList<V> items)
  {
    if (mFetchContentRevs && items.Count > 0)
    {
      var id_io = items.Select(x => (key: (id: x.ID, rv: x.Item.RevisionID, url: Local.GetUrl(x.Item)), item: x.Item));
      var rvs = DB.GetContentRV(id_io.Select(x => x.key));
      id_io.ForEach(x =>
      {
        rvs.TryGetValue(x.key, out var argrv);
        x.item.SetContentRV(x.key.url, argrv);
      });
    }
    ItemsLoaded?.Invoke(items);
  }
  #endregion === Public interface ==========================

  #region ========= private members =================
  private readonly HashSet<DocVM> mTmp            = new HashSet<DocVM>();
  protected    Dictionary<Id, V>      mFetched       = new Dictionary<Id, V>();
  protected    Dictionary<Id, HashSet<DocVM>> mWatchList     = new Dictionary<Id, HashSet<DocVM>>();
  private readonly HashSet<Id>        mEvented        = new HashSet<Id>();
  private          bool               mNewItemsArriving;
  private          bool               mWired;
  protected        bool               mFetchContentRevs;
  protected        QueryBuilder<U>    mQuery;
  protected        QueryBuilder<U>    Q => mQuery;
  private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
  {
    if (!(sender is UIElement u))
      return;
    if (u.IsVisible)
      Watch();
    else
      Unwatch();
  }
  private void OnUnloaded(object sender, RoutedEventArgs e) { Unwatch(); }
  /// <summary>
  /// Only File events with a nonzero ItemID are queued. Inserts or updates schedule a Refresh after
  /// a random 250–500 ms and note whether an insert was seen. Other events schedule HandleEvents,
  /// plus a later Refresh if an earlier batch held inserts.
  /// </summary>
  private void OnDbEvents(EventData[] data)
  {
    var events = DBEventUtils.GetDocumentEvents(data);
    lock (mEvented)
    {
      events.Where(o => o.Event == EventID.File && (int)o.ItemID != 0)
            .ForEach(o => mEvented.Add(o.ItemID));
    }
    if (events.Any(x => (x.Op & (EOp.Insert | EOp.Update)) > 0))
    {
      lock (mEvented)
      {
        mNewItemsArriving = events.Any(x => (x.Op & EOp.Insert) > 0);
        Act.Delay(Refresh, BA.Random(250, 500), int.MaxValue);
      }
    }
    else
    {
      Act.Delay(HandleEvents, BA.Random(150, 250), 15);
      if (mNewItemsArriving)
      {
        Act.Delay(Refresh, BA.Random(1000, 1500), int.MaxValue);
        mNewItemsArriving = false;
      }
    }
  }
  /// <summary>
  /// If the cached Count differs from the provider's count, the pages are reset and another check
  /// is scheduled 4–5 s later. That reset also empties mEvented through OnCollectionChanged.
  /// Otherwise the queued IDs are applied.
  /// </summary>
  protected override void  Refresh()
  {
    var nCount       = Count;
    var nFetchCount = Provider.FetchCount(false);
    if (nCount != nFetchCount)
    {
      base.Refresh();
      Act.Delay(Refresh, BA.Random(4000, 5000), int.MaxValue);
    }
    else
      HandleEvents();
  }
  protected virtual void OnRemoteItemChanged(V item) {}
  /// <summary>
  /// The queue is copied and cleared under the lock. The view models watched for those IDs are then
  /// gathered into a set, so each is handled once. Exceptions from OnRemoteItemChanged are
  /// swallowed, so IsDirty is still set on each one.
  /// </summary>
  private void HandleEvents()
  {
    var evented = default(Id[]);
    lock (mEvented)
    {
      if (mEvented.Count == 0)
        return;
      evented = mEvented.ToArray();
      mEvented.Clear();
    }
    mTmp.Clear();
    foreach (var id in evented)
    {
      if (!mWatchList.TryGetValue(id, out var vm))
        continue;
      vm.ForEach(x => mTmp.Add(x));
    }
    mTmp.ForEach(vm =>
    {
      try
      {
        if (vm is V v1)
          OnRemoteItemChanged(v1);
      }
      catch
      {}
      vm.IsDirty = true;
    });
  }
  #endregion ========= private members =================
}
}
