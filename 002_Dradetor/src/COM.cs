using System;
using System.Runtime.InteropServices;

namespace Dradetor
{
	public static class COM
	{
		/// <summary>
		/// PreserveSig = false turns a failing HRESULT into an exception, for example when no
		/// running instance is registered.
		/// </summary>
		[DllImport("oleaut32.dll", PreserveSig = false)]
		private static extern void GetActiveObject(ref Guid rclsid,
		  IntPtr pvReserved,
		  [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

		[DllImport("ole32.dll")]
		private static extern int CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string lpszProgID, out Guid pclsid);

		/// <summary>
		/// Usage:
		///    object foo = GetActiveObject("Word.Application");
		/// </summary>
		public static object GetActiveObject(string progId)
		{
			// An instance running in this process (no COM there) is found first.
			if (AppDomain.CurrentDomain.GetData(progId) is { } inproc)
				return inproc;
			CLSIDFromProgID(progId, out Guid clsid);
			GetActiveObject(ref clsid, IntPtr.Zero, out object retval);
			return retval;
		}
	}
}
