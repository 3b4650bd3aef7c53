/*
 * Provides storage racks and pallets, merging built-in cell items with ids 2000 to 2999 and user
 * mesh files from BFurniture.UserDir into one cached list. The list is rebuilt when the user
 * directory's timestamp changes, when Flush is called, or after DeleteFromLib removes an entry.
 * Each rack's FAB container name is read from and written to an ini mapping keyed by the rack
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;

namespace Flux
{
    /// <summary>
    /// A custom storage rack or pallet, stored as a mech file in BUser
    /// </summary>
    public class BStorage : BCellItem
    {
        public Bound2 Floor;

        public float FloorHeight;

        private float? mFloorHeightNC;

        public float FloorHeightNC
        {
            // Falls back to FloorHeight until a value is assigned.
            get => mFloorHeightNC ?? FloorHeight;
            set => mFloorHeightNC = value;
        }

        private string? _FABContainer;
        /// <summary>
        /// FAB Container name, stored in System/fabcontainer.ini
        /// </summary>
        public string? FABContainer
        {
            get => FX.Cached(ref _FABContainer, () => _mapping.GetS(Name));
            set
            {
                // The ini is written only when BA.Set reports a change to the cached value.
                if (BA.Set(ref _FABContainer, value))
                    _mapping.Set(Name, value!);
            }
        }

        public static string FABContainerIni
            => FX.DataDir + @"/System/fabcontainer.ini";

        /// <summary>
        /// Builds a new IniFile over the "Mapping" section on every access.
        /// </summary>
        private IniFile _mapping => new(FABContainerIni, "Mapping");

        /// <summary>
        /// Deletes the mesh, mesh2 and ini files from the user directory, marks each deleted file
        /// in FBoost, drops this rack from the cache and raises ConfigChanged.
        /// </summary>
        public void DeleteFromLib()
        {
            foreach (string extn in new[] { "mesh", "mesh2", "ini" })
                if (BA.DeleteFile($"{BFurniture.UserDir}/{Name}.{extn}"))
                    FBoost.SetDeleted($"CellComponents/{Name}.{extn}", true);
            _all = _all.Except(this).ToArray();
            Hub.ConfigChanged.Invoke();
        }

        public static void Flush() => _all = null;

        private static DateTime sTimestamp;

        private static BStorage[]? _all;

        public static IEnumerable<BStorage> All
        {
            get
            {
                // A changed directory timestamp discards the cache so the list below is rebuilt.
                if (BA.UpdateDirTS(BFurniture.UserDir, ref sTimestamp))
                    _all = null;
                if (_all == null)
                {
                    List<BStorage> all = BCellItem.AllIds.Where(a => a.Between(2000, 2999))
                        .Select(BCellItem.GetImp).OfType<BStorage>().ToList();
                    if (Directory.Exists(BFurniture.UserDir))
                    {
                        // User racks need a matching .ini file and get ids from 10501 upward in
                        // enumeration order, so an id depends on which files exist.
                        int i = 10500;
                        foreach (var f in Directory.EnumerateFiles(
                            BFurniture.UserDir, "*.mesh"))
                        {
                            var ini = Path.ChangeExtension(f, ".ini");
                            if (ini.IsFile())
                                if (BCellItem.LoadFromMesh(f, ++i, true) is BStorage reseat)
                                    all.Add(reseat);
                        }
                    }
                    _all = all.ToArray();
                }
                return _all;
            }
        }
    }
}
