using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace Flux.Win32
{
	/// <summary>
	/// Thread-local mouse hook: every call into MouseCallback runs on the thread that called Init,
	/// and all state below is static and shared by that one hook.
	/// </summary>
	public class MouseHook : Hook
	{
		private static bool mInited;
		/// <summary>
		/// Constant for windows mouse hook
		/// </summary>
		private const int WH_MOUSE = 7;
		/// <summary>
		/// Holds the hook handle together with the delegate so neither is released while the hook
		/// is installed.
		/// </summary>
		private static Hook.HookResult mHandle;

		/// <summary>
		/// Hook for the mouse class
		/// </summary>
		private static HookProcedure mAppHookProc;
		/// <summary>
		/// Old mouse position
		/// </summary>
		private static Point mptOld;
		/// <summary>
		/// Mouse buttons which have been set down
		/// </summary>
		private static EMouseButton mDoubleDown;
		/// <summary>
		/// Bit sets of buttons whose down event was seen and whose up event is still pending;
		/// singles and doubles are tracked apart so a release can tell a click from the end of a
		/// double-click.
		/// </summary>
		private static EMouseButton mSingleDown;

		/// <summary>
		/// Enumeration of available mouse buttons
		/// </summary>
		public enum EMouseButton
		{
			/// <summary>
			/// Used as bit flags in mSingleDown and mDoubleDown, but Middle (3) equals Left |
			/// Right, so a middle press sets and tests both of those bits as well.
			/// </summary>
			None = 0, Left = 1, Right = 2, Middle = 3
		}

		/// <summary>
		/// Installs the hook once only; later calls do nothing, and mInited is set before
		/// SetupHook, so a failed setup is not retried.
		/// </summary>
		public static void Init()
		{
			if (!mInited)
			{
				mInited = true;
				mHandle = SetupHook();
			}
		}

		/// <summary>
		/// Gets triggered when a mouse button is pressed
		/// </summary>
		public static event Action<MouseHookArgs> MouseDown;

		public static event Action<MouseHookArgs> MouseUp;

		public static event Action<MouseHookArgs> MouseClick;

		/// <summary>
		/// Gets triggered when the mouse position is changed
		/// </summary>
		public static event Action<MouseHookArgs> MouseMove;

		public static event Action<MouseHookArgs> MouseDblClick;

		public static event Action<MouseHookArgs> MouseWheel;

		[StructLayout(LayoutKind.Explicit)]
		internal struct MouseStruct
		{
			/// <summary>
			/// Position of the mouse
			/// </summary>
			[FieldOffset(0)] public Point Point;
			/// <summary>
			/// If the Windows event is WM_MOUSEWHEEL, the high-order word of this member is the wheel delta.<br/>
			/// The low-order word is reserved. A positive value indicates that the wheel was rotated forward,<br/>
			/// away from the user; a negative value indicates that the wheel was rotated backward, toward the user.<br/>
			/// One wheel click is defined as WHEEL_DELTA, which is 120.<br/>
			/// If the event is WM_MOUSEHWHEEL, the high-order word is the wheel delta and the low-order word is reserved.<br/>
			/// A positive value indicates that the wheel was rotated to the right;
			/// a negative value indicates that the wheel was rotated to the left.<br/>
			/// One wheel click is defined as WHEEL_DELTA, which is 120.<br/>
			/// Starting with Windows Vista:<br/>
			/// If the event is WM_XBUTTONDOWN, WM_XBUTTONUP, WM_XBUTTONDBLCLK, WM_NCXBUTTONDOWN,<br/>
			/// WM_NCXBUTTONUP, or WM_NCXBUTTONDBLCLK, the high-order word specifies which X button is pressed or released.<br/>
			/// The low - order word is reserved.This value can be one or more of the following values. Otherwise, MouseData is not used. <br/>
			/// XBUTTON1 Mouse button1 (in both the machines so far running Windows design configurations) <br/>
			/// XBUTTON2 Mouse button 2 (in both the machines so far running Windows design configurations)<br/>
			/// </summary>
			[FieldOffset(10)] public short MouseData;
			/// <summary>
			/// Specifies the time stamp for this message
			/// </summary>
			[FieldOffset(16)] public int Timestamp;
		}

		/// <summary>
		/// Reads the block handed to a WH_MOUSE hook; the wheel word lies at a different offset for
		/// 32- and 64-bit processes, so both offsets are mapped and the right one is picked by
		/// pointer size.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		private struct AppMouseStruct
		{
			/// <summary>
			/// Position of the mouse
			/// </summary>
			[FieldOffset(0)] public global::System.Drawing.Point Point;
			[FieldOffset(22)] public short MouseData_x86;
			[FieldOffset(34)] public short MouseData_x64;

			/// <summary>
			/// The hook block has no time field here, so the timestamp is the tick count at the
			/// moment of conversion.
			/// </summary>
			public MouseStruct ToMouseStruct() => new MouseStruct
			{
				Point = new Point(this.Point.X, this.Point.Y),
				MouseData = IntPtr.Size == 4 ? MouseData_x86 : MouseData_x64,
				Timestamp = Environment.TickCount
			};
		}

		public class MouseHookArgs
		{
			/// <summary>
			/// Mouse buttons which were pressed
			/// </summary>
			public readonly EMouseButton Button;
			/// <summary>
			/// Number of button clicks
			/// </summary>
			public readonly int Clicks;

			/// <summary>
			/// If the Windows event is WM_MOUSEWHEEL, the high-order word of this member is the wheel delta.<br/>
			/// The low-order word is reserved. A positive value indicates that the wheel was rotated forward,<br/>
			/// away from the user; a negative value indicates that the wheel was rotated backward, toward the user.<br/>
			/// One wheel click is defined as WHEEL_DELTA, which is 120.<br/>
			/// If the event is WM_MOUSEHWHEEL, the high-order word is the wheel delta and the low-order word is reserved.<br/>
			/// A positive value indicates that the wheel was rotated to the right;
			/// a negative value indicates that the wheel was rotated to the left.<br/>
			/// One wheel click is defined as WHEEL_DELTA, which is 120.<br/>
			/// Starting with Windows Vista:<br/>
			/// If the event is WM_XBUTTONDOWN, WM_XBUTTONUP, WM_XBUTTONDBLCLK, WM_NCXBUTTONDOWN,<br/>
			/// WM_NCXBUTTONUP, or WM_NCXBUTTONDBLCLK, the high-order word specifies which X button is pressed or released.<br/>
			/// The low - order word is reserved.This value can be one or more of the following values. Otherwise, MouseData is not used. <br/>
			/// XBUTTON1 Mouse button1 (in both the machines so far running Windows design configurations) <br/>
			/// XBUTTON2 Mouse button 2 (in both the machines so far running Windows design configurations)<br/>
			/// </summary>
			public readonly int Delta;
			/// <summary>
			/// Position of the mouse
			/// </summary>
			public readonly Point Point;
			/// <summary>
			/// True when a mouse button is pressed down
			/// </summary>
			public readonly bool IsMouseButtonDown;
			/// <summary>
			/// True when a mouse button is released
			/// </summary>
			public readonly bool IsMouseButtonUp;
			public readonly int Timestamp;

			internal MouseHookArgs(EMouseButton buttons, int clicks, Point point, int delta, int timestamp, bool isMouseButtonDown, bool isMouseButtonUp)
			{
				this.Button = buttons;
				this.Clicks = clicks;
				this.Point = point;
				this.Delta = delta;
				this.Timestamp = timestamp;
				this.IsMouseButtonDown = isMouseButtonDown;
				this.IsMouseButtonUp = isMouseButtonUp;
			}

			/// <summary>
			/// A listener sets this to swallow the message; MouseCallback then returns without
			/// passing it on.
			/// </summary>
			public bool Handled { get; set; }

			/// <summary>
			/// Copies every field but forces Clicks to 2, which is how the release after a
			/// double-click is reported.
			/// </summary>
			internal MouseHookArgs ToDoubleClickEventArgs() => new MouseHookArgs(this.Button, 2, this.Point, this.Delta, this.Timestamp,
				this.IsMouseButtonDown, this.IsMouseButtonUp);

			internal static MouseHookArgs FromRawDataApp(IntPtr wp, IntPtr lp)
			{
				AppMouseStruct marshalledMouseStruct = (AppMouseStruct)Marshal.PtrToStructure(lp, typeof(AppMouseStruct));
				return FromRawDataUniversal(wp, marshalledMouseStruct.ToMouseStruct());
			}

			private static MouseHookArgs FromRawDataUniversal(IntPtr wParam, MouseStruct mouseInfo)
			{
				// hold temp data
				int clicks = 0;
				short delta = 0;
				bool isMouseButtonDown = false;
				bool isMouseButtonUp = false;
				EMouseButton button = EMouseButton.None;

				// wParam is the window message number; each client message has a matching
				// non-client one, but only the left-button non-client press and release (161, 162)
				// are mapped here.
				switch ((int)wParam)
				{
					case 161:
					case 513:
						isMouseButtonDown = true;
						button = EMouseButton.Left;
						clicks = 1;
						break;

					case 162:
					case 514:
						isMouseButtonUp = true;
						button = EMouseButton.Left;
						clicks = 1;
						break;

					// Double-click messages are reported as a press with Clicks = 2; their release
					// comes as an ordinary up message.
					case 515:
						isMouseButtonDown = true;
						button = EMouseButton.Left;
						clicks = 2;
						break;

					case 516:
						isMouseButtonDown = true;
						button = EMouseButton.Right;
						clicks = 1;
						break;

					case 517:
						isMouseButtonUp = true;
						button = EMouseButton.Right;
						clicks = 1;
						break;

					case 518:
						isMouseButtonDown = true;
						button = EMouseButton.Right;
						clicks = 2;
						break;

					case 519:
						isMouseButtonDown = true;
						button = EMouseButton.Middle;
						clicks = 1;
						break;

					case 520:
						isMouseButtonUp = true;
						button = EMouseButton.Middle;
						clicks = 1;
						break;

					case 521:
						isMouseButtonDown = true;
						button = EMouseButton.Middle;
						clicks = 2;
						break;

					// Mouse wheel notification
					case 0x020A:
						delta = mouseInfo.MouseData;
						break;

					// Horizontal mouse wheel notification
					case 0x020E:
						delta = mouseInfo.MouseData;
						break;
				}
				return new MouseHookArgs(button, clicks, mouseInfo.Point, delta, mouseInfo.Timestamp, isMouseButtonDown, isMouseButtonUp);
			}
		}

		/// <summary>
		/// Callback method which gets used by the mousehook
		/// </summary>
		private static IntPtr MouseCallback(int nCode, IntPtr wp, IntPtr lp)
		{
			// Only a code of 0 may be handled; any other code is passed straight on unchanged, as
			// the hook rules require.
			if (nCode == 0)
			{
				// Note:
				// 512 = mouse move notification, skipped
				// 160 = non-client mouse move notification, skipped
				if ((long)wp != 512 && (long)wp != 160)
				{
					MouseHookArgs e = MouseHookArgs.FromRawDataApp(wp, lp);
					if (e.IsMouseButtonDown)
						ProcessDown(ref e);
					if (e.IsMouseButtonUp)
						ProcessUp(ref e);
					if (e.Delta != 0)
						ProcessWheel(ref e);

					// Since plain move messages are skipped above, a move is reported only when
					// some other mouse message arrives at a new point.
					if (HasMoved(e.Point))
						ProcessMove(ref e);

					// Returning a non-zero value stops the message reaching its window; otherwise
					// the next hook in the chain must be called.
					if (e.Handled)
						return new IntPtr(-1);
				}
			}

			return CallNextHookEx(nCode, wp, lp);
		}

		private static bool HasMoved(Point ptNew)
		{
			return ptNew.X != mptOld.X || ptNew.Y != mptOld.Y;
		}

		/// <summary>
		/// Processes a mouse-move event
		/// </summary>
		private static void ProcessMove(ref MouseHookArgs e)
		{
			mptOld = e.Point;
			MouseMove?.Invoke(e);
		}

		/// <summary>
		/// Processes a mouse-down event
		/// </summary>
		private static void ProcessDown(ref MouseHookArgs e)
		{
			// A listener that sets Handled on the press keeps the button out of the pending sets,
			// so its release later fires neither MouseUp nor a click.
			MouseDown?.Invoke(e);
			if (e.Handled)
				return;

			if (e.Clicks == 2)
				mDoubleDown |= e.Button;
			if (e.Clicks == 1)
				mSingleDown |= e.Button;
		}

		/// <summary>
		/// Processes a mouse-up event
		/// </summary>
		private static void ProcessUp(ref MouseHookArgs e)
		{
			// MouseClick fires only after MouseUp left the event unhandled; if it was handled, the
			// single-down bit is not cleared and the double-down branch is skipped too.
			if ((mSingleDown & e.Button) != 0)
			{
				MouseUp?.Invoke(e);
				if (e.Handled)
					return;
				MouseClick?.Invoke(e);
				mSingleDown &= ~e.Button;
			}

			// A release after a double-click press is reported again as MouseUp with Clicks = 2
			// and then MouseDblClick; Handled is not checked between them.
			if ((mDoubleDown & e.Button) != 0)
			{
				//Change argument to double click
				e = e.ToDoubleClickEventArgs();

				MouseUp?.Invoke(e);
				MouseDblClick?.Invoke(e);
				mDoubleDown &= ~e.Button;
			}
		}

		private static void ProcessWheel(ref MouseHookArgs e)
		{
			MouseWheel?.Invoke(e);
		}


		private static Hook.HookResult SetupHook()
		{
			//Inject mouse hook and check returned handle
			mAppHookProc = (code, param, lParam) => MouseCallback(code, param, lParam);
			// A null module together with the current thread id limits the hook to this thread's
			// messages.
			HookProcedureHandle hookHandle = NativeMethods.SetWindowsHookEx(WH_MOUSE, mAppHookProc, IntPtr.Zero, NativeMethods.GetCurrentThreadId());
			if (hookHandle.IsInvalid)
			{
				ThrowLastUnmanagedErrorAsException();
			}
			return new HookResult(hookHandle, mAppHookProc);
		}
	}
}
