/*
 * Builds a bend tool library (BToolLibrary) from DXF/GEO drawings, CURL, BTD and Archiv files,
 * either as the custom library (Id 0) or as the standard library (Id 1). Load sends each file to a
 * reader; archive entries are turned into punches, dies, adapters, holders, sensor disks, sensor
 * pairs, catalog pieces and tool-list rows by the Load* methods, which read the entry selected
 * through mArv.Section. Finished tools go through one of the AddTool overloads, which assign
 * Guids, put them in mLib.Tools and sort them into the public outcome lists. After all files are
 * read, Load runs a fixed chain: twin merge, sensor cleanup, tool cleanup, ini overrides, removal
 * of standard duplicates and name-duplicate marking. Save then writes the library, the GUID table,
 * catalog updates and tool lists.
 */
namespace Flux;

public class TBendLibImport
{
    /// <summary>
    /// Keyed by the file being read (mFileName). The message is often empty or an XL text; the
    /// catch in Load keeps a message that a reader set before it threw.
    /// </summary>
    public Dictionary<string, string> Failed = new();
    public List<BTool> Unsupported = new();
    /// <summary>
    /// Tools equal (IsSameAs) to a tool of the standard library; AddTool(BTool, bool) and
    /// MergeCustomInventory fill it, and MergeCustomInventory moves entries out of it again when
    /// they only add catalog pieces.
    /// </summary>
    public List<BTool> Skipped = new();
    /// <summary>
    /// Tools whose upper-cased name matches an existing custom tool, plus custom tools that
    /// received another tool's inventory in MergeTwinTools.
    /// </summary>
    public List<BTool> Updated = new();
    /// <summary>
    /// Standard tools whose CatalogSet was extended from an imported twin; Save appends them to the
    /// standard library's update file.
    /// </summary>
    public List<BTool> CatalogUpdated = new();
    public List<BTool> Duplicate = new();
    public List<BTool> Imported = new();
    /// <summary>
    /// Later imports whose name equals an earlier import ignoring case; filled at the end of Load.
    /// </summary>
    public List<BTool> SameName = new();
    public List<BSensorDisk> Disks = new();

    /// <summary>
    /// Library being built; in custom mode it starts with the tools, disks and pairs of the
    /// existing custom library so that Save writes old and new together.
    /// </summary>
    BToolLibrary mLib;
    /// <summary>
    /// When set, CURL tools keep their own Guid unless it collides with a custom tool's Guid (see
    /// the changeGUID argument in Load).
    /// </summary>
    bool mRAImport;
    /// <summary>
    /// Built lazily from mShape by ShapeToID.
    /// </summary>
    static Dictionary<string, int> mInvShape;
    /// <summary>
    /// Secondary reference point of the drawing parsed last by LoadWZG; static and overwritten on
    /// every call, so it must be read right after the LoadPlines call it belongs to, as
    /// LoadBRollBendDie does.
    /// </summary>
    static Point2 mPtRef2;
    static Dictionary<EBValency, int> mInvValency;
    /// <summary>
    /// Archive of the current file; its Section decides which entry or attachment all property
    /// getters below read.
    /// </summary>
    Archiv mArv;
    string mFileName;
    bool mCustom;
    /// <summary>
    /// Maps a tool name or order number to a Guid. Standard mode loads it from the GUID table so
    /// rebuilt tools keep their Guid; custom mode starts empty and never saves it.
    /// </summary>
    Dictionary<string, Guid> mGuids;

    /// <summary>
    /// CSV lines used by the Name getter; empty in custom mode, so names are taken as read.
    /// </summary>
    string[] mToolNameMap = Array.Empty<string>();
    /// <summary>
    /// Pairs a re-imported tool with the library tool of the same name that it replaces;
    /// MergeTwinTools ends by merging each value's inventory into its key.
    /// </summary>
    Dictionary<BTool, BTool> mInvMerge = new();
    /// <summary>
    /// Holder type strings to valencies, consulted by GetValency only when the entry's AufnahmeID
    /// gives EBValency.None. Lookup is a plain key match, so the '?' characters must appear in the
    /// holder string as they stand.
    /// </summary>
    Dictionary<string, EBValency> mHalterMap = new()
    {
        ["OW209/S"] = EBValency.H209S,
        ["OW/K???"] = EBValency.H391K,
        ["OW/K 90 (ZB)"] = EBValency.HZB,
        ["EV/70"] = EBValency.SZB,
        ["FEV HOLDER"] = EBValency.SFEV,
        ["OW308/K"] = EBValency.H308K,
        ["OW308/S"] = EBValency.H308S,
        ["OW/K_130???"] = EBValency.H391K,
        ["OW/K_80???"] = EBValency.H391K,
        ["HU-024"] = EBValency.HU024
    };
    /// <summary>
    /// Tool-list rows from WZG_LISTE entries; Save and MakeToolLists join them with mTLPieces by
    /// Id.
    /// </summary>
    List<TLTool> mTLTools = new();
    /// <summary>
    /// Case-insensitive, so list names that differ only in case form one tool list.
    /// </summary>
    HashSet<string> mTLNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tool-list piece rows; only rows with a positive quantity are kept.
    /// </summary>
    List<TLPiece> mTLPieces = new();

    /// <summary>
    /// Archive entry ID to tool for the current archive only; LoadArv clears it, and
    /// LoadBCatalogPiece uses it to find the tool a piece belongs to.
    /// </summary>
    Dictionary<int, BTool> mToolMap = new();
    /// <summary>
    /// Tools of the standard library, read in custom mode; any imported tool that IsSameAs one of
    /// them is not added as a custom tool.
    /// </summary>
    List<BTool> mStdTools = new();
    HashSet<string> mStdDisks = new(StringComparer.OrdinalIgnoreCase);
    HashSet<string> mStdDiskPairs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Upper-cased names of existing custom tools with their Guids, so a re-imported tool with the
    /// same name takes over the old Guid.
    /// </summary>
    Dictionary<string, Guid> mCustTools = new();

    /// <summary>
    /// Shape ID to group name for IDToShape; IDs not listed come out as "Shape-&lt;id&gt;".
    /// </summary>
    static Dictionary<int, string> mShape = new()
    {
        [36] = "Radius",
        [37] = "Conic",
        [58] = "V",
        [59] = "U",
        [61] = "Multi-V",
        [62] = "Round",
        [70] = "Calibrating",
        [71] = "Assymetric",
        [56] = "Gooseneck",
        [54] = "Straight",
        [55] = "Pointed",
        [57] = "Rounded"
    };

    /// <summary>
    /// Archive valency ID to EBValency; each value appears once, so BValencyToValdanoID can invert
    /// the table.
    /// </summary>
    static Dictionary<int, EBValency> mValency = new()
    {
        [63] = EBValency.DValdano,
        [64] = EBValency.H209S,
        [66] = EBValency.PAmerican,
        [65] = EBValency.DAmada60,
        [50] = EBValency.PValdano,
        [70] = EBValency.SFEV,
        [73] = EBValency.PEHT,
        [72] = EBValency.DEHT,
        [75] = EBValency.PAmada,
        [76] = EBValency.PHKI,
        [67] = EBValency.Unknown,
        [74] = EBValency.SValdano2Die,
        [93] = EBValency.H308K,
        [94] = EBValency.H391K,
        [95] = EBValency.HZB,
        [99] = EBValency.Custom
    };


    /// <summary>
    /// Shorthand for a custom import with old tools merged and full post-processing.
    /// </summary>
    public void Load(string[] files)
        => Load(files, custom: true);


    /// <summary>
    /// Reads every file, then post-processes unless isPreview is set. custom selects the target
    /// library; importOld only matters in standard mode.
    /// </summary>
    public void Load(string[] files, bool custom, bool importOld = true, bool isPreview = false)
    {
        // Stores the mode in mCustom as part of the test; later steps branch on it.
        if (mCustom = custom)
        {
            mLib = new BToolLibrary
            {
                Name = "Custom", Id = 0, Version = 1
            };

            // The standard library is loaded only to detect imports that duplicate its tools.
            var std = BToolLibrary.Get(1, false);
            if (std != null)
            {
                mStdTools.AddRange(std.Tools);
                mStdDisks.AddRange(std.SensorDisks.Select(a => a.Name));
                mStdDiskPairs.AddRange(std.SensorPairs.Select(a => a.Name));
            }

            // Existing custom tools are copied into the new library so that re-imported names
            // replace them instead of being added twice.
            var cust = BToolLibrary.Get(0, false);
            if (cust != null)
            {
                foreach (var v in cust.Tools)
                    mCustTools[v.Name.ToUpper()] = v.Guid;

                mLib.Tools.AddRange(cust.Tools);
                mLib.SensorDisks.AddRange(cust.SensorDisks);
                mLib.SensorPairs.AddRange(cust.SensorPairs);
            }

            mGuids = new();
        }
        else
        {
            // Standard mode reads the name mapping and the persisted GUID table so the library
            // gets Id 1 and stable Guids across rebuilds.
            mToolNameMap = BA.ReadAllLines("X:/Data/Dev/ToolMapping.csv");
            mLib = new BToolLibrary
            {
                Name = "Valdano", Id = 1, Version = FX.BuildNo
            };
            mGuids = LoadGUIDTable();
        }

        foreach (var file in files)
        {
            // Readers and AddTool record failures under mFileName, so it must be set before any of
            // them runs.
            mFileName = file;
            try
            {
                // Extensions are compared upper-cased, so ".dxf" and ".DXF" take the same path.
                if (file.ToUpper().EndsWith(".DXF") || file.ToUpper().EndsWith(".GEO"))
                {
                    var (t, msg) = new BToolDXFReader(file).Import();
                    if (t != null)
                        AddTool(t);
                    else
                        Failed[file] = msg;
                }
                else if (file.ToUpper().EndsWith(".CURL"))
                {
                    // RAImport inverts changeGUID: with it set, the CURL tool keeps its Guid.
                    if (AuCurl.Load(file) is BTool bt)
                        AddTool(bt, !RAImport);
                    else
                        Failed[file] = "";
                }
                else if (file.ToUpper().EndsWith(".BTD"))
                {
                    // A BTD file yields the tool, the shift used by AddTool, and the sensor disks
                    // and pairs that come with it.
                    var (t, ofs, disks, pairs, msg) = BToolBTDReader.Import(file);
                    if (t != null)
                    {
                        AddTool(t, ofs);

                        // A failed archive save is only reported; the tool stays imported.
                        if (!BToolBTDReader.SaveToArchive(t, file, out msg))
                            FX.Out(EOut.Error, msg);

                        // BTD disks and pairs are added without checks; CleanupSensorDisks merges
                        // duplicates later.
                        mLib.SensorDisks.AddRange(disks);
                        Disks.AddRange(disks);
                        mLib.SensorPairs.AddRange(pairs);
                    }
                    else
                        Failed[file] = msg;
                }
                else
                {
                    // Any other extension is opened as an Archiv; archives of other types are
                    // passed over without a Failed entry.
                    mArv = new Archiv(file);
                    if (mArv.Type is "tool" or "mete" or "toollist")
                        LoadArv();
                }
            }
            catch
            {
                // Any exception ends the file but not the run; a message already set by the reader
                // that threw is kept.
                if (!Failed.ContainsKey(file))
                    Failed.Add(file, "");
            }
        }

        // A preview returns here, so the outcome lists show raw read results without merging or
        // cleanup.
        if (isPreview)
            return;

        // Twins are merged first so later steps only see one tool per twin pair.
        MergeTwinTools();

        // PreSave runs before cleanup and again at the end, because the steps in between replace
        // and remove tools.
        Imported.ForEach(a => a.PreSave(mCustom));

        // Sensor cleanup works only on mLib and does not depend on tool order.
        CleanupSensorDisks();
        CleanupTools();
        // Standard mode replaces Lib.Tools here with the merged and overridden list; custom mode
        // returns at once.
        ApplyOverrides(importOld);

        // Must come after ApplyOverrides so tools compared with the standard library already carry
        // their final names and flags.
        MergeCustomInventory();

        // Mark duplicates
        for (int i = Imported.Count - 1; i >= 1; --i)
            if (Imported.Take(i).Any(a => Imported[i].Name.EqualsIC(a.Name)))
            {
                // The loop runs from the end so RemoveAt does not shift items still to be visited;
                // an item moves when any earlier item has the same name ignoring case, so the
                // first occurrence stays. With names A, b, B, index 2 "B" matches "b" and moves to
                // SameName, while "b" has no earlier match and stays.
                SameName.Add(Imported[i]);
                Imported.RemoveAt(i);
            }

        // Second PreSave after the list changed.
        Imported.ForEach(a => a.PreSave(mCustom));
    }


