/*
 * Clamps a window's drag rectangle so the window stays inside its owner while being moved. The
 * constructor installs a message hook on the window's handle, waiting for Loaded if there is no
 * handle yet, and the hook rewrites the proposed rectangle on each WM_MOVING message.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Flux
{
	public class KeepWithinOwner
	{
		#region Structs
		[StructLayout(LayoutKind.Sequential)]
		private struct RECT
		{
			public Int32 Left;
			public Int32 Top;
			public Int32 Right;
			public Int32 Bottom;
		}
		#endregion

		private Window mWin;
		private Window mOwner;

		public KeepWithinOwner(Window w)
		{
			// The owner is read once here, so a later change of Owner is not seen by the hook.
			mOwner = (mWin = w).Owner;
			if (w.IsLoaded)
				SetHook();
			else
				w.Loaded += (s,e)=>SetHook();
		}
		private void SetHook()
		{
			var wih = new WindowInteropHelper(mWin);
			var src = HwndSource.FromHwnd(wih.Handle);
			src.AddHook(HwndHook);
		}
		private IntPtr HwndHook(IntPtr hwnd, int msg, IntPtr wp, IntPtr lp, ref bool handled)
		{
			if (msg == 0x216) // WM_MOVING
			{
				var rc = (RECT)Marshal.PtrToStructure(lp,typeof(RECT));
				// Width and height are kept so that each clamp shifts the rectangle instead of
				// resizing it.
				int w = rc.Right-rc.Left, h = rc.Bottom-rc.Top;
				var dpiScale = BA.DPIScale;
				// Owner bounds are multiplied by BA.DPIScale to match the rectangle's units; e.g.
				// Left 100 at 1.5 gives 150.
				double ownerLeft = mOwner.Left*dpiScale, ownerTop = mOwner.Top*dpiScale;
				double ownerRight = (mOwner.Left+mOwner.ActualWidth)*dpiScale, ownerBottom = (mOwner.Top+mOwner.ActualHeight)*dpiScale;

				if (rc.Left < ownerLeft)
				{
					rc.Left = (int)(ownerLeft);
					rc.Right = rc.Left+w;
				}
				if (rc.Top < ownerTop)
				{
					rc.Top = (int)(ownerTop);
					rc.Bottom = rc.Top+h;
				}
				// Right and bottom are tested after left and top, so a window larger than its
				// owner ends up aligned to the owner's right and bottom edges.
				if (rc.Right > ownerRight)
				{
					rc.Right = (int)(ownerRight);
					rc.Left = rc.Right - w;
				}
				if (rc.Bottom > ownerBottom)
				{
					rc.Bottom = (int)(ownerBottom);
					rc.Top = rc.Bottom - h;
				}
				// Writing the rectangle back into lp is what makes the move use the clamped
				// position.
				Marshal.StructureToPtr(rc,lp,true);
			}
			return IntPtr.Zero;
		}
	}
}
