/*
 * Host-name helpers. They recognise names and addresses of this machine, list a host's addresses
 * through DNS, and collect SQL Server instance names from the registry and the SMO helpers into a
 * caller's list without duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Threading;

namespace Dradetor
{
	public class Network
	{
		static readonly Dictionary <string, string>	sLocalNames = new Dictionary <string, string> ( StringComparer.OrdinalIgnoreCase ) {
			["localhost"	] = "localhost",
			["127.0.0.1"	] = "localhost",
			["."			] = "localhost",
			[Environment.MachineName] = "localhost"
		};

		static bool sLocalIPListed = false;
		public static bool IsLocalComputer (string hostOrIP)
		{
			// Lookups ignore case. The local addresses are loaded only once, on the first name
			// that is not already known.
			if (sLocalNames.ContainsKey ( hostOrIP )) {
				return true;
			}
			if (sLocalIPListed) {
				return false;
			}
			try {
				GetHostIPs ().ForEach ( delegate (string ip) {
					sLocalNames [ip] = "localhost";
				} );
			} catch {}
			// The flag is set even when the address lookup failed, so a failure is not retried.
			sLocalIPListed = true;
			return sLocalNames.ContainsKey ( hostOrIP );
		}

		public static IEnumerable <string>	GetHostIPs (string host = null) {
			if (host.IsBlank ()) {
				// A blank host means this machine.
				host = Dns.GetHostName ();
			}		return Dns.GetHostEntry ( host ).AddressList.Select ( x => x.ToString () );
		}

		public static async Task	FillSQLInstancesAsync (IList<string> sqls, CancellationToken CT)
		{
			void Add (string str) {
				str = str.Trim ();
				if (String.IsNullOrEmpty ( str )) {
					return;
				}
				// Duplicates are detected with EqualsIC, so names that differ only in case are
				// added once.
				foreach (var srv in sqls) {
					if (srv.EqualsIC ( str ) ) {
						return;
					}
				}
				sqls.Add ( str );
			}

			// Instances registered in the local registry
			try {
				var agg = (string[]) Registry.LocalMachine
							.OpenSubKey ( "SOFTWARE\\Microsoft\\Microsoft SQL Server" )
							.GetValue ( "InstalledInstances" );
				if (! agg.IsBlank ()) {
					foreach (var set in agg) {
						var str = set.Trim ();
						if (! String.IsNullOrEmpty (str)) {
							// The default instance is listed by machine name and named instances
							// as .\name, so SQLEXPRESS becomes .\SQLEXPRESS. A missing registry
							// key throws and is ignored.
							if (str.EqualsIC ( "MSSQLSERVER" )) {
								Add ( Environment.MachineName );
							} else {
								Add ( ".\\" + str );
							}
						}
					}
				}
			} catch {}

			(await Internal.SMO.GetLocalDBInstances ( CT )).ForEach ( Add );

			var inst = await Internal.SMO.EnumerateSQLInstances ( CT );
			inst.ForEach ( Add );

			// If that didn't work try the previous method
			if ( inst.IsBlank () ) {
				(await Internal.SMO.EnumerateSQLInstancesSMO ( CT )).ForEach ( Add );
			}
		}
	}
}