    /// <summary>
    /// Unknown IDs give a generated name, e.g. 99 gives "Shape-99" because 99 is not in mShape.
    /// </summary>
    public static string IDToShape(int id)
        => mShape.TryGetValue(id, out var s) ? s : $"Shape-{id}";


    /// <summary>
    /// Names not in mShape give 0, the default TryGetValue leaves in id.
    /// </summary>
    public static int ShapeToID(string name)
    {
        mInvShape ??= mShape.Inverse();
        mInvShape.TryGetValue(name, out int id);
        return id;
    }


    /// <summary>
    /// WZGTyp 48 matches the WZG_MA.48 and WZG_OW.48 tables in LoadArv; an angle of 180 marks a
    /// flat tool from any table. LoadBDie and LoadBPunch use this to clear radius, angle and V
    /// width.
    /// </summary>
    public static bool IsFlatTool(BTool bd)
        => bd.WZGTyp == 48 || bd.GetAngle().EQ(180);


    /// <summary>
    /// Standard mode only: merges the old tool file, applies per-tool settings from the ini file,
    /// drops skipped tools, sorts the rest and makes them the library's tool list.
    /// </summary>
    void ApplyOverrides(bool importOld)
    {
        if (mCustom)
            return;

        // Load and merge with old tools
        var tools = Imported;

        if (importOld)
        {
            // Each old tool is appended; an imported tool with the same Guid is removed first, so
            // the old tool takes its place in the list.
            var old = (BToolLibrary)AuCurl.Load("X:/Data/Dev/old-tools.curl");

            foreach (var called in old.Tools)
            {
                int i = tools.IndexOf(a => a.Guid == called.Guid);
                if (i != -1) // Remove old if same as new one
                    tools.RemoveIf(a => a.Guid == called.Guid);

                tools.Add(called);
            }
        }

        // Apply Overrides
        var ini = new IniFile("X:/Data/Dev/ValdanoTools.ini", "");
        // Skipped tools are collected and removed after the loop so the foreach does not change
        // the list it walks.
        var skip = new List<BTool>();

        foreach (var t in tools)
        {
            string on = t.OrderNo;

            // A section is found by order number or by "<order number>.<name>"; tools with neither
            // are left as read.
            if (!ini.SetSection(on) && !ini.SetSection(on + "." + t.Name))
                continue;

            // Blank values mean "not set", so the ini file can override a field but cannot clear
            // it.
            string name = ini.GetS("Name");
            if (!name.IsBlank())
                t.Name = name;

            if (ini.GetB("FlipDrawing"))
                t.Shape = t.FlippedShape;

            if (ini.GetB("FlipTogether"))
                t.Flags |= BTool.EFlags.FlipTogether;

            name = ini.GetS("ShortName");
            if (!name.IsBlank())
                t.ShortName = name;

            name = ini.GetS("ToolGroup");
            if (!name.IsBlank())
                t.ToolGroup = name;

            if (ini.GetB("Skip"))
                skip.Add(t);

            // -1 is the default for a missing key and leaves CanFlip as it is; 1 turns flipping
            // off and 0 turns it on.
            int sym = ini.GetN("Symmetric", -1);
            if (sym == 1)
                t.CanFlip = false;
            else
                if (sym == 0)
                t.CanFlip = true;

            // Zero counts as missing, so a mount position of exactly zero cannot be set from the
            // ini file.
            float hbpos = ini.GetF("HemBlockMountPos");
            if (!hbpos.IsZero())
                ((BDie)t).HemBlockMountPos = hbpos;

            if (ini.GetB("Coining"))
                t.Flags |= BTool.EFlags.Coining;

            name = ini.GetS("AltOrderNo");
            if (!name.IsBlank())
                t.AltOrderNo = name;
        }

        // RemoveRange and Sort act on Imported as well, since tools refers to it.
        tools.RemoveRange(skip);
        tools.Sort();

        // Lib.Tools is rebuilt from the list, so tools removed from Imported in earlier steps
        // disappear from the library here.
        Lib.Tools.Clear();
        Lib.Tools.AddRange(tools);
    }


    /// <summary>
    /// Deduplicates sensor disks, filters and merges sensor pairs, fills missing flange lists and
    /// drops disks no pair uses. The order matters: equal pairs must be merged before duplicates
    /// inside them are removed, and flanges must be filled before pairs without them are dropped.
    /// </summary>
    void CleanupSensorDisks()
    {
        // Merge disks with the same name
        var disks = Lib.SensorDisks;
        // Sorting puts disks that compare equal next to each other, so one pass over neighbours
        // finds all duplicates.
        disks.Sort();

        // Runs backwards so RemoveAt(i) does not skip an element; of two equal neighbours the
        // later one is removed.
        for (int i = disks.Count - 1; i >= 1; --i)
        {
            var dj = disks[i - 1];
            var dk = disks[i];
            if (dj.CompareTo(dk) == 0)
                disks.RemoveAt(i);
        }

        var pairs = Lib.SensorPairs;
        pairs.Sort();

        // Ranges without a punch, or whose punch contains ">A<", are dropped; pairs left with no
        // range are removed just below.
        foreach (var pair in pairs)
            if (pair.Ranges != null)
                pair.Ranges = pair.Ranges
                    .Where(a => a.Punch != null && !a.Punch.Contains(">A<"))
                    .ToArray();

        // Remove blanks
        pairs.RemoveIf(a => a.Ranges.IsBlank());

        // Remove unused disks
        HashSet<string> used = pairs
            .SelectMany(a => new[] { a.Disk1, a.Disk2 })
            .ToHashSet();

        // The used set compares names case-sensitively, so a disk whose name differs only in case
        // from a pair's Disk1 or Disk2 is removed.
        disks.RemoveIf(a => !used.Contains(a.Name));

        // Merge equal pairs
        for (int i = pairs.Count - 1; i >= 1; --i)
        {
            // Pairs are sorted, so equal ones are neighbours. Walking backwards merges a run of
            // three: index i merges into i-1, then i-1 into i-2, so everything ends in the first
            // pair of the run.
            var pairr = pairs[i];
            var pairl = pairs[i - 1];

            if (pairl.CompareTo(pairr) == 0)
            {
                // Ranges are concatenated and flanges joined when both exist; repeats made here
                // are removed by the next loop.
                pairl.Ranges = pairl.Ranges.Concat(pairr.Ranges).ToArray();

                if (pairl.Flanges == null)
                    pairl.Flanges = pairr.Flanges;
                else
                    if (pairr.Flanges != null)
                    pairl.Flanges = pairl.Flanges.Concat(pairr.Flanges).ToArray();

                pairs.RemoveAt(i);
            }
        }

        // Remove duplicates
        foreach (var pair in pairs)
        {
            // Unique removes the repeats that the merge above may have added.
            pair.Ranges = pair.Ranges.Unique().ToArray();

            if (pair.Flanges != null)
                pair.Flanges = pair.Flanges.Unique().ToArray();
        }

        foreach (var pair in pairs)
            if (pair.Flanges == null)
            {
                // A pair without flanges borrows a copy of the flanges from the pair with the same
                // Name that has the most. If none of them has flanges, mx.Flanges is null and the
                // pair is removed below.
                var mx = pairs.Where(a => a.Name == pair.Name).MaxBy(a => a.Flanges?.Length ?? 0);

                if (mx?.Flanges != null)
                    pair.Flanges = mx.Flanges.ToArray();
            }

        // Remove blanks
        pairs.RemoveIf(a => a.Flanges == null);

        // Remove excess lengths
        foreach (var pair in pairs)
        {
            // The angle span covers the angles of all ranges of the pair, widened by 0.1 through
            // InflatedL; flanges measured at angles outside it are dropped. Ranges spanning 88 to
            // 92 keep a flange at 90 but drop one at 120.
            var angspan = new DRange(pair.Ranges.Select(a => a.Angle)).InflatedL(0.1);

            pair.Flanges = pair.Flanges
                .Where(a => angspan.Contains(a.Angle))
                .ToArray();
        }
    }


    /// <summary>
    /// Applies fixed rules to every imported tool: type codes, short names, flip and hem settings
    /// per special flavour and valency, tool group renaming, and, in standard mode, profile cleanup
    /// of the first shape.
    /// </summary>
    void CleanupTools()
    {
        // Dev support for old typ
        Dictionary<string, string> typ = new();

        // The short name table is read only in standard mode on a developer machine; each line
        // gives an order number and its short name in the first two CSV fields.
        if (!mCustom && BA.DeveloperMC)
        {
            var lines = BA.ReadAllLines("X:/Data/Dev/TypAlt.csv");

            foreach (var line in lines)
            {
                var pc = line.SplitCSV(',');
                typ[pc[0]] = pc[1];
            }
        }

        // Default cleanup
        foreach (var t in Imported)
        {
            // 38 and 39 are the type suffixes of the WZG_OW.38 and WZG_MA.39 tables in LoadArv;
            // setting them to 0 makes these tools plain punches and dies.
            if (t.WZGTyp is 38 or 39)
                t.WZGTyp = 0; // Std punch/die

            string on = t.OrderNo;
            if (!on.IsBlank() && typ.TryGetValue(on, out string short_name))
                t.ShortName = short_name;

            // Radius shafts and I0 hem punches lose flipping only in standard mode; I0 hem dies
            // lose their mount position in both modes.
            switch (t.SplFlavor)
            {
                case BTool.ESplFlavor.RShaft:
                case BTool.ESplFlavor.I0HemPunch:
                    if (!mCustom)
                        t.CanFlip = false;

                    break;
                case BTool.ESplFlavor.I0HemDie:
                    ((BDie)t).HemBlockMountPos = 0;
                    break;
            }

            // HZB tops flip together; DAmada60 and DEHT tops never flip, whatever AddTool's
            // symmetry test set.
            if (t.TopValency == EBValency.HZB)
                t.Flags |= BTool.EFlags.FlipTogether;

            if (t.TopValency is EBValency.DAmada60 or EBValency.DEHT)
                t.CanFlip = false;
        }

        // Extra rules
        foreach (var t in Imported)
        {
            // A short name equal to the name adds nothing and is cleared.
            if (t.Name == t.ShortName)
                t.ShortName = null;

            // Dies with an angle between 84 and 86 move from a "W90" group to "W80"; Replace
            // changes every "W90" in the group name, e.g. "X-W90" becomes "X-W80".
            if (t.ToolGroup != null && t.ToolGroup.EndsWith("W90") &&
                t is BDie bd && bd.Angle.Between(84, 86))
                t.ToolGroup = t.ToolGroup.Replace("W90", "W80");

            // Only the first shape is cleaned; the other shapes of multi-shape tools stay as read.
            if (!mCustom)
                t.Shape[0] = CleanupProfile(t, t.Shape[0]);
        }
    }


