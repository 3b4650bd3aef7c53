using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using static Dradetor.Theme;
using static Dradetor.WPFExtensions;

namespace Dradetor.Controls;

/// <summary>
/// A Panel that lays out its children using a virtualization method.  Based on WrapPanel.
/// </summary>
public class VWrapPanel : VirtualizingPanel, IScrollInfo
{
    /// <summary>
    /// Shares WrapPanel's ItemWidth/ItemHeight properties; both affect measure and arrange, and
    /// each change recomputes the cached sizes.
    /// </summary>
    public static readonly DependencyProperty ItemWidthProperty =
        WrapPanel.ItemWidthProperty.AddOwner(typeof(VWrapPanel),
                                             new FrameworkPropertyMetadata(double.NaN, PropertyOptions, UpdateItemSizeCB));

    public static readonly DependencyProperty ItemHeightProperty =
        WrapPanel.ItemHeightProperty.AddOwner(typeof(VWrapPanel),
                                              new FrameworkPropertyMetadata(20.0, PropertyOptions, UpdateItemSizeCB));

    /// <summary>
    /// Width of each item.
    /// </summary>
    public double ItemWidth
    {
        get => (double)GetValue(ItemWidthProperty);
        set => SetValue(ItemWidthProperty, value);
    }

    /// <summary>
    /// Height of each item.
    /// </summary>
    public double ItemHeight
    {
        get => (double)GetValue(ItemHeightProperty);
        set => SetValue(ItemHeightProperty, value);
    }

    private static void UpdateItemSizeCB(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is null) return;

