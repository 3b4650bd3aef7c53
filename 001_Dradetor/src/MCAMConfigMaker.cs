/*
 * Builds an exported machine configuration by running helper executables in a working directory
 * and gathering the files they write into an output directory. The constructor resolves both
 * directories and copies any missing helper binaries from MCAM.Dir. MakeConfig reads the machine
 * list from machine.ini. For each machine that is not five-axis, it can pull the machine data,
 * punch tool system and laser database, then writes manifest.txt and machines.txt sorted by
 * technology, brand and ID. When mInstall is set, which in this class only ResetFactoryData does,
 * it also replaces the MCAM machines in the live machine list and rebuilds materials and sheets.
 */
using System.Text;
using System.Windows;

namespace Dradetor;

public class MCAMConfigMaker
{
    #region Nested Types

    /// <summary>
    /// One data row of metal.in as parsed by ReadMetals. Rows with Type 10000 or more are skipped
    /// when materials are built.
    /// </summary>
    private record Metal(string Name, float Density, int Type);

    /// <summary>
    /// Per-machine summary stored in MakeConfig under its machine ID, so a repeated ID keeps the
    /// last section read. CompareTo orders by technology, then brand position, then ID, which is
    /// the order both output lists follow.
    /// </summary>
    private record MacData(int ID, string Name, string NickName, ETech Tech, string Brand, string Stroke, int Flags) : IComparable<MacData>
    {
        private static List<string>? sBrands;

        /// <summary>
        /// Gives the manifest line for a machine. Tech and Brand are left out because the manifest
        /// already groups by them.
        /// </summary>
        public override string ToString()
            => new object[] { ID, Name, NickName, Stroke, Flags }.ToCSV(",", "\"");

        public int CompareTo(MacData? other)
        {
            // Null sorts ahead of any instance.
            if (other == null) return 1;
            int c = this.Tech.CompareTo(other.Tech);
            if (c != 0) return c;
            c = this.BrandID.CompareTo(other.BrandID);
            if (c != 0) return c;
            return this.ID.CompareTo(other.ID);
        }

        /// <summary>
        /// Brand values come from NickName, which returns a canonical name from the table or
        /// "Other", so they are normally found in the list.
        /// </summary>
        private int BrandID
        {
            get
            {
                if (sBrands == null)
                {
                    // Built once on first use and shared: Valdano sorts first, Other and Test last,
                    // the rest alphabetically. A brand not in the table gets -1 and sorts ahead of
                    // all others in its technology.
                    sBrands = Brands.Select(x => x.CannonicalBrand).Distinct().OrderBy(x => x).ToList();
                    // Each Remove then Insert/Add pair moves the name to a fixed end of the list.
                    sBrands.Remove("Valdano"); sBrands.Insert(0, "Valdano");
                    sBrands.Remove("Other"); sBrands.Add("Other");
                    sBrands.Remove("Test"); sBrands.Add("Test");
                }
                return sBrands.IndexOf(Brand);
            }
        }
    }
    #endregion

    #region Fields

    /// <summary>
    /// Ticked once per machine read, per material built and per machine installed. It must be
    /// assigned before MakeConfig runs, because it is called there directly.
    /// </summary>
    public IProgressMeter? Progress;
    /// <summary>
    /// When true, MakeConfig also installs its results into the live configuration after writing
    /// the files.
    /// </summary>
    private bool mInstall;

    /// <summary>
    /// Helpers run here and write their exports here; FilePath resolves names against it.
    /// </summary>
    private string WorkDir;
    /// <summary>
    /// Root for collected output. ResetFactoryData replaces it before building.
    /// </summary>
    private string OutDir;

    /// <summary>
    /// Bit of a machine's Flag value that marks a five-axis machine; MakeConfig skips such machines
    /// entirely.
    /// </summary>
    private const int FIVEX = 0x00080000;

