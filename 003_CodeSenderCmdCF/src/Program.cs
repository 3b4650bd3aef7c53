/*
 * Copies or generates cutting-machine NC programs, reports and CSV files for the programs listed
 * in an INI job file, and can bundle NC programs into one package file. Main picks the operation
 * from the first argument. CodeSend and DeleteOutputs pass the remaining arguments to Init, which
 * stores them in static fields, and then ExportFiles or DeleteFiles walks the job file's Program
 * sections. Export first fills the configured NC, report and CSV folders. When the machine group
 * ID is positive, it then produces code through the Flux library for the group's ReportSender
 * cutting machines that a program is not assigned to, and writes per-machine packages through
 * GeneratePkg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Dradetor.Tools;
using Dradetor.API;
using Flux.API;

namespace CodeSender.Cmd.CF
{
    /// <summary>
    /// All settings are static fields that Init fills and the export and delete methods read, so
    /// they hold for one command per process run.
    /// </summary>
    class Program
    {
        /// <summary>
        /// These are the target folders for copied NC, report and CSV files, and a blank value
        /// turns that kind of output off. When the key is absent, Init replaces the empty default
        /// with null, because Dictionary.TryGetValue writes default on a miss.
        /// </summary>
        static string sExportNCPath = "";
        static string sExportReportPath = "";
        static string sExportCSVPath = "";
        /// <summary>
        /// Set from CreatePkg, and false when the value is missing or can't be parsed, since
        /// bool.TryParse writes false on failure. It also gates package writing for group machines
        /// in ExportFiles.
        /// </summary>
        static bool sDoCreatePkg = false;
        /// <summary>
        /// Values below 1 turn off the machine-group pass in both ExportFiles and DeleteFiles;
        /// int.TryParse leaves 0 on bad input.
        /// </summary>
        static int sMachineGroupID = 0;
        /// <summary>
        /// When true, GeneratePkg writes packages without NC contents, and ExportFiles installs a
        /// Flux machine that fails to load.
        /// </summary>
        static bool sTesting = false;
        static int Version = 5;
        /// <summary>
        /// Index into sSortChoices that is handed to SortPrograms; 0 or less keeps the input order.
        /// </summary>
        static int sSortIdx = 0;
        /// <summary>
        /// Keyed by machine name, each entry holds that machine's NC folder and the programs
        /// collected for its package. ExportFiles creates an entry only when that machine builds a
        /// package or the job regenerates.
        /// </summary>
        static Dictionary<string, (string, List<ProgramInfo>)> sGroupMachinesPrograms = new Dictionary<string, (string, List<ProgramInfo>)>();
        /// <summary>
        /// Order matters here: each name's position is its sort index, and PrintArgs publishes this
        /// list as the allowed SortPrgms values.
        /// </summary>
        static List<string> sSortChoices = new List<string> { "None", "Sheet" };


        [STAThread]
        static int Main(string[] args)
        {

            // A run with no command at all counts as success and does nothing.
            if (args.Length == 0)
            { return 0; }

            CmdOp co;

            // The command text must match a CmdOp member; Enum.TryParse without ignoreCase is
            // case-sensitive.
            if (!Enum.TryParse(args[0], out co))
            { return CmdCode.UnsupportedCommand.ToInt(); }

            // Any exception from the chosen operation is reduced to its message on the console and
            // the FailedWithUnknownError exit code.
            try
            {
                switch (co)
                {
                    case CmdOp.Version:
                        PrintVersion();
                        break;
                    case CmdOp.GetArgs:
                    case CmdOp.Ping:
                        PrintArgs();
                        break;
                    case CmdOp.CodeSend:
                    case CmdOp.DeleteOutputs:
                        // After the command word, the first remaining argument is the job INI file
                        // path; ParseArgs turns the arguments into the key/value settings that
                        // Init reads.
                        var lArgs = args.Skip(1).ToList();

                        var lPost = lArgs.ParseArgs();

                        // A blank job file path ends the run with code 0 before any setting is
                        // applied.
                        if (lArgs[0].IsBlank())
                        { return 0; }

                        // Must run before ExportFiles or DeleteFiles, which read only the static
                        // fields it fills.
                        Init(lPost);

                        if (co == CmdOp.CodeSend) 
                        {
                            ExportFiles(lArgs[0]);
                        }
                        else 
                        {
                            DeleteFiles(lArgs[0]);
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return CmdCode.FailedWithUnknownError.ToInt();
            }
            return CmdCode.Success.ToInt();
        }

        static void InitFennoza()
        { 
            Dradetor.API.Lib.Init();
        }

        static void InitFlux()
        {
            // Unless PRAXDEVELOPER is exactly "1", FLUXAPI_FLAVOR is set to Engine for this
            // process only, before Flux.API.Library.Init runs.
            if(Environment.GetEnvironmentVariable("PRAXDEVELOPER") != "1")
            {

                // Set environment variable for the duration of this process
                Environment.SetEnvironmentVariable("FLUXAPI_FLAVOR", "Engine");
            }

            Flux.API.Library.Init(Flux.API.ELib.engine | Flux.API.ELib.req | Flux.API.ELib.utilities);
        }

        static void Init(Dictionary<string, string> args)
        {
            // A missing key sets the field to null, overwriting its empty default.
            args.TryGetValue("NCPath", out sExportNCPath);
            args.TryGetValue("ReportPath", out sExportReportPath);
            args.TryGetValue("CSVPath", out sExportCSVPath);

            // Output folders are created up front so that the later File.Copy and WriteAllText
            // calls have a target.
            if(!sExportNCPath.IsBlank() && !sExportNCPath.IsDir())
            {
                Directory.CreateDirectory(sExportNCPath);
            }

            if(!sExportReportPath.IsBlank() && !sExportReportPath.IsDir())
            {
                Directory.CreateDirectory(sExportReportPath);
            }

            if (!sExportCSVPath.IsBlank() && !sExportCSVPath.IsDir())
            {
                Directory.CreateDirectory(sExportCSVPath);
            }

            string lCreatePkg;

            if (args.TryGetValue("CreatePkg", out lCreatePkg))
            {
                bool.TryParse(lCreatePkg, out sDoCreatePkg);
            }

            string lIDStr;

            if (args.TryGetValue("MachineGroupID", out lIDStr))
            {
                int.TryParse(lIDStr, out sMachineGroupID);
            }

            string lTestingStr;

            if (args.TryGetValue("Testing", out lTestingStr))
            {
                bool.TryParse(lTestingStr, out sTesting);
            }

            string lSort;

            // Example: SortPrgms=Sheet gives 1, None or a blank value gives 0, and an unlisted
            // value gives -1 from IndexOf, which SortPrograms treats like 0.
            if (args.TryGetValue("SortPrgms", out lSort))
            {
                sSortIdx = lSort.IsBlank() ? 0 : sSortChoices.IndexOf(lSort);
            }
        }

        /// <summary>
        /// Removes the outputs made for each program in the job file, first from the configured
        /// folders and then from the other group machines' folders. It also stamps the header
        /// package name onto the programs' layouts.
        /// </summary>
        static void DeleteFiles(string file)
        {
            // Nothing is done unless at least one output folder is configured.
            if (!sExportNCPath.IsBlank() || !sExportReportPath.IsBlank() || !sExportCSVPath.IsBlank())
            {
                var lIni = new INI(file, "Header");

                int lProgramCount = lIni.GetN("ProgramCount");

                // A missing job file or a program count of zero ends the call here.
                if (!lIni.Filename.IsFile() || lProgramCount == 0) { return; }

                string lNCExt = lIni.GetS("NCExt");
                string lReportExt = lIni.GetS("ReportExt");
                string lPkgName = lIni.GetS("PkgName");

                var lIDs = new List<int>();

                for (int i = 1; i <= lProgramCount; i++)
                {
                    // Sections are numbered Program1 to ProgramN. The ID read after selecting the
                    // section is collected for the layout update below.
                    string lProgramName = lIni.SetSection("Program" + i).GetS("Name");

                    lIDs.Add(lIni.GetN("ID")); 

                    if (!sExportNCPath.IsBlank())
                    {
                        // File names are rebuilt from the program name and the header extension,
                        // matching the names ExportFiles copies to; files that don't exist are
                        // skipped.
                        string lNCFile = Path.Combine(sExportNCPath, lProgramName + "." + lNCExt);

                        if (lNCFile.IsFile()) { File.Delete(lNCFile); }

                    }

                    if (!sExportReportPath.IsBlank())
                    {
                        string lReportFile = Path.Combine(sExportReportPath, lProgramName + "." + lReportExt);

                        if (lReportFile.IsFile()) { File.Delete(lReportFile); }
                    }

                    if (!sExportCSVPath.IsBlank())
                    {
                        string lCSVFile = Path.Combine(sExportCSVPath, lProgramName + ".csv");

                        if (lCSVFile.IsFile()) { File.Delete(lCSVFile); }
                    }
                }

                // Fennoza must be initialised before layouts are looked up or machines are listed.
                InitFennoza();

                if (!sExportNCPath.IsBlank())
                {
                    // Writes the header PkgName onto each listed layout and saves it. This name
                    // has no NC extension, unlike the one GeneratePkg stores.
                    SetLytPkgName(lIDs, lPkgName);
                }

                // The group pass below needs a positive machine group ID.
                if(sMachineGroupID < 1)
                { return; }

                // Selects cutting machines whose code sender is ReportSender and whose
                // MachineGroupID setting, cast to int, equals the configured group.
                var lMachines = Dradetor.API.Machine.Available.Where(x => x.Process == "Cutting").Select(x => Dradetor.API.CutMachine.Get(x.ID)).Where(x => x.CodeSender == "ReportSender").Where(x => (int)x.CSArgs["MachineGroupID"] == sMachineGroupID).ToList();

                foreach (var lMachine in lMachines)
                {
                    // Each machine's own output folders come from its CSArgs, and a missing entry
                    // gives a null path.
                    lMachine.CSArgs.TryGetValue("NCPath", out var lNCOut);

                    string lNCPath = lNCOut?.ToString();

                    lMachine.CSArgs.TryGetValue("ReportPath", out var lReportOut);

                    string lReportPath = lReportOut?.ToString();

                    lMachine.CSArgs.TryGetValue("CSVPath", out var lCSVOut);

                    string lCSVPath = lCSVOut?.ToString();

                    for (int i = 1; i <= lProgramCount; i++)
                    {
                        INI lPrgmIni = lIni.SetSection("Program" + i);

                        string lProgramName = lPrgmIni.GetS("Name");

                        // Programs assigned to this machine itself are skipped, because the group
                        // pass in ExportFiles only writes code for the other programs into these
                        // folders.
                        if (lPrgmIni.GetN("Machine") == lMachine.ID)
                        { continue; }

                        if (!lNCPath.IsBlank())
                        {
                            string lNCFile = Path.Combine(lNCPath, lProgramName + "." + lNCExt);

                            if (lNCFile.IsFile()) { File.Delete(lNCFile); }

                        }

                        if (!lReportPath.IsBlank())
                        {
                            string lReportFile = Path.Combine(lReportPath, lProgramName + "." + lReportExt);

                            if (lReportFile.IsFile()) { File.Delete(lReportFile); }
                        }

                        if (!lCSVPath.IsBlank())
                        {
                            string lCSVFile = Path.Combine(lCSVPath, lProgramName + ".csv");

                            if (lCSVFile.IsFile()) { File.Delete(lCSVFile); }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Stamps pkgname on each layout found by ID and saves it; IDs with no layout are ignored.
        /// </summary>
        static void SetLytPkgName(IEnumerable<int> lytids, string pkgname)
        {
            if (!lytids.Any())
            { return; }
            foreach (var lLytID in lytids)
            {
                var lLayout = Dradetor.API.Layout.ByID((Dradetor.Id)lLytID);

                if (lLayout != null)
                {
                    lLayout.PkgName = pkgname;
                    lLayout.Save();
                }
            }
        }

        /// <summary>
        /// Fills the configured output folders from the job file and, when a machine group is set,
        /// produces code for the group's machines, building packages where asked.
        /// </summary>
        static void ExportFiles(string file)
        {
            var lIni = new INI(file, "Header");

            int lProgramCount = lIni.GetN("ProgramCount");

            if (!lIni.Filename.IsFile() || lProgramCount == 0) { return; }

            string lNCExt = lIni.GetS("NCExt");
            string lPath = lIni.GetS("Path");

            string lReportExt = lIni.GetS("ReportExt");
            string lPkgName = lIni.GetS("PkgName");

            // A Regenerate value above 0 makes the run re-collect NC files already in the output
            // folders instead of copying from the job folder. LastLytID then decides whether a
            // package is rebuilt.
            int lLastLytID = lIni.GetN("LastLytID");

            bool lRegen = lIni.GetN("Regenerate") > 0;

            if (!sExportNCPath.IsBlank() || !sExportReportPath.IsBlank() || !sExportCSVPath.IsBlank())
            {
                InitFennoza();

                var lPrograms = new List<ProgramInfo>();

                for (int i = 1; i <= lProgramCount; i++)
                {
                    // Shelf and ID are read after SetSection selects this program's section.
                    string lProgramName = lIni.SetSection("Program" + i).GetS("Name");

                    string lShelf = lIni.GetS("Shelf");

                    int lProdID = lIni.GetN("ID");

                    string lNCSrcFile = "";

                    string lNCDestFile = "";


                    // In regenerate mode the NC file is looked up by its exact name in the NC
                    // output folder. Any existing package file there is deleted so that it can be
                    // written again.
                    if (lRegen)
                    {
                        // Re-gather the files

                        lNCSrcFile = Directory.GetFiles(Path.Combine(sExportNCPath), lProgramName + "." + lNCExt).FirstOrDefault();

                        lNCDestFile = Directory.GetFiles(Path.Combine(sExportNCPath), lPkgName + "." + lNCExt).FirstOrDefault();

                        if (lNCDestFile != null && lNCDestFile.IsFile())
                        { File.Delete(lNCDestFile); }


                        (string, Size2) lShtProps = GatherShtProps(lIni);

                        // A program whose NC file was not found gets an empty NCFile, and
                        // GeneratePkg leaves it out of the package.
                        lPrograms.Add(new ProgramInfo(lProdID, lNCSrcFile ?? "", lProgramName, lIni.GetS("JobNumber"), lIni.GetN("Copies"), lShelf, lShtProps));
                    }
                    else
                    {
                        // Copying Files
                        if (!sExportNCPath.IsBlank())
                        {
                            // Uses the first file with the NC extension in the program's own
                            // folder under the header Path. The shelf is written into that source
                            // file in place, and the file is then copied under the program's name,
                            // overwriting any earlier copy.
                            lNCSrcFile = Directory.GetFiles(Path.Combine(lPath, lProgramName), "*." + lNCExt).FirstOrDefault();

                            if (lNCSrcFile != null && lNCSrcFile.IsFile())
                            {
                                if (!lShelf.IsBlank())
                                {
                                    UpdateNCPlanInfo(lNCSrcFile, lShelf);
                                }
                                File.Copy(lNCSrcFile, Path.Combine(sExportNCPath, lProgramName + "." + lNCExt), true);
                            }
                        }

                        if (!sExportReportPath.IsBlank())
                        {
                            var lReportSrcFile = Directory.GetFiles(Path.Combine(lPath, lProgramName), "*." + lReportExt).FirstOrDefault();

                            if (lReportSrcFile != null && lReportSrcFile.IsFile())
                            {
                                File.Copy(lReportSrcFile, Path.Combine(sExportReportPath, lProgramName + "." + lReportExt), true);
                            }
                        }

                        if (!sExportCSVPath.IsBlank())
                        {
                            var lCSVSrcFile = Directory.GetFiles(Path.Combine(lPath, lProgramName), "*.csv").FirstOrDefault();

                            if (lCSVSrcFile != null && lCSVSrcFile.IsFile())
                            {
                                File.Copy(lCSVSrcFile, Path.Combine(sExportCSVPath, lProgramName + ".csv"), true);
                            }
                        }

                        // Programs are collected only when a package is requested. The recorded
                        // NCFile is the source path, so the package reads the shelf-updated
                        // source.
                        if (sDoCreatePkg)
                        {
                            (string, Size2) lShtProps = GatherShtProps(lIni);

                            lPrograms.Add(new ProgramInfo(lProdID, lNCSrcFile ?? "", lProgramName, lIni.GetS("JobNumber"), lIni.GetN("Copies"), lShelf, lShtProps));
                        }
                    }
                }

                if (!sExportNCPath.IsBlank())
                {

                    // When regenerating, the package is rebuilt only if LastLytID is 0, and
                    // layouts are not renamed. A normal export builds the package with the layout
                    // update when CreatePkg is set. Example: Regenerate=1 with LastLytID=5 writes
                    // no package here.
                    if (lRegen && lLastLytID == 0)
                    {
                        GeneratePkg(file, sExportNCPath, SortPrograms(lPrograms, sSortIdx), false);
                    }
                    else if (!lRegen && sDoCreatePkg)
                    {
                        GeneratePkg(file, sExportNCPath, SortPrograms(lPrograms, sSortIdx));
                    }
                }


                if (sMachineGroupID < 1)
                { return; }

                // Flux must be initialised before the Flux machines and layouts below are loaded.
                InitFlux();

                var lMachines = Dradetor.API.Machine.Available.Where(x => x.Process == "Cutting").Select(x => Dradetor.API.CutMachine.Get(x.ID)).Where(x => x.CodeSender == "ReportSender").Where(x => (int)x.CSArgs["MachineGroupID"] == sMachineGroupID).ToList();

                foreach (var lMachine in lMachines)
                {
                    lMachine.CSArgs.TryGetValue("NCPath", out var lNCOut);

                    string lNCPath = lNCOut?.ToString();

                    if (!string.IsNullOrEmpty(lNCPath) && !Directory.Exists(lNCPath))
                    {
                        Directory.CreateDirectory(lNCPath);
                    }

                    lMachine.CSArgs.TryGetValue("ReportPath", out var lReportOut);

                    string lReportPath = lReportOut?.ToString();

                    if (!string.IsNullOrEmpty(lReportPath) && !Directory.Exists(lReportPath))
                    {
                        Directory.CreateDirectory(lReportPath);
                    }

                    lMachine.CSArgs.TryGetValue("CSVPath", out var lCSVOut);

                    string lCSVPath = lCSVOut?.ToString();

                    if (!string.IsNullOrEmpty(lCSVPath) && !Directory.Exists(lCSVPath))
                    {
                        Directory.CreateDirectory(lCSVPath);
                    }

                    lMachine.CSArgs.TryGetValue("CreatePkg", out var lMachCreatePkg);

                    lMachine.CSArgs.TryGetValue("SortPrgms", out var lMachSortPrgms);

                    // Each machine has its own sort choice. A value that is not a string means no
                    // sorting, and an unknown name gives -1, which also means no sorting.
                    int lSortIdx = lMachSortPrgms is string lSortStr ? sSortChoices.IndexOf(lSortStr) : 0;

                    // Only a bool true in the machine's settings enables collecting programs for
                    // its package.
                    bool lCreatePkg = lMachCreatePkg is bool lCreate && lCreate;

                    // The entry is created once per machine name in this process. On a miss the
                    // out variable holds a default tuple, which is filled before it is stored.
                    if((lCreatePkg || lRegen) && !sGroupMachinesPrograms.TryGetValue(lMachine.Name, out var lGroupPrograms))
                    {
                        lGroupPrograms.Item1 = lNCPath;
                        lGroupPrograms.Item2 = new List<ProgramInfo>();
                        sGroupMachinesPrograms[lMachine.Name] = lGroupPrograms;
                    }

                    for (int i = 1; i <= lProgramCount; i++)
                    {
                        INI lPrgmIni = lIni.SetSection($"Program{i}");

                        string lProgramName = lPrgmIni.GetS("Name");

                        int lMachID = lPrgmIni.GetN("Machine");

                        int lCopies = lPrgmIni.GetN("Copies");

                        int lProdID = lIni.GetN("ID");

                        string lNCSrcFile = "";

                        string lNCDestFile = "";

                        // Programs already assigned to this machine, and any machine flagged
                        // IsMCAM, get no generated code.
                        if (lMachine.ID == lMachID || lMachine.IsMCAM)
                        { continue; }

                        string lJobNumber = lIni.GetS("JobNumber");

                        string lShelf = lIni.GetS("Shelf");


                        // Regenerate mode re-collects NC files from the machine's NC folder and
                        // deletes its old package file. The sGroupMachinesPrograms entry exists
                        // because lRegen alone causes it to be created above.
                        if (lRegen)
                        {
                            // Re-gather the files

                            lNCSrcFile = Directory.GetFiles(Path.Combine(lNCPath), lProgramName + "." + lNCExt).FirstOrDefault();

                            lNCDestFile = Directory.GetFiles(Path.Combine(lNCPath), lPkgName + "." + lNCExt).FirstOrDefault();

                            if (lNCDestFile != null && lNCDestFile.IsFile())
                            { File.Delete(lNCDestFile); }

                            (string, Size2) lShtProps = GatherShtProps(lIni);

                            lPrograms.Add(new ProgramInfo(lProdID, lNCSrcFile ?? "", lProgramName, lIni.GetS("JobNumber"), lIni.GetN("Copies"), lShelf, lShtProps));

                            sGroupMachinesPrograms[lMachine.Name].Item2.Add(new ProgramInfo(lProdID, lNCSrcFile ?? "", lProgramName, lJobNumber, lCopies, lShelf, lShtProps));
                        }
                        else
                        {
                            // The Dradetor layout is found by the program name plus .fxlyt. The
                            // program is skipped when the layout is missing, its ID is 0, or no
                            // LTT page name exists for this machine.
                            var lLayout = Dradetor.API.Layout.ByName(lProgramName + ".fxlyt");

                            if (lLayout == null || lLayout.ID == 0)
                            { continue; }

                            string lNewLTT = Dradetor.API.Util.GetLTTPageName(lMachine.ID, lLayout.RM);

                            if (string.IsNullOrEmpty(lNewLTT))
                            { continue; }

                            Flux.API.CutMachine lTargetMach = null;

                            // A failure to load the Flux machine is swallowed. In testing mode the
                            // machine is installed and loaded once more; otherwise the program is
                            // skipped.
                            try
                            {
                                lTargetMach = Flux.API.CutMachine.Get(lMachine.ID);
                            }
                            catch { }

                            if (lTargetMach == null)
                            {
                                if (sTesting)
                                {
                                    Flux.API.Machine.Install(lMachine.ID.ToString(), false);

                                    lTargetMach = Flux.API.CutMachine.Get(lMachine.ID);
                                }
                                if (lTargetMach == null)
                                { continue; }
                            }

                            // The machine's allowed laser pages must include the LTT page name, or
                            // the program is skipped.
                            var lTargetCutPage = lTargetMach.LaserDB.AllowedPages.Where(x => x.Name == lNewLTT).FirstOrDefault();

                            if (lTargetCutPage == null)
                            { continue; }

                            // The job's .fxlyt is copied into the machine's NC folder, and that
                            // copy is set to this machine and laser page and saved before code is
                            // generated, so the file under the job Path is not changed.
                            string lSrcLytPathFile = Directory.GetFiles(Path.Combine(lPath, lProgramName), "*.fxlyt").FirstOrDefault();

                            if (!File.Exists(lSrcLytPathFile))
                            { continue; }

                            string lLytFile = Path.GetFileName(lSrcLytPathFile);

                            string lDestLytPathFile = Path.Combine(lNCPath, lLytFile);

                            File.Copy(lSrcLytPathFile, lDestLytPathFile, true);

                            var lTempLayout = Flux.API.Layout.Load(lDestLytPathFile);

                            lTempLayout.Config.Machine = lTargetMach;
                            lTempLayout.Config.LaserPage = lTargetCutPage;

                            lTempLayout.Save();


                            // The NC file takes the layout file's base name, not the program name.
                            // Example: Path/P1/abc.fxlyt with NCExt nc gives abc.nc in the
                            // machine's NC folder.
                            var lNCPathFile = Path.Combine(lNCPath, Path.GetFileName(Path.ChangeExtension(lDestLytPathFile, lNCExt ?? "")));

                            var lNCCode = lTempLayout.GenerateCode(lNCPathFile);

                            File.WriteAllText(lNCPathFile, lNCCode);

                            if (!lShelf.IsBlank())
                            {
                                UpdateNCPlanInfo(lNCPathFile, lShelf);
                            }

                            // Report and CSV output come from the Dradetor layout and go to the
                            // machine's report and CSV folders.
                            lLayout.GenerateReport(lNCPathFile, lMachine.ID, lNewLTT, lReportPath, lCSVPath);

                            if(lCreatePkg)
                            {
                                (string, Size2) lShtProps = GatherShtProps(lIni);

                                // The package entry points at the generated NC file; the entry
                                // exists because lCreatePkg caused it to be created above.
                                sGroupMachinesPrograms[lMachine.Name].Item2.Add(new ProgramInfo(lProdID, lNCPathFile, lProgramName, lJobNumber, lCopies, lShelf, lShtProps));
                            }
                            
                            // The temporary layout copy is removed once the code and reports are
                            // written.
                            File.Delete(lDestLytPathFile);

                        }



                    }
                    // The machine's CreatePkg setting controls collection, but a normal export
                    // writes the package only when the global CreatePkg flag is also set. The
                    // package goes to the NC folder stored with the entry.
                    if((lCreatePkg || lRegen) && sGroupMachinesPrograms.TryGetValue(lMachine.Name, out var lMachGroupPrograms) && lMachGroupPrograms.Item2.Any())
                    {
                        if (lRegen && lLastLytID == 0)
                        {
                            GeneratePkg(file, lMachGroupPrograms.Item1, SortPrograms(lMachGroupPrograms.Item2, lSortIdx), false);
                        }
                        else if (!lRegen && sDoCreatePkg)
                        {
                            GeneratePkg(file, lMachGroupPrograms.Item1, SortPrograms(lMachGroupPrograms.Item2, lSortIdx));
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Reads SheetSize from the currently selected section and splits it on the bar. The text
        /// needs at least two parts: the first is the sheet name, and the second is handed to the
        /// Size2 constructor.
        /// </summary>
        static (string, Size2) GatherShtProps(INI ini)
        {
            string[] lShtProps = ini.GetS("SheetSize").Trim().Split("|");

            return (lShtProps[0], new Size2(lShtProps[1]));
        }

        /// <summary>
        /// With sortid 1 or more, programs are grouped by sheet name in order of first appearance,
        /// and each group is ordered by sheet X, then Y. Otherwise the same list is returned.
        /// Example: A(M, X3), B(S, X1), C(M, X1) becomes C, A, B.
        /// </summary>
        static List<ProgramInfo> SortPrograms(List<ProgramInfo> programs, int sortid)
        {
            if(sortid <= 0) { return programs; }

            var lRetPrograms  = new List<ProgramInfo>();

            foreach(var lGroup in programs.GroupBy(x=>x.ShtProps.Item1))
            {
                lRetPrograms.AddRange(lGroup.OrderBy(x=>x.ShtProps.Item2.X).ThenBy(x=>x.ShtProps.Item2.Y));
            }

            return lRetPrograms;
        }

        /// <param name="doUpdate">Update the Overview / Item Report -- This happens when not using producer as the initiator</param>
        static void GeneratePkg(string file, string programDir, List<ProgramInfo> prgmInfo = null, bool doUpdate = true)
        {
            // The job file is read again so that the package name and the declared row count come
            // from its header; a missing file, zero programs or an empty prgmInfo end the call
            // without writing.
            var lIni = new INI(file, "Header");

            int lProgramCount = lIni.GetN("ProgramCount");

            string lNCExt = lIni.GetS("NCExt");

            if (!lIni.Filename.IsFile() || lProgramCount == 0) { return; }

            // Example: PkgName JOB with NCExt nc gives the package file JOB.nc.
            string lPkgName = lIni.GetS("PkgName") + "." + lNCExt;

            if(prgmInfo == null || prgmInfo.Count == 0)
            { return; }

            StringBuilder lSB = new StringBuilder(1024);

            StringBuilder lTemplateSB = new StringBuilder(512);

            // The package starts with a fixed order-table block: six MM column definitions,
            // announced by ZA,MM,6, then the DA rows, then the closing markers.
            lTemplateSB.AppendLine("BD")
                        .AppendLine("SET_METRIC")
                        .AppendLine("C")
                        .AppendLine("BEGIN_FERTIGUNG_AUFTRAG_TMP")
                        .AppendLine("C");

            lTemplateSB.AppendLine("ZA,MM,6");

            lTemplateSB.AppendLine("MM,AT,1, 10,1,1,,\'Job Name\'                            ,,\'\',T");

            lTemplateSB.AppendLine("MM, AT,1, 20,1,1,,\'Production Order Name\'               ,,\'\',T");

            lTemplateSB.AppendLine("MM, AT,1, 30,1,1,,\'Production Status\'                   ,,\'\',T");

            lTemplateSB.AppendLine("MM, AT,1, 40,1,1,,\'Program Name\'                        ,,\'\',T");

            lTemplateSB.AppendLine("MM, AT,1, 50,1,1,,\'Target Number\'                       ,,\'\',Z");

            lTemplateSB.AppendLine("MM, AT,1, 80,1,1,,\'Storage Goods\'                        ,,\'\',T");

            lTemplateSB.AppendLine("C");


            // The declared row count is the header ProgramCount, not the number of DA rows written
            // below.
            lTemplateSB.AppendLine("ZA,DA," + lProgramCount);

            int lCounter = 0;

            var lPrgmIDs = new List<int>();

            foreach (var lInfo in prgmInfo)
            {
                // Programs without an NC file get neither a row nor code, and their layouts are
                // not renamed.
                if (!lInfo.NCFile.IsBlank())
                {
                    lPrgmIDs.Add(lInfo.ID);

                    // Columns follow the MM order, with status fixed at 0 and the name used for
                    // both order and program fields. Example: JobNumber J1, Name P1, Copies 3,
                    // Shelf S2 give DA,'J1','P1','0','P1','3','S2'.
                    lTemplateSB.AppendLine($"DA,\'{lInfo.JobNumber}\',\'{lInfo.Name}\',\'{0}\',\'{lInfo.Name}\',\'{lInfo.Copies}\',\'{lInfo.Shelf}\'");

                    // In testing mode only the table is written, without NC contents.
                    if (!sTesting)
                    {
                        lSB.Append(File.ReadAllText(lInfo.NCFile));
                    }

                    // Line breaks separate the appended NC programs.
                    if (++lCounter < prgmInfo.Count)
                    {
                        lSB.AppendLine();
                    }
                }
            }

            // With no usable program there is no package file and no layout update.
            if(!lPrgmIDs.Any())
            { return; }

            lTemplateSB.AppendLine("C")
                        .AppendLine("ENDE_FERTIGUNG_AUFTRAG_TMP")
                        .AppendLine("C")
                        .AppendLine("ED");

            // Layouts receive the full package file name, including the extension.
            if(doUpdate)
            {
                SetLytPkgName(lPrgmIDs, lPkgName);
            }

            var lMasterNC = lTemplateSB.ToString() + lSB.ToString();

            // The table comes first, followed by the concatenated NC programs; an existing package
            // file is overwritten.
            File.WriteAllText(Path.Combine(programDir, lPkgName), lMasterNC);
        }

        static void PrintArgs()
        {
            // Each line describes one setting that Init reads: its key, caption and type, then
            // further fields. SortPrgms lists sSortChoices, so the published choices match the
            // indexes Init looks up.
            Console.WriteLine(@"MachineGroupID,Machine Group,int,,=0");
            Console.WriteLine(@"NCPath,NC Destination,string,,NCOut=");
            Console.WriteLine(@"ReportPath,Report Destination,string,,RepOut=");
            Console.WriteLine(@"CSVPath,CSV Destination,string,,CSVOut=");
            Console.WriteLine(@"CreatePkg,Generate Package,bool,,=false");
            Console.WriteLine($"SortPrgms,Sort Programs By,string,,=[{String.Join(',', sSortChoices)}]");
        }

        static void PrintVersion()
        {
            // Prints the version number, then the CodeSend command paired with Cutting.
            Console.WriteLine($"{Version}");
            Console.WriteLine($"{CmdOp.CodeSend}=Cutting");
        }

        /// <summary>
        /// Writes shelf into the EINRICHTEPLAN_INFO block of an NC file. The column whose
        /// definition starts MM,AT,1,200, counted among the block's MM,AT lines, is replaced in the
        /// DA row, which may continue on lines starting with *.
        /// </summary>
        static void UpdateNCPlanInfo(string ncfile, string shelf)
        {
            var lLines = File.ReadAllLines(ncfile);

            // Zero-based column index; it starts at -1 so that the first MM,AT line becomes column
            // 0.
            int lItemIdx = -1;

            // States: 0 is before the block, 1 counts column definitions, 2 searches the DA row,
            // and 3 means the value has been written.
            int lState = 0;

            for(int i = 0; i < lLines.Length; i++)
            {
                var lLine = lLines[i];

                // Scanning stops at the block's end marker once inside the block, or right after
                // the replacement.
                if(lState > 0 && (lState == 3 || lLine.StartsWithIC("ENDE_EINRICHTEPLAN_INFO")))
                {
                    break;
                }

                switch(lState)
                {
                    case 0:
                        if(!lLine.StartsWithIC("BEGIN_EINRICHTEPLAN_INFO"))
                        { continue; }
                        lState = 1;
                        break;
                    case 1:
                        if(!lLine.StartsWithIC("MM,AT,"))
                        { continue; }
                        lItemIdx++;
                        if(!lLine.StartsWithIC("MM,AT,1,200,"))
                        { continue; }
                        lState = 2;
                        break;
                    case 2:
                        if(!lLine.StartsWithIC("DA,"))
                        { continue; }

                        do
                        {
                            // Trailing commas are removed before splitting, and one is put back
                            // after joining, so empty trailing fields are not counted as columns.
                            bool lEndsWithComma = lLine.Last() == ',';

                            if (lEndsWithComma) { lLine = lLine.TrimEnd(','); }

                            var lVals = lLine.Split(',');

                            int lMaxVals = lVals.Length;

                            // On the DA line the first field is the marker, so the line holds one
                            // fewer value; continuation lines starting with * count every field.
                            if (lLine[0] != '*')
                            {
                                lMaxVals--;
                            }

                            // Example: column 4 on a DA line with three values leaves column 1 for
                            // the next line.
                            if (lItemIdx >= lMaxVals)
                            {
                                // Move to next line
                                lItemIdx -= lMaxVals;
                                lLine = lLines[++i];
                            }
                            else
                            {
                                // On the DA line itself the first field is the "DA" marker.
                                lVals[lLine[0] != '*' ? lItemIdx + 1 : lItemIdx] = "\'" + shelf + "\'";

                                // Example: column 1 on DA,'a','b','c' with shelf S becomes
                                // DA,'a','S','c'.
                                lLines[i] = string.Join(",", lVals);

                                if (lEndsWithComma)
                                {
                                    lLines[i] += ",";
                                }
                                // State 3 ends this do-while here, and the for loop on its next
                                // pass.
                                lState = 3;
                                break;
                            }

                        } while (lLine.Length > 0 && lLine[0] == '*');
                        break;
                }
            }

            // The file is rewritten only when the value was replaced; files without the block, the
            // 200 column or a matching DA value are left untouched.
            if(lState == 3)
            {
                File.WriteAllLines(ncfile, lLines);
            }

        }
    }
}
