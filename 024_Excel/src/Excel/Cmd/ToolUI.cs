/*
 * Factory methods for WPF controls and DataGrid styles that share the Theme font size. Each call
 * creates a new object, so one grid's style or button is never shared with another.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Excel.Cmd;

public class ToolUI
{
	/// <summary>
	/// A fixed 80 × 23 button anchored bottom-left. Horizontal padding keeps the label off the
	/// edges.
	/// </summary>
	public static Button MakeButton(string contentname) => new()
	{
		Content = contentname,
		HorizontalAlignment = HorizontalAlignment.Left,
		VerticalAlignment = VerticalAlignment.Bottom,
		Padding = new Thickness(10, 0, 10, 0),
		FontSize = Theme.StdFontSize,
		Width = 80,
		Height = 23
	};

	/// <summary>
	/// Base cell look: light gray borders half a unit thick at the standard font size.
	/// </summary>
	public static Style GetDataTableCellStyle() => new()
	{
		TargetType = typeof(DataGridCell),
		Setters =
		{
			new Setter
			{
				Property = DataGridCell.BorderBrushProperty, Value = Brushes.LightGray
			},
			new Setter
			{
				Property = DataGridCell.FontSizeProperty, Value = Theme.StdFontSize
			},
			new Setter
			{
				Property = DataGridCell.BorderThicknessProperty, Value = new Thickness(0.5)
			},
		}
	};
	
	/// <summary>
	/// Header cells have a white background, centred text and a bottom border twice as thick as the
	/// others, which separates them from the rows.
	/// </summary>
	public static Style GetDataTableHeaderStyle() => new()
	{
		TargetType = typeof(DataGridColumnHeader),
		Setters =
		{
			new Setter
			{
				Property = DataGridColumnHeader.BackgroundProperty, Value = Brushes.White
			},
			new Setter
			{
				Property = DataGridColumnHeader.FontFamilyProperty, Value = new FontFamily(Theme.StdFont)
			},
			new Setter
			{
				Property = DataGridColumnHeader.FontSizeProperty, Value = Theme.StdFontSize
			},
			new Setter
			{
				Property = DataGridColumnHeader.BorderThicknessProperty, Value = new Thickness(0.5, 0.5, 0.5, 1)
			},
			new Setter
			{
				Property = DataGridColumnHeader.BorderBrushProperty, Value = Brushes.LightGray
			},
			new Setter
			{
				Property = DataGridColumnHeader.HorizontalContentAlignmentProperty, Value = HorizontalAlignment.Center
			},
		},
	};
	
	/// <summary>
	/// Repeats the base cell brush and font size but sets no border thickness.
	/// </summary>
	public static Style GetSelectionResetStyle() => new()
	{
		TargetType = typeof(DataGridCell),
		Setters =
		{
			new Setter
			{
				Property = DataGridCell.BorderBrushProperty, Value = Brushes.LightGray
			},
			new Setter
			{
				Property = DataGridCell.FontSizeProperty, Value = Theme.StdFontSize
			},
		},
	};

	/// <summary>
	/// Like the base cell settings but with a light blue background, marking cells when all columns
	/// are selected.
	/// </summary>
	public static Style GetAllColumnsSelectedStyle() => new()
	{
		TargetType = typeof(DataGridCell),
		Setters =
		{
			new Setter
			{
				Property = DataGridCell.FontSizeProperty, Value = Theme.StdFontSize
			},
    		new Setter
    		{
    			Property = DataGridCell.BorderBrushProperty, Value = Brushes.LightGray
    		},
    		new Setter
    		{
    			Property = DataGridCell.BackgroundProperty, Value = Brushes.LightBlue
    		},
    	},
	};
}
