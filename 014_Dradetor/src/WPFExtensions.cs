/*
 * Fluent WPF helpers for building and adjusting controls in code. Most return the element or panel
 * they change, so setup can be chained in a single expression. The layout adders skip a null
 * element and still return the container, so optional children can be passed without a check.
 * Focus and scroll helpers wait for the element's Loaded event when it is not yet loaded, and
 * command helpers detach themselves on Unloaded. The rest cover data binding, searching the visual
 * tree, judging colour brightness, icon images, fonts, tooltips and validation flags kept by
 * ValidationStatusWidget.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Dradetor.Tracking;

namespace Dradetor;

public static class WPFExtensions {
    /// <summary>
    /// The attached Dock value is set before the child is added, so the panel sees it at the first
    /// layout pass.
    /// </summary>
    public static DockPanel Add(this DockPanel panel, UIElement elem, Dock dock) {
        if (elem != null) {
            DockPanel.SetDock(elem, dock);
            panel.Children.Add(elem);
        }
        return panel;
    }

    public static DockPanel Add(this DockPanel panel, UIElement elem) {
        if (elem != null)
            panel.Children.Add(elem);
        return panel;
    }

    /// <summary>
    /// Runs the setup on the element and returns it, so a new element can be set up inline.
    /// </summary>
    public static T Set<T>(this T elem, Action<T> setup) where T : UIElement {
        setup(elem);
        return elem;
    }

    public static StackPanel Add(this StackPanel sp, UIElement elem) {
        if (elem != null)
            sp.Children.Add(elem);
        return sp;
    }

    /// <summary>
    /// Row comes before column in the arguments, and the column defaults to 0, so a one-column grid
    /// needs only the row.
    /// </summary>
    public static Grid Add(this Grid grid, UIElement elem, int row, int column = 0) {
        if (elem != null) {
            Grid.SetColumn(elem, column);
            Grid.SetRow(elem, row);
            grid.Children.Add(elem);
        }
        return grid;
    }

    public static Grid Add(this Grid grid, ColumnDefinition column) {
        grid.ColumnDefinitions.Add(column);
        return grid;
    }

    public static Grid Add(this Grid grid, RowDefinition row) {
        grid.RowDefinitions.Add(row);
        return grid;
    }

    /// <summary>
    /// Tooltips stay up for 9999 ms, about ten seconds, and through SetTipDuration they also show
    /// on disabled elements.
    /// </summary>
    public static T StdTipDuration<T>(this T elem) where T : DependencyObject {
        return elem.SetTipDuration(9999);
    }

    public static T SetTipDuration<T>(this T elem, int ms) where T : DependencyObject {
        // ShowOnDisabled is switched on by every call, whatever duration is passed.
        ToolTipService.SetShowOnDisabled(elem, true);
        ToolTipService.SetShowDuration(elem, ms);
        return elem;
    }

    /// <summary>
    /// An Auto column takes the width of its widest content.
    /// </summary>
    public static Grid AddColumn(this Grid grid)  {
        return grid.AddColumn(GridLength.Auto);
    }

    public static Grid AddColumn(this Grid grid, double width)  {
        return grid.AddColumn(new GridLength(width));
    }

    public static Grid AddColumn(this Grid grid, GridLength width) {
        return grid.Add(new ColumnDefinition(){Width = width});
    }

    /// <summary>
    /// Unlike the other overloads, this one returns the new row's index rather than the grid. The
    /// count is read before the row is added, so a grid with 3 rows returns 3, which can go
    /// straight into Add(elem, row).
    /// </summary>
    public static int AddRow(this Grid grid) {
        int row = grid.RowDefinitions.Count;
        grid.AddRow(GridLength.Auto);
        return row;
    }

    public static Grid AddRow(this Grid grid, double height) {
        return grid.AddRow(new GridLength(height));
    }

    public static Grid AddRow(this Grid grid, GridLength height) {
        return grid.Add(new RowDefinition(){Height = height});
    }

    public static Canvas Add(this Canvas canv, UIElement elem, double left, double top) {
        if (elem == null)
            return canv;
        Canvas.SetLeft(elem, left);
        Canvas.SetTop(elem, top);
        canv.Children.Add(elem);
        return canv;
    }

    /// <summary>
    /// Stacks elements down a canvas by hand. The element is measured before it is placed, with
    /// unlimited room through Measure. Then y moves by its height minus one, so neighbours share a
    /// one-pixel edge: at y = 10 with a height of 20, the next element goes to y = 29.
    /// </summary>
    public static Canvas AddRow(this Canvas canv, UIElement elem, double x, ref double y) {
        var desired = elem.Measure();
        canv.Add(elem, x, y);
        y += desired.Height - 1;
        return canv;
    }

    /// <summary>
    /// Definitions made with no size are star-sized (1*), so the new cells share the grid's space
    /// equally. They are appended after any existing rows and columns.
    /// </summary>
    public static Grid AddCells(this Grid grid, int cols, int rows) {
        for ( int col = 0 ; col < cols ; ++col )
            grid.ColumnDefinitions.Add(new ColumnDefinition());

        for ( int row = 0 ; row < rows ; ++row )
            grid.RowDefinitions.Add(new RowDefinition());

        return grid;
    }

    /// <summary>
    /// With only a path, the binding reads from the element's DataContext and uses the property's
    /// default update trigger.
    /// </summary>
    public static T DataBind<T>(this T elem, DependencyProperty dp, string prop) where T : FrameworkElement {
        elem.SetBinding(dp, prop);
        return elem;
    }

    public static T DataBind<T>(this T elem, DependencyProperty dp, string prop, UpdateSourceTrigger trigger) where T : FrameworkElement {
        // The converter is cast to null so the call picks the converter overload and not the one
        // that takes a source object.
        return elem.DataBind(dp, prop, (IValueConverter) null, trigger);
    }

    /// <summary>
    /// PropertyChanged pushes each edit to the source at once, instead of waiting for focus to
    /// leave, which is TextBox.Text's default.
    /// </summary>
    public static T DataBind<T>(this T elem, DependencyProperty dp, string prop, IValueConverter converter, UpdateSourceTrigger trigger = UpdateSourceTrigger.PropertyChanged) where T : FrameworkElement {
        elem.SetBinding(dp, new Binding(prop) { Converter = converter, UpdateSourceTrigger = trigger });
        return elem;
    }

    public static T DataBind<T>(this T elem, DependencyProperty dp, string prop, object src, IValueConverter convert = null, UpdateSourceTrigger trigger = UpdateSourceTrigger.PropertyChanged) where T : FrameworkElement {
        // An explicit Source makes the binding ignore the DataContext.
        elem.SetBinding(dp, new Binding(prop) { Source = src, Converter = convert, UpdateSourceTrigger = trigger });
        return elem;
    }

    /// <summary>
    /// Walks depth-first in pre-order: the item, then each child's whole subtree. Only items that
    /// are TreeViewItem instances are visited, so data objects in Items without such a container
    /// are skipped.
    /// </summary>
    private static IEnumerable<TreeViewItem> Enum(this TreeViewItem item) {
        yield return item;
        foreach ( var child in item.Items.OfType<TreeViewItem>() )
            foreach ( var elem in child.Enum() )
                yield return elem;
    }

    /// <summary>
    /// The tree itself is not yielded, only its items at every depth.
    /// </summary>
    public static IEnumerable<TreeViewItem> EnumItems(this TreeView tree) {
        foreach ( var child in tree.Items.OfType<TreeViewItem>() )
            foreach ( var elem in child.Enum() )
                yield return elem;
    }

    /// <summary>
    /// Searches the visual tree, not the logical tree. The parent is tested first. Without recurse
    /// only its direct children are tested. With recurse each child becomes the parent of a nested
    /// call, so the whole subtree comes out in pre-order. A null predicate accepts every T.
    /// </summary>
    public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject parent, Predicate<T> pred = null, bool recurse = false) where T : DependencyObject {

        bool Matches(DependencyObject obj) {
            var elem = obj as T;
            return elem != null && (pred?.Invoke(elem) ?? true);
        }

        if (parent == null)
            yield break;

        if (Matches(parent))
            yield return (T) parent;

        int count = VisualTreeHelper.GetChildrenCount(parent);
        for ( int i = 0 ; i < count ; ++i ) {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (recurse) {
                foreach ( T elem in child.FindVisualChildren(pred, recurse: true))
                    yield return elem;
            }
            else if (Matches(child))
                yield return (T) child;
        }
    }

    /// <summary>
    /// Does nothing for a null value. The item's container may not exist, for example when a
    /// virtualized list has not generated it, and then nothing happens. Unless force is set, it
    /// moves focus only when nothing has keyboard focus or a Window has it, so it does not take
    /// focus from another control.
    /// </summary>
    public static void FocusItem(this ListBox list, object value, bool force = false) {
        if (value == null)
            return;
        PX.After(() => {
            var cont = (ListBoxItem) list.ItemContainerGenerator.ContainerFromItem(value);
            if (cont != null)
            {
                if (force || Keyboard.FocusedElement == null || Keyboard.FocusedElement is Window)
                {
                    list.ScrollIntoView(value);
                    PX.PumpMessages();
                    // The item is scrolled into view and selected before focus moves to its
                    // container.
                    list.SelectedItem = value;
                    cont.FocusEx();
                    Keyboard.Focus(cont);
                }
            }
        });
    }

    /// <summary>
    /// Negative indexes are ignored. The container is null when it has not been generated, and then
    /// nothing changes.
    /// </summary>
    public static void FocusAt(this ListBox list, int at) {
        if (at < 0)
            return;

        var item = (ListBoxItem) list.ItemContainerGenerator.ContainerFromIndex(at);
        if (item != null) {
            item.FocusEx();
            Keyboard.Focus(item);
            list.SelectedIndex = at;
            // The list scrolls to the container's Content. BringIntoView2 then also asks the
            // container itself to come into view, deferred until it is loaded.
            list.ScrollIntoView(item.Content);
            item.BringIntoView2();
        }
    }

    /// <summary>
    /// Elements that are not loaded yet cannot take focus, so the call waits for the Loaded event.
    /// </summary>
    public static void FocusEx(this FrameworkElement element) {
        if (element.IsLoaded)
            element.Focus();
        else
            element.Loaded += FocusOnLoaded;
    }

    private static void FocusOnLoaded(object sender, RoutedEventArgs e) {
        if (sender is FrameworkElement) {
            var fe = sender as FrameworkElement;
            fe.Focus();
            // The handler removes itself, so a later reload, such as a tab switch, does not move
            // focus again.
            fe.Loaded -= FocusOnLoaded;
        }
    }

    public static void BringIntoView2(this FrameworkElement element) {
        if (element.IsLoaded)
            element.BringIntoView();
        else
            element.Loaded += BringIntoViewOnLoaded;
    }

    private static void BringIntoViewOnLoaded(object sender, RoutedEventArgs e) {
        if (sender is FrameworkElement) {
            var fe = sender as FrameworkElement;
            fe.BringIntoView();
            // Unsubscribed after the first run, the same way as FocusOnLoaded.
            fe.Loaded -= BringIntoViewOnLoaded;
        }
    }

    public static T EnableDragDrop<T>(this T list) where T: ListBox {
        // The dragger is built over the list and not kept; only the list is returned for chaining.
        new ListItemDragger<object>(list);
        return list;
    }

    /// <summary>
    /// This typed overload returns the dragger instead of the list. Callers choose it by giving an
    /// explicit class type argument.
    /// </summary>
    public static ListItemDragger<T> EnableDragDrop<T>(this ListBox list) where T : class {
        return new ListItemDragger<T>(list);
    }

    /// <summary>
    /// A style is built only when the list has none. A list that already has a container style gets
    /// neither the selection binding nor the blue highlight.
    /// </summary>
    public static T EnsureContainerStyle<T>(this T list) where T : ListBox {
        if (list.ItemContainerStyle == null) {
            list.ItemContainerStyle = new Style(typeof(ListBoxItem));
            // Each container's selection is bound to the item's IsSelected property, which binds
            // two-way by default, so the data items are expected to expose one.
            list.ItemContainerStyle.Setters.Add(new Setter() { Property = ListBoxItem.IsSelectedProperty, Value = new Binding("IsSelected") });
            var trigger = new Trigger() { Property = Selector.IsSelectedProperty, Value = true };
            trigger.Setters.Add(new Setter() { Property = Control.ForegroundProperty, Value = Brushes.Blue });
            list.ItemContainerStyle.Triggers.Add(trigger);
        }
        return list;
    }

    public static void SetItemEventHandler(this ListBox list, RoutedEvent e, Delegate handler) {
        // Every item container gets the handler through the shared style. WPF seals a style once
        // it is applied, so this must run before the list has used the style.
        list.EnsureContainerStyle().ItemContainerStyle.Setters.Add(new EventSetter() { Event = e, Handler = handler });
    }

    public static void SetItemEventHandler(this TreeView tree, RoutedEvent e, Delegate handler) {
        // The tree gets a bare style, without the selection setters EnsureContainerStyle adds for
        // lists.
        if (tree.ItemContainerStyle == null)
            tree.ItemContainerStyle = new Style(typeof(TreeViewItem));
        tree.ItemContainerStyle.Setters.Add(new EventSetter() {Event = e, Handler = handler});
    }

    /// <summary>
    /// Only solid brushes have a single colour to judge. Gradients, image brushes and a null brush
    /// give null.
    /// </summary>
    public static bool? IsBright(this Brush background) {
        var solid = background as SolidColorBrush;
        if (solid != null)
            return solid.Color.IsBright();
        return null;
    }

    public static bool IsBright(this Color color) {
        // ScR, ScG and ScB are linear-light values from 0 to 1, and the weights add up to 1. Pure
        // green scores 0.7152 and counts as bright; pure blue scores 0.0722 and counts as dark.
        var luma = 0.2126*color.ScR + 0.7152*color.ScG + 0.0722*color.ScB;     // per ITU-R BT.709
        return luma >= 0.5;
    }

    public static bool IsTransparent(this Brush br) {
        // This compares references with the shared Brushes.Transparent, so another brush whose
        // colour is transparent still returns false.
        return br == null || br == Brushes.Transparent;
    }

    /// <summary>
    /// Non-solid brushes come back unchanged. For solid ones, ToColor32 keeps only R, G and B, so
    /// the alpha passed in replaces the original alpha entirely. The original brush is not
    /// modified.
    /// </summary>
    public static Brush WithAlpha(this Brush br, int a) {
        var sbr = br as SolidColorBrush;
        if (sbr == null)
            return br;
        var c = sbr.Color.ToColor32();
        c = c.WithAlpha(a);
        return c.ToBrush();
    }

    public static void RefreshView(this IEnumerable list) {
        // Refresh re-applies the view's sorting, filtering and grouping. The null-conditional
        // skips it when no view is returned.
        CollectionViewSource.GetDefaultView(list)?.Refresh();
    }

    public static ICollectionView GetView(this IEnumerable list) {
        // The default view is shared by every control bound directly to the collection, so a
        // filter or sort set on it affects all of them.
        return CollectionViewSource.GetDefaultView(list);
    }

    /// <summary>
    /// The Set overloads are told apart by argument type: HorizontalAlignment, TextAlignment,
    /// VerticalAlignment or a setup action.
    /// </summary>
    public static T Set<T>(this T elem, HorizontalAlignment align) where T : FrameworkElement {
        elem.HorizontalAlignment = align;
        return elem;
    }

    public static TextBlock Set(this TextBlock tb, TextAlignment align) {
        tb.TextAlignment = align;
        return tb;
    }

    public static T Set<T>(this T elem, VerticalAlignment align) where T : FrameworkElement {
        elem.VerticalAlignment = align;
        return elem;
    }

    public static T SetCommand<T>(this T elem, ICommand cmd) where T : ButtonBase {
        elem.Command = cmd;
        return elem;
    }

    /// <summary>
    /// The command is wrapped in a RelayCommand, and BtnUnloaded is hooked so the command is
    /// dropped when the button unloads.
    /// </summary>
    public static T SetCommand<T>(this T elem, Func<bool, bool> fn) where T : ButtonBase {
        elem.Command = new RelayCommand(fn);
        elem.Unloaded += BtnUnloaded;
        return elem;
    }

    public static T SetCommand<T>(this T elem, Action act) where T : ButtonBase {
        elem.Command = new RelayCommand(act);
        elem.Unloaded += BtnUnloaded;
        return elem;
    }

    /// <summary>
    /// Add to `RoutedEvent Unloaded` to clear RelayCommand and the subscription handler.
    /// </summary>
    private static void BtnUnloaded(object sender, RoutedEventArgs e) {
        var btn = sender as ButtonBase;
        if (btn == null)
            return;
        // Only commands of type RelayCommand are cleared, so one set through SetCommand(ICommand)
        // of another type stays. A button that is loaded again after unloading keeps a null
        // command.
        if (btn.Command is RelayCommand)
            btn.Command = null;
        btn.Unloaded -= BtnUnloaded;
    }

    /// <summary>
    /// This TextBlock overload sets Foreground directly. The generic SetFgrd further down sets the
    /// attached TextElement value instead.
    /// </summary>
    public static TextBlock SetFgrd(this TextBlock text, Color32 clr) {
        text.Foreground = clr.ToBrush();
        return text;
    }

    public static TextBlock SetFgrd(this TextBlock text, Brush br) {
        text.Foreground = br;
        return text;
    }

    /// <summary>
    /// A single value gives the same thickness on all four sides.
    /// </summary>
    public static T SetBorder<T>(this T control, double value = 1) where T: Control {
        return control.SetBorder(value, value, value, value);
    }

    public static T SetBorder<T>(this T control, double l, double t, double r, double b) where T: Control {
        control.BorderThickness = new Thickness(l, t, r, b);
        return control;
    }

    public static T SetMargin<T>(this T elem, double val = 2) where T : FrameworkElement {
        return elem.SetMargin(val, val, val, val);
    }

    public static T SetMargin<T>(this T elem, double lr, double tb) where T : FrameworkElement {
        elem.Margin = new Thickness(lr, tb, lr, tb);
        return elem;
    }

    public static T SetMargin<T>(this T elem, double l, double t, double r, double b) where T : FrameworkElement {
        elem.Margin = new Thickness(l, t, r, b);
        return elem;
    }

    /// <summary>
    /// Border is not a Control, so it needs its own border overloads. This one also sets the brush.
    /// </summary>
    public static Border SetBorder(this Border elem, double val, Brush brush) {
        elem.BorderBrush = brush;
        return SetBorder(elem, val, val, val, val);
    }

    public static Border SetBorder(this Border elem, double val = 1) {
        return SetBorder(elem, val, val, val, val);
    }

    public static Border SetBorder(this Border elem, double lr, double tb) {
        return SetBorder(elem, lr, tb, lr, tb);
    }

    public static Border SetBorder(this Border elem, double l, double t, double r, double b) {
        elem.BorderThickness = new Thickness(l, t, r, b);
        return elem;
    }

    public static Border SetCorner(this Border elem, double val) {
        return SetCorner(elem, val, val, val, val);
    }

    /// <summary>
    /// l rounds both left corners and r both right ones: SetCorner(4, 0) gives a tab rounded only
    /// on the left.
    /// </summary>
    public static Border SetCorner(this Border elem, double l, double r) {
        return SetCorner(elem, l, r, r, l);
    }

    public static Border SetCorner(this Border elem, double tl, double tr, double br, double bl) {
        elem.CornerRadius = new CornerRadius(tl, tr, br, bl);
        return elem;
    }

    /// <summary>
    /// TextBlock has Padding but is not a Control, so the generic overloads below do not apply to
    /// it.
    /// </summary>
    public static TextBlock SetPadding(this TextBlock elem, double lr, double tb) {
        elem.Padding = new Thickness(lr, tb, lr, tb);
        return elem;
    }

    public static Border SetPadding(this Border elem, double val) {
        return SetPadding(elem, val, val, val, val);
    }

    public static Border SetPadding(this Border elem, double l, double t, double r, double b) {
        elem.Padding = new Thickness(l, t, r, b);
        return elem;
    }

    public static T ZeroMargin<T>(this T elem) where T : FrameworkElement {
        elem.Margin = new Thickness(0, 0, 0, 0);
        return elem;
    }

    public static T ZeroPadding<T>(this T elem) where T : Control {
        elem.Padding = new Thickness(0, 0, 0, 0);
        return elem;
    }

    public static T SetPadding<T>(this T elem) where T: Control {
        // The default padding is 3 horizontally and 2 vertically.
        return elem.SetPadding(3, 2);
    }

    public static T SetPadding<T>(this T elem, double val) where T : Control {
        return elem.SetPadding(val, val, val, val);
    }

    public static T SetPadding<T>(this T elem, double lr, double tb) where T : Control {
        return elem.SetPadding(Geo.Thk(lr, tb));
    }

    public static T SetPadding<T>(this T elem, double l, double t, double r, double b) where T : Control {
        return elem.SetPadding(new Thickness(l, t, r, b));
    }

    public static T SetPadding<T>(this T elem, Thickness thk) where T : Control {
        elem.Padding = thk;
        return elem;
    }

    /// <summary>
    /// The switch picks face, weight and size from Theme. Mono keeps the standard weight and size,
    /// Strong keeps the standard face and size with the strong weight, and Std or any other value
    /// gets the standard trio. Attached TextElement properties work on any DependencyObject and
    /// pass down to child text. Every choice is drawn Condensed, and the weight text is converted
    /// to a FontWeight.
    /// </summary>
    public static T SetFont<T>(this T elem, Theme.EFont font = Theme.EFont.Std) where T : DependencyObject {
        string face;
        string weight;
        double size;
        switch (font) {
            case Theme.EFont.Small: {
                face = Theme.SmallFont;
                weight = Theme.SmallFontWeight;
                size = Theme.SmallFontSize;
                break;
            }
            case Theme.EFont.Mono: {
                face = Theme.MonoFont;
                weight = Theme.StdFontWeight;
                size = Theme.StdFontSize;
                break;
            }
            case Theme.EFont.Big: {
                face = Theme.BigFont;
                weight = Theme.BigFontWeight;
                size = Theme.BigFontSize;
                break;
            }
            case Theme.EFont.Strong: {
                face = Theme.StdFont;
                weight = Theme.StrongFontWeight;
                size = Theme.StdFontSize;
                break;
            }
            default: {
                face = Theme.StdFont;
                weight = Theme.StdFontWeight;
                size = Theme.StdFontSize;
                break;
            }
        }
        TextElement.SetFontStretch(elem, FontStretches.Condensed);
        TextElement.SetFontFamily(elem, new FontFamily(face));
        TextElement.SetFontSize(elem, size);
        TextElement.SetFontWeight(elem, PX.Convert<FontWeight>(weight));
        return elem;
    }

    public static T SetFgrd<T>(this T text, Brush br) where T : DependencyObject {
        // The attached Foreground is inherited by descendant text elements, unlike the
        // TextBlock-only overload above.
        TextElement.SetForeground(text, br);
        return text;
    }

    public static T SetWeight<T>(this T text, FontWeight wt) where T: DependencyObject {
        TextElement.SetFontWeight(text, wt);
        return text;
    }

    public static T SetMinWidth<T>(this T elem, double width) where T : FrameworkElement {
        elem.MinWidth = width;
        return elem;
    }

    /// <summary>
    /// A null text clears the tooltip, but the duration is still set.
    /// </summary>
    public static T SetTooltip<T>(this T elem, string text) where T: FrameworkElement {
        if (text != null)
            elem.ToolTip = Markdown.Render(text, Theme.EFont.Small);
        else
            elem.ToolTip = null;
        return elem.StdTipDuration();
    }

    /// <summary>
    /// The overload is chosen by static type: strings go through Markdown with the small font, ints
    /// and enums through their own Render overloads, and anything else is used as the tooltip
    /// content as is.
    /// </summary>
    public static T SetTooltip<T>(this T elem, int tip) where T: FrameworkElement {
        elem.ToolTip = Markdown.Render(tip);
        return elem.StdTipDuration();
    }

    public static T SetTooltip<T>(this T elem, Enum tip) where T: FrameworkElement {
        elem.ToolTip = Markdown.Render(tip);
        return elem.StdTipDuration();
    }

    public static T SetTooltip<T>(this T elem, object tip) where T: FrameworkElement {
        elem.ToolTip = tip;
        return elem.StdTipDuration();
    }

    public static T SetWidth<T>(this T elem, double width) where T : FrameworkElement {
        elem.Width = width;
        return elem;
    }

    public static T SetHeight<T>(this T elem, double height) where T : FrameworkElement {
        elem.Height = height;
        return elem;
    }

    /// <summary>
    /// The element starts at half opacity and turns fully opaque while the mouse is over it. The
    /// lambdas capture the element and stay subscribed for its lifetime.
    /// </summary>
    public static T SetHighlightOnMouseOver<T>(this T elem) where T: FrameworkElement {
        elem.Opacity = 0.5;
        elem.MouseEnter += (a, b) => {
            elem.Opacity = 1;
        };
        elem.MouseLeave += (a, b) => {
            elem.Opacity = 0.5;
        };
        return elem;
    }

    /// <summary>
    /// MaxValue in both directions lets Measure report the element's natural size, with no room
    /// limit.
    /// </summary>
    private static readonly Size InfiniteSize = new Size(Double.MaxValue, Double.MaxValue);

    public static Size Measure(this UIElement elem, bool iRemeasure = false) {
        if (elem == null)
            return Size.Empty;
        // A width of zero or less is taken to mean the element has never been measured, so a
        // measure is forced.
        if (elem.DesiredSize.Width <= 0)
            iRemeasure = true;
        if (iRemeasure)
            elem.Measure(InfiniteSize);
        return elem.DesiredSize;
    }

    public static Color32 ToColor32(this Color color) {
        // Alpha is dropped; the result has only R, G and B.
        return new Color32(color.R, color.G, color.B);
    }

    /// <summary>
    /// A BitmapImage is scaled from its DPI to 96-unit pixels, so a 200-pixel image at 192 dpi gets
    /// a MaxWidth of 100. A nonzero width overrides this: 32 for a 64-pixel image gives scale 0.5,
    /// halving the height too.
    /// </summary>
    public static Image ToImage(this BitmapSource bmp, int width = 0) {
        if (bmp == null)
            return null;
        double scale = 1;
        var bi = bmp as BitmapImage;
        if (bi != null)
            scale = 96 / bi.DpiX;
        if (width != 0)
            scale = width / (double)(bmp.PixelWidth);
        return new Image() { MaxWidth = bmp.PixelWidth * scale, MaxHeight = bmp.PixelHeight * scale, Stretch = Stretch.UniformToFill, Source = bmp };
    }

    public static FrameworkElement ToIcon(this BitmapSource bmp, int width = 0) {
        return bmp.ToIcon(Color32.Transparent, width);
    }

    public static FrameworkElement ToIcon(this BitmapSource bmp, Color32 clrGlow, int width = 0) {
        Image img = bmp.ToImage(width);
        // Transparent means no glow, and the plain image is returned.
        if (clrGlow == Color32.Transparent)
            return img;
        // The Grid stacks its children in order, so the blurred mask, added first, sits under the
        // image. Both use the same width so they line up.
        var pnl = new Grid();
        var gimg = UI.MakeAlphaMask(bmp, clrGlow).ToImage(width);
        gimg.Effect = new BlurEffect() { Radius = Theme.IconGlowRadius };
        pnl.Children.Add(gimg);
        pnl.Children.Add(img);
        return pnl;
    }

    /// <summary>
    /// Subscribes on every Loaded and unsubscribes on every Unloaded. It also subscribes at once
    /// when the element is already loaded, because Loaded will not fire again until a reload.
    /// </summary>
    public static void WatchFactoryData(this FrameworkElement elem, Action<EFactoryData, object, object> handler) {
        elem.Loaded += (a, b) => PX.FactoryDataChanged += handler;
        if (elem.IsLoaded)
            PX.FactoryDataChanged += handler;
        elem.Unloaded += (a, b) => PX.FactoryDataChanged -= handler;
    }

    public static T ClearError<T>(this T owner) where T : FrameworkElement {
        // Clears the attached validation flag that HasErrors reads.
        ValidationStatusWidget.SetHasValidationErrors(owner, false);
        return owner;
    }

    public static void FocusOnFirstError(this DependencyObject elem) {
        // The search covers the element and its whole visual subtree, and matches a Control only
        // when its Background is FBrush.ErrorCell. The first match takes focus; with no match
        // nothing happens.
        elem.FindVisualChildren<Control>(x => x.Background == FBrush.ErrorCell, recurse: true).FirstOrDefault()?.Focus();
    }

    public static bool HasErrors(this DependencyObject obj) {
        return ValidationStatusWidget.GetHasValidationErrors(obj);
    }

    public static T SetError<T>(this T owner, Control ctl, Str error) where T : FrameworkElement {
        // The widget is built over the owner and the failing control and is not kept; only the
        // owner is returned.
        new ValidationStatusWidget(owner, ctl, error);
        return owner;
    }
}
