/*
 * Builds and caches the furniture list from built-in items with ids 8001 to 8499 plus mesh files
 * found in the user component directory. The list is rebuilt whenever that directory's timestamp
 * changes. Import copies or converts a model into that directory and copies its ini for storage
 * types. It then clears the caches and returns the matching item. DeleteFromLib removes the item's
 * files and drops it from the cache. Both raise the config-changed event.
 */
using System.Collections.Immutable;
using System.Collections.Concurrent;
#nullable enable

namespace Flux
{
    /// <summary> Misc equipment that is not bend related but rendered in 3D. </summary>
    public class BFurniture : BCellItem
    {
        static BFurniture[]? _all;
        static DateTime sTimestamp;

        public static IEnumerable<BFurniture> All
        {
            get
            {
                // When UpdateDirTS returns true for the user directory, the cached list is
                // discarded and rebuilt below.
                if (BA.UpdateDirTS(UserDir, ref sTimestamp))
                    _all = null;
                if (_all == null)
                {
                    var builtin = AllIds.Where(a => a.Between(8001, 8499))
                        .Select(GetImp)
                        .OfType<BFurniture>()
                        .ToList();
                    if (Directory.Exists(UserDir))
                    {
                        // User meshes are numbered from 9501 upward in enumeration order because
                        // seqno is pre-incremented. For example, the third file found gets 9503.
                        var seqno = 9500;
                        foreach (var file in Directory.EnumerateFiles(UserDir, "*.mesh"))
                        {
                            // A mesh with a matching .ini beside it is not loaded here as
                            // furniture.
                            if (!Path.ChangeExtension(file, ".ini").IsFile())
                                if (LoadFromMesh(file, ++seqno, false) is BFurniture furn)
                                    builtin.Add(furn);
                        }
                    }
                    _all = builtin.ToArray();
                }
                return _all;
            }
        }

        static public string UserDir => FX.DataDir + "/CellComponents";

        [Used]
        private BFurniture() { }

        // Ctor
        public BFurniture(Mechanism mech)
        {
            _protoMech = mech;
        }

        public static BFurniture? Get(string name) =>
            All.FirstOrDefault(a => a.Name.EqualsIC(name));

        public void DeleteFromLib()
        {
            foreach (var ext in new[] { "mesh", "mesh2", "ini" })
            {
                if (BA.DeleteFile(UserDir + "/" + Name + "." + ext))
                    FBoost.SetDeleted("CellComponents/" + Name + "." + ext, true);
            }

            // Removes only this item from the cached list, which must already have been built by
            // reading All.
            _all = _all!.Except(this).ToArray();
            Hub.ConfigChanged.Invoke();
        }

        public static BCellItem? Import(string file)
        {
            var ext = Path.GetExtension(file);
            var _name = Path.GetFileNameWithoutExtension(file);
            Directory.CreateDirectory(UserDir);
            string ourfile;

            // MESH or MESH2: Copy
            if (ext.EqualsIC(".mesh") || ext.EqualsIC(".mesh2"))
            {
                ourfile = UserDir + "/" + _name + ext;
                File.Copy(file, ourfile, true);
            }
            else
            {
                // OBJ, DMF, STEP etc. Convert to mesh and save.
                var mopt = FX.MakeIOKeys;
                mopt["LOD"] = "ExtraLow";
                var model = FX.LoadModel(file, mopt);
                // Lifts the model so its lowest point sits at Z = 0. For example, a ZMin of -12
                // gives a translation of +12.
                var fx = Matrix3.Translation(0, 0, -model.Bound.ZMin);
                model.Entities.ForEach(a => a.Xform(fx));
                ourfile = UserDir + "/" + _name + ".mesh";
                MeshWriter.Save(model, ourfile, _name);
            }

            // INI
            var src = Path.ChangeExtension(file, ".ini");
            var ini = new IniFile(src, "Data");
            // Only these storage types have their ini copied beside the mesh. Any other Type value
            // leaves it behind.
            bool inidata = ini.GetS("Type").ToUpper() switch
            {
                "PALLET" or "CONVEYOR" or "INCLINEDPALLET" or "BASKET" or "STOPA" => true,
                _ => false
            };
            if (inidata)
                File.Copy(src, UserDir + "/" + _name + ".ini", true);
            // Clearing both caches makes the lookups below reload, so the imported item is found
            // whether it loaded as furniture or as storage.
            _all = null;
            BStorage.Flush();
            FBoost.SetDeleted("CellComponents/" + Path.GetFileName(ourfile), false);
            Hub.ConfigChanged.Invoke();
            // Matches on the file name without extension, trying furniture first, then storage. It
            // returns null if neither list has it.
            return (BCellItem)All.FirstOrDefault(a => a.Name.EqualsIC(_name)) ??
                BStorage.All.FirstOrDefault(a => a.Name.EqualsIC(_name));
        }
    }
}