    /// <summary>
    /// Normalises a standard tool profile to counter-clockwise winding. Then, for Valdano mounts, it
    /// replaces chamfered mounting corners and notches with square ones. These are fixed
    /// coordinates of the mount geometry in mm. Each step only rewrites the profile when the exact
    /// segments are found, so unknown profiles pass through unchanged.
    /// </summary>
    static Pline CleanupProfile(BTool tool, Pline p)
    {
        // Segment count of the current p; it is reset after every detour because p is replaced and
        // the index arithmetic below depends on it.
        int max;

        // True for a straight segment whose x and y extents agree under EQAbs with tolerance
        // 0.001, i.e. a 45-degree chamfer.
        bool IsDiagonal(Segment seg)
        {
            if (seg.IsCurved)
                return false;

            double dx = seg.A.X - seg.B.X;
            double dy = seg.A.Y - seg.B.Y;
            return dx.EQAbs(dy, 0.001);
        }

        // Looks for an axis-aligned segment ending at nodes[0] and another starting at nodes[1],
        // exactly delta positions later; the delta-1 segments between them form the chamfer. The
        // chamfer is replaced by two axis-aligned edges meeting at t3, and t4, the midpoint of a
        // segment inside the chamfer, tells Detoured which part of the profile to replace.
        void SquareCorner(Point2[] nodes, bool horzFirst, int delta)
        {
            int seg1 = FindStartOrEnd(nodes[0], !horzFirst, false);
            int seg2 = FindStartOrEnd(nodes[1], horzFirst, true);

            // A missing segment, or one found at another index distance (for example on a profile
            // running the other way), leaves p as it is.
            if (seg1 == -1 || seg2 == -1 || seg2 != (seg1 + delta) % max)
                return; // Not found or reversed order

            var t1 = p[seg1].B;
            var t2 = p[seg2].A;

            // For the first DValdano call, nodes (6.5,-1.1313) and (7.6313,0) with horzFirst false
            // give a vertical seg1 ending at (6.5,-1.1313), a horizontal seg2 starting at
            // (7.6313,0), and t3 = (6.5,0).
            Point2 t3 = horzFirst ? Geo.P2(t2.X, t1.Y) : Geo.P2(t1.X, t2.Y);
            Point2 t4 = p[(seg1 + delta / 2) % max].Midpoint;

            var p2 = p.Detoured(new Pline(new[] { t1, t3, t2 }), t4);

            if (p2 == null)
                return;

            p = p2;
            max = p.Count;
        }

        // Finds a segment starting near nodes[0] or ending near nodes[1] (tolerance 0.02) that
        // sits between two 45-degree segments, and replaces the three with the two diagonals
        // extended to their intersection, turning a flat-bottomed notch into a sharp one.
        void SquareNotch(Point2[] nodes)
        {
            for (int i = 0; i < max; ++i)
            {
                var seg1 = p[i];
                if (!seg1.A.EQ(nodes[0], 0.02) && !seg1.B.EQ(nodes[1], 0.02))
                    continue;

                // Neighbours are taken cyclically, so segment 0 is checked against the last
                // segment.
                var seg2 = p[(i + max - 1) % max];
                if (!IsDiagonal(seg2))
                    continue;

                var seg3 = p[(i + 1) % max];
                if (!IsDiagonal(seg3))
                    continue;

                Point2 isect = default;
                // Parallel or otherwise non-intersecting diagonals leave this candidate unchanged.
                if (!Geo.LineXLine(seg2.A, seg2.B, seg3.A, seg3.B, out isect))
                    continue;

                var p2 = p.Detoured(new Pline(new[] { seg2.B, isect, seg3.A }), seg1.Midpoint);

                if (p2 == null)
                    continue;

                // The loop goes on with the new profile and max; indices after the detour now
                // refer to the changed profile.
                p = p2;
                max = p.Count;
            }
        }


        // Returns the index of the first horizontal (vertical false) or vertical segment whose
        // start (start true) or end lies within 0.01 of pt, or -1 when none does.
        int FindStartOrEnd(Point2 pt, bool vertical, bool start)
        {
            for (int i = 0; i < max; ++i)
            {
                var s = p[i];
                if (vertical && !s.A.X.EQ(s.B.X)) continue;
                if (!vertical && !s.A.Y.EQ(s.B.Y)) continue;
                if (start && !pt.EQ(s.A, 0.01)) continue;
                if (!start && !pt.EQ(s.B, 0.01)) continue;
                return i;
            }

            return -1;
        }


        // Start at bottom left
        // Intentionally in opposite direction
        // So polar angles from top left are correct
        p.Cleanup();
        // Clockwise profiles are reversed so every profile runs counter-clockwise; SquareCorner's
        // index delta relies on this order.
        if (p.Winding == EWinding.CW)
            p = p.Reverse();

        // max must be set before the nested functions run, since all of them loop up to it.
        max = p.Count;

        // A die with a DValdano bottom gets its two lower corners squared; only otherwise is a
        // PValdano top checked, which gets two upper corners and four notches.
        if (tool.BottomValency == EBValency.DValdano)
        {
            SquareCorner(Geo.P2(6.5000, -1.1313, 7.6313, 0), false, 4);
            SquareCorner(Geo.P2(-7.6313, 0, -6.5000, -1.1313), true, 4);
        }
        else
            if (tool.TopValency == EBValency.PValdano)
        {
            SquareCorner(Geo.P2(11.1313, 0, 10, 1.1313), true, 4);
            SquareCorner(Geo.P2(-10, 1.1313, -11.1313, 0), false, 4);

            // The notches come in mirrored pairs, with x of the same size and opposite sign on the
            // two sides.
            SquareNotch(Geo.P2(6.5, 20, 6.5, 21.5));
            SquareNotch(Geo.P2(-6.5, 21.5, -6.5, 20));
            SquareNotch(Geo.P2(6.104, 20.396, 6.104, 21.104));
            SquareNotch(Geo.P2(-6.104, 21.104, -6.104, 20.396));
        }

        return p;
    }


    /// <summary>
    /// Merges imported tools that MergeInventory accepts as twins into the earlier tool, then, in
    /// custom mode, does the same over the whole library, and finally merges the inventories of
    /// replaced library tools recorded in mInvMerge.
    /// </summary>
    void MergeTwinTools()
    {
        // Upper -> Lower (smaller index)
        for (int i = Imported.Count - 1; i >= 0; --i)
        {
            // Scanning from the end merges each tool into the first earlier twin; its slot is set
            // to null so the list keeps its indices until the RemoveIf below.
            var t1 = Imported[i];
            if (t1 == null)
                continue;

            for (int j = 0; j < i; ++j)
            {
                var t2 = Imported[j];
                if (t2 == null)
                    continue;

                if (!t2.MergeInventory(t1))
                    continue;

                Imported[i] = null;

                // In standard mode the merged tool stays in mLib.Tools here; ApplyOverrides later
                // rebuilds Lib.Tools from Imported, which no longer holds it.
                if (!mCustom)
                    break;

                // Simple memory cleanup
                mLib.Tools.Remove(t1);

                break;
            }
        }


        Imported.RemoveIf(a => a == null);

        // Custom merge
        if (mCustom)
        {
            // Custom mode also merges new tools into old custom ones: the merged tool is taken out
            // of Imported, and the receiving tool is reported in Updated.
            for (int i = mLib.Tools.Count - 1; i >= 0; --i)
            {
                var t1 = mLib.Tools[i];

                for (int j = 0; j < i; ++j)
                {
                    var t2 = mLib.Tools[j];
                    if (t2 == null)
                        continue;

                    if (!t2.MergeInventory(t1))
                        continue;

                    mLib.Tools[i] = null;
                    Imported.Remove(t1);
                    Updated.Add(t2);
                    break;
                }
            }
        }


        // Finalize
        foreach (var tup in mInvMerge)
            tup.Key.MergeInventory(tup.Value);

        // Drops the slots nulled by the custom merge.
        mLib.Tools.RemoveIf(a => a == null);
    }


    /// <summary>
    /// Moves imported tools that equal a standard tool to Skipped and out of the library. For each,
    /// the standard tool's catalog pieces are compared one by one; when the import has a piece of
    /// another length, the standard tool gets the combined piece set and is reported in
    /// CatalogUpdated instead of Skipped.
    /// </summary>
    void MergeCustomInventory()
    {
        foreach (var t in Imported)
        {
            if (mStdTools.Any(a => a.IsSameAs(t)))
            {
                Skipped.Add(t);
                mLib.Tools.Remove(t);
            }
        }

        // Skipped may also hold tools AddTool skipped before they reached Imported; RemoveRange
        // has nothing to remove for those.
        Imported.RemoveRange(Skipped);

        // Runs backwards so Skipped.RemoveAt(i) below does not shift entries still to be visited.
        for (int i = Skipped.Count - 1; i >= 0; --i)
        {
            var t1 = Skipped[i];
            var t2 = mStdTools.Where(a => a.IsSameAs(t1)).FirstOrDefault();

            if (t2 == null)
                continue;

            // Compare each catalog piece separately
            bool needUpdate = false;
            List<BTool.CatalogPiece> eq = new();

            for (int k = 0; k < t1.CatalogSet.Length; ++k)
            {
                var pc = t1.CatalogSet[k];
                // A piece whose EQ match in the standard set has the same length keeps the
                // standard piece; any other piece is taken from the import and an update is
                // needed.
                var eq_p = t2.CatalogSet.FirstOrDefault(a => a.EQ(pc));

                if (eq_p.Length.EQ(pc.Length))
                    eq.Add(eq_p);
                else
                {
                    // A new ear gets a counter one above the highest counter of the standard
                    // tool's ears of the same kind and length, e.g. counters 0 and 1 give 2.
                    if (new[] { BTool.EPiece.LeftEar, BTool.EPiece.RightEar }.Contains(pc.Kind))
                    {
                        // Kind and length match, find max counter
                        var sameEars = t2.CatalogSet.Where(a => a.Kind == pc.Kind && a.Length.EQ(pc.Length));

                        if (sameEars.Any())
                            pc.CustomCounter = sameEars.Max(p => p.CustomCounter) + 1;
                    }

                    eq.Add(pc);
                    needUpdate = true;
                }
            }

            // Standard pieces with no EQ match in the new set are added so the standard tool loses
            // none of its pieces.
            foreach (var pc in t2.CatalogSet)
                if (!eq.Any(a => a.EQ(pc)))
                    eq.Add(pc);

            eq.Sort();

            if (needUpdate)
            {
                // A blank AltOrderNo is filled from the import: its AltOrderNo when both order
                // numbers are the same, else its OrderNo.
                if (t2.AltOrderNo.IsBlank())
                    t2.AltOrderNo = t2.OrderNo == t1.OrderNo ? t1.AltOrderNo : t1.OrderNo;

                t2.CatalogSet = eq.ToArray();
                CatalogUpdated.Add(t2);
                Skipped.RemoveAt(i);
                // The imported twin also leaves the library's tool list, since its pieces now live
                // in the standard tool.
                Tools.Remove(t1);
            }
        }
    }


    /// <summary>
    /// Live library object, also after Save.
    /// </summary>
    public BToolLibrary Lib
        => mLib;


    /// <summary>
    /// Returns a copy, so callers cannot change the collected list names.
    /// </summary>
    public List<string> TLNames
        => mTLNames.ToList();


    /// <summary>
    /// The library's own list, not a copy.
    /// </summary>
    public List<BTool> Tools
        => mLib.Tools;


    public bool RAImport
    {
        get => mRAImport;
        set => mRAImport = value;
    }


    /// <summary>
    /// This and the getters below read a field of the entry selected by mArv.Section, so they are
    /// only valid while LoadArv has an ENTRY_ section selected; each call reads the field again.
    /// </summary>
    float Angle
        => mArv.GetF("Winkel");


    float Height
        => mArv.GetF("ArbeitsHoehe");


    float InstallHeight
        => mArv.GetF("Einbauhoehe");


    string Holder
        => mArv.GetS("HalterTyp");


    /// <summary>
    /// Value 13 marks an upper tool in this format; the Load* methods use it to choose upper or
    /// lower handling.
    /// </summary>
    bool IsUpper
        => mArv.GetN("LageID") == 13;


    float MaxLoad
        => mArv.GetF("BelastungMax");


