/*
 * Models stock sheets, the remnants cut from layouts, per-machine sheet CAM settings, garnish rows
 * and punch tools, each kept in a list loaded from its own ConfigDb store. Sheets and remnants are
 * edited between StartEditing and StopEditing or RemStopEditing, which save the store back with
 * cleanup and sorting. Quantity changes go to the Sheets table as a conditional update, then the
 * in-memory value is saved and a Modify event is fired. Tools are looked up through a UID index
 * that is rebuilt whenever the store loads; shapes for custom tools are filled in by an external
 * dump into an ini file.
 */
using EGrain = Flux.API.EGrain;
using Dradetor.Internal;

namespace Dradetor;

[Table(P.Sheet, Kind = ETableKind.View)]
public class Sheet : Bag, IComparable<Sheet>, ISyncable, IEntity, ISheafSite {
    private Id mID;
    public float Thickness;
    public string RM = null!;
    private float mWidth, mHeight;
    public EGrain Grain;
    public string? Factory;
    public string? Desc;
    public string? Shelf;
    private int mQty;
    private int mPriority;
    public string? Comments;
    public string? HeatNumber;
    private EMtlFlag mFlags;
    [Column(ECol.Required)] public float Cost;
    private UInt64 mRV;
    private Guid mUID;
    /// <summary>
    /// Set when Width, Height or Qty is raised above its current value, never when lowered; Save
    /// clears it on every sheet after the store is written.
    /// </summary>
    bool _InventoryAdded;
    CAMSettings? _CAMSetting;
    public string Material = "";

    public Sheet() { }
    public Sheet(string matl, float thk, string rm) {
        Material = matl; Thickness = thk; RM = rm;
    }

    [Column(ECol.ID)] public Id ID { get => mID; set => mID = value; }
    /// <summary>The ID layouts name the sheet by (Layout.SheetID).</summary>
    public Id SheetID => ID;
    public P ProfileID => P.Sheet;

    static readonly ConfigDb<SheetDB> Cfg = new(EFactoryData.Sheets, true);
    /// <summary>
    /// Creates and stores an empty list when the store holds none, so callers never see null here.
    /// </summary>
    public static List<Sheet> All => Cfg.DB.All ??= new();

    /// <summary>
    /// Each distinct RM name is looked up once; names that RawMaterial.Find does not resolve are
    /// dropped by NonNull.
    /// </summary>
    public static IEnumerable<RawMaterial> RawMaterials
      => All.Select((x) => x.RM).Distinct().Select((x) => RawMaterial.Find(x)).NonNull();

    /// <summary>
    /// Describes the line layout that ToS writes.
    /// </summary>
    public static string ExportSchema => "Width,Height,Grain,Desc=Qty,[Factory],[Shelf],[Cost],[Comments]";
    public float Width { get => mWidth; set { if (value > mWidth) _InventoryAdded = true; mWidth = value; } }
    public float Height { get => mHeight; set { if (value > mHeight) _InventoryAdded = true; mHeight = value; } }
    public Size2 Size { get => new Size2(mWidth, mHeight); }
    [Column(ECol.Required)]
    public Int32 Qty { get => mQty; set { if (value > mQty) _InventoryAdded = true; mQty=value; } }
    [Column(ECol.Required)]
    public int Priority { get => mPriority; set => mPriority = value; }
    /// <summary>
    /// Bits outside SHEET_MASK are discarded, so reading Flags back can differ from what was
    /// assigned.
    /// </summary>
    public EMtlFlag Flags { get => mFlags; set { var data = value & EMtlFlag.SHEET_MASK; if (mFlags == data) return; mFlags = data; } }
    public float Area => Width * Height;
    [Column(ECol.RowVersion)] public UInt64 RV { get => mRV; set => mRV = value; }
    [Column(ECol.UID | ECol.SetOnCreate)] public Guid UID { get => mUID; set => mUID = value; }

    public int GetColorId() => Dradetor.Material.GetColorId(Material);

    /// <summary>
    /// Both the sheet and the remnant permissions must pass before the counter is raised; on
    /// failure nothing changes.
    /// </summary>
    public static bool StartEditing() {
        var ok = Vault.CheckPermissions(EFactoryData.Sheets, false)
          && Vault.CheckPermissions(EFactoryData.RemnantSheets, false);
        if (ok) sEditing++;
        return ok;
    }

