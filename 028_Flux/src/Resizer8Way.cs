/*
 * Lets a window be moved or resized from any edge or corner with the mouse. While not captured,
 * each mouse move sorts the pointer into a 3x3 grid stored in mnCode and sets the matching cursor.
 * A left press then either drags the whole window (code 11) or captures the mouse and records the
 * start point and bounds. Captured moves add the offset from that start to the recorded bounds.
 * WindowPosMemo keeps each keyed window's position relative to BA.MainWin in static dictionaries
 * and restores it when a window with the same key is created.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace Flux
{
	public class Resizer8Way
	{
		private bool miCaptured;
		private Window mWin;
		private Point mAnchor;
		private double mLeft, mTop, mRight, mBottom;
		private const double Margin = 8;

		public Resizer8Way(Window w)
		{
			(mWin = w).MouseMove += OnMouseMove;
			w.MouseDown += OnMouseDown;
			w.MouseUp += OnMouseUp;
		}
		private void OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton != MouseButton.Left)
				return;

			// mnCode comes from the last uncaptured move, so a press acts on the zone the cursor
			// last showed.
			switch (mnCode)
			{
			case 11:
				if (e.MouseDevice != null && e.MouseDevice.LeftButton == MouseButtonState.Pressed)
					mWin.SafeDragMove();
				break;
			default:	// Resize from the 8 ways
				// Bounds are taken once at the press, and each move applies the total offset to
				// them, so rounding does not accumulate from move to move.
				mAnchor = BA.GetMousePos(BA.MainWin);
				mRight = (mLeft = mWin.Left) + mWin.ActualWidth;
				mBottom = (mTop = mWin.Top) + mWin.ActualHeight;
				miCaptured = true;
				mWin.CaptureMouse();
				break;
			}
			e.Handled = true;
		}
		private void OnMouseUp(object sender, MouseButtonEventArgs e)
		{
			if (miCaptured)
			{
				Mouse.Capture(null);
				miCaptured = false;
			}
		}
		private void OnMouseMove(object sender, MouseEventArgs e)
		{
			// If capture is lost without a mouse up, IsMouseCaptured turns false and moves fall
			// back to cursor tracking.
			if (mWin.IsMouseCaptured && miCaptured)
			{
				// Safety to prevent capturing beyond window
				if (e.MouseDevice != null && e.MouseDevice.LeftButton != MouseButtonState.Pressed)
				{
					Mouse.Capture(null);	// if alt+tab, then back in,
					miCaptured = false;
					return;
				}

				// Perform the resizing
				double left = mLeft, top = mTop, right = mRight, bottom = mBottom;
				var vDelta = BA.GetMousePos(BA.MainWin) - mAnchor;
				if (DoubleExtensions.IsZero(vDelta.X) && DoubleExtensions.IsZero(vDelta.Y))
					return;

				// Example: code 02 is the top-right corner, so y code 0 moves the top and x code 2
				// moves the right edge. Code 1 leaves that axis unchanged.
				switch (mnCode/10)	// y code
				{
				case 0: top += vDelta.Y; break;
				case 2: bottom += vDelta.Y; break;
				}
				switch (mnCode%10)	// x code
				{
				case 0: left += vDelta.X; break;
				case 2: right += vDelta.X; break;
				}

				// max/minsizeto content won't update actual width/height unless we do this.
				mWin.Left = left;
				mWin.Top = top;
				mWin.Width = Math.Max(right-left,1);
				mWin.Height = Math.Max(bottom-top,1);
			}
			else
			{
				// Mouse isn't down yet, set the cursor shape based on position
				var pt = e.GetPosition(mWin);
				// A pointer within Margin of an edge gets 0 or 2 and anything else gets 1; e.g. X
				// 3 gives 0.
				int x=1; if (pt.X<Margin) x = 0; else if (pt.X>mWin.ActualWidth-Margin) x = 2;
				int y=1; if (pt.Y<Margin) y = 0; else if (pt.Y>mWin.ActualHeight-Margin) y = 2;
				// Any axis the window sizes to content is forced to 1, so it is never offered for
				// resizing.
				switch (mWin.SizeToContent)
				{
				case SizeToContent.Width: x=1; break;
				case SizeToContent.Height: y=1; break;
				case SizeToContent.WidthAndHeight: x=y=1; break;
				}
				// Example: y 2 and x 0 give 20, the bottom-left corner, which gets the NE-SW
				// cursor. Code 11, the interior, keeps the arrow.
				mWin.Cursor =  (mnCode=y*10+x) switch
				{
					(0) or (22) => Cursors.SizeNWSE,
					(2) or (20) => Cursors.SizeNESW,
					(1) or (21) => Cursors.SizeNS,
					(10) or (12) => Cursors.SizeWE,
					_ => Cursors.Arrow
				};
			}
		}
		/// <summary>
		/// This starts at 11, so a press before any move drags the window.
		/// </summary>
		private int mnCode = 11;			// = y*10 + x code (0 = left/top, 1=center, 2=right/bot)
	}
	/// <summary>
	/// Window Position Memorizer
	/// Whenever you create a window with this, it restores the last position the window had.
	/// </summary>
	[PStatic]
	public class WindowPosMemo
	{
		public WindowPosMemo(Window win, string key, bool iSizeToo)
		{
			PStaticAttribute.AddAssembly(GetType().Assembly);
			mWindow = win;
			mKey = key;
			if (sRects.TryGetValue(key, out var rcMemo))
			{
				if (iSizeToo)
				{
					mWindow.Width = rcMemo.Width;
					mWindow.Height = rcMemo.Height;
				}
				double dx = mWindow.ActualWidth, dy = mWindow.ActualHeight;
				if (dx <= 0) dx = rcMemo.Width;
				if (dy <= 0) dy = rcMemo.Height;
				// ActualWidth is zero before layout, so the saved size is used instead, or 200 if
				// that is not positive either.
				if (dx <= 0) dx = 200;
				if (dy <= 0) dy = 200;
				// Saved offsets are clamped so the window fits within BA.MainWin's size; e.g. XMin
				// 900 with dx 300 and a width of 1000 becomes 700.
				mWindow.Left = (rcMemo.XMin.Clamp(0,BA.MainWin.Width-dx)) + BA.MainWin.Left;
				mWindow.Top = (rcMemo.YMin.Clamp(0,BA.MainWin.Height-dy)) + BA.MainWin.Top;
				mWindow.WindowState = sMaximized[key] ? WindowState.Maximized : WindowState.Normal;
			}
			mWindow.SizeChanged += (s,e)=>Update();
			mWindow.LocationChanged += (s,e)=>Update();
		}
		private void Update()
		{
			// this is where we are always keeping track of where the window is.
			if (mWindow.WindowState == WindowState.Normal)
			{
				double xSub = mWindow.Left - BA.MainWin.Left;
				double ySub = mWindow.Top - BA.MainWin.Top;
				sRects[mKey] = new(xSub, ySub, xSub + mWindow.ActualWidth, ySub + mWindow.ActualHeight);
			}
			if (mWindow.WindowState != WindowState.Minimized)
				sMaximized[mKey] = mWindow.WindowState == WindowState.Maximized;
		}

		/// <summary>
		/// Both dictionaries are static and keyed by the caller's key, so windows sharing a key
		/// share one remembered position.
		/// </summary>
		[PStatic] static Dictionary<string,Bound2> sRects = new Dictionary<string,Bound2>();
		[PStatic] static Dictionary<string,bool> sMaximized = new Dictionary<string,bool>();
		private readonly Window mWindow;
		private readonly string mKey;
	}
}
