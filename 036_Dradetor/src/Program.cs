/*
 * Command-line entry that dispatches on its first argument and returns a CmdCode number as the
 * exit code. The CodeSend path reads a header INI listing programs and processes each one in turn.
 * For each program it copies the layout and report into an output package and gathers machine
 * configurations from the JSON nest requests the INI points to. For each machine and strategy it
 * then picks an installed cutting machine and laser page and writes a generated NC file. Machine
 * and page choices are stored in a mappings INI so later runs repeat them, and DeleteOutputs
 * removes the package files again.
 */
using Flux.API;
using Dradetor.API;
using Dradetor.Tools;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Immutable;
using ALNOLIO.Schema;

internal class Program
{
    private static readonly int sAppVersion = 1;
    /// <summary>
    /// Tolerance for matching a requested thickness to a page thickness: 2.0 matches a page at
    /// 2.0000005 but not one at 2.00001.
    /// </summary>
    private static readonly float Epsilon = 1.0E-06f;

    [STAThread]
    private static int Main(string[] args)
    {
        // Check for valid input
        if (args.Length == 0 || !Enum.TryParse<CmdOp>(args[0], out var result))
            return CmdCode.UnsupportedCommand.ToInt();
        // Any branch that ends without an early return exits with Success (0); only the argument
        // checks and CodeSend produce other codes.
        switch (result)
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
            case CmdOp.CodeSend:
                if (args.Length < 2)
                    return CmdCode.UnsupportedCommand.ToInt();

                string outputDir = null;
                // The output folder may be given in the second argument as "-OutputPath=dir", and
                // the text after '=' becomes outputDir.
                if (args[1].StartsWith("-OutputPath"))
                    outputDir = args[1].Split('=')[1];

                // The INI path is always the last argument, so with one argument after the command
                // that argument is both the option slot and the file.
                string inifile = args.LastOrDefault();
                if (!File.Exists(inifile))
                    return CmdCode.FileDoesNotExist.ToInt();

                // Any exception from library setup or code generation is collapsed into
                // FailedWithUnknownError.
                try
                {
                    InitFlux();

                    // With "-Testing", three machine ids are installed first if they are missing,
                    // so they can appear in the installed-machine scan.
                    if (args[1].StartsWith("-Testing"))
                    {
                        EnsureMachine(130001);
                        EnsureMachine(130016);
                        EnsureMachine(130073);
                    }

                    DoCodeSend(outputDir, inifile);
                }
                catch
                {
                    return CmdCode.FailedWithUnknownError.ToInt();
                }

                break;
            case CmdOp.DeleteOutputs:
                // The last argument is the INI path; a missing file is a silent no-op that still
                // returns Success.
                DeletePrograms(args.Last<string>());
                break;
        }