    /// <summary>
    /// Surrounding blanks and all leading zeros are removed, e.g. " 00123" gives "123".
    /// </summary>
    string ProfilNo
        => mArv.GetS("Profilnummer").Trim().TrimStart('0');


    string AltProfileNo
        => mArv.GetS("ZugeordneteProfilnummer").Trim().TrimStart('0');


    int ProcessType
        => mArv.GetN("Biegeart");


    float Radius
        => mArv.GetF("Radius");


    string ShapeWZG
        => mArv.GetS("Skizzedetail").ToLower();


    string ShortName
        => mArv.GetS("TypAlt").Trim();


    string ToolGroup
        => mArv.GetS("GruppeID");


    string Table
        => mArv.GetS("table");


    /// <summary>
    /// IDs missing from mValency give EBValency.None.
    /// </summary>
    EBValency Valency
        => ValdanoIDToBValency(mArv.GetN("AufnahmeID"));


    EBValency AltValency
        => ValdanoIDToBValency(mArv.GetN("WzgAufnahmeID"));


    float VWidth
        => mArv.GetF("Gesenkweite");


    short WZGType
        => (short)mArv.GetN("BeschreibungID");


    /// <summary>
    /// The Typ field, trimmed; when a line of the name mapping starts with that name and a comma,
    /// the fourth comma-separated field is used instead. With the line "A,x,y,B" the name "A"
    /// becomes "B".
    /// </summary>
    string Name
    {
        get
        {
            // Trim typ code from name
            string name = mArv.GetS("Typ").Trim();

            string nm2 = mToolNameMap.FirstOrDefault(a => a.StartsWith(name + ","));
            if (nm2 != null)
            {
                var v = nm2.Split(',');
                name = v[3];
            }

            return name;
        }
    }


    /// <summary>
    /// Adds a tool read from an archive or BTD file. It gives the tool a Guid (in standard mode a
    /// stable one from mGuids), fixes hem parameters, replaces an existing custom tool of the same
    /// name, sets CanFlip from the shape's symmetry and adds the tool to mLib.Tools. New names also
    /// go to Imported.
    /// </summary>
    void AddTool(BTool tool, Vector2 shift)
    {
        if (tool == null)
            return;

        // In custom mode the random Guid stays unless a custom tool of the same name supplies one
        // below.
        tool.Guid = Guid.NewGuid();
        // A nonzero mount position is replaced by the absolute x of the longest vertical segment
        // in standard mode, and in custom mode only when it is the placeholder 1 that LoadBDie
        // sets when Falzversatz is zero.
        if (tool is BDie bd &&
            !bd.HemBlockMountPos.IsZero() &&
            (!mCustom || bd.HemBlockMountPos.EQ(1)))
            bd.HemBlockMountPos =
                (float)Math.Abs(GetXOfLongestVerticalSegment(bd.Shape[0]));

        // Fixup some parameters
        if (tool.SplFlavor == BTool.ESplFlavor.HemPunch)
            UpdateHemPunchParameters(tool);

        // GUID updating only for std import
        if (!mCustom)
        {
            // The name is looked up first, then the order number; the Guid found, or a new one, is
            // stored back under the key that was tried last. With a name missing from the table
            // and order number "123" present, the tool takes the Guid of "123", and a tool found
            // under neither key is stored under its order number.
            tool.Name = tool.NameWithoutOrderNo;

            // Priority: 1st same name, 2nd same OrderNo
            string mgkey = tool.NameWithoutOrderNo;

            if (!mGuids.TryGetValue(mgkey, out var mgval))
            {
                mgkey = tool.OrderNo;
                if (!mGuids.TryGetValue(mgkey, out mgval))
                    mgval = Guid.NewGuid();
            }

            mGuids[mgkey] = tool.Guid = mgval;
        }

        // Tool can already exist in the database
        BTool np = null;
        // Names match upper-cased; the old Guid is reused, and the old library tool is noted in
        // mInvMerge so its inventory moves to the new tool.
        if (mCustTools.TryGetValue(tool.Name.ToUpper(), out Guid guid))
        {
            // Get guid, update
            tool.Guid = guid;

            // Merge inventory on save
            Updated.Add(tool);
            np = mLib.Tools.FirstOrDefault(a => a.Name.ToUpper() == tool.Name.ToUpper());

            if (np != null)
                mInvMerge[tool] = np;
        }

        if (tool.Shape is { Length: > 0 })
        {
            // CanFlip starts as "shape is not symmetric"; H209S tops and hem blocks are then fixed
            // to no flip and H391K tops to flip.
            tool.CanFlip = !BToolDXFReader.IsSymmetric(tool.Shape[0]);

            // Exceptions
            if (tool.TopValency == EBValency.H209S)
                tool.CanFlip = false;

            if (tool.TopValency == EBValency.H391K)
                tool.CanFlip = true;

            if (tool.SplFlavor == BTool.ESplFlavor.HemBlock)
                tool.CanFlip = false;

            // The replaced tool leaves the library; only tools with new names join Imported, so
            // updated tools appear in Updated but not in Imported.
            if (np != null)
                mLib.Tools.Remove(np);

            if (np == null) // New tool only
                Imported.Add(tool);

            // Short names equal to the name, equal to the name without the "Adapter " prefix, or
            // empty are cleared.
            if (tool.ShortName == tool.Name ||
                "Adapter " + tool.ShortName == tool.Name ||
                tool.ShortName == "")
                tool.ShortName = null;

            mLib.Tools.Add(tool);
        }
        else
            Failed[mFileName] = MiscExtensions.XL(1025);
    }


    /// <summary>
    /// Adds a tool read from DXF/GEO or CURL. Tools equal to a standard tool are only reported in
    /// Skipped. The tool gets a new Guid when changeGUID is set or its Guid collides with a custom
    /// tool's, reuses the Guid of a custom tool with the same name, and joins the library only when
    /// it has a shape; a shapeless tool is dropped without a Failed entry.
    /// </summary>
    void AddTool(BTool tool, bool changeGUID = true)
    {
        if (tool == null)
            return;

        if (mStdTools.Any(a => a.IsSameAs(tool)))
        {
            Skipped.Add(tool);
            return;
        }

        // SetFlipBit can only turn flipping on, so a CanFlip value read from the file stays true.
        SetFlipBit(tool);

        bool needGuid = changeGUID || mCustTools.Values.Any(a => a == tool.Guid);
        if (needGuid)
            tool.Guid = Guid.NewGuid();

        // Tool can already exist in the database
        BTool np = null;
        if (mCustTools.TryGetValue(tool.Name.ToUpper(), out Guid guid))
        {
            // Get guid, update
            tool.Guid = guid;

            // Merge inventory on save
            Updated.Add(tool);
            np = mLib.Tools.FirstOrDefault(a => a.Name.ToUpper() == tool.Name.ToUpper());

            if (np != null)
                mInvMerge[tool] = np;
        }

        if (tool.Shape.Length > 0)
        {
            if (np != null)
                mLib.Tools.Remove(np);

            if (np == null) // New tool only
                Imported.Add(tool);

            mLib.Tools.Add(tool);
        }
    }


    /// <summary>
    /// Case-sensitive name search through the outcome lists in the order given; the first match
    /// wins.
    /// </summary>
    public BTool FindTool(string name)
        => Imported
            .Concat(Duplicate)
            .Concat(Updated)
            .Concat(Skipped)
            .Concat(Unsupported)
            .Concat(CatalogUpdated)
            .FirstOrDefault(a => a.Name == name);


    string GetShape(string key)
        => IDToShape(mArv.GetN(key));


    /// <summary>
    /// Returns the x of the longest straight vertical segment, or 0 when there is none; a later
    /// segment of equal length wins because only shorter ones are skipped. With vertical segments
    /// of length 10 at x=-12 and length 14 at x=8, the result is 8.
    /// </summary>
    static double GetXOfLongestVerticalSegment(Pline pline)
    {
        double len = 0, xofs = 0;

        foreach (var s in pline.Segs)
        {
            var seg = s;
            if (!seg.A.X.EQ(seg.B.X) || seg.IsCurved)
                continue;

            double dy = seg.Length;

            if (dy < len)
                continue;

            len = dy;
            xofs = seg.A.X;
        }

        return xofs;
    }


    /// <summary>
    /// Walks all entries of the archive, builds a tool or sensor object per entry by table name,
    /// gives each tool its drawing moved by a shift and, after the last entry, adds all tools
    /// through AddTool(BTool, Vector2). Adding at the end lets catalog piece entries later in the
    /// file attach to their tools first.
    /// </summary>
    void LoadArv()
    {
        mToolMap.Clear();
        Dictionary<BTool, Vector2> arv = new();

        // Enumerate entries
        for (int i = 1; i <= mArv.CEntries; ++i)
        {
            mArv.Section = $"ENTRY_{i}";

            // The table key is the table name plus the entry's type, e.g. "WZG_OW" with type 38
            // gives "WZG_OW.38".
            var table = Table + "." + WZGType;

            // Delete .0 postfix
            // Unclear if other types of [Table] will be introduced
            if (table.EndsWith(".0"))
            {
                // Entries without a type give keys ending in ".0", which are cut back to the bare
                // table name, e.g. "WZG_LISTE.0" becomes "WZG_LISTE".
                var t = table;
                table = t.Substring(0, t.Length - 2);
            }

            BTool tool = null;
            Vector2 shift = new(0, 0);

            switch (table)
            {
                case "WZG_OW.38":
                    tool = LoadBPunch();
                    break;
                case "WZG_MA.39":
                    tool = LoadBDie();
                    break;
                case "WZG_WELLE.40":
                    tool = LoadBRadiusPunch();
                    break;
                case "WZG_MA_SCHWENK.50":
                    tool = LoadBRollBendDie();
                    break;
                case "WZG_ZBIEG.46":
                    tool = IsUpper ? LoadBZBendPunch() : LoadBZBendDie();
                    break;
                case "WZG_TASTSCHEIBEN.41":
                    LoadBSensorDisk();
                    break;
                case "WZG_FALZ.42":
                    tool = LoadBHemBlock();
                    break;
                case "WZG_MESS_BEREICHE":
                    LoadBSensorPair();
                    break;
                case "WZG_MESS_SCHENKEL":
                    LoadBFlangeLength();
                    break;
                case "WZG_LISTE":
                    LoadTLTool();
                    break;
                case "WZG_LISTE_STUECKELUNG":
                    LoadTLPiece();
                    break;
                case "WZG_ADAPTER.45":
                    tool = LoadBAdapter();

                    // Upper adapters are shifted by InstallHeight minus Height; lower adapters get
                    // their shift from the drawing further down.
                    if (((BAdapter)tool).IsUpperAdapter)
                        shift.Y =
                            -tool.Height + tool.InstallHeight;
                    break;
                // "Halter"/"Schuh"/"Anhang"
                case "WZG_HALTER.43":
                case "WZG_HALTER.44":
                    tool = LoadBHolder();
                    var ba = (BAdapter)tool;
                    // Holders are shifted sideways by their YShift, the negated MittenVersatz.
                    shift.X =
                        ba.YShift;
                    break;
                case "WZG_MA.48":
                    tool = LoadBDie();
                    break;
                case "WZG_OW.48":
                    tool = LoadBPunch();
                    break;

                case "WZG_ZBIEG_ATTRIBUTE":
                case "WZG_WELLE_ATTRIBUTE":
                case "WZG_ADAPTER_ATTRIBUTE":
                case "WZG_OW_ATTRIBUTE":
                case "WZG_MA_ATTRIBUTE":
                case "WZG_FALZ_ATTRIBUTE":
                case "WZG_HALTER_ATTRIBUTE":
                case "WZG_MA_SCHWENK_ATTRIBUTE":
                    LoadBCatalogPiece();
                    break;

                case "WZG_AUFNAHME":
                    break;

                case "WZG_OW_GRUPPE":
                    break;

                case "WZG_MA_GRUPPE":
                    break;

                case "WZG_SCHWENKBIEGER.51":
                    break;
                case "WZG_SCHWENKBIEGER_ATTRIBUTE":
                    break;
                default:
                    Warn("Skipping table " + table);
                    break;
            }

            if (tool != null)
            {
                // A Y shift still zero gets the default of -Height for upper tools and +Height for
                // lower ones; an upper adapter whose Height equals its InstallHeight also ends up
                // here.
                if (shift.Y.IsZero())
                    shift.Y = tool.Height * (tool.IsUpper ? -1 : 1);

                string wzg_shape = ShapeWZG;
                // Mapping the ID before the drawing lets LoadBCatalogPiece find the tool by ID.
                mToolMap[mArv.GetN("ID")] = tool;

                for (int j = 1; j <= mArv.CAttachments; ++j)
                {
                    if (mArv[$"ATTACHEMENT_{j}"].GetS("typ") != "wzg")
                        continue;

                    // Only the first attachment of type "wzg" named like the entry's Skizzedetail
                    // (compared lower-cased) gives the shape; once the tool has a shape, the rest
                    // are passed over.
                    if (!tool.Shape.IsBlank() ||
                        mArv.GetS("name").ToLower() != wzg_shape)
                        continue;

                    tool.Shape = LoadWZG(
                        mArv.GetS("data"),
                        wzg_shape,
                        out var _,
                        tool is BPunch
                    );

                    // Second correction for LH Adapters
                    // Contact point to bottom, ignore reference point
                    if (tool is BAdapter { IsUpper: false } ba)
                        shift.Y = -20 - new Bound2(tool.Shape).YMin;

                    // One of RALLERIX axis adapters for feeding table
                    // Has +6mm vs ordinal LH adapters
                    if (tool.ShortName.ContainsIC("OWAdapTamada"))
                        shift.Y -= 6;
                    
                    tool.Shape.ForEach(a => a.Move(shift.X, shift.Y));

                    if (tool.Shape.Length == 0)
                        Log("No closed shapes for " + tool.Name);
                }

                // The shift is kept for AddTool, which receives it after all entries are read.
                arv[tool] = shift;

                // Need second assignment to mark tool as imported
                mToolMap[mArv.GetN("ID")] = tool;
            }
        }

        foreach ((var t, var s) in arv)
            if (t != null)
                AddTool(t, s);
    }


