/*
 * Makes a network location reachable before it is used. ConnectToNetworkPathIfNeeded ignores local
 * paths and turns a mapped drive or UNC path into the share's UNC root. It then asks the Windows
 * network provider to connect that share, mapping the drive letter when the path has one. The UNC
 * root comes from WNetGetConnection, or from the user's mapped-drive entry in the registry when
 * that call fails. Connection failures, other than a mapping that already exists, become an
 * exception carrying the Win32 message.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using Valdano.Installation.Component.Interface.Services;

namespace Valdano.Installation.Component.Services
{
	public class TcNetwork : TiNetwork
	{
		/// <summary>
		/// Win32 error returned when the local device name is already in use, which counts as
		/// success here.
		/// </summary>
		private const int ERROR_ALREADY_ASSIGNED = 85;

		#region Network path check

		[DllImport("shlwapi.dll")]
		private static extern bool PathIsNetworkPath(string pszPath);

		#endregion

		#region Network connect

		[DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int WNetGetConnection([MarshalAs(UnmanagedType.LPTStr)] string localName,
			[MarshalAs(UnmanagedType.LPTStr)] StringBuilder remoteName, ref int length);

		[DllImport("mpr.dll")]
		private static extern int WNetAddConnection2(NetResource netResource, string password, string username,
			int flags);

		[Flags]
		private enum ConnectionFlags
		{
			CONNECT_UPDATE_PROFILE = 0x00000001,
			CONNECT_UPDATE_RECENT = 0x00000002,
			CONNECT_TEMPORARY = 0x00000004,
			CONNECT_INTERACTIVE = 0x00000008,
			CONNECT_PROMPT = 0x00000010,
			CONNECT_REDIRECT = 0x00000080,
			CONNECT_CURRENT_MEDIA = 0x00000200,
			CONNECT_COMMANDLINE = 0x00000800,
			CONNECT_CMD_SAVECRED = 0x00001000,
			CONNECT_CRED_RESET = 0x00002000,
		}

		/// <summary>
		/// Sequential layout makes the fields marshal in NETRESOURCE order, and as a class it is
		/// passed to WNetAddConnection2 by reference.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private class NetResource
		{
			public ResourceScope Scope;
			public ResourceType ResourceType;
			public ResourceDisplaytype DisplayType;
			public int Usage;
			public string LocalName;
			public string RemoteName;
			public string Comment;
			public string Provider;
		}

		/// <summary>
		/// Numbering starts at 1, so GlobalNetwork is 2, the Win32 value.
		/// </summary>
		private enum ResourceScope
		{
			Connected = 1,
			GlobalNetwork,
			Remembered,
			Recent,
			Context,
		};

		private enum ResourceType
		{
			Any = 0,
			Disk = 1,
			Print = 2,
			Reserved = 8,
		};

		private enum ResourceDisplaytype
		{
			Generic = 0x0,
			Domain = 0x01,
			Server = 0x02,
			Share = 0x03,
			File = 0x04,
			Group = 0x05,
			Network = 0x06,
			Root = 0x07,
			Shareadmin = 0x08,
			Directory = 0x09,
			Tree = 0x0a,
			Ndscontainer = 0x0b,
		}

		public void ConnectToNetworkPathIfNeeded(string path)
		{
			// do not try to connect in a child thread
			// because that causes "Network name not available" error:
			// https://stackoverflow.com/questions/8710355/network-name-not-available-using-dllimport-on-a-network-share

			// check if path actually goes to a network path
			if (!PathIsNetworkPath(path))
				return;

			var uncPath = GetUncPath(path);

			// get drive letter if available
			string driveLetter = path.IndexOf(@":\", StringComparison.Ordinal) > 0 ? path.Substring(0, 2) : null;

			// For "Z:\apps" LocalName is "Z:", so the share is mapped to that letter; for a UNC
			// path it stays null and no letter is mapped.
			var netResource = new NetResource
			{
				Scope = ResourceScope.GlobalNetwork,
				ResourceType = ResourceType.Disk,
				DisplayType = ResourceDisplaytype.Share,
				RemoteName = uncPath,
				LocalName = driveLetter
			};

			var result = WNetAddConnection2(netResource, null, null, (int)ConnectionFlags.CONNECT_INTERACTIVE);

			switch (result)
			{
				case 0:
				case ERROR_ALREADY_ASSIGNED:
					// perfect - no error
					break;
				default:
					// Win32Exception turns the code into the system's message text.
					var win32Msg = new Win32Exception(result).Message;
					throw new Exception(
						"Could not access the network path " + uncPath + Environment.NewLine
						+ $"Error code: {result}, error message: {win32Msg}.");
			}
		}

		private static string GetCurrentUserSid()
		{
			return WindowsIdentity.GetCurrent()
				.User
				?.ToString();
		}

		private static string QueryRegistry(char driveLetter)
		{
			string uncPath;
			using (var subkey = Registry
				.Users
				.OpenSubKey($@"{GetCurrentUserSid()}\Network\{driveLetter}"))
			{
				// Returns null when the user has no mapping key for that letter.
				uncPath = subkey?.GetValue("RemotePath")
					.ToString();
			}

			return uncPath;
		}

		private string GetUncPath(string localPath)
		{
			// first get drive letter
			var root = System.IO.Path.GetPathRoot(localPath);

			// A UNC input yields its root directly, e.g. "\\srv\share\dir\f.txt" gives
			// "\\srv\share".
			if (localPath.StartsWith(@"\\"))
			{
				// if this is already was a UNC path: return immediately 
				return root;
			}

			// get drive letter if available
			string driveLetter = root.IndexOf(@":\", StringComparison.Ordinal) > 0 ? root.Substring(0, 2) : null;

			// get size to allocate memory
			var size = 0;
			// This first call passes no buffer and serves only as a size query.
			var err = WNetGetConnection(driveLetter, null, ref size);

			var sb = new StringBuilder(err);
			var capacity = sb.Capacity;
			// On success the buffer holds the remote name, e.g. "\\srv\share" for drive "Z:".
			err = WNetGetConnection(driveLetter, sb, ref capacity);

			// Otherwise the letter is looked up under HKEY_USERS\<sid>\Network\<letter>, where
			// each user's mapped drives are stored.
			if (err == 0)
				return sb.ToString();

			// if this wasn't because of error "not a network resource", then there was
			// another error accessing the connections given by WNetGetConnection,
			// proposed at https://stackoverflow.com/a/20755023
			return QueryRegistry(localPath[0]);
		}

		#endregion
	}
}
