using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Flux.UI
{
	/// <summary>
	/// A Flux window built in code: a caption, a body panel the window fills, and the OK/Cancel
	/// buttons its flags ask for.
	/// </summary>
	public class FXWindow : Window
	{
		[Flags]
		public enum EFlag
		{
			NONE = 0,
			Caption = 1 << 0,
			CloseButton = 1 << 1,
			CancelButton = 1 << 2,
			Dialog = 1 << 3,
			ModalDialog = 1 << 4,
			DialogOnly = 1 << 5,
			CloseableDialog = 1 << 6,
			EditDlg = 1 << 7,
			EditDlgWith3DView = 1 << 8,
			FixedFrame = 1 << 9,
			FixedSize = 1 << 10,
			NoResize = 1 << 11,
			NoMinBox = 1 << 12,
			NoMaxBox = 1 << 13,
			NoMinButton = NoMinBox,
			btnMinimize = 1 << 14,
			NoMinMax = NoMinBox | NoMaxBox,
			IgnoreEnter = 1 << 15,
			IgnoreEscape = 1 << 16,
			Moveable = 1 << 17,
			NoInOutAnim = 1 << 18,
			ScaleX = 1 << 19,
			SizeTo = 1 << 20,
			Stipple2 = 1 << 21,
			Top = 1 << 22,
			TopMost = 1 << 23,
			Transparent = 1 << 24,
			ActionHelp = 1 << 25,
			ActionInvert = 1 << 26,
		}

		/// <summary>The body of the window.</summary>
		public DockPanel Panel { get; } = new DockPanel { LastChildFill = true, Margin = new Thickness(12) };

		/// <summary>True when the window was closed without OK.</summary>
		public bool Cancelled { get; protected set; } = true;

		public EFlag Flags { get; private set; }

		/// <summary>Set the caption and the look of the window from its flags.</summary>
		protected void Init(string caption, EFlag flags)
		{
			Flags = flags;
			Title = caption;
			Owner = BA.MainWin != this ? BA.MainWin : null;
			ALib.InitWindow(this, flags);

			var outer = new DockPanel();
			if (flags.HasFlag(EFlag.CancelButton) || flags.HasFlag(EFlag.DialogOnly) || flags.HasFlag(EFlag.CloseableDialog))
			{
				var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(12, 0, 12, 12) };
				if (!flags.HasFlag(EFlag.CloseableDialog))
				{
					var ok = new Button { Content = 129.XL(), MinWidth = 80, Margin = new Thickness(4, 0, 0, 0), IsDefault = !flags.HasFlag(EFlag.IgnoreEnter) };
					ok.Click += (s, e) => { Cancelled = false; Close(); };
					buttons.Children.Add(ok);
				}
				var cancel = new Button { Content = (flags.HasFlag(EFlag.CloseableDialog) ? 410 : 75).XL(), MinWidth = 80, Margin = new Thickness(4, 0, 0, 0), IsCancel = !flags.HasFlag(EFlag.IgnoreEscape) };
				cancel.Click += (s, e) => Close();
				buttons.Children.Add(cancel);
				DockPanel.SetDock(buttons, Dock.Bottom);
				outer.Children.Add(buttons);
			}
			outer.Children.Add(Panel);
			Content = outer;
		}
	}
}
