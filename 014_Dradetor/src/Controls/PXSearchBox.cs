/*
 * A WPF search field: a bordered dock holding a prompt text box and, on the right, a clickable
 * icon. Assigning a Filter copies its text into the box, sets the prompt from its column and
 * subscribes to its events. Subscriptions are also switched by Loaded and Unloaded. Filter events
 * refresh the icon, the cursor and the tooltip, and the real tooltip is built only when it first
 * opens.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;



namespace Dradetor.Controls;

public class PXSearchBox : Border
  {
    public PXSearchBox()
      {
      var dock = new DockPanel();
      BorderBrush = FBrush.CtrlBorder;
      BorderThickness = Geo.Thk(1);
      Child = dock;

      var icon = mIcon = new Image { Width=12, Height=12, Stretch=Stretch.Uniform, Margin=Geo.Thk(5,1,5,1), };
      // Runs before mText exists, which is safe because it touches only mIcon and ToolTip. Filter
      // is still null here, so the plain search icon is shown.
      UpdateFilterUI();

      mText = new PXPromptBox { BorderThickness=Geo.Thk(0), Background=Brushes.Transparent, VerticalAlignment=VerticalAlignment.Center, Margin=Geo.Thk(1,0,1,0) };
      dock.Add(icon, Dock.Right).Add(mText, Dock.Left);
      this.StdTipDuration();
      icon.PreviewMouseLeftButtonUp += Icon_PreviewMouseLeftButtonUp;

      Loaded += (_,_) => HookEvents(true);
      Unloaded += (_,_) => HookEvents(false);
      }

    /// <summary>
    /// Raises SearchIconClicked only when the filter has choices, the same case in which
    /// UpdateFilterUI shows the hand cursor.
    /// </summary>
    void Icon_PreviewMouseLeftButtonUp(object a, MouseButtonEventArgs x)
      { if (Filter != null && !Filter.AllChoices.IsBlank()) SearchIconClicked?.Invoke(this,EventArgs.Empty); }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
      {
      // Outside handlers see the key first. If one marks it handled, Escape-clearing and base
      // handling are skipped.
      SearchTextKeyDown?.Invoke(this,e);
      if (e.Handled)  return;

      // Escape is consumed only when it clears non-blank text in the focused box. Otherwise it
      // passes on.
      if (e.Key==Key.Escape && Keyboard.FocusedElement==TextBox && !Text.IsBlank())
        { Text=""; e.Handled=true; }

      base.OnPreviewKeyDown(e);
      }

    public event KeyEventHandler SearchTextKeyDown;

    public bool Error
      {
      set  { Background = value ? FBrush.CtrlErrBgrd : FBrush.CtrlBgrd; }
      }

    public string Text
      {
      get  => mText.Text;
      set  => mText.Text = value;
      }

    public PXPromptBox TextBox =>
      mText;

    public Filter Filter
      {
      get  => mFilter;
      set
        {
        if (value == mFilter)  return;
        // Unhooks the old filter before replacing it, so its handlers are not left attached.
        HookEvents(false);
        mFilter = value;
        Text = mFilter?.Text ?? "";
        if (mFilter != null)  {
          TextBox.PromptText = Str.AnyX_.XL().Fmt(mFilter.Column.XL());
          HookEvents(true);
          }

        UpdateFilterUI();
        }
      }

    public void SetFocus()
      {
      TextBox.Focus();
      Keyboard.Focus(TextBox);
      }

    void HookEvents(bool hook)
      {
      // The flag stops a repeated Loaded from subscribing twice. It changes only when a filter is
      // present.
      if (mEventsHooked == hook)  return;

      if (mFilter != null)  {
        if (hook) {
          mFilter.FilterChanged += OnFilterChanged;
          mFilter.ChoicesModified += OnFilterModified;
          }
        else {
          mFilter.FilterChanged -= OnFilterChanged;
          mFilter.ChoicesModified -= OnFilterModified;
          }

        mEventsHooked = hook;
        }
      }

    public event Action FilterChanged;

    public event EventHandler SearchIconClicked;

    void OnFilterChanged()
      {
      FilterChanged.Fire();
      UpdateFilterUI();
      }

    void OnFilterModified()
      {
      UpdateFilterUI();
      }

    void UpdateFilterUI()
      {
      var fchoices = Filter?.AllChoices;
      // Picks the sIcons index: 0 with no choices, 1 with choices, 2 if any choice IsReallyOn.
      int chooseIx = 0;
      if (!fchoices.IsBlank()) {
        ++chooseIx;
        if (fchoices.Any(x => x.IsReallyOn))  ++chooseIx;
        }

      mIcon.Source = UI.GetUIIcon(sIcons[chooseIx].Item1, sIcons[chooseIx].Item2, UI.EIconStyle.Normal);
      mIcon.Cursor = chooseIx==0 ? Cursors.Arrow : Cursors.Hand;

      ToolTip = (mTip = null);
      // The placeholder makes ToolTip non-null so ToolTipOpening fires, and there the real tip
      // replaces it.
      if (Filter?.IsOn==true)  ToolTip = "?";
      }

    protected override void OnToolTipOpening(ToolTipEventArgs e)
      {
      if (Filter?.IsOn==true && mTip==null)  ToolTip = mTip = Filter?.MakeTip();
      }

    bool mEventsHooked;
    Filter mFilter;

    readonly Tuple<string,int>[] sIcons = { Tuple.Create("search",32), Tuple.Create("sortdown",32), Tuple.Create("check",12) };

    Image mIcon;
    PXPromptBox mText;
    FrameworkElement mTip;
  }
