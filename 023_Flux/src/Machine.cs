/*
 * Keeps a process-wide cache of machine descriptions keyed by id string. Each description is
 * deserialized from "mc:{id}/machine.curl" with AuCurl, and the class also installs, uninstalls
 * and saves settings for machines. Get substitutes obsolete ids, loads or remaps a machine,
 * rejects machines that are not installable, applies per-machine options, and caches the result,
 * null included. Reload and UnloadAll drop cache entries and clear the per-kind Default machines
 * so they are resolved again. Machine also acts as a sheaf site, whose settings dictionaries load
 * lazily from settings.curl, and as an edit filter that decides which settings are shown.
 * CutMachine adds punch, cut, table and unloader data, options.ini overrides and sheet machining
 * bounds.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;


namespace Flux {
	public partial class Machine : ISheafSite, ISheafEditFilter {
		// ISheafEditFilter defaults (moved here from the interface)
		public string? GetName(SH sh) { return null; }
		/// <summary>
		/// Leaves min and max untouched and returns false, so no range is imposed on any setting.
		/// </summary>
		public bool GetRange(SH sh, ref double min, ref double max) { return false; }

		public static string[] LocalFiles = new[] { "settings.curl", "options.ini", "cellconfig.curl", "cutdbuser.curl", "unloader.curl", "inventory.curl" };

		public string Id;
		public string Brand;
		public string Name;
		public EPost EPost;
		protected string mNCName;
		public string NCExtension;
		public int MacroSizeLimit;
		public string Post;
		public string ControlType = "";
		[AuDefault("")] public string EquipmentNumber = "";

		public int IdN            => Id.ToInt();
		/// <summary>
		/// Reads the instance number from the text after the first dot, so "110001.2" gives 2,
		/// while "110001" or a suffix that parses to 0 gives 1 through Math.Max.
		/// </summary>
		public int NInstance      => Id.ContainsIC('.') ? Math.Max(1, Id.Substring(Id.IndexOf('.') + 1).ToInt()) : 1;
		public string InstanceSuffix => NInstance <= 1 ? "" : $".{NInstance}";

		public string NCName {
			// Falls back to Name until a value is set. CutMachine.LoadOptions stores the
			// pre-rename Name here before applying a display rename.
			get => mNCName ?? Name;
			set => mNCName = value;
		}

		/// <summary>
		/// Fallback map used by Get only when no machine.curl could be loaded for the requested
		/// numeric id. Some pairs point both ways, but the recursive Get runs with noRemapping
		/// true, so the lookup stops after one hop.
		/// </summary>
		static readonly Dictionary<int, int> sDevRemap = new Dictionary<int, int>() {
			[110001] = 8,
			[110002] = 8,
			[112001] = 96,
			[96] = 112001,
			[8] = 110001,
			[95] = 112002,
			[112002] = 95,
			[2] = 120421,
			[29] = 1520007,
			[112004] = 91,

		};
		public FluxSettings FullSettings => new FluxSettings(this);

		/// <summary>
		/// Cache keyed by the id string after obsolete and right-angle substitution. Null values
		/// record failed lookups; every access in this class takes a lock on the dictionary.
		/// </summary>
		static readonly Dictionary<string, Machine> sAll = new Dictionary<string, Machine>();
		public virtual bool IsNCAllowed  => Permit.IsMCValid(IdN, EPost);

		// not covered by FreeSIM
		public virtual bool IsInstallable => Permit.IsMCInstallable(IdN, EPost);

		/// <summary>
		/// Tries the id first. On a miss or a wrong type, it takes the first installed index entry
		/// whose Type equals the class name without "Machine" (CutMachine matches "Cut"), and
		/// returns null if there is none.
		/// </summary>
		public static T SafeGet<T>(string idMC) where T : Machine => 

			Get(idMC) as T ?? Installed.FirstOrDefault(a => a.Type == typeof(T).Name.Replace("Machine", ""))?.Pipe(a => Get(a.Id) as T);

		public static ImmutableArray<MCIndex> Installed => MCIndex.Installed.ToIArray();

		/// <summary>
		/// An installed id without a dot counts as instance 1, and "N.k" counts as k. For example,
		/// installed ids "5", "5.2" and "5.2" give [1, 2].
		/// </summary>
		public static ImmutableArray<int> GetInstances(int idN) {
			var key = new List<int>();
			foreach (var mc in MCIndex.Installed.Where(a => a.Id.ToInt() == idN)) {
				if (!mc.Id.ContainsIC('.')) key.Add(1);
				else key.Add(mc.Id.Substring(mc.Id.IndexOf('.') + 1).ToInt());
			}
			return key.Sorted().Distinct().ToArray().ToIArray();
		}

		public static string GetName(int idMC) => Get(idMC.ToString())?.Name ?? $"Machine {idMC}";
		public static string GetName(string idMC) => Get(idMC)?.Name ?? "Machine " + idMC;

		/// <summary>
		/// Treats the manifest as CSV lines whose first field is the numeric id and third field the
		/// name. Returns null when no line matches.
		/// </summary>
		public static string GetNameFromId(int id) {
			foreach (var line in BA.OpenRead("mc:manifest.txt").ReadAllLines()) {
				var flds = line.Trim().SplitCSV();
				if (flds.Length >= 3 && id == flds[0].ToInt()) 
					return flds[2];
			}
			return null;
		}

		protected static Dictionary<string, Machine> All => sAll;
		public static Machine Get(string sidMC, bool noRemapping = false, bool noOptions = false, bool quiet = false, bool skipLicenseCheck = false) {
			Machine m;
			if (sidMC == null)
				return null;

			// The integer form names the "mc:{idMC}/machine.curl" stream, while the full string
			// stays the cache key and becomes the loaded machine's Id.
			var idMC = sidMC.ToInt();

			if (ObsoleteMC.TryGetValue(idMC, out var idNew)) {
				sidMC = idNew.ToString();
				idMC = sidMC.ToInt();
			}

			// Force X Left because Right not supported for bend
			if (BA.RightAngle && idMC == 32) {
				idMC = 90;
				sidMC = idMC.ToString();
			}

			lock (sAll) {
				// Reloads on a cache miss, and also when noRemapping is requested but the cached
				// entry is null or a remapped machine whose Id differs from the requested string.
				if (!sAll.TryGetValue(sidMC, out m) || noRemapping && sidMC != m?.Id) {
					m = null;
					var node = false;
					var remote = $"mc:{sidMC}/";
					var local = FX.DataDir + "/Machine/" + sidMC + "/";
					// The stream is probed only when a local machine.curl, a local or remote
					// marker, diagnostic mode or a meta-CAM session exists. Otherwise node stays
					// false and nothing loads.
					if ((local + "machine.curl").IsFile() || FX.HasMarker(local) || FX.HasMarker(remote) || FX.Diagnostic || FX.MetaCAMSession) {
						using (var optionsStm = BA.OpenRead($"mc:{idMC}/machine.curl")) {
							node = optionsStm != null;
						}
						// When both a local machine.curl and the mc stream exist, a leftover
						// machine.dat is converted into a marker and deleted. When only the local
						// file exists, node is forced true and the open below may still return
						// null.
						if ((local + "machine.curl").IsFile()) {
							if (node) {
								if (File.Exists(local + "machine.dat")) {
									FX.SetMarker(local, true);
									BA.DeleteFile(local + "machine.dat");
								}
							}
							else {
								node = true;
							}
						}
					}

					var mcStm = node ? BA.OpenRead($"mc:{idMC}/machine.curl") : null;
					if (mcStm != null) {
						// Exposes the id being deserialized to derived code while AuCurl.Load
						// runs.
						sLoadingMC = sidMC;
						m = AuCurl.Load(mcStm) as Machine;
						mcStm.Dispose();
						if (m != null) {
							m.Id = sidMC;
						}
						sLoadingMC = null;
					}

					if (m == null && !noRemapping) {
						// The remapped machine is later cached under the original requested id as
						// well, so later lookups of that id skip the remap.
						if (sDevRemap.TryGetValue(idMC, out var remap)) {
							m = Get(remap.ToString(), true);
							if (m != null && !BA.Testing) {
								Log.OutL($"Machine Remap: ${sidMC} -> ${remap}");
							}
						}
						else {
							// Last chance
							var installed = MCIndex.Installed.FirstOrDefault(a => a.Id.ToInt() == idMC);
							if (installed != null) {
								m = Get(installed.Id, true, noOptions, quiet, skipLicenseCheck);
								if (!quiet && m != null) {
									if (!BA.RightAngle)
										BA.After(1000, () => FX.Out(EOut.Warning, "Using machine {0} instead of {1}", m.Id, sidMC));
								}
							}
						}
					}

					// Installability is checked after loading, so a machine that loads but is not
					// licensed is cached and returned as null.
					if (m != null && !skipLicenseCheck) {
						if (!m.IsInstallable) {
							m = null;
						}
					}

					if (m != null && !noOptions) {
						m.LoadOptions();
					}

					// Null results are cached too, so a missing id is not looked up on disk again
					// until Reload, UnloadAll or UnloadNull removes it.
					sAll[sidMC] = m;
				}
			}

			// Missing is static and rewritten on every call, so it describes only the most recent
			// lookup.
			if (m == null) {
				var name = GetNameFromId(sidMC.ToInt());
				Missing = name == null ? "Machine " + sidMC : sidMC + " (" + name + ")";
			} else 
				Missing = null;

			return m;
		}
		protected static string sLoadingMC;
        public static string Missing;

		/// <summary>
		/// Built on first use. Because Get applies it before touching the cache, an obsolete id and
		/// its replacement share one cache entry.
		/// </summary>
		public static Dictionary<int,int> ObsoleteMC => sObsoleteMap ?? (sObsoleteMap = new Dictionary<int, int>() {
			[121067] = 121100,
			[121062] = 121061,
			[121063] = 121061,
			[121064] = 121061,
			[121065] = 121104,
			[121066] = 121104,
			[400004] = 320007, 
			[400005] = 320008, 
			[400009] = 320021, 
			[400010] = 320019, 
			[400011] = 320020, 
        });
		static Dictionary<int, int> sObsoleteMap;

		/// <summary>
		/// Searches only machines already in the cache; it never loads one.
		/// </summary>
		public static Machine GetByName(string name) => sAll.Values.FirstOrDefault(a => a?.Name == name);

		/// <summary>
		/// Writes the merged settings to the machine's settings.curl. The flags set for the save
		/// are restored in finally even if writing throws, and in diagnostic mode nothing is
		/// written.
		/// </summary>
		public void SaveSettings() {
			if (!FX.Diagnostic) {
				try {
					FX.Silent = FX.SavingSettings = true;
					using (var stm = BA.OpenWrite("mc:" + Id + "/settings.curl")) 
					using (var wtr = new StreamWriter(stm)) {
						FullSettings.Save(wtr, true);
					}

					if (this is BendMachine bm && bm.IsTandem) {
						// need to dump options for tandems (PedalEnabled, PedalJacoLeft, PedalJacoRight, ...)
						Reload(bm.Extra["LeftID"] + InstanceSuffix);
						Reload(bm.Extra["RightID"] + InstanceSuffix);
					}
					// update profile blob, not safe to block on BUI
					FBoost.MCUpdated(Id);
					// see LayoutOrient and BendEquipment
					Hub.ConfigChanged.Invoke(); 
				}
				finally {
					FX.Silent = FX.SavingSettings = false;
				}
			}
		}
		/// <summary>
		/// Loads quietly without remapping, so the tandem halves can be found and uninstalled
		/// recursively with the same instance suffix. The local directory is deleted only for
		/// developer, testing or Boost setups. Any exception makes the result false.
		/// </summary>
		public static bool Uninstall(string sidMC) {
			try {
				var m = Get(sidMC, true, false, true);
				if (m is BendMachine bm && bm.IsTandem) {
					Uninstall(bm.Extra["LeftID"] + bm.InstanceSuffix);
					Uninstall(bm.Extra["RightID"] + bm.InstanceSuffix);
				}
				Reload(sidMC);
				var dir = FX.DataDir + "/Machine/" + sidMC;
				FX.SetMarker(dir, false);
				if (BA.DeveloperMC || BA.Testing || Permit.Flavor == EFlavor.Boost) {
					BA.DeleteDirectory(dir);
				}

				MCIndex.Flush();
				return true;
			}
			catch { return false; }
		}
		public static bool Uninstall(int idMC) => Uninstall(idMC.ToString());
		/// <summary>
		/// Install only into Boost/Data/User to allow updates
		/// </summary>
		public static bool Install(string idMC, bool setAsDefault = false) => Install(idMC, setAsDefault ? EInstallMachine.SetAsDefault : EInstallMachine.None);
		
		/// <summary>
		/// Flags combine, for example SetAsDefault | NoOptions.
		/// </summary>
		[Flags]
		public enum EInstallMachine {
			None = 0, 
			SetAsDefault = 0x01,
			NoOptions = 0x02,
		}

		/// <summary>
		/// Returns true immediately when the machine already loads. In that case the default,
		/// tandem, tool library and export steps do not run. Any exception makes the result false.
		/// </summary>
		public static bool Install(string idMC, EInstallMachine flags) {
			try {
				var noOptions = flags.HasFlag(EInstallMachine.NoOptions); 
				if ((Get(idMC, true, noOptions) != null))
					return true;

				var dir = FX.DataDir + "/Machine/" + idMC;
				if (!BA.ExistsRead($"mc:{idMC.ToInt()}/machine.curl")) {
					FX.Out(EOut.Error, 761, idMC);
					return false;
				}
				// The marker plus an index flush makes the following Get treat the machine as
				// installed.
				FX.SetMarker(dir, true);
				MCIndex.Flush();
				var machine = Get(idMC, true, noOptions, true);
				if (flags.HasFlag(EInstallMachine.SetAsDefault)) {
					if (machine is BendMachine bm) {
						BendMachine.Default = bm;
					}
					if (machine is FoldMachine fm) {
						FoldMachine.Default = fm;
					}
					FX.Out(EOut.Info, 762, machine.Name);

				}

				if (machine is BendMachine bx && bx.IsTandem) {
					Install(bx.Extra["LeftID"] + bx.InstanceSuffix, EInstallMachine.None);
					Install(bx.Extra["RightID"] + bx.InstanceSuffix, EInstallMachine.None);
				}
				// Bend-cell machines need tool library 1, which is installed only when no
				// installed library has id 1.
				if (machine is BendMachine b && b.ECell != Sheaf.EBendCell.None) {
					if (BTLIndex.Installed.All(a => a.Id != 1))
						BToolLibrary.Install(1);                 // needs tools 1 and all sheafs subscribed to eg ToolID = 1 (General)
				}
				// Copies every file in the machine's Export folder into the local machine
				// directory, overwriting same-named files.
				var linked = BA.EnumFiles($"mc:{idMC.ToInt()}/Export", "");
				if (linked.Any()) {
					foreach (var file in linked) {
						using (var istm = BA.OpenRead(file))
						using (var ostm = BA.OpenWrite(dir + "/" + Path.GetFileName(file))) {
							istm.CopyTo(ostm);
						}
					}
				}

				return true;
			}
			catch { return false;  }
		}
		public static bool Install(int idMC, bool setAsDefault = false) => Install(idMC.ToString(), setAsDefault);

		/// <summary>
		/// Forces SHDict to reload settings.curl on next access; FactoryDefaults is not cleared.
		/// </summary>
		public void ClearSheaf() => mSHDict = null;

		public override string ToString() {
			return "MC:" + Id + " " + Name;
		}
		public virtual void LoadOptions() { }
		/// <summary>
		/// Clears the machine cache together with mechanism caches and the per-kind defaults.
		/// </summary>
		public static void UnloadAll() {
			lock (sAll) sAll.Clear();
			ResetDefaults();
			BendMachine.sMechanisms.Clear();
			Mechanism.ResetCaches();
		}
		/// <summary>
		/// Removes the cache entry by its exact string key, so "5" and "5.2" are separate. The
		/// mechanism cache is keyed by the numeric id.
		/// </summary>
		public static void Reload(string idMC) {
			lock (sAll) sAll.Remove(idMC);
			ResetDefaults();
			BendMachine.sMechanisms.Remove(idMC.ToInt());
			BM5000Tech.Reload(idMC);
		}
		public static void Reload(int idMC) => Reload(idMC.ToString());

		/// <summary>
		/// The Default getters resolve again lazily after this, as CutMachine.Default shows.
		/// </summary>
		static void ResetDefaults() {
			BendMachine.Default = null;
			CutMachine.Default = null;
			FoldMachine.Default = null;
		}
		/// <summary>
		/// Drops only cached misses so they are retried. Keys is copied with ToList because
		/// removing while enumerating the live collection would throw.
		/// </summary>
		public static void UnloadNull() {
			lock (sAll) foreach (var k in sAll.Keys.ToList()) {
				if (sAll[k] == null) {
					sAll.Remove(k);
				}
			}
			ResetDefaults();
		}
		#region ISheafEditFilter
		/// <summary>
		/// On shop-floor permits two bend settings are hidden; everything else is shown.
		/// </summary>
		public virtual Sheaf.EState GetState(SH sh, string path) {
			if (Permit.ShopFloor && (
				sh == SH.BendRepFormat ||
				sh == SH.BendCalc
			)) {
				return Sheaf.EState.Hide;
			}
			return Sheaf.EState.Show;
		}

		public virtual bool IsSubtreeValid(string path) => true;

        public virtual List<object> GetValues(SH sh) => SheafEditFilter.GetValuesImp(sh);
        #endregion
        #region ISheafSite
        string ISheafSite.SHName => MiscExtensions.XL(6420, Name);

		Dictionary<SH, object> mSHDict;
		/// <summary>
		/// Loads lazily on first access. A tandem component reads its tandem's settings (TandemID
		/// plus its own instance suffix) unless migrating, and otherwise falls back to the base
		/// numeric id. Load errors are reported through Debug.Suspicious, and the dictionary is
		/// kept as it is.
		/// </summary>
		Dictionary<SH, object> ISheafSite.SHDict {
			get {
				if (mSHDict == null) {
					var id = Id;
					mSHDict = new Dictionary<SH, object>();
					if (this is BendMachine b && b.Extra.TryGetValue("TandemID", out var x) && !BA.Migrating) {
						id = x + b.InstanceSuffix;
					}
					try {
						var stm = BA.OpenRead("mc:" + id + "/settings.curl") ?? BA.OpenRead($"mc:{IdN}/settings.curl");
						if (stm != null) {
							using (stm) {
								Sheaf.Load(stm, mSHDict);
							}
						}
					}
					catch {
						Debug.Suspicious(46, id);
					}
				}
				return mSHDict;
			}
			set => mSHDict = value;
		}

		/// <summary>
		/// The parent site is the global settings site.
		/// </summary>
		ISheafSite ISheafSite.SHParent => FX.Settings.Site;
		Dictionary<SH, object> _factoryDefaults;
		/// <summary>
		/// Cached after first access and never reset in this class. Streams are tried in order:
		/// zipped, then instance-specific, then base id. Any exception from Sheaf.Load is
		/// swallowed, leaving whatever was loaded.
		/// </summary>
		public Dictionary<SH, object> FactoryDefaults {
			get {
				if (_factoryDefaults == null) {
					_factoryDefaults = new Dictionary<SH, object>();

					var id = IdN;
					if (this is BendMachine b && b.Extra.TryGetValue("TandemID", out var x) && !BA.Migrating) {
						id = x.ToInt();
					}
					using (var stm = BA.OpenRead($"mc:{id}/settings.curl(zip)") ?? BA.OpenRead("mc:" + id + InstanceSuffix + "/settings.curl") ?? BA.OpenRead($"mc:{id}/settings.curl")) {
						try {
							Sheaf.Load(stm, _factoryDefaults);
						}
						catch { } 
					}
				}
				return _factoryDefaults;
			}
		}
		#endregion
	}
	/// <summary>
	/// Extra is created on first read, so it is never null when read through the property.
	/// </summary>
	public class CutMachine : Machine {
		public string SalesName = "";
		public PunchDef Punch;
		public CutDef Cut;
		public TableDef Table;
		public IUnloader Unloader;
		public bool UseImportedDB;

		Dictionary<string, string> mExtra;
		public Dictionary<string, string> Extra {
			get => mExtra ?? (mExtra = new Dictionary<string, string>());
			set => mExtra = value;
		}

		public static CutMachine Get(int id) => Get(id.ToString());
		public static CutMachine Get(string sid) => Machine.Get(sid) as CutMachine;

		static CutMachine sDefault;
		public static CutMachine Default {
			// Testing always uses "97". Otherwise the id saved in notes is tried, and SafeGet
			// falls back to any installed cut machine. The setter persists the id only when BA.Set
			// reports a change and the value is not null.
			get => sDefault ?? (sDefault = BA.Testing ? Get("97") : SafeGet<CutMachine>(FX.Notes.GetS("RecentCutMC")));
			set {
				if (BA.Set(ref sDefault, value) && !BA.Testing && value != null) {
					FX.Notes.Set("RecentCutMC", value.Id);
				}
			}
		}

		/// <summary>
		/// Reads the "Data" section of options.ini. A nonblank Name shorter than 128 characters
		/// replaces Name, keeping the old one as NCName unless NCName was already set. PierceLine
		/// is cleared only for 0; MagicChamfer is set when the key is missing or 1; DetectLine is
		/// set only for 1.
		/// </summary>
		public override void LoadOptions() {
			var file = "mc:" + Id + "/options.ini";
			using (var ini = new IniFile(file, "Data")) {
				// Simple String Rename
				var name = ini.GetS("Name").Trim();
				if (!name.IsBlank() && name.Length < 128) {
					if (mNCName == null) { NCName = Name; }
					Name = name;
				}
				if (Cut != null) {
					if (ini.GetN("PierceLine", 1) == 0) { Cut.Flags &= ~CutDef.EFlags.PierceLine; }
					if (ini.GetN("MagicChamfer", 1) == 1) { Cut.Flags |= CutDef.EFlags.MagicChamfer; }
                    if (ini.GetN("DetectLine", 0) == 1) Cut.Flags |= CutDef.EFlags.DetectLine;

                    // Entries that do not parse are skipped, so "5,x,7.5" gives [5, 7.5]. A blank
                    // value keeps the existing array.
                    var s = ini.GetS("ExcludedFocalLengths", "");
					var l = new List<float>();
					if (!s.IsBlank()) {
						foreach(var p in s.SplitCSV(',')) {
							if (float.TryParse(p, out var v))
								l.Add(v);
						}
						Cut.ExcludedFocalLengths = l.ToArray();
					}
					// The unloader is loaded only when Cut is defined.
					Unloader = AuCurl.Load("mc:" + Id + "/unloader.curl") as IUnloader;
				}
			}
		}

		

		/// <summary>
		/// Id 0 deletes the local unloader.curl and clears Unloader. Otherwise the unloader is
		/// loaded and saved locally, and false means no unloader was found for the id.
		/// </summary>
		public bool InstallUnloader(int unloaderId) {
			var file =System.IO.Path.Combine(FX.DataDir + "/Machine/" + Id, "unloader.curl");
			if (unloaderId == 0) {
				File.Delete(file);
				Unloader = null;
				return true;
			}
			var unloader = Unloaders.Load(unloaderId);
			if (unloader != null) {
				Unloader = unloader;
				AuCurl.Save(unloader, file, null);
				return true;
			}
			return false;
		}

        /// <summary>
        /// Both definitions give "Hybrid". A missing Punch gives "Laser", even when Cut is also
        /// missing.
        /// </summary>
        public string TechDesc => Punch != null && Cut != null ? "Hybrid" : Punch == null ? "Laser" : "Punch";

		/// <summary>
		/// Machine-specific checks come first; some return at once, and the rest break to GetStateX
		/// and then to the base filter. CutWithSingleHead reads Cut.HeadCount.
		/// </summary>
		public override Sheaf.EState GetState(SH sh, string path) {

			switch (sh) {
				case SH.PieStrategyRange:
				case SH.PieLength:
				case SH.PieWaitTime:
				case SH.UsePieStrategy:
				case SH.PieRampDownLength:
					// only S1 (also shown for L99 just for demo)
					if (!ControlType.StartsWithIC("SIN") && !Name.StartsWithIC("L99")) {
						return Sheaf.EState.Hide;
					}
					return Sheaf.EState.Show;
				case SH.ChuteAllowance:
				case SH.ChuteComplexity:
					if (Punch == null) { return Sheaf.EState.Hide; }
					break;
				case SH.CutWithSingleHead:
					if (Cut.HeadCount < 2) return Sheaf.EState.Hide;
					break;
				case SH.MicrojointType:
				case SH.NanoJointStability:
				case SH.UseTCWRITE:
					if (!IsValdanoLaser) return Sheaf.EState.Hide;
					break;
			}

			var s = GetStateX(sh,path);
			if (s != Sheaf.EState.Unknown) {
				return s;
			}
				
			return base.GetState(sh, path);
		}
		/// <summary>
		/// Root and ".Cut" are always valid, and any path outside ".Cut" is invalid. For example,
		/// ".Cut.Layout.Repo.X" is valid only when the table can reposition, and ".Cut.Punch..."
		/// requires Punch.
		/// </summary>
		public override bool IsSubtreeValid(string path) { 
			switch (path) {
				case @"": 
				case @".Cut": 
					return true;
			}

			if (path.StartsWith(".Cut.Layout")) {
				return !path.StartsWith(".Cut.Layout.Repo") || Table.CanReposition;
			}

			if (path.StartsWith(".Cut.")) {
				if (Cut == null && path.StartsWith(".Cut.Laser")) { return false; }
				if (Punch == null && path.StartsWith(".Cut.Punch")) { return false; }
				return true;
			}

			return false; 
		}

		public bool IsProteck => Brand == "Proteck";
		public bool IsValdanoLaser => Brand == "TruLaser";
		
		/// <summary>
		/// Returns null for every setting not listed here.
		/// </summary>
		public override List<object> GetValues(SH sh) {
			if (sh == SH.SheetLoadingType && Unloader == null) {
				return new List<object> {
					Sheaf.ESheetLoad.Manual,
					Sheaf.ESheetLoad.WithPalletChanger,
				};
			} else if (sh == SH.Pierce || sh == SH.OpenContourPierce) {
				return Cut.Pierces.OfType<object>().ToList();
			} else if (sh == SH.MicrojointType) {
				return new List<object> {
					Sheaf.EMicrojointType.Hard,
					Sheaf.EMicrojointType.Soft,
				};
			}
			return null;
		}
		/// <summary>
		/// Static table shared by GetState. A fixed set is hidden, slice settings are shown only on
		/// paths containing ".Layout", and Unknown lets the caller fall through to the base rules.
		/// </summary>
		public static Sheaf.EState GetStateX(SH sh, string path) {
			switch (sh) {
				case SH.AppLength: 
				case SH.AppRadius:
				case SH.AppAngle:
				case SH.EscLength:
				case SH.EscRadius:
				case SH.EscAngle:
				case SH.ApproachTypes:
				case SH.Pierce:
				case SH.NoPierceZone:
				case SH.MinDistFromAppBaseToCorner:
				case SH.CornerDetours:
				case SH.NoCornerProcAngle:
				case SH.CornerRoundingRadius:
				case SH.CornerLoopingRadius:
				case SH.ReducedApp:
				case SH.EscapeOn:
				case SH.DwellAfterApproach:
				case	SH.PreCutLength:
						return Sheaf.EState.Hide;

				case SH.InnerCCW:
				case SH.OuterCCW:
				case SH.CornerDwell:
				case SH.CornerDwellTime:
				case SH.OpenContourPierce:
						return Sheaf.EState.Hide;

				case SH.PieStrategyRange:
				case SH.PieLength:
				case SH.PieWaitTime:
				case SH.UsePieStrategy:
				case SH.PieRampDownLength:
						return Sheaf.EState.Hide;

				case SH.ShearedSheet:
				case SH.ShearedSheetMargins:
						return Sheaf.EState.Hide;
				case SH.SliceMeasureDist:
				case SH.SliceOvertravel:
					return path.Contains(".Layout") ? Sheaf.EState.Show : Sheaf.EState.Hide;
			}

			return Sheaf.EState.Unknown;
		}


		/// <summary>
		/// Compares the sheet with the combined stroke bound, allowing eps1M tolerance, so a sheet
		/// exactly the bound size fits.
		/// </summary>
		internal bool WillSheetFitInMachiningBound(Size2 sheetSize) {
			// A machine without table data (the nester's blank machine) limits no sheet.
			if (Table == null) return true;
			var fullMachiningBound = Table.PrimaryStrokeBound * Table.SecondaryStrokeBound;
			return sheetSize.X < fullMachiningBound.Width + MiscExtensions.eps1M && sheetSize.Y < fullMachiningBound.Height + MiscExtensions.eps1M;
		}

		/// <summary>
		/// A sheet that fits gets its full extent for both bounds. For example, with a secondary
		/// width of 1500 inside the primary, a 1000 x 4000 sheet, primary Y 0..3000 and secondary Y
		/// 500..2500, the result is (0,0,1000,3000) and (0,500,1000,2500).
		/// </summary>
		internal (Bound2 Primary, Bound2 Secondary) GetSheetMachiningBounds(Size2 sheetSize) {
			if (WillSheetFitInMachiningBound(sheetSize)) { return (new Bound2(0, 0, sheetSize.X, sheetSize.Y), new Bound2(0, 0, sheetSize.X, sheetSize.Y)); }

			var primaryOriginal = Table.PrimaryStrokeBound;
			var secondaryOriginal = Table.SecondaryStrokeBound;

			var primary = primaryOriginal;
			var secondary = secondaryOriginal;

			if (primary.Contains(secondary)) {
				if (sheetSize.X < Table.SecondaryStrokeBound.Width + MiscExtensions.eps1M) {
					return (new Bound2(0, primary.YMin, sheetSize.X, Math.Min(sheetSize.Y, primary.YMax)), new Bound2(0, secondary.YMin, sheetSize.X, Math.Min(sheetSize.Y, secondary.YMax)));
				} else if (sheetSize.Y < Table.SecondaryStrokeBound.Height + MiscExtensions.eps1M) {
					return (new Bound2(primary.XMin, 0, Math.Min(sheetSize.X, primary.XMax), sheetSize.Y), new Bound2(secondary.XMin, 0, Math.Min(sheetSize.X, secondary.XMax), sheetSize.Y));
				}
			}
			// Used when primary does not contain secondary, or when the sheet exceeds the
			// secondary stroke in both directions.
			return (primary * new Bound2(sheetSize), secondary * new Bound2(sheetSize));
		}
	}

	public class ChuteDef {
		public Point2 Location;
		public Size2 Size;
		public RSide Hinge;
		public int FinishOrientation; // 0 down, 1 rear
	}

	public class ClampDef {
		public Margin2 Size;
		public RSide Side;
		public Margin2[] Deadzones;
		public DRange Stroke;
	}

	/// <summary>
	/// Capabilities of the laser cutting head; Flags is set from machine data and adjusted by
	/// CutMachine.LoadOptions.
	/// </summary>
	public class CutDef {
		[Flags]
		public enum EFlags : uint {
			EdgeCtrl = 1 << 0,
			StitchCut = 1 << 1,
			NoFlatCode = 1 << 2,
			PierceLine = 1 << 3,
			OKToStartAppWithArc = 1 << 4,
			SupportsPingPong = 1 << 5,
			SupportFastPiercing = 1 << 6,
			MagicChamfer = 1 << 7,
			DetectLine = 1 << 8,
			BevelCutting = 1 << 9,
		}
		public EFlags Flags;
        public bool DetectLine => Flags.HasFlag(EFlags.DetectLine);
		public bool EdgeCtrl => Flags.HasFlag(EFlags.EdgeCtrl);
		public bool PierceLine => Flags.HasFlag(EFlags.PierceLine);
		public bool BevelCutting => Flags.HasFlag(EFlags.BevelCutting);
		/// <summary>
		/// The flag alone is not enough; Experimental.MagicCut must also be on.
		/// </summary>
		public bool MagicChamfer => Flags.HasFlag(EFlags.MagicChamfer) && Experimental.MagicCut;
		public bool OKToStartAppWithArc => Flags.HasFlag(EFlags.OKToStartAppWithArc); 
		public bool StitchCut => Flags.HasFlag(EFlags.StitchCut);
		public bool SupportsPingPong => Flags.HasFlag(EFlags.SupportsPingPong);

		/// <summary>
		/// CutMachine.GetState hides CutWithSingleHead when this is below 2.
		/// </summary>
		[AuDefault(1)] public int HeadCount = 1;
		public EPierce[] Pierces;
		public string[] Nozzles;
		public string LaserType;
		public int[] LaserHeads;
		public float MaxPower;
		public float MaxFeedrate;
		public float MaxFrequency;
		public float MaxGasPressure;
		/// <summary>
		/// Starts empty and is replaced by LoadOptions only when options.ini lists values.
		/// </summary>
		public float[] ExcludedFocalLengths = Array.Empty<float>();
		public float NozzleFormAvoidRadius;
		public float CutPlateFormAvoidRadius;
		public ESplShapeMask SplShapeMask;
		public float CCChangeTime;
		public float GasChangeTime;
		public float GasPressureChangeTime;
		public float ZChangeTime;
		/// <summary>
		/// Defaults to float.MaxValue when the data gives no value.
		/// </summary>
		[AuDefault(float.MaxValue)] public float MaxHeadDownTraverse;
		public Size2 CutPlateSize;
		public int CutPlatePierceOrient;
		public bool IndependentGantries;
	}
}