        return CmdCode.Success.ToInt();
    }

    private static void PrintVersion()
    {
        Console.WriteLine(Program.sAppVersion);
        Console.WriteLine($"{CmdOp.CodeSend}=Cutting");
    }

    private static void PrintArgs()
    {
    }

    private static void InitFlux()
    {
        Environment.SetEnvironmentVariable("FLUXAPI_FLAVOR", "Engine");
        Library.Init(ELib.Nest);
    }

    private static void DoCodeSend(string outputDir, string inifile)
    {
        // Opens the job INI on its "Header" section. All header values are read before the loop
        // below re-points this same object at each ProgramN section.
        INI iniFile = new INI(inifile, "Header");
        string current = iniFile.GetS("DradetorDataDir");
        // IsBlank covers both an absent key and an empty one, since GetS returns "" for a missing
        // key.
        if (current.IsBlank())
            current = "C:/ProgramData/Lanmetec/Fennoza";

        string localDir = Path.Combine(current, "Apps", "TS247PoC", "Local");
        if (!Directory.Exists(localDir))
            Directory.CreateDirectory(localDir);

        string seed = Path.Combine(localDir, "mappings.ini");

        if (outputDir.IsBlank())
            outputDir = iniFile.GetS("OutputDir");

        int programCount = iniFile.GetN("ProgramCount");
        if (!iniFile.Filename.IsFile() || programCount == 0)
            return;

        // Retrieve data from ini
        string NCExt = iniFile.GetS("NCExt");
        string programsDir = iniFile.GetS("Path");
        string reportExt = iniFile.GetS("ReportExt");
        string itemName = iniFile.GetS("PkgName");

        // Checked before itemName is appended. With no output folder the package folders are still
        // created, but no program is processed.
        bool outDirExists = !Extension.IsBlank(outputDir);

        outputDir = Path.Combine(outputDir, itemName);
        Directory.CreateDirectory(outputDir);
        string nestsDir = Path.Combine(outputDir, "Nests");
        Directory.CreateDirectory(nestsDir);

        // Keeps only installed machines whose Brand equals the expected brand string. Ids that
        // fail conversion or lookup are skipped, and if none remain the method returns without
        // output.
        ImmutableArray<MCIndex> installed = Machine.Installed;
        List<CutMachine> truMachines = new List<CutMachine>();
        foreach (MCIndex mcIndex in installed)
        {
            try
            {
                CutMachine cutMachine = CutMachine.Get(Convert.ToInt32(mcIndex.Id));
                if (cutMachine != null)
                {
                    if (cutMachine.Brand != "TruLaser")
                        continue;
                    truMachines.Add(cutMachine);
                }
            }
            catch
            {
            }
        }

        if (truMachines.Count == 0)
            return;

        // The mappings file stores machine name to machine id under [Machines] and page choices
        // under each machine-id section; Set writes go straight to disk.
        INI mappingsIni = new INI(seed)["Machines"];
        if (outDirExists)
        {
            for (int programIndex = 1; programIndex <= programCount; ++programIndex)
            {
                var programName = "Program" + programIndex.ToString();
                // SetSection returns the same INI, so job and iniFile are one object, now pointing
                // at "ProgramN" (for example "Program1" when programIndex is 1).
                var job = iniFile.SetSection(programName);
                string name = job.GetS("Name");
                int jobNum = job.GetN("JobNumber");
                // Takes the first .fxlyt in programsDir/name. Directory.GetFiles throws if that
                // folder is missing, which ends the whole run through Main's catch.
                string layoutFile = Directory.GetFiles(Path.Combine(programsDir, name), "*.fxlyt").FirstOrDefault<string>();
                if (layoutFile.IsFile())
                    File.Copy(layoutFile, Path.Combine(nestsDir, name + ".fxlyt"), true);

                string reportFile = Directory.GetFiles(Path.Combine(programsDir, name), "*." + reportExt).FirstOrDefault<string>();
                if (reportFile.IsFile())
                    File.Copy(reportFile, Path.Combine(outputDir, name + "." + reportExt), true);

                List<MachineConfiguration> mcs = new List<MachineConfiguration>();

                var jobCount = job.GetN("JobCount");
                for (int jobIndex = 0; jobIndex < jobCount; ++jobIndex)
                {
                    // Request paths are numbered from 1, so JobCount 2 reads Job1Src and Job2Src.
                    // Each file's machine configurations are pooled, duplicates included.
                    string jobSrc = job.GetS(string.Format("Job{0}Src", jobIndex + 1));
                    if (!Extension.IsBlank(jobSrc))
                    {
                        NestRequest nestRequest = File.ReadAllText(jobSrc).ParseJson<NestRequest>();
                        if (nestRequest?.Machines?.MachineConfigurations != null)
                            mcs.AddRange(nestRequest.Machines.MachineConfigurations);
                    }
                }

                if (layoutFile.IsFile() && mcs.Count != 0)
                {
                    string fluxBendMat = job.GetS("BendMaterial");
                    foreach (MachineConfiguration machineConfig in mcs)
                    {
                        string machineName = machineConfig.Machine;
                        double tsThick = machineConfig.Thickness;
                        string machineDir = Path.Combine(new string[1]
                        {
                            Path.Combine(outputDir, machineName)
                        });
                        Directory.CreateDirectory(machineDir);
                        foreach (string rawStrategy in machineConfig.Strategies)
                        {
                            // A '/' would split the folder path, so "A/B" becomes the folder "A
                            // B"; the raw name is still used in the mapping key.
                            var partitionStrategy = rawStrategy.Replace("/", " ");
                            string strategyDir = Path.Combine(machineDir, partitionStrategy);
                            Directory.CreateDirectory(strategyDir);
                            // Re-selected on each pass because the mcid indexer below moves the
                            // shared section to a machine id.
                            mappingsIni.SetSection("Machines");
                            string mcid = mappingsIni.GetS(machineName);

                            // An unknown or stale mapping falls back to the first kept machine and
                            // records it, so the same machine name resolves the same way next
                            // time.
                            CutMachine cutMachine = truMachines.Where<CutMachine>(x => x.Id == mcid).FirstOrDefault<CutMachine>();
                            if (cutMachine == null)
                            {
                                cutMachine = truMachines.FirstOrDefault<CutMachine>();
                                mappingsIni.Set(machineName, cutMachine.Id);
                                mcid = cutMachine.Id;
                            }

                            LaserDBPage laserDbPage = null;
                            try
                            {
                                IEnumerable<LaserDBPage> pages = cutMachine.LaserDB.AllowedPages;
                                var matrlPages = pages.Where<LaserDBPage>(x =>
                                    x.MatrlName == fluxBendMat && Math.Abs(tsThick - x.Thickness) <= (double)Program.Epsilon);
                                if (matrlPages.Any<LaserDBPage>())
                                {
                                    // The key looks like "Steel,1.5,Cut" under section [mcid].
                                    // mappingsIni[mcid] also leaves that section selected, so the
                                    // Set below writes into it.
                                    var matrlMapping = $"{fluxBendMat},{tsThick},{rawStrategy}";
                                    string pagename = mappingsIni[mcid].GetS(matrlMapping);
                                    if (!Extension.IsBlank(pagename))
                                    {
                                        // A stored page name that no longer matches any candidate
                                        // page is dropped, and a new page is chosen.
                                        laserDbPage = matrlPages.FirstOrDefault<LaserDBPage>(x => x.Name == pagename);
                                        if (laserDbPage == null)
                                            pagename = null;
                                    }

                                    if (Extension.IsBlank(pagename))
                                    {
                                        // Picks a random page among those that match, then stores
                                        // it so later runs reuse it instead of picking again.
                                        int pageIndex = Random.Shared.Next(matrlPages.Count<LaserDBPage>());
                                        laserDbPage = matrlPages.ElementAt<LaserDBPage>(pageIndex);
                                        mappingsIni.Set(matrlMapping, laserDbPage.Name);
                                    }
                                }

                                if (laserDbPage == null)
                                {
                                    // With no thickness match, falls back to any allowed page of
                                    // the material; with none, this strategy is skipped.
                                    laserDbPage = pages.FirstOrDefault<LaserDBPage>(x => x.MatrlName == fluxBendMat);
                                    if (laserDbPage == null)
                                        continue;
                                }
                            }
                            catch
                            {
                                // Any library error while choosing the page skips just this
                                // strategy.
                                continue;
                            }

                            // The layout is copied per strategy, so each copy carries its own
                            // machine and page when saved.
                            string filename = Path.GetFileName(layoutFile);
                            string filepath = Path.Combine(strategyDir, filename);
                            File.Copy(layoutFile, filepath, true);
                            Layout layout = Layout.Load(filepath);
                            ((IStepCollection)layout).Config.Machine = cutMachine;
                            ((IStepCollection)layout).Config.LaserPage = laserDbPage;
                            layout.Save();
                            string code = layout.GenerateCode("");
                            // The output is named name + "." + NCExt, so Part1 with "nc" becomes
                            // Part1.nc inside the strategy folder.
                            File.WriteAllText(Path.Combine(strategyDir, name + "." + NCExt), code);
                        }

                    }
                }
            }
        }
    }

    /// <summary>
    /// Deletes every file named "&lt;Name&gt;.*" for each program anywhere under the INI's
    /// OutputDir/PkgName. The package folder itself is removed only once no files at all remain in
    /// it.
    /// </summary>
    private static void DeletePrograms(string inifile)
    {
        if (!File.Exists(inifile))
            return;
        INI iniFile = new INI(inifile, "Header");
        string current = iniFile.GetS("OutputDir");
        string itemName = iniFile.GetS("PkgName");
        string path = Path.Combine(current, itemName);
        if (!Directory.Exists(path))
            return;
        int programCount = iniFile.GetN("ProgramCount");
        for (int index = 0; index < programCount; ++index)
        {
            string name = iniFile.SetSection("Program" + (index + 1).ToString()).GetS("Name");
            foreach (string file in Directory.GetFiles(path, name + ".*", SearchOption.AllDirectories))
            {
                try
                {
                    // Delete failures are ignored so that one locked file does not stop the rest.
                    File.Delete(file);
                }
                catch
                {
                }
            }
        }
        if (Enumerable.Any<string>(Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories)))
            return;
        try
        {
            Directory.Delete(path, true);
        }
        catch
        {
        }
    }
    
    private static void EnsureMachine(int id)
    {
        // Installs the machine only when lookup by id returns nothing, so repeated calls add
        // nothing new.
        var mc = CutMachine.Get(id);
        if (mc != null)
            return;

        Machine.Install(id.ToString(), false);
    }    
}

public static class Extension
{
    /// <summary>
    /// Only null or empty text counts as blank; whitespace-only text does not.
    /// </summary>
    public static bool IsBlank(this string str) => string.IsNullOrEmpty(str);

    /// <summary>
    /// Any exception from the file check is read as false.
    /// </summary>
    public static bool IsFile(this string path)
    {
        if (IsBlank(path))
            return false;
        try
        {
            return File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsDir(this string path)
    {
        if (IsBlank(path))
            return false;
        try
        {
            return Directory.Exists(path);
        }
        catch
        {
            return false;
        }
    }
}
