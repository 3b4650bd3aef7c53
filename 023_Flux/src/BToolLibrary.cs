/*
 * Loads bend tool libraries by numeric id from "btool:{id}/bendtools.curl" and caches them,
 * including failed loads as null, in the static sAll map. Tools in "updated.curl" replace matching
 * entries. Get loads under a lock and calls PrepareForUse, while Install and Unload change markers
 * and drop cache entries together with the static tool lookups and dependent caches. FindTool by
 * Guid or by name checks its cache, then searches the loaded libraries, and after a miss loads
 * every library once and tries again. Each library's Inventory is read lazily or built as a test
 * inventory, and assigning it saves it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Flux;

public class BToolLibrary {
	public static readonly string[] LocalFiles = ["inventory.curl", "marker.bin", "updated.curl", "bendtools.curl"];
	
	public int Id;
	public string Name;
	public int Version;
	
	
	BToolList _inventory;
	public BToolList Inventory
	{
		// A missing or unrecognized file gives a test inventory with multiple 1 for library 0 and
		// 2 for the others; a warning is shown only for nonzero ids outside developer mode.
		get
		{
			if (_inventory == null)
			{
				var fullname = $"btool:{Id}/inventory.curl";
				using (var s = BA.OpenRead(fullname))
					switch (AuCurl.Load(s))
					{
						case BToolList btl: _inventory = btl; break;
						case BToolInventory inv: _inventory = inv.ToToolList(); break;
						// normal, it's not required to exist
					}
				if (_inventory == null)
				{
					if (Id != 0 && !BA.DeveloperMC)
						FX.Out(EOut.Warning, 1167, Name);
					_inventory = MakeTestInventory(Id == 0 ? 1 : 2);
				}
				_inventory.IsAllTools = true; // flag!
			}
			return _inventory;
		}
		// Assigning null only clears the cache, so the next read reloads the inventory; any other
		// value clears the deleted flag, is saved unless in diagnostic mode, and raises
		// ConfigChanged.
		set {
			_inventory = value;
			if (value == null)
				return;
			FBoost.SetDeleted($"BendTools/{Id}/inventory.curl", false);
			value.IsTestInventory = false;
			if (!FX.Diagnostic)
				_inventory.SaveTo($"btool:{Id}/inventory.curl");
			Hub.ConfigChanged.Invoke();
		}
	}

	public readonly List<BTool> Tools = [];
	public readonly List<BSensorDisk> SensorDisks = [];
	public readonly List<BSensorPair> SensorPairs = [];

	static double sMaxCoinRadius;
	public static double MaxCoiningRadius
	{
		// Takes the largest radius among coining punches in all libraries and uses 0.1 when there
		// is none, so a cached 0 always means "recompute". Get resets it whenever a library is
		// loaded.
		get
		{
			LoadAllLibraries();
			if (sMaxCoinRadius == 0)
			{
				var max = sAll.Values.NonNull().SelectMany(a => a.Tools).OfType<BPunch>().Where(a => a.IsCoining).MaxOrDefault(a => a.Radius);
				sMaxCoinRadius = max == 0 ? 0.1 : max;
			}
			return sMaxCoinRadius;
		}
	}
	/// <summary>
	/// Returns the first pair in list order whose range names the punch, ignoring case, with
	/// thickness strictly inside the bounds widened by 0.01. For a range of 1 to 3, 3.005 matches
	/// but 3.01 does not.
	/// </summary>
	public BSensorPair GetSensorPair(BPunch punch, double thickness)
	{
		foreach (var a in SensorPairs)
			foreach (var b in a.Ranges)
				if (b.Punch.EqualsIC(punch.Name))
					if (thickness > b.Thickness.Min - 0.01 && thickness < b.Thickness.Max + 0.01)
						return a;
		return null;
	}
	/// <summary>
	/// Only library 0 can lose tools. Assigning Inventory back makes the setter save it; afterwards
	/// the library file is saved and library 0 is unloaded, so the next Get reloads it. Any
	/// exception yields false.
	/// </summary>
	public bool DeleteTool(BTool tool)
	{
		if (Id != 0 || !Tools.Contains(tool))
			return false;
		try
		{
			var inv = Inventory;
			if (!inv.IsTestInventory)
			{
				inv.Remove(tool);
				Inventory = inv;
			}
			Tools.Remove(tool);
			if (!FX.Diagnostic)
				using (var f = BA.OpenWrite("btool:0/bendtools.curl"))
					AuCurl.Save(this, f);
			Unload(0);
			return true;
		}
		catch { return false; }
	}
	
	HashSet<BTool> _toolsHash;
	public bool Contains(BTool tool)
	{
		// The set is built once from Tools, so later changes to Tools are not seen here.
		_toolsHash ??= Tools.ToHashSet();
		return _toolsHash.Contains(tool);
	}
	static Dictionary<Guid, BTool> sAllTools = [];
	public static BTool FindTool(Guid id)
	{
		// The second pass runs only after LoadAllLibraries has filled sAll.
		for (int i = 0; i < 2; i++)
		{
			// Linear search once to build the static map
			if (sAllTools.TryGetValue(id, out var b))
				return b;
			foreach (var lib in sAll.Values.NonNull())
			{
				b = lib.Tools.FirstOrDefault(a => a.Guid == id);
				if (b != null)
				{
					sAllTools[id] = b;
					return b;
				}
			}

			if (sGuidMap == null)
			{
				// The map is read once from "wad:Misc/guidmap.txt", with lines of the form
				// "old~new"; a mapped id is resolved by a recursive lookup.
				sGuidMap = new();
				foreach (var line in BA.OpenRead("wad:Misc/guidmap.txt").ReadAllLines())
				{
					var p = line.Split('~');
					if (p.Length == 2)
						sGuidMap[Guid.Parse(p[0])] = Guid.Parse(p[1]);
				}
			}

			if (sGuidMap.TryGetValue(id, out var toId))
				return FindTool(toId);
			if (i == 0 && !iLoadedAll)
				LoadAllLibraries();
		}

		return null;
	}

	static readonly Dictionary<string, BTool> sToolsByName = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Matches Name or ShortName, ignoring case, after applying NameRemap. Results are cached under
	/// the remapped name, misses as null, so a miss keeps returning null until Unload clears the
	/// cache.
	/// </summary>
	public static BTool FindTool(string name)
	{
		BTool tool = null;
		if (name.IsBlank())
			return null;
		for (int i = 0; i < 2; i++)
		{
			if (sToolsByName.TryGetValue(name, out tool))
				return tool;
			if (NameRemap.TryGetValue(name, out var remap))
				name = remap;
			foreach (var library in sAll.Values.NonNull())
			{
				tool = library.Tools.FirstOrDefault(t => t.Name.EqualsIC(name) || t.ShortName.EqualsIC(name));
				if (tool != null)
					break;
			}
			if (tool == null) {
				if (i == 0 && !iLoadedAll)
					LoadAllLibraries();
				else break;
			}
		}
		sToolsByName[name] = tool;
		return tool;
	}
	public static Dictionary<string, string> NameRemap = new() {
		["OW320 R0.2/90 H100"] = "OW320 R0.2/90 12/H100",
		["OW320 R0.3/28 H100"] = "OW320 R0.3/28 12/H100",
		["OW320 R0.5/90 H100"] = "OW320 R0.5/90 12/H100",
		["OW320 R1.5/90 H100"] = "OW320 R1.5/90 12/H100",
		["OW320 R1.6/28 H100"] = "OW320 R1.6/28 12/H100",
		["OW320 R1/28 H100"] = "OW320 R1/28 12/H100",
		["OW320 R1/90 H100"] = "OW320 R1/90 12/H100",
		["OW320 R2/28 H100"] = "OW320 R2/28 12/H100",
		["OW320 R3/28 H100"] = "OW320 R3/28 12/H100",
		["OW320 R4/28 H100"] = "OW320 R4/28 12/H100",
		["OW320 R5/28 H100"] = "OW320 R5/28 12/H100",
		["OW320 R6/28 H100"] = "OW320 R6/28 12/H100",
		["OW390 R0.5/28 H90"] = "OW390 R0.5/28 6/H90",
		["OW390 R0.5/90 H90"] = "OW390 R0.5/90 8/H90",
		["OW320-F R1/28 H100"] = "OW320-F R1/28 13.5/H100"
	};
	
	/// <summary>
	/// A null value records that a load was tried and produced no library; Get retries it only when
	/// evenIfNotInstalled is set.
	/// </summary>
	static readonly Dictionary<int, BToolLibrary> sAll = [];

	/// <summary>
	/// Unloading the id at the end makes the next Get check the marker again; the info message is
	/// shown only when a name is given.
	/// </summary>
	public static void Install(int id, string name, bool install, bool deleteFolder = true)
	{
		var folder = $"{FX.DataDir}/BendTools/{id}";
		FX.SetMarker(folder, install);
		if (!install)
		{
			if (deleteFolder)
			{
				BA.DeleteDirectory(folder);
				FBoost.SetDeleted($"BendTools/{id}/inventory.curl", true);
				FBoost.SetDeleted($"BendTools/{id}/updated.curl", true);
			}
		}
		FBoost.SetDeleted($"BendTools/{id}/marker.bin", !install);
		if (!name.IsBlank())
			FX.Out(EOut.Info, install ? 787 : 786, name);
		Unload(id);
	}

	public static void Install(int id) => Install(id, "", true);
	public static void Uninstall(int id, bool deleteFolder) => Install(id, "", false, deleteFolder);
	public static BToolLibrary Get(int idTS, bool evenIfNotInstalled = false)
	{
		BToolLibrary lib;
			// Loading runs inside the lock, so concurrent callers get one instance. A failed load
			// caches null so it is not retried until Unload, unless evenIfNotInstalled is set.
			lock (sAll)
			if (!sAll.TryGetValue(idTS, out lib) || lib == null && evenIfNotInstalled)
			{
				try
				{
					// Library 0 always loads; other ids need an install marker,
					// evenIfNotInstalled, or developer mode with the library file present.
					if ((idTS == 0 || FX.HasMarker($"btool:{idTS}")) || evenIfNotInstalled || BA.DeveloperMC && BA.ExistsRead($"btool:{idTS}/bendtools.curl"))
					{
						using (var f = BA.OpenRead($"btool:{idTS}/bendtools.curl"))
							lib = (BToolLibrary)AuCurl.Load(f);
						using var u = BA.OpenRead($"btool:{idTS}/updated.curl");
						if (u != null)
							foreach (var t in (BTool[])AuCurl.Load(u))
							{
								// A replacement must match both Name and OrderNo; updated tools
								// with no match are ignored.
								var ix = lib.Tools.IndexOf(a => a.Name == t.Name && a.OrderNo == t.OrderNo);
								if (ix != -1)
									lib.Tools[ix] = t;
							}
					}
				} catch { }
				lib?.PrepareForUse();
				sMaxCoinRadius = 0;
				sAll[idTS] = lib;
			}
		return lib;
	}
	void PrepareForUse()
	{
		// Blade tools whose top valency is the bottom valency of a HemPunch tool take over its
		// flavor and SplParams.
		foreach (var t in Tools)
		{
			t.Owner = this;
			foreach (var pl in t.Shape)
				pl.Freeze();
			t.CatalogSet ??= [];
			foreach (var cs in t.CatalogSet) 
				cs.Shapes?.ForEach(a => a.Freeze());
			if (t.TopValency.IsBlade())
			{
				var bot = Tools.FirstOrDefault(a => a.BottomValency == t.TopValency);
				if (bot != null && bot.SplFlavor == BTool.ESplFlavor.HemPunch)
				{
					t.SplFlavor = BTool.ESplFlavor.HemPunch;
					t.SplParams = bot.SplParams;
				}
			}
		}
		foreach (var a in SensorDisks)
			a.Shape.Freeze();
		if (BA.Testing && Id == 1)
		{
			var hash = BA.ReadAllLines(@"X:/TData/Bend/ignoretools.txt").ToHashSet();
			for (int i = Tools.Count-1; i >= 0; i--)
				if (hash.Contains(Tools[i].Name))
					Tools.RemoveAt(i);
		}

	}

	/// <summary>
	/// Id -1 clears every library, unless a library with id -1 is cached. The static tool lookups
	/// and dependent caches are flushed whatever the id is.
	/// </summary>
	public static void Unload(int id)
	{
		lock (sAll)
		{
			if (sAll.ContainsKey(id))
				sAll.Remove(id);
			else if (id == -1)
				sAll.Clear();
			sAllTools.Clear();
			sToolsByName.Clear();
			iLoadedAll = false;
			BTLIndex.Flush(true);
			BendMachine.BendToolsChanged();
			BToolLists.Flush();
		}
		Hub.ConfigChanged.Invoke();
	}
	static bool iLoadedAll;

	public static BToolLibrary[] LoadAllLibraries()
	{
		// Folder names are parsed after the ':' into ids; Unload resets iLoadedAll so the next
		// call loads again.
		if (!iLoadedAll)
		{
			foreach (var folder in BA.EnumFolders("btool:"))
				if (int.TryParse(folder[(folder.IndexOf(':') + 1)..], out var atl))
					Get(atl);
			iLoadedAll = true;
		}
		return sAll.Values.NonNull().ToArray();
	}
	/// <summary>
	/// Tools that produce no pieces are left out; every sensor pair is added with the same
	/// multiple.
	/// </summary>
	public BToolList MakeTestInventory(int multiple)
	{
		BToolList list = new() { IsTestInventory = true};
		foreach (var a in Tools)
		{
			var pieces = a.MakeTestInventory(multiple);
			if (pieces.Count > 0)
				list.Add(a, a.GetDefaultPenalty(), pieces.ToArray());
		}
		foreach (var a in SensorPairs)
			list.AddSensorPair(a, multiple);
		return list;
	}
	static Dictionary<Guid, Guid> sGuidMap;
}
