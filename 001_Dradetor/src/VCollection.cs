/*
 * Presents a read-only list whose items are loaded a page at a time from an IItemsProvider on
 * first access. The count is fetched once and cached until Refresh. Each indexer read requests the
 * page holding the index. A page that returns more items than expected raises the count, and from
 * then on positions are found by adding up real page lengths. Refresh drops the count and every
 * page and raises a Reset. The mutating list members throw NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Collections.Specialized;

namespace Dradetor
{

public class VCollection<T> : IList<T>, IList, INotifyPropertyChanged, INotifyCollectionChanged
{
  #region protected members  ========================================
  protected readonly IItemsProvider<T> Provider;
  /// <summary>
  /// The next Count read asks the provider again, and pages are fetched again as they are indexed.
  /// </summary>
  protected virtual void Refresh()
  {
    mnCount = -1;
    mPages.Clear();
    CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
  }
  protected void Changed(string propertyName) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }
  #endregion protected members  ======================================

  #region ====  public interface ==========================================
  public VCollection(IItemsProvider<T> itemsProvider) { Provider = itemsProvider; }
  /// <summary>
  /// Initializes a new instance of the VCollection class.
  /// </summary>
  /// <param name="itemsProvider">Provides items to the virtual list.</param>
  /// <param name="pageSize">Specifies the number of items in each page.</param>
  public VCollection(IItemsProvider<T> itemsProvider, int pageSize)
  {
    Provider = itemsProvider;
    PageSize = pageSize;
  }

  /// <summary>
  /// mnOrgCount keeps the provider's count, so later page growth can be measured against it.
  /// </summary>
  public int Count
  {
    get
    {
      if (mnCount == -1)
      {
        mnOrgCount = mnCount = Provider.FetchCount(true);
        Changed("Count");
      }
      return mnCount;

    }
  }
  /// <summary>
  /// Without growth, index 120 at page size 50 is page 2, slot 20. After growth the original pages
  /// are walked in order, counting a loaded page by its length and any other as full. With 120
  /// expected and page 0 holding 53, index 60 lands on page 1, slot 7. A page shorter than the slot
  /// yields default.
  /// </summary>
  public virtual T   this[int index]
  {
    get
    {
      int pageIndex   = index / PageSize;
      int indexInPage = index % PageSize;
      IList<T> page;
      if (mnCount != mnOrgCount) // count was incremented because items were added
      {
        int nPages = (int)Math.Ceiling(1.0 * mnOrgCount / PageSize);
        int iPos   = 0;
        for (int i = 0; i < nPages; i++)
        {
          if (mPages.TryGetValue(i, out IList<T> ll) && ll != null)
            iPos += ll.Count;
          else
            iPos += PageSize;
          if (index < iPos)
          { // adjust the page number and index in-page:
            pageIndex = i;
            iPos -= ll == null ? PageSize : ll.Count;
            indexInPage = index - iPos;
            break;
          }
        }
      }
      RequestPage(pageIndex);
      mPages.TryGetValue(pageIndex, out page);
      if (page != null && page.Count > indexInPage)
        return page[indexInPage];
      return default(T);
    }
    // Writes only into an already loaded page, using plain page arithmetic; anything else is
    // ignored.
    set
    {
      int pageIndex   = index / PageSize;
      int indexInPage = index % PageSize;
      IList<T> page;
      mPages.TryGetValue(pageIndex, out page);
      if (page == null || page.Count <= indexInPage)
        return;
      page[indexInPage] = value;
    }
  }
  /// <summary>
  /// Only loaded pages are searched, so an item never fetched gives -1. The in-page index is made
  /// absolute with full pages or, after growth, with the real lengths of earlier pages.
  /// </summary>
  public int IndexOf(T item)
  {
    foreach (var pair in mPages)
    {
      if (pair.Value != null)
      {
        var ix = pair.Value.IndexOf(item);
        if (ix >= 0)
        {
          // Add the pages in front of this one to get the absolute index
          if (pair.Key > 0)
          {
            if (mnCount == mnOrgCount)
              ix += pair.Key * PageSize;
            else
            {
              int pages = (int) Math.Ceiling(1.0 * mnOrgCount / PageSize);
              for (int i = 0; i < pages; i++)
              {
                if (i == pair.Key)
                  break;
                if (mPages.TryGetValue(i, out var list))
                  ix += list.Count;
                else
                  ix += PageSize;
              }
            }
          }
          return ix;
        }
      }
    }
    return -1;
  }
  public IEnumerable<T> Fetched => mPages.Values.NonNull().SelectMany(x => x);
  /// <summary>
  /// Count is read on every step, so growth found while loading extends the loop, and each page
  /// ends up fetched.
  /// </summary>
  public IEnumerator<T> GetEnumerator()
  {
    for (int i = 0; i < Count; i++)
      yield return this[i];
  }
  #endregion  ====  public interface ==========================================

  #region ============ events  ====================================
  public event PropertyChangedEventHandler          PropertyChanged;
  public event NotifyCollectionChangedEventHandler CollectionChanged;
  #endregion ============ events  ====================================

  #region =================  private members  ==========================================
  private readonly Dictionary<int, IList<T>> mPages = new Dictionary<int, IList<T>>();
  private          int                      mnCount = -1;
  private          int                      mnOrgCount;
  /// <summary>
  /// Default page size; the two-argument constructor replaces it.
  /// </summary>
  private readonly int                     PageSize = 50;
  /// <summary>
  /// The null placeholder is stored before fetching so that FillPage finds the key.
  /// </summary>
  private void RequestPage(int pageIndex)
  {
    if (!mPages.ContainsKey(pageIndex))
    {
      mPages.Add(pageIndex, null);
      IList<T> page = Provider.FetchRange(pageIndex * PageSize, PageSize);
      FillPage(pageIndex, page);
    }
  }
  /// <summary>
  /// The last original page should hold mnOrgCount % PageSize items, and any extra items count as
  /// added. For example, 22 items on page 2 with 120 expected raise the count by 2 and notify Count
  /// and Item[].
  /// </summary>
  private void FillPage(int pageIndex, IList<T> page)
  {
    if (mPages.ContainsKey(pageIndex))
    {
      mPages[pageIndex] = page;
      int pageSize = PageSize;
      if (pageIndex == mnOrgCount / PageSize)
        pageSize = mnOrgCount % PageSize;
      if (page.Count > pageSize)
      {
        var nAdded = page.Count - pageSize;
        mnCount += nAdded;
        Changed("Count");
        Changed("Item[]");
      }
    }
  }
  #endregion =================  private members  ==========================================

  #region ================  data-entry members ======================
  IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
  object              IList.this[int index] { get { return this[index]; } set { throw new NotSupportedException(); } }
  public object SyncRoot       => this;
  public bool   IsSynchronized => false;
  public bool   IsReadOnly     => true;
  public bool   IsFixedSize    => false;
  public void    Add(T item) { throw new NotSupportedException(); }
  int IList.     Add(object value) { throw new NotSupportedException(); }
  public void    Clear() { throw new NotSupportedException(); }
  bool IList.    Contains(object value) { return Contains((T) value); }
  public bool    Contains(T item) { return IndexOf(item) >= 0; }
  /// <summary>
  /// Reads every index, so every page gets fetched.
  /// </summary>
  public void    CopyTo(T[] array, int arrayIndex)
  {
    int nCount = Count;
    for (int i = 0; i < nCount; i++)
      array[arrayIndex + i] = this[i];
  }
  void ICollection.CopyTo(Array array, int index)
  {
    int nCount = Count;
    for (int i = 0; i < nCount; i++)
      array.SetValue(this[i], index + i);
  }
  int IList.     IndexOf(object value) { return IndexOf((T) value); }
  public void    Insert(int index, T item) { throw new NotSupportedException(); }
  void IList.    Insert(int index, object value) { Insert(index, (T) value); }
  public void RemoveAt(int index) { throw new NotSupportedException(); }
  void IList.    Remove(object value) { throw new NotSupportedException(); }
  public bool    Remove(T item) { throw new NotSupportedException(); }
  #endregion ================  data-entry members ======================
}

}
