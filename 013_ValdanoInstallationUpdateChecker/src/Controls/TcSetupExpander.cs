/*
 * Extends the WPF Expander with extra template slots: a main icon, a status icon with its own
 * visibility, a button bar, an error block, and flags for showing an error or a warning. The
 * static constructor points the default style key at this type, so WPF looks up a style keyed by
 * TcSetupExpander instead of the Expander style, and that style is where these properties get
 * displayed. Only ErrorBlock has a change callback, and it keeps the assigned element in this
 * control's logical tree.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Valdano.Installation.UpdateChecker.Controls
{
    public class TcSetupExpander : Expander
    {
        #region DependencyProperties

        /// <summary>
        /// Element slot with a null default; no callback is attached, so unlike ErrorBlock the
        /// element is not added as a logical child of the expander.
        /// </summary>
        public static readonly DependencyProperty MainIconProperty =
            DependencyProperty.Register("MainIcon",
                typeof(FrameworkElement), typeof(TcSetupExpander),
                new UIPropertyMetadata(null));

        public FrameworkElement MainIcon
        {
            get { return (FrameworkElement)GetValue(MainIconProperty); }
            set { SetValue(MainIconProperty, value); }
        }

        public static readonly DependencyProperty StatusIcon1Property =
            DependencyProperty.Register("StatusIcon1",
                typeof(FrameworkElement), typeof(TcSetupExpander),
                new UIPropertyMetadata(null));

        public FrameworkElement StatusIcon1
        {
            get { return (FrameworkElement)GetValue(StatusIcon1Property); }
            set { SetValue(StatusIcon1Property, value); }
        }

        /// <summary>
        /// Defaults to Visible, so StatusIcon1 shows unless a caller hides it explicitly.
        /// </summary>
        public static readonly DependencyProperty StatusIcon1VisibilityProperty =
            DependencyProperty.Register("StatusIcon1Visibility",
                typeof(Visibility), typeof(TcSetupExpander),
                new UIPropertyMetadata(Visibility.Visible));

        public Visibility StatusIcon1Visibility
        {
            get { return (Visibility)GetValue(StatusIcon1VisibilityProperty); }
            set { SetValue(StatusIcon1VisibilityProperty, value); }
        }

        public static readonly DependencyProperty ButtonBarProperty =
            DependencyProperty.Register("ButtonBar",
                typeof(FrameworkElement), typeof(TcSetupExpander),
                new UIPropertyMetadata(null));
        public FrameworkElement ButtonBar
        {
            get { return (FrameworkElement)GetValue(ButtonBarProperty); }
            set { SetValue(ButtonBarProperty, value); }
        }

        public static readonly DependencyProperty ErrorBlockProperty =
             DependencyProperty.Register("ErrorBlock",
                 typeof(FrameworkElement), typeof(TcSetupExpander),
                 new UIPropertyMetadata(null, OnBlockChanged));

        public FrameworkElement ErrorBlock
        {
            get
            {
                return (FrameworkElement)GetValue(ErrorBlockProperty);
            }
            set
            {
                SetValue(ErrorBlockProperty, value);
            }
        }

        /// <summary>
        /// The default is false, since a bool property cannot take a null default under metadata
        /// validation.
        /// </summary>
        public static readonly DependencyProperty IsErrorVisibleProperty =
            DependencyProperty.Register("IsErrorVisible",
                typeof(bool), typeof(TcSetupExpander),
                new UIPropertyMetadata(false));

        public bool IsErrorVisible
        {
            get
            {
                return (bool)GetValue(IsErrorVisibleProperty);
            }
            set
            {
                SetValue(IsErrorVisibleProperty, value);
            }
        }

        /// <summary>
        /// Static callback registered for ErrorBlock only; it forwards the old and new values to
        /// the virtual instance overload so a subclass can change the handling.
        /// </summary>
        private static void OnBlockChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TcSetupExpander)d).OnBlockChanged(e.OldValue, e.NewValue);
        }

        /// <summary>
        /// Detaches the previous element and attaches the new one as logical children, so the error
        /// block takes part in logical-tree lookups such as inherited DataContext and resource
        /// resolution; removing before adding keeps a single error block registered.
        /// </summary>
        protected virtual void OnBlockChanged(object oldBlock, object newBlock)
        {
            RemoveLogicalChild(oldBlock);
            AddLogicalChild(newBlock);
        }

        /// <summary>
        /// Defaults to false, like IsErrorVisible.
        /// </summary>
        public static readonly DependencyProperty IsWarningVisibleProperty =
            DependencyProperty.Register("IsWarningVisible",
                typeof(bool), typeof(TcSetupExpander),
                new UIPropertyMetadata(false));

        public bool IsWarningVisible
        {
            get
            {
                return (bool)GetValue(IsWarningVisibleProperty);
            }
            set
            {
                SetValue(IsWarningVisibleProperty, value);
            }
        }

        #endregion

        /// <summary>
        /// Overriding DefaultStyleKey makes WPF apply this control's own theme style rather than
        /// the base Expander style; without it the added properties would have no template in which
        /// to appear.
        /// </summary>
        static TcSetupExpander()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TcSetupExpander), new FrameworkPropertyMetadata(typeof(TcSetupExpander)));
        }
    }
}
