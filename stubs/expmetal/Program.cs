// Stand-in for MetaCAM's command-line tool expmetal, which exports MetaCAM's material list to
// metal.in in the current folder. MetaCAM's configuration is not available here, so the stand-in
// reads it from config.dat in the current folder, kept as INI-style text:
//   [Metal <n>]          one section per material, in order
//   Name=<name>          the material name
//   Data=<a>,<b>,<c>     the material's other fields
// and writes "Count=<n>" followed by one line "<k>=<name>,<a>,<b>,<c>" per material.
using System;
using System.Collections.Generic;
using System.IO;

namespace ExpMetal
{
	static class Program
	{
		static int Main()
		{
			if (!File.Exists("config.dat"))
			{
				Console.Error.WriteLine("expmetal: config.dat not found");
				return 1;
			}
			var metals = new List<string[]>();
			string[] cur = null;
			foreach (string raw in File.ReadAllLines("config.dat"))
			{
				string line = raw.Trim();
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					cur = null;
					if (line.Substring(1).StartsWith("Metal ", StringComparison.OrdinalIgnoreCase))
						metals.Add(cur = new[] { "", "" });
				}
				else if (cur != null)
				{
					int eq = line.IndexOf('=');
					if (eq < 0)
						continue;
					string key = line.Substring(0, eq).Trim();
					string value = line.Substring(eq + 1).Trim();
					if (key.Equals("Name", StringComparison.OrdinalIgnoreCase))
						cur[0] = value;
					else if (key.Equals("Data", StringComparison.OrdinalIgnoreCase))
						cur[1] = value;
				}
			}

			var lines = new List<string> { "Count=" + metals.Count };
			for (int i = 0; i < metals.Count; i++)
				lines.Add(string.Format("{0}={1},{2}", i + 1, metals[i][0], metals[i][1]));
			File.WriteAllLines("metal.in", lines);
			Console.WriteLine("expmetal: {0} material(s) exported to metal.in", metals.Count);
			return 0;
		}
	}
}
