/*
 * Shows a filter's choices as checkable menu items in a popup placed below a search target, with a
 * toolbar for clearing, checking in-context choices, AND matching, approving, refreshing, opacity
 * and pinning. Run attaches to a choice context and subscribes to its update event, then calls
 * Refresh. Refresh rebuilds Elems, which is the list's item source, and Items, which holds only
 * the focusable menu items, and then calls UpdateTBIcons to redraw the toolbar from the
 * CanClearAll, CanCheckHighlighted and IsPinned state. Focus and key handlers on the items keep a
 * single highlight, send the matching objects to the context and route keyboard commands. The
 * static It points at the last constructed popup so that a global event can close it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Dradetor;


namespace Dradetor.Controls
{
    [PStatic]
    public partial class PXFilterPopup : Popup
    {
        /// <summary>
        /// Set by the constructor and cleared when the popup closes; the static constructor uses it
        /// to close the popup on UI.KillInspectorsEvent.
        /// </summary>
        private static PXFilterPopup It;
        /// <summary>
        /// Recomputed by Refresh and UpdateTBIcons; ClearAll and CheckHighlighted do nothing while
        /// their flag is false, so a toolbar click or shortcut on a disabled icon is ignored.
        /// </summary>
        private bool CanClearAll = false, CanCheckHighlighted = false;
        private Canvas AndBtn, ApproveBtn, PinBtn, ClearBtn, CheckBtn, RefreshBtn, ToggleOpacityBtn;
        private IChoiceContext Context;
        private Filter mFilter;
        private ListBox ItemList;
        /// <summary>
        /// Static, so the pin state carries over to the next popup; UpdateTBIcons copies it into
        /// StaysOpen.
        /// </summary>
        [PStatic] private static bool IsPinned = true;
        /// <summary>
        /// Elems is bound as the ListBox source and mixes the state panel, separators and menu
        /// items; Items holds only FilterMenu instances and drives highlighting, keyboard
        /// navigation and check-state handlers.
        /// </summary>
        private List<IListItem> Elems = new List<IListItem>();
        private List<FilterMenu> Items = new List<FilterMenu>();

        public PXFilterPopup()
        {
            AllowsTransparency = true;
            Name = "FilterPopup";
            var frame = new Border
            {
                Padding = Geo.Thk(5), SnapsToDevicePixels = true, UseLayoutRounding = true,
                Effect = new DropShadowEffect()
                    { BlurRadius = 5, ShadowDepth = 2, Color = Colors.Gray, Opacity = 0.8 }
            };
            Child = frame.SetMargin(5);
            frame.SetMinWidth(150);
            frame.MaxHeight = PX.ScreenHeight - 100;
            frame.SetFont();
            frame.Background = FBrush.DlgBgrd;
            var dock = new DockPanel();
            frame.Child = dock;
            dock.Add(MakeToolbar(), Dock.Top);
            dock.Add(ItemList = new ListBox() { Background = Brushes.Transparent
                , Name = "FilterPopupList" }, Dock.Top);
            ItemList.TurnOffSelection().SetBorder(0d);
            ScrollViewer.SetVerticalScrollBarVisibility(ItemList, ScrollBarVisibility.Hidden);
            // Passing null to HighlightItems clears the highlighting that item focus pushed to the
            // context.
            Closed += (a,b) => { Context.HighlightItems(null); It = null; };
            It = this;
            // A right-button press on the frame, the list or an item goes to
            // HandleRightButtonDown, which toggles opacity.
            ItemList.PreviewMouseRightButtonDown += HandleRightButtonDown;
            ItemList.SetItemEventHandler(PreviewMouseRightButtonDownEvent, new MouseButtonEventHandler(HandleRightButtonDown));
            frame.PreviewMouseRightButtonDown += HandleRightButtonDown;
        }

        static PXFilterPopup()
        {
            UI.KillInspectorsEvent += (a, b) => { if (It != null) It.IsOpen = false; };
        }

        /// <summary>
        /// The button canvases start empty; their icons are drawn by SetTBImage each time
        /// UpdateTBIcons runs.
        /// </summary>
        private Border MakeToolbar()
        {
            var toolbar = new Border().SetBorder(0, 0, 0, 1).SetPadding(1);
            toolbar.BorderBrush = FBrush.CellBorder;
            var dock = new DockPanel();
            toolbar.Child = dock;

            var left = new StackPanel() { Orientation = Orientation.Horizontal }
                .Set(HorizontalAlignment.Left);
            dock.Add(left, Dock.Left);
            ClearBtn = new Canvas().SetWidth(16).SetHeight(16).SetMargin(2).SetTooltip(Str.Clear);
            left.Add(ClearBtn);
            ClearBtn.MouseLeftButtonUp += (a, b) => { ClearAll(); UpdateTBIcons(); };
            CheckBtn = new Canvas().SetWidth(16).SetHeight(16).SetMargin(2).SetTooltip(Str.Check);
            left.Add(CheckBtn);
            CheckBtn.MouseLeftButtonUp += (a, b) => { CheckHighlighted(); UpdateTBIcons(); };
            AndBtn = new Canvas().SetWidth(16).SetHeight(16).SetMargin(2).SetTooltip(Str.Intersection);
            left.Add(AndBtn);
            // The AND toggle is ignored when the filter cannot match all; otherwise the UseAndOp
            // setter writes MatchAll.
            AndBtn.MouseLeftButtonUp += (a, b) => { if (!CanUseAnd) return; UseAndOp = !UseAndOp; UpdateTBIcons(); };
            ApproveBtn = new Canvas().SetWidth(16).SetHeight(16).SetMargin(2).SetTooltip(Str.Approve);
            left.Add(ApproveBtn);
            ApproveBtn.MouseLeftButtonUp += (a, b) => { EditItems(); UpdateTBIcons(); };

            var right = new StackPanel() { Orientation = Orientation.Horizontal }
                .Set(HorizontalAlignment.Right);
            dock.Add(right, Dock.Right);
            ToggleOpacityBtn = new Canvas().SetWidth(16).SetHeight(16).SetMargin(2).SetTooltip(Str.ToggleOpacity);
            right.Add(ToggleOpacityBtn);
            ToggleOpacityBtn.MouseLeftButtonUp += (a, b) => { ToggleOpacity(); };
            RefreshBtn = new Canvas().SetWidth(16).SetHeight(16).SetMargin(2).SetTooltip(Str.Refresh);
            right.Add(RefreshBtn);
            RefreshBtn.MouseLeftButtonUp += (a, b) => { RefreshChoices(); };
            PinBtn = new Canvas().SetWidth(16).SetHeight(16).SetMargin(2).SetTooltip(Str.KeepOpen);
            right.Add(PinBtn);
            PinBtn.MouseLeftButtonUp += (a, b) => { IsPinned = !IsPinned; UpdateTBIcons(); };
            var close = UI.GetUIIcon("close").ToImage().SetMargin(0, 0, 2, 0).SetTooltip(Str.Close);
            right.Add(close);
            close.MouseLeftButtonUp += (a, b) => IsOpen = false;
            return toolbar;
        }

        void EditItems()
        {
            if (!mFilter.CanApproveItems) return;
            PX.IssueCmd(ECmd.ApproveFilterItems, mFilter);
        }

        void CheckHighlighted()
        {
            if (!CanCheckHighlighted)
                return;
            // ToArray takes a snapshot first, because a check change can trigger Refresh, which
            // clears and refills Items during the loop.
            Items.Where(x => x.Item?.IsInContext == true).ToArray().ForEach(x => x.Item.IsOn = true);
        }

        void ClearAll()
        {
            if (!CanClearAll)
                return;
            // Turns off every choice of the filter, including choices that the current context
            // hides.
            mFilter.AllChoices.ForEach(x => x.IsOn = false);
        }

        public void RefreshChoices()
        {
            // The true argument forces re-enumeration even when NeedsChoiceRefresh would not ask
            // for it; the list is then rebuilt.
            Context.Filter.EnumerateChoices(true);
            Refresh();
        }

        private void HandleRightButtonDown(object sender, MouseButtonEventArgs e)
            => ToggleOpacity();

        private void ToggleOpacity()
        {
            var elem = (FrameworkElement)Child;
            // Fully opaque goes to 0.3 and anything else goes back to 1, so repeated toggles
            // alternate between the two values.
            var opacity = IsOpaque ? 0.3 : 1;
            UI.AnimateProps(elem, 0.2,
                () => elem.Opacity = opacity,
                UIElement.OpacityProperty, opacity);
        }

        /// <summary>
        /// Uses an exact comparison with 1, so only an opacity of exactly 1 counts as opaque.
        /// </summary>
        private bool IsOpaque => Child.Opacity == 1;

        /// <summary>
        /// True focuses the first item and false focuses the last; nothing happens when the list is
        /// empty.
        /// </summary>
        public void FocusItem(bool iFirstOrLast)
        {
            if (Items.Count>0)
                (iFirstOrLast ? Items.First() : Items.Last()).Focus();
        }

        public void Run(IChoiceContext ctx)
        {
            // Handlers are swapped only when the context changes, so calling Run again with the
            // same context does not subscribe twice.
            if (Context != ctx)
            {
                if (Context != null)
                    Context.FilterContextUpdated -= CTX_FilterContextUpdated;
                Context = ctx;
                if (Context != null)
                    Context.FilterContextUpdated += CTX_FilterContextUpdated;
            }
            // Stores the new filter; when it has no choices the popup closes instead of showing an
            // empty list.
            if ((mFilter = ctx.Filter)?.AllChoices.IsBlank() == true)
            {
                IsOpen = false;
                return;
            }
            Refresh();
            PlacementTarget = ctx.SearchTarget;
            Placement = PlacementMode.Bottom;
            IsOpen = true;
        }

        private bool CanUseAnd => mFilter?.CanMatchAll == true;
        /// <summary>
        /// The getter reads false when there is no filter. The setter writes MatchAll only when
        /// CanUseAnd allows it, but it redraws the icons for any value that differs.
        /// </summary>
        private bool UseAndOp
        {
            get => mFilter?.MatchAll == true;
            set
            {
                if (value != mFilter.MatchAll)
                {
                    if (CanUseAnd)
                        mFilter.MatchAll = value;
                    UpdateTBIcons();
                }
            }
        }

        /// <summary>
        /// Rebuilds both lists from the current filter and context, then redraws the toolbar; the
        /// flags are reset first and are set again below only for non-empty groups.
        /// </summary>
        private void Refresh()
        {
            CanCheckHighlighted = CanClearAll = false;
            var ctx = Context;
            var filter = mFilter;
            // Marks every choice as included first, so inclusion left over from an earlier pass
            // does not hide choices before ApplyContext and the Included test below run.
            filter.AllChoices.ForEach(x => x.Included = true);
            if (filter.NeedsChoiceRefresh())
                filter.EnumerateChoices(true);
            var choices = ctx.ApplyContext(filter.AllChoices);
            Elems.Clear();
            Items.Clear();
            // For this column a StatePanel is listed first, its toggles join Items for keyboard
            // use, and only Checkbox-tagged choices go on as normal rows. The width is the longest
            // name's measured width, with a floor of 200: a longest name measuring 120 gives 200.
            // When there are no names, "Ay" is measured instead.
            if (filter.ColumnName == "Parts.ToolingStatus")
            {
                var max = choices.MaxBy(x => x.FName.Length, false)?.FName;
                if (max.IsBlank())
                    max = "Ay";
                var w = Math.Max(UI.MakeTextBlock(max).Measure(false).Width, 200);
                var item = new StatePanel(choices, this)
                    .Set(HorizontalAlignment.Right).SetMinWidth(w);
                Elems.Add(item);
                Items.AddRange(item.Items);
                choices = choices.Where(x => x.Tag == EChoice.Checkbox);
            }
            choices = choices.Where(x => x.Included);

            List<Filter.Choice> allChoices = new List<Filter.Choice>();
            // Orders the rows as checked choices, then unchecked in-context choices, then the
            // rest. For example, A (on), C (off, out of context) and B (off, in context) list as
            // A, B, C.
            if (filter.CanReorderChoices)
            {
                var list = choices.Where(x => x.IsOn).ToList();
                if (!list.IsBlank())
                {
                    CanClearAll = true;
                    allChoices.AddRange(list);
                }
                list = choices.Where(x => !x.IsOn && x.IsInContext).ToList();
                if (!list.IsBlank())
                {
                    CanCheckHighlighted = true;
                    allChoices.AddRange(list);
                }
                list = choices.Where(x => !x.IsOn && !x.IsInContext).ToList();
                if (!list.IsBlank())
                    allChoices.AddRange(list);
            }
            else
                allChoices.AddRange(choices);
            // A Checkbox choice named "---" is not shown; it sets a separator before the next
            // shown row, so several markers in a row give one separator and a trailing marker
            // gives none.
            bool needSep = false;
            foreach (var ch in allChoices)
            {
                if (ch.Tag == EChoice.Checkbox && ch.FName == "---")
                {
                    needSep = true;
                    continue;
                }
                if (needSep)
                {
                    Elems.Add(new FilterSeparator());
                    needSep = false;
                }
                // Rows are at least as wide as the search target minus 10, with a floor of 150: a
                // target 400 wide gives 390, and one 120 wide gives 150.
                var mi = new FilterMenu(ch) { IsCheckable = true
                    , MinWidth = Math.Max(ctx.SearchTarget.ActualWidth - 10, 150) }
                    .SetMargin(2, 2, 2, 3).SetPadding(1)
                    .Set(HorizontalAlignment.Left);
                Elems.Add(mi);
                Items.Add(mi);
            }
            // Covers the StatePanel toggles too. A check change redraws the icons and, when the
            // choice affects other choices, rebuilds the whole list.
            foreach (var mi in Items)
            {
                mi.IsCheckedChanged += () => { UpdateTBIcons(); if (mi.Item.AffectsChoices) Refresh(); };
                mi.GotFocus += Mi_GotFocus;
                mi.PreviewKeyDown += MI_PreviewKeyDown;
            }
            // Elems stays the same list instance, so after the first binding only its default view
            // is refreshed to show the new contents.
            if (ItemList.ItemsSource == null)
                ItemList.ItemsSource = Elems;
            else CollectionViewSource.GetDefaultView(Elems).Refresh();
            UpdateTBIcons();
        }

        /// <summary>
        /// CanClearAll looks at all of the filter's choices. CanCheckHighlighted is recomputed only
        /// when some listed item is in context: it becomes true if one of those is off, and
        /// otherwise keeps its earlier value.
        /// </summary>
        void UpdateTBIcons()
        {
            CanClearAll = mFilter.AllChoices.Any(x => x.IsOn);
            var liste = Items.Where(x => x.Item?.IsInContext == true);
            if (liste.Any(x => x.Item.IsInContext))
                CanCheckHighlighted = liste.Any(x => !x.Item.IsOn);
            SetTBImage(PinBtn, IsPinned ? "pin-in" : "pin-out", false);
            StaysOpen = IsPinned;
            // The highlight argument is null for a disabled, transparent icon, false for a normal
            // one and true for a normal icon with a glow.
            SetTBImage(AndBtn, "and", CanUseAnd ? UseAndOp : (bool?)null);
            SetTBImage(ClearBtn, "erase", CanClearAll ? (bool?)false : null);
            SetTBImage(CheckBtn, "checked", CanCheckHighlighted ? (bool?)false : null);
            SetTBImage(RefreshBtn, "refresh", false);
            SetTBImage(ApproveBtn, "approve", false);
            SetTBImage(ToggleOpacityBtn, "toggle-opacity", !IsOpaque);
            SetTBImage(RefreshBtn, "refresh", false);
            // The approve button is collapsed unless the filter allows approving items.
            ApproveBtn.Visibility = mFilter?.CanApproveItems == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Replaces the canvas content each time. When highlight is true, a blurred alpha-mask copy
        /// of the icon is placed behind it as a glow.
        /// </summary>
        private void SetTBImage(Canvas canv, String image, bool? highlight, int size = 16)
        {
            canv.Children.Clear();
            var icon = UI.GetUIIcon(image, size, highlight == null ? UI.EIconStyle.Transparent : UI.EIconStyle.Normal);
            if (highlight != true)
                canv.Children.Add(icon.ToImage());
            else
            {
                var shadow = UI.GetUIIcon(image, size, UI.EIconStyle.AlphaMask).ToImage();
                shadow.Effect = new BlurEffect() { Radius = Theme.IconGlowRadius };
                canv.Children.Add(shadow);
                canv.Children.Add(icon.ToImage());
            }
        }

        /// <summary>
        /// Ignored while the popup is closed; when open, Refresh runs later through Act.Delay
        /// rather than inside the event.
        /// </summary>
        private void CTX_FilterContextUpdated()
        {
            if (IsOpen == false)
                return;
            Act.Delay(Refresh);
        }

        /// <summary>
        /// Shows the state choices as small coloured toggles docked to the right, plus a
        /// left-docked checkbox for the first user-edited choice.
        /// </summary>
        internal class StatePanel : Border, IListItem
        {
            /// <summary>
            /// Every Tag above zero that is shown must have an entry here, because the lookups use
            /// the indexer.
            /// </summary>
            private static readonly Dictionary<EChoice, Brush>
                BGs = new Dictionary<EChoice, Brush>()
                {
                    [EChoice.Selected] = Brushes.LightGray,
                    [EChoice.ToBeAdded] = Brushes.White,
                    [EChoice.Added] = FBrush.WarnCell,
                    [EChoice.Deleted] = FBrush.ErrorCell
                };
            public List<FilterMenu> Items = new List<FilterMenu>();

            public StatePanel(IEnumerable<Filter.Choice> choices, PXFilterPopup owner)
            {
                Child = new DockPanel().Set((DockPanel p) =>
                 {
                     // The first user-edited choice becomes the checkbox below and is skipped
                     // among the toggles.
                     var def = choices.FirstOrDefault(x => x.IsUserEdited());
                     // Toggles are added in ascending Tag order and each is docked right, so the
                     // lowest Tag ends up rightmost.
                     foreach (var ch in choices
                                                .Where(x => x.Tag > 0)
                                                .OrderBy(x => x.Tag))
                     {
                         if (ch == def)
                             continue;
                         var fscb = new FilterMenu(ch)
                             { Background = BGs[ch.Tag], Width = 20, Height = 20, IsCheckable = true }
                             .SetMargin(5, 2).SetBorder(1);
                         p.Add(fscb, Dock.Right);
                         fscb.PreviewKeyDown += OnItemKey;
                         fscb.BorderBrush = FBrush.CellBorder;
                         fscb.DataContext = ch;
                         fscb.SetBinding(ToggleButton.IsCheckedProperty, "IsOn");
                         Items.Add(fscb);
                     }
                     if (def != null)
                     {
                         var box = new CheckBox()
                             {
                                 Height = 15, Content = Markdown.Render(XLator.XL(Str.UserEdited)),
                                 VerticalAlignment = VerticalAlignment.Center, DataContext = def
                             }
                             .SetMargin(5, 2).SetBorder(1)
                             .Set(HorizontalAlignment.Left);
                         box.SetBinding(ToggleButton.IsCheckedProperty, "IsOn");
                         p.Add(box, Dock.Left);
                         // The checkbox is not a FilterMenu and raises no IsCheckedChanged, so its
                         // click redraws the owner's toolbar directly.
                         box.Click += (a, b) => owner.UpdateTBIcons();
                     }
                 });
            }

            /// <summary>
            /// Left and Right move the highlight cyclically between toggles. With three toggles and
            /// index 0, Left gives (0 + 3 - 1) % 3 = 2. Nothing happens when no toggle is
            /// highlighted.
            /// </summary>
            void OnItemKey(object sender, KeyEventArgs e)
            {
                switch (e.Key)
                {
                    case Key.Left:
                    case Key.Right:
                        var i = e.Key == Key.Right ? 1 : -1;
                        var index = Items.FindIndex(x=>x.IsHighlighted);
                        if (index < 0) return;
                        index = (index + Items.Count + i) % Items.Count;
                        Items.ForEach(x=>x.SetHighlighted(false));
                        Items[index].SetHighlighted(true);
                        e.Handled = true;
                        break;
                }
            }

            /// <summary>
            /// Builds a legend of 12-pixel squares in the toggle colours, in ascending Tag order
            /// from left to right, leaving out user-edited choices, with a 4-pixel gap before every
            /// square after the first.
            /// </summary>
            internal static FrameworkElement MakeTip(List<Filter.Choice> choices)
            {
                var ret = new StackPanel() { Orientation = Orientation.Horizontal };
                foreach (var ch in choices.Where(x => x.Tag > 0).OrderBy(x => x.Tag))
                {
                    if (ch.IsUserEdited())
                        continue;
                    var r = new Rectangle() { Width = 12, Height = 12 }
                                .Set((Shape x) => x.Fill = BGs[ch.Tag])
                                .Set((Shape x) => x.Stroke = FBrush.CellBorder)
                                .Set((Shape x) => x.StrokeThickness = 1);
                    if (ret.Children.Count > 0)
                        r.SetMargin(4, 0, 0, 0);
                    ret.Add(r);
                }
                return ret;
            }
        }

        /// <summary>
        /// One checkable menu row per choice; IsChecked is bound to the choice's IsOn, and every
        /// change of IsChecked raises IsCheckedChanged.
        /// </summary>
        internal class FilterMenu : MenuItem, IListItem
        {
            public Filter.Choice Item;
            public event Action IsCheckedChanged;
            static FilterMenu()
            {
                // Registering this type with callback metadata makes every IsChecked change on a
                // FilterMenu reach OnIsCheckedChanged, which forwards it to the instance event.
                IsCheckedProperty.AddOwner(typeof(FilterMenu), new FrameworkPropertyMetadata(OnIsCheckedChanged));
            }
            private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            {
                var c = d as FilterMenu;
                if (c == null)
                    return;
                c.IsCheckedChanged.Fire();
            }

            public FilterMenu(Filter.Choice item)
            {
                Item = item;
                // Sets the initial state directly; the binding on the next lines then keeps
                // IsChecked and IsOn in step.
                IsChecked = item.IsOn;
                SetHighlighted(false);
                DataContext = item;
                BindingOperations.SetBinding(this, IsCheckedProperty, new Binding("IsOn"));
                // The header is built on the first visibility only, since a non-null Header
                // returns early. A plain choice gets its rendered name; a choice with an icon or
                // description gets a composed panel.
                IsVisibleChanged += (a, b) =>
                {
                    if (!IsVisible)
                        return;
                    if (Header != null)
                        return;
                    Header = Markdown.Render(item.FName);
                    if (item.Icon != null || item.Desc != null)
                    {
                        var panel = new StackPanel() { Orientation = Orientation.Horizontal }.Set(HorizontalAlignment.Left);
                        if (item.Icon != null)
                        {
                            Padding = Geo.Thk(-10, 1, -5, 1);
                            var border = new Border()
                                { MinWidth = 50, Child = Item.RenderIcon(item.IsInContext) };
                            panel.Add(border);
                            border.Effect = new DropShadowEffect()
                                    { BlurRadius = 5, ShadowDepth = 1, Color = Colors.Gray, Opacity = 0.8 };
                        }
                        var stack = new StackPanel().Set(HorizontalAlignment.Left);
                        var lbl = new TextBlock() { Text = item.FName };
                        stack.Add(lbl);
                        var lbl2 = new Label()
                        {
                            Content = stack,
                            VerticalContentAlignment = VerticalAlignment.Center,
                            Padding = Geo.Thk(0)
                        };
                        panel.Add(lbl2).ZeroMargin();
                        if (item.Desc != null)
                        {
                            lbl.SetWeight(FontWeights.SemiBold);
                            stack.Add(new TextBlock() { Text = item.Desc }
                                .SetWeight(FontWeights.Light));
                        }

                        // A _MiscInfo value starting with "JI:" has the rest parsed by
                        // BA.TryParse; a status line is added only when that yields exactly two
                        // ids.
                        if (!item._MiscInfo.IsBlank())
                        {
                            var q = item._MiscInfo;
                            if (q.StartsWith("JI:"))
                                if (BA.TryParse(q.Substring(3,q.Length-3), out Id[] ids)&&ids.Length==2)
                                    stack.Add(UI.MakeStatusQ(ids[0],ids[1]));
                        }

                        Header = panel;
                    }
                };
            }

            /// <summary>
            /// Keeps the choice's IsHighlighted and the MenuItem's IsHighlighted equal; key
            /// handling and Mi_GotFocus read the item's flag.
            /// </summary>
            public void SetHighlighted(bool iSet)
            {
                Item.IsHighlighted = base.IsHighlighted = iSet;
            }

            protected override void OnLostFocus(RoutedEventArgs e)
            {
                base.OnLostFocus(e);
                SetHighlighted(false);
            }
        }
        /// <summary>
        /// Implements IListItem so that separators can sit in Elems next to the menu items.
        /// </summary>
        internal class FilterSeparator : Separator, IListItem
        {
        }

        /// <summary>
        /// Keeps the focused item as the only highlight, then sends the context the objects of that
        /// item when it is in context, together with those of every checked item. The list is built
        /// before the await, so later changes do not alter what is sent.
        /// </summary>
        private async void Mi_GotFocus(object sender, RoutedEventArgs e)
        {
            var mi = (FilterMenu)sender;
            Items.Where(a => !ReferenceEquals(a, mi) && a.IsHighlighted)
                .ForEach(a => a.SetHighlighted(false));
            mi.SetHighlighted(true);
           var items = Items.Where(x => x.Item?.Obj != null && (x.IsHighlighted && x.Item.IsInContext || x.Item.IsOn))
                .Select(x => x.Item.Obj).ToList();
            await PX.BgrdUIExec(() =>
            {
                Context.HighlightItems(items);
            });
        }

        /// <summary>
        /// Tab, Escape and arrow keys past either end return focus to the placement target; Escape
        /// also closes the popup.
        /// </summary>
        private void MI_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var mi = (FilterMenu)sender;
            var el = PlacementTarget;
            switch (e.Key)
            {
                // Without Shift, D7 returns unhandled and keeps its normal behaviour.
                case Key.D7:
                    if (UI.ShiftPressed)
                    {
                        UseAndOp = !UseAndOp;
                        break;
                    }
                    else return;
                case Key.Tab:
                    mi.SetHighlighted(false);
                    el.Focus();
                    break;
                case Key.Return:
                case Key.Space:

                    // The highlight can differ from the sender, for example after Left or Right
                    // moved it inside the StatePanel, so the highlighted row is toggled first.
                    var q = Items.FirstOrDefault(a => a.IsHighlighted) ?? mi;
                    if (q.IsCheckable)
                        q.IsChecked = !q.IsChecked;
                    e.Handled = true;
                    break;
                case Key.Escape:
                    IsOpen = false;
                    el.Focus();
                    break;
                case Key.End:
                case Key.Home:
                    mi = e.Key == Key.Home
                            ? Items.First()
                            : Items.Last();
                    mi.SetHighlighted(true);
                    mi.Focus();
                    break;
                default:
                    // Ctrl+Down pins, Ctrl+Up unpins, Ctrl+X clears, Ctrl+A checks in-context
                    // items, Ctrl+E approves and Ctrl+F5 refreshes; any Ctrl key, listed or not,
                    // is marked handled.
                    if (UI.CtrlPressed)
                    {
                        if (e.Key == Key.Down)
                            IsPinned = true;
                        else if (e.Key == Key.Up)
                            IsPinned = false;
                        else if (e.Key == Key.X)
                            ClearAll();
                        else if (e.Key == Key.A)
                            CheckHighlighted();
                        else if (e.Key == Key.E)
                            EditItems();
                        else if (e.Key == Key.F5)
                            RefreshChoices();
                        UpdateTBIcons();
                        e.Handled = true;
                    }
                    else if ((mi == Items.Last() && e.Key == Key.Down) || (mi == Items.First() && e.Key == Key.Up))
                    {
                        mi.SetHighlighted(false);
                        el.Focus();
                    }
                    break;
            }
        }
    }
}
