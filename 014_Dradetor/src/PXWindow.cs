/*
 * Builds a borderless themed window from a set of bit flags. Init reads the flags once and
 * assembles the layout: an outer bordered DockPanel, an optional top row with a close icon, a
 * Markdown caption and a menu, an optional OK/Cancel row, an optional command panel, and last the
 * inner Panel that derived windows fill. Keys reach KeyWatch through KeyDown for modal windows or
 * through KeyNotify for modeless ones, and KeyWatch closes on Escape or Enter according to the
 * stored flags. Cancelled records which close path was taken, and SetError and ClearError keep
 * per-control snapshots so error styling can be undone.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Dradetor.Controls;

namespace Dradetor
{
	public class PXWindow : Window
	{
		/// <summary>
		/// Each primary member is one bit; members past bit 18 use 1L shifts so they can reach bit
		/// 41. Aliases share a primary member's value, so testing an alias tests the same bit, e.g.
		/// Dialog equals DefaultDlg.
		/// </summary>
		protected enum EFlag : long
		{
			PosMemo						= 1 << 0,
			SizeMemo					= 1 << 1,
			Resizeable					= 1 << 2,
			Translucent					= 1 << 3,

			Menu						= 1 << 4,
			NoMargin					= 1 << 5,

			PositionToMouse				= 1 << 6,
			SizeToContent				= 1 << 7,
			DropShadow					= 1 << 8,

			Transparent					= 1 << 9,

			OKButton					= 1 << 10,
			CloseOnEsc					= 1 << 11,
			CloseOnEnter				= 1 << 12,
			Modal						= 1 << 13,
			Floating					= 1 << 14,
			CancelButton				= 1 << 15,
			CmdPanel					= 1 << 16,
			NoCloseBtn					= 1 << 17,
			OKDefault					= 1 << 18,

			/// <summary>
			/// The bits are distinct, so + acts as |: DefaultWin = 1+2+4+8+2048 = 2063 and
			/// DefaultDlg = 1+2+4+2048+8192 = 10247.
			/// </summary>
			DefaultWin		= PosMemo + SizeMemo + Resizeable + Translucent + CloseOnEsc,
			DefaultDlg		= PosMemo + SizeMemo + Resizeable + CloseOnEsc + Modal,
			// The names other windows use for these flags, and the flags only they use.
			AutoSavePosition = PosMemo, Button1 = OKButton, ButtonOk = OKButton, Button2 = CancelButton,
			ButtonCancel = CancelButton, Default = DefaultWin, Dialog = DefaultDlg, DialogMode = Modal,
			ModalWindow = Modal, EnterKeyClose = CloseOnEnter, EscapeKeyClose = CloseOnEsc,
			FixedToContent = SizeToContent, ResizeWidth = Resizeable, Modeless = Floating, Transo = Translucent,
			/// <summary>
			/// Nothing in this class tests bits 19 and up; they are only stored in mFlags.
			/// </summary>
			NoSave = DoNotSaveSettings, CenterOwner = Center, AutoClose = 1L << 19, Center = 1L << 20,
			CenterOnScreen = 1L << 21, Checkin = 1L << 22, Closable = 1L << 23, CloseButton = 1L << 24,
			CreateTitle = 1L << 25, DoNotSaveSettings = 1L << 26, FixedSize = 1L << 27, HasWidth = 1L << 28,
			LinksDisabled = 1L << 29, MinimizeBox = 1L << 30, MoveDisabled = 1L << 31, NoControlPanel = 1L << 32,
			NoMaxButton = 1L << 33, NoMinimize = 1L << 34, NoVScroll = 1L << 35, Rounded = 1L << 36,
			TaskbarNoVis = 1L << 37, Topmost = 1L << 38, Help = 1L << 39, LegacyFont = 1L << 40, Trim = 1L << 41,
			AtMouse = PositionToMouse,
		}

		/// <summary>
		/// Set true by the close icon, the Cancel button and Escape, and set false by Enter; the OK
		/// button leaves it unchanged.
		/// </summary>
		protected bool Cancelled;

		/// <summary>The flags of a plain dialog and of a plain window.</summary>
		protected const EFlag DefaultFlags = EFlag.DefaultDlg;
		protected const EFlag WinFlags = EFlag.DefaultWin;

		/// <summary>
		/// Holds each control's border brush and tooltip from before its first SetError, so
		/// ClearError can restore them.
		/// </summary>
		readonly Dictionary<Control, (Brush border, object tip)> mErrors = new Dictionary<Control, (Brush, object)>();

		/// <summary>
		/// Marks an input as wrong: a red border and the message as its tooltip, until ClearError.
		/// </summary>
		protected void SetError(Control ctl, Str msg)
		{
			if (ctl == null) return;
			// Only the first call stores a snapshot, so a second error on the same control does
			// not record red as the original border.
			if (!mErrors.ContainsKey(ctl))
				mErrors[ctl] = (ctl.BorderBrush, ctl.ToolTip);
			ctl.BorderBrush = Brushes.Red;
			ctl.ToolTip = XLator.XL(msg);
		}

		protected void ClearError()
		{
			// Restores every marked control and then empties the map, after which HasErrors
			// returns false.
			foreach (var kv in mErrors)
			{
				kv.Key.BorderBrush = kv.Value.border;
				kv.Key.ToolTip = kv.Value.tip;
			}
			mErrors.Clear();
		}

		protected bool HasErrors() => mErrors.Count > 0;

		Border mCaption;
		EFlag mFlags;

		protected string Caption
		{
			// Tag holds the raw text because Child holds the rendered Markdown. When no caption
			// border was built (Transparent, NoCloseBtn or a blank caption at Init), the getter
			// returns null and the setter does nothing.
			get { return (mCaption as FrameworkElement)?.Tag as string; }
			set
			{
				if (mCaption != null)
				{
					mCaption.Child = Markdown.Render(value, Theme.EFont.Dlg);
					mCaption.Tag = value;
				}
			}
		}

		protected Menu Menu { get; private set; }
		protected DockPanel Panel { get; private set; }
		protected DockPanel OKCancelPanel { get; private set; }
		protected Controls.CmdPanel CmdPanel { get; private set; }

		/*****/

		protected void Init(string caption, EFlag flags = EFlag.DefaultWin, EPermit permit = EPermit.None, Window owner = null)
		{
			mFlags = flags;
			// When set, the outer panel gets only a 4-pixel top margin and the inner Panel gets
			// none.
			var indent	= flags.HasFlag(EFlag.NoMargin);
			var transp	= flags.HasFlag(EFlag.Transparent);
			var transl	= flags.HasFlag(EFlag.Translucent);
			var auto	= flags.HasFlag(EFlag.SizeToContent);
			var posmemo	= flags.HasFlag(EFlag.PosMemo);
			var sizememo= flags.HasFlag(EFlag.SizeMemo);
			var tomouse	= flags.HasFlag(EFlag.PositionToMouse);
			var shadow	= flags.HasFlag(EFlag.DropShadow);
			var resize	= flags.HasFlag(EFlag.Resizeable);
			var esc		= flags.HasFlag(EFlag.CloseOnEsc);
			var menu	= flags.HasFlag(EFlag.Menu);
			var okbtn	= flags.HasFlag(EFlag.OKButton);
			var cancelbtn = flags.HasFlag(EFlag.CancelButton);
			var enter	= flags.HasFlag(EFlag.CloseOnEnter);
			var modal	= flags.HasFlag(EFlag.Modal);
			var floating= flags.HasFlag(EFlag.Floating);
			var cmdpanel= flags.HasFlag(EFlag.CmdPanel);
			var nocross	= flags.HasFlag(EFlag.NoCloseBtn);
		
			// An owner already set before Init takes precedence over the owner argument; a top
			// window titled DradetorAddin is never made the owner.
			if (Owner == null)
			{
				if (owner == null)
				{
					if (PX.TopWindow?.Title != "DradetorAddin")
						Owner = PX.TopWindow;
				}
				else
					Owner = owner;
			}

					// The system chrome is always removed. Only modal windows activate when shown,
					// and Floating windows are neither focusable nor enabled.
					ResizeMode				= ResizeMode.NoResize;
					ShowInTaskbar			= false;
					Focusable				= !floating;
					SnapsToDevicePixels		= true;
					WindowStyle				= WindowStyle.None;
					ShowActivated			= modal;
					IsEnabled				= !floating;

			if (modal)
				Glob.ToolTipSrc = null;

			// Translucent takes precedence when both Translucent and Transparent are set.
			if (transl)
			{
				AllowsTransparency	= true;
				Background			= FBrush.TranslucentBgrd;
			}
			else
			if (transp)
			{
				AllowsTransparency	= true;
				Background			= Brushes.Transparent;
			}
			else
				Background			= FBrush.DlgBgrd;

			if (shadow)
			{
				//https://docs.microsoft.com/en-us/dotnet/framework/wpf/graphics-multimedia/how-to-create-a-drop-shadow-effect

				var fx			= new DropShadowEffect();
				fx.BlurRadius	= 2.0;
				fx.ShadowDepth	= 4.0;
				fx.Opacity		= 0.4;
				Effect			= fx;
			}

			this.SetFont();

			/*****/

			Border border;
			DockPanel panel;

			/*****/
			if (cmdpanel)
			{
				var cp				= new Controls.CmdPanel();
				cp.Background		= Brushes.Transparent;
				CmdPanel			= cp.Set(VerticalAlignment.Top).SetMargin(6,6,6,0);

				// OnCommand receives commands only between Loaded and Unloaded.
				Loaded				+= (a,b) => PX.AddCmdHandler(OnCommand);
				Unloaded			+= (a,b) => PX.RemoveHandler(OnCommand);
			}

			if (auto)
				 SizeToContent = SizeToContent.WidthAndHeight;

			if (resize)
				 new Resizer8Way(this);

			if (tomouse)
			{
						// The window opens 2 pixels right of and below the pointer. After it
						// loads, NudgeIntoView moves it back on screen if needed.
						var pos		= UI.GetMousePos()+new Vector(2,2);
						Left		= pos.X;
						Top			= pos.Y;
				Loaded	+= (a,b)	=> UI.NudgeIntoView(this);
			}

			// The memory is keyed by the runtime type name, so all instances of one derived class
			// share a saved position.
			if (posmemo)
				 new WindowPosMemo(this, GetType().Name, sizememo);

			UI.UIPost(()=> Focus());
			
			// Modal windows take keys from their own KeyDown. Modeless windows register with
			// KeyNotify instead and stop listening on Unloaded.
			if (enter || esc)
			{
				if (modal)
				{
					KeyDown	+= OnKeyDown;
				}
				else
				{
					KeyNotify.Listen(KeyNotify.EClient.PXWindow, KeyWatch);
					Unloaded		+= (a,b) => KeyNotify.StopListening(KeyWatch);
				}
			}

			// Keys that KeyNotify.Inject reports as used are marked handled before the window's
			// controls see them.
			if (!modal && !floating)
				 PreviewKeyDown += OnPreviewKeydown;

			/*****/
			border = new Border()
			{
				BorderBrush		= FBrush.DlgBorder,
				BorderThickness	= Geo.Thk(transp? 0 : 1)
			};
			// With NoMargin the margin is (0,4,0,0); with Transparent it is 0; otherwise it is 4
			// on every side.
			panel = new DockPanel()
			{
				Margin		= indent? Geo.Thk(0,4,0,0) : Geo.Thk(transp? 0 : 4)
			};
			border.Child = panel;

			// The caption and the menu live in this top row, so they also need a window that is
			// neither Transparent nor NoCloseBtn.
			if (!transp && !nocross)
			{
				/*****/
				var top		= new DockPanel()
				{ LastChildFill = false };
				panel.Add(top, Dock.Top);

				/*****/
				var closer	= new Border().Set(VerticalAlignment.Top)
					.SetMargin(0,-4,-2,0);
				if (esc)					
					 closer.SetTooltip(175/*Close*/);

				if (indent)
					 closer.Margin = Geo.Thk(0,-4,0,0);

				closer.MouseDown += (s,e) =>
				{
					Cancelled	= true;
					Close();
				};

				closer.Child = UI.Icon("cancel").SetMargin(0,6,6,0);
				top.Add(closer, Dock.Right);

				/*****/
				if (!string.IsNullOrWhiteSpace(caption))
				{
					var cap			= mCaption = new Border().SetMargin(12,6,0,8);
					mCaption.Child	= Markdown.Render(caption, Theme.EFont.Dlg);
					cap.SetWeight(System.Windows.FontWeights.SemiBold);
					mCaption.Tag	= caption;
					top.Children.Add(cap);
				}

				if (menu)
				{
					var menus			= top.Children;
					Menu				= new Menu()
					{
						Background		= Brushes.Transparent,
						HorizontalAlignment=HorizontalAlignment.Left,
						Margin			= Geo.Thk(4,0,0,0)
					};
					menus.Add(Menu);
					Menu.SetFont();
				}
			}

			/*****/
			if (okbtn || cancelbtn)
			{
				// DockPanel docks children in the order they are added. The button row and
				// CmdPanel therefore take their edges first, and Panel, added last, fills the
				// remaining space.
				var buts = OKCancelPanel = new DockPanel()
				{ Margin = Geo.Thk(4), LastChildFill = false };
				panel.Add(buts, Dock.Bottom);

				if (okbtn)
				{
					var okBtn = MakeButton(XLator.XL(129/*OK*/))
						.SetMinWidth(80.0);
					okBtn.DataBind(ButtonBase.CommandProperty, "OKCommand");
					// The command binds to OKCommand on the data context. Closing here leaves
					// Cancelled unchanged.
					okBtn.Click += (s,e) => Close();
					buts.Add(okBtn, Dock.Left);

					if (mFlags.HasFlag(EFlag.OKDefault))
						okBtn.IsDefault	= true;

					// The OK button is enabled only when Vault.CheckPermissions accepts permit.
					okBtn.IsEnabled	= Vault.CheckPermissions(permit);
				}

				if (cancelbtn)
				{
					var cancelBtn = MakeButton(XLator.XL(75/*Cancel*/))
						.SetMargin(6,0,0,0).SetMinWidth(80.0);
					cancelBtn.DataBind(ButtonBase.CommandProperty, "CancelCommand");
					cancelBtn.Click += (s,e) =>
					{
						Cancelled	= true;
						Close();
					};
	
					buts.Add(cancelBtn, Dock.Left);
				}

			}

			if (CmdPanel != null)
				panel.Add(CmdPanel, Dock.Left);

			/*****/

			Panel		= new DockPanel()
			{ Margin	= indent ? Geo.Thk(0) : Geo.Thk(transp? 4 : 0) };

			// This 8-pixel margin replaces the margin set just above whenever a button row exists.
			if (okbtn || cancelbtn)
				Panel.Margin = Geo.Thk(8,8,8,8);

			panel.Children.Add(Panel);

			Content		= border;
		}

		/*****/
		void OnPreviewKeydown(object sender, KeyEventArgs e)
		{
			if (KeyNotify.Inject(e.Key))
				e.Handled = true;
		}

		protected static Button MakeButton(object content)
		{
			// Both brushes are frozen, which makes them read-only and lets them be shared across
			// threads.
			var brs1	= new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));
			brs1.Freeze();
			var brs2	= new SolidColorBrush(Color.FromRgb(180,180,189));
			brs2.Freeze();

			return new Button()
			{	Content			= content,
				Background		= brs1,
				BorderBrush		= brs2,
				Padding			= Geo.Thk(4,2,4,2)
			};
		}

		protected static Label MakeLabel() => new Label() { Padding = Geo.Thk(0,0,4,0), VerticalAlignment = VerticalAlignment.Center };

		protected static Label MakeLabel(int n)
		{	return new Label()
			{	Content			= XLator.XL(n),
				Padding			= Geo.Thk(0,0,4,0),
			 	VerticalAlignment=VerticalAlignment.Center,
			};
		}

		protected static Label MakeRLabel(string text)
		{	return new Label()
			{	Content			= text,
				Padding			= Geo.Thk(0,0,4,0),
			 	VerticalAlignment=VerticalAlignment.Center,
			 	HorizontalAlignment=HorizontalAlignment.Right,
			};
		}

		protected static TreeView MakeTreeView()
			{ return new TreeView()
				{ Background		= Brushes.Transparent,
				  BorderThickness	= Geo.Thk(0) }; }

		/*****/

		protected override void OnClosed(EventArgs e)
			{
				// Both detach calls run on every close, whichever way keys were attached.
				KeyNotify.StopListening(KeyWatch);
				KeyDown -= OnKeyDown;
				base.OnClosed(e);

				// Focus goes back to PX.TopWindow after the close.
				PX.TopWindow?.Focus();
			}

		void OnKeyDown(object sender, KeyEventArgs e)
			{ KeyWatch(e.Key); }

		/// <summary>
		/// Checks run in a fixed order: Escape, then Enter, then KeyNotify.CanHandleKey, then
		/// CmdPanel.SendKey. Returning true means the key was consumed, and overrides can add keys
		/// ahead of or after these checks.
		/// </summary>
		protected virtual bool KeyWatch(Key key)
		{
		 	/*****/
			if (key==Key.Escape && mFlags.HasFlag(EFlag.CloseOnEsc))
			{
				Cancelled				= true;
				Close();
				return true;
			}

			/*****/
			if (key==Key.Enter || key==Key.Return)
			{
				if (mFlags.HasFlag(EFlag.CloseOnEnter))
				{
					Cancelled			= false;
					Close();
					return true;
				}
			}

			if (KeyNotify.CanHandleKey(key))
				return true;

			if (CmdPanel!=null && CmdPanel.SendKey(key))
				return true;
			
			return false;
		}

		/// <summary>
		/// The base class handles no commands, so it reports every command as unhandled.
		/// </summary>
		protected virtual bool OnCommand(ECmd cmd, object[] args)
			{ return false; }

		/*****/
		}
	}
