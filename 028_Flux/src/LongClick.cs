/*
 * Tells a long press from a short click on an element. A left press captures the mouse and starts
 * a half-second timer. The long handler fires when the timer elapses or the pointer moves more
 * than mDragDist away; releasing first fires the short handler. StopTimer ends each gesture by
 * releasing capture and detaching the move, up and tick handlers. Unloaded and Loaded detach and
 * reattach the press handler.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Flux
{
	public class LongClick
	{
		private const double mDragDist = 10;
		private TimeSpan mDelay = TimeSpan.FromSeconds(.5);
		private DispatcherTimer mTimer;
		private Action<FrameworkElement> mLongHandler;
		private Action<FrameworkElement> mShortHandler;
		private FrameworkElement mOwner;
		private Point2 mptStart;
		/// <summary>
		/// When true, the short handler fires on press instead of on release, and the long handler
		/// can still follow it.
		/// </summary>
		private bool mClickOnMousedown;

		public LongClick(FrameworkElement owner,Action<FrameworkElement> longClick,Action<FrameworkElement> shortClick
			,bool immediateClick = false)
		{
			mOwner = owner;
			mLongHandler = longClick;
			mShortHandler = shortClick;
			mOwner.MouseLeftButtonDown += OnMouseDown;
			mOwner.Unloaded += OnUnloaded;
			mClickOnMousedown = immediateClick;
		}
		private void StopTimer()
		{
			// A non-null mTimer marks a gesture in progress, so a second call after the gesture
			// has ended does nothing.
			if (mTimer != null)
			{
				Mouse.Capture(null);
				mOwner.MouseMove -= OnMouseMove;
				mOwner.MouseLeftButtonUp -= OnMouseUp;
				mTimer.Tick -= OnTimer;
				mTimer.Stop();
				mTimer = null;
			}
		}
		/// <summary>
		/// This runs only if neither the timer nor movement has ended the gesture, because both of
		/// those detach this handler first.
		/// </summary>
		private void OnMouseUp(object sender, MouseButtonEventArgs e)
		{
			StopTimer();
			if (!mClickOnMousedown)
				mShortHandler?.Invoke(mOwner);
		}
		private void OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (mClickOnMousedown)
				mShortHandler?.Invoke(mOwner);
			// If capture fails, nothing is tracked and no later handler runs for this press.
			if (Mouse.Capture(mOwner,CaptureMode.SubTree))
			{
				mptStart = e.GetPosition(mOwner).ToPoint2();
				mTimer = new DispatcherTimer(){Interval=mDelay, IsEnabled=true};
				mTimer.Tick += OnTimer;
				mOwner.MouseLeftButtonUp += OnMouseUp;
				mOwner.MouseMove += OnMouseMove;
			}
		}
		private void OnMouseMove(object sender, MouseEventArgs e)
		{
			// Moving beyond the drag distance counts as a long click, not as a cancel.
			if (e.GetPosition(mOwner).ToPoint2().DistTo(mptStart) > mDragDist)
			{
				StopTimer();
				mLongHandler?.Invoke(mOwner);
			}
		}
		private void OnTimer(object sender, EventArgs e)
		{
			StopTimer();
			mLongHandler?.Invoke(mOwner);
		}
		private void OnUnloaded(object sender, RoutedEventArgs e)
		{
			// All handlers are detached here, and Loaded re-attaches them.
			StopTimer();
			mOwner.MouseLeftButtonDown -= OnMouseDown;
			mOwner.Unloaded -= OnUnloaded;
			mOwner.Loaded += OnLoaded;
		}
		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			mOwner.Loaded -= OnLoaded;
			mOwner.MouseLeftButtonDown += OnMouseDown;
			mOwner.Unloaded += OnUnloaded;
		}
	}
}
