// Stands in for trek.exe, MetaCAM's converter (MetaCAM is not available here), which Flux runs as
// trek <command> <arguments> from its trek folder, where it has copied MetaCAM's config.dat.
// LISTMETAL <file> is done for real: it reads MetaCAM's material list from config.dat beside the exe,
// as the expmetal stand-in reads it (../expmetal/Metals.cs; the third Data field is the type, 10000 and up
// imported from Flux), and writes [Header] Count=<n> and, for each material i, [Metal <i>] Name, ID and Type.
// The conversions of MetaCAM's own formats (3DtoFX, PDGtoFX, 3DtoL3D, DXFtoPDG ...) need MetaCAM
// itself: the stand-in refuses them with exit code 2.
using System;
using System.Collections.Generic;
using System.IO;
using ExpMetal;

namespace Trek
{
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length == 2 && args[0].Equals("LISTMETAL", StringComparison.OrdinalIgnoreCase))
				return ListMetal(args[1]);
			Console.Error.WriteLine("trek: {0} needs MetaCAM, which this stand-in does not hold",
				args.Length > 0 ? args[0] : "(no command)");
			return 2;
		}

		static int ListMetal(string output)
		{
			string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.dat");
			if (!File.Exists(config))
			{
				Console.Error.WriteLine("trek: config.dat not found");
				return 1;
			}
			var metals = Metals.Read(config);

			var lines = new List<string> { "[Header]", "Count=" + metals.Count };
			for (int i = 0; i < metals.Count; i++)
			{
				lines.Add(string.Format("[Metal {0}]", i + 1));
				string[] data = metals[i][2].Split(',');
				lines.Add("Name=" + metals[i][1]);
				lines.Add("ID=" + metals[i][0]);
				lines.Add("Type=" + (data.Length >= 3 ? data[2].Trim() : "0"));
			}
			File.WriteAllLines(output, lines);
			return 0;
		}
	}
}
