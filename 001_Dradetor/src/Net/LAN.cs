/*
 * Fills a caller's host list with computer names gathered from three sources. These are the Host
 * entries in the [Service] section of the application's INI file, the NetServerEnum server list,
 * and the shell's Network folder. Each name is deduplicated case-insensitively and then checked in
 * the background with IPC.CheckConnection under a 10-second timeout. After that timed task
 * completes, a continuation adds the host to the list on the main window's dispatcher. The
 * configured or local host is moved to the front of the list.
 */
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Dradetor.Internal;

namespace Dradetor.Net {
	public class LAN : Network {
		const Environment.SpecialFolder CSIDL_NETWORK = (Environment.SpecialFolder)0x12;
		public static async Task FillComputersAsync(IList<string> hosts, CancellationTokenSource? cts = null) {
			// Without a caller token source, a private one is used that is never cancelled.
			if(cts is null) cts = new CancellationTokenSource();
			hosts.Clear();
			var @set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			void Dispatch(string host) {
				// The set keeps a name seen in more than one source from being checked twice.
				if(!@set.Add(host)) return;
				if(cts.IsCancellationRequested) return;
				Act.TimeoutAfter(Task.Factory.StartNew(() => IPC.CheckConnection(host)), 10_000, cts.Token).ContinueWith(a => {
					var di = PX.MainWin?.Dispatcher;
					if (di is null) {
						// Without a main window dispatcher, the host is added directly on the
						// continuation's thread.
						DispatchDalegate();
					} else {
						di.Invoke(DispatchDalegate);
					}
					return;
					void DispatchDalegate() {
						if(!hosts.Contains(host, StringComparer.OrdinalIgnoreCase)) hosts.Add(host);
					}
				});
			}
			string?host1=null;
			var isServer = BA.IsServerSystem();
			// The file is scanned as text from the line after [Service] up to the next section
			// header. A leading ';' is trimmed off the key, so commented Host lines are still
			// checked, but only the first uncommented one becomes preferred. With ;Host=a followed
			// by Host=b, both are checked and b is preferred.
			if(BA.Ini.Filename.IsFile()) {
				var lines = File.ReadAllLines(BA.Ini.Filename);
				var idx1 = -1;
				if((idx1 = lines.IndexOf("[Service]")) >= 0) {
					for (var i = idx1 + 1; i < lines.Length; i++) {
						var line1 = lines[i].Trim();
						if(!line1.IsBlank()) {
							if(line1[0] == '[') break;
							var parts = line1.Split('=');
							if(parts.Length >= 2 && "Host".EqualsIC(parts[0].Trim(';', ' '))) {
								var hown = parts[1].Trim();
								Dispatch(hown);
								if(parts[0][0] != ';' && host1 is null) host1 = hown;
							}
						}
					}
				}
			}
			if(host1.IsBlank() & isServer) host1 = "localhost";
			if(!host1.IsBlank()) {
				// Because Dispatch adds only hosts not already present, this front entry is not
				// duplicated when its check completes later.
				hosts.Remove(host1);
				hosts.Insert(0, host1);
			}
			var SV_TYPE_ALL = -1;
			var buffer = IntPtr.Zero;
			var entriesRead = 0;
			var totalEntries = 0;
			var resHandle = 0;
			var infosize = Marshal.SizeOf(typeof(_SERVER_INFO_100));
			try {
				if(cts.IsCancellationRequested) return;
				// Queries level 100 server information for all server types with no size limit.
				// Entries are read only when the call succeeds.
				if(await Task.Factory.StartNew(() => NativeMethods.NetServerEnum(null, 100, ref buffer, -1, out entriesRead, out totalEntries, SV_TYPE_ALL, null, out resHandle), cts.Token) == (int)ECode.Success) {
					for (var i = 0; i < totalEntries; i++) {
						// Each entry sits at the buffer address plus its index times the structure
						// size, computed at the width of the process's pointer size.
						var svrInfo = (_SERVER_INFO_100)Marshal.PtrToStructure(Environment.Is64BitProcess ? new IntPtr((long)buffer + (i * infosize)) : new IntPtr((int)buffer + (i * infosize)), typeof(_SERVER_INFO_100))!;
						Dispatch(svrInfo.sv100_name);
					}
				}
			} catch (Exception) { } 
			finally { NativeMethods.NetApiBufferFree(buffer); }
			try {
				// Each MoveNext call of the Network folder enumeration runs on a task, and the
				// loop stops on cancellation or at the end.
				var nwItem = new ShellItem(CSIDL_NETWORK);
				var iter = nwItem.GetEnumerator(SHCONTF.Folders);
				while (true) {
					if(cts.IsCancellationRequested) break;
					if(!await Task.Factory.StartNew(iter.MoveNext, cts.Token)) break;
					Dispatch(iter.Current.DisplayName);
				}
			} catch { }
		}
	}
}
