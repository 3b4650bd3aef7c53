/*
 * Imports a nest job by running the external MAKEJOBINGEST command through MCAM and reading its
 * results INI. SaveAssembly turns the listed parts into a CSV and adds it to the database as an
 * assembly, and CreateParts links each part back to its BOM entry. AttachStaticNest then builds
 * and saves one static Nest for each pattern. The results INI is a shared cursor: each step sets
 * its section ("Header", "Part n", "Pattern n") before reading. The same file also runs an
 * external auto-tooler driven by an INI file and reads the tooling status back from it.
 */
using System.Data.Common;
using Aegis.API;
using Flux.API;
using Dradetor.Net;
using Dradetor.Nesting;
using Dradetor.Tools;
using Microsoft.Win32;
using System.Data;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Dradetor;

/// <summary>
/// Production-related extensions
/// </summary>
public static partial class PEngine
{
    /// <summary>
    /// Reads the job through MAKEJOBINGEST, saves the assembly, then attaches each pattern. Returns
    /// (null, null) when cancelled before the assembly exists or when the job's raw material is not
    /// found; a cancel during patterns keeps the assembly with the patterns already attached.
    /// </summary>
    public static (Assy, List<(Document, int)>) ImportNestJob(string jobfile, TmpDir tmpDir, IProgressMeter progress = null)
    {
        Lic.EnsureKitting();
        var jobName = Path.GetFileName(jobfile);
        var (iniCmd, iniFile) = tmpDir.MakeTrekCommand("MAKEJOBINGEST", jobfile);
        // MakeTrekCommand leaves the command file on section "Action 1", so Folder is added to
        // that action.
        iniCmd.Set("Folder", tmpDir.FullPath);

        // Reserves the three fixed ReportOne calls: before the command, before saving and at the
        // end. One more is added per pattern after the results are read.
        if (progress != null)
            progress.Maximum += 3;

        if (progress.IsCancelled())
            return (null, null);

        progress.ReportOne();
        MCAM.RunTrekCommand(iniCmd.Filename, iniFile.Filename, LogW);
        // The reader starts on "Result 1" and is moved to the Header section, where the command
        // writes the pattern count.
        iniFile.SetSection("Header");
        var patternCount = iniFile.GetN("Patterns");
        if (progress != null)
            progress.Maximum += patternCount;

        if (progress.IsCancelled())
            return (null, null);

        progress.ReportOne();
        // SaveAssembly moves the results reader onto the "Part n" sections. AttachStaticNest sets
        // its own "Pattern n" section, so the reader's position after this call does not matter.
        var (assy, parts, docs) = SaveAssembly(jobName, iniFile, tmpDir, progress);
        if (assy == null)
            return (null, null);
        // Patterns are numbered from 1 to match the "Pattern n" sections. A null from
        // AttachStaticNest (unknown machine or raw material) is ignored, and the loop goes on to
        // the next pattern.
        for (int i = 1; i <= patternCount; i++)
        {
            if (progress.IsCancelled())
                break;

            AttachStaticNest(i, assy, parts, iniFile, tmpDir);
            progress.ReportOne();
        }

        progress.ReportOne();
        return (assy, docs);
    }


    /// <summary>
    /// Builds a one-action command file and returns it with a reader for the results file it names.
    /// A cmdid above zero gives numbered files: cmdid 3 gives command3.ini and results3.ini, while
    /// 0 gives command.ini and results.ini.
    /// </summary>
    internal static (IniFile, INI) MakeTrekCommand(this TmpDir tmpDir, string command, string input, string icode = null, int cmdid = 0)
    {
        string frmFile = tmpDir.Combine(cmdid > 0 ? "command" + cmdid + ".ini" : "command.ini");
        string toFile = tmpDir.Combine(cmdid > 0 ? "results" + cmdid + ".ini" : "results.ini");
        var hdr = new IniFile(frmFile, "Header");
        hdr.Set("Count", 1);
        hdr.Set("Unit", 0);
        hdr.Set("Results", toFile);
        hdr.Section = "Action 1";
        hdr.Set("Command", command);
        hdr.Set("Input", input);
        if (!icode.IsBlank())
            hdr.Set("ICode", tmpDir.Combine(icode));
        // The results reader opens on "Result 1", the section answering the single action.
        return (hdr, new INI(toFile, "Result 1"));
    }

