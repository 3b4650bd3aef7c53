/*
 * Exposes the user32 ShowWindow call, plus an extension that passes a window handle as an int.
 */
using System.Runtime.InteropServices;

namespace DrateTo.Cmd.CS
{
	public static class Native
	{
		[DllImport("User32.dll")]
		public static extern int ShowWindow(int hWnd, int nCmdShow);

		public static int ShowWindow(this System.IntPtr hWnd, int show) => ShowWindow((int)hWnd, show);
	}
}