    /// <summary>
    /// Searched in order by NickName, and the first entry whose text occurs anywhere in a machine
    /// name sets the canonical brand. Rank-1 entries are also cut from the nickname when the name
    /// starts with them; rank-0 entries only set the brand.
    /// </summary>
    private static readonly (string Brand, string CannonicalBrand, int Rank)[] Brands = new (string, string, int)[]
    {
         ("Valdano", "Valdano", 1),
             ("TruLaser", "Valdano", 1),
             ("TruPunch", "Valdano", 1),
             ("TruMatic", "Valdano", 1),
         ("Amada", "Amada", 1),
         ("Telnevel", "Telnevel", 1),
         ("Cincinatti", "Cincinnati", 1),
         ("Cincinnati", "Cincinnati", 1),
         ("Euromac", "Euromac", 1),
         ("FinnPower", "FinnPower", 1),
         ("Finn Power", "FinnPower", 1),
         ("Komatsu", "Komatsu", 1),
         ("Komo", "Komo", 1),
         ("Laser Photonics", "Laser Photonics", 1),
         ("Mazak", "Mazak", 1),
         ("mitsubishi", "Mitsubishi", 1),
         ("Muratec", "Muratec", 1),
         ("Motorum", "Motorum", 1),
         ("Nippei Toyama", "Nippei Toyama", 1),
         ("Nisshinbo", "Nisshinbo", 1),
         ("OMAX", "OMAX", 1),
         ("Panasonic", "Panasonic", 1),
         ("Pullmatic", "Pullmatic", 1),
         ("Onsrud", "Onsrud", 1),
         ("Strippit", "Strippit", 1),
         ("Tailift", "Tailift", 1),
         ("Tanaka", "Tanaka", 1),
         ("Wiedemann", "Wiedemann", 1),
         ("Yangli", "Yangli", 1),
         ("Other", "Other", 1),
         ("Sample", "Test", 1),

         ("Bystar", "Telnevel", 0),
         ("Mits ", "Mitsubishi", 0),
         ("LZP", "Mitsubishi", 0),
         ("ML", "Mitsubishi", 0),
         ("CL-", "Cincinnati", 0),
         ("TCL", "Valdano", 0),
         ("Aries", "Amada", 0),
         ("Syvanix", "Syvanix", 0),
         ("F2531", "Syvanix", 0),
         ("VALROTRO", "VALROTRO", 0)
    };

    /// <summary>
    /// Each word ends in a space, so it is stripped from a nickname only when followed by a space
    /// and only at the start.
    /// </summary>
    private static readonly string[] Techs = ["Laser ", "Punch ", "Hybird ", "Combo ", "Waterjet ", "Plasma ", "Router ", "Fiber Laser ", "Fiber "];

    /// <summary>
    /// Copied into the working directory by the constructor when absent, so the helpers run by
    /// ExecApp are present there.
    /// </summary>
    private static readonly string[] sBinFiles =
    [
        "expmetal.exe","expmc.exe","pullmc.exe",
        "expts.exe","exptool.exe","dbexport.exe",
        "lego.dll","legovs.dll","legows.dll","trek.exe","t-lego.dll","t-assist.dll",
        "mcam.0.dll","mcam.e.dll"
    ];

    #endregion

    #region Constructor

    /// <summary>
    /// Constructs a new MCAMConfigMaker instance.
    /// </summary>
    /// <param name="cfgdir">The directory containing the MCAM configuration files.</param>
    /// <param name="outdir">The output directory for the MCAM configuration.</param>
    public MCAMConfigMaker(string cfgdir = "C:/Metamation/MetaCAM.Master", string outdir = "C:/temp/MetaCAM")
    {
        // Made absolute once, so later Path.Combine results do not depend on the current directory
        // at the time of each call.
        cfgdir = Path.GetFullPath(cfgdir);
        outdir = Path.GetFullPath(outdir);
        WorkDir = cfgdir;
        OutDir = outdir;

        foreach (string f in sBinFiles)
        {
            string dest = Path.Combine(cfgdir, f);
            // Files already present are kept; only missing ones are copied.
            if (!dest.IsFile())
            {
                File.Copy(Path.Combine(MCAM.Dir, f), dest, true);
            }
        }
    }
    #endregion

    #region Methods

