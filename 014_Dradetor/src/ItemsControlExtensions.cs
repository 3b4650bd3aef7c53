/*
 * Scrolls an ItemsControl so that a given item's container sits in the middle of the viewport.
 * ScrollToCenter first calls TryScrollToCenter. If the container or its ScrollContentPresenter
 * does not exist yet, it asks a ListBox to bring the item into view and retries once at Loaded
 * dispatcher priority. TryScrollToCenter walks up the visual tree from the container and picks the
 * IScrollInfo that owns the offsets. It then works out the container's center in that object's
 * units and clamps the target offset with CenteringOffset.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Dradetor
{
public static class ItemsControlExtensions
{
	public static void ScrollToCenter(this ItemsControl itemsControl, object item)
	{
		// Scroll immediately if possible
		if(!itemsControl.TryScrollToCenter(item))
		{
			// Otherwise wait until everything is loaded, then scroll
			if(itemsControl is ListBox lb) lb.ScrollIntoView(item);		// ensure it's rendered
			// The retry runs after layout has had a chance to generate the container, and its
			// result is ignored.
			itemsControl.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => itemsControl.TryScrollToCenter(item)));
		}
	}

	private static bool TryScrollToCenter(this ItemsControl itemsControl, object item)
	{
		// Find the container
		if(!(itemsControl.ItemContainerGenerator.ContainerFromItem(item) is UIElement container))
			return false;

		// Find the ScrollContentPresenter
		ScrollContentPresenter presenter = null;
		// The walk stops at the ItemsControl itself, so a presenter belonging to an outer
		// ScrollViewer is never picked.
		for(Visual vis = container; vis != null && vis != itemsControl; vis = VisualTreeHelper.GetParent(vis) as Visual)
			if((presenter = vis as ScrollContentPresenter) != null)
				break;
		if(presenter == null)
			return false;
		// Find the IScrollInfo
		var scrollInfo =
			!presenter.CanContentScroll ? presenter :
			presenter.Content as IScrollInfo ??
			FirstVisualChild(presenter.Content as ItemsPresenter) as IScrollInfo ??
			presenter;
			// Compute the center point of the container relative to the scrollInfo
		Size size = container.RenderSize;
		// The transform gives a point relative to the visible area; adding the current offsets
		// turns it into a position within the whole scrollable content.
		Point center = container.TransformToAncestor((Visual)scrollInfo).Transform(new Point(size.Width / 2, size.Height / 2));
		center.Y += scrollInfo.VerticalOffset;
		center.X += scrollInfo.HorizontalOffset;

		// Adjust for logical scrolling
		if(scrollInfo is StackPanel || scrollInfo is VirtualizingStackPanel)
		{
			// With item-based scrolling the offsets count items rather than pixels, so the center
			// is the index plus one half: index 10 gives 10.5.
			double logicalCenter = itemsControl.ItemContainerGenerator.IndexFromContainer(container) + 0.5;
			Orientation orientation = scrollInfo is StackPanel ? ((StackPanel)scrollInfo).Orientation : ((VirtualizingStackPanel)scrollInfo).Orientation;
			if(orientation == Orientation.Horizontal) center.X = logicalCenter; else center.Y = logicalCenter;
		}

		// Scroll the center of the container to the center of the viewport
		if(scrollInfo.CanVerticallyScroll) scrollInfo.SetVerticalOffset(CenteringOffset(center.Y, scrollInfo.ViewportHeight, scrollInfo.ExtentHeight));
		if(scrollInfo.CanHorizontallyScroll) scrollInfo.SetHorizontalOffset(CenteringOffset(center.X, scrollInfo.ViewportWidth, scrollInfo.ExtentWidth));
		return true;
	}

	private static double CenteringOffset(double center, double viewport, double extent)
	{
		// Returns the offset that puts center mid-viewport, clamped to the range 0 to extent minus
		// viewport. With viewport 200 and extent 1000: center 500 gives 400, center 50 gives 0,
		// and center 950 gives 800.
		return Math.Min(extent - viewport, Math.Max(0, center - viewport / 2));
	}
	private static DependencyObject FirstVisualChild(Visual visual)
	{
		if(visual == null) return null;
		if(VisualTreeHelper.GetChildrenCount(visual) == 0) return null;
		return VisualTreeHelper.GetChild(visual, 0);
	}
}
}
