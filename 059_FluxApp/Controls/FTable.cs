using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Flux.Controls
{
	/// <summary>
	/// An editable table: a derived class names the columns and rows and reads/writes cells; a
	/// value the class refuses (Set returns false) leaves the cell marked as an error.
	/// </summary>
	public abstract class FTable : ScrollViewer
	{
		public enum EType { String, Double, Int, Bool, Static }

		protected abstract string[] ColName { get; }
		protected virtual EType[] ColType => ColName.Select(a => EType.String).ToArray();
		protected virtual double[] ColWidth => ColName.Select(a => 10.0).ToArray();
		protected abstract int Rows { get; }
		protected abstract object Get(int row, int col);
		protected abstract bool Set(int row, int col, object value);

		/// <summary>A click on a static (read-only) cell; true when handled.</summary>
		protected virtual bool OnStaticTextClick(int row, int col) => false;

		readonly Grid mGrid = new Grid();
		readonly HashSet<int> mSelected = new HashSet<int>();

		protected FTable()
		{
			Content = mGrid;
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
		}

		/// <summary>The current row (the first selected), or -1.</summary>
		public int Row => mSelected.Count == 0 ? -1 : mSelected.Min();

		/// <summary>The selected rows, in order.</summary>
		public IEnumerable<int> SelectedRows => mSelected.OrderBy(a => a);

		/// <summary>Write a cell's text through Set; false (and the cell marked) when refused.</summary>
		public bool Edit(int row, int col, string text)
		{
			object value = text;
			var types = ColType;
			if (col < types.Length)
			{
				switch (types[col])
				{
					case EType.Bool: value = bool.TryParse(text, out bool b) && b; break;
				}
			}
			return Set(row, col, value);
		}

		/// <summary>The text a cell shows.</summary>
		public string CellText(int row, int col)
		{
			object v = Get(row, col);
			return v switch
			{
				null => "",
				double d => d.ToString(CultureInfo.CurrentCulture),
				float f => f.ToString(CultureInfo.CurrentCulture),
				_ => v.ToString(),
			};
		}

		/// <summary>Build the whole table.</summary>
		public void Render()
		{
			mGrid.Children.Clear();
			mGrid.RowDefinitions.Clear();
			mGrid.ColumnDefinitions.Clear();
			var names = ColName;
			var widths = ColWidth;
			for (int c = 0; c < names.Length; ++c)
				mGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c < widths.Length ? widths[c] : 10, widths.Max() > 20 ? GridUnitType.Pixel : GridUnitType.Star) });
			mGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			for (int c = 0; c < names.Length; ++c)
				Place(new TextBlock { Text = names[c], FontWeight = FontWeights.SemiBold, Margin = new Thickness(2) }, 0, c);
			for (int r = 0; r < Rows; ++r)
			{
				mGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				RenderRow(r);
			}
		}

		/// <summary>Rebuild the table and select a row (-1: none).</summary>
		public void Render(int select)
		{
			mSelected.Clear();
			if (select >= 0)
				mSelected.Add(select);
			Render();
		}

		public void BringSelectionIntoView()
		{
			int row = SelectedRows.DefaultIfEmpty(-1).First();
			var cell = mGrid.Children.OfType<FrameworkElement>().FirstOrDefault(a => Grid.GetRow(a) == row + 1);
			cell?.BringIntoView();
		}

		void RenderRow(int r)
		{
			var types = ColType;
			for (int c = 0; c < ColName.Length; ++c)
			{
				int row = r, col = c;
				EType type = c < types.Length ? types[c] : EType.String;
				object v = Get(r, c);
				FrameworkElement cell;
				if (v is bool bv)
				{
					var cb = new CheckBox { IsChecked = bv, Margin = new Thickness(2), VerticalAlignment = VerticalAlignment.Center };
					cb.Click += (s, e) => Set(row, col, cb.IsChecked == true);
					cell = cb;
				}
				else if (type == EType.Static)
				{
					var tb = new TextBlock { Text = CellText(r, c), Margin = new Thickness(2) };
					tb.MouseLeftButtonUp += (s, e) => OnStaticTextClick(row, col);
					cell = tb;
				}
				else
				{
					var tb = new TextBox { Text = CellText(r, c), Margin = new Thickness(1) };
					tb.GotFocus += (s, e) => { mSelected.Clear(); mSelected.Add(row); };
					tb.PreviewMouseDown += (s, e) => { if (OnStaticTextClick(row, col)) e.Handled = true; };
					tb.LostFocus += (s, e) => tb.Background = Edit(row, col, tb.Text) ? Brushes.White : UI.FBrush.CtrlErrBgrd;
					cell = tb;
				}
				if (mSelected.Contains(r))
					cell.Tag = "selected";
				Place(cell, r + 1, c);
			}
		}

		void Place(FrameworkElement e, int row, int col)
		{
			Grid.SetRow(e, row);
			Grid.SetColumn(e, col);
			mGrid.Children.Add(e);
		}
	}
}
