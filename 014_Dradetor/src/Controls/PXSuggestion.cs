using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Media;

namespace Dradetor.Controls
{
    /// <summary>
    /// A lightweight suggestion box control.
    /// The popup is attached to a <see cref="TextBox"/> and the suggestions are built
    /// from its <see cref="TextBox.Text"/> property.
    /// 
    /// The popup is closed when the <see cref="TextBox"/> loses focus, when a suggestion
    /// is taken by pressing Tab, or when Enter or Escape is pressed.
    /// </summary>
    public class PXSuggestion : Popup
    {
        #region Properties

        public int MinTypedCharacters { get; set; }
        public int MaxResults { get; set; }
        public Callback SearchMethod { get; set; }

        public double MaxSuggestionBoxLength
        {
            set { List.MaxHeight = value; }
        }
        #endregion

        #region Binding Properties

        public static readonly DependencyProperty TargetProperty = DependencyProperty.Register(
            "Target",
            typeof(TextBox),
            typeof(PXSuggestion),
            new PropertyMetadata(OnTargetChanged)
        );

        // Expose the textbox we want to attach the suggest popup to
        public TextBox Target
        {
            get { return (TextBox)GetValue(TargetProperty); }
            set { SetValue(TargetProperty, value); }
        }

        bool mSkipNextFocus;
        #endregion

        #region Constructor

        private readonly ListBox List;
        public PXSuggestion()
        {
            this.AllowsTransparency = true;
            this.Name = "PXSuggesion";

            Border bd = new System.Windows.Controls.Border()
            {
                Padding = new Thickness(5),
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 5,
                    ShadowDepth = 2,
                    Color = Colors.Gray,
                    Opacity = 0.8,
                }
            }.SetMargin(5).SetMinWidth(150);
            this.Child = bd;

            bd.MaxHeight = PX.ScreenHeight - 100;
            bd.SetFont(Theme.EFont.CodeSmall);
            bd.Background = FBrush.DlgBgrd;

            // Content
            var dock = new DockPanel();
            bd.Child = dock;

            // The list is built as a ListView but held as a ListBox, so selection, scrolling and
            // item access below go through the ListBox members.
            List = new ListView
            {
                Background = Brushes.Transparent,
                Name = "SuggestionPopupList"

            }.EnsureContainerStyle();
            dock.Add(List, Dock.Top);

            //Keep the list clean.
            List.SetBorder(0.0);
            ScrollViewer.SetVerticalScrollBarVisibility(List, ScrollBarVisibility.Hidden);

            // handle the user clicking on an item in the suggestion list
            List.SelectionChanged += (_, args) =>
            {
                args.Handled = true;

                if (Target == null)
                    return;

                // Clearing the selection (Up past the first item, Down past the last, or Escape)
                // puts back the text the user had typed before browsing.
                if (List.SelectedItem == null) //Restore what user was typing
                    Target.Text = mTypedText;
                else
                    Target.Text = List.SelectedItem.ToString();

                // Setting Text moves the caret, so it is placed at the end to let the user keep
                // typing after the chosen value.
                Target.CaretIndex = Target.Text.Length;
            };

            // handle the popup closing because the user FINISHED interacting
            // with the list
            Closed += (a, b) =>
            {
                // A close with no selection (Escape, lost focus, or nothing picked) leaves the
                // text as the user left it and raises no SuggestionClose.
                if (List.SelectedItem == null)
                    return;

                if (Target == null)
                    return;

                // When focus has already moved to another control, the close leaves focus there.
                if (!Target.IsKeyboardFocusWithin && !List.IsKeyboardFocusWithin)
                    return;

                var result = List.SelectedItem.ToString();
                Target.Text = result;
                // Focus is handed back to the TextBox; the flag makes the next GotFocus skip the
                // search so the popup does not reopen at once.
                mSkipNextFocus = true;
                Keyboard.Focus(Target);

                RaiseEvent(new RoutedEventArgs(SuggestionCloseEvent, this));
            };

            MinTypedCharacters = 1;
            MaxResults = 15;

            //Mouse Up handler for clicking list elements
            List.MouseUp += OnMouseClick;