    /// <summary>
    /// First asks the machine for a plate matching material, thickness and LTT page. If there is no
    /// machine, no match, or a match without Matl, it falls back to a global material name lookup
    /// and then to raw material by thickness. rm is replaced only when Material.Find succeeds.
    /// </summary>
    static RawMaterial LocateRawMaterial(CutMachine mac, string strMat, float fThk, string ltt)
    {
        Material mtl = null;
        RawMaterial rm = null;
        if (mac?.LocateMaterial((strMat, fThk, ltt), out var plate) == true)
        {
            rm = RawMaterial.Find(plate);
            mtl = rm?.Matl;
        }

        if (mtl == null)
        {
            mtl = Material.Find(strMat);
            if (mtl != null)
                rm = mtl.FindRaw(fThk);
        }

        return rm;
    }


    /// <summary>
    /// Raw material is resolved once, from the first part's report, unless a value is passed in;
    /// every later part reuses it. With zero parts the CSV holds only its header line.
    /// </summary>
    private static (Assy, List<Nesting.NestPart>, List<(Document, int)>) SaveAssembly(string name, INI result, TmpDir tmpDir, IProgressMeter progress = null,
            RawMaterial rm = null, int copies = 1)
    {
        int partCount = result.GetN("PartCount");
        var csvLines = new List<string>() { "PartName,Quantity,Material,Thickness" };
        var nestParts = new List<Nesting.NestPart>();
        for (int ix = 0; ix < partCount; ix++)
        {
            result.Section = $"Part {ix + 1}";
            var srcPath = result.GetS("File");
            // Quantity is scaled by copies: copies 2 and Count 5 give 10.
            var qty = copies * result.GetN("Count");
            var part_name = result.GetS("Name");
            var part_file = part_name + ".pdg";
            var path = tmpDir.Combine(part_file);

            if (rm == null)
            {
                var rptIni = new IniFile(result.GetS("Report"), "Result 1");
                // The LTT page is passed as empty here, unlike the pattern lookup in
                // AttachStaticNest.
                rm = LocateRawMaterial(CutMachine.Get(rptIni.GetN("MachineID")), rptIni.GetS("Material"), rptIni.GetF("Thickness"), "");
                if (rm == null)
                {
                    BA.Out(EOut.Err, $"Raw material not found: {rptIni.GetS("Material")} {rptIni.GetF("Thickness")}");
                    return (null, null, null);
                }
            }

            // The part is copied only when no file of that name exists yet, so two parts with the
            // same name keep the first copy.
            if (!path.IsFile())
                File.Copy(srcPath, path, true);

            // The raw material name is quoted, so a comma inside it stays in the Material column.
            csvLines.Add($"{part_file},{qty},\"{rm.Name}\",{rm.Thickness}");
            // The NestPart keeps the source path, not the copy in the temp folder.
            nestParts.Add(new(part_name, rm.Matl.Name, rm.Thickness, qty, srcPath));
        }

        var csvPath = tmpDir.Combine(name.GetNameWOExtn() + ".csv");
        File.WriteAllLines(csvPath, csvLines.ToArray());
        var assy = DB.AddJobOrAssembly(csvPath, true, tmpDir, progress) as Assy;
        assy.Title = name.GetNameWOExtn();
        assy.Comments = XLator.XL(Str.StaticNest) + ": " + name;
        DB.Save(assy);
        // CreateParts passes the BOM item, part and revision IDs to each matched NestPart. This
        // must happen before AttachStaticNest reads JobItemID, PartID and PartRevision from them.
        var docs = CreateParts(assy, nestParts);
        return (assy, nestParts, docs);
    }

