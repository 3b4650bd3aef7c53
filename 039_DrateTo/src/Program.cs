/*
 * Command-line entry that picks an operation from the first argument and returns a numeric exit
 * code. For CodeSend the last argument names an INI job file. For each program section, the heat
 * number is engraved through the MetaCAM engine at every placement-layer point of the .pdg parts
 * in that program's folder. The layout is then resaved, NC code is generated when no warning has
 * been raised, and the files are copied to the output folder. The Flux, MetaCAM and Fennoza setups
 * must run before DoEtchingProcess, and sWarnings and sProgExt, set there, also steer MoveFiles.
 */
using MetaCAMLib;
using Dradetor.API;
using Dradetor.Tools;
using DrateTo.Cmd.CS;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Dradetor.Tools.CmdCode;
using static Dradetor.Tools.CmdExtensions;
using File = System.IO.File;
using Path = System.IO.Path;
using Id = Dradetor.Id;

class Program
{
	static int InvalidRequest => UnsupportedCommand.ToInt();

	[STAThread]
	static int Main(string[] args)
	{
		// An empty argument list or an unknown operation name returns the unsupported-command code
		// before anything is initialised.
		if (args.Length == 0 || !Enum.TryParse(args[0], out CmdOp cmd))
			return InvalidRequest;

		switch (cmd)
		{
			case CmdOp.Version: PrintVersion(); break;
			case CmdOp.Ping: Console.WriteLine("Success"); break;
			case CmdOp.GetArgs: PrintArgs(); break;
			case CmdOp.CodeSend:
				args
					.Skip(1)
					.ToList()
					.ParseArgs()
					.TryGetValue("PlacementLayer", out sPlacementLyr);

				var file = args.LastOrDefault();
				if (File.Exists(file) == false)
					return InvalidRequest;
	
				try
				{
					InitFlux();
					InitMetaCAM();
					InitFennozaAPI();
					DoEtchingProcess(file);
					if (sWarnings.IsBlank() == false)
					{
						sWarnings.ForEach(x => Console.WriteLine(x));
						// Any engrave warning is printed and turns the exit code from Success into
						// a separate code, although files were still copied.
						return _.ToInt();
					}
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message);
					return FailedWithUnknownError.ToInt();
				}

				break;
			case CmdOp.DeleteOutputs: DeleteOutputs(args.Last()); break;
		}
		return Success.ToInt();
	}

	static int sVersion = 5;
	static void PrintVersion()
	{
		Console.WriteLine(sVersion);
		Console.WriteLine($"{CmdOp.CodeSend}=Cutting");
	}
	static void PrintArgs()
	{
		Console.WriteLine("PlacementLayer,Heat# Position Layer,string,,=_orange");
	}
	
	static readonly Dictionary<int, string> sEngraveStatusCodes = new Dictionary<int, string>()
	{
		{ 0, "The text mark was placed successfully" },
		{ 1, "The part is not a punch part" },
		{ 2, "Size value is too small to create the text" },
		{ 3, "A valid tool could not be located for this operation" },
		{ 4, "Marking text overlaps with the part features" }
	};

	static List<string> sWarnings = new List<string>();
	static string sPlacementLyr, sProgExt = "";
	const  float EpsilonF = 0.000001f;

	/// <summary>
	/// Files with these extensions stay behind when a program folder is copied to the output.
	/// </summary>
	static string[] sUnsupportedExtns = new [] { ".~dg", ".txt", ".ic" };

	static void InitFlux()
	{
		Environment.SetEnvironmentVariable("FLUXAPI_FLAVOR", "Engine");
		Flux.API.Library.Init(Flux.API.ELib.Engine);
	}

	static IaMetaCAM sEngine;
	static void InitMetaCAM()
	{
		sEngine = MCStartup.Engine;

		if (sEngine is null)
			throw new Exception("CAM connection failure: MetaCAM");
	}

	static void InitFennozaAPI()
	{
		Lib.Init();
	}

	static void DoEtchingProcess(string file)
	{
		var ini       = new INI(file, "Header");
		var inPath    = ini.GetS("Path");
		var outPath   = ini.GetS("OutputDir");
		var nPrgs     = ini.GetN("ProgramCount");
		var nUnit     = ini.GetN("Unit");
		     sProgExt = ini.GetS("NCExt").CleanExtension();
		
	    sWarnings.Clear();

		var poslyr = (sPlacementLyr ?? "_orange").ToLower();
		// Sections run from Program1 to ProgramCount; a program with no HeatNumber is copied
		// across without touching its parts.
		for (int i = 1; i <= nPrgs; i++)
		{
			var sect = ini.SetSection($"Program{i}");
			var hnr  = sect.GetS("HeatNumber");
			var name = sect.GetS("Name");
			var dest = Path.Combine(outPath, name);
			Directory.CreateDirectory(dest);
			var src = Path.Combine(inPath, name);
			if (hnr.IsBlank())
			{
				MoveFiles(src, dest);
				continue;
			}

			bool created = false;
			var pg = sect.GetS("LTTPage");
			foreach (var pdg in Directory.GetFiles(src, "*.pdg", SearchOption.AllDirectories))
			{
				// The part id is the middle field of a file name such as "12-345-2"; see Parse.
				var info = Parse(Path.GetFileNameWithoutExtension(pdg));

				var id = info.Item2;

				var partFile = Part.ByID(id).GetFile();
				if (partFile.IsBlank() == false &&
					File.Exists(partFile))
				{
					var dgn = Flux.API.Part.Load(partFile);

					var heatNoPts = (from c in dgn.Dwg.Entities.OfType<Flux.API.E2Point>()
									 where c.Layer.Name.ToLower() == poslyr
									 select c).ToList();

					if (heatNoPts.Count > 0)
					{
						// box off set
						var bound = dgn.Dwg.Bound;
						var boundAtOrigin = Math.Abs(bound.XMin) < EpsilonF && Math.Abs(bound.YMin) < EpsilonF;

						// open the part for editing
						IaPart part = (IaPart)sEngine.OpenPart(pdg);

						// retrieve and store standard data items
						double partLength = part.GetNumericProp((int)EPartProp.PART_OAL);
						string partNumber = part.GetStringProp((int)EPartProp.PART_CUST_PART_NUM);

						foreach (var point in heatNoPts)
						{
							var x = point.Pt.X;
							var y = point.Pt.Y;

							// Points are made relative to the drawing's lower-left corner unless
							// that corner already sits at the origin. Example: bound minimum (10,
							// 5) and a point at (60, 25) engrave at (50, 20).
							if (boundAtOrigin is false)
							{
								x -= bound.XMin;
								y -= bound.YMin;
							}

							// sit the mark on the part
							int status = part.EngraveText(hnr, GetTextSize(partLength), "", x, y, 0.0, 0, 0);
							if (status != 0)
							{
								string message;
								if (!sEngraveStatusCodes.TryGetValue(status, out message))
									message = "Review heat number etch";

								sWarnings.Add($"Layout: {name}, Part: {partNumber} - {message}");
							}
						}
							
						// save changes to the part
						part.Save();

						// close the part
						part.Close();

						if (created is false)
							created = true;
					}
				}
			}

			if (created is false)
			{
				MoveFiles(src, dest);
				continue;
			}

			var lyt = Path.Combine(src, $"{name}.lyt");
			var nc = Path.ChangeExtension(lyt, sProgExt);
			var ic = Path.ChangeExtension(lyt, ".ic");
			var txt = Path.ChangeExtension(lyt, ".txt");

			MCStartup.ResaveLayout(lyt, nUnit, ic, txt, pg);

			// sWarnings is cleared once per run, not per program, so a warning in an earlier
			// program also stops NC generation for every later one.
			if (sWarnings.IsBlank())
			{
				var layout = (IaLayout)sEngine.OpenLayout(lyt);
				layout.GenerateCode(nc);
				layout.Close();
			}

			MoveFiles(src, dest);
		}

		// The engine is closed once after all programs; errors on close are ignored, and the
		// static reference is cleared either way.
		try { sEngine.Close(); }
		catch { }
		finally
		{
			sEngine = null;
		}
	}

	/// <summary>
	/// Copies only top-level files, overwriting existing ones; while any warning exists, files with
	/// the program extension are also left out.
	/// </summary>
	static void MoveFiles(string source, string dest)
	{
		foreach (var file in Directory.GetFiles(source))
		{
			var lowerCase = Path.GetExtension(file).ToLower();
			if (sUnsupportedExtns.Contains(lowerCase))
				continue;

			if (sWarnings.IsBlank() == false)
			{
				if (sProgExt.ToLower() == lowerCase.ToLower())
					continue;
			}

			var dest2 = Path.Combine(dest, Path.GetFileName(file));
			File.Copy(file, dest2, true);
		}
	}

	static void DeleteOutputs(string inifile)
	{
		if (File.Exists(inifile) is false)
			return;

		var ini = new INI(inifile);
		var set  = ini["Header"];
		var nPrgs = set.GetN("ProgramCount");
		var outdir = set.GetS("OutputDir");
		// Same numbering as DoEtchingProcess, starting at Program1; folders that cannot be deleted
		// are skipped silently.
		for (int i = 0; i < nPrgs; i++)
		{
			var sect = ini[$"Program{(i + 1)}"];
			var name = sect.GetS("Name");
			var folder = Path.Combine(outdir, name);
			try { Directory.Delete(folder, true); } catch { }
		}
	}

	static double GetTextSize(double partLength)
	{
		// Thresholds are inclusive: a length of 150 gets 3.0, 300 gets 5.0, 700 gets 8.0, and
		// anything longer gets 12.0.
		if (partLength <= 150.0)
			return 3.0;

		if (partLength <= 400.0)
			return 5.0;

		return partLength <= 700.0 ? 8.0 : 12.0;
	}

	public static (Id, Id, short) Parse(string partname)
	{
		var names = partname.Split('-');
		int prj = 0, pts = 0;
		short rev = 0;

		// Fewer than three dash-separated fields leaves all three values at 0, a non-numeric field
		// becomes 0, and fields beyond the third are ignored. Example: "12-345-2" gives (12, 345,
		// 2).
		if (names.Length >= 3)
		{
			int.TryParse(names[0], out prj);
			int.TryParse(names[1], out pts);
			short.TryParse(names[2], out rev);
		}

		return ((Id)prj, (Id)pts, rev);
	}
}
