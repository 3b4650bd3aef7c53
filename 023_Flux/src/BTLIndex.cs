/*
 * Keeps a lightweight index of bend-tool libraries. Available parses a packaged CSV manifest,
 * while Installed scans the BendTools data folder and caches the result in a static list.
 * Installed avoids loading every library on each read by keeping a summary in manifest.ini, and
 * rebuilds that summary only when the hash of the comma-joined folder names differs or the stored
 * version is not 3. The cache is dropped when the folder timestamp moves or Flush is called.
 * Equality and hashing use only Id, so two entries for the same library compare equal whatever
 * their other fields hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Flux
{
    public class BTLIndex
    {
        public readonly int Id;
        public readonly string Name;
        /// <summary>
        /// A count of tools, not the tools themselves; the diagnostic path and Available's callers
        /// may see 0 here.
        /// </summary>
        public readonly int Tools;
        public readonly EBValency[] Valency;
        public int Version;

        /// <summary>
        /// Shared cache behind Installed; null means the next read rebuilds it.
        /// </summary>
        static List<BTLIndex> sInstalled;
        /// <summary>
        /// Last seen timestamp of the BendTools folder, advanced by BA.UpdateDirTS through the ref
        /// argument.
        /// </summary>
        static DateTime sTimestamp;

        public BTLIndex(int id, string name, int tools, string valencies, int version)
        {
            Id = id;
            Name = name;
            Tools = tools;
            var list = new List<EBValency>();
            // Tokens that fail Enum.TryParse are skipped, so "" yields an empty Valency array and
            // "X||Y" keeps only whichever of X and Y parse.
            var s1 = valencies.Split('|');
            foreach (var s in s1)
            {
                if (Enum.TryParse(s, out EBValency v)) { list.Add(v); }
            }
            Valency = list.ToArray();
            Version = version;
        }
        public override string ToString()
        {
            return $"{Id}. {Name}";
        }
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            return obj is BTLIndex s && s.Id == Id;
        }

        /// <summary>
        /// Clears the cache and notifies bend machines; delManifest also deletes manifest.ini, so the next read rescans
        /// the folders' markers even when the folder names (the manifest's hash) are unchanged.
        /// </summary>
        public static void Flush(bool delManifest = true)
        {
            sInstalled = null;
            if (delManifest) BA.DeleteFile(FX.DataDir + "/BendTools/manifest.ini");
            BendMachine.BendToolsChanged();
        }

        public static IList<BTLIndex> Available {
            get {
                var all = new List<BTLIndex>();
                // Only rows with exactly four fields count, read as Id, Name, tool count and
                // Version; no valencies come from this manifest.
                var list = BA.OpenRead("btool:manifest.txt").ReadAllLines();
                foreach (var item in list)
                {
                    var a = item.SplitCSV(',');
                    if (a.Length == 4)
                    {
                        var it = new BTLIndex(a[0].ToInt(), a[1], a[2].ToInt(), "", a[3].ToInt());
                        all.Add(it);
                    }
                }
                return all;
            }
        }

        public static IList<BTLIndex> Installed {
            get {
                // A changed folder timestamp forces a rebuild even if the cache was filled moments
                // ago.
                if (BA.UpdateDirTS(FX.DataDir + "/BendTools", ref sTimestamp)) { sInstalled = null; }
                if (sInstalled == null)
                {
                    if (FX.Diagnostic)
                    {
                        // Diagnostic mode loads every library and bypasses manifest.ini, leaving
                        // tool count, valencies and version at zero or empty.
                        sInstalled = BToolLibrary.LoadAllLibraries().Select(a => new BTLIndex(a.Id, a.Name, 0, "", 0)).ToList();
                        return sInstalled;
                    }
                    var root = FX.DataDir + "/BendTools";
                    Directory.CreateDirectory(root);
                    var folders = Directory.GetDirectories(root);
                    // Hash input is the folder names in GetDirectories order, e.g. folders 12 and
                    // 7 give "12,7"; adding or renaming a folder changes it.
                    var s = string.Join(",", folders.Select(Path.GetFileName));
                    var data = new IniFile(FX.DataDir + "/BendTools/manifest.ini", "Header");
                    var crc0 = data.GetN("Hash");
                    var crc1 = s.GetHashCode();
                    var ver0 = data.GetN("Version");
                    // A mismatch in either the stored hash or the format version 3 triggers a full
                    // rescan of the folders.
                    if (crc0 != crc1 || ver0 != 3)
                    {
                        var list = new List<BToolLibrary>();
                        foreach (var folder in folders)
                        {
                            // Only numerically named folders with a marker.bin or bendtools.curl
                            // are loaded.
                            if (int.TryParse(Path.GetFileName(folder), out int id))
                            {
                                if (File.Exists(folder + "/marker.bin") || File.Exists(folder + "/bendtools.curl"))
                                {
                                    list.AddNonNull(BToolLibrary.Get(id, false));
                                }
                            }
                        }

                        data.Set("Hash", crc1).Set("Version", 3);
                        data.Set("Count", list.Count);
                        for (int i = 0; i < list.Count; i++)
                        {
                            var item = list[i];
                            // The indexer switches the current section, so the Set calls that
                            // follow write into Lib1, Lib2 and so on, numbered from 1.
                            data[$"Lib{i + 1}"].Set("Id", item.Id);
                            data.Set("Name", item.Name).Set("Count", item.Tools.Count);
                            var vals = new HashSet<EBValency>();
                            foreach (var tool in item.Tools)
                            {
                                // Punch valencies are left out and the set stores each remaining
                                // top or bottom valency once, joined with '|' for the constructor
                                // to split again.
                                if (tool.TopValency != EBValency.Punch) { vals.Add(tool.TopValency); }
                                if (tool.BottomValency != EBValency.Punch) { vals.Add(tool.BottomValency); }
                            }
                            data.Set("Valency", string.Join("|", vals)).Set("Version", item.Version);
                        }
                        // Returns to Header so that Count below reads the library count, not the
                        // last Lib section's tool count.
                        data.Section = "Header";
                    }
                    var count = data.GetN("Count");
                    sInstalled = new List<BTLIndex>();
                    for (int i = 1; i <= count; i++)
                    {
                        // Selecting Lib{i} here also makes the following GetS and GetN calls read
                        // from that section.
                        var id = data[$"Lib{i}"].GetN("Id");
                        var idx = new BTLIndex(id, data.GetS("Name"), data.GetN("Count"), data.GetS("Valency"), data.GetN("Version"));
                        sInstalled.Add(idx);
                    }
                    sInstalled = sInstalled.OrderBy(a => a.Id).ToList();
                    // After sorting, an entry with Id 0 is moved to the end, e.g. 0, 3, 5 becomes
                    // 3, 5, 0.
                    if (sInstalled.Count > 0 && sInstalled[0].Id == 0)
                    {
                        var dummy = sInstalled[0];
                        sInstalled.RemoveAt(0);
                        sInstalled.Add(dummy);
                    }
                }
                return sInstalled;
            }
        }
    }
}
