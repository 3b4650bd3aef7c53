/*
 * Shows pushed elements side by side, each wrapped in a Blade docked left inside a DockPanel whose
 * last child fills the remaining space. Push fixes the previous last blade to its BladeWidth and
 * collapses the blade before that, so only the newest two stay visible. PopAt reverses this: it
 * removes every blade from an index to the end, lets the new last blade stretch, and re-shows the
 * blade before it. The Children list mirrors Panel.Children index for index, and Show and PopAt
 * depend on that pairing.
 */
using static Dradetor.UI;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Dradetor.Controls
{
    public class BladePanel : Border
    {
        class Blade : Grid
        {
            static readonly ImageSource ImgClose = UI.GetUIIcon("cancel", 16, UI.EIconStyle.Normal);

            Line mSep;
            readonly BladePanel Owner;

            public Blade(BladePanel owner)
            {
                Focusable = false;
                Owner = owner;
                HorizontalAlignment = HorizontalAlignment.Stretch;
            }

            /// <summary>
            /// Child's ActualWidth at the moment it was assigned, which is zero if it had not been
            /// laid out yet.
            /// </summary>
            public double OrgWidth { get; private set; }

            UIElement mChild;
            public UIElement Child
            {
                get => mChild;
                // Null removes only the current child and leaves any close button in the Grid. A
                // non-null child gets a new close button whose visibility is read from
                // ShowCloseBtn now, so later changes to ShowCloseBtn do not reach existing blades.
                set
                {
                    if (value == null)
                        Children.Remove(mChild);
                    else
                    {
                        if (value is FrameworkElement fe)
                            OrgWidth = fe.ActualWidth;
                        Children.Add(value);

                        var closeBtn = new Image
                        {
                            Width = 16,
                            Height = 16,
                            Margin = new Thickness(0, 0, 5, 5),
                            Source = ImgClose,
                            VerticalAlignment = VerticalAlignment.Bottom,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Opacity = 0.2,
                            Visibility = Owner.ShowCloseBtn ? Visibility.Visible : Visibility.Collapsed
                        };

                        closeBtn.MouseDown += OnBladeClose;
                        closeBtn.IsMouseDirectlyOverChanged += OnCloseBtnMouseOver;
                        Children.Add(closeBtn);
                    }
                    mChild = value;
                }
            }

            /// <summary>
            /// Adding when a line already exists, or removing when none exists, does nothing. The
            /// line spans PX.RCMain's height minus 10 px at each end.
            /// </summary>
            public bool ShowSeparator
            {
                set
                {
                    if (value)
                    {
                        if (mSep != null)
                            return;
                        Children.Add(mSep = new Line
                        {
                            X1 = 0,
                            Y1 = 10,
                            X2 = 0,
                            Y2 = PX.RCMain.Height - 10,
                            Stroke = FBrush.CtrlBorder,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            StrokeThickness = 1.5,
                            VerticalAlignment = VerticalAlignment.Center
                        }.SetMargin(5, 0, 0, 0));
                        mSep.Opacity = 0.5;
                    }
                    else
                    {
                        if (mSep == null)
                            return;
                        Children.Remove(mSep);
                        mSep = null;
                    }
                }
            }

            private void OnCloseBtnMouseOver(object sender, DependencyPropertyChangedEventArgs e)
            {
                if (sender is not FrameworkElement fe)
                    return;
                // The button stays faint at 0.2 opacity and becomes fully opaque only while the
                // pointer is directly over it.
                fe.Opacity = fe.IsMouseOver ? 1 : 0.2;
            }

            /// <summary>
            /// This goes through the owner's index lookup, so clicking the button on the first
            /// blade removes nothing because PopAt ignores index 0.
            /// </summary>
            private void OnBladeClose(object sender, MouseButtonEventArgs e) => Owner.Pop(this);
        }

        #region BladeWidth
        /// <summary>
        /// Attached width with a default of 310, read from an element when a newer element is
        /// pushed after it.
        /// </summary>
        public static readonly DependencyProperty BladeWidthProperty = DependencyProperty.RegisterAttached("BladeWidth", typeof(double), typeof(BladePanel), new PropertyMetadata(310.0));
        public static double GetBladeWidth(DependencyObject obj) => (double)obj.GetValue(BladeWidthProperty);
        public static void SetBladeWidth(DependencyObject obj, double value) => obj.SetValue(BladeWidthProperty, value);
        #endregion

        readonly DockPanel Panel = new() { LastChildFill = true };
        /// <summary>
        /// Pushed elements, kept at the same indexes as their blades in Panel.Children.
        /// </summary>
        readonly List<UIElement> Children = new();
        public BladePanel()
        {
            Child = Panel;
        }

        public bool IsEmpty => Panel.Children.Count == 0;
        public int Count => Children.Count;

        /// <summary>
        /// Show a close button on each panel except the first?
        /// </summary>
        public bool ShowCloseBtn { get; set; }

        public UIElement Top => Children.LastOrDefault();

        public void Clear()
        {
            // Detaches each element from its blade before both lists are emptied.
            Blades.ForEach(x => x.Child = null);
            Children.Clear();
            Panel.Children.Clear();
        }

        public bool Contains(UIElement elem) => Children.Contains(elem);

        public BladePanel Push(UIElement elem)
        {
            // A null or already-present element leaves the panel unchanged; returning this allows
            // chained pushes.
            if (elem == null || Children.Contains(elem))
                return this;

            Blade b = new(this) { Child = elem };
            DockPanel.SetDock(b, Dock.Left);

            Blade y = Blades.LastOrDefault();
            if (y != null)
            {
                // The old last blade stops filling the space. With the default BladeWidth it
                // becomes 310 + 5 = 315 px wide.
                y.Width = GetBladeWidth(y.Child) + 5;
                y.HorizontalAlignment = HorizontalAlignment.Left;
                y.ShowSeparator = true;
            }

            // This is read before the new blade is added, so it is the blade two places behind it.
            // With A and B shown, pushing C collapses A and leaves B and C visible.
            Blade z = Blades.Reverse().Skip(1).FirstOrDefault();
            if (z != null)
                z.Visibility = Visibility.Collapsed;

            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            Panel.Children.Add(b);
            Children.Add(elem);

            return this;
        }

        public void Pop(UIElement elem) => PopAt(Children.IndexOf(elem));

        /// <summary>
        /// Shows the element; unless always is set, only when it is one of the last three.
        /// </summary>
        public void Show(UIElement elem, bool always = true)
        {
            int i = Children.IndexOf(elem);
            if (i < 0)
                return;

            // With five elements and always false, indexes 2, 3 and 4 are shown and 0 and 1 are
            // collapsed.
            bool visible = always || i >= Children.Count - 3;
            Children[i].Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            Panel.Children[i].Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public bool Pop()
        {
            if (IsEmpty)
                return false;

            Pop(Blades.Last());
            return true;
        }

        void Pop(Blade blade) => PopAt(Panel.Children.IndexOf(blade));

        void PopAt(int at)
        {
            // A negative index means the element or blade was not found; zero keeps the first
            // blade in place.
            if (at <= 0)
                return;

            // Walking from the end keeps the lower indexes valid while each blade and its element
            // are removed at the same index.
            for (var i = Panel.Children.Count - 1; i >= at; --i)
            {
                ((Blade)Panel.Children[i]).Child = null;
                Panel.Children.RemoveAt(i);
                Children.RemoveAt(i);
            }

            Blade x = Blades.LastOrDefault();
            if (x != null)
            {
                // NaN restores automatic width, so the new last blade fills the rest of the
                // DockPanel.
                x.Width = double.NaN;
                x.HorizontalAlignment = HorizontalAlignment.Stretch;
                x.ShowSeparator = false;
            }

            // Re-shows the blade that Push collapsed, so popping C makes A and B visible again.
            Blade y = Blades.Reverse().Skip(1).FirstOrDefault();
            if (y != null)
                y.Visibility = Visibility.Visible;
        }

        IEnumerable<Blade> Blades => Panel.Children.OfType<Blade>();
    }
}
