using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Dradetor
{
	/// <summary>
	/// Lets the user reorder a list box's items (of type T) by dragging them with the left button; the
	/// item moves inside the list's ItemsSource (or Items) to where it is dropped.
	/// </summary>
	public class ListItemDragger<T> where T : class
	{
		readonly ListBox mList;
		Point mStart;
		T mDragged;

		public ListItemDragger(ListBox list)
		{
			mList = list;
			list.AllowDrop = true;
			list.PreviewMouseLeftButtonDown += (s, e) => { mStart = e.GetPosition(list); mDragged = ItemAt(e.OriginalSource); };
			list.PreviewMouseMove += OnMove;
			list.Drop += OnDrop;
		}

		T ItemAt(object source)
		{
			var item = ItemsControl.ContainerFromElement(mList, source as DependencyObject) as ListBoxItem;
			return item?.DataContext as T;
		}

		void OnMove(object sender, MouseEventArgs e)
		{
			if (mDragged == null || e.LeftButton != MouseButtonState.Pressed) return;
			var d = e.GetPosition(mList) - mStart;
			if (System.Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance && System.Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance)
				return;
			DragDrop.DoDragDrop(mList, new DataObject(typeof(T), mDragged), DragDropEffects.Move);
			mDragged = null;
		}

		void OnDrop(object sender, DragEventArgs e)
		{
			var item = e.Data.GetData(typeof(T)) as T;
			var target = ItemAt(e.OriginalSource);
			IList list = mList.ItemsSource as IList ?? mList.Items;
			if (item == null || target == null || item == target) return;
			int to = list.IndexOf(target);
			list.Remove(item);
			list.Insert(to, item);
			mList.SelectedItem = item;
		}
	}
}
