/*
 * Runs Flux command files named on the command line. Each argument ending in .CMD or .FXCMD is
 * read as an INI file whose Header Type must be FLUXCOMMANDFILE. Its commands are dispatched by
 * their Type, either to a handler method here or to FBoost. A Count of zero means a single
 * "Command" section; otherwise "Command 1" through "Command N" run in order. Handlers read their
 * parameters from the ini and write a "code, text" Status back into it, where code 0 means
 * success. The static mIni links the dispatcher to the Status helper, so it must be set before any
 * handler reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Flux {
	public class CmdProcessor {
		/// <summary>
		/// The ini of the command being dispatched. It is assigned in Process(IniFile, string) so
		/// that Status writes into the right file, and Status depends on it having been set.
		/// </summary>
		static IniFile mIni;

		/// <summary>
		/// Every path that returns gives false. When a batch command file ran, the finally block
		/// ends the process instead of returning. The out flags reflect only the last file
		/// processed, because each Process call overwrites them.
		/// </summary>
		public static bool HandleFXCmd(string[] args, out bool dontStartIfNotRunning, out bool interactiveFXCMD) {
			interactiveFXCMD = false;
			dontStartIfNotRunning = false;

			var quit = false;
			var good = true;

			try {
				foreach (var cmdFile in args) {
					var cmd = cmdFile.ToUpper();

					// The match ignores case because cmd was uppercased, while the unchanged
					// cmdFile is passed on so the path keeps its casing.
					if (cmd.EndsWith(".CMD") || cmd.EndsWith(".FXCMD")) {
						// Since, clearly we are started with this cmdline parameter, we must be owner of the session:
						FBoost.OwnsThisSession = true;

						// Process this command:
						good &= Process(cmdFile, out interactiveFXCMD, out dontStartIfNotRunning);

						// This is  an interactive command, makes no sense to exit afterward:
						if (interactiveFXCMD) {
							// Returning here leaves quit unset, so the process stays alive for the
							// interactive command unless the permit check in finally forces an
							// exit.
							return false;
						}

						// good is combined with &=, so one failing file gives exit code 1 while
						// later files still run. For example, a failing first file and a
						// succeeding second file still exit with 1.
						quit = true;
					}
				}
			} finally {
				// There was an attempt to run FXCmd, but its not configured:
				if (! Permit.Valid && FBoost.OwnsThisSession) {
					// This check also runs when an exception escapes the loop and on the
					// interactive early return, so an invalid permit ends the process with code 1
					// in those cases too.
					quit = true;
					good = false;
				}

				// Quit using control-flow, for general exception safety:
				if (quit) {
					// Environment.Exit does not return, so an exception in flight is discarded and
					// the process ends here.
					Environment.Exit(good ? 0 : 1);
				}
			}

			return false;
		}

		/// <summary>
		/// Returns false when the Header Type is not FLUXCOMMANDFILE (compared ignoring case). It
		/// also returns false for interactive commands, which are only flagged here and left for
		/// the caller to run.
		/// </summary>
		public static bool Process(string cmdFile, out bool interactive, out bool dontStartIfNotRunning) {
			dontStartIfNotRunning = false;
			interactive = false;

			var ini = new IniFile(cmdFile, "Header");

			if (ini.GetS("Type").ToUpper() != "FLUXCOMMANDFILE") {
				return false; 
			}

			// Check if command fits in one section:
			var count = ini.GetN("Count");

			if (count == 0) {
				// The uppercased command type is kept in the shared BA.BoostCmd before it is
				// classified.
				BA.BoostCmd = ini["Command"].GetS("Type").ToUpper();

				// Special case:
				if (BA.BoostCmd == "CLOSEINTERACTIVE" || BA.BoostCmd == "DISPLAYMESSAGE") {
					// Both flags are set only for these two types. They are treated as interactive
					// and also tell the caller not to start if not running.
					interactive = dontStartIfNotRunning = true;
					return false;
				} else if (FBoost.IsInteractiveCommand(BA.BoostCmd)) {
					interactive = true;
					return false;
				} else {
					// A non-interactive single command is dispatched at once, and its success
					// becomes the result.
					return Process(ini, "Command");
				}
			}

			// Otherwise handle all commands sequentially:
			var good = true;

			// Sections are numbered from 1, so Count 3 runs "Command 1", "Command 2" and "Command
			// 3". No interactive check is made in this form, and a failure does not stop the later
			// sections.
			for (var i = 1; i <= count; ++ i) {
				if (! Process(ini, "Command " + i)) {
					good = false;
				}
			}

			return good;
		}

		/// <summary>
		/// Sets mIni before dispatching so that handlers calling Status write into this ini. An
		/// unknown Type returns false without writing any Status.
		/// </summary>
		private static bool Process(IniFile ini, string section) {
			mIni = ini;

			switch (ini[section].GetS("Type").ToUpper()) {
				case "FOLDNCCODE": return MakeFoldCode(ini);
				case "FOLDMODELGEOMETRY": return MakeFoldModelGeometry(ini);
				case "DXFTOMODEL2DPATH":  return DXFtoModel2DPath(ini);
				case "FOLDPARTRESIZE": return FPartResize.Process(ini);
				case "BNCTRANSLATE": return BNCTranslate(ini);
				case "GETFOLDSETTINGS": return GetFoldSettings(ini);
				case "BENDGEOSEQUENCE": return MakeBendSequence(ini);
				case "NC5KCRASHTEST": return NC5KCrashTest(ini);
				case "DUMPBENDTECH": return DumpBendTech(ini);
				case "DUMPBNC": return DumpBNC(ini);
				case "BULKTOOLMANIFEST": return BulkToolManifest(ini);
				case "LAYNCCODE": return MakeLayCode(ini);
				case "LTTALTRULEDIFF": return MakeLTTRuleDiff(ini);
				case "IMPORTBENDMC": return ImportBendMC(ini);
				case "EXPORTBENDMC": return ExportBendMC(ini);
				case "CONVERT3D": return Convert3D(ini);

				// FBoost:
				case "DESCRIBETOOLLIST":
				case "CLOSEINTERACTIVE":
				case "SETMACHINECONFIG":
				case "GETMACHINECONFIG":
				case "LISTWORKPLACES":
				case "DISPLAYMESSAGE":
				case "TSOINTERACTIVE":
				case "SETMATERIALS":
				case "LISTALLMACHINES":
				case "PROCESSSTATUS":
				case "LISTBENDTOOLS":
				case "LISTTOOLLISTS":
				case "GETFLUXCONFIG":
				case "SETFLUXCONFIG":
				case "DELETEMACHINE":
				case "IMPORTTOOLARV":
				case "EDITGARNISHDB":
				case "CHANGEMACHINE":
				case "AUTOCOMPUTE":
				case "INTERACTIVE":
				case "LISTINTERFACEVERSION":
				case "DESCRIBEALLTOOLLISTS":
				case "TSOBATCH":
				case "IMPORTVACUUMGRIPPER":
				case "APPLYJUPIDUCORRECTIONS": {
					// Each of these types is handed to an FBoost built from the whole ini, and its
					// Run result is returned.
					var fb = new FBoost(ini);
					return fb.Run();
				}

				default: return false;
			}
		}

		/// <summary>
		/// Loads Part1..PartN, where N is PartCount. It stops at the first part that cannot be
		/// loaded or has no bend-tech, with status 1 or 2 naming the file. On success it runs
		/// UsedToolReporter over all the parts into OutputFolder and returns true without writing a
		/// Status.
		/// </summary>
		static bool BulkToolManifest(IniFile ini) {
			try {
				LuxPanel.Create(true);

				var parts = new List<Part>();
				var folder = ini.GetS("OutputFolder");
				// Creates the output folder before any part loads; this does nothing if the folder
				// already exists.
				Directory.CreateDirectory(folder);

				var count = ini.GetN("PartCount");

				for (var i = 1; i <= count; ++ i) {
					var file = ini.GetS($"Part{i}");
					Log.OutL($"{i}. {file}");

					var part = FX.LoadPart(file);

					if (part == null) {
						return Status("1, Part could not be loaded (" + file + ")");
					}

					var bt = part.BendTech;

					if (bt == null) {
						return Status("2, Part has no bend-tech (" + file + ")");
					}

					parts.Add(part);
				}

				var urep = new UsedToolReporter();
				urep.Run(parts, false, folder);
				return true;
			} catch (Exception ex) {
				// Uses the whole exception text, not only its message.
				return Status($"3, Unexpected error ({ex})");
			}
		}

		/// <summary>
		/// Any failure, whether reading or dumping, maps to the same "1, Error" with no detail.
		/// </summary>
		static bool DumpBNC(IniFile ini) {
			try {
				var bncFile = ini.GetS("Input");
				var dumpFile = ini.GetS("Output");
				var reader = new BNCReader(bncFile);
				reader.Dump(dumpFile, true);
				return Status("0, OK");
			} catch {
				return Status("1, Error");
			}
		}

		/// <summary>
		/// If the part cannot be loaded and p is null, accessing BendTech throws and is reported as
		/// status 1. The using block closes the writer even when Dump throws.
		/// </summary>
		static bool DumpBendTech(IniFile ini) {
			try {
				var part = ini.GetS("Input");
				var dumpFile = ini.GetS("Output");
				var p = FX.LoadPart(part);
				using (var sw = new StreamWriter(dumpFile)) {
					p.BendTech.Dump(sw);
				}
				return Status("0, OK");
			} catch {
				return Status("1, Error");
			}
		}

		/// <summary>
		/// Validates that Input exists and Output is not blank before reading. Codes 1 and 2 are
		/// checked in that order, and any reader or dump exception gives 3.
		/// </summary>
		static bool BNCTranslate(IniFile ini) {
			var input = ini.GetS("Input");
			var output = ini.GetS("Output");

			if (!input.IsFile()) {
				return Status("1, Input file not found");
			}

			if (output.IsBlank()) {
				return Status("2, Output filename invalid");
			}

			BNCReader reader;

			try {
				reader = new BNCReader(input);
				// An exception while dumping is reported with the same numbered status.
				reader.Dump(output, ini.GetB("TrimZeroes"));
			} catch {
				return Status("3, Error converting BNC file");
			}

			return Status("0, OK");
		}

		/// <summary>
		/// Loads the Input part and fills a root Drawing element from its drawing, then saves the
		/// XML to Output.
		/// </summary>
		static bool DXFtoModel2DPath(IniFile ini) {
			try {
				var drawing = FX.LoadPart(ini.GetS("Input")).Dwg;
				var xDrawing = new XElement("Drawing");
				var doc = new XDocument(xDrawing);
				var fgg = new FoldCodeGeometryGenerator(null, xDrawing);
				fgg.GenerateFromDrawing(drawing);
				doc.Save(ini.GetS("Output"));
				return Status("0, OK");
			} catch (Exception ex) {
				ini.Set("Status", "1, Error during processing");
				// Newlines become spaces so that the message stays on one INI value line.
				ini.Set("Error", ex.Message.Replace("\n", " ").Replace("\r", " "));
				return false;
			}
		}

		static bool Convert3D(IniFile ini) {
			try {
				var inFile = ini.GetS("Input");
				var outFile = ini.GetS("Output");
				// Quality falls back to "ExtraLow" when it is not given.
				var qualityUI = ini.GetS("Quality", "ExtraLow");

				if (!FX.Convert3D(inFile, outFile, qualityUI)) {
					return Status("1, Conversion failed");
				}

				return Status("0, OK");
			} catch (Exception ex) {
				return Status($"2, Exception: " + ex.Message.Replace("\n", " ").Replace("\r", "").Trim());
			}
		}

		/// <summary>
		/// With Overwrite set to "1", the output folder is deleted before the machine ID is
		/// checked, so an invalid ID still removes it. Otherwise a folder that already holds files
		/// gives status 2.
		/// </summary>
		static bool ExportBendMC(IniFile ini) {
			try {
				var machineID = ini.GetN("Machine");
				var mcFolder = ini.GetS("OutputFolder");

				if (ini.GetS("Overwrite") == "1") {
					BA.DeleteDirectory(mcFolder);
				}

				// Directory.GetFiles lists only top-level files, so a folder holding only
				// subfolders counts as empty.
				if (Directory.Exists(mcFolder) && Directory.GetFiles(mcFolder).Any()) {
					return Status("2, Output folder not empty");
				}

				// The machine is loaded from mc:{Machine}/machine.curl and must be a BendMachine,
				// otherwise status 1 is reported.
				var bm = AuCurl.Load($"mc:{machineID}/machine.curl");
				var mPath = bm as BendMachine;

				if (mPath == null) {
					return Status("1, Machine ID invalid");
				}

				var ebm = new ExportBendMC(machineID);

				if (!ebm.CanExport) {
					return Status("3, Unsupported machine");
				}

				ebm.ExportTo(mcFolder, false);
				return Status("0, OK");
			} catch (Exception ex) {
				return Status($"4, Exception: " + ex.Message.Replace("\n", " ").Replace("\r", "").Trim());
			}
		}

		static bool ImportBendMC(IniFile ini) {
			try {
				var mcFolder = ini.GetS("InputFolder");
				// OutputRoot defaults to FX.DataDir + "\Machine". The target becomes root\{ID},
				// where ID is read from the MacData section of bmachine.ini, so ID 12 gives
				// ...\Machine\12.
				var fxMCRoot = ini.GetS("OutputRoot", FX.DataDir + @"\Machine");

				if (! (mcFolder + "/bmachine.ini").IsFile()) {
					return Status("1, No bmachine.ini found in input folder");
				}

				var machineID = new IniFile(mcFolder + "/bmachine.ini", "")["MacData"].GetN("ID");
				fxMCRoot += $@"\{machineID}";

				if (ini.GetS("Overwrite") == "1") {
					BA.DeleteDirectory(fxMCRoot);
				}

				if (Directory.Exists(fxMCRoot) && Directory.GetFiles(fxMCRoot).Any()) {
					return Status("3, Machine folder exists already");
				}

				var ibm = new ImportBendMC(mcFolder);
				// The ImportTo result is not used; success depends only on not throwing.
				var m = ibm.ImportTo(fxMCRoot);
				return Status("0, OK");
			} catch (Exception ex) {
				return Status($"4, Exception: " + ex.Message.Replace("\n", " ").Replace("\r", "").Trim());
			}
		}

		/// <summary>
		/// Uses FoldMachine.Default and writes its fold-code destination as NCCodeDestination into
		/// the Settings section of the Output ini.
		/// </summary>
		static bool GetFoldSettings(IniFile ini) {
			//
			// Status and Output
			//
			var output = ini.GetS("Output");

			if (output.IsBlank()) {
				return Status("1, Output filename invalid");
			}

			var fm = FoldMachine.Default;

			if (fm == null) {
				return Status("2, No fold machines");
			}

			try {
				var iniOut = new IniFile(output, "Settings");
				var camSettings = new FoldCAMSettings(fm);
				var nccodeDest = camSettings.Outputs.FoldCodeDestination;
				iniOut.Set("NCCodeDestination", nccodeDest);
				return Status("0, OK");
			} catch {
				return Status("3, Error writing to output file");
			}
		}

		/// <summary>
		/// Loads the part, auto-tools it for bending on the machine given by MachineID, then writes
		/// one BendN section per operation into Output. The codes 1 to 5 follow the order of the
		/// checks.
		/// </summary>
		static bool MakeBendSequence(IniFile ini) {
			//
			// Input
			//
			var input = ini.GetS("Input");

			if (!input.IsFile()) {
				return Status("1, Input file not found");
			}

			var part = FX.TryLoadPart(input);

			if (part == null || part.Dwg == null) {
				return Status("2, Cannot load part");
			}

			//
			// Machine
			//
			var m = BendMachine.Get(ini.GetN("MachineID"));

			if (m == null) {
				return Status("3, Machine ID incorrect");
			}

			//
			// Output
			//
			var output = ini.GetS("Output");

			if (output.IsBlank()) {
				return Status("4, Output file not specified");
			}

			//
			// Do bending auto-prog
			//
			var rslt = part.DoSwitchToBending(EDoFlags.NoGAPAdjust, m);

			if (rslt.IsBad()) {
				// The failing result is kept in Status2 alongside the numbered Status.
				ini.Set("Status2", rslt);
				return Status("5, Bend auto-tooling failed");
			}

			var bt = part.BendTech;

			//
			// Dump result
			//
			BA.DeleteFile(output);
			var iniOut = new IniFile(output, "Sequence");
			iniOut.Set("BendCount", bt.Ops.Count);
			var allBendlines = part.Dwg.Bendlines.ToList();

			// Sections are 1-based: operation 0 writes Bend1.
			for (var s = 0; s < bt.Ops.Count; ++ s) {
				var op = bt.Ops[s];
				var iniOpSection = iniOut[$"Bend{s + 1}"];
				iniOpSection.Set("Angle", op.EndTurnAngle.R2D().ToS(2));

				// Written to the section of this bend, so each bend keeps its own values.
				iniOpSection.Set("Length", op.XFullSpan.Length.ToS(2));
				// Bendlines come from each flex's PairedBendline, with null entries dropped before
				// they are counted.
				var isoLines = op.Flexes.Select(f => f.PairedBendline).NonNull().ToList();
				iniOpSection.Set("LinesCount", isoLines.Count);

				for (var fi = 0; fi < isoLines.Count; ++ fi) {
					var bendline = isoLines[fi];
					
					// We assume every bendline has two points and has no arcs / curves:
					var pt0 = bendline.Pts[0];
					var pt1 = bendline.Pts.Final();
					// Uses the first and last points, producing for example "(0,0),(100,0)".
					iniOpSection.Set($"Line{fi + 1}", $"({pt0.X},{pt0.Y}),({pt1.X},{pt1.Y})");

					// Output index of original bendline in the containing drawing:
					var index = allBendlines.IndexOf(bendline);

					// Index is the 1-based position in the drawing's bendlines, so the third
					// bendline gives 3. It is omitted when the line is not found.
					if (index != -1) {
						iniOpSection.Set($"Index{fi + 1}", (index + 1));
					}
				}
			}

			return Status("0, OK");
		}

		/// <summary>
		///   Makes fold geometry for nested fold model sections.
		/// </summary>
		static bool MakeFoldModelGeometry(IniFile ini) {
			// Reads XML from Input, dumps it into a drawing, wraps that in a new Part and saves it
			// as FX to Output. It writes Status and Error directly instead of using Status.
			try {
				var xdoc = XDocument.Load(ini.GetS("Input"));
				var dumper = new FoldModelGeomDumper(xdoc);
				var drawing = dumper.Dump(false);
				var part = new Part { Dwg = drawing };
				part.SaveFX(ini.GetS("Output"), ESaveFX.Default);
				ini.Set("Status", "0, OK");
				return true;
			} catch (Exception ex) {
				ini.Set("Status", "1, Error during processing");
				ini.Set("Error", ex.Message.Replace("\n", " ").Replace("\r", " "));
				return false;
			}
		}

		static bool NC5KCrashTest(IniFile ini) {
			// Completed (in the Command section) and Collisions are preset to 0 so that a failure
			// leaves them at 0. A failure returns false without a Status.
			ini["Command"].Set("Completed", 0);
			ini.Set("Collisions", 0);

			try {
				var cs = new Cell5KNCSim();
				cs.LoadBNC(ini.GetS("BNC"));
				cs.SetTable(ini.GetS("Table"));
				var outFolder = ini.GetS("OutputFolder");
				var coll = cs.Analyze(outFolder, ini.GetN("DumpModels"));
				// Set returns a value that allows chaining, so Collisions is set right after
				// Completed.
				ini.Set("Completed", 1).Set("Collisions", coll);
				ini.Set("OutputBNC", outFolder + "\\result.txt");
			} catch {
				return false;
			}

			return true;
		}

		/// <summary>
		/// Codes 1 to 5 follow the order of the checks. On success it reports the fold-tech
		/// ErrorCount and WarningCount together with Status 0.
		/// </summary>
		static bool MakeFoldCode(IniFile ini) {
			//
			// Input
			//
			var input = ini.GetS("Input");

			if (!input.IsFile()) {
				return Status("1, Input file not found");
			}

			var part = FX.TryLoadPart(input);

			if (part == null) {
				return Status("2, Cannot load part");
			}

			//
			// Machines
			//
			var sm = FoldMachine.Get(ini.GetS("MachineID"));

			if (sm == null) {
				return Status("3, Machine ID incorrect");
			}

			//
			// Do fold auto-prog
			//
			var rslt = part.DoSwitchToFolding(EDoFlags.Default, sm);

			if (rslt.IsBad()) {
				ini.Set("Status2", rslt);
				return Status("4, Fold auto-tooling failed");
			}

			var ft = part.FoldTech;

			//
			// Generate code
			//
			try {
				var outputDir = ini.GetS("NCOutputDir");
				ProgOutput.GenFoldCode(part, outputDir, null);
			} catch {
				return Status("5, Error generating NC code");
			}

			ini.Set("ErrorCount", ft.ErrorCount);
			ini.Set("WarningCount", ft.WarningCount);
			ini.Set("Status", "0, OK");
			return true;
		}

		static bool MakeLayCode(IniFile ini) {
			//
			// Input
			//
			var input = ini.GetS("Input");

			if (!input.IsFile()) {
				return Status("1, Input file not found");
			}

			Layout layout;

			try {
				layout = Layout.LoadFX(input, false);
			} catch {
				return Status("2, Cannot load layout");
			}

			// A null layout and a load exception both report status 2.
			if (layout == null) {
				return Status("2, Cannot load layout");
			}

			//
			// Generate and dump code
			//
			try {
				var code = layout.GenerateCode(null);
				// The assignment also sets layout.CodeFilePath to Output before the code is
				// written.
				File.WriteAllText(layout.CodeFilePath = ini.GetS("Output"), code);
			} catch {
				return Status("3, Error generating NC code");
			}

			ini.Set("Status", "0, OK");
			return true;
		}

		static bool MakeLTTRuleDiff(IniFile ini) {
			// The name of the machine:
			var machine = ini.GetS("Machine");

			// The output file name:
			var output = ini.GetS("Output"); 

			// The wattage value:
			var wattage = ini.GetN("Wattage");
						
			try {
				var data = ValdanoLTTService.AnalyzeRules(machine, wattage, null);
				File.WriteAllText(output, data);
				ini.Set("Status", "0, OK");
				return true;
			} catch (Exception ex) {
				// An analysis or write failure reports code 2 with the exception message.
				return Status("2, " + ex.Message);
			}
		}

		/// <summary>
		/// Writes into mIni and reports success only when the text starts with "0". For example,
		/// "0, OK" gives true and "3, Error generating NC code" gives false.
		/// </summary>
		static bool Status(string status) {
			mIni.Set("Status", status);
			return status.StartsWith("0");
		}
	}
}
