/*
 * Extension helpers that route processes, window handles and open files to native Win32 calls.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Dradetor
{
	public static class NativeExtensions
	{
		public static void Activate(this Process p)
		{
			if (p == null || p.HasExited)
			{
				return;
			}

			// Waits at most five seconds for the process to become idle, so the main window handle
			// can exist before it is read.
			p.WaitForInputIdle(5000); // wait 5 seconds to idle
			if (p.MainWindowHandle != IntPtr.Zero)
			{
				// The window is brought to the front 250 ms later through Act.Delay, not right
				// away.
				Act.Delay(() => SafeNativeMethods.SetForegroundWindow(p.MainWindowHandle), 250);
			}
		}

		public static bool IsWindowAlive(this IntPtr hWnd)
		{
			return SafeNativeMethods.IsWindow(hWnd);
		}

		public static bool IsNull(this IntPtr ptr)
		{
			return ptr == IntPtr.Zero;
		}

		public static int ShowWindow(this IntPtr hWnd, EShowWin show)
		{
			return SafeNativeMethods.ShowWindow(hWnd, (int)show);
		}

		public static unsafe void SetLastWriteTime(this FileStream fstm, DateTime lastWriteTime)
		{
			void SetLastWriteTimeUtc(FileStream c, DateTime lastWriteTimeUtc)
			{
				Microsoft.Win32.SafeHandles.SafeFileHandle safeHandle = c.SafeFileHandle;
				FILE_TIME fileTime = new FILE_TIME(lastWriteTimeUtc.ToFileTimeUtc());
				// Null creation and access times leave those stamps unchanged, so only the
				// last-write time is set. Failure throws with the native error code.
				if (!SafeNativeMethods.SetFileTime(safeHandle, null, null, & fileTime))
				{
					throw new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
				}
			}

			// Local times are converted to UTC first because the native file time is UTC-based.
			SetLastWriteTimeUtc(fstm, lastWriteTime.ToUniversalTime());
		}
	}
}
