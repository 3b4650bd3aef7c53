/*
 * Runs as a console command whose first argument names an operation: it prints its version or its
 * option list, or, given an INI job file, copies or deletes the NC, report and CSV outputs listed
 * there. Init stores the parsed options in static fields that DeleteFiles and ExportFiles then
 * read, so it must run first. ExportFiles copies each program's files into the configured folders
 * and can regenerate layouts for other machines of the same machine group into their own folders.
 * It also collects ProgramInfo records that SortPrograms orders and GeneratePkg merges into one
 * package CNC file. DeleteFiles removes files named after the same programs from the same folders.
 */
using Flux.API;
using Dradetor.Tools;
using System.Collections.Specialized;
using System.Linq;

namespace CinCodeMerger.Cmd.CF
{
    class Program
    {
        /// <summary>
        /// Export destinations filled by Init from the NCPath, ReportPath and CSVPath options; a
        /// blank value turns that kind of output off in both ExportFiles and DeleteFiles.
        /// </summary>
        static string sExportNCPath = "";
        static string sExportReportPath = "";
        static string sExportCSVPath = "";
        /// <summary>
        /// Set by Init from CreatePkg; when true, ExportFiles collects ProgramInfo records and
        /// builds a package in the NC export folder.
        /// </summary>
        static bool sDoCreatePkg;
        /// <summary>
        /// Machine group to serve; values below 1, including the 0 left by an unparsable option,
        /// skip the per-machine stage of both exports and deletes.
        /// </summary>
        static int sMachineGroupID = 0;
        /// <summary>
        /// When true, ExportFiles installs a machine it cannot load and then tries once more.
        /// </summary>
        static bool sTesting = false;
        static int Version = 1;
        /// <summary>
        /// Index into sSortChoices passed to SortPrograms for the main package; 0 keeps input
        /// order.
        /// </summary>
        static int sSortIdx = 0;

        /// <summary>
        /// Returns 0 with no arguments, UnsupportedCommand when the first argument is not a CmdOp
        /// name, FailedWithUnknownError after printing the message of any exception, and Success
        /// otherwise, including for operations without a case.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            int nret = 0;
            if (args.Length == 0)
            {
                return nret;
            }

            // Enum.TryParse is case-sensitive here and also accepts a numeric string, which can
            // yield a value with no case below and so falls to default.
            if (!Enum.TryParse(args[0], out CmdOp op))
            {
                return CmdCode.UnsupportedCommand.ToInt();
            }

