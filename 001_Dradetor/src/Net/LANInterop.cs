using System.Runtime.InteropServices;

namespace Dradetor.Net
{
	/// <summary>One computer as NetServerEnum (netapi32, level 100) lists it.</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct _SERVER_INFO_100
	{
		public int sv100_platform_id;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string sv100_name;
	}

	/// <summary>Results of the network management (netapi32) calls.</summary>
	internal enum ECode
	{
		Success = 0,
		MoreData = 234,
	}
}