    /// <summary>
    /// Resets the counter to zero instead of decrementing it, so one stop ends every open edit.
    /// </summary>
    public static void StopEditing(bool changed = true) {
        sEditing = 0;
        if (changed) Save();
    }

    static int sEditing;
    /// <summary>The edits of the sheet stock started and not yet stopped.</summary>
    public int Editing => sEditing;

    static readonly string[] Materials = new[] { "Steel", "Stainless", "Aluminum" };
    static void Save() {
        Vault.AssertPermissions(EFactoryData.Sheets);
        // Sheets whose raw material no longer resolves are dropped before writing.
        All.RemoveIf(x => RawMaterial.Find(x.RM) == null);
        // An empty MacInfos list is stored as null.
        All.Where(x => x.MacInfos?.Count == 0).ForEach<Sheet>(x => x.MacInfos = null);
        // Sorted by CompareTo: material, thickness, RM, width, height, grain, then Desc.
        All.Sort();
        var removed = All.Where(x => x.MacInfos?.Count == 0).Select(x => x.RM).ToHashSet();
        Cfg.Save(true);
        All.ForEach(x => x._InventoryAdded = false);
        if (removed.Any()) DB.Exec("UPDATE Works SET StateID={2}, ErrorCode={3} WHERE StateID={0} AND Process={1}", S.Ready, EProcess.Nesting, S.Prepped, E.None);
    }

    /// <param name="iSave">Save it to curl</param>
    internal static List<Sheet> PopulateRandom(bool iSave = true) {
        // Builds random stock. The first three costs are fixed prices and each material adds one
        // random price after them, so cost[i] pairs material index i with a price.
        var lst = new List<Sheet>();
        var rand = new Random();
        var cost = new List<double> { 3500, 8000, 4500 };
        var mltList = Dradetor.Material.All.ToList();
        mltList.ForEach(x => cost.Add(rand.Next(2000, 9000)));
        var szcoll = new Size2[] {
            new Size2(2500,1500), new Size2(2500,625),
            new Size2(2000,1000), new Size2(1250,1250),
            new Size2(1250,625),  new Size2(2500,1250),
        };
        var rmList = mltList.SelectMany(x => x.RawMaterials).ToList();
        // With no raw materials, uses the three built-in material names with every thickness and
        // size, keeping each combination about half the time and leaving RM unset.
        if (rmList.IsBlank()) {
            var thkList = new[] { .5, 1, 1.5, 2, 2.5, 3, 4, 5, 6 };
            for (var i = 0; i < 3; i++) {
                foreach (var thk in thkList) {
                    foreach (var sz in szcoll) {
                        if (rand.NextDouble() > 0.5) continue;
                        var qty = rand.Next(10, 151);
                        var grain = rand.NextDouble() > 0.8 ? EGrain.Vertical : EGrain.Horizontal;
                        // Price scales with volume: 2000 x 1000 at thickness 1 is 2e6 / 1e9 =
                        // 0.002, and 0.002 x 3500 gives a cost of 7.
                        var c = Math.Round(sz.X * sz.Y * thk / 1e+9 * cost[i], 1);
                        lst.Add(new Sheet {
                            Material = Materials[i], Thickness = (float)thk,
                            Width = sz.X, Height = sz.Y,
                            Qty = qty, Grain = grain, Cost = (float)c
                        });
                    }
                }
            }
        }
        else {
            foreach (var rm in rmList) {
                foreach (var sz in szcoll) {
                    // About half of the sizes are skipped for each raw material.
                    var d = rand.NextDouble();
                    if (d > 0.5) continue;
                    if (rm.Thickness > 10 || rm.Thickness < 0.5) {
                        if (d >= 0.8) continue;
                    }
                    var qty = rand.Next(10, 151);
                    var grain = rand.NextDouble() > 0.8 ? EGrain.Vertical : EGrain.Horizontal;
                    var thk = rm.Thickness;
                    // A material missing from the list falls back to the price at index 0.
                    var i = mltList.IndexOf(rm.Matl);
                    if (i < 0) i = 0;
                    var c = Math.Round(sz.X * sz.Y * thk / 1e+9 * cost[i], 1);
                    lst.Add(new Sheet {
                        Material = rm.Matl.Name, Thickness = thk, RM = rm.Name,
                        Width = sz.X, Height = sz.Y,
                        Qty = qty, Grain = grain, Cost = (float)c
                    });
                }
            }
        }
        // Only when saving does the generated list replace the stored sheets and go through Save's
        // cleanup.
        if (iSave) {
            Cfg.DB.All = lst;
            Save();
        }
        return lst;
    }