    /// <summary>
    /// Returns null when the pattern's machine ID or raw material cannot be resolved.
    /// </summary>
    private static Nest AttachStaticNest(int id, Assy assy, List<Nesting.NestPart> parts, INI result, TmpDir tmpDir)
    {
        result.Section = $"Pattern {id}";
        var path = result.GetS("Layout");
        var name = Path.GetFileName(path);
        var mac = CutMachine.Get(result.GetN("MachineID"));

        if (mac == null)
            return null;

        var rm = LocateRawMaterial(mac, result.GetS("Material"), result.GetF("Thickness"), result.GetS("LTTPage"));
        if (rm == null)
            return null;

        int copies = result.GetN("Copies");
        var iniFile = new IniFile(tmpDir.Combine(name.ChangePathExtn("ini")), "Header");
        var dest = tmpDir.Combine(name);
        // Only MCAM machines get rename keys written and RENAMELYTPARTS run. For other machines
        // the rename file gets no keys and no command runs.
        if (mac.IsMCAM)
        {
            iniFile.Set("NewName", name);
            iniFile.Set("SrcFile", path);
            iniFile.Set("DestFile", dest);
            iniFile.Set("Patterns", copies);
        }

        // Parts is a comma list of "count x index" pairs with a 1-based index into parts:
        // "3x1,2x4" maps parts[0] to 3 and parts[3] to 2.
        var partDict = result.GetS("Parts").Split(',').Select(x => x.Split('x').Select(y => int.Parse(y)).ToArray()).ToDict(arr => parts[arr[1] - 1], arr => arr[0]);
        foreach (var part in partDict.Keys)   // rename parts
        {
            var new_name = LytPart.GetPartName(part.JobItemID, part.PartID, part.PartRevision, "pdg");
            var new_path = tmpDir.Combine(new_name);
            if (mac.IsMCAM)
                iniFile.Set(Path.GetFileName(part.Path), new_path);
        }

        if (mac.IsMCAM)
            MCAM.TrekExec("RENAMELYTPARTS", iniFile.Filename);

        var nest = new Nest
        {
            Name = Path.GetFileName(dest),
            MachineID = mac.ID,
            RM = rm.Name,
            Parts = partDict,
            TotalParts = partDict.Values.Sum(),    // copies isn't reflected in parts
        };

        var lyt = nest.L;
        lyt.LegacyNest = lyt.StaticNest = true;
        // The results reader is still on this pattern's section when passed here.
        MCAMNesting.ReadLytDef(nest, result, mac);
        // Reuses a stock sheet of the same size for the layout's raw material. Otherwise it
        // registers a new sheet with the layout's size and grain between StartEditing and
        // StopEditing.
        var sheet = Sheet.GetAll(lyt.RM).FirstOrDefault(x => x.Width.EQ(lyt.Width) && x.Height.EQ(lyt.Height));
        if (sheet == null)
        {
            Sheet.StartEditing();
            sheet = new Sheet(rm.Matl.Name, rm.Thickness, rm.Name) { Width = lyt.Width, Height = lyt.Height, Grain = lyt.Grain };
            Sheet.All.Add(sheet);
            Sheet.StopEditing();
        }

        nest.Sheet = new Dradetor.Nesting.NestSheet(sheet);
        nest.Path = dest;
        Dictionary<Guid, PTool> m = null;
        // The tool map starts as null and is passed by reference to Save.
        nest.Save(ref m, PX.Settings.Job);
        return nest;
    }

    /// <summary>
    /// Writes AutoTool-&lt;machine ID&gt;.ini with the job's part, machine, material, thickness,
    /// optional LTT page and CAM properties, and input and output files. It then runs the tool
    /// hidden with that file. If the tool is found neither under Apps nor in the local root, it
    /// returns without running anything.
    /// </summary>
    static void InvokeExternalAutoTooler(CutResult cutJob, string workDir)
    {
        using var _ = Hub.SetProgress();
        var mac = cutJob.Machine;
        if (mac.IsMCAM)
        {
            Environment.SetEnvironmentVariable("Dradetor.MCAM.EngineID", BA.AgentID.ToString(), EnvironmentVariableTarget.Process);
            GetMCAMEngine();
        }

        using var _1 = DB.CreateSharedSession();
        var param_file = Path.Combine(workDir, "AutoTool-" + mac.ID + ".ini");
        var autoToolIni = new INI(param_file).SetSection("Header");
        autoToolIni.Set("PartID", cutJob.Part.ID);
        // The file name above uses mac.ID, while this key holds mac.MachineID.
        autoToolIni.Set("MachineID", mac.MachineID);
        autoToolIni.Set("Material", cutJob.Material);
        autoToolIni.Set("Thickness", cutJob.Thickness);
        if (!cutJob.LTTPage.IsBlank())
            autoToolIni.Set("LTTPage", cutJob.LTTPage);

        if (!mac.CAMProp.IsBlank())
            autoToolIni.Set("CAMProps", mac.CAMProp);

        autoToolIni.Set("Input", cutJob.InputFile);
        autoToolIni.Set("Output", cutJob.MCFile);

        var exe_file = BA.GetLocalFile($"Apps\\{mac.AutoTooler}.Cmd.AT.exe");
        if (!exe_file.IsFile())
        {
            exe_file = BA.GetLocalFile(mac.AutoTooler + ".Cmd.AT.exe");
            if (!exe_file.IsFile())
                return;
        }

        var cmd = CmdOp.AutoTool + " ";
        if (mac.ATArgs != null)
            cmd += string.Join(" ", mac.ATArgs.Select(x => $" -{x.Key}={x.Value}"));

        cmd += $" \"{autoToolIni.Filename}\"";

        var lines = BA.RunHiddenCommandLineApp(exe_file, cmd, out var exitCode);
        if (exitCode != 0)
        {
            // With no output, the exit code is translated as a CmdCode and reported instead.
            if (lines.IsBlank())
                BA.Out(EOut.Err, XLator.XL((CmdCode)exitCode));
            else
                lines.ForEach(x => BA.Out(EOut.Err, x));
        }

        // The status is taken from the Results section of the same INI after the run. If it is
        // absent or does not parse, cutJob.Status stays unchanged.
        if (autoToolIni.GetSection("Results")?.TryGetValue("ToolingStatus", out var status) == true && Status.TryParse(status, out var s))
            cutJob.Status = s;
    }