    /// <summary>
    /// Builds an adapter from the current entry; which side takes AufnahmeID and which
    /// WzgAufnahmeID depends on whether the adapter is upper or lower, and the valencies set in the
    /// initializer are overwritten.
    /// </summary>
    BAdapter LoadBAdapter()
    {
        var b_a = new BAdapter
        {
            Name = Name,
            ShortName = ShortName,
            Height = Height,
            MaxLoad = MaxLoad,
            IsUpperAdapter = IsUpper,
            TopValency = EBValency.PValdano,
            BottomValency = EBValency.DValdano,
            WZGTyp = WZGType,
            OrderNo = ProfilNo,
            AltOrderNo = AltProfileNo,
            InstallHeight = InstallHeight
        };

        b_a.BottomValency = b_a.IsUpperAdapter ? AltValency : Valency;
        b_a.TopValency = b_a.IsUpperAdapter ? Valency : AltValency;

        // Need some manual workaround
        if (b_a.IsUpperAdapter && b_a.BottomValency == EBValency.PAmerican && b_a.Name.ContainsIC("AMADA"))
            b_a.BottomValency = EBValency.PAmada;

        // Same valency on both sides makes it an Extender, different ones an Adapter.
        b_a.Group = b_a.TopValency == b_a.BottomValency ?
            "Extender" :
            "Adapter";


        // Hubtisch Valdano DV4000b
        if (b_a.Name.StartsWith("Valdano DV"))
        {
            b_a.TopValency = EBValency.DValdano;
            b_a.SplFlavor = BTool.ESplFlavor.DVHolder;
            b_a.Group = "Extender";
            b_a.SplParams = new float[] { 0, 36.5f };

            if (Name == "Valdano DV (Front)")
                b_a.SplParams = new float[] { 0, -36.5f };
            else
                b_a.ShortName = "DV H50";
        }

        return b_a;
    }


    /// <summary>
    /// Reads one catalog piece and attaches it to its tool's CatalogSet. The tool is found by entry
    /// ID, then as the only tool of the archive, then as the first tool whose name contains the
    /// order number; with none found the piece is dropped. Unknown piece types and ears without
    /// drawings record a failure and throw, which ends the file in Load.
    /// </summary>
    void LoadBCatalogPiece()
    {
        // Make a catalog piece object
        var cp = new BTool.CatalogPiece
        {
            Length = mArv.GetF("WZG_LAENGE"),
            Qty = mArv.GetN("WZG_ANZAHL"),
            InsertLength = mArv.GetF("WZG_AUFNAHMELAENGE"),
            OrderNo = mArv.GetS("WZG_BESTELLNUMMER"),
            Finish = (BTool.EFinish)mArv.GetN("Oberflaechenbehandlung")
        };

        // Small hack to decrease the amount of manual intervention
        if (cp.InsertLength == 0)
        {
            // Pieces without an insert length get one from their length: over 110 and under 140
            // gives 100, over 70 and under 80 gives 50, e.g. 125 gives 100; other lengths keep 0.
            if (cp.Length > 110 && cp.Length < 140)
                cp.InsertLength = 100;

            if (cp.Length > 70 && cp.Length < 80)
                cp.InsertLength = 50;
        }

        // Only one leading zero is removed: "0123" gives "123" but "00123" gives "0123".
        if (cp.OrderNo.StartsWith("0"))
            cp.OrderNo = cp.OrderNo[1..];

        // Piece type
        int t = mArv.GetN("WZG_TYP_ID");
        cp.WZGArt = (short)t;

        // Types 16 to 20 store WZGArt 0; the type still decides Kind below.
        if (t is >= 16 and <= 20)
            cp.WZGArt = 0;

        switch (t)
        {
            case 17:
                cp.Kind = BTool.EPiece.LeftEar;
                break;
            case 0:
            case 16:
                cp.Kind = BTool.EPiece.Std;
                break;
            case 18:
                cp.Kind = BTool.EPiece.RightEar;
                break;
            case 22:
                cp.Kind = BTool.EPiece.Grooved;
                break;
            case 19:
            case 21:
            case 24:
            case 26:
                cp.Kind = BTool.EPiece.Gauging;
                break;
            case 20:
                cp.Kind = BTool.EPiece.Custom;
                break;
            // Default - unsupported
            default:
                // The Failed message is set before throwing, so the catch in Load keeps it.
                Failed[mFileName] = MiscExtensions.XL(1026) + ": " + t;
                throw new UnexpectedException(
                    "Unexpected WZG_TYP_ID {0}", t);
        }

        // Maintain shape
        string gen_name = mArv.GetS("WZG_ZEICHNUNG");
        int zg_id = mArv.GetN("ID");

        BTool tool = null;

        if (mToolMap.ContainsKey(zg_id))
            tool = mToolMap[zg_id];

        // Still missing
        if (tool == null && mToolMap.Count == 1)
            tool = mToolMap.Values.Single();

        // Still missing
        tool ??= mToolMap.Values.FirstOrDefault(a =>
            a.Name.Contains(mArv.GetS("WZG_BESTELLNUMMER")));

        if (tool == null)
            return;

        if (gen_name != "")
        {
            var pls = LoadPlines(gen_name);
            if (pls is { Length: > 0 })
            {
                // Drawn pieces are moved by the tool's height in the same direction as the tool's
                // default shift in LoadArv.
                cp.Shapes = pls.Select(a =>
                    a.Move(0, tool.Height * (tool.IsUpper ? -1 : 1))).ToArray();

                // Hard to estimate correct type, origin of the shape is unsure
                if (cp.Kind == BTool.EPiece.Std)
                    cp.Kind = BTool.EPiece.Custom;
            }
        }
        else
            if (cp.Kind is BTool.EPiece.LeftEar or
            BTool.EPiece.RightEar or BTool.EPiece.Custom)
        {
            // A left ear, custom piece or right ear without a drawing is an error, except a right
            // ear when the tool already has a left ear.
            if (cp.Kind != BTool.EPiece.RightEar ||
                !tool.CatalogSet.Any(a => a.Kind == BTool.EPiece.LeftEar))
            {
                // If pieces were imported, invalidate them for cleanup
                if (Imported.Contains(tool))
                {
                    // Only in primary import
                    Imported.Remove(tool);
                    mLib.Tools.Remove(tool);
                }

                Failed[mFileName] = MiscExtensions.XL(3038) + ": " + t;
                throw new UnexpectedException(
                    "WZG_ZEICHNUNG missing for WZG_TYP_ID {0}", t);
            }
        }

        var list = new List<BTool.CatalogPiece>();

        if (tool.CatalogSet != null)
            list.AddRange(tool.CatalogSet);

        // A new ear gets a counter one above the highest counter of the same kind and length, e.g.
        // one existing left ear of length 40 with counter 0 makes the new one 1.
        if (new[] { BTool.EPiece.LeftEar, BTool.EPiece.RightEar }.Contains(cp.Kind))
        {
            // Determine auto-index number (np)
            var	sameEars = list
                .Where( a => a.Kind == cp.Kind && a.Length.EQ(cp.Length));

            if (sameEars.Any())
                cp.CustomCounter = sameEars.Max(p => p.CustomCounter) + 1;
        }

        list.Add(cp);
        tool.CatalogSet = list.ToArray();
    }


    /// <summary>
    /// Builds a die from the current entry and adjusts it: valency remapping, double V, hem block
    /// mount position, coining or swing folding flags, I0 and self hem flavours, VLM and flat
    /// groups.
    /// </summary>
    BDie LoadBDie()
    {
        var die = new BDie
        {
            Name = Name,
            ShortName = ShortName,
            Height = Height,
            MaxLoad = MaxLoad,
            Radius = Radius,
            Angle = Angle,
            ToolGroup = ToolGroup,
            BottomValency = Valency,
            VWidthType = BDie.EVWidthType.Base,
            VWidth = VWidth,
            WZGTyp = WZGType,
            OrderNo = ProfilNo,
            Group = GetShape("MatrizenformId"),
            YShift = -mArv.GetF("MittenVersatz"),
            AltOrderNo = AltProfileNo
        };

        if (die.BottomValency == EBValency.Custom)
            die.CustomHolder = Holder;

        // PValdano on a die's bottom is stored as DValdanoC7K.
        if (die.BottomValency == EBValency.PValdano)
            die.BottomValency = EBValency.DValdanoC7K; // Hooked U die

        // HZB bottoms become SZB, and the height drops by 15 so the die can be placed without
        // overlap.
        if (die.BottomValency == EBValency.HZB)
        {
            die.BottomValency = EBValency.SZB;
            // Overlap allowed, bit complicated to place correctly, just adjust sensors
            die.Height -= 15;
        }

        // Double V die "KEVM"
        if (mArv.GetN("MatrizenformId") == 61)
            die.SplFlavor = BTool.ESplFlavor.DoubleV;


        if (mArv.GetN("BohrungMoeglich") == 4)
        {
            // A zero offset becomes 1, the placeholder that AddTool replaces with the x of the
            // longest vertical segment.
            die.HemBlockMountPos = -mArv.GetF("Falzversatz");
            if (die.HemBlockMountPos == 0)
                die.HemBlockMountPos = 1;
        }

        if (mArv.GetN("GWOhneRadius") == 4)
            die.VWidthType = BDie.EVWidthType.Sharp;

        // Without a mount position, dies under 35 degrees whose symmetry limits are mirrored and
        // whose positive limit is under 26 use that limit, unless the name contains "KEV". Limits
        // -20 and 20 give 20.
        if (die.HemBlockMountPos.IsZero() && Angle < 35)
        {
            double xn = mArv.GetF("SymmetrieX_Negativ");
            double xp = mArv.GetF("SymmetrieX_Positiv");
            if (xn.EQ(-xp) && xp < 26 &&
                !die.Name.Contains("KEV")) // KEV C7K don't have G23F
                die.HemBlockMountPos = (float)xp;
        }

        switch (ProcessType)
        {
            case 3:
                die.Flags |= BTool.EFlags.Coining;
                break;
            case 5:
                die.Flags |= BTool.EFlags.SwingFolding;
                break;
        }

        float md9 = mArv.GetF("FalzEinlegePositionX");
        // A nonzero insert position makes an I0 hem die with parameters (-position, FalzHoehe);
        // CleanupTools later sets its mount position to 0.
        if (!md9.IsZero())
        {
            die.SplFlavor = BTool.ESplFlavor.I0HemDie;
            float lh = mArv.GetF("FalzHoehe");
            die.SplParams = new[] { -md9, lh };
        }

        if (mCustom)
        {
            // 9999 is used as the "missing" default, so a Falzversatz of 0 still counts as
            // present. This custom-only rule runs after the I0 rule and replaces its flavour and
            // parameters.
            float md7 = mArv.GetF("Falzversatz", 9999);
            float md8 = mArv.GetF("FALZHOEHE");
            float md10 = mArv.GetN("FalzSpalte");
            if (!md7.EQ(9999) && !md8.IsZero() && md10 == 4)
            {
                die.SplFlavor = BTool.ESplFlavor.SelfHemDie;
                // A little complicated to get correct z pos
                die.HemBlockMountPos = 0f;
                die.SplParams = new[] { md7, md8 };
            }
        }

        if (die.Name.StartsWith("VLM"))
            die.Group = "VLM";

        // Flat dies go to the "Flat" group with radius, angle and V width set to 0.
        if (IsFlatTool(die))
        {
            // Name = "500x650"
            die.Group = "Flat";
            die.SplFlavor = BTool.ESplFlavor.FlatDie;
            die.Radius = die.Angle = die.VWidth = 0;
        }

        return die;
    }


