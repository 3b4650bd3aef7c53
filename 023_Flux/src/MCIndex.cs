/*
 * Describes installed machines as immutable index records. The abstract MCIndex holds the id,
 * names, NC output settings, type and post, and subclasses add bend (BMCIndex), cut (CMCIndex) or
 * no extra (FMCIndex) details. Installed walks the Machine data folder and takes each numbered
 * folder that has a marker.bin or machine.curl. It reuses the matching entry from
 * Machine.Available or else builds one from the loaded machine.curl, and keeps it only if Permit
 * allows that id and post. Each kept entry is re-created through WithId or WithOptions so it
 * carries the folder name as id plus any name or ACB overrides from options.ini, and the list
 * stays cached until the folder timestamp changes or Flush runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace Flux
{
    public abstract class MCIndex
    {
        /// <summary>
        /// Holds the folder name string as given; Equals, GetHashCode and ToString all rely on it.
        /// </summary>
        string mId;

        public readonly string Name;
        public readonly string NCName;
        public readonly string NCExtension;
        public readonly string Type;
        public readonly EPost EPost;

        /// <summary>
        /// Shared cache behind Installed; null means the next read rescans the folder.
        /// </summary>
        static List<MCIndex> sInstalled;
        /// <summary>
        /// Last seen timestamp of the Machine folder, advanced by BA.UpdateDirTS through the ref
        /// argument.
        /// </summary>
        static DateTime sTimestamp;

        public MCIndex(string sid, string name, string ncname, string ncextension, string type, EPost post)
        {
            mId = sid;
            Name = name;
            NCName = ncname;
            NCExtension = ncextension;
            Type = type;
            EPost = post;
        }

        /// <summary>
        /// Must return a copy of the same subclass with the new id and name and every other field
        /// unchanged; Installed uses it to stamp entries with their folder name.
        /// </summary>
        public abstract MCIndex WithId(string id, string name);

        public override bool Equals(object obj)
        {
            return obj is MCIndex s && s.Id == Id;
        }
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public string Id { get { return mId; } }

        /// <summary>
        /// Three rows: raw id, name and type, with labels from the numbered keys; subclasses append
        /// their own rows after these.
        /// </summary>
        public virtual IEnumerable<(string, string)> DisplayInfo { get { return new (string, string)[3] { ("ID", mId), (7507.XL(), Name), (7508.XL(), Type) }; } }

        public static bool AnyBend { get { return Any("Bend"); } }
        public static bool AnyFold { get { return Any("Fold"); } }
        public static bool AnyCut { get { return Any("Cut"); } }
        /// <summary>
        /// Returns true regardless of which machines are installed, unlike the other three checks.
        /// </summary>
        public static bool AnyTrim { get { return true; } }

        /// <summary>
        /// Reading Installed here may trigger a rescan if the folder timestamp has moved.
        /// </summary>
        static bool Any(string type) { return Installed.Any(a => a.Type == type); }

        /// <summary>True for a machine that holds press-brake tools (a bend machine).</summary>
        public bool UsesTools { get { return Type == "Bend"; } }

        public bool Matches(Machine mc)
        {
            return Id == mc.Id;
        }
        /// <summary>
        /// Id must match exactly, while Name and NCName match case-insensitively by upper-casing
        /// both sides, e.g. "press1" matches a Name of "Press1".
        /// </summary>
        public bool Matches(string name)
        {
            if (name == Id.ToString()) { return true; }
            if (name.ToUpper() == Name.ToUpper()) { return true; }
            if (name.ToUpper() == NCName.ToUpper()) { return true; }
            return false;
        }

        /// <summary>
        /// Clears only the cache and leaves the timestamp alone, so the next Installed read
        /// rebuilds through Compute.
        /// </summary>
        public static void Flush()
        {
            sInstalled = null;
            Machine.UnloadNull();
        }
        public static IList<MCIndex> Installed {
            get {
                // Same steps as LoadInstalled; kept local so the getter can fill the cache itself.
                List<MCIndex> Compute(string root)
                {
                    var list = new List<MCIndex>();
                    var avail = Machine.Available;

                    Directory.CreateDirectory(root);
                    foreach (var folder in Directory.GetDirectories(root))
                    {
                        if (File.Exists(folder + "/marker.bin") || File.Exists(folder + "/machine.curl"))
                        {
                            var name = Path.GetFileName(folder);
                            // Folders whose names ToInt turns into zero or less are skipped.
                            var id = name.ToInt();
                            if (id > 0)
                            {
                                // Lookup compares against id.ToString(), e.g. folder "12" looks up
                                // "12", while the kept entry takes the raw folder name as its id.
                                var index = avail.FirstOrDefault(s => s.Id == id.ToString());
                                if (index == null)
                                {
                                    // Fallback when Available has no entry; only BendMachine and
                                    // CutMachine produce an index, and for bend machines only the
                                    // first punch and die valency are kept.
                                    var machine = AuCurl.Load($"mc:{name}/machine.curl");
                                    switch (machine)
                                    {
                                        case BendMachine m: index = new BMCIndex(name, m.Name, m.NCName, m.NCExtension, "Bend", m.EPost, m.PunchValency[0], m.DieValency[0], m.TableLength, m.OpenHeight, m.ClosedHeight, m.Tonnage, m.HasACBClassic, m.HasACBLaser, m.HasACBWireless, m.ControlType, m.BGSystem, m.ECell); break;
                                        case CutMachine m: index = new CMCIndex(name, m.Name, m.NCName, m.NCExtension, "Cut", m.EPost, m.ControlType, m.SalesName, m.Table.Stroke.X, m.Table.Stroke.Y, m.Cut.LaserType, m.Cut.LaserHeads, m.Cut.MaxPower, m.EquipmentNumber); break;
                                    }
                                }
                                // Any other machine type leaves index null and the folder is
                                // ignored.
                                if (index != null)
                                {
                                    // Entries refused by Permit are dropped from the list.
                                    if (Permit.IsMCInstallable(id, index.EPost))
                                    {
                                        var data = new IniFile(FX.DataDir + $"/Machine/{name}/options.ini", "Data");
                                        // A Name in options.ini replaces the machine's name;
                                        // without one the index's own Name is kept.
                                        var nm = data.GetS("Name", index.Name);
                                        // For bend machines the ACB flags come from options.ini
                                        // and replace the machine's flags; other types keep all
                                        // fields through WithId.
                                        if (index is BMCIndex b) { var l = data.GetB("ACBLaser"); var c = data.GetB("ACBClassic"); var w = data.GetB("ACBWireless"); list.Add(b.WithOptions(name, nm, c, l, w)); }
                                        else list.Add(index.WithId(name, nm));
                                    }
                                    // Runs for every resolved machine, even one that Permit
                                    // refused.
                                    BA.DeleteFile(root + "/manifest.ini");
                                }
                            }
                        }
                    }
                    return list;
                }
                var rt = FX.DataDir + "/Machine";
                if (BA.UpdateDirTS(rt, ref sTimestamp)) { sInstalled = null; }
                // Builds and stores the list only when the cache is empty, so repeated reads share
                // one list instance.
                return sInstalled ?? (sInstalled = Compute(rt));
            }
        }

        /// <summary>
        /// Unknown or unparsable strings fall back to EPost.Free.
        /// </summary>
        static EPost ToPost(string str)
        {
            var b = Enum.TryParse(str, out EPost r);
            return b ? r : EPost.Free;
        }

        public override string ToString()
        {
            return Id + ". " + Name;
        }

        /// <summary>
        /// Performs the same scan as Installed but returns a fresh list without reading or filling
        /// the cache.
        /// </summary>
        internal static List<MCIndex> LoadInstalled(string root)
        {
            var list = new List<MCIndex>();
            var avail = Machine.Available;

            Directory.CreateDirectory(root);
            foreach (var folder in Directory.GetDirectories(root))
            {
                if (File.Exists(folder + "/marker.bin") || File.Exists(folder + "/machine.curl"))
                {
                    var name = Path.GetFileName(folder);
                    var id = name.ToInt();
                    if (id > 0)
                    {
                        var index = avail.FirstOrDefault(a => a.Id == id.ToString());
                        if (index == null)
                        {
                            var machine = AuCurl.Load($"mc:{name}/machine.curl");
                            switch (machine)
                            {
                                case BendMachine m: index = new BMCIndex(name, m.Name, m.NCName, m.NCExtension, "Bend", m.EPost, m.PunchValency[0], m.DieValency[0], m.TableLength, m.OpenHeight, m.ClosedHeight, m.Tonnage, m.HasACBClassic, m.HasACBLaser, m.HasACBWireless, m.ControlType, m.BGSystem, m.ECell); break;
                                case CutMachine m: index = new CMCIndex(name, m.Name, m.NCName, m.NCExtension, "Cut", m.EPost, m.ControlType, m.SalesName, m.Table.Stroke.X, m.Table.Stroke.Y, m.Cut.LaserType, m.Cut.LaserHeads, m.Cut.MaxPower, m.EquipmentNumber); break;
                            }
                        }
                        if (index != null)
                        {
                            if (Permit.IsMCInstallable(id, index.EPost))
                            {
                                var data = new IniFile(FX.DataDir + "/Machine/" + name + "/options.ini", "Data");
                                var nm = data.GetS("Name", index.Name);
                                if (index is BMCIndex b) { var l = data.GetB("ACBLaser"); var c = data.GetB("ACBClassic"); var w = data.GetB("ACBWireless"); list.Add(b.WithOptions(name, nm, c, l, w)); }
                                else list.Add(index.WithId(name, nm));
                            }
                            BA.DeleteFile(root + "/manifest.ini");
                        }
                    }
                }
            }
            return list;
        }
    }
    public class BMCIndex : MCIndex
    {
        /// <summary>
        /// First punch and die valency of the machine, as captured when the index was built.
        /// </summary>
        public readonly EBValency PunchValency, DieValency;
        public readonly double TableLength, OpenHeight, ClosedHeight, Tonnage;
        public readonly bool ACBClassic, ACBLaser, ACBWireless;
        public readonly string ControlType;
        public readonly BendMachine.EBGSystem BGSystem;
        public readonly Sheaf.EBendCell Cell;

        public BMCIndex(string sid, string name, string ncname, string ncextension, string type, EPost post, EBValency punchValency, EBValency dieValency, double tableLength, double openHeight, double closedHeight, double tonnage, bool acbClassic, bool acbLaser, bool acbWireless, string controlType, BendMachine.EBGSystem bgSystem, Sheaf.EBendCell cell) : base(sid, name, ncname, ncextension, type, post)
        {
            PunchValency = punchValency;
            DieValency = dieValency;
            TableLength = tableLength;

            OpenHeight = openHeight;
            ClosedHeight = closedHeight;
            Tonnage = tonnage;
            ACBClassic = acbClassic;
            ACBLaser = acbLaser;
            ACBWireless = acbWireless;
            ControlType = controlType;
            BGSystem = bgSystem;
            Cell = cell;
        }

        /// <summary>
        /// Keeps this entry's current ACB flags while replacing id and name.
        /// </summary>
        public override MCIndex WithId(string newId, string name)
        {
            return WithOptions(newId, name, ACBClassic, ACBLaser, ACBWireless);
        }
        /// <summary>
        /// Copies every other field, so only id, name and the three ACB flags can differ from this
        /// entry.
        /// </summary>
        public MCIndex WithOptions(string newId, string name, bool acbClassic, bool acbLaser, bool acbWireless)
        {
            return new BMCIndex(newId, name, NCName, NCExtension, Type, EPost, PunchValency, DieValency, TableLength, OpenHeight, ClosedHeight, Tonnage, acbClassic, acbLaser, acbWireless, ControlType, BGSystem, Cell);
        }

        public override IEnumerable<(string, string)> DisplayInfo
        {
            get
            {
                var list = base.DisplayInfo.ToList();
                // Appends open height, table length and control type after the three base rows,
                // numbers formatted with ToS.
                list.AddRange(new (string, string)[3] { (7509.XL(), OpenHeight.ToS()), (7510.XL(), TableLength.ToS()), (7511.XL(), ControlType) });
                return list;
            }
        }
    }

    /// <summary>
    /// Adds no fields; WithId copies the base fields under the new id and name.
    /// </summary>
    public class FMCIndex : MCIndex
    {
        public FMCIndex(string sid, string name, string ncname, string ncextension, string type, EPost post) : base(sid, name, ncname, ncextension, type, post) { }
        public override MCIndex WithId(string idNew, string name)
        {
            return new FMCIndex(idNew, name, NCName, NCExtension, Type, EPost);
        }
    }

    public class CMCIndex : MCIndex
    {
        public readonly string ControlType;
        public readonly string SalesName;
        public readonly double WorkingRangeX;
        public readonly double WorkingRangeY;
        public readonly double LaserPower;
        public readonly string LaserType;
        /// <summary>
        /// Copies made by WithId share this same array, since the reference is passed on rather
        /// than cloned.
        /// </summary>
        public readonly int[] LaserHeads;
        public readonly string EquipmentNumber;

        public CMCIndex(string sid, string name, string ncname, string ncextension, string type, EPost post, string controlType, string salesName, double workingRangeX, double workingRangeY, string laserType, int[] laserHeads, double laserPower, string equipmentNumber) : base(sid, name, ncname, ncextension, type, post)
        {
            ControlType = controlType;
            SalesName = salesName;
            WorkingRangeX = workingRangeX;
            WorkingRangeY = workingRangeY;
            LaserType = laserType;
            LaserPower = laserPower;
            LaserHeads = laserHeads;
            EquipmentNumber = equipmentNumber;
        }

        public override MCIndex WithId(string idNew, string name)
        {
            // Copies every cut-specific field, so only id and name differ from this entry.
            return new CMCIndex(idNew, name, NCName, NCExtension, Type, EPost, ControlType, SalesName, WorkingRangeX, WorkingRangeY, LaserType, LaserHeads, LaserPower, EquipmentNumber);
        }

        public override IEnumerable<(string, string)> DisplayInfo
        {
            get
            {
                var list = base.DisplayInfo.ToList();
                // Appends sales name, control type, X and Y working range and laser power after
                // the three base rows.
                list.AddRange(new (string, string)[5] { (9501.XL(), SalesName), (7511.XL(), ControlType), (9502.XL(), WorkingRangeX.ToS()), (9503.XL(), WorkingRangeY.ToS()), (9504.XL(), LaserPower.ToS()) });
                return list;
            }
        }
    }
}
