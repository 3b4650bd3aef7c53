using Flux.Win32;
using Vector3 = Flux.Vector3;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Windows;

namespace Flux;
public static class GLMouse
{
	public static Point2 DownPos { get; private set; }

	private static EMouse mEvent;
	public static EMouse Event
	{
		get => mEvent;
		private set
		{
			mEvent = value;
		}
	}

	/// <summary>
	/// Dragging means some handler registered with an auto-release flag; those are all removed on
	/// mouse up.
	/// </summary>
	public static bool IsDragging => mTracks.Any(a => (a.Mask & (EMouse.AutoRelease | EMouse.AutoReleaseM)) != 0);

	private static Point2 mLastPos;
	private static Point2 mPos;
	private static Point2 mPos2D;

	private static IntPtr mHandle;

	public static Point2 LastPos => mLastPos;

	public static Point2 Pos
	{
		get => mPos;
		private set { mLastPos = mPos; mPos = value; }
	}
	public static NPoint2 PosPixel => new((int)mPos.X, (int)mPos.Y);

	public static Point2 Pos2D
	{
		get
		{
			if (BA.Testing)
			{
				// During testing we just return the last value that was set, because we can query that
				// based on where a behavior starts.
				return mPos2D;
			}
			else
			{
				return Lux.PixelToWorld(Pos);
			}
		}
		set { mPos2D = value; }
	}
	public static bool Handled;
	private static int FireIndex;

	private static DispatcherTimer mTimer;
	private static EMouse mClickEvent;
	private static EMouse mDragEvent;
	public static int WheelDelta { get; private set; }

	private struct TrackData
	{
		public Action<EMouse> Handler;
		public EMouse Mask;
	}

	private static List<TrackData> mTracks = [];
	private static UserControl mPanel;

	public static void Register(Action<EMouse> act, EMouse filter)
	{
		var t = new TrackData() { Handler = act, Mask = filter };
		mTracks.Add(t);
	}

	internal static void SetPanel(UserControl panel)
	{
		if (mPanel != null)
		{
			mPanel.MouseUp -= OnMouseUp;
			mPanel.MouseMove -= OnMouseMove;
			mPanel.MouseDown -= OnMouseDown;
			mPanel.MouseDoubleClick -= OnMouseDoubleClick;
			mPanel.MouseCaptureChanged -= OnLostCapture;
			MouseHook.MouseWheel -= OnMouseWheel;
		}
		mPanel = panel;
		mHandle = panel.Handle;

		mPanel.MouseUp += OnMouseUp;
		mPanel.MouseMove += OnMouseMove;
		mPanel.MouseDown += OnMouseDown;
		mPanel.MouseDoubleClick += OnMouseDoubleClick;
		mPanel.MouseCaptureChanged += OnLostCapture;

		MouseHook.MouseWheel += OnMouseWheel;

		if (mTimer == null)
		{
			mTimer = BA.MakeTimer(300);
			mTimer.Tick += OnTimerTick;
		}
	}
	public static void Unregister(Action<EMouse> act)
	{
		// Do search backwards, so the last registered item is the first unregistered
		for (int i = mTracks.Count - 1; i >= 0; i--)
		{
			if (mTracks[i].Handler == act)
			{
				mTracks.RemoveAt(i);
				// Keeps Fire's backward walk aligned when a handler unregisters itself or an
				// earlier entry during dispatch.
				if (i < FireIndex) FireIndex--;
				return;
			}
		}
	}

	private static void Fire()
	{
		// Handlers run newest first; one that sets Handled stops later ones from seeing the event.
		FireIndex = mTracks.Count - 1;
		while (FireIndex >= 0)
		{
			// Guards against handlers removing several entries during dispatch, leaving the index
			// past the end.
			if (FireIndex < mTracks.Count)
			{
				var t = mTracks[FireIndex];
				if ((t.Mask & Event) != 0)
				{
					Handled = false;

					t.Handler(Event);
					if (Handled)
						break;
				}
			}

			FireIndex--;
		}
	}

	private static void OnLostCapture(object sender, EventArgs e)
	{
		// This happens when you let go of the left button, but left some other button down
		OnMouseUp(sender, null);
	}
	public static void OnMouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
	{
		Pos = new Point2(e.X, e.Y);
		if (e.Button == MouseButtons.Middle)
		{
			Event = EMouse.MDblClick;
			Fire();
		}
	}
	private static void OnMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
	{
		Pos = DownPos = new Point2(e.X, e.Y);
		// Only the left button produces click and drag events; right and middle leave them zero.
		mDragEvent = mClickEvent = 0;

		switch (e.Button)
		{
			case MouseButtons.Right: { Event = EMouse.RDown; break; }
			case MouseButtons.Middle: { Event = EMouse.MDown; break; }
			default:
				{
					Event = EMouse.LDown;
					mClickEvent = EMouse.LClick;
					mDragEvent = EMouse.LDrag;
					break;
				}
		}

		Fire();

		// The 300 ms timer separates a click (up before it ticks) from a drag (tick or move
		// first).
		mTimer.Start();
	}