    /// <summary>
    /// Adds a minimum flange length at a measuring angle to the sensor pair of the same trimmed
    /// name; flange entries before their pair's entry find no pair and are dropped.
    /// </summary>
    void LoadBFlangeLength()
    {
        string name = BTool.TrimOrderNo(Name);
        string tip = BTool.TrimOrderNo(mArv.GetS("OwTyp").Trim());

        var ep = mLib.SensorPairs.FirstOrDefault(a => a.Name == name);
        if (ep == null)
            return;

        var fln = new BSensorPair.FlangeLen(
            mArv.GetF("Messwinkel"), mArv.GetF("MinSchenkellaenge"));

        ep.AddFlangeLen(fln);
    }


    /// <summary>
    /// Builds a hem block; ZudrueckID minus 32 must be 0 or 1 and is stored as the first parameter,
    /// otherwise null is returned and LoadArv creates no tool for the entry.
    /// </summary>
    BDie LoadBHemBlock()
    {
        var b_t = new BDie
        {
            Name = Name,
            ShortName = ShortName,
            Height = Height,
            MaxLoad = MaxLoad,
            Group = "Hem",
            SplFlavor = BTool.ESplFlavor.HemBlock,
            SplParams = new float[2],
            VWidthType = BDie.EVWidthType.Base,
            WZGTyp = WZGType,
            OrderNo = ProfilNo,
            AltOrderNo = AltProfileNo
        };

        if (b_t.BottomValency == EBValency.Custom)
            b_t.CustomHolder = Holder;

        int ofs = mArv.GetN("ZudrueckID") - 32;
        if (ofs is < 0 or > 1)
            return null;

        b_t.SplParams[0] = ofs;
        b_t.SplParams[1] = mArv.GetF("ZudrueckVersatz");

        return b_t;
    }


    /// <summary>
    /// Builds a holder as an adapter. Upper holders take their bottom valency from WzgAufnahmeID,
    /// and H308K, H209S, H391K and HZB bottoms have the install height taken off their height;
    /// lower holders take their top valency from it, with HZB turned into SZB.
    /// </summary>
    BAdapter LoadBHolder()
    {
        var b_t = new BAdapter
        {
            Name = Name,
            ShortName = ShortName,
            Height = Height,
            MaxLoad = MaxLoad,
            IsUpperAdapter = IsUpper,
            YShift = -mArv.GetF("MittenVersatz"),
            WZGTyp = WZGType,
            Group = "Holder",
            OrderNo = ProfilNo,
            InstallHeight = InstallHeight,
            AltOrderNo = AltProfileNo,
            TopValency = EBValency.PValdano,
            BottomValency = EBValency.DValdano
        };

        if (b_t.IsUpperAdapter)
        {
            b_t.BottomValency = AltValency;

            // Sizes undocumented, R homs
            if (b_t.BottomValency == EBValency.H308K)
            {
                // Only H308K holders are checked for "308/S"; the R holder keeps its full height
                // in SplParams before the install height is subtracted.
                if (b_t.Name.Contains("308/S"))
                    b_t.BottomValency = EBValency.H308S;

                b_t.SplFlavor = BTool.ESplFlavor.RHolder;
                b_t.SplParams = new[] { b_t.Height };
                b_t.Height -= b_t.InstallHeight;
            }

            if (b_t.BottomValency == EBValency.H209S)
            {
                b_t.Flags |= BTool.EFlags.FlipTogether;
                b_t.Height -= b_t.InstallHeight;
            }

            if (b_t.BottomValency == EBValency.H391K)
            {
                b_t.Flags |= BTool.EFlags.FlipTogether;
                b_t.Height -= b_t.InstallHeight;
            }

            if (b_t.BottomValency == EBValency.HZB)
                b_t.Height -= b_t.InstallHeight; // Peculiarity
        }
        else
        {
            b_t.TopValency = AltValency;
            if (b_t.TopValency == EBValency.HZB)
            {
                // Peculiarity
                b_t.TopValency = EBValency.SZB;
                b_t.Flags |= BTool.EFlags.FlipTogether;
            }
        }

        if (mArv.GetN("ZudrueckFlag") == 4)
        {
            b_t.SplFlavor = BTool.ESplFlavor.HemPunch;
            float o = mArv.GetF("ZudrueckVersatz");
            float w = mArv.GetF("ZudrueckBreite");
            float h = mArv.GetF("ZudrueckHoehe");

            // Hem punch parameters are offset, width, height and twice the width; a width of 8
            // gives [o, 8, h, 16].
            b_t.SplParams = new[]
            {
                o, w, h, w * 2
            };
        }

        return b_t;
    }


    /// <summary>
    /// Builds a punch from the current entry: flags from the process type, hem parameters from the
    /// Zudrueck fields, fixed hem parameters for H209S and H391K tops, PAmerican stored as PAmada,
    /// and flat punch handling.
    /// </summary>
    BPunch LoadBPunch()
    {
        var p = new BPunch
        {
            Name = Name,
            ShortName = ShortName,
            Height = Height,
            MaxLoad = MaxLoad,
            Radius = Radius,
            Angle = Angle,
            ToolGroup = ToolGroup,
            TopValency = Valency,
            WZGTyp = WZGType,
            OrderNo = ProfilNo,
            Group = GetShape("StempelformId"),
            AltOrderNo = AltProfileNo,
            YShift = -mArv.GetF("MittenVersatz")
        };

        switch (ProcessType)
        {
            case 3:
                p.Flags |= BTool.EFlags.Coining;
                break;
            case 5:
                p.Flags |= BTool.EFlags.SwingFolding;
                break;
        }

        if (mArv.GetN("ZudrueckFlag") == 4)
        {
            p.SplFlavor = BTool.ESplFlavor.HemPunch;
            float o = mArv.GetF("ZudrueckVersatz");
            float w = mArv.GetF("ZudrueckBreite");
            float h = mArv.GetF("ZudrueckHoehe");

            p.SplParams = new float[]
            {
                (float)o.Round(3), (float)w.Round(3), (float)h.Round(3), (float)(w*2).Round(3)
            };

            // 50-60% of tools taken as correct, apparently ok
            if (p.Name.StartsWithIC("OW215/K")) // Default 16
            {
                p.SplFlavor = BTool.ESplFlavor.I0HemPunch;
                p.SplParams[1] = 16f;
            }
        }

        // H209S & H391K
        if (p.TopValency == EBValency.H209S)
        {
            p.SplFlavor = BTool.ESplFlavor.HemPunch;
            p.SplParams = new[] { -6f, 18f, 60f, 24f };
        }

        if (p.TopValency == EBValency.H391K ||
            p.TopValency == EBValency.H391K)
        {
            p.SplFlavor = BTool.ESplFlavor.HemPunch;
            p.SplParams = new[] { -3f, 10.2f, 50f, 14.4f };
        }

        if (p.TopValency == EBValency.PAmerican)
            p.TopValency = EBValency.PAmada;

        if (IsFlatTool(p))
        {
            // Name = "300x500"
            p.Group = "Flat";
            p.SplFlavor = BTool.ESplFlavor.FlatPunch;
            p.Radius = p.Angle = p.VWidth = 0;
        }

        return p;
    }


    /// <summary>
    /// Builds a radius shaft with a fixed 30-degree angle; the valency falls back to the holder
    /// map, and H308K shafts with a radius of at least 20 become H308S.
    /// </summary>
    BPunch LoadBRadiusPunch()
    {
        var rp = new BPunch
        {
            Name = Name,
            ShortName = ShortName,
            Height = Height,
            MaxLoad = MaxLoad,
            Angle = 30,
            Radius = mArv.GetF("RadiusStart"),
            ToolGroup = ToolGroup,
            Group = "Radius",
            SplFlavor = BTool.ESplFlavor.RShaft,
            TopValency = GetValency(),
            WZGTyp = WZGType,
            OrderNo = ProfilNo,
            AltOrderNo = AltProfileNo
        };

        if (rp.Radius >= 20 && rp.TopValency == EBValency.H308K)
            rp.TopValency = EBValency.H308S;

        // The height as read is kept in SplParams before the recalculation below.
        rp.SplParams = new[] { rp.Height}; // H

        // All 1:1 radius shafts are fake shafts given as half circle DXFs
        if (!(rp.Radius * 2).EQ(rp.Height, 0.001))
            return rp;
        
        // Shafts whose height is twice the radius get the height R*(1+1/cos 30 degrees), rounded
        // to 3 places; R=10 gives 21.547.
        rp.Height = (float)(rp.Radius * ( 1 + 1 / Math.Cos( Utils.ToRad(30) ) ) ).Round(3);

        return rp;
    }


    /// <summary>
    /// Uses AufnahmeID first and the Holder string only when that gives None; an unknown holder
    /// also gives None.
    /// </summary>
    EBValency GetValency()
    {
        var ev = Valency;
        if (ev != EBValency.None)
            return ev;

        return mHalterMap.TryGetValue(Holder, out var @return)
            ? @return
            : EBValency.None;
    }


