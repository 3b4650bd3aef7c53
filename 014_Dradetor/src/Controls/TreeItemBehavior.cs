using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dradetor.Controls
{
    /// <summary>
    /// Simple class for a tree item double click support
    /// defines attached properties for the new ItemContainerStyle for the directory view tree
    /// </summary>
    public static class TreeItemBehavior
    {
        /// <summary>
        /// Attached double click command property accessors
        /// </summary>
        public static DependencyProperty DoubleClickCommandProperty
            = DependencyProperty.RegisterAttached("DoubleClickCommand", typeof(ICommand), typeof(TreeItemBehavior),
                new UIPropertyMetadata(DoubleClickCommandChanged));

        /// <summary>
        /// Sets the double click command.
        /// </summary>
        /// <param name="target">The target.</param>
        /// <param name="value">The value.</param>
        public static void SetDoubleClickCommand(DependencyObject target, ICommand value)
        {
            target.SetValue(DoubleClickCommandProperty, value);
        }

        /// <summary>
        /// Handles changes to the DoubleClickCommand property.
        /// </summary>
        /// <param name="target">The <see cref="DependencyObject" /> on which
        /// the property has changed value.</param>
        /// <param name="e">Event data for the event.</param>
        private static void DoubleClickCommandChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            // Only Control exposes MouseDoubleClick, so on any other target the property is stored
            // but does nothing.
            Control c = target as Control;
            if (c != null)
            {
                // Subscribing only on a null-to-command change and unsubscribing only on
                // command-to-null keeps one handler per control; swapping one command for another
                // leaves the handler as it is.
                if (e.NewValue != null && e.OldValue == null)
                {
                    c.MouseDoubleClick += OnMouseDoubleClick;
                }
                else if (e.NewValue == null && e.OldValue != null)
                {
                    c.MouseDoubleClick -= OnMouseDoubleClick;
                }
            }
        }

        /// <summary>
        /// Executes the command on a control in the tree when the users double 
        /// clicks on it (if the command is set)
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Mouse event args.</param>
        private static void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var ctl = sender as Control;
            if (ctl != null && IsNearestCommandHolder(ctl, e.OriginalSource))
            {
                // The command is read at click time, so replacing it with another non-null command
                // takes effect without resubscribing.
                ICommand command = (ICommand)ctl.GetValue(DoubleClickCommandProperty);
                if (command != null)
                {
                    // The command gets no parameter and its CanExecute is not consulted here.
                    command.Execute(null);
                }
            }
        }

        /// <summary>
        /// True when no control between the source and ctl carries a double click command.
        /// </summary>
        private static bool IsNearestCommandHolder(Control ctl, object source)
        {
            var d = source as DependencyObject;
            while (d != null && d != ctl)
            {
                if (d is Control && d.GetValue(DoubleClickCommandProperty) != null) { return false; }
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return true;
        }

        /// <summary>
        /// GetViewOnSelected as bool
        /// </summary>
        /// <param name="treeViewItem"></param>
        /// <returns></returns>
        public static bool GetViewOnSelected(TreeViewItem treeViewItem)
        {
            return (bool)treeViewItem.GetValue(ViewOnSelectedProperty);
        }

        /// <summary>
        /// set ViewOnSelectedProperty accordingly
        /// </summary>
        /// <param name="treeViewItem"></param>
        /// <param name="value"></param>
        public static void SetViewOnSelected(TreeViewItem treeViewItem, bool value)
        {
            treeViewItem.SetValue(ViewOnSelectedProperty, value);
        }

        /// <summary>
        /// define the dependency property for the attached behaviour
        /// </summary>
        public static readonly DependencyProperty ViewOnSelectedProperty =
                DependencyProperty.RegisterAttached("ViewOnSelected",
                                    typeof(bool),
                                    typeof(TreeItemBehavior),
                                    new UIPropertyMetadata(false, OnViewOnSelectedChanged));

        /// <summary>
        /// define dependency property changed handler to subscribe and unsubscribe the Item.Selected event
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="e"></param>
        private static void OnViewOnSelectedChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            TreeViewItem item = obj as TreeViewItem;
            if (item == null) { return; }

            // A value that is not a bool is ignored, leaving the subscription unchanged.
            if (e.NewValue is not bool value) { return; }
            if (value)
            {
                item.Selected += OnItemSelected;
            }
            else
            {
                item.Selected -= OnItemSelected;
            }
        }

        /// <summary>
        /// event handler to bring the selected item into view if it hasn't been brought into view yet
        /// otherwise, bring it into view will trigger other items selecected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void OnItemSelected(object sender, RoutedEventArgs e)
        {
            // Selected is a routed event that bubbles through ancestor items; acting only when the
            // handling item is the source stops every ancestor from also scrolling into view.
            if (sender != e.OriginalSource) return;

            var item = e.OriginalSource as TreeViewItem;
            if (null != item)
            {
                item.BringIntoView();
            }
        }

        /// <summary>
        /// Scrolls the container of the given item, or of the tree's selected item when none is
        /// given, into view; does nothing if neither is set or no container exists yet.
        /// </summary>
        public static void BringItemIntoView(this PXTree  tree, object item = null)
        {
            TreeViewItem GetContainerFromItem(ItemContainerGenerator root, object f)
            {
                // Searches depth first through realized containers only, so items under collapsed
                // or not yet generated parents are not found.
                if (root.ContainerFromItem(f) is TreeViewItem tvi) { return tvi; }
                foreach (var c in root.Items)
                {
                    tvi = root.ContainerFromItem(c) as TreeViewItem;
                    if (tvi != null)
                    {
                        var match = GetContainerFromItem(tvi?.ItemContainerGenerator, f);
                        if (match != null) { return match; }
                    }
                }
                return null;
            }

            var focus = item ?? tree.SelectedItem;
            if (focus == null) return;
            var match = GetContainerFromItem(tree.ItemContainerGenerator, focus) as FrameworkElement;
            match?.BringIntoView();
        }
    }
}
