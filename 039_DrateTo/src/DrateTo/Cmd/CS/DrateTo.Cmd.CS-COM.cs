using System;
using System.Runtime.InteropServices;

namespace DrateTo.Cmd.CS
{
	public static class COM
	{
		[DllImportAttribute("ole32.dll")]
		static extern int CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string lpszProgID, out Guid pclsid);

		[DllImportAttribute("oleaut32.dll", PreserveSig = false)]
		static extern void GetActiveObject(ref Guid rclsid, IntPtr pvReserved, [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

		/// <summary>Helps get the active object.</summary>
		public static object GetActiveObject(string progId)
		{
			// A MetaCAM object made in this process enters itself in the AppDomain data under its ProgID.
			if (AppDomain.CurrentDomain.GetData(progId) is object running)
				return running;

			// get a Guid from the progid that we're using
			CLSIDFromProgID(progId, out Guid clsId);

			GetActiveObject(ref clsId, IntPtr.Zero, out object app);

			return app;
		}
	}
}
