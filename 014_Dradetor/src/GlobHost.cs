/*
 * Keeps one static borderless window that shows a panel built from a glob and reuses it across
 * calls. Display(null) hides and closes it. Display(glob) creates or reuses the window, builds
 * content through a PanelMaker, sizes the window to that content, and places it near the mouse or
 * at the last remembered position. The static tag methods forward updates to the current maker.
 * Moving or closing the window records its position, and visibility changes drive key listening
 * and GlobClosed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
namespace Dradetor
{
  /// ///
  /// Globs appear in the top-level window to provide contextual information.
  /// ///
  [PStatic] public class GlobHost : Window 
  {
    [PStatic] static bool sGlobPinned = false;
    [PStatic] static Point sGlobPosition = new Point(100,100);

    public static event Action GlobClosed;
    public static bool ShowPinned {get; set;}

    public static void Display(Glob glob)
    {
      if (glob == null)
      {
        if (sHost != null)
        {
          // Hiding while sHost is still set lets OnVisibilityChanged see the host as invisible and
          // raise GlobClosed. sHost is then cleared before Close, so no later call reaches the
          // closing window through it.
          sHost.Visibility = Visibility.Hidden;
          var old_host = sHost;
          sHost = null;
          PX.TopWindow.Focus();
          old_host.Close();
        }
      }
      else
      {
        if (SuppressView)
          return;      
        var view_at_mouse = false;
        if (sHost == null) {
          sHost = new GlobHost();
          view_at_mouse = true;
          sHost.IsVisibleChanged += OnVisibilityChanged;
        } else {
          // This is the mouse position relative to the window's top-left corner. If the mouse is
          // more than 16 px outside the window on any side, the window jumps to the mouse. For
          // example, with the window at (100,100) and 200 wide, a mouse X of 320 gives 220, which
          // exceeds 216.
          var mp = UI.GetMousePos() - new Vector(sHost.Left, sHost.Top);
          if (mp.X < -16 || mp.X > sHost.Width+16 ||
              mp.Y < -16 || mp.Y > sHost.Height+16)
            view_at_mouse = true;          
        }

        sMaker = new PanelMaker(glob);
        var new_panel = sMaker.Make();
        // A null panel only hides the window, and the early return skips the ShowPinned reset
        // below.
        if (new_panel == null)
        {
          sHost.Visibility = Visibility.Hidden;
          return;
        }
        sHost.SetContent(new_panel);  
        // A pinned display keeps the remembered position even when the mouse is far away.
        if (IsPinned || ShowPinned)
          view_at_mouse = false;
        var frame = ((FrameworkElement)sHost.Content).Measure();
        sHost.Width = (int)frame.Width;
        sHost.Height = (int)frame.Height; 

        var pt = sGlobPosition;
        if (view_at_mouse)
          pt = UI.GetMousePos() + new Vector(8, 8);

        // NudgeToAvoid receives the whole window rectangle at the candidate point and returns the
        // top-left corner to use.
        pt = UI.NudgeToAvoid(new Bound2(pt.X, pt.Y, pt.X+sHost.Width, pt.Y+sHost.Height));
        sHost.Left = pt.X;
        sHost.Top = pt.Y;

        sHost.Visibility = Visibility.Visible;
        if (PX.TopWindow != sHost)
          PX.SetTopWindow(sHost);
        sHost.Focus();
      }

      // ShowPinned acts for one Display call only.
      ShowPinned = false;
    }

    public static void DataToScreen(EGTag tag)
    {
      if (sMaker != null)
        sMaker.DataToScreen(tag);
    }

    public static void SetFocus(EGTag tag)
    {
      if (sMaker != null)
        sMaker.SetFocus(tag);
    }

    public static void Enable(EGTag tag, bool value)
    {
      if (sMaker != null)   
        sMaker.Enable(tag, value);
    }

    public static void SetTooltip(EGTag tag, object value)
    {
      if (sMaker != null)
        sMaker.SetTooltip(tag, value);
    }

    public static void ChoicesChanged(EGTag tag)
    {
      if (sMaker != null)
        sMaker.ChoicesChanged(tag);
    }


    public static bool IsOpen 
    { 
      get => sHost?.Visibility == Visibility.Visible;
      // Any assignment, true or false, collapses an existing window.
      set {if (sHost != null) sHost.Visibility = Visibility.Collapsed;}
    }

    public static bool IsPinned { get => sGlobPinned; set => sGlobPinned = value; }

    public static bool SuppressView {get; set; }
 
    GlobHost() {
      SnapsToDevicePixels = true;
      WindowStyle = WindowStyle.None;
      ResizeMode = ResizeMode.NoResize;
      // The window does not take activation when shown; focus is requested separately through the
      // delayed call below.
      ShowActivated = false;
      ShowInTaskbar = false;
      Owner = PX.TopWindow;
      Visibility = Visibility.Collapsed;
      SizeToContent = SizeToContent.WidthAndHeight;
      //note theme changes don't touch background/bordercolor/brush
      //so we set them manually here.
      Background = FBrush.DlgBgrd;
      BorderThickness = Geo.Thk(1);
      BorderBrush = FBrush.DlgBorder;
      AllowsTransparency = true;
      Focusable = true;
      MouseDown += OnPreviewMouseDown;
      LocationChanged += OnLocationChanged;
      PX.After(10, () => Focus());
      PreviewKeyDown += OnPreviewKeyDown;
      IsVisibleChanged += OnVisibleChanged;
    }

    void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (IsVisible)
        KeyNotify.Listen(KeyNotify.EClient.GlobPanel, KeyWatch);
      else 
      {
        KeyNotify.StopListening(KeyWatch);
        // Dropping the content when hidden releases the panel; SetContent supplies new content on
        // the next Display.
        Content = null; //free memory
      }
    }

    void SetContent(FrameworkElement content)
    {
      try
      {
        // The owner is refreshed only while hidden or ownerless. If that throws, it falls back to
        // the main window, and any failure there is ignored.
        if (!sHost.IsVisible || Owner == null )
          Owner = PX.TopWindow;
      }
      catch
      {
        try
        {
          Owner = PX.MainWin;
        }
        catch
        {}
      }
      
      Content = content;
    }

    bool KeyWatch(Key key)
    {
      if (key == Key.Escape)
      {
        // Escape is posted rather than run inline, so the deselection happens after this key
        // handling returns.
        PX.Post(()=>Glob.Select(null));
        return true;
      }
      // Tab moves focus to the first focusable element inside the window; returning true marks the
      // key as consumed.
      if (key == Key.Tab)
      {
        MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        return true;      
      }
      return false;
    }

    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Enter)
      {
        var tb = e.Source as TextBox;
        if (tb != null)
        {
          //jump it, but not out 
          var pre = tb.IsFocused;
          tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
          var post = tb.IsFocused;
          if (pre && post)
          {
            PX.MainWin.Focus(); //back up from missing somewhere
            Keyboard.Focus(tb); //attempt retrying from the right place
          }
          e.Handled = true;
        }
      }
      else if (KeyNotify.Inject(e.Key))
        e.Handled = true;
    }

    void OnPreviewMouseDown(object s, MouseButtonEventArgs e)
    {
      if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
        DragMove();

    }

    void OnLocationChanged(object s, EventArgs e)
    {
      sGlobPosition = new Point(  Left, Top);
    }

    protected override void OnClosed(EventArgs e)
    {
      sGlobPosition = new Point(  Left, Top);
      sHost = null;
    }


    /// <summary>
    /// This handler is attached only to hosts created in Display. It raises GlobClosed when the
    /// current host becomes invisible and swallows subscriber exceptions.
    /// </summary>
    static void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (sHost?.IsVisible == false)
      {
      try
      {
         GlobClosed?.Invoke();
      }
      catch {}
    }
    }

  
    static GlobHost sHost;
    static PanelMaker sMaker;
  }

}
