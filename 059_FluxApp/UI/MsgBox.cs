using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Flux.UI
{
	/// <summary>
	/// The Flux message box: a caption, a text and the buttons its style names.
	/// </summary>
	public class MsgBox : Window
	{
		[Flags]
		public enum EStyle
		{
			OK = 0x01,
			OKCancel = 0x02,
			YesNo = 0x04,
			YesNoCancel = 0x08,
			YesNoOption = 0x10,
			YesNoWarn = 0x20,
			Error = 0x40,
			Info = 0x80,
			Query = 0x100,
			Focus3 = 0x200,
			CustomWidth = 0x400,
			okCancel = OKCancel,
			yesNoCancel = YesNoCancel,
		}

		public enum EResult
		{
			None, Yes, No, OK, Cancel, Button1, Button2,
			Save = No, ok = OK, no = No, cancel = Cancel,
		}

		public EResult Result { get; private set; } = EResult.Cancel;

		/// <summary>Show a message and wait for the answer.</summary>
		public static EResult Display(EStyle style, string caption, string text, Window owner = null)
		{
			var prev = Mouse.OverrideCursor;
			try
			{
				Mouse.OverrideCursor = Cursors.Arrow;
				var box = new MsgBox(style, caption, text);
				if (owner != null && owner.IsVisible)
					box.Owner = owner;
				else if (BA.MainWin != null && BA.MainWin.IsVisible)
					box.Owner = BA.MainWin;
				box.ShowDialog();
				return box.Result;
			}
			finally
			{
				Mouse.OverrideCursor = prev;
			}
		}

		/// <summary>The buttons (caption id, result) of a style.</summary>
		public static (int id, EResult result)[] Buttons(EStyle style)
		{
			if (style.HasFlag(EStyle.YesNoCancel))
				return new[] { (1001, EResult.Yes), (1002, EResult.No), (75, EResult.Cancel) };
			if (style.HasFlag(EStyle.YesNoOption))
				return new[] { (1001, EResult.Button1), (1002, EResult.Button2), (75, EResult.Cancel) };
			if (style.HasFlag(EStyle.YesNo) || style.HasFlag(EStyle.YesNoWarn) || style.HasFlag(EStyle.Query))
				return new[] { (1001, EResult.Yes), (1002, EResult.No) };
			if (style.HasFlag(EStyle.OKCancel))
				return new[] { (129, EResult.OK), (75, EResult.Cancel) };
			return new[] { (129, EResult.OK) };
		}

		MsgBox(EStyle style, string caption, string text)
		{
			Title = caption;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			SizeToContent = SizeToContent.WidthAndHeight;
			ResizeMode = ResizeMode.NoResize;
			ShowInTaskbar = false;
			MaxWidth = style.HasFlag(EStyle.CustomWidth) ? 900 : 520;

			var panel = new DockPanel { Margin = new Thickness(16) };
			var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
			var list = Buttons(style);
			for (int i = 0; i < list.Length; ++i)
			{
				var (id, result) = list[i];
				var b = new Button { Content = id.XL(), MinWidth = 80, Margin = new Thickness(4, 0, 0, 0) };
				b.IsDefault = style.HasFlag(EStyle.Focus3) ? i == 2 : i == 0;
				b.IsCancel = result == EResult.Cancel || (list.Length == 1);
				b.Click += (s, e) => { Result = result; Close(); };
				buttons.Children.Add(b);
			}
			DockPanel.SetDock(buttons, Dock.Bottom);
			panel.Children.Add(buttons);
			panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
			Content = panel;
		}
	}
}
