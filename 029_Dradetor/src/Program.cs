/*
 * Command-line entry point: the first argument names a CmdOp and the process exit code is a
 * CmdCode. AutoTool reads a command INI, opens and configures the part, optionally runs automatic
 * tooling, applies bend tools through LanlaRen, writes ToolingStatus into the INI's Results
 * section and saves the part to the Output path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dradetor.API;
using Dradetor.Tools;

internal class Program
{
	private static int Version = 2;

	[STAThread]
	private static int Main(string[] args)
	{
		// ParseArgs runs first so "-key=value" options are removed and args[0] is the command file
		// path.
		static void DoAutoTool(List<string> args)
		{
			Lib.Init();
			var dictArgs = CmdExtensions.ParseArgs(args);
			if (args[0].IsBlank() || !System.IO.File.Exists(args[0]))
				throw new CmdException(CmdCode.InvalidOrMissingCommandFile, "Invalid or missing command file");
			var eng = MCAM.Engine ?? throw new CmdException(CmdCode.MetaCAMConnectionFailed, "Cannot connect to MetaCAM");
			// Header is the default section for Input, MachineID, Material, Thickness, PartID and
			// Output.
			var ini = new INI(args[0], "Header");
			MetaCAMLib.IaPart? part = null;
			try
			{
				// Extract arguments
				var input = ini.GetS("Input");
				part = (MetaCAMLib.IaPart?)eng.OpenPart(input);
				var x = ini.GetN("MachineID");
				part.Machine = x;
				var mat = ini.GetS("Material");
				// Material is reassigned only when it differs ignoring case; thickness only when
				// it differs by at least 1e-3.
				if (!mat.EqualIC(part.Material))
					part.Material = mat;
				var thk = ini.GetD("Thickness");
				if (!thk.EqThk(part.thickness))
					part.thickness = thk;
				part.Pane = 1;

				// These entries feed the LanlaRen constructor; Add throws if the caller already
				// passed the same key as an "-key=value" option.
				dictArgs.Add("InputPath", System.IO.Directory.GetParent(input)?.ToString() ?? string.Empty);
				dictArgs.Add("Material", mat);
				dictArgs.Add("Thickness", thk.ToString());
				// Bend-only mode needs an option that parses as true; when absent, full automatic
				// tooling runs first.
				var bIsBendOnly = dictArgs.TryGetValue("IsBendOnly", out string? cIsBendOnly) && bool.TryParse(cIsBendOnly, out var isBendOnlyValue) && isBendOnlyValue;
				if (!bIsBendOnly)
					part.AutoTool();
				var pIStatus = Part.ByID((Id)ini.GetN("PartID"));
				var m = Machine.Get(x);
				Status? ts = null;
				if (pIStatus != null)
				{
					ts = pIStatus.GetToolingStatus(m, eng);
					if (!bIsBendOnly && !ts.IsFeasible())
						ini["Results"].Set("ToolingStatus", ts.ToS());
				}
				var bendStatus = new LanlaRen(dictArgs).ApplyTooling(part);
				// In bend-only mode, or when tooling did not end in Error, the bend result
				// replaces the stored status.
				if (ts != null && (bIsBendOnly || ts.Value != EStatus.Error))
				{
					if (bendStatus.Equals(LanlaRen.BendStatus.OK))
						ts.Reset();
					else
						ts = Status.New(ErrorCode.ToolGenerationFailedRemovedBend);
					ini["Results"].Set("ToolingStatus", ts.ToS());
				}
				part.ZoomExtents();
				part.DoSequencing(0);
				var output = ini["Header"].GetS("Output");
				part.SaveAs(output);
			}
			finally
			{
				try
				{
					// Errors from Close are swallowed so they cannot replace an exception from the
					// try block.
					part?.Close();
				}
				catch { }
			}
		}

		static void PrintArgs()
		{
			Console.WriteLine("DefaultBendTool,Default BendTool,string,,=50");
			Console.WriteLine("IsBendOnly,Keep bend-tool only,bool,,=true");
		}
		static void PrintVersion()
		{
			Console.WriteLine($"{Version}");
			Console.WriteLine($"{CmdOp.AutoTool}=Cutting");
			Console.WriteLine("CAM=MetaCAM");
		}
		if (args.Length == 0)
			return CmdCode.InvalidOrMissingCommandFile.ToInt();

		// Parsing is case-sensitive and also accepts numbers, e.g. "9" gives AutoTool; parsed
		// operations without a case below return Success.
		if (!Enum.TryParse<CmdOp>(args[0], out var cmdOp))
           return CmdCode.UnsupportedCommand.ToInt();

        try
        {
            switch (cmdOp)
            {
                case CmdOp.Version:
                    PrintVersion();
                    break;
                case CmdOp.Ping:
                    Console.WriteLine("Success");
                    break;
                case CmdOp.GetArgs:
                    PrintArgs();
                    break;
                case CmdOp.AutoTool:
					// AutoTool needs the command file path after the operation name.
					if (args.Length < 2)
					{
						Console.WriteLine("Invalid or missing command file");
						return CmdCode.InvalidOrMissingCommandFile.ToInt();
					}
					DoAutoTool([.. args.Skip(1)]);
					break;
            }
        }
        catch (CmdException ce)
        {
			Console.WriteLine(ce.Message);
			return ce.Code.ToInt();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return CmdCode.FailedWithUnknownError.ToInt();
        }
		return CmdCode.Success.ToInt();
    }
}
