/*
 * Calls a handler when the mouse is pressed outside a window, listening to the global MouseHook
 * while the window is loaded. CloseOnClickOutside limits this to the topmost modal dialog and
 * closes it.
 */
using System;
using System.Windows;
using Flux.Win32;

namespace Flux
{
	public class OnClickOutside
	{
		protected readonly Window mWin;
		private Func<Window,bool> mHandler;

		private OnClickOutside(Window win)
		{
			(mWin = win).Unloaded += OnUnloaded;
			if (win.IsLoaded)
				OnLoaded(null, null);
			else
				mWin.Loaded += OnLoaded;
		}
		public OnClickOutside(Window win,Func<Window, bool> outsideClickHandler) : this(win)
		{
			mHandler = outsideClickHandler;
		}
		public bool IsDisabled { get; set; }

		protected virtual void OnMouseDown(MouseHook.MouseHookArgs obj)
		{
			// Clicks are ignored while disabled, while focus is outside the window, or while any
			// of its combo boxes has an open drop-down.
			if (IsDisabled
			|| !mWin.IsKeyboardFocusWithin
			|| mWin.FindLogicalChild<System.Windows.Controls.ComboBox>(a=>a.IsDropDownOpen) != null)
				return;

			// The hook point is divided by BA.DPIScale to match the units of the window's Left and
			// Top.
			var pt = Geo.P2(obj.Point.X/BA.DPIScale, obj.Point.Y/BA.DPIScale);
			var rc = new Bound2(mWin.Left, mWin.Top, mWin.Left+mWin.ActualWidth, mWin.Top+mWin.ActualHeight);
			if (!rc.Contains(pt))
				obj.Handled = mHandler(mWin);
		}
		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			MouseHook.MouseDown += OnMouseDown;
		}
		private void OnUnloaded(object sender, RoutedEventArgs e)
		{
			MouseHook.MouseDown -= OnMouseDown;
		}
	}
	public class CloseOnClickOutside : OnClickOutside
	{
		public CloseOnClickOutside(Window win) : base(win, Close) { }

		protected override void OnMouseDown(MouseHook.MouseHookArgs obj)
		{
			// This acts only when this window is the top entry of BA.ModalDlgs.
			if (BA.ModalDlgs.Count == 0 || BA.ModalDlgs.Peek()!=mWin)
				return;
			base.OnMouseDown(obj);
		}
		private static bool Close(Window win)
		{
			// Close goes through BA.Post, and true is returned at once.
			BA.Post(()=>win.Close()); return true;
		}
	}
}