    /// <summary>
    /// Blank input gives an empty array. If there is no space, or the first space is at index 0,
    /// the untrimmed string comes back alone: "CUT  fast mode" gives ["CUT", "fast mode"], but "
    /// abc" gives [" abc"].
    /// </summary>
    internal static string[] SplitAtFirstSpace(string str)
    {
        if (str.IsBlank())
            return [];

        int i = str.IndexOf(' ');
        return i <= 0 ? [str] : [str[..i].Trim(), str[i..].Trim()];
    }

    record BendResult(Part Part, BendMachine Machine, BendTech BendTech, FoldTech FoldTech, string McFile);

    class CutResult
    {
        public readonly int ID;
        public readonly Part Part;
        public readonly CutMachine Machine;
        public readonly string Material;
        public readonly float Thickness;
        public string LTTPage;
        public string MCFile;
        public string ICFile;
        public string NCFile;
        public string InputFile;
        public readonly WorkResult Result;
        public E ErrorToIgnore;
        public E Error;
        public string Turret, CAMProp;
        INI mIni;
        CutSettings mSettings;
        EnvSettings mEnv;
        public object Solution;
        public EFilm Film;
        public ETreatment Treatment;
        public Status Status;

        public CutResult(int n, Part p, CutMachine cutMachine, string material = "", float thickness = 0, WorkResult res = null, EFilm film = EFilm.None, ETreatment treatment = ETreatment.None)
        {
            ID = n;
            Part = p;
            Machine = cutMachine;
            Material = material;
            Thickness = thickness;
            Result = res;
            Film = film;
            Treatment = treatment;
        }

        public INI Ini { get => mIni; set => mIni = value; }
        /// <summary>
        /// Settings and Env fall back to the global cut settings and environment on first read,
        /// unless they were set first.
        /// </summary>
        public CutSettings Settings { get => mSettings ?? (mSettings = PX.Settings.Cut); set => mSettings = value; }
        public EnvSettings Env { get => mEnv ?? (mEnv = PX.Env); set => mEnv = value; }
    }

    /// <summary>
    /// An OK status always reports BestOutcomeFound as the success value, whatever the stored one
    /// was.
    /// </summary>
    private static (St, S, E) GetCutOutcome(CutResult tech)
    {
        var (status, succ, err) = tech.Status.Get();
        if (status == St.OK)
            succ = S.BestOutcomeFound;

        return (status, succ, err);
    }

    /// <summary>
    /// Loads every part referenced by a Part-profile BOM entry, then matches each nest part by name
    /// and each BOM item by part ID and revision. Unmatched nest parts are skipped, so the list can
    /// be shorter than nestparts.
    /// </summary>
    internal static List<(Document, int)> CreateParts(Assy assy, List<Nesting.NestPart> nestparts)
    {
        var result = new List<(Document, int)>();
        var set = new DBSet();
        set.Parts.Load(assy.BOM.Where(x => (int)x.ProfileID == (int)P.Part).Select(x => x.ItemID));
        foreach (var nestpart in nestparts)
        {
            var part = set.Parts[nestpart.Name];
            if (part != null)
            {
                var item = assy.BOM.FirstOrDefault(x => (int)x.ProfileID == (int)P.Part && x.ItemID == part.ID && x.Revision == part.RevisionID);
                if (item != null)
                {
                    nestpart.Set((item.ID, part.ID, part.RevisionID));
                    result.Add((part, nestpart.Quantity));
                }
            }
        }

        return result;
    }
}
