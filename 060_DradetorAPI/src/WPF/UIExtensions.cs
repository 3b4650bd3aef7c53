/*
 * Helpers that build key/value rows and common controls for WPF StackPanels, plus short names for
 * alignment and scroll values used through using static. Each AddRow method appends a new
 * horizontal row panel to the given list and hands back the created controls through out
 * parameters so callers can style or update them later. AddTreeViewItem and AddButton only create
 * a control and leave placing it to the caller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Dradetor.Controls;

namespace Dradetor.API.WPF
{
	/// <summary>
	/// Extension methods for use on WPF controls
	/// </summary>
	internal static class UIExtensions
	{
		internal static HorizontalAlignment HLeft => HorizontalAlignment.Left;

		internal static HorizontalAlignment HCenter => HorizontalAlignment.Center;
		internal static VerticalAlignment VCenter => VerticalAlignment.Center;

		internal static ScrollBarVisibility SBAuto => ScrollBarVisibility.Auto;

		/// <summary>
		/// Plain key/value row whose text blocks the caller does not keep.
		/// </summary>
		public static StackPanel AddRow(this StackPanel spKVList, string key, string value)
		{
			return spKVList.AddRowEx(key, value, out _, out _);
		}

		/// <summary>
		/// Returns the new row rather than spKVList, so a call chained on the result adds into that
		/// row; the key is 130 wide, right-aligned, with two trailing spaces, and the value 150
		/// wide.
		/// </summary>
		public static StackPanel AddRowEx(this StackPanel spKVList, string key, string value, out TextBlock txtKey, out TextBlock txtVal)
		{
			StackPanel spGroup = new StackPanel
			{
				Orientation = Orientation.Horizontal, 
				Margin = new Thickness(1), 
				HorizontalAlignment = HorizontalAlignment.Left, 
				VerticalAlignment = VerticalAlignment.Center
			};

			txtKey = new TextBlock { Width = 130, Text = $"{key}  ", FontWeight = FontWeights.DemiBold, TextAlignment = TextAlignment.Right };
			txtVal = new TextBlock { Width = 150, Text = value };

			spGroup.Children.Add(txtKey);
			spGroup.Children.Add(txtVal);
			spKVList.Children.Add(spGroup);

			return spGroup;
		}

		/// <summary>
		/// Section header band, 600 wide and 23 high, with the key indented by two spaces; callers
		/// may resize it through txtKey, as the feasibility dialog does.
		/// </summary>
		public static StackPanel AddRowHeader(this StackPanel spKVList, string key, out TextBlock txtKey)
		{
			StackPanel spGroup = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Margin = new Thickness(1),
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Center
			};

			txtKey = new TextBlock
			{
				Background = (Brush)(new BrushConverter().ConvertFrom("#626262")),
				Foreground = Brushes.WhiteSmoke,
				FontSize = 14,
				Width = 600,
				Height = 23,
				Text = $"  {key}",
				Margin = new Thickness(2)
			};

			spGroup.Children.Add(txtKey);
			spKVList.Children.Add(spGroup);

			return spGroup;
		}

		public static StackPanel AddRowTextBx(this StackPanel spKVList, string key, out TextBlock txtKey, out TextBox txtVal)
		{
			StackPanel spGroup = new StackPanel { Orientation = Orientation.Horizontal };

			// No fixed width here, unlike AddRowEx, so the key and box size to their content.
			txtKey = new TextBlock { Text = $"{key}  ", TextAlignment = TextAlignment.Right };
			txtVal = new TextBox { HorizontalAlignment = HorizontalAlignment.Left};

			spGroup.Children.Add(txtKey);
			spGroup.Children.Add(txtVal);
			spKVList.Children.Add(spGroup);

			return spGroup;
		}

		public static StackPanel AddRowSpinBx(this StackPanel spKVList, string key, out TextBlock txtKey, out PXSpinBox txtVal)
		{
			StackPanel spGroup = new StackPanel { Orientation = Orientation.Horizontal };

			txtKey = new TextBlock { Text = $"{key}  ", TextAlignment = TextAlignment.Right };
			txtVal = new PXSpinBox(0, 0, 9999, 0.1)
			{
				Width = 40, Height = 23
			};

			spGroup.Children.Add(txtKey);
			spGroup.Children.Add(txtVal);
			spKVList.Children.Add(spGroup);

			return spGroup;
		}

		public static StackPanel AddRowPwdBx(this StackPanel spKVList, string key, out TextBlock txtKey, out PasswordBox txtVal)
		{
			StackPanel spGroup = new StackPanel { Orientation = Orientation.Horizontal };

			txtKey = new TextBlock { Text = $"{key}  ", TextAlignment = TextAlignment.Right };
			txtVal = new PasswordBox { HorizontalAlignment = HorizontalAlignment.Left };

			spGroup.Children.Add(txtKey);
			spGroup.Children.Add(txtVal);
			spKVList.Children.Add(spGroup);

			return spGroup;
		}

		/// <summary>
		/// The only control is a check box labelled with key; txtKey returns that check box.
		/// </summary>
		public static StackPanel AddRowCBox(this StackPanel spKVList, string key, out CheckBox txtKey)
		{
			StackPanel spGroup = new StackPanel { Orientation = Orientation.Horizontal };

			txtKey = new CheckBox { Content = key, FontSize = 14, HorizontalAlignment = HorizontalAlignment.Left };

			spGroup.Children.Add(txtKey);
			spKVList.Children.Add(spGroup);

			return spGroup;
		}

		public static StackPanel AddRowCombo(this StackPanel spKVList, string key, 
			List<string> value, out TextBlock txtKey, out ComboBox txtCombo)
		{
			StackPanel spGroup = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Margin = new Thickness(1),
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Center
			};

			txtKey = new TextBlock { Width = 130, Text = $"{key}  ", FontWeight = FontWeights.DemiBold, TextAlignment = TextAlignment.Right };
			// Editable, so text not in the list can be typed.
			txtCombo = new ComboBox { Width = 150,  IsEditable =true};

			// Binds to the given list itself; WPF does not observe later changes to a
			// List<string>.
			txtCombo.ItemsSource = value;

			spGroup.Children.Add(txtKey);
			spGroup.Children.Add(txtCombo);
			spKVList.Children.Add(spGroup);

			return spGroup;
		}

		/// <summary>
		/// key is shown as the header and key1 is kept in Tag for the caller to read back.
		/// </summary>
		public static TreeViewItem AddTreeViewItem(string key, string key1)
		{
			TreeViewItem vi = new TreeViewItem
			{
				Header = key,
				Tag = key1,
				FontSize = 14,
				Margin = new Thickness(-1, 2, 2, 2)
			};
			return vi;
		}

		/// <summary>
		/// Returns a standard 80 by 23 button that is not attached to any panel.
		/// </summary>
		public static Button AddButton(string key)
		{
			Button bt = new Button
			{
				Content = key,
				Width = 80,
				Height = 23,
				Margin = new Thickness(5, 4, 2, 2),
				Background = Brushes.WhiteSmoke
			};

			return bt;
		}
	}
}
