/*
 * Draws a job's parts as a stack of up to twelve cards fanned toward the bottom right, with
 * thumbnail and label on the front two, and lets the mouse wheel or the job's selection rotate
 * which part is in front. Handlers set mnScroll (rotation) and mnAnimate (direction), then call
 * InvalidateVisual; OnRender slides the cards one slot and clears mnAnimate. Notify, run after
 * hover or scroll, highlights the front part and overlays its status on the front card for a
 * while.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Dradetor;

internal class JobIcon : Canvas
{
	private static readonly Duration sAnimationDuration;

	/// <summary>
	/// Front card bounds from the last render; Notify places the status overlay at its top-left.
	/// </summary>
	private Rect mTopRect;

	/// <summary>
	/// Direction of the pending slide: 1 after a forward step, -1 after a backward one, 0 for a
	/// static redraw.
	/// </summary>
	private int mnAnimate;

	/// <summary>
	/// Front card's thumbnail from the last render, so the card leaving the front keeps its picture
	/// while it collapses.
	/// </summary>
	private BitmapSource mLastImg;

	private int mnScroll;

	private readonly JobVM mJob;

	private readonly HashSet<PartVM> mWatchList = new HashSet<PartVM>();

	/// <summary>
	/// Parts of the job item; Notify indexes mJob.Parts with the same front index, so both lists
	/// must line up position for position.
	/// </summary>
	private readonly IList<JobItem> mParts;

	private static readonly Brush mBrush;

	private static readonly Pen mPen;

	private const double RectWidth = 120.0;

	private const double RectHeight = 120.0;

	public JobIcon(JobVM job)
	{
		mJob = job;
		mParts = job.Item.Items;
		base.Width = 150.0;
		base.Height = 150.0;
		base.Background = Brushes.Transparent;
		base.Loaded += delegate
		{
			mJob.PropertyChanged += OnJobPartSelected;
		};
		base.Unloaded += delegate
		{
			mJob.PropertyChanged -= OnJobPartSelected;
			mWatchList.ForEach(delegate(PartVM x)
			{
				x.PropertyChanged -= OnPartUpdate;
			});
		};
	}

	protected override void OnRender(DrawingContext dc)
	{
		base.OnRender(dc);
		mWatchList.ForEach(delegate(PartVM x)
		{
			x.PropertyChanged -= OnPartUpdate;
		});
		double stepX = 25.0;
		double stepY = 25.0;
		int layers = Math.Min(12, mParts.Count);
		if (layers != 0)
		{
			int backIndexBase = mParts.Count + layers - 1;
			// Integer division: 5 layers give a step of 10 and 12 layers give 4, so deeper stacks
			// fan out in smaller steps.
			stepX = (stepY = 50 / layers);
			// Cards up to lastPlainLayer stay blank; only the front two get a thumbnail and label.
			int lastPlainLayer = layers - 3;
			int frontLayer = layers - 1;
			BitmapSource bitmapSource = null;
			Transform transform = null;
			for (int i = 0; i < layers; i++)
			{
				// Offset grows with the square of the layer: with 5 layers, layer 4 has depth 1.6,
				// so it sits at (16, 16) and is 136 wide; rect2 is the slot one step along in the
				// slide direction.
				double depth = (double)i * (double)i * 0.5 / layers;
				Rect rect = new Rect(depth * stepX, depth * stepY, RectWidth + depth * stepX, RectHeight + depth * stepY);
				depth = (double)(i + mnAnimate) * (double)(i + mnAnimate) * 0.5 / layers;
				Rect rect2 = new Rect(depth * stepX, depth * stepY, RectWidth + depth * stepX, RectHeight + depth * stepY);
				// Index of the part drawn at layer i, counted from the back so the front layer
				// shows part (Count - mnScroll) % Count; adding layers - 1 keeps the value non-negative.
				// With 5 parts and mnScroll 0, the front layer (i 4) gives (8 - 4) % 5 = 4.
				int partIndex = (backIndexBase - (i + mnScroll)) % mParts.Count;
				transform = null;
				// Every card except the back one starts halfway toward its neighbouring slot and
				// slides into place; FillBehavior.Stop leaves it at its drawn position afterwards.
				if (i > 0 && mnAnimate != 0)
				{
					Point bottomRight = rect.BottomRight;
					Point bottomRight2 = rect2.BottomRight;
					transform = new TranslateTransform();
					dc.PushTransform(transform);
					transform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation((bottomRight2.X - bottomRight.X) / 2.0, 0.0, sAnimationDuration, FillBehavior.Stop));
					transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation((bottomRight2.Y - bottomRight.Y) / 2.0, 0.0, sAnimationDuration, FillBehavior.Stop));
				}
				// On a forward step the front card is drawn by AnimateLastPart, growing up from
				// the bottom edge, and rendering ends there.
				if (i > 0 && i == frontLayer && mnAnimate == 1)
				{
					dc.Pop();
					AnimateLastPart(dc, rect, partIndex, sAnimationDuration);
					return;
				}
				dc.DrawRectangle(mBrush, mPen, rect);
				if (i > lastPlainLayer)
				{
					bitmapSource = GetImage(mParts[partIndex].PartID, mParts[partIndex].PartRevision);
					if (bitmapSource != null)
					{
						Rect imageRect = GetImageRect(bitmapSource, rect);
						dc.DrawImage(bitmapSource, imageRect);
					}
					DrawPartNumber(dc, rect, partIndex);
				}
				if (transform != null)
				{
					dc.Pop();
				}
				if (i == frontLayer)
				{
					mTopRect = rect;
					// On a backward step the old front card is drawn over the new one, collapsing
					// toward the bottom edge.
					if (i > 0 && mnAnimate < 0)
					{
						AnimateLastPart(dc, rect, partIndex, sAnimationDuration);
					}
				}
			}
			// Clearing mnAnimate keeps later redraws static until a scroll or selection sets it
			// again.
			mnAnimate = 0;
			mLastImg = bitmapSource;
		}
	}

	private Rect GetImageRect(BitmapSource img, Rect rc)
	{
		// Fits the pixel size to 10 units less than the card width via Geo.Clamp and centres it on
		// the card.
		Size2 size = new Size2(img.PixelWidth, img.PixelHeight);
		size = Geo.Clamp(size, rc.Width - 10.0, true);
		Point point = DwgUtils.Center(rc);
		return new Rect(point.X - (double)size.X / 2.0, point.Y - (double)size.Y / 2.0, size.X, size.Y);
	}

	/// <summary>
	/// For mnAnimate 1 the rectangle grows from zero height at rc's bottom up to rc while the newly
	/// loaded image grows with it; otherwise rc collapses to its bottom edge and mLastImg shrinks
	/// along.
	/// </summary>
	private void AnimateLastPart(DrawingContext dc, Rect rc, int idx, Duration tm)
	{
		BitmapSource bitmapSource = mLastImg;
		mTopRect = rc;
		Rect rect = new Rect(rc.Left, rc.Bottom, rc.Width, 0.0);
		JobItem jobItem = mParts[idx];
		if (mnAnimate == 1)
		{
			rect = rc;
			rc = new Rect(rc.Left, rc.Bottom, rc.Width, 0.0);
			bitmapSource = (mLastImg = GetImage(jobItem.PartID, jobItem.PartRevision));
		}
		AnimationClock animationClock = new RectAnimation(rect, tm, FillBehavior.HoldEnd).CreateClock();
		dc.DrawRectangle(mBrush, mPen, rc, animationClock);
		if (bitmapSource != null)
		{
			Rect imageRect = GetImageRect(bitmapSource, (mnAnimate == 1) ? rect : rc);
			if (mnAnimate == 1)
			{
				animationClock = new RectAnimation(imageRect, tm, FillBehavior.HoldEnd).CreateClock();
				dc.DrawImage(bitmapSource, rc, animationClock);
			}
			else
			{
				dc.DrawImage(bitmapSource, imageRect, animationClock);
			}
		}
		DrawPartNumber(dc, rc, idx);
	}

	private void DrawPartNumber(DrawingContext dc, Rect rc, int n)
	{
		JobItem jobItem = mParts[n];
		FormattedText formattedText = UI.MakeFormattedText(jobItem.PartName + " : " + jobItem.Qty.ToString(), Theme.EFont.Small, null, 0.0);
		// Labels wider than the 120-unit card fall back to the name shortened by Limit(16, true)
		// plus an ellipsis.
		if (formattedText.Width > RectWidth)
		{
			formattedText = UI.MakeFormattedText(jobItem.PartName.Limit(16, true) + "... : " + jobItem.Qty.ToString(), Theme.EFont.Small, null, 0.0);
		}
		Point topLeft = rc.BottomRight;
		// The label sits 2 units in from the card's bottom-right corner, over a priority-coloured
		// patch unless the priority maps to Transparent.
		topLeft.Offset(0.0 - formattedText.Width - 2.0, 0.0 - formattedText.Height - 2.0);
		if (jobItem != null)
		{
			Color32 color = jobItem.Priority.ToColor();
			if (color != Color32.Transparent)
			{
				Rect rc2 = new Rect(topLeft, rc.BottomRight);
				rc2.Offset(-1.0, -1.0);
				dc.DrawRectangle(color.ToBrush(true), null, rc2);
			}
		}
		dc.DrawText(formattedText, topLeft);
	}

	public BitmapSource GetImage(Id docid, short revision)
	{
		byte[] array = null;
		// Up to ten tries, sleeping 50 ms after each exception; a blank result or ten failures
		// give PartTile.MissingImage.
		for (int i = 0; i < 10; i++)
		{
			try
			{
				ulong tm = 0uL;
				array = Local.GetDocThumbnail(docid, revision, ref tm)?.Item2;
				if (array.IsBlank())
				{
					return PartTile.MissingImage;
				}
			}
			catch
			{
				Thread.Sleep(50);
				continue;
			}
			break;
		}
		if (array == null)
		{
			return PartTile.MissingImage;
		}
		return UI.LoadBitmapFromStream(new MemoryStream(array), false);
	}

	protected override void OnMouseEnter(MouseEventArgs e)
	{
		base.OnMouseEnter(e);
		PX.After(Notify);
	}

	protected override void OnMouseLeave(MouseEventArgs e)
	{
		base.OnMouseLeave(e);
		base.Children.Clear();
	}

	protected override void OnMouseWheel(MouseWheelEventArgs e)
	{
		base.OnMouseWheel(e);
		if (mParts.Count == 0)
		{
			return;
		}
		// Wheel up advances one part and wheel down goes back one; the same sign sets the slide
		// direction.
		int step = ((e.Delta > 0) ? 1 : (-1));
		mnScroll += step;
		// Keeps mnScroll in 0..Count-1 when the wheel moves it below zero.
		mnScroll = (mnScroll + mParts.Count) % mParts.Count;
		mnAnimate = step;
		InvalidateVisual();
		e.Handled = true;
		PX.After(Notify);
	}

	private void OnJobPartSelected(object sender, PropertyChangedEventArgs e)
	{
		if (!(e.PropertyName == "Selection") || !(mJob.Selection is PartVM pv))
		{
			return;
		}
		int index = mParts.IndexOf((JobItem x) => x.ID.Equals(pv.JobItemID));
		if (index >= 0)
		{
			// Turns the selected part index back into the mnScroll value that brings it to the front:
			// index 2 of 5 gives mnScroll 3.
			int targetScroll = (mParts.Count - index) % mParts.Count;
			if (mnScroll != targetScroll)
			{
				int frontIndex = (mParts.Count - mnScroll) % mParts.Count;
				// Slides backward when the selected part comes after the current front part in the
				// list, forward otherwise.
				mnAnimate = ((index > frontIndex) ? (-1) : 1);
				mnScroll = targetScroll;
				InvalidateVisual();
			}
		}
	}

	private void Notify()
	{
		if (mParts.Count == 0)
		{
			return;
		}
		int frontIndex = (mParts.Count - mnScroll) % mParts.Count;
		PartVM pv = mJob.Parts[frontIndex];
		mJob.Highlight(pv);
		((Canvas)this).Children.Clear();
		WPFExtensions.Add((Canvas)this, (UIElement)UI.MakeStatusQ(pv), mTopRect.Left + 3.0, mTopRect.Top + 2.0);
		PX.After(3000, ClearAll);
	}

	private void ClearAll()
	{
		// Re-checks every 3000 while the pointer is over the icon, so the overlay stays until the
		// mouse has left.
		if (base.Children.Count != 0)
		{
			if (base.IsMouseOver)
			{
				PX.After(3000, ClearAll);
			}
			else
			{
				base.Children.Clear();
			}
		}
	}

	private void OnPartUpdate(object sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == "Item")
		{
			InvalidateVisual();
		}
	}

	static JobIcon()
	{
		sAnimationDuration = new Duration(TimeSpan.FromMilliseconds(250.0));
		mBrush = new SolidColorBrush(Color.FromArgb(220, 200, 200, 200));
		mBrush.Freeze();
		mPen = new Pen(PX.Gray(80).ToBrush(true), 0.5);
		mPen.Freeze();
	}
}