            try
            {
                switch (op)
                {
                    case CmdOp.Version:
                        {
                            PrintVersion();
                        }
                        break;
                    case CmdOp.GetArgs:
                    case CmdOp.Ping:
                        {
                            PrintArgs();
                        }
                        break;
                    case CmdOp.CodeSend:
                    case CmdOp.DeleteOutputs:
                        {
                            // The arguments after the operation: the first is the INI job file,
                            // and ParseArgs turns the list into the option dictionary that Init
                            // reads.
                            List<string> opts = [.. args.Skip(1)];
                            Dictionary<string, string> cmds = opts.ParseArgs();

                            // With no argument after the operation, opts[0] throws, and the catch
                            // below turns that into FailedWithUnknownError.
                            if (opts[0].IsBlank())
                            {
                                return nret;
                            }

                            // Init must run before either branch, since both read only the static
                            // fields it fills.
                            Init(cmds);

                            if (op == CmdOp.CodeSend)
                            {
                                ExportFiles(opts[0]);
                            }
                            else
                            {
                                DeleteFiles(opts[0]);
                            }
                        }
                        break;
                    default:
                        {
                            // unsupported commands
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

        private static void InitFennoza()
        {
            Dradetor.API.Lib.Init();
        }

        /// <summary>
        /// FLUXAPI_FLAVOR is set before Library.Init so it is already in the environment when the
        /// library starts; with PRAXDEVELOPER set to "1" any existing flavor is left as it is.
        /// </summary>
        private static void InitFlux()
        {
            if (Environment.GetEnvironmentVariable("PRAXDEVELOPER") != "1")
            {
                Environment.SetEnvironmentVariable("FLUXAPI_FLAVOR", "Engine");
            }
            Flux.API.Library.Init(Flux.API.ELib.Totang | Flux.API.ELib.Engine);
        }

        /// <summary>
        /// Copies options into the static fields and creates missing export folders so later
        /// File.Copy calls have a destination. A missing path key leaves that field null through
        /// TryGetValue's out parameter; CreatePkg, MachineGroupID and Testing keep their values
        /// when absent and become false or 0 when present but unparsable.
        /// </summary>
        private static void Init(Dictionary<string, string> args)
        {
            args.TryGetValue("NCPath", out sExportNCPath);
            args.TryGetValue("ReportPath", out sExportReportPath);
            args.TryGetValue("CSVPath", out sExportCSVPath);

            if (sExportNCPath.IsBlank() == false)
            {
                if (sExportNCPath.IsDir() == false)
                {
                    Directory.CreateDirectory(sExportNCPath!);
                }
            }

            if (sExportReportPath.IsBlank() == false)
            {
                if (sExportReportPath.IsDir() == false)
                {
                    Directory.CreateDirectory(sExportReportPath!);
                }
            }

            if (sExportCSVPath.IsBlank() == false)
            {
                if (sExportCSVPath.IsDir() == false)
                {
                    Directory.CreateDirectory(sExportCSVPath!);
                }
            }

            if (args.TryGetValue("CreatePkg", out var pkg) == true)
            {
                bool.TryParse(pkg, out sDoCreatePkg);
            }

            if (args.TryGetValue("MachineGroupID", out var gid) == true)
            {
                int.TryParse(gid, out sMachineGroupID);
            }

            if (args.TryGetValue("Testing", out var test) == true)
            {
                bool.TryParse(test, out sTesting);
            }

            // Blank means no sorting; "None" gives 0, "Sheet" gives 1, and any other text gives
            // -1, which SortPrograms also treats as unsorted.
            if (args.TryGetValue("SortPrgms", out var sort) == true)
            {
                sSortIdx = sort.IsBlank() == true ? 0 : sSortChoices.IndexOf(sort);
            }
        }

        /// <summary>
        /// Per machine name, the NC folder and the programs regenerated for that machine;
        /// ExportFiles fills it only for machines whose CreatePkg is true, and it lives for the
        /// whole process, so a machine's package holds everything added under its name so far.
        /// </summary>
        static Dictionary<string, (string, List<ProgramInfo>)> sGroupMachinesPrograms = new();

        /// <summary>
        /// For every Program&lt;i&gt; section of the job file, deletes &lt;Name&gt;.&lt;NCExt&gt;,
        /// &lt;Name&gt;.&lt;ReportExt&gt; and &lt;Name&gt;.csv from each configured folder, then
        /// the &lt;PkgName&gt;_pkg.&lt;NCExt&gt; package file. Missing files are skipped; nothing
        /// happens when all three folders are blank, the INI file is missing or ProgramCount is 0.
        /// </summary>
        private static void DeleteFiles(string file)
        {
            if (sExportNCPath.IsBlank() == false || sExportReportPath.IsBlank() == false || sExportCSVPath.IsBlank() == false)
            {
                Dradetor.API.INI ini = new(file, "Header");
                int iPgrms = ini.GetN("ProgramCount");
                if (ini.Filename.IsFile() == false || iPgrms == 0)
                {
                    return;
                }

                var ncext = ini.GetS("NCExt");
                var reportext = ini.GetS("ReportExt");

                string pkgname = ini.GetS("PkgName");

                // Program sections are numbered from 1 to ProgramCount inclusive, e.g. a count of
                // 3 visits Program1, Program2 and Program3.
                for (int i = 1; i <= iPgrms; i++)
                {
                    Dradetor.API.INI progsection = ini.SetSection("Program" + i.ToString());
                    var pname = progsection.GetS("Name");

                    if (sExportNCPath.IsBlank() == false)
                    {
                        var fpn = Path.Combine(sExportNCPath!, pname + "." + ncext);
                        if (fpn.IsFile())
                        {
                            File.Delete(fpn);
                        }
                    }

                    if (sExportReportPath.IsBlank() == false)
                    {
                        var fpr = Path.Combine(sExportReportPath!, pname + "." + reportext);
                        if (fpr.IsFile())
                        {
                            File.Delete(fpr);
                        }
                    }

                    if (sExportCSVPath.IsBlank() == false)
                    {
                        var fpr = Path.Combine(sExportCSVPath!, pname + ".csv");
                        if (fpr.IsFile())
                        {
                            File.Delete(fpr);
                        }
                    }
                }

                if (pkgname.IsBlank() == false && sExportNCPath.IsBlank() == false)
                {
                    var fpp = Path.Combine(sExportNCPath!, pkgname + "_pkg" + "." + ncext);
                    if (fpp.IsFile())
                    {
                        File.Delete(fpp);
                    }
                }

                // Same machine selection as ExportFiles: cutting machines whose code sender is
                // this tool and whose MachineGroupID argument, unboxed as int, equals the option.
                if (sMachineGroupID >= 1)
                {
                    InitFennoza();

                    var machines = Dradetor.API.Machine.Available
                        .Where(x => x.Process == "Cutting")
                        .Select(x => Dradetor.API.CutMachine.Get(x.ID))
                        .Where(x => x.CodeSender == "CinCodeMerger")
                        .Where(x => (int)x.CSArgs["MachineGroupID"] == sMachineGroupID)
                        .ToList();

                    foreach (var machine in machines)
                    {
                        // Each machine's own output folders come from its code-sender arguments;
                        // an absent or null argument leaves that folder blank and its files
                        // untouched.
                        machine.CSArgs.TryGetValue("NCPath", out var ncPathArg);
                        var machineNCPath = (ncPathArg == null) ? null : ncPathArg.ToString();

                        machine.CSArgs.TryGetValue("ReportPath", out var reportPathArg);
                        var machineReportPath = (reportPathArg == null) ? null : reportPathArg.ToString();

                        machine.CSArgs.TryGetValue("CSVPath", out var csvPathArg);
                        var machineCSVPath = (csvPathArg == null) ? null : csvPathArg.ToString();

                        for (int i = 1; i <= iPgrms; i++)
                        {
                            Dradetor.API.INI progsection = ini.SetSection("Program" + i.ToString());
                            var pname = progsection.GetS("Name");
                            // Only programs assigned to a different machine are deleted here,
                            // matching ExportFiles, which regenerates into a machine's folders
                            // only programs whose Machine value differs from that machine's ID.
                            if (progsection.GetN("Machine") != machine.ID)
                            {
                                if (machineNCPath.IsBlank() == false)
                                {
                                    var fpn = Path.Combine(machineNCPath!, pname + "." + ncext);
                                    if (fpn.IsFile())
                                    {
                                        File.Delete(fpn);
                                    }
                                }

                                if (machineReportPath.IsBlank() == false)
                                {
                                    var fpr = Path.Combine(machineReportPath!, pname + "." + reportext);
                                    if (fpr.IsFile())
                                    {
                                        File.Delete(fpr);
                                    }
                                }

                                if (machineCSVPath.IsBlank() == false)
                                {
                                    var fpr = Path.Combine(machineCSVPath!, pname + ".csv");
                                    if (fpr.IsFile())
                                    {
                                        File.Delete(fpr);
                                    }
                                }
                            }
                        }

                        if (pkgname.IsBlank() == false && machineNCPath.IsBlank() == false)
                        {
                            var fpp = Path.Combine(machineNCPath!, pkgname + "_pkg" + "." + ncext);
                            if (fpp.IsFile())
                            {
                                File.Delete(fpp);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each program, copies the first file of each requested type found in
        /// &lt;Path&gt;/&lt;Name&gt; to the matching export folder as &lt;Name&gt;.&lt;ext&gt;,
        /// overwriting, and builds the main package when asked. With a machine group set, it then
        /// regenerates layouts for the group's other machines. Returns at once when the INI file is
        /// missing or ProgramCount is 0, and does nothing more when all three export folders are
        /// blank.
        /// </summary>
        private static void ExportFiles(string file)
        {
            Dradetor.API.INI ini = new(file, "Header");
            int iPgrms = ini.GetN("ProgramCount");
            if (ini.Filename.IsFile() == false || iPgrms == 0)
            {
                return;
            }

            var ncext = ini.GetS("NCExt");
            var path = ini.GetS("Path");
            var reportext = ini.GetS("ReportExt");

            if (sExportNCPath.IsBlank() == false || sExportReportPath.IsBlank() == false || sExportCSVPath.IsBlank() == false)
            {
                List<ProgramInfo> programs = new();

                for (int i = 1; i <= iPgrms; i++)
                {
                    Dradetor.API.INI progsection = ini.SetSection("Program" + i.ToString());
                    var pname = progsection.GetS("Name");
                    var shelf = ini.GetS("Shelf");

                    var filename = "";
                    if (sExportNCPath.IsBlank() == false)
                    {
                        // Directory.GetFiles throws if <Path>/<Name> does not exist; when several
                        // files match, the first one listed is taken.
                        var fps = Directory.GetFiles(Path.Combine(path, pname), "*." + ncext).FirstOrDefault();
                        if (fps != null && fps.IsFile() == true)
                        {
                            File.Copy(fps, Path.Combine(sExportNCPath!, pname + "." + ncext), true);
                        }

                        // The package later reads this source path, not the copy; it stays null
                        // when no NC file matched and becomes an empty NCFile below.
                        filename = fps;
                    }

                    if (sExportReportPath.IsBlank() == false)
                    {
                        var fpr = Directory.GetFiles(Path.Combine(path, pname), "*." + reportext).FirstOrDefault();
                        if (fpr != null && fpr.IsFile() == true)
                        {
                            File.Copy(fpr, Path.Combine(sExportReportPath!, pname + "." + reportext), true);
                        }
                    }

                    if (sExportCSVPath.IsBlank() == false)
                    {
                        var fpr = Directory.GetFiles(Path.Combine(path, pname), "*.csv").FirstOrDefault();
                        if (fpr != null && fpr.IsFile() == true)
                        {
                            File.Copy(fpr, Path.Combine(sExportCSVPath!, pname + ".csv"), true);
                        }
                    }

                    // Each record needs a SheetSize value in the form GetShtSize splits.
                    if (sDoCreatePkg == true)
                    {
                        var ss = GetShtSize(ref ini);
                        programs!.Add(new ProgramInfo(filename ?? "", pname, ini.GetS("JobNumber"), ini.GetN("Copies"), shelf, ss));
                    }
                }

                // The main package goes only to the NC export folder and needs CreatePkg; its
                // order follows the SortPrgms option.
                if (sDoCreatePkg == true && sExportNCPath.IsBlank() == false)
                {
                    GeneratePkg(file, sExportNCPath!, SortPrograms(programs, sSortIdx));
                }

                if (sMachineGroupID >= 1)
                {
                    // Both libraries are started only here, since only this stage loads machines,
                    // layouts and laser pages.
                    InitFennoza();
                    InitFlux();

                    var machines = Dradetor.API.Machine.Available
                        .Where(x => x.Process == "Cutting")
                        .Select(x => Dradetor.API.CutMachine.Get(x.ID))
                        .Where(x => x.CodeSender == "CinCodeMerger")
                        .Where(x => (int)x.CSArgs["MachineGroupID"] == sMachineGroupID)
                        .ToList();

                    foreach (var machine in machines)
                    {
                        machine.CSArgs.TryGetValue("NCPath", out var ncPathArg);
                        var machineNCPath = (ncPathArg == null) ? null : ncPathArg.ToString();
                        if (string.IsNullOrEmpty(machineNCPath) == false && !Directory.Exists(machineNCPath))
                        {
                            Directory.CreateDirectory(machineNCPath);
                        }

                        machine.CSArgs.TryGetValue("ReportPath", out var reportPathArg);
                        var machineReportPath = (reportPathArg == null) ? null : reportPathArg.ToString();
                        if (string.IsNullOrEmpty(machineReportPath) == false && !Directory.Exists(machineReportPath))
                        {
                            Directory.CreateDirectory(machineReportPath);
                        }

                        machine.CSArgs.TryGetValue("CSVPath", out var csvPathArg);
                        var machineCSVPath = (csvPathArg == null) ? null : csvPathArg.ToString();
                        if (string.IsNullOrEmpty(machineCSVPath) == false && !Directory.Exists(machineCSVPath))
                        {
                            Directory.CreateDirectory(machineCSVPath);
                        }

                        machine.CSArgs.TryGetValue("CreatePkg", out var createPkgArg);
                        machine.CSArgs.TryGetValue("SortPrgms", out var sortArg);
                        int sortid = 0;
                        // A machine's CreatePkg counts only when stored as a boxed true bool, and
                        // SortPrgms only when stored as a string; otherwise the machine gets no
                        // package, or an unsorted one.
                        if (sortArg is string selection)
                        {
                            sortid = sSortChoices.IndexOf(selection);
                        }
                        bool bpkg = (createPkgArg is bool bl && bl);

                        // A new entry is built from the default tuple that the failed TryGetValue
                        // leaves in v, so a name seen before keeps its existing folder and list.
                        if (bpkg && sGroupMachinesPrograms.TryGetValue(machine.Name, out var v) == false)
                        {
                            v.Item1 = machineNCPath;
                            v.Item2 = new();
                            sGroupMachinesPrograms[machine.Name] = v;
                        }

                        for (int i = 1; i <= iPgrms; i++)
                        {
                            Dradetor.API.INI progsection = ini.SetSection($"Program{i}");
                            var pname = progsection.GetS("Name");
                            var idx = progsection.GetN("Machine");
                            var copies = progsection.GetN("Copies");

                            // Load failures are swallowed and treated as a missing machine; in
                            // testing mode the machine is installed and loaded once more, and if
                            // it is still missing the program is skipped.
                            Flux.API.CutMachine? fmch = null;
                            try
                            {
                                fmch = Flux.API.CutMachine.Get(machine.ID);
                            }
                            catch
                            {
                            }

                            if (fmch == null)
                            {
                                if (sTesting == true)
                                {
                                    Flux.API.Machine.Install($"{machine.ID}");
                                    fmch = Flux.API.CutMachine.Get(machine.ID);
                                }
                                if (fmch == null)
                                {
                                    continue;
                                }
                            }

                            // Only programs assigned to another machine are regenerated, and never
                            // for MCAM machines. The chain needs a layout named <Name>.fxlyt with
                            // a nonzero ID, an LTT page name for this machine and the layout's RM,
                            // and an allowed laser page of that name; a gap at any step skips the
                            // program without a message.
                            if (machine.IsMCAM == false && machine.ID != idx)
                            {
                                var lay = Dradetor.API.Layout.ByName(pname + ".fxlyt");
                                if (lay != null && lay.ID != 0)
                                {
                                    var newLTT = Dradetor.API.Util.GetLTTPageName(machine.ID, lay.RM);
                                    if (string.IsNullOrEmpty(newLTT) == false)
                                    {
                                        var ltp = fmch.LaserDB.AllowedPages.Where(x => x.Name == newLTT).FirstOrDefault();
                                        if (ltp != null)
                                        {
                                            var fpn = Directory.GetFiles(Path.Combine(path, pname), "*.fxlyt").FirstOrDefault();
                                            if (System.IO.File.Exists(fpn))
                                            {
                                                var fileName = Path.GetFileName(fpn);
                                                // The layout file is copied into the machine's NC
                                                // folder and retargeted there, so the source under
                                                // <Path>/<Name> is not changed; the copy is deleted
                                                // once code and report exist.
                                                string destFile = Path.Combine(machineNCPath!, fileName);
                                                File.Copy(fpn, destFile, true);

                                                var trg = Flux.API.Layout.Load(destFile);
                                                trg.Config.Machine = fmch;
                                                trg.Config.LaserPage = ltp;
                                                trg.Save();
                                                // The code file takes the layout file's name with
                                                // the NCExt extension, e.g. A.fxlyt with NCExt "nc"
                                                // becomes A.nc in the machine's NC folder.
                                                var genfn = Path.Combine(machineNCPath!, Path.GetFileName(Path.ChangeExtension(destFile, ncext)));
                                                string gencode = trg.GenerateCode(genfn);
                                                File.WriteAllText(genfn, gencode);

                                                var joName = ini.GetS("JobNumber");
                                                var shelf = ini.GetS("Shelf");

                                                // The report comes from the layout found by name,
                                                // not from the reloaded copy, and goes to the
                                                // machine's report and CSV folders.
                                                lay!.GenerateReport(genfn, machine.ID, newLTT, machineReportPath!, machineCSVPath!);
                                                if (bpkg)
                                                {
                                                    var ss = GetShtSize(ref ini);
                                                    sGroupMachinesPrograms[machine.Name].Item2.Add(new ProgramInfo(genfn!, pname, joName, copies, shelf, ss));
                                                }
                                                File.Delete(destFile);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Each machine gets its package in its own NC folder, ordered by its own
                        // SortPrgms choice, only when at least one program is listed under its
                        // name.
                        if (bpkg && sGroupMachinesPrograms.TryGetValue(machine.Name, out var machinePkg) && machinePkg.Item2.Count > 0)
                        {
                            GeneratePkg(file, machinePkg.Item1, SortPrograms(machinePkg.Item2, sortid));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reset at the start of each GeneratePkg run and cleared after the first program, so the
        /// library and jump lines are written once per package.
        /// </summary>
        static bool sIsfirst = true;
        /// <summary>
        /// With sortid 1 or more, groups by sheet name in order of first appearance, which GroupBy
        /// keeps, and orders each group by sheet X then Y; e.g. A (Steel, 48x96), B (Alum, 60x120),
        /// C (Steel, 48x48) gives C, A, B. Otherwise the same list comes back unchanged, null
        /// included.
        /// </summary>
        private static List<ProgramInfo>? SortPrograms(List<ProgramInfo>? programs, int sortid)
        {
            if (sortid <= 0)
            {
                return programs;
            }
            List<ProgramInfo> newList = new();
            foreach (var group in programs!.GroupBy(x => x.ShtProps.Item1))
            {
                newList.AddRange(group.OrderBy(x => x.ShtProps.Item2.X).ThenBy(x => x.ShtProps.Item2.Y));
            }
            return newList;
        }

        /// <summary>
        /// Order matters: a choice's index is its sortid, and PrintArgs lists them in this order.
        /// </summary>
        static List<string> sSortChoices = new(2) { "None", "Sheet" };

        /// <summary>
        /// Builds &lt;programDir&gt;\&lt;PkgName&gt;.CNC from a header with one comment line per
        /// program, a main part that calls each program's sheet once per copy, and then each
        /// program's body renamed to subprogram 100, 101, … in list order. Every NCFile must exist,
        /// and renumbered copies go to the temp folder. Returns without writing when the INI file
        /// is missing, ProgramCount is 0 or the list is null or empty.
        /// </summary>
        private static void GeneratePkg(string file, string programDir, List<ProgramInfo>? programs = null)
        {
            // sub1 is the mData index of the next program's header comment line: entries 0 and 1
            // hold "%" and the package name, so the x-th program's line sits at index 1 + x.
            int totalShts = 0, ptr = 1, line = 1, x = 0, sub1 = 2;
            sIsfirst = true;

            Dradetor.API.INI ini = new(file, "Header");
            int iPgrms = ini.GetN("ProgramCount");
            var ncext = ini.GetS("NCExt");
            if (ini.Filename.IsFile() == false || iPgrms == 0)
            {
                return;
            }

            string pkgname = ini.GetS("PkgName");

            if (programs == null || programs.Count == 0)
            {
                return;
            }

            List<string> mData = new List<string>() { "%", $"({pkgname})" };
            if (programs != null)
            {
                Dictionary<int, string> Material = new Dictionary<int, string>() { };
                programs.ForEach(p => totalShts += p.Copies);
                foreach (var program in programs)
                {
                    var fileContents = System.IO.File.ReadAllLines(program.NCFile);
                    string materialVal = "";
                    foreach (var line1 in fileContents)
                    {
                        if (line1.StartsWith("(MATERIAL", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Takes the text after the first '=' and trims closing parentheses;
                            // the loop does not stop, so the last MATERIAL line in the file wins,
                            // and such a line without '=' throws.
                            materialVal = line1.Split('=')[1].TrimEnd(')').Trim();
                        }
                    }

                    // This line has no closing parenthesis yet; the second pass appends ":P <n>
                    // )" to it, e.g. ":P 100  )" for the first program.
                    mData.Add($"( Material={materialVal} Sheet={program.ShtProps.Item2 * 0.03937007874015748} ");
                    // Materials keyed by 1-based program position, so the second pass can compare
                    // program x with program x - 1.
                    Material.TryAdd(ptr++, materialVal);
                }

                // One entry holding an embedded CRLF, which WriteAllLines writes as two lines.
                mData.Add("G20\r\nM42");

                ptr = 1;
                foreach (var program in programs)
                {
                    var fileContents = System.IO.File.ReadAllLines(program.NCFile);
                    string libFname = "";
                    if (sIsfirst == true)
                    {
                        libFname = GetLib(fileContents);
                        if (libFname != " ") { mData.Add(libFname); }
                        mData.Add("#200=#2000");
                        mData.Add("GOTO1 (Goto Sheet)");
                        sIsfirst = false;
                    }
                    // x is the 1-based program position and selects subprogram 99 + x, matching
                    // the ":<100 + i>" label the concat step gives the 0-based program i.
                    x += 1;
                    // A G89 library line is added only when the material differs from the previous
                    // program's; the first program relies on the G89 line GetLib copied.
                    if (x > 1 && Material.Count >= x && Material[x] != Material[x - 1])
                    {
                        mData.Add($"N{line++}G89 P {Material[x]}.lib");
                    }

                    // One M98 call per copy; ptr counts sheets across the whole package and
                    // totalShts is the sum of all copies. E.g. copies 2 then 1 with one material
                    // give "N1M98P100 ( Sheet 1-1 / 3 )", "N2M98P100 ( Sheet 2-1 / 3 )" and
                    // "N3M98P101 ( Sheet 3-2 / 3 )".
                    for (int n = 0; n < program.Copies; n++)
                    {
                        mData.Add($"N{line++}M98P{(100 + x - 1)} ( Sheet {ptr++}-{x} / {totalShts} )");
                    }
                    string newRecord = $":P {(100 + x - 1)}  )";
                    string subValue = mData[sub1] + newRecord;
                    mData.RemoveAt(sub1);
                    mData.Insert(sub1, subValue);
                    sub1 += 1;
                }
                mData.Add("M42");
                mData.Add("M30");
            }

            // find all subs and renumber to unique value
            OrderedDictionary subs = new();
            // startNum is not reset between programs, so labels get 1000, 1001, … across the whole
            // package and stay distinct once the bodies are merged.
            int subidx = 0;
            int startNum = 999; // starting number
            var tempdir = Path.GetTempPath();
            if (programs != null)
            {
                foreach (var program in programs)
                {
                    subs.Clear();
                    var fileContents = System.IO.File.ReadAllLines(program.NCFile);
                    for (int i = 0; i < fileContents.Length; i++)
                    {
                        string line1 = fileContents[i];
                        // Every label except ":100" is collected; ":100" is left as it is so the
                        // concat step can find where each body starts. E.g. ":1 (ROUGH)" gives key
                        // "1" once the colon and the text from the space before '(' are cut;
                        // OrderedDictionary.Add throws if one file repeats a label.
                        if (line1.StartsWith(':') && line1.Trim() != ":100")
                        {
                            line1 = line1.Replace(":", "");
                            if (line1.Contains('('))
                            {
                                line1 = line1.Remove(line1.IndexOf('(') - 1).Trim();
                            }
                            subs.Add(line1.Trim(), ++startNum);
                        }
                    }

                    if (subs.Count > 0)
                    {
                        for (int i = 0; i < fileContents.Length; i++)
                        {
                            // Only label lines and "M98 P" calls are rewritten; e.g. with {1:1000,
                            // 2:1001}, ":1 (ROUGH)" becomes ":1000 (ROUGH)" and "M98 P2" becomes
                            // "M98 P1001".
                            if ((fileContents[i].StartsWith(':') && fileContents[i].Trim() != ":100") | fileContents[i].StartsWith("M98 P"))
                            {
                                // Walks the subs from last to first and stops at the first that
                                // matches, so a new number is not renumbered again and a longer label
                                // is replaced before a shorter one it starts with; for example ":12"
                                // is handled before ":1" when ":1" was found first.
                                for (int n = subs.Count - 1; n >= 0; --n)
                                {
                                    var item = subs.Cast<DictionaryEntry>().ElementAt(n);
                                    var before = fileContents[i];
                                    fileContents[i] = fileContents[i].StartsWith(':') ? fileContents[i].Replace($":{item.Key}", $":{item.Value}") : fileContents[i].Replace($"M98 P{item.Key}", $"M98 P{item.Value}");
                                    if (fileContents[i] != before) break;
                                }
                            }
                        }
                    }

                    // Temp files are named by list position, and the concat loop reads them back
                    // by the same position.
                    string outputFilePath = $"{tempdir}\\Sheet_{subidx + 1}_ModifiedSubs.nc";
                    System.IO.File.WriteAllLines(outputFilePath, fileContents);
                    subidx++;
                }
            }

            // concat all programs
            for (int i = 0; i < programs?.Count; i++)
            {
                var filePath = $"{tempdir}\\Sheet_{i + 1}_ModifiedSubs.nc";
                string[] fileContents = System.IO.File.ReadAllLines(filePath);
                var length = fileContents.Length;
                var str100 = ":100";
                var startCopy = true;
                // Lines up to and including the exact line ":100" are dropped and that label
                // becomes ":<100 + i>"; the rest is copied with each "%" line turned blank, so
                // only the final "%" closes the package. A file without an exact ":100" line adds
                // nothing.
                for (int ii = 0; ii < length; ii++)
                {
                    if (startCopy == true)
                    {
                        if (fileContents[ii] == str100)
                        {
                            startCopy = false;
                            mData.Add(":" + (100 + i));
                        }
                    }
                    else
                    {
                        if (fileContents[ii] != "%")
                            mData.Add(fileContents[ii]);
                        else
                            mData.Add("");
                    }
                }
            }
            mData.Add("%");

            // The package is written as <programDir>\<PkgName>.CNC, replacing any existing file.
            var filePath1 = Path.Combine(programDir + "\\" + pkgname! + ".CNC");
            System.IO.File.WriteAllLines(filePath1, mData);
        }

        /// <summary>
        /// Returns the first line starting with G89, or an empty string when no line does.
        /// </summary>
        private static string GetLib(string[] lines)
        {
            string libFname = "";
            foreach (var line in lines)
            {
                if (line.StartsWith("G89"))
                {
                    libFname = line;
                    break;
                }
                else
                {
                    libFname = "";
                }
            }
            return libFname;
        }

        /// <summary>
        /// Prints one comma-separated line per option a machine's code sender can set, key first;
        /// the SortPrgms line lists sSortChoices in brackets, e.g. [None,Sheet].
        /// </summary>
        private static void PrintArgs()
        {
            Console.WriteLine("MachineGroupID,Machine Group,int,,=0");
            Console.WriteLine("NCPath,NC Destination,string,,NCOut=");
            Console.WriteLine("ReportPath,Report Destination,string,,RepOut=");
            Console.WriteLine("CreatePkg,Generate Package,bool,,=false");
            Console.WriteLine($"SortPrgms,Sort Programs By,string,,=[{string.Join(',', sSortChoices)}]");
        }

        /// <summary>
        /// The second line pairs CodeSend with "Cutting", the same process name the export and
        /// delete stages filter machines by.
        /// </summary>
        private static void PrintVersion()
        {
            Console.WriteLine($"{Version}");
            Console.WriteLine($"{CmdOp.CodeSend}=Cutting");
        }

        /// <summary>
        /// Splits the SheetSize value on '|': the part before it is the sheet name SortPrograms
        /// groups by, and the part after it goes to the Size2 constructor; a value without '|'
        /// throws IndexOutOfRangeException.
        /// </summary>
        private static (string, Size2) GetShtSize(ref Dradetor.API.INI ini)
        {
            var temp = ini.GetS("SheetSize").Trim().Split("|");
            return (temp[0], new Size2(temp[1]));
        }
    }

    /// <summary>
    /// One program in a package: GeneratePkg reads NCFile, Copies sets how many sheet calls it
    /// gets, and ShtProps holds the sheet name and size used for sorting and for the header comment
    /// line.
    /// </summary>
    internal record class ProgramInfo(string NCFile, string Name, string JobNumber, int Copies, string ShelfID, (string, Size2) ShtProps);
}
