/*
 * Provides a borderless WPF base window whose Init builds the window chrome from EFlag bits and
 * must be called from the derived constructor. Init picks an owner, which is the WPF owner, the
 * top window or a native handle. It then sets the background style and nests a bordered DockPanel
 * holding an optional caption bar with a close icon and menu, an optional OK/Cancel row and the
 * Panel that derived classes fill. Closing by keyboard goes through KeyWatch, reached by KeyDown
 * for modal windows or by KeyNotify otherwise. The X icon, Cancel button, Esc and Enter record the
 * outcome in Cancelled.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Dradetor.API.WPF;

using Point = System.Windows.Point;
using Vector = System.Windows.Vector;

public class PXWindow : Window
{
  #region Construction
  /// <summary>
  /// These are bit flags combined with |. The aliases equal to 0 set no bit, so HasFlag on any of
  /// them is always true and they only document intent.
  /// </summary>
  [Flags]
  protected enum EFlag
  {
    PosMemo          = 1 ,
    SizeMemo         = 1 << 1,
    Resizeable       = 1 << 2,
    Translucent      = 1 << 3,  // Mutually exclusive with Transparent
    Menu             = 1 << 4,
    NoMargin         = 1 << 5,  // Remove standard 4-pixel margin inside window
    PositionToMouse  = 1 << 6,
    SizeToContent    = 1 << 7,
    DropShadow       = 1 << 8,
    Transparent      = 1 << 9,  // Mutually exclusive with Translucent
    OKButton         = 1 << 10,
    CloseOnEsc       = 1 << 11,
    CloseOnEnter     = 1 << 12,
    Modal            = 1 << 13,
    Floating         = 1 << 14,
    CancelButton     = 1 << 15,
    CmdPanel         = 1 << 16,
    NoCloseBtn       = 1 << 17,
    OKDefault        = 1 << 18,
    DefaultWin       = CloseOnEnter | CloseOnEsc | Menu | PosMemo,
    DefaultDlg       = CloseOnEnter | CloseOnEsc | PosMemo,
    // Names the dialogs use: the same flags, or (0) what a window does unless told otherwise.
    OK = OKButton, Cancel = CancelButton, Resizable = Resizeable, SaveSize = SizeMemo,
    FixedSize = 0, ShowTitle = 0, ShowClose = 0,
    // A window with an owner is centred on it, and the content is always docked in Panel.
    CenterOwner = 0, DockContent = 0,
    // No Apply buttons: the options pages save when the dialog closes with OK.
    Apply = 0, ApplyAll = 0,
    OkCancel = OKButton | CancelButton,
    // Names the command-line tools' windows use, for what a window does unless told otherwise.
    WtrMark = 0, AllowsLTOrTrueBlack = 0, Closed = 0, NoTool = 0, NoPane = 0
  }

  /// <summary>
  /// The X icon, the Cancel button and Esc set this to true, and Enter sets it to false. The OK
  /// button leaves it unchanged.
  /// </summary>
  protected bool   Cancelled;

  private Border   mCaption;
  /// <summary>
  /// The flags are kept after Init because KeyWatch checks CloseOnEsc and CloseOnEnter when keys
  /// arrive.
  /// </summary>
  private EFlag    mFlags;
  /// <summary>
  /// This native handle is used as the owner only when no WPF window could be found.
  /// </summary>
  private IntPtr   mParentWindow;

  public PXWindow()
  {
    Lib.SetRootWindow();
  }

  /// <summary>
  /// The raw text lives in the border's Tag and the rendered markdown in its Child. The setter does
  /// nothing when Init built no caption border, which happens for Transparent, NoCloseBtn or a
  /// blank caption.
  /// </summary>
  protected string Caption
  {
    get => mCaption?.Tag as string;
    set
    {
      if (mCaption != null)
      {
        mCaption.Child = Markdown.Render(value, Theme.EFont.PropHeaderFont);
        mCaption.Tag = value;
      }
    }
  }
  /// <summary>
  /// This is null unless the Menu flag is set and the caption bar was built.
  /// </summary>
  protected Menu   Menu { get; private set; }
  protected DockPanel Panel { get; private set; }
  /// <summary>
  /// This is null unless OKButton or CancelButton is set.
  /// </summary>
  protected DockPanel OKCancelPanel { get; private set; }

  /// <summary>
  /// Alternative to using custom derived ctor.
  /// Call from derived ctor
  /// </summary>
  protected void Init(string caption, EFlag flags, Window owner = null)
  {
    mFlags = flags;

    var fNoMargin         = flags.HasFlag(EFlag.NoMargin);
    var fTransparent      = flags.HasFlag(EFlag.Transparent);
    var fTranslucent      = flags.HasFlag(EFlag.Translucent);
    var fSizeToContent    = flags.HasFlag(EFlag.SizeToContent);
    var fPosMemo          = flags.HasFlag(EFlag.PosMemo);
    var fSizeMemo         = flags.HasFlag(EFlag.SizeMemo);
    var fPositionToMouse  = flags.HasFlag(EFlag.PositionToMouse);
    var fDropShadow       = flags.HasFlag(EFlag.DropShadow);
    var fResizeable       = flags.HasFlag(EFlag.Resizeable);
    var fCloseOnEsc       = flags.HasFlag(EFlag.CloseOnEsc);
    var fMenu             = flags.HasFlag(EFlag.Menu);
    var fOKBtn            = flags.HasFlag(EFlag.OKButton);
    var fCancelBtn        = flags.HasFlag(EFlag.CancelButton);
    var fCloseOnEnter     = flags.HasFlag(EFlag.CloseOnEnter);
    var fModal            = flags.HasFlag(EFlag.Modal);
    var fFloating         = flags.HasFlag(EFlag.Floating);
    var fCmdPanel         = flags.HasFlag(EFlag.CmdPanel);
    var fNoCloseBtn       = flags.HasFlag(EFlag.NoCloseBtn);

    // An owner that is already assigned is kept. Otherwise an explicit owner wins over the top
    // window.
    if (Owner == null)
    {
      if (owner == null)
      {
        // The top window titled "DradetorAddin" is never taken as owner, so the dialog is left
        // unowned or parented to a native handle.
        if (PX.TopWindow?.Title != "DradetorAddin")
          Owner = PX.TopWindow;
      }
      else
      {
        Owner = owner;
      }
      
      if (Owner == null)
      {
        // The fallbacks run in order: the process main window handle, then a positive number in
        // the ParentWindow environment variable. A value of "0" or text that is not a number
        // leaves the window unowned.
        mParentWindow = Process.GetCurrentProcess().MainWindowHandle;
        if (mParentWindow == IntPtr.Zero && long.TryParse(Environment.GetEnvironmentVariable("ParentWindow"), out var parent) && parent>0)
          mParentWindow = new IntPtr(parent);
        
        if (mParentWindow != IntPtr.Zero)
        {
          ShowInTaskbar = false;
          WindowStartupLocation = WindowStartupLocation.CenterOwner;
          // Setting WindowInteropHelper.Owner makes the native window the owner. Tag keeps the
          // helper.
          Tag = new WindowInteropHelper(this) { Owner = mParentWindow };
        }
      }
    }
    // Resizing and the title bar are always turned off here, so the window draws its own frame and
    // can be resized only through Resizer8Way.
    ResizeMode    = ResizeMode.NoResize;
    ShowInTaskbar = false;
    // A floating window is neither focusable nor enabled, so it takes no input. Only modal windows
    // are activated when shown.
    Focusable     = !fFloating;
    SnapsToDevicePixels = true;
    WindowStyle   = WindowStyle.None;
    ShowActivated = fModal;
    IsEnabled     = !fFloating;

    if (fModal)
      Glob.ToolTipSrc = null;
    
    // Translucent is tested first, so if both it and Transparent are set, Translucent wins.
    if (fTranslucent)
    {
      AllowsTransparency      = true;
      Background              = FBrush.TranslucentBgrd;
    }
    else if (fTransparent)
    {
      AllowsTransparency      = true;
      Background              = Brushes.Transparent;
    }
    else
    {
      Background              = FBrush.DlgBgrd;
    }

    if (fDropShadow)
      Effect =  new DropShadowEffect { BlurRadius = 2, ShadowDepth = 4, Opacity = 0.4d };

    this.SetFont();
   
    if (fCmdPanel)
    {
      // The command handler is registered only while the window is loaded.
      Loaded   += (e, l) => 
        PX.AddCmdHandler(OnCommand);
      Unloaded += (e, l) =>
        PX.RemoveHandler(OnCommand);
    }

    if (fSizeToContent)
      SizeToContent = SizeToContent.WidthAndHeight;
    
    if (fResizeable)
      _ = new Resizer8Way(this);
    
    // Position the window
    if (fPositionToMouse)
    {
      // The window opens 2 pixels right of and below the mouse, so a mouse at (100, 200) gives
      // Left 102 and Top 202. The nudge waits for Loaded, when the window's size is known.
      var position = UI.GetMousePos() + new Vector(2, 2);
      Left = position.X;
      Top = position.Y;
      Loaded += (e, l) => UI.NudgeIntoView(this);
    }
    // The memo is keyed by the derived type's name, so all instances of one class share a
    // remembered position. SizeMemo has an effect only together with PosMemo.
    if (fPosMemo)
      _ = new WindowPosMemo(this, GetType().Name, fSizeMemo);
    
    UI.UIPost(() => Focus());

    if (fCloseOnEnter || fCloseOnEsc)
    {
      // A modal window gets the keys through its own KeyDown. Other windows listen through
      // KeyNotify until they unload, so they can react without having focus.
      if (fModal)
      {
        KeyDown    += OnKeyDown;
      }
      else
      {
        KeyNotify.Listen(KeyNotify.EClient.PXWindow, KeyWatch);
        Unloaded += (e, l) =>
          KeyNotify.StopListening(KeyWatch);
      }
    }

    // Keys pressed in an active non-modal window are injected into KeyNotify first, and the event
    // counts as handled if a listener took the key.
    if (!fModal && !fFloating)
    {
      PreviewKeyDown += OnPreviewKeydown;
    }

    Border    content;
    DockPanel panel;
    
    // The border is 1 pixel wide unless the window is Transparent. The inner margin is 4 on all
    // sides, or 0 when Transparent, or only 4 at the top with NoMargin.
    content = new Border
    {
      BorderBrush     = FBrush.DlgBorder,
      BorderThickness = Geo.Thk(fTransparent ? 0 : 1)
    };
    
    panel = new DockPanel
    {
      Margin = fNoMargin ? Geo.Thk(0, 4, 0, 0) : Geo.Thk(fTransparent ? 0 : 4)
    };
    content.Child = panel;
    
    // The bar with caption and X close
    if (!fTransparent && !fNoCloseBtn)
    {
      var whole = new DockPanel
      {
        LastChildFill = false
      };
      // The caption bar is docked at the top before anything else, so it spans the full width.
      panel.Add(whole, Dock.Top);

      // The close icon's final margin is (0, -4, -2, 0), or (0, -4, 0, 0) with NoMargin.
      var cancelBorder = new Border
      {
        VerticalAlignment = VerticalAlignment.Top,
        Child             = UI.Icon("cancel")
                                .SetMargin(0, 6, 6, 0),
        Margin            = Geo.Thk(0, -4, -2, 0)
      }.SetMargin(0, -4, -2, 0);
      if (fCloseOnEsc)
        cancelBorder.SetTooltip(175);
      if (fNoMargin)
        cancelBorder.Margin = Geo.Thk(0, -4, 0, 0);
      // Clicking the X counts as cancelling.
      cancelBorder.MouseDown += (s, e) =>
      {
        Cancelled = true;
        Close();
      };
      // The close icon is docked right first. Because LastChildFill is false, the caption and menu
      // added after it line up on the left without stretching.
      whole.Add(cancelBorder, Dock.Right);
      
      // The caption
      if (!string.IsNullOrWhiteSpace(caption))
      {
        var captionBorder = mCaption = new Border { Margin = Geo.Thk(12, 6, 0, 8) }.SetMargin(12, 6, 0, 8);
        mCaption.Child = Markdown.Render(caption, Theme.EFont.PropHeaderFont);
        captionBorder.SetWeight(FontWeights.SemiBold);
        mCaption.Tag   = caption;
        whole.Children.Add(captionBorder);
      }
      
      if (fMenu)
      {
        whole.Children.Add(Menu = new Menu
        {
          Background        = Brushes.Transparent,
          HorizontalAlignment = HorizontalAlignment.Left,
          Margin              = Geo.Thk(4, 0, 0, 0)
        });
        Menu.SetFont();
      }
    }
    
    if (fOKBtn || fCancelBtn)
    {
      var panel2 = new DockPanel
      {
        LastChildFill       = false,
        Margin              = Geo.Thk(4)
      };
      OKCancelPanel = panel2;
      var panel3 = panel2;
      // The button row is docked at the bottom before Panel is added, so Panel, as the last child,
      // fills the space that remains.
      panel.Add(panel3, Dock.Bottom);

      if (fOKBtn)
      {
        var ok = MakeButton(XLator.XL(129)).SetMinWidth(80)
                 .DataBind(System.Windows.Controls.Primitives.ButtonBase.CommandProperty, "OKCommand");
        // OK closes the window without touching Cancelled. Its command binds to an OKCommand on
        // the DataContext.
        ok.Click += (s, e) => { Close(); };
        panel3.Add(ok, Dock.Left);

        // With OKDefault, Enter clicks OK.
        if (flags.HasFlag(EFlag.OKDefault))
          ok.IsDefault = true;
      }

      if (fCancelBtn)
      {
        var cancel = MakeButton(XLator.XL(75))
                     .SetMinWidth(80)
                     .SetMargin(6, 0, 0, 0)
                     .DataBind(System.Windows.Controls.Primitives.ButtonBase.CommandProperty, "CancelCommand");
        cancel.Click += (s, e) => { Cancelled = true; Close();};
        panel3.Add(cancel, Dock.Left);
      }
    }
    
    // Panel's margin is 0 by default and 4 for a Transparent window. When any button is shown it
    // becomes 8 on all sides, whatever the other flags are.
    Panel = new DockPanel
    {
      Margin = fNoMargin ? Geo.Thk(0) : Geo.Thk(fTransparent ? 4 : 0)
    };
    if (fOKBtn || fCancelBtn)
      Panel.Margin = Geo.Thk(8);
    panel.Children.Add(Panel);
    
    Content = content;
  }

  private void OnPreviewKeydown(object sender, KeyEventArgs e)
  {
    // KeyNotify.Inject returning true marks the key as used, so WPF stops routing it.
    if (KeyNotify.Inject(e.Key))
      e.Handled = true;
  }

  #region static UI methods

  /// <summary>
  /// The brushes are frozen, which makes them read-only and shareable. The background is white at
  /// alpha 0x80, about half transparent.
  /// </summary>
  protected static Button MakeButton(object content) =>
    new()
    {
      Content      = content,
      Background   = new SolidColorBrush(Color.FromArgb(0x80, 0xff, 0xff, 0xff)).Self(x => x.Freeze()),
      BorderBrush  = new SolidColorBrush(Color.FromRgb(0xB4, 0xB4, 0xBD)).Self(x => x.Freeze()),
      Padding      = Geo.Thk(4, 2, 4, 2)
    };

  protected static Label MakeLabel(int n) =>
    new()
    {
      Content           = XLator.XL(n),
      Padding           = Geo.Thk(0, 0, 4, 0),
      VerticalAlignment = VerticalAlignment.Center
    };

  protected static Label MakeLabel() =>
    new() { Padding = Geo.Thk(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };

  protected static Label MakeRLabel(string text) =>
    new()
    {
      Content = text,
      Padding = Geo.Thk(0, 0, 4, 0),
      VerticalAlignment = VerticalAlignment.Center,
      HorizontalAlignment = HorizontalAlignment.Right
    };

  protected static TreeView MakeTreeView() =>
    new() { Background = Brushes.Transparent, BorderThickness = Geo.Thk(0) };
  #endregion

  #endregion
  
  /// <summary>
  /// Invoking an empty action at Background priority blocks until the dispatcher has run the queued
  /// work of higher priority, such as layout, rendering and input.
  /// </summary>
  protected void PumpMessages() =>
    Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));

  /// <summary>
  /// Cleanup runs for either key path, since StopListening and removing OnKeyDown are both called
  /// whichever one Init set up. Focus then returns to the top window.
  /// </summary>
  protected override void OnClosed(EventArgs e)
  {
    KeyNotify.StopListening(KeyWatch);
    KeyDown   -= OnKeyDown;
    PX.TopWindow?.Focus();
    base.OnClosed(e);
  }

  private void OnKeyDown(object sender, KeyEventArgs e) =>
    KeyWatch(e.Key);

  /// <summary>
  /// Returning true marks the key as handled. Esc closes only with CloseOnEsc, and otherwise falls
  /// through to the later checks. In WPF, Key.Enter and Key.Return are the same value. Any other
  /// key is swallowed whenever KeyNotify.CanHandleKey says so.
  /// </summary>
  protected virtual bool KeyWatch(System.Windows.Input.Key key)
  {
    if (key == System.Windows.Input.Key.Escape && mFlags.HasFlag(EFlag.CloseOnEsc))
    {
      Cancelled = true;
      Close();
      return true;
    }
    
    if (key is System.Windows.Input.Key.Enter or Key.Return)
    {
      if (mFlags.HasFlag(EFlag.CloseOnEnter))
      {
        Cancelled = false;
        Close();
        return true;
      }
    }

    // Don't want bottom windows to react to keyboard events when this win is up
    if (KeyNotify.CanHandleKey(key))
      return true;

    return false;
  }
  
  // Derived windows created with EFlag.CmdPanel override this to handle commands
  // while the window is loaded.
  protected virtual bool OnCommand(ECmd cmd, object[] args) => false;
}
