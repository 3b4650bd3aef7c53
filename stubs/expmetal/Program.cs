// Stand-in for MetaCAM's command-line tool expmetal, which exports MetaCAM's material list to
// metal.in in the current folder. MetaCAM's configuration is not available here, so the stand-in
// reads it from config.dat in the current folder (Metals.cs: [Metal <n>] sections with Name= and Data=<a>,<b>,<c>)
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
			var metals = Metals.Read("config.dat");

			var lines = new List<string> { "Count=" + metals.Count };
			for (int i = 0; i < metals.Count; i++)
				lines.Add(string.Format("{0}={1},{2}", i + 1, metals[i][1], metals[i][2]));
			File.WriteAllLines("metal.in", lines);
			Console.WriteLine("expmetal: {0} material(s) exported to metal.in", metals.Count);
			return 0;
		}
	}
}