        var self = (VWrapPanel)d;
        // ItemMargin is added on both axes; e.g. width 100, height 20, margin 4 gives a 104 by 24
        // slot.
        self.ItemSize = new Size(self.ItemWidth, self.ItemHeight);
        self.ItemExtent = new Size(self.ItemWidth + self.ItemMargin, self.ItemHeight + self.ItemMargin);

    }

    /// <summary>
    /// NaN until ItemWidth is set, because its default is NaN; measure and arrange skip layout
    /// until then.
    /// </summary>
    private Size ItemExtent = new Size(double.NaN, double.NaN);    // Dimensions of the item plus its margins
    private Size ItemSize = new Size(double.NaN, 20);              // Dimensions of the item only
    private int ItemMargin = 0;


    TranslateTransform mTranslate = new TranslateTransform();
    const FrameworkPropertyMetadataOptions PropertyOptions = FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange;

    public VWrapPanel()
    {
        // WPF controls scrolling with transforms.  VirtualizingPanel is based on scrolling and using that to control
        // virtualization, so this is a piece that is missing in the framework and we need to provide:  a transform object
        RenderTransform = mTranslate;
    }

    /// <summary>
    /// On Measure, the panel first figures what is the visible part of the content, based on the offsets and viewport.
    /// That's done in 2 steps: ComputeExtent to calculate the size of the data and UpdateScrollinfo to store offset & viewport and call InvalidateScrollInfo of Scrollowner.
    /// Then the range of visible rows is computed in GetVisibleRange, and requested from the itemsHost in GenerateBetween
    /// </summary>
    protected override Size MeasureOverride(Size available)
    {
        var itemsHost = ItemsControl.GetItemsOwner(this);
        // Inside a ScrollViewer the available size can be infinite; the owning ItemsControl's size
        // less 10 is used so rows can be counted.
        if (double.IsInfinity(available.Width))
            available.Width = itemsHost.ActualWidth > 10 ? itemsHost.ActualWidth - 10 : itemsHost.ActualWidth;
        if (double.IsInfinity(available.Height))
            available.Height = itemsHost.ActualHeight > 10 ? itemsHost.ActualHeight - 10 : itemsHost.ActualHeight;
        // Without a known item size nothing is generated or scrolled.
        if (double.IsNaN(ItemExtent.Width) || double.IsNaN(ItemExtent.Height))
            return available;
        UpdateScrollInfo(available);
        GetVisibleRange(out int firstIdx, out int lastIdx);
        GenerateBetween(firstIdx, lastIdx, ItemSize);
        return available;
    }

    private void GenerateBetween(int first, int last, Size itemsize)
    {
        var children = this.InternalChildren;
        var generator = ItemContainerGenerator;

        var startPosition = generator.GeneratorPositionFromIndex(first);
        // Offset 0 means the position refers to an existing container, otherwise the new child
        // goes after that index.
        int childIndex = (startPosition.Offset == 0) ? startPosition.Index : startPosition.Index + 1;

        using (generator.StartAt(startPosition, GeneratorDirection.Forward, true))
        {
            for (int i = first; i <= last; i++)
            {
                // GenerateNext reuses a realized container when present; only new ones are
                // inserted and prepared.
                var child = generator.GenerateNext(out bool newlyCreated) as UIElement;

                if (child is not null)
                {
                    if (newlyCreated)
                    {
                        if (childIndex >= children.Count)
                            AddInternalChild(child);
                        else
                            InsertInternalChild(childIndex, child);
                        generator.PrepareItemContainer(child);
                    }
                    // Every item is measured at the fixed item size, not its desired size.
                    child.Measure(itemsize);
                }

                childIndex++;
            }
        }
    }

    #region ItemsControl events

    /// <summary>
    /// Called when the collection of items changes.  Control the elements to correspond to the items.
    /// </summary>
    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
    {
        // we only care about REMOVE, REPLACE, MOVE and RESET operations
        switch (args.Action)
        {
            case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
            case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
            case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                // Removal keeps internal children aligned with generator positions; Add needs
                // nothing because containers are created on the next measure.
                RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                break;
            case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:

                // After a reset the previous non-zero offsets are re-applied through the
                // ScrollViewer.
                if (ScrollOwner is not null)
                {
                    if (!DoubleExtensions.IsZero(mOffset.Y))
                        ScrollOwner.ScrollToVerticalOffset(mOffset.Y);
                    if (!DoubleExtensions.IsZero(mOffset.X))
                        ScrollOwner.ScrollToHorizontalOffset(mOffset.X);
                }
                break;
        }
        base.OnItemsChanged(sender, args);
    }

    /// <summary>
    /// Flexible arrange pass. This is where we determine the position and dimensions of each child.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        if (double.IsNaN(ItemExtent.Width) || double.IsNaN(ItemExtent.Height))
            return finalSize;
        var generator = ItemContainerGenerator;
        UpdateScrollInfo(finalSize);   // Not sure this is required
        for (int childIdx = 0; childIdx < InternalChildren.Count; childIdx++)
        {
            var child = InternalChildren[childIdx];
            // Map childIndex -> itemIndex
            int itemIdx = generator.IndexFromGeneratorPosition(new GeneratorPosition(childIdx, 0));
            ArrangeChild(itemIdx, child, finalSize);
        }
        return finalSize;
    }

    private void ArrangeChild(int idx, UIElement child, Size sizeFinal)
    {
        int perRow = ItemsPerRow(sizeFinal);
        int row = idx / perRow;
        int col = idx % perRow;
        // Positions use the slot size including margin, but the child gets only the item size,
        // leaving the margin as gap.
        child.Arrange(new Rect(col * ItemExtent.Width, row * ItemExtent.Height, ItemWidth, ItemHeight));
    }

    #endregion

    #region Scrolling-related code

    #region IScrollInfo property implementations

    /// <summary>
    /// Size of all items
    /// </summary>
    public double ExtentHeight => mExtent.Height;
    public double ExtentWidth  => mExtent.Width;

    /// <summary>
    /// Horizontal offset of top left corner of contents within. Used for decorating the scrollable viewport.
    /// </summary>
    public double HorizontalOffset => mOffset.X;

    /// <summary>
    /// Vertical offset of top left corner of contents within. Used for decorating the scrollable viewport.
    /// </summary>
    public double VerticalOffset => mOffset.Y;

    /// <summary>
    /// Size of the visible part of the scrollable panel - only the portion visible to the user.
    /// </summary>
    public double ViewportHeight => mViewport.Height;
    public double ViewportWidth  => mViewport.Width;

    public bool CanHorizontallyScroll { set; get; }
    public bool CanVerticallyScroll { set; get; }

    /// <summary>The <see cref="ScrollViewer" /> instance that is controlling the behaviour of the panel.</summary>
    public ScrollViewer? ScrollOwner { get; set; }

    /// <summary>
    /// Set during <see cref="Panel.MeasureOverride(Size)"/>. Stores the total number and dimensions of 
    /// the container items
    /// </summary>
    Size mExtent;

    /// <summary>
    /// Set during <see cref="Panel.MeasureOverride(Size)"/>. Stores the dimensions of the window that is visible
    /// </summary>
    Size mViewport;

    /// <summary>
    /// Scroll offset of the top left corner of the visible window within the contents.
    /// </summary>
    Point mOffset;


    #endregion

    #region Commands

    /// <summary>
    /// Line down.  Move one item lower.  Used by a Down key or clicking a down scroll arrow.
    /// </summary>
    public void LineDown()
    {
        // Line steps are half an item high; the extra 1 on the upward step keeps it from landing
        // back on the same clamped value.
        SetVerticalOffset(VerticalOffset + ItemHeight/2);
    }

    /// <summary>
    /// Line left.  Move one item apart.  Used by a Left key or clicking a left scroll arrow.  But WHY?
    /// There is no horizontal scrolling
    /// </summary>
    public void LineLeft()
    {
        SetHorizontalOffset(HorizontalOffset - ItemWidth/2 - 1);
    }

    /// <summary>
    /// Line right.  Move one item apart.  Used by a Right key or clicking a right scroll arrow.  But WHY?
    /// There is no horizontal scrolling
    /// </summary>
    public void LineRight()
    {
        SetHorizontalOffset(HorizontalOffset + ItemWidth/2);
    }

    /// <summary>
    /// Line Up.  Move one item higher.  Used by an Up key or clicking an up scroll arrow.
    /// </summary>
    public void LineUp()
    {
        SetVerticalOffset(VerticalOffset - ItemHeight/2 - 1);
    }

    public Rect MakeVisible(Visual visual, Rect rc)
    {
        if (rc.IsEmpty || visual is null || visual == this || !IsAncestorOf(visual))
            return Rect.Empty;
        // Converts the target rectangle into panel coordinates before comparing it with the
        // scrolled view.
        rc = visual.TransformToAncestor(this).TransformBounds(rc);
        Rect viewRect = new Rect(HorizontalOffset, VerticalOffset, ViewportWidth, ViewportHeight);

        viewRect.X = ComputeNewScrollOffset(viewRect.Left, viewRect.Right, rc.Left, rc.Right);
        viewRect.Y = ComputeNewScrollOffset(viewRect.Top, viewRect.Bottom, rc.Top, rc.Bottom);

        SetHorizontalOffset(viewRect.X);
        SetVerticalOffset(viewRect.Y);

        rc.X += viewRect.X;
        rc.Y += viewRect.X;

        rc.Intersect(viewRect);
        rc.X -= viewRect.X;
        rc.Y -= viewRect.Y;

        return rc;
    }

    /// <summary>
    /// Mouse wheel down event.  For a downwards flick on a mouse wheel.
    /// </summary>
    public void MouseWheelDown()
    {
        LineDown();
    }

    /// <summary>
    /// Mouse wheel left event.  Triggered by a leftwards twist on a mouse wheel
    /// or tilt on a mousewheel.
    /// </summary>
    public void MouseWheelLeft()
    {
        LineLeft();
    }

    /// <summary>
    /// Mouse wheel right event. Triggered by a rightwards twist on a mouse wheel
    /// or a rightwards tilt on a mousewheel
    /// </summary>
    public void MouseWheelRight()
    {
        LineRight();
    }

    /// <summary>
    /// Mouse wheel up event.  For an upwards flick on a mouse wheel.
    /// </summary>
    public void MouseWheelUp()
    {
        LineUp();
    }

    /// <summary>
    /// Jumps the control down at a 'page' interval, which means the control should step one onscreen at a time.
    /// However, the control takes over a row at a time.  Computes distance to move based on number of elements.
    /// </summary>
    public void PageDown()
    {
        SetVerticalOffset(VerticalOffset + mViewport.Height);
    }

    /// <summary>
    /// Jumps the control left at a 'page' interval, which means the control should step one onscreen at a time.
    /// </summary>
    public void PageLeft()
    {
        SetHorizontalOffset(HorizontalOffset - mViewport.Width);
    }

    /// <summary>
    /// Jumps the control right at a 'page' interval, which means the control should step one onscreen at a time.
    /// </summary>
    public void PageRight()
    {
        SetHorizontalOffset(HorizontalOffset + mViewport.Width);
    }

    /// <summary>
    /// Jumps the control up at a 'page' interval, which means the control should step one onscreen at a time
    /// However, the control takes over a row at a time.  Computes distance to move based on number of elements.
    /// </summary>
    public void PageUp()
    {
        SetVerticalOffset(VerticalOffset - mViewport.Height);
    }

    /// <summary>
    /// Scrolls the container horizontally to the requested offset.
    /// </summary>
    public void SetHorizontalOffset(double offset)
    {
        // Horizontal offset is clamped to 0 to extent minus viewport, and is 0 whenever everything
        // fits.
        if (offset < 0 || mViewport.Width >= mExtent.Width)
        {
            offset = 0;
        }
        else if (offset > mExtent.Width - mViewport.Width)
        {
            offset = mExtent.Width - mViewport.Width;
        }
        mOffset.X = offset;
        ScrollOwner?.InvalidateScrollInfo();
        mTranslate.X = -offset;
        // The render transform does the visual scrolling; remeasuring realizes the items that come
        // into view.
        InvalidateMeasure();
    }

    /// <summary>
    /// Scrolls the container vertically to the requested offset.
    /// </summary>
    public void SetVerticalOffset(double offset)
    {
        if (offset < 0 || mViewport.Height >= mExtent.Height)
        {
            offset = 0;
        }
        else if (offset >= mExtent.Height - mViewport.Height)
        {
            // At or past the bottom the offset goes half an item beyond extent minus viewport so
            // the last row is fully reachable.
            offset = mExtent.Height - mViewport.Height + ItemHeight/2;
        }
        // Skipping unchanged offsets avoids needless remeasures and scroll info updates.
        if (offset != mOffset.Y)
        {
            mOffset.Y = offset;
            ScrollOwner?.InvalidateScrollInfo();
            mTranslate.Y = -offset;
            InvalidateMeasure();
        }
    }

    #endregion

    #region Virtualization-related code

    /// <summary>
    /// Recalculate sizes and stuff
    /// </summary>
    private void UpdateScrollInfo(Size available)
    {
        var itemsHost = ItemsControl.GetItemsOwner(this);
        var nItems = itemsHost.Items.Count;
        var extent = ComputeExtent(available, nItems);
        // The ScrollViewer is told only when extent or viewport actually change.
        if (extent != mExtent)
        {
            mExtent = extent;
            ScrollOwner?.InvalidateScrollInfo();
        }
        if (available != mViewport)
        {
            mViewport = available;
            ScrollOwner?.InvalidateScrollInfo();
        }
    }

    /// <summary>
    /// Calculate the extent of the view based on availabel size and number of items
    /// The desired height is constant, the desired width is the width that's left unused by the items in a row
    /// </summary>
    private Size ComputeExtent(Size sizeAvailable, int nItems)
    {
        int itemsPerRow = ItemsPerRow(sizeAvailable);
        // Height counts rows rounded up; e.g. 10 items at 3 per row with 24 high slots gives 4
        // rows, 96.
        return new Size(itemsPerRow*ItemExtent.Width, ItemExtent.Height*Math.Ceiling((double)nItems/itemsPerRow));
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);

        // if my width or height changed...
        if (VerticalOffset > 0)
        {
            if (sizeInfo.WidthChanged || sizeInfo.HeightChanged)
            {
                // Scales the offset by the old to new width ratio: narrower panels have more rows,
                // so a roughly matching position keeps a similar place in the list.
                double verticalOffset = VerticalOffset * (sizeInfo.PreviousSize.Width / sizeInfo.NewSize.Width);
                SetVerticalOffset(verticalOffset);
            }
        }
    }

    /// <summary>
    /// Get range of children to put in view. Which 'children' may not actually exist yet since it serves to
    /// update the ItemsControl and tell it which data items should have live UI elements to display on them.
    /// Elements and indices are in terms of the total model, NOT the visible items.
    /// </summary>
    private void GetVisibleRange(out int first, out int last)
    {
        var itemsHost = ItemsControl.GetItemsOwner(this);
        int perRow = ItemsPerRow(mExtent);
        // One extra row above and below the view is realized as a buffer; e.g. offset 48, slot 24,
        // 3 per row gives first 3.
        first = Math.Max(0, ((int)(Math.Floor(mOffset.Y / ItemExtent.Height)-1)) * perRow);
        last = ((int)(Math.Ceiling((mOffset.Y + mViewport.Height) / ItemExtent.Height)+1)) * perRow;
        // Clamped to the last item; with no items last is -1 and the generation loop does not run.
        last = Math.Min(last, itemsHost.Items.Count-1);
    }

    /// <summary>
    /// How many items can be put in one line of the display.
    /// </summary>
    private int ItemsPerRow(Size available)
    {
        if (available.Width == double.PositiveInfinity)
            return InternalChildren.Count;

        // At least one per row even if the panel is narrower than one slot, so division by this
        // never fails.
        return Math.Max(1, (int)Math.Floor(available.Width / ItemExtent.Width));
    }

    #endregion


    private static double ComputeNewScrollOffset(double topView, double bottomView, double topChild,
        double bottomChild)
    {
        // Above and below mean the child sticks out on only that side; a child covering the whole
        // view needs no change.
        bool above = topChild < topView && bottomChild < bottomView;
        bool below = bottomChild > bottomView && topChild > topView;
        // A child larger than the view is aligned by its top when below, by its bottom when above.
        bool tooSmall = bottomChild - topChild > bottomView - topView;
        if (!above && !below)        // no change
        {
            return topView;
        }
        else if (above && !tooSmall || below && tooSmall)       // scroll up
        {
            return topChild;
        }
        else     // scroll down
        {
            return bottomChild - (bottomView - topView);
        }
    }

    #endregion

}