            // The constructor sets DataContext to the popup itself; attaching a target later
            // replaces it with the TextBox.
            DataContext = this;
        }
        #endregion

        #region Private Methods

        // Start attached to new target, or detached from old target
        private static void OnTargetChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            //
            //	Detatch old
            //
            // unwire the handlers on the old TextBox (avoids memory leaks)
            var pxSuggestion = target as PXSuggestion;
            // If the old or new value is not a TextBox, the handler returns, which also skips
            // wiring the new target.
            if (e.OldValue != null)
            {
                // paranoid: Remove any old TextBoxes from notification
                if (e.OldValue is not TextBox tb)
                    return;

                tb.LostFocus -= pxSuggestion.OnLostFocus;
                tb.GotFocus -= pxSuggestion.OnGetFocus;
                tb.PreviewTextInput -= pxSuggestion.OnTargetTextIn;
                tb.PreviewKeyUp -= pxSuggestion.OnTargetPreviewKeyUp;
                tb.PreviewKeyDown -= pxSuggestion.OnTargetPreviewKeyDown;
            }

            // Wire up new TextBox and attach to popup placement
            if (e.NewValue != null)
            {
                if (e.NewValue is not TextBox value)
                    return;

                // also set the popup PlacementTarget to be the new TextBox
                pxSuggestion.PlacementTarget = value;
                // The popup width follows the TextBox's Width less its left and right borders; an
                // unset (NaN) Width gives a NaN popup width.
                pxSuggestion.Width = value.Width - (value.BorderThickness.Right + value.BorderThickness.Left);

                // allows easier access to the TextBox from bindings and data triggers
                pxSuggestion.DataContext = value;

                // register events
                value.LostFocus += pxSuggestion.OnLostFocus;
                value.GotFocus += pxSuggestion.OnGetFocus;
                value.PreviewTextInput += pxSuggestion.OnTargetTextIn;
                value.PreviewKeyUp += pxSuggestion.OnTargetPreviewKeyUp;
                value.PreviewKeyDown += pxSuggestion.OnTargetPreviewKeyDown;
            }
        }

        bool mTextKey = false;

        private void OnTargetTextIn(object sender, TextCompositionEventArgs e)
        {
            // A text composition only counts as typing when it holds a character other than
            // carriage return, so Enter alone never reruns the search.
            mTextKey = e.Text.Length > 0 && e.Text[0] != '\r';
        }

        private bool IsTextChangingKey(Key key)
        {
            if (key == Key.Back || key == Key.Delete)
                return true;

            // For all other keys we check for the bool 
            // In case a translator throws another WM_CHAR for backspace (Google Pinyin IME)
            bool bTextKey = mTextKey;
            // The flag is cleared on every key-up, so one text composition triggers at most one
            // search.
            mTextKey = false;

            return bTextKey;// isn't just any key pressed. We want text
        }

        public string mTypedText = "";

        // close the popup because focus has moved away from the TextBox
        private void OnLostFocus(object sender, RoutedEventArgs args)
        {
            IsOpen = false;
        }

        void Suggest()
        {
            if (SearchMethod == null)
            {
                this.IsOpen = false;
                return;
            }
          
            if (this.Target == null)
                return;

            // With the default MinTypedCharacters of 1, clearing the text closes the popup and
            // empties the list.
            if (this.Target.Text.Length < this.MinTypedCharacters)
            {
                this.IsOpen = false;
                this.List.ItemsSource = null;
                return;
            }

            this.List.ItemsSource = SearchMethod(this.Target.Text, MaxResults);
            // The popup opens only when the search returns at least one item, so an empty result
            // closes it.
            this.IsOpen = this.List.Items.Count > 0;
        }



        void OnGetFocus(object sender, RoutedEventArgs args)
        {
            args.Handled = true;

            if (mSkipNextFocus)
            {
                mSkipNextFocus = false;
                return;
            }
            // Gaining focus only refreshes a popup that is already open; it never opens one.
            if (!IsOpen)
                return;

            Suggest();
        }


        // Fire off the Closed event
        private void OnMouseClick(object sender, MouseEventArgs e)
        {
            IsOpen = false;
            e.Handled = true;
        }

        private void OnTargetPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (IsOpen)
            {

                // Select item from suggestion list
                if (e.Key == Key.Tab && List.SelectedItem != null)
                {
                    // Closing first runs the Closed handler, which copies the selected item into
                    // the TextBox and raises SuggestionClose; Handled keeps Tab from moving focus.
                    IsOpen = false;
                    // take the selected item from the list and use it
                    Target.Text = List.SelectedItem.ToString();
                    e.Handled = true;
                }

                // Cancel selection from list
                if (e.Key == Key.Escape)
                {
                    // The selection is cleared before closing, so the typed text is restored and
                    // the Closed handler sees no selection.
                    List.SelectedItem = null;
                    IsOpen = false;
                    e.Handled = true;
                }

                // Close suggestion box 
                if (e.Key == Key.Return)
                {
                    IsOpen = false;
                    e.Handled = true;
                }
            }

            // Up and Down are handled whether or not the popup is open, so Ctrl+Down can open it.
            if (e.Key == Key.Up || e.Key == Key.Down)
                HandleUpDown(e);
        }

        void OnTargetPreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (IsTextChangingKey(e.Key))
            {
                // The typed text is saved before searching so that it can be restored when the
                // selection is cleared.
                mTypedText = Target.Text;
                Suggest();
            }
        }

        public delegate IEnumerable Callback(string queryTerm, int nRes);

        public static readonly RoutedEvent SuggestionCloseEvent =
            EventManager.RegisterRoutedEvent("SuggestionClose", RoutingStrategy.Bubble, typeof(RoutedEventArgs), typeof(PXSuggestion));

        public event RoutedEventHandler SuggestionClose
        {
            add { AddHandler(SuggestionCloseEvent, value); }
            remove { RemoveHandler(SuggestionCloseEvent, value); }
        }

        //
        //	When Up/Down pressed, navigate the open suggestions, or open them with Ctrl+Down
        //
        void HandleUpDown(KeyEventArgs e)
        {
            if (!IsOpen)
            {
                // Ctrl+Down opens the suggestions only when the box holds text; otherwise the key
                // passes through to the TextBox.
                if (Target.Text.Length > 0//Only if it has text
                && UI.CtrlPressed
                && e.Key == Key.Down)
                {
                    Suggest();
                    e.Handled = true;
                }
                return;
            }

            var selected = List.SelectedIndex;

            // User is navigating the suggestion list
            if (e.Key == Key.Up)
            {
                selected--;
                // Index -1 means no selection and the typed text shown; Up from -1 wraps to the
                // last item. With 3 items, Up steps 0 to -1, then -1 to 2.
                if (selected < -1)
                    selected = List.Items.Count - 1;

                List.SelectedIndex = selected;
                List.ScrollIntoView(List.SelectedItem);

                e.Handled = true;
            }

            if (e.Key == Key.Down)
            {
                selected++;
                // Down past the last item goes back to -1, which clears the selection and restores
                // the typed text.
                if (selected > List.Items.Count - 1)
                    selected = -1;

                List.SelectedIndex = selected;
                List.ScrollIntoView(List.SelectedItem);

                e.Handled = true;
            }
        }
        #endregion

        #region Attach (TextBox, AuColumn)

        /// <summary>
        /// Create and attach a suggestion popup searching the choices of a <see cref="Filter"/> on the column.
        /// </summary>
        internal static void Attach(TextBox tb, AuColumn auColumn)
        {
            var filter = new Filter(auColumn);
            // The count argument is ignored here; the filter's full choice list is returned.
            Attach(tb, (term, count) => { filter.Text = term; filter.EnumerateChoices(true); return filter.AllChoices; });
        }

        /// <summary>
        /// Create and attach a suggestion popup with a custom search callback.
        /// </summary>
        internal static void Attach(TextBox tb, Callback searchCB)
        {
            // The popup is kept alive only by the handlers it hooks onto the TextBox events.
            var pop = new PXSuggestion
            {
                Target = tb,
                SearchMethod = searchCB
            };
        }
        #endregion
    }
}
