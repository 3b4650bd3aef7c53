using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace Dradetor {

  #region WidgetExts
  public static class WidgetExtensions {

    /// <summary>
    /// Attaches a decorator that allows parts to selectively highlight the layouts they will materialize on and vice-versal. 
    /// This is useful when displaying the output of a packer for example
    /// </summary>
    /// <param name="partList">List control containing PartVM items </param>
    /// <param name="lytList">List control containing LayoutVM items</param>
    /// <param name="reflectHighlightedPartsInLayout">If set, highlighted parts will also highlight all the layouts they are placed on</param>
    /// <param name="autoclear">If true, the highlights will be cleared after a timeout</param>
    public static void EnablePartsInLayoutHighlight(
      this ListBox partList, ListBox lytList,
      bool reflectHighlightedPartsInLayout = false, bool autoclear = false) {
      InstanceHighlighter.AttachForPartsInLayout(partList, lytList, reflectHighlightedPartsInLayout, autoclear);
    }

    /// <summary>
    /// Attaches a decorator that highlights all layouts that match the selected source layout in the target layout
    /// </summary>
    /// <param name="targetList">The list to highlight</param>
    public static void EnableLayoutInLayoutHighlight(this ListBox srcList, ListBox targetList, bool autoclear = false) {
      InstanceHighlighter.AttachForLayoutInLayout(srcList, targetList, autoclear);
    }
  }

  #endregion

  /// <summary>
  /// An abstract decorator that manages 2-way highlighting between 2 lists
  /// </summary>
  public abstract class InstanceHighlighter : IDisposable {

    #region Impls

    /// <summary>
    /// Works in both directions: whichever list fired the selection decides whether parts light up
    /// layouts or layouts light up parts.
    /// </summary>
    private class PartsInLytHighlighter : InstanceHighlighter {
      public bool ReflectHighlightedPartsInLayout;

      ListBox PartList;
      ListBox LytList;

      public PartsInLytHighlighter(ListBox src, ListBox target) : base(src, target, false) { }

      protected override void ClearHighlights() {
        ClearPartHighlights(PartList);
        ClearLayoutHighlights(LytList);
      }

      protected override bool DoHighlight(ListBox src, ListBox target) {
        // The roles are resolved lazily on the first selection by checking item types, because the
        // constructor only knows source and target, not which one holds parts.
        if(PartList == null || LytList == null) {
          if(src.ItemsSource.IsEnumerableOf<LytVM>()) {
            LytList = src;
            PartList = target;
          }
          else if(src.ItemsSource.IsEnumerableOf<PartVM>()) {
            PartList = src;
            LytList = target;
          }
        }

        // If neither list's items matched LytVM or PartVM, PartList stays null and every selection
        // takes the layouts-to-parts path.
        return PartList == src
          ? HighlightSelectedPartsInLayouts(src, target)
          : HighlightSelectedLayoutsInParts(src, target, ReflectHighlightedPartsInLayout);
      }
    }

    /// <summary>
    /// One-way only: just the source list's selection is watched, so only the target list's
    /// highlights are ever cleared.
    /// </summary>
    private class LytInLytHighlighter : InstanceHighlighter {
      public LytInLytHighlighter(ListBox src, ListBox target) : base(src, target, true) { }

      protected override void ClearHighlights() {
        ClearLayoutHighlights(TargetList);
      }

      protected override bool DoHighlight(ListBox src, ListBox target) {
        return HighlightSelectedLayoutsInLayouts(src, target);
      }
    }

    #endregion

    #region Fields

    bool mDisposed;

    bool AutoClear;
    readonly bool mOneway;
    ListBox Selected;

    protected readonly ListBox SrcList;
    protected readonly ListBox TargetList;

    #endregion

    #region Life
    private InstanceHighlighter(ListBox src, ListBox target, bool oneway) {
      SrcList = src;
      TargetList = target;

      mOneway = oneway;

      // Unsubscribing first keeps a second attach on the same list from adding this instance's
      // handlers twice.
      SrcList.Unloaded -= OnListUnload;
      SrcList.SelectionChanged -= OnListItemSelected;

      SrcList.Unloaded += OnListUnload;
      SrcList.SelectionChanged += OnListItemSelected;

      // Two-way highlighters also listen on the target list so that selecting there drives
      // highlighting back into the source.
      if(!mOneway) {
        TargetList.SelectionChanged -= OnListItemSelected;
        target.Unloaded -= OnListUnload;

        TargetList.SelectionChanged += OnListItemSelected;
        target.Unloaded += OnListUnload;
      }
    }

    #endregion

    #region Callbacks

    void OnListItemSelected(object sender, SelectionChangedEventArgs e) {
      if(!(sender is ListBox box)) return; //Sanity

      // Clearing the other list's selection raises SelectionChanged on that list and re-enters
      // this handler. That is why Selected is updated right after.
      if(Selected != null && box != Selected)
        Selected.SelectedItem = null;

      Selected = box;

      var src = SrcList;
      var target = TargetList;
      if(!mOneway) {
        // In two-way mode the list just selected becomes the source, and the other one becomes the
        // target.
        src = Selected == SrcList ? SrcList : TargetList;
        target = src == SrcList ? TargetList : SrcList;
      }

      // The clear is only scheduled when something was highlighted. A newer selection does not
      // cancel an earlier pending clear, which still runs 30 seconds after its own selection.
      if(DoHighlight(src, target) && AutoClear) {
        Act.Delay(ClearHighlights, Consts.AutoClearDelay);
      }
    }

    /// <summary>
    /// Unloading either watched list disposes the whole decorator, so a list that is reloaded later
    /// gets no highlighting until it is attached again.
    /// </summary>
    void OnListUnload(object sender, RoutedEventArgs e) {
      Dispose();
    }
    protected abstract void ClearHighlights();

    protected abstract bool DoHighlight(ListBox src, ListBox target);
    #endregion

    #region IDisposable
    /// <summary>
    /// The decorator will be automatically disposed when one of the managed lists is unloaded. If that behavior is undesirable then call dispose explicitly
    /// </summary>
    public void Dispose() {
      // This guard makes repeated Dispose calls, including ones from both lists unloading,
      // harmless.
      if(mDisposed) return;
      mDisposed = true;

      SrcList.SelectionChanged -= OnListItemSelected;
      SrcList.Unloaded -= OnListUnload;

      TargetList.SelectionChanged -= OnListItemSelected;
      TargetList.Unloaded -= OnListUnload;
    }
    #endregion

    #region Factory methods

    /// <summary>
    /// Handles the PartsInLayout detector case, this is a "hard-highlight" in the sense ot will turn on actual steel tiles with fires bitmaps etc.
    /// </summary>
    /// <param name="partList"></param>
    /// <param name="lytList"></param>
    /// <param name="reflectHighlitedPartsInLyt"></param>
    public static void AttachForPartsInLayout(ListBox partList, ListBox lytList, bool reflectHighlitedPartsInLyt, bool autoclear) {
      // The instance is not stored anywhere. It stays alive through the event handlers it
      // subscribes on the lists.
      var inststance = new PartsInLytHighlighter(partList, lytList) {
        AutoClear = autoclear,
        ReflectHighlightedPartsInLayout = reflectHighlitedPartsInLyt
      };
    }

    public static void AttachForLayoutInLayout(ListBox srcList, ListBox targetList, bool autoclear) {
      new LytInLytHighlighter(srcList, targetList) {
        AutoClear = autoclear
      };
    }

    #endregion

    #region Helpers

    public static void ClearLayoutHighlights(ListBox lytList) {
      // The as-cast yields null for any items source that is not IEnumerable<LytVM>, and the
      // null-conditional ForEach then does nothing.
      ClearHighlights((lytList?.ItemsSource as IEnumerable<LytVM>));
    }

    public static void ClearPartHighlights(ListBox partList) {
      ClearHighlights((partList?.ItemsSource as IEnumerable<PartVM>));
    }

    public static void ClearHighlights(IEnumerable<PartVM> parts) {
      parts?.ForEach(x => x.IsHighlighted = false);
    }

    public static void ClearHighlights(IEnumerable<LytVM> lyts) {
      lyts?.ForEach(x => x.Highlight(BA.NoStrings));
    }

    public static void ClearPartHighlights(IEnumerable<PartVM> parts) {
      parts?.ForEach(x => x.IsHighlighted = false);
    }

    /// <summary>
    /// Inspect the selection in fromList against the layout tags in toList
    /// </summary>
    /// <param name="fromList"></param>
    /// <param name="toList"></param>
    /// <returns></returns>
    public static bool HighlightSelectedLayoutsInLayouts(ListBox fromList, ListBox toList) {
      if(!fromList.ItemsSource.IsEnumerableOf<LytVM>(out var sourceLayouts) || sourceLayouts.IsBlank()) return false;
      if(!toList.ItemsSource.IsEnumerableOf<LytVM>(out var targetLayouts) || targetLayouts.IsBlank()) return false;

      //Only parts on selected layouts
      var lytVms = fromList.SelectedItems.OfType<LytVM>();
      // Distinct keeps a part that appears on several selected layouts from being passed more than
      // once.
      var dwgParts = lytVms.Where(x => x.Dwg != null).SelectMany(x => x.Dwg.GetParts()).Distinct().ToArray();

      bool done = false;
      targetLayouts.ForEach(lyt => {
        lyt.Highlight(dwgParts);
        // Only the first layout that ends up with highlights is scrolled into view, but every
        // layout still gets Highlight called on it.
        if(!done && lyt.Highlighted > 0) {
          done = true;
          toList.ScrollIntoView(lyt);
        }
      });
      return done;
    }

    /// <summary>
    /// Inspect the selected layouts and highlight all the parts mentioned in their lay files. Optionaly highlight the tiles on layouts for the parts that are highlighted
    /// </summary>
    /// <param name="lytList"></param>
    /// <param name="partList"></param>
    /// <param name="reflectHighlightedPartsInLayout"></param>
    /// <returns></returns>
    public static bool HighlightSelectedLayoutsInParts(ListBox lytList, ListBox partList, bool reflectHighlightedPartsInLayout) {
      if(!lytList.ItemsSource.IsEnumerableOf<LytVM>(out var layouts) || layouts.IsBlank()) return false;

      // Layout highlights are reset before the part list is checked, so they are cleared even when
      // the method returns false because there are no parts.
      layouts.ForEach(x => x.Highlight(BA.NoStrings));

      if(!partList.ItemsSource.IsEnumerableOf<PartVM>(out var parts) || parts.IsBlank()) return false;
      parts.ForEach(x => x.IsHighlighted = false);

      var lytVms = lytList.SelectedItems.OfType<LytVM>().ToList();
      var parttags = lytVms.Where(x => {
        var dwg = x.Dwg;
        // Layouts with no drawing, or a drawing with no parts, are skipped so they add no tags.
        return dwg == null ? false : !dwg.GetParts().IsBlank();
      }).SelectMany(x => x.Dwg.GetParts()).Distinct().ToArray();

      bool done = false;
      parttags.ForEach(tag => {
        var vm = parts.FirstOrDefault(x => x.DwgTag == tag); //Could use a lookup dictionary, but the # of parts/layouts are usually small
        if(vm != null) {
          vm.IsHighlighted = true;
          if(!done) {
            partList.ScrollIntoView(vm);
            done = true;
          }
        }
      });

      if(done && reflectHighlightedPartsInLayout) {
        //Reflect the highlighted parts onto the layouts
        parttags = parts.Where(x => x.IsHighlighted).Select(x => x.DwgTag).ToArray();

        // Only the selected layouts are re-highlighted, and this replaces the full tag set each
        // one was given earlier.
        lytVms.ForEach(lyt => lyt.Highlight(parttags));
      }

      return done;
    }

    /// <summary>
    /// Inspect the selected parts and highlight all layouts that will materialize them
    /// </summary>
    /// <param name="partList"></param>
    /// <param name="lytList"></param>
    public static bool HighlightSelectedPartsInLayouts(ListBox partList, ListBox lytList) {
      if(!partList.ItemsSource.IsEnumerableOf<PartVM>(out var parts) || parts.IsBlank()) return false;
      parts.ForEach(x => x.IsHighlighted = false); //Clear

      if(!lytList.ItemsSource.IsEnumerableOf<LytVM>(out var lyts) || lyts.IsBlank()) return false;

      var tags = new List<string>();
      partList.SelectedItems.OfType<PartVM>().ForEach(x => {
        // Parts with no job status are always included. Parts that do have a status are only
        // included once AnyCutProgress is true.
        if(x.JobItemStatus == null || x.JobItemStatus.AnyCutProgress)
          tags.Add(x.DwgTag);
      });

      bool done = false;
      lyts.ForEach(lyt => {
        lyt.Highlight(tags);

        if(!done && lyt.Highlighted > 0) {
          lytList.ScrollIntoView(lyt);
          done = true;
        }
      });
      return done;
    }

    #endregion
  }
}
