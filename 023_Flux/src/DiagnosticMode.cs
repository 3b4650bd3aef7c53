/*
 * Builds diagnostic bundles and later replays them. The Append methods copy config, machine,
 * tooling, source and cell files into a zip under "Diags/" paths, with "Diags/marker.bin" as the
 * first entry. Start and StartCutDiagnostics reopen such a bundle and register a ZipStmLocator for
 * each stream prefix ("mc:", "home:" and so on) over an in-memory copy, so those prefixes read
 * from the bundle. Extracted cell files go into mTempFiles and the locators into sLocators; both
 * lists are static and shared until Stop deletes the files, removes the locators and refreshes
 * config. ImportMC separately unpacks one machine folder into the data directory.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Flux;

public static class DiagnosticMode
{
    /// <summary>
    /// Walks the zip entries in archive order. The Summary entry sets mcId, so machine files are
    /// copied only if they come after it; before that the prefix is "Diags/mc//". Each copied entry
    /// is written flat into the machine folder by its bare Name, which drops any subfolders.
    /// </summary>
    public static void ImportMC(string filename)
    {
        using var stm = File.OpenRead(filename);
        using var zip = new ZipArchive(stm);

        mTempFiles.Clear();
        var mcId = "";
        var machineId = mcId;
        foreach (var entry in zip.Entries)
        {
            if (entry.FullName.StartsWith("Summary"))
            {
                var data = zip.GetData(entry.FullName);
                var str = Encoding.UTF8.GetString(data, 0, data.Length);
                var pairs = str.Split("\n");
                var mcStr = pairs.Where(l => l.StartsWith("MCID=")).FirstOrDefault();
                if (mcStr != null)
                {
                    mcId = mcStr.Split("MCID=")[1].ToInt().ToString();  // convert "000012" to "12"
                }
                if (mcId.IsBlank())
                {
                    FX.Out(EOut.Info, "No machine found");
                    return;
                }

                // An existing folder means the machine is already installed, so a new instance id
                // is derived. For example, mcId "12" with a last instance of 3 becomes "12.4". Any
                // exception here aborts the import before a directory is created.
                if (Directory.Exists(FX.DataDir + "/Machine/" + mcId))
                {
                    try
                    {
                        // We are importing a new instance, so change the ID to a new instance
                        var id = mcId.ToInt();
                        var instances = Machine.GetInstances(id);
                        var last = instances.LastOrDefault();
                        machineId = $"{id}.{last + 1}";
                    }
                    catch (Exception)
                    {
                        FX.Out(EOut.Error, "Unable to create Machine " + mcId);
                        return;
                    }
                }
                else
                {
                    machineId = mcId;
                }

                Directory.CreateDirectory(FX.DataDir + "/Machine/" + machineId);
            }

            if (entry.FullName.StartsWith("Diags/mc/" + mcId + "/"))
            {
                var target = $"{FX.DataDir}/Machine/{machineId}/{entry.Name}";
                // The target is resolved to a full path first, so a name that leads outside the
                // machine folder is skipped instead of written.
                if (IsInDirectory($"{FX.DataDir}/Machine/{machineId}", target))
                    File.WriteAllBytes(target, zip.GetData(entry.FullName));
            }
        }

        MCIndex.Flush();

        var bm = BendMachine.Get(machineId);
        if (bm.IsTandem)
        {
            // Diagnostic is cleared only for the two installs. It is then set to true, whatever it
            // was before. Both sides reuse the main machine's instance suffix.
            FX.Diagnostic = false;
            // For Tandems we need to load the TandemLeft/TandemRight machines
            Machine.Install(bm.Extra["LeftID"] + bm.InstanceSuffix, false);
            Machine.Install(bm.Extra["RightID"] + bm.InstanceSuffix, false);
            FX.Diagnostic = true;
        }

        // Unload the machine we just created
        // Otherwise if we go to import a MC diag file with the same ID we wont be able to
        // because the Machine will be cached, and we will have to restart to switch machine info
        // (supremely bad UX)
        Machine.UnloadAll();

        MCIndex.Flush();

        FX.Out(EOut.Info, "Machine " + machineId + " imported");
    }

    /// <summary>
    /// Append diagnostic info to the zip
    /// </summary>
    /// <remarks>We are appending to a specially named zip file extension</remarks>
    public static void Append(Part part, ZipArchive zip)
    {
        // The empty marker is what Start and StartCutDiagnostics look for to recognise a bundle,
        // so it must be added.
        zip.AddEntry("Diags/marker.bin", Array.Empty<byte>());

        // Config
        Append(zip, "btool:0/bendtools.curl"); // Global

        foreach (var folder in BA.EnumFolders("btool:"))
        {
            // A missing file is skipped silently. For example, folder "btool:Steel" gives entry
            // "Diags/btool/Steel/inventory.curl".
            Append(zip, folder, "marker.bin", "inventory.curl", "updated.curl");
        }

        foreach (var file in BA.EnumFiles("btool:Lists", ".btools"))
        {
            Append(zip, file);
        }


        // We may come in with null tooling
        var mcs = new HashSet<string?>();
        if (part.BendTech != null)
            mcs.Add(part.BendTech.BMachine.Id);
        if (part.FoldTech != null)
            mcs.Add(part.FoldTech.FMachine.Id);
        if (Permit.Laser && part.CutTech != null)
            mcs.Add(part.CutTech.Config.Machine.Id);

        // It could be possible that the part being diag'd on doesn't have a tech assigned
        mcs.Add(BendMachine.Default?.Id);
        mcs.Add(FoldMachine.Default?.Id);
        if (Permit.Laser)
            mcs.Add(CutMachine.Default?.Id);

        foreach (var id in mcs.NonNull())
            Append(zip, "mc:" + id, "marker.bin", "settings.curl", "cellconfig.curl", "options.ini", "cutdbUser.curl");

        if (part.BendTech?.Cell != null)
        {
            if (part.BendTech.Cell.Components.Any(c => c.Item.IsUserImported))
            {
                var comps = part.BendTech.Cell.Components.Where(c => c.Item.IsUserImported);
                if (comps != null)
                {
                    if (Directory.Exists(FX.DataDir + "/CellComponents/"))
                    {
                        foreach (var file in Directory.EnumerateFiles(FX.DataDir + "/CellComponents/", "*.*", SearchOption.TopDirectoryOnly))
                        {
                            // Only files whose name without extension matches a user-imported
                            // component are copied. A read failure skips that one file and does
                            // not abort the bundle.
                            if (comps.Any(i => i.Item.Name == Path.GetFileNameWithoutExtension(file)))
                            {
                                try
                                {
                                    zip.AddEntry("Diags/cellcomponents/" + Path.GetFileName(file), File.ReadAllBytes(file));
                                }
                                catch
                                { }
                            }
                        }
                    }
                }
            }

            if (part.BendTech.Cell.Deposits.Any(a => a.SeparatorInfo?.Used ?? false))
            {
                var seps = part.BendTech.Cell.Deposits.Where(a => a.SeparatorInfo?.Used == true && a.SeparatorInfo.Sheet != null);
                if (seps != null)
                {
                    if (Directory.Exists(FX.DataDir + "/Cell/Separators/"))
                    {
                        foreach (var file in Directory.EnumerateFiles(FX.DataDir + "/Cell/Separators/", "*.*", SearchOption.TopDirectoryOnly))
                        {
                            // Matches separator sheet files by SheetName. They land under
                            // "Diags/cell/separators/", the prefix Start extracts back to
                            // "Cell/Separators".
                            if (seps.Any(i => i.SeparatorInfo!.SheetName == Path.GetFileNameWithoutExtension(file)))
                            {
                                try
                                {
                                    zip.AddEntry("Diags/cell/separators/" + Path.GetFileName(file), File.ReadAllBytes(file));
                                }
                                catch
                                { }
                            }
                        }
                    }
                }
            }
        }

        // Settings
        Append(zip, "home:System", "settings.curl", "material.curl", "fabcontainer.ini", "user-material.curl", "experimental.ini");
        Append(zip, "recent:", "notes.ini", "pstatic.curl"); // Recent settings

        // Tooling
        if (part.BendTech != null && part.BendTech.BMachine.ECell != Sheaf.EBendCell.None)
        {
            Append(zip, "bgrip:std.curl");
            Append(zip, "bgrip:custom.curl");
            foreach (var file in BA.EnumFiles("bgrip:Models", ".mesh"))
                Append(zip, "bgrip:Models", Path.GetFileName(file));
            foreach (var file in BA.EnumFiles("bgrip:Configs", ".fxbgripcfg"))
                Append(zip, "bgrip:Configs", Path.GetFileName(file));
            foreach (var file in BA.EnumFiles("bgrip:BuildPlan", ".zip"))
                Append(zip, "bgrip:BuildPlan", Path.GetFileName(file));
            foreach (var file in BA.EnumFiles("bgrip:BuildPlan", ".pdf"))
                Append(zip, "bgrip:BuildPlan", Path.GetFileName(file));
        }

        // Folder/ToolOp Tools
        if (part.FoldTech != null)
        {
            var foldTech = part.FoldTech;
            // Tool names are deduplicated, and blank blade names are ignored. These files are read
            // straight from the data directory, not through a stream prefix. They are stored where
            // Start maps the "ftool:" prefix.
            var folds = new HashSet<string>();
            if (foldTech.ENWTool != null)
                folds.Add(foldTech.ENWTool.Name);
            foreach (var m in foldTech.ZBWMounts)
            {
                if (!m.Blade.IsBlank())
                    folds.Add(m.Blade);
            }

            foreach (var name in folds)
            {
                var file = FX.DataDir + "/FoldTools/" + name + ".tdata";
                if (file.IsFile())
                {
                    try
                    {
                        zip.AddEntry("Diags/ftool/" + name + ".tdata", File.ReadAllBytes(file));
                    }
                    catch
                    { }
                }
            }
        }

        // Source files
        // Custom parameters and t-curves are all stored in the .FxSrc files
        if (part.Info.SrcFilename.IsFile())
        {
            try
            {
                var data = File.ReadAllBytes(part.Info.SrcFilename);
                zip.AddEntry("Diags/src/" + Path.GetFileName(part.Info.SrcFilename), data);
            }
            catch
            { }
        }

        if (part.BendTech != null)
        {
            StringWriter bc = new StringWriter();
            // A bend cell dumps itself when present; otherwise the bend tech dump is used.
            if (part.BendTech.Cell != null)
                part.BendTech.Cell.Dump(bc);
            else
                part.BendTech.Dump(bc);
            zip.AddEntry("""Diags\BendTech.txt""", Encoding.UTF8.GetBytes(bc.ToString()));
        }
    }

    public static void Append(CutConfig cutConfig, ZipArchive zip)
    {
        zip.AddEntry("Diags/marker.bin", Array.Empty<byte>());

        // Distinct keeps a default that equals the config machine from being written twice. A null
        // default id makes the prefix plain "mc:", so those file names go directly under
        // "Diags/mc/".
        foreach (var id in new[] { cutConfig.Machine.Id, CutMachine.Default?.Id }.Distinct())
            Append(zip, "mc:" + id, "marker.bin", "settings.curl", "options.ini", "cutdbUser.curl");

        // Settings
        Append(zip, "home:System", "settings.curl", "material.curl", "user-material.curl", "experimental.ini");

        Append(zip, "recent:", "notes.ini", "pstatic.curl"); // Recent settings
    }

    /// <summary>
    /// Does nothing unless the extension is ".fxdiag", the given zip has the marker entry and the
    /// file exists on disk. The caller's zip is then disposed and replaced, through the ref, with a
    /// read-only archive on the same file. Callers must use the replaced archive afterwards.
    /// </summary>
    public static void Start(Part part, ref ZipArchive zip, string filename)
    {
        mTempFiles.Clear();

        if (Path.GetExtension(filename).ToLower() != ".fxdiag")
            return;

        // We should be opening an fx file and then opening the diag file embedded
        var stm = zip.Open("Diags/marker.bin");
        if (stm is null)
            return;

        if (!filename.IsFile())
        {
            stm.Dispose();
            return;
        }

        // Setup
        zip.Dispose();
        // Read diag file into memory
        var diagZip = BA.OpenZip(File.ReadAllBytes(filename));

        // Open .fxsrc from diag
        zip = new ZipArchive(File.OpenRead(filename), ZipArchiveMode.Read);
        foreach (var entry in zip.Entries)
        {
            // Writes the current loop entry into a data subfolder only when no file of that name
            // exists there yet. Only files it created are recorded, so Stop never deletes files
            // that were already present.
            void AddCustomComponents(string dir, ZipArchive f)
            {
                Directory.CreateDirectory(FX.DataDir + "/" + dir + "/");
                if (!IsInDirectory($"{FX.DataDir}/{dir}", $"{FX.DataDir}/{dir}/{entry.Name}"))
                    return;
                if (!File.Exists($"{FX.DataDir}/{dir}/{entry.Name}"))
                {
                    File.WriteAllBytes($"{FX.DataDir}/{dir}/{entry.Name}", f.GetData(entry.FullName));
                    mTempFiles.Add($"{FX.DataDir}/{dir}/{entry.Name}");
                }
            }

            if (entry.FullName.StartsWith("Diags/cell/separators"))
            {
                AddCustomComponents("Cell/Separators", zip);
            }
            if (entry.FullName.StartsWith("Diags/cellcomponents/"))
            {
                AddCustomComponents("CellComponents", zip);
            }
        }

        // Since Diagnostic mode may have been set (by IDE) already, we must set again
        FX.Diagnostic = part.Diagnostic = true;
        // Each prefix maps onto the "Diags/" subfolder that Append wrote. For example,
        // "home:System/settings.curl" is read from "Diags/home/System/settings.curl".
        Add(new ZipStmLocator("btool:", diagZip, "Diags/btool/"));
        Add(new ZipStmLocator("mc:", diagZip, "Diags/mc/"));
        Add(new ZipStmLocator("home:", diagZip, "Diags/home/"));
        Add(new ZipStmLocator("src:", diagZip, "Diags/src/"));
        Add(new ZipStmLocator("recent:", diagZip, "Diags/recent/"));
        Add(new ZipStmLocator("bgrip:", diagZip, "Diags/bgrip/"));
        Add(new ZipStmLocator("ftool:", diagZip, "Diags/ftool/"));

        ResetLib();
    }

    /// <summary>
    /// Cut-job counterpart of Start. It accepts ".fxjobdiag" or ".fxlytdiag", extracts no cell
    /// files and maps only four prefixes. It returns true only when the locators were installed and
    /// config was refreshed.
    /// </summary>
    public static bool StartCutDiagnostics(ref ZipArchive zip, string filename)
    {
        var ext = Path.GetExtension(filename).ToLower();
        if (ext != ".fxjobdiag" && ext != ".fxlytdiag")
            return false;

        // We should be opening an fx file and then opening the diag file embedded
        var stm = zip.Open("Diags/marker.bin");
        if (stm is null)
            return false;

        if (!filename.IsFile())
        {
            stm.Dispose();
            return false;
        }

        // Start new zip
        zip.Dispose();
        zip = new ZipArchive(File.OpenRead(filename), ZipArchiveMode.Read);

        // Read diag file into memory
        var diagZip = BA.OpenZip(File.ReadAllBytes(filename));

        // Since Diagnostic mode may have been set (by IDE) already, we must set again
        FX.Diagnostic = true;
        Add(new ZipStmLocator("mc:", diagZip, "Diags/mc/"));
        Add(new ZipStmLocator("home:", diagZip, "Diags/home/"));
        Add(new ZipStmLocator("src:", diagZip, "Diags/src/"));
        Add(new ZipStmLocator("recent:", diagZip, "Diags/recent/"));

        ResetLib();

        return true;
    }

    /// <summary>
    /// Tears down only if this part was opened in diagnostic mode.
    /// </summary>
    public static void Stop(Part part)
    {
        if (!part.Diagnostic)
            return;
        Stop();
    }

    /// <summary>
    /// Tears down only if this job was opened in diagnostic mode.
    /// </summary>
    public static void Stop(NestJob job)
    {
        if (!job.Diagnostic)
            return;
        Stop();
    }

    /// <summary>
    /// Tears down only if this layout was opened in diagnostic mode.
    /// </summary>
    public static void Stop(Layout lay)
    {
        if (!lay.Diagnostic)
            return;
        Stop();
    }

    /// <summary>
    /// Full paths of files that Start wrote into the data directory; Stop deletes them.
    /// </summary>
    private static readonly List<string> mTempFiles = new List<string>();

    /// <summary>
    /// Locators registered through Add, kept so that Stop removes exactly these from BA.
    /// </summary>
    private static readonly List<IStmLocator> sLocators = new List<IStmLocator>();

    private static void Add(IStmLocator istm)
    {
        sLocators.Add(istm);
        BA.AddStmLocator(istm);
    }

    private static void ResetLib()
    {
        FBoost.RefreshConfig();
    }

    /// <summary>
    /// Returns true only for a direct child of dir. Both paths are fully resolved and compared
    /// ordinally, so case matters. For example, "/d/Cell/../x.bin" has parent "/d" and fails
    /// against "/d/Cell". Trailing separators on dir are trimmed, so "dir/" and "dir" compare
    /// equal.
    /// </summary>
    private static bool IsInDirectory(string dir, string file)
    {
        var baseDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var parent = Path.GetDirectoryName(Path.GetFullPath(file));
        return string.Equals(parent, baseDir, StringComparison.Ordinal);
    }

    /// <summary>
    /// Runs unconditionally. Files are deleted first, then the flag is cleared and the bundle
    /// locators are removed. Config is refreshed last, so it re-reads the normal locations.
    /// </summary>
    public static void Stop()
    {
        // Remove/Delete temp files
        mTempFiles.ForEach(f => BA.DeleteFile(f));

        FX.Diagnostic = false;
        BA.RemoveStmLocator(sLocators);
        sLocators.Clear();
        ResetLib();
    }

    private static void Append(ZipArchive zip, string file)
    {
        // A null stream means the file is absent, and it is skipped without an entry. Otherwise
        // the whole stream is read into memory.
        var stm = BA.OpenRead(file); // Determine if the file exists
        if (stm is null)
            return;
        var bytes = stm.ReadAllBytes();
        stm.Dispose();

        // Replace ":" that could come in on a stm e.g. "btool:Material.curl" with "btool/Material.curl"
        file = file.Replace(":", "/");

        zip.AddEntry("Diags/" + file, bytes);
    }

    /// <summary>
    /// A dir ending in ":" is a bare prefix, so names are appended directly: "recent:" +
    /// "notes.ini" gives "Diags/recent/notes.ini". Otherwise a "/" is inserted: "home:System" gives
    /// "home:System/settings.curl".
    /// </summary>
    private static void Append(ZipArchive zip, string dir, params string[] files)
    {
        dir = dir.EndsWith(":")
            ? dir
            : dir + "/";
        foreach (var file in files)
            Append(zip, dir + file);
    }
}