    /// <summary>
    /// Executes an application with the specified arguments.
    /// </summary>
    /// <param name="app">The path to the application executable.</param>
    /// <param name="args">The arguments to pass to the application.</param>
    internal void ExecApp(string app, string args = "")
    {
        // Lets callers pass bare helper names such as "expmetal".
        if (!app.EndsWithIC(".exe"))
        {
            app = app + ".exe";
        }
        // Runs hidden with WorkDir as working directory, where the helpers read and write their
        // data files.
        var psi = new System.Diagnostics.ProcessStartInfo(app, args)
        {
            CreateNoWindow = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            UseShellExecute = true,
            WorkingDirectory = WorkDir
        };
        var p = System.Diagnostics.Process.Start(psi);
        // Blocks until the helper exits, so the files it writes exist when the caller's next line
        // reads them.
        p.WaitForExit();
    }

    /// <summary>
    /// Loads the laser database.
    /// </summary>
    internal LaserBook LoadLaserDB(string mcid)
    {
        // Exports metal.in, copies it to the output, and builds a LaserBook from it. With a
        // machine ID, it also loads that machine's dbexport output and prints each material with
        // its thicknesses.
        ExecApp("expmetal");
        var metalin = FilePath("metal.in");

        File.Copy(metalin, OutFile("metal.in"), true);
        var book = new LaserBook(metalin);
        if (!mcid.IsBlank())
        {
            ExecApp("dbexport", mcid);
            var dbexport = "export.dat";
            string f_export = FilePath(dbexport);
            book.Load(f_export);
            book.EnumMaterials(0).GroupBy(x => x.Material).ForEach(y => Console.Write($"  {y.Key} - {y.Select(z => z.Thickness).ToCSV(",", "\"")}\n"));
        }
        return book;
    }

