/*
 * Holds network helpers. IsLocalComputer checks a case-insensitive table of local aliases. On its
 * first miss it adds this host's IP addresses to the table and checks once more; later misses
 * return false without looking again. FillSQLInstancesAsync collects SQL Server instance names
 * from the registry, then LocalDB, then network enumeration, and falls back to SMO enumeration
 * only when that enumeration finds nothing. Names are trimmed, blanks are skipped, and
 * case-insensitive duplicates are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Threading;

using Dradetor.Internal;

namespace Dradetor
{
	public class Network
	{
		public static bool IsLocalComputer(string hostOrIP)
		{
			if (sLocalNames.ContainsKey(hostOrIP)) return true;
			if (!sLocalIPListed) {
				try {
					GetHostIPs().ForEach(ip => sLocalNames[ip] = "localhost"); }
				catch { }
				sLocalIPListed = true;
				return sLocalNames.ContainsKey(hostOrIP); }
			return false;
		}
		public static IEnumerable<string> GetHostIPs(string host = null)
		{
			if (host.IsBlank()) host = Dns.GetHostName(); // to self
			return Dns.GetHostEntry(host).AddressList.Select(x => x.ToString());
		}
		public static async Task FillSQLInstancesAsync(IList<string> sqls, CancellationToken CT)
		{
			void Add(string str) // Using local func as no external invocation is required
			{
				str = str.Trim();
				// Ignore any null names
				if (str.IsBlank()) return;
				//Ignore any names that exist in the list already
				if (sqls.Any(x => x.EqualsIC(str))) return;
				sqls.Add(str);
			}
			try
			{
				var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\" + "Microsoft SQL Server");
				if (key.GetValue("InstalledInstances") is string[] s && !s.IsBlank()) {
					foreach (string sqlnm in s) {
						string val = sqlnm.Trim();
						if (val.IsBlank()) continue;
						// The default instance is listed under the machine name, and a named
						// instance becomes .\name.
						if (val.EqualsIC("MSSQLSERVER")) Add(Environment.MachineName); // default instance
						else Add(@".\" + val); } } }
			catch { }
			(await SMO.GetLocalDBInstances(CT)).ForEach(Add);
			var names = await SMO.EnumerateSQLInstances(CT);
			names.ForEach(Add);
			if (names.IsBlank())
				(await SMO.EnumerateSQLInstancesSMO(CT)).ForEach(Add);
		}
		static readonly Dictionary<string, string> sLocalNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
			{ "localhost", "localhost" },
			{ "127.0.0.1", "localhost" },
			{ ".", "localhost" },
			{ Environment.MachineName, "localhost" },
		};
		static bool sLocalIPListed = false;
	}
}