    /// <summary>
    /// Builds a wing die from three sketches, each moved up by the height. The secondary reference
    /// point of the third sketch, also moved up, gives SplParams, and the radius is the height
    /// minus its y, i.e. minus the reference point's y; a point at y -4.5 gives 4.5. Any exception
    /// makes the result null, so no tool is created.
    /// </summary>
    BDie LoadBRollBendDie()
    {
        BDie bd;
        try
        {
            bd = new BDie
            {
                Name = Name,
                ShortName = ShortName,
                Height = Height,
                MaxLoad = MaxLoad,
                Radius = 0,
                VWidth = VWidth,
                Angle = mArv.GetF("WinkelMin"),
                VWidthType = BDie.EVWidthType.Base,
                BottomValency = Valency,
                ToolGroup = ToolGroup,
                Group = "Rollbend",
                SplFlavor = BTool.ESplFlavor.WingDie,
                SplParams = new float[2],
                WZGTyp = WZGType,
                OrderNo = ProfilNo,
                TBSAngle = mArv.GetF("Gesenkwinkel"),
                AltOrderNo = AltProfileNo
            };

            if (bd.BottomValency == EBValency.Custom)
                bd.CustomHolder = Holder;

            if (bd.BottomValency == EBValency.PValdano)
                bd.BottomValency = EBValency.DValdanoC7K; // Hooked U die

            var shp = new List<Pline>();
            for (int v = 0; v < 3; ++v)
            {
                var sketchKeys = new[]
                {
                    "Skizzedetail",
                    "SkizzeDetailBackeLinks",
                    "SkizzeDetailBackeRechts"
                };
                // LoadPlines returns null when no attachment has the sketch's name, and indexing
                // it throws into the catch below.
                shp.Add(LoadPlines(mArv.GetS(sketchKeys[v]))[0].Move(0, bd.Height));

                if (v == 2)
                {
                    bd.SplParams[0] = (float)mPtRef2.X;
                    bd.SplParams[1] = (float)(mPtRef2.Y + bd.Height);
                }
            }

            bd.Shape = shp.ToArray();

            // Invalid script shape?
            if (bd.Shape.Length != 3)
                throw new UnexpectedException("Invalid shape for die: {0}", bd.Name);

            // About 1% missing the mark, seems ok though
            bd.Radius = (float)(bd.Height - bd.SplParams[1]).Round(2);
        }
        catch
        {
            bd = null;
        }

        return bd;
    }


    /// <summary>
    /// Reads a sensor disk, removes one leading zero from its order number and moves its shape so
    /// the lowest point lies at y=0 (a YMin of -3 moves it up by 3). Disks of the same name are
    /// added again; CleanupSensorDisks removes duplicates.
    /// </summary>
    void LoadBSensorDisk()
    {
        var disk = new BSensorDisk
        {
            Name = BTool.TrimOrderNo(Name),
            OrderNo = mArv.GetS("ValdanoIdentnummer")
        };

        // Trim leading zero
        if (disk.OrderNo.StartsWith("0"))
            disk.OrderNo = disk.OrderNo[1..];

        disk.Shape = LoadPlines(ShapeWZG)[0];
        // Skip random offsets in disk shapes
        disk.Shape = disk.Shape.Move(0, -disk.Shape.Bound.YMin);

        // Check for existing copy
        int idx = mLib.SensorDisks.IndexOf(a => a.Name.EqualsIC(disk.Name));

        mLib.SensorDisks.Add(disk);
        Disks.Add(disk);
    }


    /// <summary>
    /// Reads a sensor pair with up to three ranges. A last space-separated number above 200000 in
    /// the name is stored in each range, and the name is cut by TrimOrderNo; "ABC 250000" gives
    /// 250000.
    /// </summary>
    void LoadBSensorPair()
    {
        var pair = new BSensorPair
        {
            Name = Name,
            WzgArt = (short)mArv.GetN("TypMesswerkzeug"),
            Disk1 = BTool.TrimOrderNo(mArv.GetS("TypScheibe1")),
            Disk2 = BTool.TrimOrderNo(mArv.GetS("TypScheibe2"))
        };

        string tip = BTool.TrimOrderNo(mArv.GetS("OwTyp").Trim());

        // Split trailing tool id
        // Last number larger than 200000 is treated as a tool id
        int idx = pair.Name.LastIndexOf(' ');
        int mdl = 0;

        if (idx != -1)
        {
            int number = pair.Name[idx..].ToInt();

            if (number > 200000)
                mdl = number;

            // Clean up name
            pair.Name = BTool.TrimOrderNo(pair.Name);
        }


        var rl = new List<BSensorPair.Range>();
        for (int j = 1; j <= 3; ++j)
        {
            var rg = new BSensorPair.Range(
                mArv.GetF("MaxZugfestigkeit" + j),
                new DRange(
                    mArv.GetF("MinBlechdicke" + j),
                    mArv.GetF("MaxBlechdicke" + j)),
                new DRange(
                    mArv.GetF("MinMesswinkel" + j),
                    mArv.GetF("MaxMesswinkel" + j)),
                tip, mdl);

            // Only ranges with a tensile strength above 0.1 count; with none, Ranges stays unset
            // and CleanupSensorDisks removes the pair.
            if (rg.Tensile > 0.1)
                rl.Add(rg);
        }

        if (rl.Count > 0)
            pair.Ranges = rl.ToArray();

        mLib.SensorPairs.Add(pair);
    }


    /// <summary>
    /// Builds a Z-bend die. SplParams holds offset sum, lower offset, upper and lower angle, the
    /// angle left to the end position, die radius and Z height.
    /// </summary>
    BTool LoadBZBendDie()
    {
        var zbd = new BDie
        {
            Name = Name,
            ShortName = ShortName,
            Height = Height,
            MaxLoad = MaxLoad,
            Radius = mArv.GetF("RadiusSpitze"),
            Angle = mArv.GetF("WinkelOben"),
            ToolGroup = ToolGroup,
            BottomValency = Valency,
            Group = "Z-Bend",
            WZGTyp = WZGType,
            SplFlavor = BTool.ESplFlavor.ZBendDie,
            CanFlip = true,
            VWidth = VWidth,
            VWidthType = BDie.EVWidthType.Base,
            OrderNo = ProfilNo,
            AltOrderNo = AltProfileNo,
            YShift = -mArv.GetF("MittenVersatz")
        };

        if (zbd.BottomValency == EBValency.Custom)
            zbd.CustomHolder = Holder;

        if (zbd.BottomValency == EBValency.PValdano)
            zbd.BottomValency = EBValency.DValdanoC7K; // Hooked U die

        // 0.01% of std die misses. Seems too hard to crack
        float dd = -mArv.GetF("VersatzBgOben");
        float lowerOffset = mArv.GetF("VersatzBgUnten");
        float upperAngle = mArv.GetF("WinkelOben");
        float lowerAngle = mArv.GetF("WinkelUnten");
        // The remaining angle is 180 minus the end angle minus the upper angle, rounded to 2
        // places; end 90 and upper 30 give 60.
        float lsa = (float)(180 - mArv.GetF("WinkelEndlage") - upperAngle).Round(2);
        float dr = mArv.GetF("RadiusMatrize");
        float h = mArv.GetF("ZHoehe");

        zbd.SplParams = new[] { dd + lowerOffset, lowerOffset, upperAngle, lowerAngle, lsa, dr, h };

        // HZB don't have center overlap protrusion
        // May not have equal height surplus on sensor column depending on upper OW
        if (zbd.BottomValency == EBValency.HZB)
        {
            zbd.BottomValency = EBValency.SZB;
            // Overlap not allowed, have to shift a bit
            zbd.Height -= 15;
        }

        return zbd;
    }


    /// <summary>
    /// Builds a Z-bend punch with the same SplParams layout as the die, except that the remaining
    /// angle subtracts the lower angle; one holder string turns the top into HZB with flip
    /// together.
    /// </summary>
    BTool LoadBZBendPunch()
    {
        var zp = new BPunch
        {
            Name = Name,
            ShortName = ShortName,
            Height = Height,
            MaxLoad = MaxLoad,
            Radius = mArv.GetF("RadiusSpitze"),
            Angle = mArv.GetF("WinkelOben"),
            ToolGroup = ToolGroup,
            TopValency = Valency,
            Group = "Z-Bend",
            WZGTyp = WZGType,
            CanFlip = true,
            SplFlavor = BTool.ESplFlavor.ZBendPunch,
            OrderNo = ProfilNo,
            AltOrderNo = AltProfileNo,
            VWidth = VWidth
        };

        float dd = -mArv.GetF("VersatzBgOben");
        float lowerOffset = mArv.GetF("VersatzBgUnten");
        float upperAngle = mArv.GetF("WinkelOben");
        float lowerAngle = mArv.GetF("WinkelUnten");
        float lsa = (float)(180 - mArv.GetF("WinkelEndlage") - lowerAngle).Round(2);
        float dr = mArv.GetF("RadiusMatrize");
        float h = mArv.GetF("ZHoehe");

        zp.SplParams = new[] { dd + lowerOffset, lowerOffset, upperAngle, lowerAngle, lsa, dr, h };
        if (Holder == "OW/K 90 (ZB)")
        {
            zp.TopValency = EBValency.HZB;
            zp.Flags |= BTool.EFlags.FlipTogether;
        }

        return zp;
    }


    /// <summary>
    /// Reads "name~guid" lines; fields are trimmed, lines that do not split into exactly two parts
    /// are passed over, later names overwrite earlier ones and a malformed Guid throws.
    /// </summary>
    public static Dictionary<string, Guid> LoadGUIDTable()
    {
        // Load old names
        Dictionary<string, Guid> data = new();

        using var stream = File.OpenRead(FX.DataDir + "\\guid.txt");
        using var reader = new StreamReader(stream);
        while (true)
        {
            var line = reader.ReadLine();
            if (line == null) break;
            var parts = line.Split('~');
            if (parts.Length == 2)
                data[parts[0].Trim()] = Guid.Parse(parts[1].Trim());
        }

        return data;
    }


    /// <summary>
    /// Finds the first attachment whose name matches wzgName ignoring case and parses its drawing;
    /// returns null when none matches. An empty result records a failure and throws, and the
    /// section is restored only on the normal return.
    /// </summary>
    Pline[] LoadPlines(string wzgName)
    {
        Pline[] architecture = null;
        string sec = mArv.Section;
        wzgName = wzgName.ToLower();

        // Look up depicted shape by name
        for (int wzg = 1; wzg <= mArv.CAttachments; ++wzg)
        {
            string n = mArv[$"ATTACHEMENT_{wzg}"].GetS("name").ToLower();
            if (n == wzgName)
            {
                architecture = LoadWZG(mArv.GetS("data"), wzgName, out var _);
                break;
            }
        }

        if (architecture is { Length: 0 })
        {
            Failed[mFileName] = MiscExtensions.XL(1024) + ": " + wzgName;
            throw new UnexpectedException("Empty plines {0}", wzgName);
        }

        mArv.Section = sec;
        return architecture;
    }


    void LoadTLTool()
    {
        var tlt = new TLTool
        {
            Id = mArv.GetN("ID"),
            TLName = mArv.GetS("Listenname"),
            ToolName = mArv.GetS("Werkzeugname")
        };

        mTLNames.Add(tlt.TLName);
        mTLTools.Add(tlt);
    }


    void LoadTLPiece()
    {
        var tlp = new TLPiece
        {
            ToolId = mArv.GetN("ID"),
            Length = mArv.GetF("Werkzeuglaenge"),
            WZGArt = (short)mArv.GetN("WzgAttribTyp"),
            Qty = mArv.GetN("Werkzeuganzahl")
        };

        // Don't import availability when not in use
        if (tlp.Qty > 0)
            mTLPieces.Add(tlp);
    }


