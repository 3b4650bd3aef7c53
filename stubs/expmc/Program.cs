// Stand-in for MetaCAM's command-line tool expmc, which exports MetaCAM's machine list to
// machine.ini in the current folder. MetaCAM's configuration is not available here, so the
// stand-in reads it from config.dat in the current folder, kept as INI-style text:
//   [Machine <id>]       one section per machine, in order
//   <key>=<value>        MachineName, Flag, ClampSide, ClampSize, DeadZonesCount, DeadZone<n>, ...
// and writes [Header] MachineCount=<n> and [Machine<k>] ID=<id> followed by the machine's keys.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ExpMC
{
	static class Program
	{
		static int Main()
		{
			if (!File.Exists("config.dat"))
			{
				Console.Error.WriteLine("expmc: config.dat not found");
				return 1;
			}
			var machines = new List<KeyValuePair<string, List<string>>>();
			List<string> keys = null;
			foreach (string raw in File.ReadAllLines("config.dat"))
			{
				string line = raw.Trim();
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					string name = line.Substring(1, line.Length - 2).Trim();
					keys = null;
					if (name.StartsWith("Machine ", StringComparison.OrdinalIgnoreCase))
					{
						keys = new List<string>();
						machines.Add(new KeyValuePair<string, List<string>>(name.Substring(8).Trim(), keys));
					}
				}
				else if (keys != null && line.Contains("=") && !line.StartsWith(";"))
					keys.Add(line);
			}

			var sb = new StringBuilder();
			sb.AppendLine("[Header]").AppendLine("MachineCount=" + machines.Count);
			for (int i = 0; i < machines.Count; i++)
			{
				sb.AppendLine("[Machine" + (i + 1) + "]").AppendLine("ID=" + machines[i].Key);
				foreach (string kv in machines[i].Value)
					sb.AppendLine(kv);
			}
			File.WriteAllText("machine.ini", sb.ToString());
			Console.WriteLine("expmc: {0} machine(s) exported to machine.ini", machines.Count);
			return 0;
		}
	}
}