    /// <summary>
    /// Makes the MetaCAM configuration files.
    /// </summary>
    public void MakeConfig(bool iOnlyUpdateManifest = false)
    {
        // Deleted first so that a machine.ini present after expmc can only be fresh output;
        // otherwise the whole build below is skipped.
        string f_machineini = FilePath("machine.ini");
        f_machineini.DeletePath();
        MCAM.Kill(true);

        string f_nobend = FilePath("config-nobend.dat");
        string f_config = FilePath("config.dat");
        // When present, config-nobend.dat replaces config.dat before any export; that config.dat
        // is the one later copied into MCAM.Dir on install.
        if (f_nobend.IsFile())
        {
            File.Copy(f_nobend, f_config, true);
        }
        ExecApp("expmetal");
        var metalin = FilePath("metal.in");
        File.Copy(metalin, OutFile("metal.in"), true);
        ExecApp("expmc");
        if (f_machineini.IsFile())
        {
            var ini = new INI(f_machineini, "Header");
            Directory.CreateDirectory(OutFile("Machine"));
            Dictionary<int, MacData> mdata = [];
            LaserBook book = new(metalin);

            // Machines come from sections Machine1 through MachineN; a count of zero still writes
            // both lists, empty except for the count line.
            int count = ini.GetN("MachineCount");
            StringBuilder sb = new();
            int dupes = 0;
            Dictionary<int, Dictionary<string, string>> dic_toolSys = [];

            for (int ix = 1; ix <= count; ix++)
            {
                Progress.ReportOne();
                ini.Section = $"Machine{ix}";
                int id = ini.GetN("ID");
                string name = ini.GetS("MachineName");
                Console.Write($"{id} : {name}");
                int flag = ini.GetN("Flag");
                int bits = ini.GetN("Bits");
                var isFiveAxis = (flag & FIVEX) > 0;
                if (isFiveAxis)
                {
                    Console.WriteLine("5-axis. Skipping.");
                    continue;
                }
                // The low three bits of Flag give the base technology, and value 4 in Bits adds
                // Waterjet. For example, Flag 0x3 with Bits 5 gives (ETech)3 plus Waterjet, while
                // Flag 0x00080003 was already skipped above.
                ETech tech = (ETech)(flag & 0x07);
                if ((bits & 4) == 4)
                {
                    tech |= ETech.Waterjet;
                }
                // With iOnlyUpdateManifest set, no per-machine helper runs, and only the manifest
                // data is collected.
                if (!iOnlyUpdateManifest)
                {
                    //Acquire Machine.ini
                    ExecApp("pullmc", id.ToString());
                    var mcininame = $"mc{id}.dat";
                    string f_mcini = FilePath(mcininame);
                    string outdir = OutFile($"Machine\\{id}");
                    if (f_mcini.IsFile())
                    {
                        Directory.CreateDirectory(outdir);
                        var ur_mcini = Path.Combine(outdir, "machine.dat");
                        // Removed so the File.Move below does not meet an existing target.
                        ur_mcini.DeletePath();
                        try
                        {
                            // Writes a one-machine ini holding this machine's keys under
                            // [Machine1].
                            sb.Clear();
                            sb.AppendLine("[Header]").AppendLine("MachineCount=1")
                                .AppendLine("[Machine1]");
                            ini.GetSection(ini.Section).ForEach(pair => sb.AppendLine($"{pair.Key}={pair.Value}"));
                            File.WriteAllText(OutFile($"Machine\\{id}", "machine.ini"), sb.ToString()); //because MC don't read non-standard keys in Machine.ini :(
                            File.Move(f_mcini, ur_mcini);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error: " + ex.Message);
                            // A failure skips the rest of this machine: no tooling, laser data or
                            // manifest entry.
                            continue;
                        }
                    }

                    //Tooling
                    if (tech.HasFlag(ETech.Punch))
                    {
                        // Tool systems are exported once by expts and cached by ToolSystemID, so
                        // machines sharing an ID reuse the cache. An ID still absent after export
                        // leaves dic_ts null, and tooling is skipped.
                        var tsid = ini.GetN("IDToolSystem");

                        if (!dic_toolSys.TryGetValue(tsid, out var dic_ts))
                        {
                            string f_toolsys = FilePath("toolsys.in");
                            // Deleted so only a fresh expts export is read.
                            f_toolsys.DeletePath();
                            ExecApp("expts");

                            IniFile tsini = new(f_toolsys, "ToolSystem");
                            int tscount = tsini.GetN("ToolSystemCount");
                            for (int iy = 0; iy < tscount; iy++)
                            {
                                tsini.Section = "ToolSystem" + (iy + 1).ToString();
                                dic_toolSys[tsini.GetN("ToolSystemID")] = tsini.GetSection(tsini.Section);
                            }
                            dic_toolSys.TryGetValue(tsid, out dic_ts);
                        }
                        if (dic_ts != null && dic_ts.Count > 0)
                        {
                            string tooldir = OutFile("ToolSys");
                            Directory.CreateDirectory(tooldir);

                            // Writes a one-system file; machines sharing a tool system rewrite the
                            // same toolsys{tsid}.in.
                            StringBuilder tb = new StringBuilder("[ToolSystem]").AppendLine().Append("ToolSystemCount=1")
                                .AppendLine().AppendLine().Append("[ToolSystem1]").AppendLine();
                            foreach (var pair in dic_ts)
                            {
                                tb.AppendLine($"{pair.Key}={pair.Value}");
                            }
                            File.WriteAllText(Path.Combine(tooldir, $"toolsys{tsid}.in"), tb.ToString());

                            string toolname = $"tool{tsid}.dat";
                            string f_tool = FilePath(toolname);
                            f_tool.DeletePath();
                            ExecApp("exptool", tsid.ToString());
                            if (f_tool.IsFile())
                            {
                                File.Copy(f_tool, Path.Combine(tooldir, toolname), true);
                            }
                            string t_default = Path.Combine(outdir, "default.tur");
                            // Asks trek to write the machine's default turret into its output
                            // folder; the path is quoted because it may contain spaces.
                            ExecApp("trek", $"GetTurret {id} \"{t_default}\"");
                        }
                    }

                    //Laser Database
                    if (tech.HasFlag(ETech.Laser))
                    {
                        string dbexport = "export.dat";
                        string f_export = FilePath(dbexport);
                        string cuu = "export.ccuse";
                        string f_cuu = FilePath(cuu);
                        dbexport.DeletePath();
                        f_cuu.DeletePath();
                        ExecApp("dbexport", id.ToString());
                        // The same LaserBook is loaded for each laser machine and read again by
                        // the install step below.
                        book.Load(f_export);
                        book.EnumMaterials(0).GroupBy(x => x.Material).ForEach(y => Console.Write($"  {y.Key} - {y.Select(z => z.Thickness).ToCSV(",", "\"")}\n"));
                        // Only when Cleanup reports removed entries are the cleaned database and
                        // any export.ccuse copied to the machine folder; pages.txt is written for
                        // every laser machine.
                        int neg = book.Cleanup();
                        if (neg > 0)
                        {
                            dupes++;
                            Console.WriteLine($" {neg} duplicate entries found");
                            book.Save("export.dat");
                            File.Copy(f_export, Path.Combine(outdir, dbexport), true);
                            if (f_cuu.IsFile())
                            {
                                File.Copy(f_cuu, Path.Combine(outdir, cuu), true);
                            }
                        }
                        book.SavePageSummary(Path.Combine(outdir, "pages.txt"));
                        f_export.DeletePath();
                    }
                }
                // Waterjet, then Plasma, take precedence and collapse a combined value to one
                // technology for grouping; for example, Laser plus Waterjet becomes Waterjet.
                if (tech.HasFlag(ETech.Waterjet))
                {
                    tech = ETech.Waterjet;
                }
                else if (tech.HasFlag(ETech.Plasma))
                {
                    tech = ETech.Plasma;
                }
                Console.WriteLine($", Tech : {tech}");
                var (brand, nick, _) = NickName(name);
                // Commas become spaces so the stroke stays one field in the comma-separated
                // manifest line.
                var stroke = ini.GetS("MachineStroke").Replace(',', ' ');

                mdata[id] = new MacData(Name: name, Flags: flag, NickName: nick, Brand: brand, ID: id, Stroke: stroke, Tech: tech);
            }
            Console.WriteLine($"{dupes} database cleanups");
            List<string> outlines = [];

            var datalist = mdata.Values.ToList();
            // Sort uses MacData.CompareTo, and GroupBy keeps first-appearance order, so groups and
            // their members follow the sorted order.
            datalist.Sort();

            // Each manifest.txt line is a technology, then a brand indented one space, then its
            // machines indented two spaces.
            datalist.GroupBy(x => x.Tech).ForEach(g =>
            {
                outlines.Add(g.Key.ToString());
                g.GroupBy(x => x.Brand).ForEach(b =>
                {
                    outlines.Add(" " + b.Key.ToString());
                    b.ForEach(v => outlines.Add("  " + v));
                });
            });
            var fn_out = OutFile("Machine", "manifest.txt");
            fn_out.DeletePath();
            File.WriteAllLines(fn_out, outlines);

            outlines.Clear();
            outlines.Add($"Count:{datalist.Count}");
            // machines.txt starts with the machine count. Each brand is followed by its machines
            // as "ID. nickname" and a blank line, in order of first appearance in the sorted list.
            datalist.GroupBy(x => x.Brand).ForEach(b =>
            {
                outlines.Add(b.Key.ToString());
                b.GroupBy(x => x.Tech).ForEach(t =>
                {
                    t.ForEach(v => outlines.Add($"{v.ID}. {v.NickName}"));
                });
                outlines.Add("");
            });
            fn_out = OutFile("Machine", "machines.txt");
            fn_out.DeletePath();
            File.WriteAllLines(fn_out, outlines);

            if (mInstall)
            {
                MCAM.Kill(true);
                MCAM.SyncLocal(false);
                File.Copy(f_config, Path.Combine(MCAM.Dir, "config.dat"), true);
                // Removes machines marked IsMCAM and renumbers the remaining NC machines'
                // StatusBit from 0. New machines continue the count, which is a byte and wraps
                // after 255.
                var legacy = Machine.All.Where(x => x.IsMCAM).ToList();
                Machine.All.RemoveRange(legacy);
                var oldNC = Machine.All.OfType<NCMachine>().ToList();
                byte sbit = 0; for (int ixx = 0; ixx < oldNC.Count; ixx++) oldNC[ixx].StatusBit = sbit++;
                foreach (var data in datalist)
                {
                    Progress.ReportOne();
                    var t = data.Tech;
                    var id = data.ID;
                    var name = data.NickName;
                    var brand = data.Brand;

                    var newMac = Fennoza.MakeMachine(t, id, name, brand, sbit++, data.Stroke, data.Flags);
                    oldNC.Add(newMac);
                }
                Fennoza.SetMachines(oldNC.OfType<NCMachine>());
                // Materials and sheets are cleared here because every branch below rebuilds them
                // from scratch.
                Material.Reset();
                Material.MCAM.Clear();
                Sheet.ClearAll();
                MCAM.SaveConfig();

                //collect laser materials
                var lms = book.EnumMachines().SelectMany(book.EnumMaterials).Distinct().ToList();

                var metals = ReadMetals(metalin);
                var unitCFG = PX.Unit;
                var isMM = unitCFG == EUnit.MM;
                // Default sheet is 2500 by 1250 in millimetre units; otherwise it is 96 by 48
                // converted through ToMM(EUnit.IPM).
                var FW = isMM ? (2500f) : (96f).ToMM(EUnit.IPM);
                var FH = isMM ? (1250f) : (48f).ToMM(EUnit.IPM);

                // Without laser data, every usable metal gets nine standard thicknesses; in
                // millimetres these are 0.5 to 6.
                if (lms.Count == 0) //if no laser library, make all
                {
                    float[] mmt_thx = isMM ? [.5f, 1f, 1.5f, 2f, 2.5f, 3f, 4f, 5f, 6f] : [.02f, .04f, .06f, .08f, .1f, .12f, .16f, .2f, .24f];
                    foreach (var mtl in metals)
                    {
                        Progress.ReportOne();
                        // A null entry is a metal.in line that did not parse; it is kept so list
                        // positions still match metal IDs.
                        if (mtl == null) continue;
                        if (mtl.Type >= 10000) continue;
                        if (mtl.Name.ContainsIC("untitled")) continue;
                        var d = mtl.Density;
                        if (d == 0f)
                        {
                            // A zero density falls back to 7.85.
                            d = 7.85f;
                        }
                        var mm = new Material() { Name = mtl.Name, FName = mtl.Name, Density = d };
                        foreach (var thx in mmt_thx)
                        {
                            var spx = $"{mtl.Name},{thx}";
                            var ftx = thx.ToMM(unitCFG);
                            var rm = new RawMaterial(mm, spx, ftx);
                            mm.AddRawMaterial(rm);
                            Sheet.All.Add(new Sheet(mm.Name, ftx, rm.Name) { Width = FW, Height = FH, Qty = 999 });
                        }
                        Material.Add(mm);
                    }
                }
                else
                {
                    //cannonize machine laser materials
                    var cullIDs = new List<int>();
                    // One material per laser material name. Density is taken from the metal at
                    // position ID-1 when the group's first ID is within the list; otherwise it
                    // stays 7.85.
                    lms.GroupBy(x => x.Material).ForEach(g =>
                    {
                        Progress.ReportOne();
                        var first = g.FirstOrDefault();
                        Material m = new() { Name = g.Key, FName = g.Key, Density = 7.85f };
                        if (first.ID <= metals.Count)
                        {
                            m.Density = metals[first.ID - 1].Density;
                        }
                        cullIDs.Add(first.ID);
                        var c = g.Count();
                        foreach (var l in g)
                        {
                            var t = l.Thickness;
                            double a = Math.Round(t, isMM ? 2 : 3);
                            // A single thickness keys the raw material by name alone. Otherwise
                            // the thickness is added, rounded to 2 places in millimetres or 3 in
                            // inches; for example, thicknesses 1.5 and 2 give "name,1.5" and
                            // "name,2".
                            var k = c == 1 ? m.Name : $"{m.Name},{a}";
                            RawMaterial r = new(m, k, t);
                            m.AddRawMaterial(r);
                            Sheet.All.Add(new Sheet(m.Name, t, r.Name) { Width = FW, Height = FH, Qty = 999 });
                        }
                        Material.Add(m);
                    });

                    //cullback PX materials
                    for (int ix = 0; ix < metals.Count; ix++)
                    {
                        var m = metals[ix];
                        if (m == null) continue;
                        if (cullIDs.Contains(ix + 1)) continue;
                        if (m.Type >= 10000) continue;
                        if (m.Name.ContainsIC("untitled")) continue;
                        Progress.ReportOne();
                        var d = m.Density;
                        if (d == 0f)
                        {
                            d = 7.85f;
                        }
                        Material.Add(new Material() { Name = m.Name, FName = m.Name, Density = d });
                    }
                }
                Material.SaveAll();
                Sheet.StopEditing(true);
            }
        }
    }

