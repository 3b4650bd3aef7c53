// MetaCAM's material list as the export stand-ins (expmetal, and trek, which compiles this file too) read it from
// config.dat, kept as INI-style text:
//   [Metal <id>]         one section per material, in order
//   Name=<name>          the material name
//   Data=<a>,<b>,<type>  the material's other fields (type 10000 and up: imported from Flux)
using System;
using System.Collections.Generic;
using System.IO;

namespace ExpMetal
{
	static class Metals
	{
		/// <summary>Each material of the file in order: its section's id, its name and its Data as written.</summary>
		public static List<string[]> Read(string config)
		{
			var metals = new List<string[]>();	// id, name, data
			string[] cur = null;
			foreach (string raw in File.ReadAllLines(config))
			{
				string line = raw.Trim();
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					cur = null;
					if (line.Substring(1).StartsWith("Metal ", StringComparison.OrdinalIgnoreCase))
						metals.Add(cur = new[] { line.Substring(7, line.Length - 8).Trim(), "", "" });
				}
				else if (cur != null)
				{
					int eq = line.IndexOf('=');
					if (eq < 0)
						continue;
					string key = line.Substring(0, eq).Trim();
					string value = line.Substring(eq + 1).Trim();
					if (key.Equals("Name", StringComparison.OrdinalIgnoreCase))
						cur[1] = value;
					else if (key.Equals("Data", StringComparison.OrdinalIgnoreCase))
						cur[2] = value;
				}
			}
			return metals;
		}
	}
}