	private static void OnMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
	{
		// If we wanted to be fancy, we could remove all handlers
		// and ignore any mouse event except for Up.
		// But we are lazy programmers and take the easy route:

		// 2023-10-20: Left up blocks daylight line drawing!
		// - because the MouseUp handler is removed
		// - Why is this function OnMouseMove() in Behaviors fired?
		//   - because the button is not up
		//   - I think it should check for the LDown too
		// 2023-10-20: No Release=false leads to double triggering in SetHeight. Use Unregister then
		if ((Control.MouseButtons & MouseButtons.Left) == 0)
		{
            // A left-release handler sees an Up as soon as a move finds the left button no longer
            // pressed, in case the real up was missed.
            if (mTracks.Any(a => (a.Mask & EMouse.AutoRelease) != 0))
            {
                OnMouseUp(sender, e);
                return;
            }
        }
		if ((Control.MouseButtons & MouseButtons.Middle) == 0)
		{
			if (mTracks.Any(a => (a.Mask & EMouse.AutoReleaseM) != 0))
			{
				OnMouseUp(sender, e);
				return;
			}
		}

		Pos = new Point2(e.X, e.Y); // Pos is not up to date when mouse.up is called

		// Moving more than 25 pixels from the down point before the timer fires turns the press
		// into a drag at once.
		if (Pos.DistTo(DownPos) > 25d && mTimer.IsEnabled)
		{
			mTimer.Stop();
			Event = 0;
			if (!IsDragging)
			{
				Event = mDragEvent;
			}
        }
        else
		{
			Event = EMouse.Move;
		}

		Fire();
	}

	private static void OnMouseWheel(MouseHook.MouseHookArgs obj)
	{
		// Only fire for this specific instance

		var pos = new SafeNativeMethods.POINT();

		SafeNativeMethods.GetCursorPos(ref pos);
		// The hook sees every wheel event on the screen; only those over this panel's window go
		// on.
		if (SafeNativeMethods.WindowFromPoint(pos) != mHandle) return;

		Pos = new Point2(obj.Point.X, obj.Point.Y);

		var m1 = LuxPanel.It;
		if (m1 != null)
		{
			var pt = m1.PointToScreen(new System.Windows.Point(0, 0));
			var pt2 = m1.PointToScreen(new System.Windows.Point(m1.ActualWidth, m1.ActualHeight));

			// Screen coordinates from the hook are made relative to the panel's top-left corner.
			if (new Bound2(pt.X, pt.Y, pt2.X, pt2.Y).Contains(new Point2(obj.Point.X, obj.Point.Y)) == false) return;
			// Absolute mouse wheel coordinates from MouseHook. Relative to the screen, I think
			// Compensate for where the Lux window is, so we are in windows Form coordinates

			Pos = new Point2(Pos.X - pt.X, Pos.Y - pt.Y);
		}
		else
		{
			// In test window
			Pos = Pos.Move(-BA.RCMain.XMin * BA.DPIScale, -BA.RCMain.YMin * BA.DPIScale);
		}
        Event = EMouse.Wheel;
		// The reverse setting flips the sign for every handler.
		WheelDelta = obj.Delta * (BA.ReverseMouseWheel ? -1 : 1);
		Fire();
	}

	private static void OnMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
	{
		if (e != null) Pos = new Point2(e.X, e.Y);
		Event = EMouse.Up;
		// Up handlers run before auto-release entries are removed, so they still get the Up event.
		Fire();

		// Remove the Release=true entries
		for (int i = mTracks.Count - 1; i >= 0; i--)
		{
			if ((mTracks[i].Mask & (EMouse.AutoRelease | EMouse.AutoReleaseM)) != 0)
			{
				mTracks.RemoveAt(i);
			}
		}

		// Still waiting for this thing to become a click. If so its a click
		if (mTimer.IsEnabled)
		{
			mTimer.Stop();
			// The timer still running means no drag began, so the release is reported as a click.
			Event = mClickEvent;
			Fire();
		}
	}

	private static void OnTimerTick(object sender, EventArgs e)
	{
		mTimer.Stop();
		// When a drag handler is already registered, the tick fires nothing.
		if (!IsDragging)
		{
			Event = mDragEvent;
			Fire();
		}
	}
}