    public static IEnumerable<Sheet> GetAll(params string[] rms) => GetAll((IEnumerable<string>)rms);
    /// <summary>
    /// Stock sheets and remnants are merged; a blank name list returns all of them unfiltered.
    /// </summary>
    public static IEnumerable<Sheet> GetAll(IEnumerable<string> rms) {
        IEnumerable<Sheet> lst = All?.Concat(Remnant.AllRemnants)!;
        if (!rms.IsBlank()) lst = lst.Where(x => rms.Contains(x.RM));
        return lst;
    }
    public override string ToString() => XL(PX.Unit);
    /// <summary>
    /// Writes, for example, "2500,1250,Horizontal=40"; if any of Factory, Shelf, Cost or Comments
    /// is set, all five trailing values are written as quoted CSV instead of just Qty.
    /// </summary>
    public string ToS(EUnit unit = EUnit.Native, int decimals = -1) {
        string str = $"{Width.ToUnit(unit, decimals)},{Height.ToUnit(unit, decimals)},{Grain}";
        if (!Desc.IsBlank()) str += "," + Desc;
        if (!Factory.IsBlank() || !Shelf.IsBlank() || Cost != 0 || !Comments.IsBlank())
            return $"{str}=" + new object?[] { Qty, Factory, Shelf, Cost, Comments }.ToCSV(",", "\"");
        return $"{str}={Qty}";
    }

    /// <summary>
    /// Gives the RM name followed by the size, and remnants get a trailing "*" through Suffix.
    /// </summary>
    public string XL(EUnit unit = EUnit.Native, int decimals = -1) => RM + " " + XLSize(unit, decimals);
    public string XLSize(EUnit unit = EUnit.Native, int decimals = -1) =>
        $"{Width.ToUnit(unit, decimals)} x {Height.ToUnit(unit, decimals)}{Suffix}";
    string Suffix => this.IsRemnant() ? "*" : "";

    public CAMSettings CAMSetting => _CAMSetting ??= new(this);

    public string SHName => "SheetCAMs";
    Dictionary<SH, object?>? mSHDict;
    public Dictionary<SH, object?>? SHDict { get => mSHDict; set => mSHDict = value; }
    /// <summary>
    /// The sheet's parent in the ISheafSite chain is its raw material, found by name; the ! hides a
    /// null result from Find.
    /// </summary>
    public virtual ISheafSite SHParent => RawMaterial.Find(RM)!;

    /// <summary>
    /// A null other sorts after this sheet, and equal nonzero IDs compare equal. Qty, Priority,
    /// Cost and Flags are not compared, so sheets differing only in those compare as 0.
    /// </summary>
    public int CompareTo(Sheet? other) {
        int b;
        if (other == null) return -1;
        if (ID != 0 && ID == other.ID) return 0;
        if ((b = Material.CompareTo(other.Material)) != 0)
            return b;
        if ((b = Thickness.CompareTo(other.Thickness)) != 0)
            return b;
        if ((b = RM.CompareTo(other.RM)) != 0)
            return b;
        if ((b = Width.CompareTo(other.Width)) != 0)
            return b;
        if ((b = Height.CompareTo(other.Height)) != 0)
            return b;
        if ((b = Grain.CompareTo(other.Grain)) != 0)
            return b;
        b = string.Compare(Desc, other.Desc);
        return b;
    }

    public static void Reload() => Cfg.Reload();
    /// <summary>
    /// Copies the material and sheet .dat files over their .curl stores and deletes the remnant
    /// store if it opens as a file on disk; the stores in memory are not reloaded here.
    /// </summary>
    public static void ResetDB() {
        using (var rd = PX.OpenRead("home:system/material.dat")) {
            using var wr = PX.OpenWrite("home:system/material.curl");
            rd.CopyTo(wr);
        }
        using (var rd = PX.OpenRead("home:system/sheets.dat")) {
            using var wr = PX.OpenWrite("home:system/sheets.curl");
            rd.CopyTo(wr);
        }
        var stream = PX.OpenRead("home:system/remnantsheets.curl");
        if (stream is FileStream fs) {
            var s = fs.Name;
            stream.Dispose();
            s.DeletePath();
        }
    }
    /// <summary>
    /// Empties both lists in memory and the Sheets table, but does not write the config stores.
    /// </summary>
    public static void ClearAll() {
        Vault.AssertPermissions(EFactoryData.Sheets);
        All.Clear();
        Remnant.AllRemnants.Clear();
        DB.Exec("DELETE FROM Sheets");
    }

