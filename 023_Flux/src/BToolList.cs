/*
 * Holds a priority and a piece inventory for each tool, plus quantities for sensor pairs, and
 * optional filters that decide whether the list applies to a part on a machine. Load reads the
 * Curl format and falls back to plain text with one tool name per line. The attribute-marked
 * properties CustomTools, TxtTools, Data and SData carry the serialized state, and their setters
 * resolve tools through BToolLibrary while loading. Matches checks each filter that is set and
 * adds one to the score for each one passed, so BToolLists can prefer the most specific list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using static Flux.Sheaf;

namespace Flux
{
public class BToolList {
	BTool[] _customTools;

	bool   mUnfiltered;

	/// <summary>
	/// NaN means no bound. Matches applies the thickness range only when both thickness bounds are
	/// set, and the radius range likewise.
	/// </summary>
	[AuDefault(Single.NaN)]
	float  mMinThick = Single.NaN,
	       mMaxThick = Single.NaN,
	       mMinRadius = Single.NaN,
	       mMaxRadius = Single.NaN;

	/// <summary>
	/// Raised by the property setters and the tool and inventory mutators; nothing in this class
	/// sets it back to false.
	/// </summary>
	bool   _dirty;

	Guid   mGuid;

	string _file;
	bool   _isTestInventory, _isAllTools;

	string[]     mMachines;

	string[]     mMaterials;

	Sheaf.ESurface[] mSurfaces;
	Sheaf.ETreatment[] mTreatments;
	Sheaf.EFilm[] mFilms;
	string mTags;

	/// <summary>
	/// A tool counts as part of the list only while it has a key here; Has, Tools, ToolCount and
	/// IsEmpty all read this dictionary.
	/// </summary>
	readonly Dictionary<BTool, Datum> _data = new Dictionary<BTool,Datum>();

	readonly Dictionary<BSensorPair, int> _sdata = new Dictionary<BSensorPair, int>();

	/// <summary>
	/// Two purposes, much clarified by trying to keep them separate.
	/// </summary>
	public BToolList() {
		// On the shop floor the list is pinned to the default machine, and PostLoad repeats this
		// so a loaded file cannot widen it.
		if (Permit.ShopFloor)
			mMachines = new string[] { BendMachine.Default.Id };
		// Under testing the GUID stays Guid.Empty; Load replaces an empty GUID when it reads a
		// file.
		if (!BA.Testing)
			mGuid = Guid.NewGuid();
	}

	/// <summary>
	/// Produce a tool list that includes the contents of the given.
	/// </summary>
	public BToolList(IEnumerable<BToolList> set) {
		// Later lists overwrite earlier entries for the same tool or pair. Unlike the
		// parameterless constructor, this one leaves Guid empty and Machines null.
		foreach (var btl in set) {
			foreach (var t in btl.Tools)
				Add(t, btl.GetPenalty(t), btl.GetInventory(t));
			foreach (var pair in btl.SensorPairs)
				_sdata[pair] = btl[pair];
		}
	}

	/// <summary>
	/// So dirty! But it vastly simplifies BendTools usage.
	/// Returns the best (lowest) priority among the tools.
	/// </summary>
	public int CacheIntoBTools() {
		// Starts at 5, one above the highest priority the Data setter allows (0..4), so an empty
		// list returns 5.
		int minPriority = 5;
		foreach (var tool in _data.Keys) {
			// Writes this list's penalty and total length onto the BTool objects themselves, so
			// they reflect whichever list cached into them last.
			tool.NPenalty = this.GetPenalty(tool);
			tool.InventoryLen = this.GetLength(tool);
			minPriority = Math.Min(minPriority, tool.NPenalty);
		}
		return minPriority;
	}

	public BTool.Piece[] this[BTool tool] {
		get {
			if (_data.TryGetValue(tool, out var haz))
				return haz.Inventory;
			else
				return _empty;
		}
	}
	
	/// <summary>
	/// For a missing pair the result is 0 on the shop floor. Test and all-tools lists store 3 for
	/// the pair, so the getter changes _sdata, and later reads find it. Any other list returns 0
	/// without storing anything.
	/// </summary>
	public int this[BSensorPair pair] {
		get {
			if (_sdata.TryGetValue(pair, out var haz))
				return haz;
			if (Permit.ShopFloor)
				return 0;
			if (this.IsTestInventory || this.IsAllTools)
				return _sdata[pair] = 3;
			return 0;
		}
	}

	// ====================================================================================================================

	/// <summary>
	/// Load a file saved in the private Curl format.
	/// </summary>
	public static BToolList Load(string file) {
		if (!BA.ExistsRead(file))
			return null;
		BToolList self;
		// A null result sends the file to the plain-text path below.
		using (var s = BA.OpenRead(file))
			self = (BToolList)AuCurl.Load(s);
		if (self != null) {
			self.Filename = file;
			// A list read without a GUID gets a new one and is written back. A failed save is
			// ignored, so the list still loads but keeps the new GUID only in memory.
			if (self.Guid == Guid.Empty) {
				self.Guid = Guid.NewGuid();
				// Ensure the new GUID is saved.
				try {
					self.SaveTo(file);
				} catch {}
			}
			return self;
		}
		self = new BToolList();
		// Unknown names are skipped; a file with no recognized tool names gives null.
		foreach (var line in BA.ReadAllLines(file)) {
			var tool = BToolLibrary.FindTool(line);
			if (tool != null)
				self.Add(tool);
		}
		if (self.ToolCount == 0)
			return null;
		// else we are equipped to read plain-text saves from early 2016.
		self.Filename = file;
		return self;
	}

	/// <summary>
	///	We only own the custom tools
	/// </summary>
	public void SaveTo(string filename) {
		Filename = filename;
		// Tools whose owner library has Id 0 are stored with the list through CustomTools. A tool
		// with a null Owner is left out, and an empty result becomes null so nothing is written
		// for it.
		_customTools = Tools.Where(a => a.Owner?.Id == 0).ToArray();
		if (_customTools.Length == 0)
			_customTools = null;
		AuCurl.Save(this, Filename);
	}

	[AuInclude] BTool[] CustomTools {
		get { return _customTools; }
		// When a list loads, its custom tools are merged into library 0, which is created if it is
		// absent. A tool is skipped when that library already holds one with the same name or
		// GUID. Outside testing and diagnostic mode the library is saved and then unloaded, so the
		// next Get reads it again.
		set {
			_customTools = value;
			if (value == null || value.Length == 0)
				return;
			bool anyNew = false;
			// Add these to the custom library automatically:
			var btl  = BToolLibrary.Get(0, false);
			if (btl == null)
				btl = new BToolLibrary() { Id = 0, Name = "Custom", Version = 1 };

			foreach (var t in _customTools) {
				// We'll check on Name mainly, since all these are newly made.
				var rawDog = btl.Tools.FirstOrDefault(a => (a.Name == t.Name) || (a.Guid == t.Guid));
				// If there's an "equivalent" tool, we don't want to add it.
				if (rawDog == null) {
					btl.Tools.Add(t);
					anyNew  = true;
				}
			}
			if (anyNew && !(BA.Testing || FX.Diagnostic)) {
				AuCurl.Save(btl, "btool:0/bendtools.curl");
				BToolLibrary.Unload(0);
			}
		}
	}

	[PostLoad]
	void PostLoad() {
		// Empty arrays and blank tags become null because Matches treats null as no filter. An
		// empty array would reject every part, since Contains on it is always false.
		if ((mMachines != null) && (mMachines.Length == 0))
			mMachines = null;
		if ((mFilms != null) && (mFilms.Length == 0))
			mFilms = null;
		if ((mTreatments != null) && (mTreatments.Length == 0))
			mTreatments = null;
		if ((mSurfaces != null) && (mSurfaces.Length == 0))
			mSurfaces = null;
		if (mTags.IsBlank())
			mTags = null;
		if (Permit.ShopFloor)
			mMachines = new string[] {BendMachine.Default.Id};
	}

	// ====================================================================================================================

	/// <summary>
	/// If set, this list is never matched against parts.
	/// </summary>
	public bool Unfiltered {
		get => mUnfiltered;
		set => mUnfiltered = value;
	}

	public bool Dirty {
		get => _dirty;
		set => _dirty = value;
	}

	/// <summary>
	/// We want a Guid that identifies a tool list in some sense beyond its name, which is user-configurable.
	/// </summary>
	public Guid Guid {
		get => mGuid;
		set => mGuid = value;
	}

	public string Filename {
		get => _file;
		// Backslashes become forward slashes; a null value throws.
		set => _file = value.Replace('\\', '/');
	}

	public bool IsTestInventory {
		get => _isTestInventory;
		set => _isTestInventory = value;
	}

	public string[] Machines {
		get => mMachines;
		set { mMachines = value; Dirty = true; }
	}

	public string[] Materials {
		get => mMaterials;
		set { mMaterials = value; Dirty = true; }
	}

	public float MinThick {
		get => mMinThick;
		set { mMinThick = value; Dirty = true; }
	}

	public float MaxThick {
		get => mMaxThick;
		set { mMaxThick = value; Dirty = true; }
	}

	public float MinRadius {
		get => mMinRadius;
		set { mMinRadius = value; Dirty = true; }
	}

	public float MaxRadius {
		get => mMaxRadius;
		set { mMaxRadius = value; Dirty = true; }
	}

	public string Name {
		// The name is the file name without its extension. Setting it rewrites _file directly to
		// Dir/name.btools, so "Press A" gives Dir + "/Press A.btools" without the Filename
		// normalization.
		get => (_file == null ? "" : Path.GetFileNameWithoutExtension(_file));
		set => _file = BToolLists.Dir + @"/" + value + ".btools";
	}

	public bool IsAllTools {
		get => _isAllTools;
		set => _isAllTools = value;
	}

	public string FilterDesc => Hub.DescribeBToolListFilter(this);

	public IEnumerable<BTool> Tools => _data.Keys;

	public IEnumerable<BSensorPair> SensorPairs => _sdata.Keys;

	public int ToolCount => _data.Count;

	public Sheaf.ESurface[] Surfaces {
		get => mSurfaces;
		set { mSurfaces = value; Dirty = true; }
	}

	public Sheaf.ETreatment[] Treatments {
		get => mTreatments;
		set { mTreatments = value; Dirty = true; }
	}

	public Sheaf.EFilm[] Films {
		get => mFilms;
		set { mFilms = value; Dirty = true; }
	}

	public string Tags {
		get => mTags;
		set { mTags = value; Dirty = true; }
	}

	public void Add(BTool tool) {
		// Requires tool.Owner. The inventory comes from the owner library's list for that tool,
		// and the priority from the tool's default.
		BTool.Piece[] inventory = tool.Owner.Inventory[tool] ?? Array.Empty<BTool.Piece>();
		Add(tool, tool.GetDefaultPenalty(), inventory);
	}

	/// <summary>
	/// Appends qty copies of the piece and lets SetInventory re-sort them. If the result is empty,
	/// the tool is removed from the list.
	/// </summary>
	public void AddPiece(BTool tool, BTool.Piece piece, int qty) {
		var list = GetInventory(tool).ToList();
		for (int i = 0; i < qty; ++i)
			list.Add(piece);
		SetInventory(tool, list);
	}

	public void Flush() {
		_data.Clear();
		_sdata.Clear();
		Dirty = true;
	}

	public void SetInventory(BTool tool, IEnumerable<BTool.Piece> pieces) {
		// Uses the same Kind-then-Length order as Add, so the Data getter, which merges only
		// adjacent equal pieces, sees pieces in a stable order.
		var inv = pieces.OrderBy(a => a.Kind).ThenBy(a => a.Length).ToArray();
		// An empty inventory drops the tool together with its priority; adding it back later
		// starts at the default penalty.
		if (inv.Length == 0) {
			_data.Remove(tool);
		} else {
			if (!_data.TryGetValue(tool, out var d))
				d = new Datum { Priority = tool.GetDefaultPenalty(), Inventory = _empty };
			d.Inventory = inv;
			_data[tool] = d;
		}
		Dirty = true;
	}

	public void AddSensorPair(BSensorPair pair, int qty) {
		// Adds qty to the pair's current count.
		_sdata[pair] = _sdata.SafeGet(pair) + qty;
	}

	public void Add(BTool tool, int priority, IEnumerable<BTool.Piece> pieces) {
		// Replaces any existing entry for the tool, priority included.
		var datum = new Datum { Priority = priority, Inventory = pieces.OrderBy(a => a.Kind).ThenBy(a => a.Length).ToArray() };
		_data[tool] = datum;
		Dirty = true;
	}

	public void AddHoldersAsNeeded(BendMachine bmc) {
		// A punch on an adapter is checked with CanHold. In every other case the valencies must
		// meet: a lower tool's bottom meets the holder's top, and an upper tool's top meets the
		// holder's bottom.
		static bool HolderFits(BTool tool, BTool holder) {
			if (tool is BPunch p && holder is BAdapter ap)
				return ap.CanHold(p, true); // don't want to add sensor/punch adapters
			if (!tool.IsUpper)
				return tool.BottomValency == holder.TopValency;
			else
				return tool.TopValency == holder.BottomValency;
		}

		// Find all components of unloadable tools
		var needs = _data.Keys.Where(t => !bmc.CanUse(t)).ToList();
		// A tool the machine cannot load needs nothing more if a usable adapter already in this
		// list fits it.
		var oldHolders = _data.Keys.OfType<BAdapter>().Where(h => bmc.CanUse(h)).ToList();
		needs.RemoveIf(t => oldHolders.Any(h => HolderFits(t, h)));

		if (needs.Count == 0)
			return; // fine

		// Find compatible holders
		var holders = bmc.Inventory.Tools.OfType<BAdapter>().Where(h => bmc.CanUse(h)).ToList();

		// Include them in our collection
		foreach (var need in needs)
			foreach (var holder in holders)
				if (HolderFits(need, holder))
					Add(holder);
	}

	/// <summary>
	/// Returns whether the part matches; score is a bid. Higher bids are better.
	/// </summary>
	public bool Matches(Part part, BendMachine bmc, out int score) {
		// An unfiltered list never matches. A list with no filters set matches any part with score
		// 0. Each filter that is set and passed adds 1, up to 8 when all are set.
		score = 0;

		if (mUnfiltered)
			return false;

		if (mMachines != null) {
			if (!mMachines.Contains(bmc.Id))
				return false;
			score += 1;
		}

		if (mMaterials != null) {
			var matl0 = part.Info.Material;
			// Passes when any listed name resolves to the part's material, or equals the part's
			// material name ignoring case.
			if (!mMaterials.Any(a => matl0 == Material.Find(a, true)) && !mMaterials.Any(a => part.Info.MatlName.EqualsIC(a)))
				return false;
			score += 1;
		}

		if (!float.IsNaN(mMinThick) && !float.IsNaN(mMaxThick)) {
			// The 0.001 tolerance works on both ends: with bounds 1.0..2.0, a thickness of 2.0005
			// passes and 2.002 fails.
			if ((part.Thickness < mMinThick-.001) || (part.Thickness > mMaxThick+.001))
				return false;
			score += 1;
		}

		if (!float.IsNaN(mMinRadius) && !float.IsNaN(mMaxRadius)) {
			if (!part.RadiusMatches(mMinRadius-.001, mMaxRadius+.001))
				return false;
			score += 1;
		}

		PartInfoSettings partInfo = part.Settings.Info;

		if (mFilms != null) {
			if (!mFilms.Contains(partInfo.Film))
				return false;
			score += 1;
		}

		if (mSurfaces != null) {
			if (!mSurfaces.Contains(partInfo.Surface))
				return false;
			score += 1;
		}

		if (mTreatments != null) {
			if (!mTreatments.Contains(partInfo.Treatment))
				return false;
			score += 1;
		}

		if (mTags != null) {
			if (!FX.TagsIntersect(mTags, partInfo.Tags))
				return false;
			score += 1;
		}
					
		return true;
	}

	// ====================================================================================================================

	static BTool.Piece[] _empty = Array.Empty<BTool.Piece>();
	// ====================================================================================================================

	struct Datum {
		public int		Priority;
		public BTool.Piece[]	Inventory;
	}

	public BTool.Piece[] GetInventory(BTool tool) {
		if (_data.TryGetValue(tool, out var datum))
			return datum.Inventory;
		else
			return _empty;
	}

	public int GetPenalty(BTool tool) {
		if (_data.TryGetValue(tool, out var datum))
			return datum.Priority;
		else
			return tool.GetDefaultPenalty();
	}

	public int GetLength(BTool tool) {
		// The sum is truncated to an int: two pieces of 417.5 give 835.
		return (int)GetInventory(tool).Sum(a => a.Length);
	}

	/// <summary>
	/// Tools not in the list are ignored, and Dirty is not set.
	/// </summary>
	public void SetPenalty(BTool tool, int n) {
		if (_data.TryGetValue(tool, out var datum)) {
			datum.Priority = n;
			_data[tool] = datum;
			Dirty = true;
		}
	}

	public bool Has(BTool tool) {
		return _data.ContainsKey(tool);
	}
	
	public bool IsEmpty => _data.Count == 0;

	public void Remove(BTool tool) {
		_data.Remove(tool);
		// A removed punch's sensor pairs are set to 0 instead of being removed. The indexer then
		// returns 0 for them rather than storing 3 in test or all-tools lists.
		if (tool is BPunch p)
			foreach (var pair in p.SensorPairs)
				_sdata[pair] = 0;
		Dirty = true;
	}

	// ====================================================================================================================

	[AuInclude] Dictionary<string, int> TxtTools {
		// The getter returns null, so the property is never written out. Each key is "guid|name",
		// and the GUID is tried before the name. Guid.Parse throws on a malformed GUID part. The
		// stored priority is used without clamping. The inventory comes from the owner library, or
		// from the tool's default when that is blank.
		get => null;
		set {
			// This is where legacy 'tool inventories' ('1.4a' and earlier) are loaded.
			BToolLibrary.LoadAllLibraries();
			foreach (var datum in value) {
				string s = datum.Key;
				string guidStr = s, nameStr = null;
				int ibar = s.IndexOf('|');
				if (ibar != -1) {
					guidStr = s.Substring(0, ibar);
					nameStr = s.Substring(ibar+1, s.Length-(ibar+1));
				}
				var tool = BToolLibrary.FindTool(Guid.Parse(guidStr));
				if (tool == null)
					tool = BToolLibrary.FindTool(nameStr);
				if (tool != null) {
					var inventory = tool.Owner.Inventory.GetInventory(tool);
					if (inventory.IsBlank())
						inventory = tool.GetDefaultInventory();
					Datum d = new Datum { Priority = datum.Value, Inventory = inventory };
					_data[tool] = d;
				} else Log.OutL("Tool {0} not found", s);
			}
		}
	}

	[AuInclude] Dictionary<string, string>	Data {
		// Each key is "guid|name". The value is the priority followed by comma-separated pieces,
		// and a run of adjacent EQ pieces is written once with an "Nx" count: priority 2 with
		// pieces A, A, B gives "2,2xA,B", where A and B are their ToCurl forms.
		get {
			StringBuilder bld = new StringBuilder();
			var dict = new Dictionary<string, string>();
			foreach (var kv in this._data) {
				var tool = kv.Key;
				var datum = kv.Value;
				// Encode GUID for our new file format:
				// KeyWithGuid|Name_for_humans
				string key = $"{tool.Guid}|{tool.Name}";
				bld.Clear();
				bld.Append(datum.Priority);
				BTool.Piece[] inv = datum.Inventory;
				for (int index = 0, N = inv.Length; index < N; ++index) {
					int nextExcept = index+1;
					while (nextExcept < N && inv[nextExcept].EQ(inv[index]))
						++nextExcept;
					bld.Append(',');
					if (nextExcept > index+1)
						bld.Append(nextExcept-index).Append('x');
					bld.Append(inv[index].ToCurl());
					// Moves index to the end of the run, so the loop's increment lands on the
					// first piece after it.
					index = nextExcept-1;
				}
				dict[key] = bld.ToString();
			}
			return dict;
		}
		// Reads the format the getter writes. One piece list is reused for every tool, cleared at
		// the start of each tool and copied out with ToArray. Keys that resolve to no tool are
		// logged and skipped.
		set {
			// This is where modern '1.5+' tool inventories are loaded.
			BToolLibrary.LoadAllLibraries();
			List<BTool.Piece> pieceInv = new List<BTool.Piece>();
			foreach (var kv in value) {
				string s = kv.Key;
				string guidStr = s, nameStr = null;
				int ibar = s.IndexOf('|');
				if (ibar != -1) {
					guidStr = s.Substring(0, ibar);
					nameStr = s.Substring(ibar+1, s.Length-(ibar+1));
				}
				var tool = BToolLibrary.FindTool(Guid.Parse(guidStr));
				if (tool == null)
					tool = BToolLibrary.FindTool(nameStr);
				if (tool == null)
					Log.OutL("Tool {0} not found", s);
				else {
					var fromFile = kv.Value.SplitCSV(',');
					// The priority is clamped to 0..4, so a stored "7" becomes 4.
					Datum datum = new Datum { Priority = IntExtensions.Clamp(fromFile[0].ToInt(), 0, 4) };
					pieceInv.Clear();
					for (int iv = 1; iv < fromFile.Length; ++iv) {
						var item = fromFile[iv];
						int nRepeat = 1;
						// "3xP" adds the piece parsed from P three times, as the same Piece value.
						if (item.Contains('x')) {
							var d = item.Split('x');
							nRepeat = d[0].ToInt();
							item = d[1];
						}
						var piece = new BTool.Piece(item);
						for (int i = 0; i < nRepeat; ++i)
							pieceInv.Add(piece);
					}
					datum.Inventory = pieceInv.ToArray();
					_data[tool] = datum;
				}
			}
		}
	}

	[AuInclude] Dictionary<string, int> SData {
		get {
			var dict = new Dictionary<string, int>();
			foreach ((BSensorPair pair, int qty) in _sdata)
				dict[pair.Disk1 + '~' + pair.Disk2] = qty;
			// An empty dictionary returns null, so nothing is written for it.
			if (dict.Count <= 0)
				return null;
			return dict;
		}
		set {
			// This is where modern '1.5+' tool inventories are loaded.
			var libs = BToolLibrary.LoadAllLibraries();
			// A key that does not split into exactly two parts, or a pair found in no library, is
			// dropped without a log entry. The first library holding the pair wins.
			foreach (var (pairs, qty) in value) {
				BSensorPair pair = null;
				var s = pairs.Split('~');
				if (s.Length == 2) {
					var (disk1, disk2) = (s[0], s[1]);
					foreach (var lib in libs) {
						if ((pair = lib.SensorPairs.FirstOrDefault(a => a.Disk1 == disk1 && a.Disk2 == disk2)) != null) {
							_sdata[pair] = qty;
							break;
						}
					}
				}
			}
		}
	}
}
}