    /// <summary>
    /// Decodes the hex attachment data, parses it with GEOReader and returns the closed polylines
    /// moved so the reference point is at the origin. Point entities are the reference nodes;
    /// punches without one use the lowest point of their arcs, and anything else uses (0,0).
    /// </summary>
    Pline[] LoadWZG(string value, string name, out Point2 ptref, bool punch = false)
    {
        value = value.Trim().ToUpper();

        // Convert hex string to byte array
        int len = value.Length;
        if ((len & 1) == 1)
            throw new UnexpectedException("Hex-encoded binary string of odd length");

        byte[] bytes = new byte[len / 2];
        for (var c = 0; c < bytes.Length; c++)
        {
            var ch1 = value[c * 2];
            var ch2 = value[c * 2 + 1];

            // Letters are mapped by subtracting 55 ('A' becomes 10) and digits by subtracting 48,
            // with no check for other characters; "1F" gives 1*16+15 = 31.
            if (ch1 >= 'A')
                ch1 = (char)(ch1 - 55);
            else
                ch1 = (char)(ch1 - 48);

            if (ch2 >= 'A')
                ch2 = (char)(ch2 - 55);
            else
                ch2 = (char)(ch2 - 48);

            bytes[c] = (byte)((ch1 * 16) + ch2);
        }


        // Parse the drawing
        MemoryStream stream = new(bytes);
        GEOReader reader = new(stream);
        Drawing2 drw = null;

        try
        {
            drw = reader.Load();
        }
        catch { Failed.Add(mFileName, MiscExtensions.XL(1024)); }


        var nodes = drw.Entities.OfType<E2Point>().Select(v => v.Pt).ToArray();
        var wzgplines = drw.E2Plines.Select(w => w.Pline).Where(x => x.IsClosed).ToArray();

        if (nodes.Length == 0 & punch)
        {
            // 1e10 marks "none found"; a result below 1e9 means some arc's lowest point was found.
            Point2 np = Geo.P2(0, 1e+10);

            foreach (var a1 in wzgplines
                         .SelectMany(y => y.Segs)
                         .Where(z => z.IsCurved))
            {
                var a2 = a1;

                // The lowest point of the arc's circle counts only when GetLie places it on the
                // arc (0 to 1); the lowest such point over all arcs wins.
                Point2 ap = a2.Center.MoveY(-a2.Radius);

                if (!a2.GetLie(ap).Between(0, 1) || ap.Y >= np.Y)
                    continue;

                np = ap;
            }

            if (np.Y < 1e+09)
                nodes = new[] { np };
        }

        if (nodes.Length < 1)
            nodes = new[] { Point2.Zero };	// @kludge: Punch with nose on zero coordinate

        ptref = nodes[0];
        // With one node, the secondary reference is that node in drawing coordinates, not moved to
        // the origin.
        mPtRef2 = nodes[0];

        if (nodes.Length > 1)
        {
            // Color black or white reference point with highest priority
            var wt = drw.Entities.OfType<E2Point>().FirstOrDefault(a =>
                a.Color == Color32.White || a.Color == Color32.Black);

            if (wt != null)
                ptref = wt.Pt;

            // Secondary reference
            wt = drw.Entities.OfType<E2Point>().FirstOrDefault(a =>
                a.Color != Color32.White && a.Color != Color32.Black);

            if (wt != null)
                mPtRef2 = wt.Pt.Move(-ptref.X, -ptref.Y);
        }

        // Move drawings to 0,0 point
        for (var c = 0; c < wzgplines.Length; c++)
        {
            // Changing location - unfreeze
            Pline p1 = wzgplines[c].Clone();
            p1.IsFrozen = false;
            p1.Move(-ptref.X, -ptref.Y);
            wzgplines[c] = p1;
        }

        return wzgplines;
    }


    /// <summary>
    /// Writes the custom library and a trial inventory when it holds anything, unloads the cached
    /// libraries so they reload, appends catalog updates to the standard library's update file,
    /// writes the tool lists and signals the configuration change.
    /// </summary>
    public void Save()
    {
        int disks = mLib.SensorDisks.Count + mLib.SensorPairs.Count;

        if (mLib.Tools.Count + disks > 0)
        {
            Save("btool:0/bendtools.curl");

            // Make trial inventory file
            if (mLib.Inventory != null)
            {
                Imported.ForEach(a =>
                {
                    mLib.Inventory.SetInventory(
                        a, a.MakeTestInventory(1));
                });

                mLib.Inventory.SaveTo("btool:0/inventory.curl");
            }

            // Update the libraries in Hub.RefreshBTool
            BToolLibrary.Unload(0);

            // When sensors are added, force update of the standard library
            if (disks > 0)
                BToolLibrary.Unload(1);
        }

        // Catalog changes proceed to the same library
        if (CatalogUpdated.Count > 0)
        {
            var cat = CatalogUpdated.ToArray();

            // Append existing updates
            using (var rd = BA.OpenRead("btool:1/updated.curl"))
                if (rd != null)
                {
                    var exist = (BTool[])AuCurl.Load(rd);
                    // Updates from this run come first, followed by those already in the file.
                    cat = cat.Concat(exist).ToArray();
                }


            foreach (var bt in cat)
                bt.PreSave(false);

            using (var wr = BA.OpenWrite("btool:1/updated.curl"))
                AuCurl.Save(cat, wr);

            if (!BA.Testing)
                Log($"{CatalogUpdated.Count} tools updated");

            BToolLibrary.Unload(1);
        }

        // Each list collects the pieces whose tool row belongs to it (ignoring case), resolving
        // the tool by name through BToolLibrary.FindTool; unresolved tools are passed over and
        // empty lists are not written.
        foreach (var listName in TLNames)
        {
            var tl = new BToolList
            {
                Name = listName
            };

            foreach (var piece in mTLPieces)
            {
                var t = mTLTools.FirstOrDefault(a => a.Id == piece.ToolId);

                if (t == null ||
                    !t.TLName.EqualsIC(listName))
                    continue;

                var wt = BToolLibrary.FindTool(t.ToolName);

                if (wt != null)
                    tl.AddPiece(wt,
                        new BTool.Piece(piece.Length, BTool.EPiece.Std, piece.WZGArt),
                        piece.Qty
                    );
            }

            if (tl.ToolCount > 0)
                using (var wr = BA.OpenWrite(tl.Filename))
                    AuCurl.Save(tl, wr);
        }

        foreach (var bt in MakeToolLists())
        {
            using var wr = BA.OpenWrite(bt.Filename);
            AuCurl.Save(bt, wr);
        }


        Hub.ConfigChanged.Invoke();
    }


    /// <summary>
    /// Builds the same lists as Save without writing them; lists with no resolved tool are left
    /// out.
    /// </summary>
    public List<BToolList> MakeToolLists()
    {
        var rl = new List<BToolList>();

        foreach (var listName in TLNames)
        {
            var tl = new BToolList
            {
                Name = listName
            };

            foreach (var piece in mTLPieces)
            {
                var t = mTLTools.FirstOrDefault(a => a.Id == piece.ToolId);

                if (t == null ||
                    !t.TLName.EqualsIC(listName))
                    continue;

                var wt = BToolLibrary.FindTool(t.ToolName);

                if (wt != null)
                    tl.AddPiece(wt,
                        new BTool.Piece(piece.Length, BTool.EPiece.Std, piece.WZGArt),
                        piece.Qty
                    );
            }

            if (tl.ToolCount > 0)
                rl.Add(tl);
        }

        return rl;
    }


    /// <summary>
    /// Writes mLib to the given file, replacing it, and in standard mode also the GUID table; in
    /// diagnostic mode nothing is written.
    /// </summary>
    public void Save(string file)
    {
        if (FX.Diagnostic)
            return; // Debugging, ignore save

        // Tools are sorted by name with string.CompareTo, which is culture-sensitive.
        mLib.Tools.Sort((a, b) => a.Name.CompareTo(b.Name));

        if (!BA.Testing)
        {
            Log($"{mLib.Tools.Count} tools imported");
            Log($"{mLib.SensorDisks.Count} sensor disks imported");
            Log($"{mLib.SensorPairs.Count} sensor pairs imported");
        }

        BA.DeleteFile(file);
        using var stream = BA.OpenWrite(file);
        AuCurl.Save(mLib, stream);

        if (!mCustom)
            SaveGUIDTable(mGuids);
    }


    /// <summary>
    /// Writes keys sorted, padded left-aligned to 50 characters, then '~' and the Guid, the format
    /// LoadGUIDTable reads back. A key containing '~' throws, since it could not be split again;
    /// the file has already been truncated by then.
    /// </summary>
    public static void SaveGUIDTable(Dictionary<string, Guid> data)
    {
        using var stream = File.Open(FX.DataDir + "\\guid.txt", FileMode.Create);
        using var writer = new StreamWriter(stream);

        var keys = data.Keys.Sorted().ToArray();

        foreach (string name in keys)
        {
            if (name.Contains('~'))
                throw new Exception("Keys cannot contain ~ in the GUID table");

            writer.WriteLine("{0,-50}~{1}", name, data[name]);
        }
    }


    /// <summary>
    /// For dies and adapters, cuts the first shape with horizontal lines at 25% and 75% of its
    /// height; when the outermost intersections are not mirrored within 1, CanFlip is set. Extremes
    /// of -10 and 12 differ by 2 and make the tool flippable.
    /// </summary>
    static void SetFlipBit(BTool tool)
    {
        bool dieOrAdapter = tool as BDie != null || tool as BAdapter != null;
        if (!dieOrAdapter)
            return;


        var bnd = tool.Shape[0].Bound;
        // The bound 0.76 lets k reach 0.75 despite floating-point rounding, giving exactly two
        // cuts.
        for (double k = 0.25; k <= 0.76; k += 0.5)
        {
            double vy = k.Along(bnd.YMin, bnd.YMax);
            var isects = tool.Shape[0].GetIntersections(
                Geo.P2(-100, vy), Geo.P2(100, vy));

            var span = DRange.Zero;
            foreach (var v in isects)
                span += v.Item1.X;

            if (!span.Min.IsZero() && !span.Max.IsZero() &&
                !span.Min.EQ(-span.Max, 1))
                tool.CanFlip = true;
        }
    }


    static void Warn(string msg)
    {
        Console.ForegroundColor = ConsoleColor.Yellow;
        Log(msg);
        Console.ResetColor();
    }


    static void Log(string msg)
        => Console.WriteLine(msg);


    /// <summary>
    /// Unknown IDs give EBValency.None and are logged outside testing.
    /// </summary>
    static EBValency ValdanoIDToBValency(int n)
    {
        if (mValency.TryGetValue(n, out var valency))
            return valency;

        if (!BA.Testing)
            Log($"Unknown Valdano Valency: {n}");
        return EBValency.None;
    }


    /// <summary>
    /// Inverts mValency once and adds the derived valencies: SZB maps back to HZB's ID 95, H308S to
    /// 93, PAmada to 66 and DAmada1V60 to 65. Unknown valencies are logged and give 50, the ID
    /// mValency gives to PValdano.
    /// </summary>
    public static int BValencyToValdanoID(EBValency valency)
    {
        if (mInvValency == null)
        {
            mInvValency = mValency.Inverse();
            mInvValency[EBValency.SZB] = 95;
            mInvValency[EBValency.H308S] = 93;
            mInvValency[EBValency.PAmada] = 66;
            mInvValency[EBValency.DAmada1V60] = 65;
        }

        if (mInvValency.TryGetValue(valency, out int id))
            return id;

        Log($"Unknown valency {valency}");
        return 50;
    }


    /// <summary>
    /// Sets the hem width from the first straight vertical segment left of x=0 that crosses the
    /// line y = -Height + hem height + 10. With height 100 and hem height 60 the line is y=-30, so
    /// a segment at x=-7 from -40 to -20 gives width 7.
    /// </summary>
    void UpdateHemPunchParameters(BTool punch)
    {
        // Some are complete as I370S, or we won't handle at the moment
        float[] u = punch.SplParams;
        // H209S and H391K punches already have fixed parameters from LoadBPunch.
        if (new[] { EBValency.H209S, EBValency.H391K }
                .Contains(punch.TopValency))
            return;

        double y = -punch.Height + u[2] + 10;
        foreach (var ln in punch.Shape[0].Segs)
        {
            var seg = ln;
            // The product is at most zero only when the two ends lie on opposite sides of the line
            // or one is on it.
            if (!seg.A.X.EQ(seg.B.X) || seg.A.X >= 0 || (seg.A.Y - y) * (seg.B.Y - y) > 0)
                continue;

            punch.SplParams[1] = (float)-seg.A.X;
            return;
        }
    }


    /// <summary>
    /// One tool-list row; Id links it to TLPiece.ToolId and ToolName is resolved through
    /// BToolLibrary.FindTool when lists are built.
    /// </summary>
    class TLTool
    {
        public int Id;
        public string TLName;
        public string ToolName;
    }


    /// <summary>
    /// One tool-list piece: length, piece type and quantity for the row whose Id equals ToolId.
    /// </summary>
    class TLPiece
    {
        public int ToolId;
        public float Length;
        public short WZGArt;
        public int Qty;
    }
}