    /// <summary>
    /// Returns false for empty input or when the editing permissions are refused.
    /// </summary>
    internal static bool Delete(IEnumerable<Sheet> sheets) {
        if (sheets.IsBlank()) return false;
        if (!StartEditing()) return false;
        var rc = All.RemoveRange(sheets);
        var iRemnantChanged = false;
        // Remnants are matched by ID, not by reference.
        sheets.Where(x => x.IsRemnant()).ForEach(x => { if (Remnant.AllRemnants.RemoveIf(a => a.ID == x.ID)) iRemnantChanged = true; });
        if (rc | iRemnantChanged) {
            // Only stock sheets are deleted from the table; remnants are removed just from their
            // store.
            var lst = sheets.Where(x => !x.IsRemnant()).Distinct().ToList();
            if (!lst.IsBlank()) {
                // If the table delete throws, the removed sheets are put back into All and the
                // exception is passed on without saving.
                try {
                    DB.Exec("DELETE FROM Sheets WHERE ID IN ({0})", lst.Select(x => x.ID));
                }
                catch {
                    if (rc) {
                        All.AddRange(lst); rc = false;
                    }
                    if (iRemnantChanged) {
                        Remnant.AllRemnants.AddRange(lst.Where(x => x.IsRemnant()).OfType<Remnant>());
                        iRemnantChanged = false;
                    }
                    throw;
                }
            }
        }
        // The remnant store is saved first; StopEditing then writes the sheet store only when
        // stock sheets were removed.
        if (iRemnantChanged) Remnant.RemStopEditing(iRemnantChanged);
        StopEditing(rc);
        return rc | iRemnantChanged;
    }

    /// <summary>
    /// For stock sheets, returns true without any change when the job settings turn sheet inventory
    /// off; negative quantities become 0.
    /// </summary>
    public bool UpdateInventoryQty(int qty, JobWorkflowSettings? set = null) {
        set ??= PX.Settings.Job;
        if (!this.IsRemnant() && !set.UpdateSheetInventory) return true;
        if (qty < 0) qty = 0;
        return this.OnUpdateQty(Qty, qty);
    }

