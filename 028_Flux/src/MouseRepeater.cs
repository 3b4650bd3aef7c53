/*
 * Repeats an action while the left button is held on an element. A press that captures the mouse
 * creates a Repeater, whose timer first calls the action after 250 ms and then ever faster.
 * Release, lost capture or unload calls StopRepeating, which disposes the Repeater and detaches
 * the handlers.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Flux
{
	public class MouseRepeater
	{
		public MouseRepeater(FrameworkElement elem, Action act)
		{
			(mElem = elem).MouseLeftButtonDown += OnButtonDown;
			mAction = act;
		}
		private void OnButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (mElem.CaptureMouse())
			{
				mElem.MouseLeftButtonUp += OnButtonUp;
				mElem.LostMouseCapture += OnLostMouseCapture;
				mElem.Unloaded += OnUnloaded;
				mRepeater = new(mAction);
			}
		}
		private void OnUnloaded(object sender, RoutedEventArgs e)
		{
			StopRepeating();
		}
		private void OnLostMouseCapture(object sender, MouseEventArgs e)
		{
			StopRepeating();
		}
		private void OnButtonUp(object sender, MouseButtonEventArgs e)
		{
			StopRepeating();
		}
		private void StopRepeating()
		{
			mRepeater.Dispose();
			mRepeater = null;
			// Handlers come off before ReleaseMouseCapture, because releasing raises
			// LostMouseCapture, which would otherwise call StopRepeating again on a null
			// mRepeater.
			mElem.MouseLeftButtonUp -= OnButtonUp;
			mElem.LostMouseCapture -= OnLostMouseCapture;
			mElem.Unloaded -= OnUnloaded;
			mElem.ReleaseMouseCapture();
		}

		private readonly FrameworkElement mElem;
		private readonly Action mAction;
		private Repeater mRepeater;
	}
	internal class Repeater : IDisposable
	{
		public Repeater(Action act)
		{
			mAction = act;
			mTimer.Interval = TimeSpan.FromMilliseconds(msDelay);
			mTimer.Tick += OnTick;
		}
		public void Dispose()
		{
			mTimer.IsEnabled = false;
			mTimer.Tick -= OnTick;
		}
		private void OnTick(object sender, EventArgs e)
		{
			mAction();
			// The delay drops by 20 ms per tick and then holds: 250, 230, ..., 30, 10, 10.
			if (msDelay > 20)
				msDelay -= 20;
			mTimer.Interval = TimeSpan.FromMilliseconds(msDelay);
		}

		private readonly Action mAction;
		/// <summary>
		/// The timer is enabled at creation, and the constructor's 250 ms Interval sets the first
		/// wait.
		/// </summary>
		private DispatcherTimer mTimer = new(){IsEnabled=true};
		private int msDelay = 250;
	}
}