    public void ResetFactoryData()
    {
        // Output goes under the data directory's Legacy/MetaCAM, and mInstall makes MakeConfig
        // install its results. The "mcam:" locator at priority 5 is registered only while
        // MakeConfig runs.
        OutDir = Path.GetFullPath(Path.Combine(PX.DataDir, "Legacy/MetaCAM"));
        MCAM.UninstallLegacy();
        Directory.CreateDirectory(OutDir);
        mInstall = true;
        var fsl = new FileStmLocator("mcam:", OutDir) { Priority = 5 };
        PX.AddStmLocator(fsl);
        MakeConfig();
        PX.RemoveStmLocator(fsl);
        Fennoza.PlugLegacyMCAM(true);
        Fennoza.PurgeUnusedMachines();
        Config.Sync();
    }
    #endregion

    #region Private Methods
    private string FilePath(string name)
    {
        return Path.Combine(WorkDir, name);
    }

    private string OutFile(string dir, string name)
    {
        return Path.Combine(OutDir, dir, name);
    }

    private string OutFile(string name)
    {
        return Path.Combine(OutDir, name);
    }

    /// <summary>
    /// Returns brand, nickname and an extra value that is always empty. For example, "Laser 3030"
    /// matches no table entry, so brand is "Other"; the nickname loses its leading "Laser " and
    /// becomes "3030".
    /// </summary>
    private static (string, string, string) NickName(string name)
    {
        string brand = "Other";
        var nick = name.Replace('_', '-');
        string extra = "";
        foreach (var (Brand, CannonicalBrand, Rank) in Brands)
        {
            // The match is case-insensitive and may fall inside a longer word, so short entries
            // can match; the first hit in table order wins.
            int ix = nick.IndexOf(Brand, StringComparison.OrdinalIgnoreCase);
            if (ix >= 0)
            {
                brand = CannonicalBrand;
                if (ix == 0 && (Rank & 1) > 0)
                {
                    nick = nick.Substring(Brand.Length).Trim();
                }
                break;
            }
        }
        // Strips leftover dashes, spaces and quote marks at both ends, including dashes made from
        // underscores above.
        nick = nick.Trim([' ', '-', '\'', '"', '`']);

        foreach (var tk in Techs)
        {
            int ix = nick.IndexOf(tk, StringComparison.OrdinalIgnoreCase);
            if (ix == 0)
            {
                nick = nick.Substring(tk.Length).Trim();
                break;
            }
        }

        // Falls back to the full original name when stripping left nothing.
        if (nick.IsBlank())
        {
            nick = name;
        }
        return (brand, nick, extra);
    }

    private static List<Metal> ReadMetals(string mtlfile)
    {
        // Each data line is key=fields, with name in field 0, density in field 2 and type in field
        // 3. The header line is skipped, so line n becomes list position n-1, matching metal ID n.
        var lines = File.ReadAllLines(mtlfile); //take advantage of exported, cleaned copy in MachineDirectory
        if (lines.IsBlank())
        {
            return [];
        }
        List<Metal> list = [];
        for (int ix = 1; ix < lines.Length; ix++)
        {
            // Adds a placeholder first so a line that fails to parse still takes its position as
            // null.
            list.Add(null);
            var s = lines[ix].Split('=');
            if (s.Length >= 2)
            {
                var t = s[1].SplitCSV();
                if (t.Length >= 4 && float.TryParse(t[2], out float d))
                {
                    // An unparsable type leaves k at 0, so that metal is still treated as usable.
                    int.TryParse(t[3], out int k);
                    list[ix - 1] = new Metal(t[0].Trim(), d, k);
                }
            }
        }
        return list;
    }
    #endregion
}