    /// <summary>
    /// The UPDATE matches only while the stored Qty still equals oldval, so a concurrent change
    /// makes it affect no rows. It is retried up to five times with the same values, and false is
    /// returned if every try misses.
    /// </summary>
    public bool OnUpdateQty(int oldval, int newval) {
        for (int i = 0; i < 5; i++) {
            if (DB.Exec("UPDATE Sheets SET Qty={0} WHERE ID={1} AND Qty={2}", newval, ID, oldval) > 0) {
                // Raising Qty here also marks the sheet as having inventory added.
                Qty = newval;
                if (this.IsRemnant()) Remnant.RemStopEditing(true);
                else StopEditing(true);
                DB.FireEvent(P.Sheet, ID, Net.EventOp.Modify);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Per-machine CAM data for this sheet.
    /// </summary>
    public List<MacSheetInfo>? MacInfos;


}

/// <summary>
/// Cut-offs left over from a layout, kept in a separate store of their own.
/// </summary>
[Table(P.Remnant, "Remnants")]
public class Remnant : Sheet {
    private Id mSheetID;
    private Id mLayoutID;

    /// <summary>
    /// Fields that are not copied from the parent sheet.
    /// </summary>
    static readonly string[] sSkipFields = new[] { nameof(Comments), nameof(Shelf), nameof(Desc), nameof(Cost) };
    static readonly ConfigDb<SheetDB> Cfg = new(EFactoryData.RemnantSheets, true);
    public static List<Remnant> AllRemnants => Cfg.DB.Remnants ??= new();

    public Remnant() { }
    /// <summary>
    /// Size is rounded to one decimal, for example 612.34 to 612.3. GetFields returns only public
    /// fields, so Width, Height and Qty are not copied, while lists such as MacInfos are shared by
    /// reference with the parent sheet.
    /// </summary>
    public Remnant(Id layoutid, RemnantData data, Sheet sh) {
        LayoutID = layoutid;
        Width = data.Bound.Width.Round(1);
        Height = data.Bound.Height.Round(1);
        Flags = data.Flags;
        UID = data.UID;
        mSheetID = sh.ID;
        foreach (var f in sh.GetType().GetFields()) {
            if (!sSkipFields.ContainsIC(f.Name))
                f.SetValue(this, f.GetValue(sh));
        }
    }

    /// <summary>
    /// Hides Sheet.SheetID: it gives the parent sheet's ID here, but the sheet's own ID when
    /// reached through a Sheet reference.
    /// </summary>
    public Id SheetID { get => mSheetID; set => mSheetID = value; }
    [Column(ECol.Required)]
    public Id LayoutID { get => mLayoutID; set => mLayoutID = value; }

    public static void SaveAll() {
        Vault.AssertPermissions(EFactoryData.RemnantSheets);
        AllRemnants.Where(x => x.MacInfos?.Count == 0).ForEach<Remnant>(x => x.MacInfos = null);
        Cfg.DB.Remnants = AllRemnants;
        Cfg.Save(true);
    }

    /// <summary>
    /// New remnants are appended in memory at once, and SaveAll is scheduled through Act.Delay only
    /// when there are any.
    /// </summary>
    public static void UpdateDB(IEnumerable<Remnant> sheets) {
        var iSave = false;
        if (sheets.Any()) {
            iSave = true;
            AllRemnants.AddRange(sheets);
        }
        if (iSave) Act.Delay(SaveAll, 100, int.MaxValue, true);
    }

    public static void RemStopEditing(bool changed) {
        if (changed) SaveAll();
    }
}

/// <summary>
/// Holds one machine's CAM settings for a sheet; settings not found here go up the chain to the
/// owning sheet.
/// </summary>
public class MacSheetInfo : ISheafSite {
    Sheet mOwner;

    private MacSheetInfo() { }
    public MacSheetInfo(Sheet sh) {
        mOwner = sh;
    }

    public Sheet Owner { get => mOwner; set => mOwner = value; }
    public int MachineID => CAMSetting.MachineID;
    CAMSettings? _CAMSetting;
    public CAMSettings CAMSetting => _CAMSetting ??= new(this);
    public string SHName => "Sheet.MACSheetCAM";
    Dictionary<SH, object?>? mSHDict;
    public Dictionary<SH, object?>? SHDict { get => mSHDict; set => mSHDict = value; }
    public ISheafSite SHParent => mOwner;
}

public class Tool : Bag {
    public Guid UID;
    public String Name = null!;
    internal System.Windows.Media.Geometry? _Geom;
}

[Table(P.Garnish, Name = "Garnishes")]
public class Garnish : Bag, IEntity {
    private Id mID;
    [Column(ECol.FK, Link = typeof(Document))] public Id DocID;
    public Guid GarnishID;
    public EGarnish Kind;
    public Int32 Count;
    public Single Height;

    [Column(ECol.ID)] public Id ID { get => mID; set => mID = value; }
    public P ProfileID => P.Garnish;
    /// <summary>
    /// Marker GarnishID for forms that could not be identified.
    /// </summary>
    public static readonly Guid Unknown = new("CCCCCCCC-CCCC-CCCC-CCCC-CCCCCCCCCCCC");
    /// <summary>
    /// The unique count goes into Count and the total is stored in Height.
    /// </summary>
    internal static Garnish UnidentifiedForm(int unique, int total) => new() { GarnishID = Unknown, Count = unique, Kind = EGarnish.Forming, Height = total };
}

public class PTool : Tool {
    public enum EShape {
        SP,
        CI,
        SQ,
        OB,
        RE,
        RRE,
        SD,
        DD,
        TRZ,
        CRD,
        TR,
        RTR,
        CRE,
        AS,
        DJ,
        HS,
        FW,
        FR,
        QFR,
        CPU,
        CPD,
        BRU,
        BRD,
        TPU,
        TPD,
        LAN,
        LOU,
        SRD,
        ROS,
        HSU,
        HSD,
        EMU,
        EMD,
        SLT,
        PRL,
        TRI,
        SAS
    }
    public enum EShapeData : short {
        None,
        MCAMMMF,
    }

    public EShape Shape;
    public string? Range;
    public EShapeData ShapeFmt;
    public byte[]? ShapeData;

    /// <summary>
    /// Shapes for which IsFormingTool returns true.
    /// </summary>
    static readonly EShape[] FormingTools = { EShape.SP, EShape.LOU, EShape.EMD, EShape.EMU, EShape.HS, EShape.HSU, EShape.HSD, EShape.LAN, EShape.ROS };

    public float[] Params = new float[8];
    public string FName => GetName(this);
    /// <summary>
    /// Params[0] is the full width, so Radius is half of it; Height falls back to Params[0] when
    /// Params[1] is not positive, so {10, 0} gives width 10, height 10 and radius 5.
    /// </summary>
    public float Radius => Params[0] / 2;
    public float Width => Params[0];
    public float Height => Params[1] > 0 ? Params[1] : Params[0];
    public bool IsFormingTool => FormingTools.Contains(Shape);

    /// <summary>
    /// SP tools use their Name, or the translated shape when Name is null. Other tools put all
    /// eight params, converted by ToUnit, into the translated shape text and add a non-blank Name
    /// in brackets.
    /// </summary>
    static string? GetName(PTool? t) {
        if (t == null) return null;
        var ary = new List<float>();
        string name = "";
        if (t.Shape != EShape.SP) ary.AddRange(t.Params);
        else return t.Name ?? XLator.XL(t.Shape);
        name = XLator.XL(t.Shape, ary.Select(a => (object)a.ToUnit()).ToArray());
        if (t.Name.IsBlank()) return name;
        return name + " [" + t.Name + "]";
    }

    /// <summary>
    /// UID index, rebuilt from All every time the store loads.
    /// </summary>
    static readonly Dictionary<Guid, PTool> sByID = new();
    /// <summary>
    /// Returns null while All is empty, even if the index still has entries.
    /// </summary>
    public static PTool? Get(Guid id) {
        if (All.Count == 0) return null;
        sByID.TryGetValue(id, out var ret);
        return ret;
    }

    static readonly ConfigDb<ToolDB> Cfg = new(EFactoryData.PTools, false);
    public static List<PTool> All => Cfg.DB.PTools ??= new();

    static bool sCustomToolScannedOnce = false;

    static PTool() {
        Cfg.ItemsLoaded += () => {
            sByID.Clear();
            All.ForEach(t => sByID[t.UID] = t);
        };
    }

    /// <summary>
    /// Writes from the index rather than from All, so a tool replaced under the same UID is saved
    /// only once.
    /// </summary>
    public static void SaveAll() {
        Cfg.DB.PTools = sByID.Values.ToList();
        Cfg.Save(true);
    }

    /// <summary>
    /// A tool is skipped when one with the same UID and the same name, ignoring case, already
    /// exists; a renamed tool is added to All again and replaces the index entry. The custom-shape
    /// scan runs on the first call and again whenever a tool was added.
    /// </summary>
    public static void UpdateDB(IEnumerable<PTool> coll) {
        coll = coll.ToArray();
        bool iSave = false;
        coll.ForEach(t => {
            var old = Get(t.UID);
            if (old != null && old.Name.EqualsIC(t.Name)) return;
            All.Add(t);
            sByID[t.UID] = t;
            iSave = true;
        });
        if (iSave || !sCustomToolScannedOnce) {
            sCustomToolScannedOnce = true;
            iSave |= ScanCustomToolShapes();
        }
        if (iSave) Act.Delay(SaveAll, 100, int.MaxValue, true);
    }

    /// <summary>
    /// Asks the external tool to dump SP tools that have no shape data into an ini file in a
    /// temporary folder, which is removed when the method ends. Each "Tool n" section names a tool
    /// ID and a geometry file whose bytes become that tool's ShapeData. Returns true when at least
    /// one of these tools received data.
    /// </summary>
    static bool ScanCustomToolShapes() {
        var lst = All.Where(x => x.Shape == EShape.SP && x.ShapeData == null).ToList();
        if (lst.Count == 0) return false;
        var uids = lst.Select(x => x.UID.ToString()).ToList();

        using var w = TmpDir.New();
        var ini = w.Combine("customtools.ini");
        MCAM.TrekExec("DUMPCUSTOMTOOLS", ini, uids.ToCSV(",", "\""));

        if (ini.IsFile()) {
            var iniFile = new IniFile(ini, "CustomTools");
            for (int i = 0, cnt = iniFile.GetN("ToolCount"); i < cnt; i++) {
                iniFile.Section = $"Tool {i + 1}";
                if (!Guid.TryParse(iniFile.GetS("ID"), out Guid gid)) continue;
                if (Get(gid) is not PTool tool) continue;
                var mmf = w.Combine(iniFile.GetS("Geometry"));
                if (!mmf.IsFile()) continue;
                tool.ShapeFmt = EShapeData.MCAMMMF;
                tool.ShapeData = File.ReadAllBytes(mmf);
            }
        }

        return lst.Count(x => x.ShapeData != null) > 0;
    }
}
