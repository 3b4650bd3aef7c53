/*
 * Defines the catalog of robot-cell items (storage, furniture, dispensers, equipment and grippers)
 * and loads each one lazily by numeric id from "cellitem:" resources, with bit flags recording its
 * traits. GetImp reads an item's item.curl once and keeps it in a static index; AllIds reads the
 * id manifest, and AllItems runs every id through GetImp. ProtoMech loads each item's mechanism on
 * first use, colors it and freezes it, and thumbnails and colliders work on clones of it.
 * UpdateCups attaches suction-cup mechanisms to sockets named Cup1, Cup2 and so on. Gripper
 * enabled state and priority come from a CSV file that SavePriority writes and ApplyPriority reads
 * back.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;

namespace Flux {
    public class BCellItem {
        #region Types

        /// <summary>
        /// Each value is a separate bit, so values can be combined with OR. Get reports a match
        /// when any bit of the mask is set.
        /// </summary>
        [Flags]
        public enum EFlags {
            BM60          = 0x00_00_0001,
            BM150         = 0x00_00_0002,
            B23           = 0x00_00_0004,
            Basket        = 0x00_00_0008,
            PalletConveyor= 0x00_00_0010,
            Inclined      = 0x00_00_0020,
            Conveyor      = 0x00_00_0040,
            Handling      = 0x00_00_0080,
            StopaCart     = 0x00_00_0100,
            TBC7030       = 0x00_00_0200,
            Right         = 0x00_00_0400,
            JawAt0        = 0x00_00_0800,
            JawAt180      = 0x00_00_1000,
            UserImport    = 0x00_00_2000,
            RotateBy180   = 0x00_00_4000,
            RefPointPinned= 0x00_00_8000,
            DispInverted  = 0x00_01_0000,
            Legacy        = 0x00_02_0000,
            GripperTool   = 0x00_04_0000,
            Cell7000      = 0x00_08_0000,
            LoadMaster    = 0x00_10_0000,
            CanOpenClose  = 0x00_20_0000,
        }

        #endregion
        #region Members

        public int Id;
        public string Name;
        public EFlags Flags;
        public Size3 Size;
        public Point3 UIRefPoint;
        /// <summary>
        /// Filled on the first read of ProtoMech and then returned on every later read.
        /// </summary>
        protected Mechanism _protoMech;

        /// <summary>
        /// Filled once by AllItems and never rebuilt afterwards.
        /// </summary>
        static BCellItem[] _allItems = null;
        /// <summary>
        /// Filled once by AllIds from the manifest.
        /// </summary>
        static int[] sAllIds = null;
        /// <summary>
        /// Maps an id to the item GetImp loaded for it, so each item.curl is read only once. The
        /// shown code adds entries but never removes them.
        /// </summary>
        private static readonly Dictionary<int, BCellItem> sIndex = new();

        #endregion
        #region Properties

        /// <summary>
        /// Selects by the PalletConveyor flag bit, while PalletConveyorIDs selects by runtime type,
        /// so the two lists can differ.
        /// </summary>
        public static int[] OldPalletConveyorIDs => AllItems.Where(c => c.Flags.HasFlag(EFlags.PalletConveyor)).Select(x => x.Id).ToArray();

        /// <summary>
        /// Tests for any overlap, not for all bits. For example, a mask of PalletConveyor|Conveyor
        /// is true for an item that has only Conveyor.
        /// </summary>
        bool Get(EFlags mask) => (Flags & mask) != 0;
        public bool AlignRight => Get(EFlags.Right);
        public virtual IReadOnlyList<double> DefaultArgs => BA.NoDoubles;
        public virtual ImmutableArray<string> DefaultCupTypes => default;

        /// <summary>
        /// True when any one of the four flags is set, or when the item is a BEquipment or a
        /// BDispenser, whatever its flags.
        /// </summary>
        public bool IsImmovable => Get(BCellItem.EFlags.PalletConveyor | BCellItem.EFlags.Conveyor | BCellItem.EFlags.StopaCart | BCellItem.EFlags.TBC7030) || this is BEquipment || this is BDispenser;
        public bool IsUserImported => Get(EFlags.UserImport);
        public bool IsLegacy => Get(EFlags.Legacy);
        public bool IsLoadmaster => Get(EFlags.LoadMaster);

        #endregion
        #region Functions

        /// <summary>
        /// Builds a user-imported item from a 3D model file, with n as both its Id and its
        /// mechanism name suffix. The same meshes are used for display and for collision.
        /// </summary>
        protected static BCellItem LoadFromMesh(string file, int n, bool storage) {
            var model = FX.LoadModel(file);
            var meshes = model.EnumMeshes().Select(a => a.ToCMesh()).ToArray();
            var proto = new Mechanism {
                Meshes = meshes, CrashMeshes = meshes,
                Color = storage ? BCellTech.ClrPallet : BCellTech.ClrFurniture,
                IsFrozen = true, Name = storage ? $"BSTORAGE{n}" : $"BFURNITURE{n}",
            };

            if (storage) {
                // Some inferior 3D model formats carry access kinematics in an INI file
                var dat = new IniFile(Path.ChangeExtension(file, ".ini"), "Data");
                var floor = new Bound2(dat.GetD("Xmin"), dat.GetD("Ymin"), dat.GetD("Xmax"), dat.GetD("Ymax")); //this becomes the floor's Bound
                float floorz = dat.GetF("Z");
                float backwalltilt = dat.GetF("BackWallTilt");
                float floortilt = dat.GetF("FloorTilt");
				float frontwallheight = dat.GetF("FrontWallHeight");
                // The match is case-insensitive because of ToUpper. An unknown type adds no flag,
                // and STOPA also pins the reference point.
                BCellItem.EFlags eFlagType = dat.GetS("Type").ToUpper() switch { "CONVEYOR" => EFlags.Conveyor, "INCLINEDPALLET" => EFlags.Inclined, "BASKET" => EFlags.Basket, "STOPA" => EFlags.StopaCart | EFlags.RefPointPinned, _ => 0, };

                // Every imported storage gets BM60, BM150, Handling and UserImport, plus fixed
                // defaults of Payload 100 and StackHeight 500.
                return new BPallet(proto) {
                    Id = n, Flags = EFlags.BM60 | EFlags.BM150 | EFlags.Handling | EFlags.UserImport | eFlagType,
                    Name = Path.GetFileNameWithoutExtension(file),
                    Size = model.Bound.Size,
                    Floor = floor, FloorHeight = floorz, Payload = 100, StackHeight = 500, BackWallTilt = backwalltilt, FrontWallHeight = frontwallheight, FloorTilt = floortilt,
                };

            } else {
                return new BFurniture(proto) {
                    Id = n, Flags = EFlags.BM60 | EFlags.BM150 | EFlags.Handling | EFlags.UserImport,
                    Name = Path.GetFileNameWithoutExtension(file),
                    Size = model.Bound.Size,
                };
            }
        }
        /// <summary>
        /// Loads cellitem:{Id}/mechanism.curl on the first read and falls back to Mechanism.Dummy
        /// when that stream is null. It then colors every node and freezes the tree.
        /// </summary>
        public virtual Mechanism ProtoMech {
            get {
                if (_protoMech == null) {
                    var path = $"cellitem:{Id}";
                    using (var s = BA.OpenRead(path + "/mechanism.curl"))
                        _protoMech = s != null ? Mechanism.LoadFrom(s, path) : Mechanism.Dummy;

                    var clr = BCellTech.ClrPallet;
                    // Later assignments win, so a gripper or furniture item named TBC-7030 still
                    // gets its type color instead of gray.
                    if (Name == "TBC-7030") clr = Color32.Gray(0xB0);

                    if (this is BGripper) clr = BCellTech.ClrGripper;
                    if (this is BFurniture) clr = BCellTech.ClrFurniture;
                    foreach (var a in _protoMech.EnumTree) a.Color = clr;
                    _protoMech.IsFrozen = true;
                }
                return _protoMech;
            }
        }

        public override string ToString() => GetType().Name + ": " + Name;

        public bool RotateBy180 => Get(EFlags.RotateBy180);
        public bool RefPointPinned => Get(EFlags.RefPointPinned);

        /// <summary>
        /// Loads the item and caches it under its id. After loading, storage items get a floor
        /// height override: 0 for stopa carts and conveyor pallets, 144 for id 2004. Every other
        /// item keeps the value it was loaded with.
        /// </summary>
        public static BCellItem GetImp(int id) {
            if (!sIndex.TryGetValue(id, out var result)) // Loaded prototype not available? Do that now
                using (var s = BA.OpenRead($"cellitem:{id}/item.curl")) {
                    sIndex[id] = result = (BCellItem)AuCurl.Load(s);
                    if (result is BStorage resultAsStorage) {
                        if (result.Flags.HasFlag(EFlags.StopaCart) || result is BPallet { IsConveyor: true })
                            resultAsStorage.FloorHeightNC = 0;
                        else if (result.Id == 2004)
                            resultAsStorage.FloorHeightNC = 144;
                    }
                }
            return result;
        }

        /// <summary>Offered as component default with Cell.New()</summary>
        public static IEnumerable<BCellItem> GetPlaceable(BCellTech cell) {
            // A HashSet, so an item that appears in more than one source is listed once.
            HashSet<BCellItem> items = new();
            items.AddRange(BFurniture.All); items.AddRange(BStorage.All); items.Add(BLightBox.Get()); items.AddRange(BEquipment.All);
            // Keeps items that share at least one flag bit with the cell's CIFlags and are not
            // legacy.
            items = items.Where(a => (a.Flags & cell.CIFlags) != 0 && !a.IsLegacy).ToHashSet();

            // Items already used in the cell are added after the filter, so they stay on offer
            // even when they are legacy or do not match the cell's flags.
            foreach (var cc in cell.Components)
                if (cc.Item is BFurniture or BEquipment or BStorage or BLightBox) items.Add(cc.Item);
            return items.OrderBy(a => a.Name);
        }


        /// <summary>x, y: Bitmap size; vp: Viewpoint; bgrd: Color32 for background</summary>
        /// <param name="comp"> Only to take Cups to grippers</param>
        public Figure RenderThumbnail(int cx, int cy, Viewpoint vp, Color32 bgrd, BCComponent comp = null) {
            // Works on a clone, so cups, args and colors never change the cached prototype.
            var mech = ProtoMech.Clone();

            // Cup grippers other than profile grips get their cups from the component owner's
            // pickup config, or from the default config when there is no component.
            if (this is BCupGrip bcg and not BProfileGrip) {
                BGripConfig config = comp?.Owner.Pickup.GripConfig ?? bcg.DefaultConfig;
                BCupGrip.UpdateCups(null, mech, config, -1);
                if (this is BFlexiGripper fg && comp != null) fg.ApplyArgs(mech, comp.Args);
            }
            // Color32 by cup type not on meshes but on Mechanisms
            mech.EnumTree.ForEach(a => a.Color = a.Name.StartsWith("CUP:") ? Color32.Green : Color32.White);

            var scene = new Scene(MechanismVM.Make(mech), mech.Bound) { BgrdColor = bgrd, Viewpoint = vp };
            return Lux.RenderToFigure(scene, new NPoint2(cx, cy), true);
        }

        /// <summary>
        /// Built on the first read. NonNull drops any id whose load gave null.
        /// </summary>
        public static IEnumerable<BCellItem> AllItems => _allItems ??= AllIds.Select(GetImp).NonNull().ToArray();
        public static int[] PalletConveyorIDs => AllItems.Where(c => c is BPalletConveyor).Select(x => x.Id).ToArray();
        public static int[] ConveyorIDs => AllItems.Where(c => c.Flags.HasFlag(EFlags.Conveyor)).Select(x => x.Id).ToArray();
        /// <summary>
        /// A fixed list of ids, not read from the catalog.
        /// </summary>
        public static int[] DispencerIDs => new[] { 2501, 2502, 2503, 2504 };
        public static int[] GripperStationIDs => new[] { 8001, 8002 };
        public static int[] StopaIDs => AllItems.Where(c => c.Flags.HasFlag(EFlags.StopaCart)).Select(x => x.Id).ToArray();

        /// <summary>
        /// Removes the existing "CUP:" nodes first, using ToList so the tree is not changed while
        /// it is being enumerated. It then clones one suction cup for each entry in comp.CupTypes.
        /// </summary>
        public static void UpdateCups(CellComponent comp, Mechanism root) {
            foreach (var cup in root.EnumTree.Where(a => a.Name.StartsWith("CUP:")).ToList())
                cup.Parent.RemoveChild(cup);

            for (int i = 0; i < comp.CupTypes.Length; i++) {
                var mech = BSuctionCup.Get(comp.CupTypes[i]).ProtoMech.Clone(root);
                mech.Name = "CUP:" + comp.CupTypes[i];
                // Cup i goes to socket i+1. For example, three cup types connect to Cup1, Cup2 and
                // Cup3.
                mech.ConnectTo = $"Cup{i + 1}";

                mech.Color = comp.Item switch {
					BRegripStn => BCellTech.ClrRegripStn,
					BDispenser => BCellTech.ClrDispenser,
					_ => mech.Color,
                };
				// Takes the first node that has a matching socket. If no node has one, that cup is
				// not attached.
				Mechanism vertex = root.EnumTree.FirstOrDefault(a => a.Sockets != null && a.Sockets.ContainsKey(mech.ConnectTo));
                if (vertex != null) {
					// For a dispenser, the socket node's joint is set to 180 before the cup is
					// added.
					if (comp.Item is BDispenser)
						vertex.JValue = 180;
					vertex.AddChild(mech);
                    // Raises the ConnectTo property notification on the node that received the
                    // cup.
                    vertex.PFire(EProp.ConnectTo);
				}
            }
            // Regrip station args are applied after all cups are attached.
            if (comp.Item is BRegripStn btn)
                btn.ApplyArgs(root, comp.Args);
        }

        /// <summary>
        /// Each manifest line gives its id from the first comma-separated field.
        /// </summary>
        protected static IEnumerable<int> AllIds {
            get {
                if (sAllIds == null)
                    using (var s = BA.OpenRead("cellitem:manifest.txt"))
                        sAllIds = MiscExtensions1.ReadAllLines(s).Select(a => a.SplitCSV(',')[0].ToInt()).ToArray();
                return sAllIds;
            }
        }

        #endregion
    }



    // ===========================================================================================


    public class BDispenser : BStorage {
        public Point2[] Pins;
        public DRange ArmYRange;
        public float Lift;
        private Mechanism _proto;
        public ECorner Corner = ECorner.LeftBackTop;
        public Bound2 PartBin = Bound2.Zero;
        public override IReadOnlyList<double> DefaultArgs => sDefaultArgs;
        public bool Inverted => (Flags & BCellItem.EFlags.DispInverted) != 0;

        /// <summary>
        /// First throws when no dispenser has that name.
        /// </summary>
        public static BDispenser Get(string name) => BStorage.All.OfType<BDispenser>().First(a => a.Name == name);
        public override ImmutableArray<string> DefaultCupTypes => sDefaultCupTypes;

        /// <summary>
        /// Nine values in MechNames order: the platform and four arm rotations at 0, then the four
        /// arm slides at 100.
        /// </summary>
        private static readonly double[] sDefaultArgs = new double[] { 0, 0, 0, 0, 0,
            100, 100, 100, 100 };
        /// <summary>
        /// Four cups, all of type FSGA16.
        /// </summary>
        private static readonly ImmutableArray<string> sDefaultCupTypes = BA.MakeArray("FSGA16", 4).ToIArray();

        public static readonly string[] MechNames = new string[] {
            "Platform", "Arm1Rot", "Arm2Rot", "Arm3Rot", "Arm4Rot",
            "Arm1Slide", "Arm2Slide", "Arm3Slide", "Arm4Slide" };
        
        /// <summary>
        /// Sets joints by name only when at least nine args are given. A shorter list is ignored
        /// completely.
        /// </summary>
        static void ApplyArgs(Mechanism root, IReadOnlyList<double> args) {
            if (args.Count >= MechNames.Length)
                for (int i = 0; i < MechNames.Length; i++)
                    root.FindChild(MechNames[i]).JValue = args[i];
        }

        /// <summary>Returns two colliders per Dispenser: platform with pillar, and platform with its arms</summary>
        public IEnumerable<Collider> GetCollider(BCComponent comp) {
            // The clone is cached and reused. Each call changes its joints through ApplyArgs.
            if (_proto == null) _proto = ProtoMech.Clone();
            var cb = new CMesh.Builder();
            // Standalone: Platform + Pillar
            cb.AddMeshFlat(_proto.CrashMeshes, comp.Xfm);
            cb.AddMeshFlat(_proto.FindChild("Pillar").CrashMeshes, comp.Xfm);
            var c1 = new Collider(cb.Build());

            cb = new();
            // Works on a copy, so setting the first arg to zero leaves comp.Args unchanged.
            var args = comp.Args.ToArray(); //to modify it
            args[0] = 0;
            ApplyArgs(_proto, args);

            cb.AddMeshFlat(_proto.FindChild("Platform").CrashMeshes, comp.Xfm);
            // Each slide arm is placed by its own transform combined with the component transform,
            // so the arm meshes follow the current slide values.
            for (int i = 1; i <= 4; i++) {
                var arm = _proto.FindChild($"Arm{i}Slide");
                var arm_xfm = arm.Xfm * comp.Xfm;
                cb.AddMeshFlat(arm.CrashMeshes, arm_xfm);
            }
            var c2 = new Collider(cb.Build());
            return new[] { c1, c2 };
        }

    }


    // ===========================================================================================


    public class BEquipment : BCellItem {
        static BEquipment[] _all;
        /// <summary>
        /// Takes ids in the 4001 to 4499 range and keeps only those that load as BEquipment.
        /// </summary>
        public static IEnumerable<BEquipment> All => _all ??= BCellItem.AllIds.Where(a => a.Between(4001, 4499)).Select(BCellItem.GetImp).OfType<BEquipment>().ToArray();
        /// <summary>
        /// Matches names ignoring case and returns null when nothing matches.
        /// </summary>
        public static BEquipment Get(string name) => All.FirstOrDefault(a => a.Name.EqualsIC(name));
    }


    // ===========================================================================================


    public abstract class BGripper : BCellItem {
        public bool IsEnabled;
        private bool _isStandard;
        /// <summary>
        /// Replaced by ApplyPriority when the priority CSV has an entry for this gripper.
        /// </summary>
        private int mPriority = 3; // Will be overwritten from config
        public float Weight;
        protected Polyhedron _convexHull;

        /// <summary>
        /// Filled from the priority CSV by ApplyPriority. SavePriority sets it to null so the next
        /// read loads the file again.
        /// </summary>
        protected static Dictionary<string, (bool isEnabled, int priority)> sPriority;

        /// <summary>
        /// Returns cup grippers (all of them, or only the visible ones), then every jaw gripper,
        /// then the single profile gripper.
        /// </summary>
        public static List<BGripper> GetAll(bool includeHidden = false)
        {
            List<BGripper> grippers = [];
            grippers.AddRange(includeHidden ? BCupGrip.All : BCupGrip.Visible);
            grippers.AddRange(BJawGrip.All);
            grippers.Add(BProfileGrip.It);
            return grippers;
        }

        /// <summary>Retrieves keys and values for Gripper properties based on the type of gripper.</summary>
        public (string[] keys, string[] values) Describe() {
            // Row labels come from a split text list. AddRow skips any row whose index is past the
            // end of that list, so a shorter list drops trailing rows instead of throwing.
            var words = 4466.XLSplit();
            List<string> keys = new(), values = new();
            AddRow(0, Name);
            // The payload is computed with no gripper config and shown with one decimal place.
            AddRow(1, GetPayload(FX.Settings.Bend.Cell,null).ToS(1) + " kg");
            // Shows BM150 when that flag is set, otherwise BM60.
            AddRow(2, (Flags & EFlags.BM150) != 0 ? "BM150" : "BM60");

            if (this is BCupGrip cup) {
                AddRow(3, $"{cup.FPSize.X} x {cup.FPSize.Y} mm");
                AddRow(4, $"{cup.CupType[0]} x {cup.NCups}");
            }
            if (this is BJawGrip jaw) {
                AddRow(5, $"{jaw.Width} x {jaw.Height} x {jaw.Length} mm");
            }
            if (Flags.HasFlag(EFlags.GripperTool))
                AddRow(6, 130.XL());

            return (keys.ToArray(), values.ToArray());

            void AddRow(int key, object value) {
                if (key >= words.Length) return;
                keys.Add(words[key]);
                values.Add(value.ToString());
            }
        }

        //=== STATIC
        public static string CleanupName(string name)
        {
            // Remove unwanted substrings
            name = FX.SanitizeFilename(name);
            name = name.Replace("_BM60", "").Replace("SAB", "").Replace("SAXM", "");
            // For example, "GREIFER_BM150_0100X0200_" becomes "GREIFER-BM150-0100X0200-" here,
            // then "--0100X0200-" after the BM150 and GREIFER removals, and after trimming,
            // changing X to x and removing the leading zero it ends as "100x200".
            name = name.Replace(" ", "").Replace("_", "-").Replace("SAF", "");
            name = name.Replace("BM150_", "").Replace("BM150", "");
            name = name.Replace("GREIFER_", "").Replace("GREIFER", "");

            // Remove trailing underscores or hyphens
            while (name.EndsWith("_") || name.EndsWith("-")) name = name[..^1];

            // Remove leading underscores or hyphens
            while (name.StartsWith("_") || name.StartsWith("-")) name = name[1..];

            // replace X with x
            name = name.Replace("X", "x");

            // Remove leading zero
            if (name.StartsWith("0")) name = name[1..];
            // Only the first leading zero is removed, and each "x00" becomes "x0".
            if (name.Contains("x0")) name = name.Replace("x0", "x");
            return name;
        }
        public static void SavePriority() { 
            // Writes a header, then one line per gripper including hidden ones, with the name in
            // quotes and the bool written by interpolation.
            var sb = new StringBuilder();
            sb.AppendLine("Name,Enabled,Priority");
            foreach (var item in GetAll(true))
                sb.AppendLine($"\"{item.Name}\",{item.IsEnabled},{item.Priority}");

            // In diagnostic mode the file is not written and the cache is kept.
            if (!FX.Diagnostic) {
                using (var s = BA.OpenWrite("bgrip:priority.csv"))
                using (var file = new StreamWriter(s)) 
                    file.Write(sb.ToString());

                sPriority = null;
                Hub.ConfigChanged();
            }
        }
        protected static void ApplyPriority(BGripper g)
        {
            // When the file is missing, the method returns without caching anything. The gripper
            // keeps its defaults, and the file is tried again on the next call.
            if (sPriority == null)
            {
                using (var s = BA.OpenRead("bgrip:priority.csv"))
                {
                    if (s == null) return;
                    sPriority = new Dictionary<string, (bool isEnabled, int priority)>(StringComparer.OrdinalIgnoreCase);
                    // Skips the header. Only lines with exactly three fields are used, and names
                    // are matched ignoring case.
                    foreach (var line in s.ReadAllLines().Skip(1))
                    {
                        var temp = line.SplitCSV(',');
                        if (temp.Length == 3)
                            sPriority[temp[0]] = (temp[1].EqualsIC("TRUE"), temp[2].ToInt());
                    }
                }
            }
            if (sPriority.TryGetValue(g.Name, out var p)) { g.IsEnabled = p.isEnabled; g.Priority = p.priority; }
        }

        //===
        public virtual Polyhedron ConvexHull => _convexHull ??= new ConvexHullMaker(ProtoMech.Collider.Verts).Process();
        protected bool IsStandard { get => _isStandard; set => _isStandard = value; }
        public int Priority { get => mPriority; set => mPriority = value; }
        public abstract Matrix3 WristToTip(BCComponent comp, IReadOnlyList<double> args);
        public abstract float GetPayload(BendCellSettings settings, BGripConfig cfg = null);
        public abstract IEnumerable<Collider> GetCollider(IReadOnlyList<double> args, BGripConfig config);
        public abstract MassProps GetMassProps(IReadOnlyList<double> args);

	}
}
