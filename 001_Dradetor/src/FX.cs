/*
 * Drives an external engine executable and keeps its data directory in step with a remote
 * configuration store. The static FX class finds and launches Flux.exe, writes numbered command
 * files and reads back their ".fxresp" responses, and converts or loads parts and renders
 * thumbnails of parts and garnishes. The nested FConfig pulls remote config into DataDir and
 * pushes local changes back as documents plus a text manifest. Shared static state includes the
 * lazily resolved DataDir, EXEPath, Flavor and HasGL values, the FConfig instance and the
 * timestamp cache behind IsDirty. Installed machines and bend tool catalogs are numbered folders
 * under DataDir that hold a marker.bin file.
 */
using System.Diagnostics;
using System.Text;
using Flux.API;
using Dradetor.Net;
using Window = System.Windows.Window;

namespace Dradetor
{
	/// <summary>
	/// Flux engine library function
	/// </summary>
	public static partial class FX
	{
		/// <summary>
		/// Created lazily by Confg; SetFluxDir replaces it because the base constructor captures
		/// DataDir.
		/// </summary>
		private static FConfig sConfig;

		public const string BaseDir = "/Etc/Config/Flux";

		/// <summary>
		/// Last write time seen per DataDir-relative target, used only by IsDirty.
		/// </summary>
		private static readonly Dictionary<string, DateTime> sTS = new Dictionary<string, DateTime>();

		/// <summary>
		/// Merges the bend material names of Material.All with the "Name" of each entry in the
		/// "All" list of material.curl. The copy under DataDir\System is preferred, and the core
		/// package copy is the fallback. Names are kept case-insensitively distinct, so "Steel" and
		/// "STEEL" count once, and the result is sorted.
		/// </summary>
		public static IEnumerable<string> BendMaterials
		{
			get
			{
				var curl = Internal.CurlFile.Load(Path.Combine(DataDir, @"System\material.curl")) ??
					Internal.CurlFile.Load(PX.OpenRead("fxwad:core/material.curl"));
				var bmtls = Material.All.Select(x => x.BendMaterial).NonNull().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
				if (curl != null)
					((List<object>)curl.Get("All")).Select(x => ((IDictionary<string, object>)x).GetS("Name"))
						.ForEach(x =>
						{
							if (!bmtls.Contains(x, StringComparer.OrdinalIgnoreCase))
								bmtls.Add(x);
						});
				bmtls.Sort();
				return bmtls;
			}
		}

		/// <summary>
		/// Any exception from Sys.FluxVersion yields an empty string, which IsReady reads as not
		/// ready.
		/// </summary>
		public static string BuildNo
		{
			get
			{
				try
				{
					return Sys.FluxVersion;
				}
				catch
				{
					return "";
				}
			}
		}

		/// <summary>
		/// A new source is created after MakeThumbnail or MakeDwgThumbnail cancels and clears sCTS,
		/// so each request gets its own token.
		/// </summary>
		static CancellationTokenSource CTS => sCTS ??= new CancellationTokenSource();

		static string sFlavor = null;
		public static string EngineFlavor => PX.DeveloperMC ? "Dev" : "Engine";
		/// <summary>
		/// Resolved once and cached. The first line of a Flux.flavor file beside the executable,
		/// trimmed, wins. Otherwise it is "Dev" when FLUXDEVELOPER is "1", else "Flux". An empty
		/// flavor file gives a null first line and falls through to the environment check.
		/// </summary>
		public static string Flavor
		{
			get
			{
				if (sFlavor is not null)
					return sFlavor;
				if (EXEPath.IsFile())
					if (Path.Combine(Path.GetDirectoryName(EXEPath), "Flux.flavor") is var path && path.IsFile())
						sFlavor = File.ReadAllLines(path).FirstOrDefault()?.Trim();
				if (sFlavor is null)
				{
					if (Environment.GetEnvironmentVariable("FLUXDEVELOPER") == "1")
						sFlavor = "Dev";
					sFlavor ??= "Flux";
				}
				return sFlavor;
			}
		}

		/// <summary>
		/// True only when a "flux" process exists and its main window is visible, so an instance
		/// with no window handle counts as not running.
		/// </summary>
		public static bool IsRunning
		{
			get
			{
				var proc = FindProc();
				if (proc is null)
					return false;
				if (proc.MainWindowHandle == IntPtr.Zero)
					return false; // no window handle;
				return SafeNativeMethods.IsWindowVisible(proc.MainWindowHandle);
			}
		}

		/// <summary>
		/// Compares the target's current time from GetTime with the cached one. Example: a first
		/// call sees time T, finds no entry, stores T and returns true; a second call finds T &gt;=
		/// T and returns false. With iUpdateLast false, the cache is seeded on first sight but
		/// never advanced, so later calls keep returning true. A target that does not exist always
		/// returns false.
		/// </summary>
		public static bool IsDirty(string target, bool iUpdateLast = true)
		{
			var dt = GetTime(target);
			if (dt is null)
				return false;
			// On a miss lastModified is DateTime.MinValue, which the next condition uses to detect
			// a first sighting.
			if (sTS.TryGetValue(target, out DateTime lastModified))
				if (lastModified >= dt)
					return false;
			if (iUpdateLast || lastModified == DateTime.MinValue)
				sTS[target] = dt.Value;
			return true;
		}

		/// <summary>
		/// Tests bit value 2 of Options/SyncMode: SyncMode=3 gives 3&amp;2=2, so true; SyncMode=1
		/// gives 0, so false.
		/// </summary>
		static bool IsSyncStation => (PX.Ini.SetSection("Options").GetN("SyncMode", 0) & 2) > 0;

		public static bool HasRemnants(this Flux.API.Layout lay) => !lay.RemnantParts.IsBlank() && Lic.SheetPro;

		/// <summary>
		/// Initializes the library first. When SuppressHoops is set, only extensions in
		/// sNonHoopsFiles load directly. Any other file is converted by PEngine.exe into a
		/// temporary ".fx" copy, which is loaded before the temporary directory is disposed. The
		/// result is null if conversion throws or produces no file.
		/// </summary>
		public static Flux.API.Part OpenPart(string file)
		{
			Init();
			if (!SuppressHoops)
				return Flux.API.Part.Load(file);
			var ext = Path.GetExtension(file);
			if (!sNonHoopsFiles.Contains(ext))
			{
				using var tmp = TmpDir.New();
				try
				{
					var fxfile = tmp.Combine(Path.GetFileName(file.ChangePathExtn("fx")));

					PX.RunHiddenCommandLineApp(PX.GetLocalFile("PEngine.exe"), $"-SaveFX \"{file}\" \"{fxfile}\"",
						out _);

					if (fxfile.IsFile())
						return Flux.API.Part.Load(fxfile);
				}
				catch
				{ }

				return null;
			}

			return Flux.API.Part.Load(file);
		}

		public static bool SuppressHoops { get; set; } = false;

		static HashSet<string> sNonHoopsFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
			{ ".fx", ".dxf", ".geo", ".pdg", ".dwg", ".igs" };

		/// <summary>
		/// Resolves the target under DataDir. A file gives its last write time. A directory gives
		/// the latest of its own time and those of its immediate files; subfolders are not scanned.
		/// Anything else gives null.
		/// </summary>
		public static DateTime? GetTime(string target)
		{
			var path = Path.Combine(DataDir, target);
			if (path.IsFile())
				return File.GetLastWriteTime(path);

			if (path.IsDir())
			{
				var di = new DirectoryInfo(path);
				if (!di.Exists)
					return DateTime.MinValue;
				return new FileSystemInfo[] { di }.Concat(di.EnumerateFiles()).Max(x => x.LastWriteTime);
			}

			return null;
		}

		public static bool SyncLocal() => SyncConfig(true);

		/// <summary>
		/// Pull-only sync that also reports the manifest revision as it stands after the sync.
		/// </summary>
		public static bool SyncLocal(out ulong rvCfg)
		{
			var rv = SyncConfig(true);
			rvCfg = Confg.ManfiestRevision;
			return rv;
		}

		/// <summary>
		/// Runs under a write lock keyed on BaseDir. It pulls remote changes into DataDir and
		/// refreshes engine settings only if something arrived. Unless iOnlyLocal is set, it then
		/// pushes local changes; the result is true if either step changed anything. The finally
		/// block re-arms the change watch even when the sync throws.
		/// </summary>
		public static bool SyncConfig(bool iOnlyLocal = false)
		{
			try
			{
				return Act.TrySafeWrite(() =>
				{
					var rv = Confg.SyncLocal();
					if (rv)
						RefreshConfig();
					if (iOnlyLocal)
						return rv;
					rv |= Confg.DoPushFXConfig();
					return rv;
				}, BaseDir);
			}
			finally
			{
				Confg.WatchConfigChanges();
			}
		}

		/// <summary>
		/// Manifest entries whose kind is "0": the value is a '|'-separated list of ids, not a file
		/// hash.
		/// </summary>
		public static readonly string[] InstalledItemKeys = new[] { "InstalledMachines", "InstalledBendToolCatalogs" };

		/// <summary>
		/// Stores the absolute path and exports it as FLUXDATA so child processes started later
		/// inherit it. FConfig is then rebuilt against the new directory.
		/// </summary>
		public static void SetFluxDir(string dir)
		{
			mDataDir = Path.GetFullPath(dir);
			Environment.SetEnvironmentVariable("FLUXDATA", mDataDir);
			sConfig = new FConfig();
		}

		static FConfig Confg => sConfig ??= new FConfig();

		public static void RefreshConfig() => Confg.RefreshConfig();

		/// <summary>
		/// Raised by FConfig.OnConfigChanged after a random delay when remote FXConfig data
		/// changes.
		/// </summary>
		public static event Action RemoteConfigUpdated;

		/// <summary>
		/// Binds the remote BaseDir folder to the local DataDir. Manifest items are (name, value,
		/// kind) triples, where value is an id list for kind "0" and a content hash otherwise.
		/// </summary>
		private class FConfig : Config
		{
			public FConfig() : base(BaseDir, DataDir) {}
			public override string Name => "Flux";

			public override EFactoryData FactoryData => EFactoryData.FXConfig;

			public bool SyncLocal() => Sync(true);

			/// <summary>
			/// The targets argument is ignored; the whole config list is always returned.
			/// </summary>
			protected override IEnumerable<(string, string, int)> GetFiles(params string[] targets) => GetConfig();

			/// <summary>
			/// Kind "0" items are installed-item lists. Their ids are diffed against the marker
			/// folders present and the difference is applied. Example: InstalledMachines "5|7" with
			/// local folders 5 and 9 adds 7, removes 9 and returns true. A non-numeric id makes
			/// int.Parse throw. Other kinds go to the base implementation.
			/// </summary>
			protected override bool DoSyncWorkingCopy((string, string, string) item, EUpdate flag = EUpdate.Default)
			{
				if (item.Item3 == "0")
				{
					if (item.Item2.IsBlank())
						return false;
					var ids = item.Item2.Split('|').Select(x => int.Parse(x)).ToArray();
					switch (item.Item1.ToUpper())
					{
						case "INSTALLEDMACHINES":
							int[] installed;
							installed = GetInstalledMachines().ToArray();
							var rmvMcs = installed.Except(ids).ToArray();
							var addMcs = ids.Except(installed).ToArray();
							if (addMcs.Length > 0 || rmvMcs.Length > 0)
							{
								SyncMachines(addMcs, rmvMcs);
								return true;
							}
							break;

						case "INSTALLEDBENDTOOLCATALOGS":
							installed = GetInstalledBendTools().ToArray();
							rmvMcs = installed.Except(ids).ToArray();
							addMcs = ids.Except(installed).ToArray();
							if (addMcs.Length > 0 || rmvMcs.Length > 0)
							{
								SyncBendTools(addMcs, rmvMcs);
								return true;
							}
							break;

						default:
							break;
					}
				}
				else
					return base.DoSyncWorkingCopy(item, flag);
			  // Reached for kind "0" items with no differences or with an unrecognized key.
			  return false;
			}

			/// <summary>
			/// Ignores other factory data. It clears mLastRV, which DoPushFXConfig otherwise sets
			/// to the manifest's content revision, and schedules the RemoteConfigUpdated event
			/// after a random delay of 250 to 500.
			/// </summary>
			protected override void OnConfigChanged(EFactoryData fd)
			{
				if (fd == FactoryData)
				{
					mLastRV = 0;
					Act.Delay(FireUpdated, PX.Random(250, 500), int.MaxValue, true);
				}
			}

			static void FireUpdated() => RemoteConfigUpdated?.Fire();

			/// <summary>
			/// TSModified of the manifest last applied to engine settings, so repeated refreshes
			/// without a newer manifest do nothing.
			/// </summary>
			int TSRefresh = 0;
			internal void RefreshConfig()
			{
				Act.TrySafeWrite(() =>
				{
					var mf = Manifest;
					if (mf is null || mf.TSModified == TSRefresh)
						return;                 // no update needed
					Flux.API.Settings.RefreshConfig();
					TSRefresh = mf.TSModified;
				}, "FX.FConfig.RefreshConfig");
			}

			/// <summary>
			/// Rebuilds the remote manifest from the local config list and uploads only changed
			/// files. Without FXConfig permission it restores the working copy and returns false.
			/// mfd holds the previous manifest and mft a copy of it; each name met in the feed is
			/// removed from mft, so whatever remains at the end is an orphan deleted remotely. It
			/// returns true only when a manifest document was written.
			/// </summary>
			internal bool DoPushFXConfig()
			{
				// Refresh the DBSet - as local Flux may have changed:
				mDBSet = null;
				var dbSet = DBSet;
				var mf = Manifest;

				if (!Vault.CheckPermissions(EFactoryData.FXConfig, false))
				{
					if (RestoreWorking())
						RefreshConfig();
					return false;
				}

				var mfd = mf is null ? null : ReadManifest(Local.GetPath(mf));
				bool rv = false;
				Dictionary<string, (string, string, string)> mft = null;
				const string REMOTE = BaseDir + "/";
				DBSet.Documents.Set(BaseDir);
				if (mfd == null)
					mfd = new Dictionary<string, (string, string, string)>();
				else
					mft = mfd.ToDict(x => x.Key, x => x.Value, Compare.StrIC);
				var dirty = false;

				// If anything under Forming changed since the last check, Garnish.Flush is called
				// before those files are hashed.
				if (IsDirty("Forming"))
					Flux.API.Garnish.Flush();

				HashSet<Guid> syms = new HashSet<Guid>();
				var lfeed = GetConfig().ToArray();
				foreach (var feed in lfeed)
				{
					(string path, string name, int ts) = feed;
					var sKind = ts.ToString();
					// Installed-item entry: path carries the id list, and it is rewritten only
					// when the list differs.
					if (ts == 0)
					{
						mft?.Remove(name);
						if (!mfd.TryGetValue(name, out var curr) || curr.Item2 != path)
						{
							mfd[name] = new(name, path, sKind);
							dirty = true;
						}
					}
					else
					{
						var tsNow = DB.TSNow;
						var rem = REMOTE+name;

						var ext = path.GetPathExtn();
						var doc = dbSet.Documents[rem];
						if (mfd.TryGetValue(name, out var curr) && curr.Item3 == sKind)
						{
							mft?.Remove(name);
							continue;
						}

						using var strmFile = PX.OpenRead(path);
						if (strmFile.Length == 0)
							continue;           // can occur when updating

						mft?.Remove(name);
						var isComp = ext == ".comp" || ext == ".form";
						var isNew = false;
						byte[] thumb = null;
						Flux.API.Garnish garn = null;
						// A document missing remotely is created under the parent folder derived
						// from the remote path.
						if (doc is null)
						{
							var (fx, rf) = DBPath.GetNameAndParent(rem);
							doc = new Document
							{
								Name = fx,
								FolderID = DB.GetFolder(rf, true).ID,
								StateID = (S)4000,          // Local copy items
							};
							isNew = true;
						}

						if (isComp)
						{
							// Garnish files are matched to a garnish by file name, and the
							// document UID follows the garnish GUID.
							garn = Flux.API.Garnish.All.FirstOrDefault(x => System.IO.Path.GetFileName(x.Filename) == doc.Name);
							if (garn is not null && doc.UID != garn.GUID)
							{
								doc.UID = garn.GUID;
								isNew = true;
							}
						}
						doc.TSModified = tsNow;

						if (isNew)
							doc = DB.Save(doc);

						// When the name was not in the manifest, curr is default with a null hash,
						// so new files never match here.
						var hash = strmFile.ComputeHash().ToS();

						if (hash == curr.Item2)
							continue;

							dirty = true;

						// Sets the local file time to the document's TSModified, the same value
						// stored as the entry's kind below.
						SetTimestamp(path, doc.TSModified.TSToDT());
						Save(doc, strmFile, hash);
						mfd[name] = new(name, hash, doc.TSModified.ToString());
						
						if (isComp)
						{
							try
							{
								if (garn is null && doc.ID > (Id)0)
									garn = Flux.API.Garnish.All.FirstOrDefault(x => x.GUID == doc.UID);
								if (garn is not null)
								{
									// Identified ".form" garnishes with a layer are collected so
									// parts that use them can have their state updated after the
									// push.
									if (ext == ".form" && garn.IsIdentified && !garn.Layer.IsBlank())
										syms.Add(garn.GUID);                // FX symbols

									if (HasGL)
									{
										// In non GL scenario, skip tn generation and register
										// a discovery request.
										try
										{
											// Thumbnail at angle 45 and size 80, produced only
											// when OpenGL 3 or later is available.
											thumb = garn.MakeThumbnail(45, 80);
										}
										catch
										{
										}
									}
									// When no image could be made, a thumbnail job for the
									// document is queued instead.
									if (thumb == null)
										MiscQ.Append(doc.ID, MiscQ.EKind.MakeThumbnail, P.Document);
								}
							}
							catch (Exception) { }
						}
						if (thumb != null)
							DB.SetThumbnail(doc, thumb, 1);
					}
				}

				// Names left in mft were in the old manifest but not in the local config, so the
				// manifest must be rewritten.
				if (!mft.IsBlank())
					dirty = true;
				if (dirty)
				{
					if (!mft.IsBlank())
					{
						foreach (var orp in mft)
						{
							mfd.Remove(orp.Key);
							DB.Delete(dbSet.Documents[REMOTE + orp.Key]);
						}
					}

					// Manifest text is "1", then one "name,value,kind" line per entry. Kind "0"
					// entries come first, and each group is sorted by name because the later
					// OrderByDescending is stable. Example: InstalledMachines "5|7" and "a.comp"
					// produce "1", "InstalledMachines,5|7,0", "a.comp,<hash>,<ts>".
					var sb = new StringBuilder("1").AppendLine();
					mfd.Values.OrderBy(x => x.Item1).Select(x => (x, x.Item3 == "0")).OrderByDescending(x => x.Item2).Select(x=>x.x).ForEach(x=>sb.AppendLine($"{x.Item1},{x.Item2},{x.Item3}"));

					var makemf = mf is null;
					if (makemf)
						mf = DB.Save(new Document
						{
							Name = "Manifest",
							FolderID = DB.GetFolder(REMOTE, true).ID,
							StateID = (S)4000,
						});
					Dradetor.Config.SaveData(mf, sb.ToString().ToB());
					mManifest = mf;
					rv = true;

					if (syms.Count > 0)
						DB.Exec("UPDATE Documents SET StateID={0} WHERE Documents.ProfileID={1}" +
							" AND StateID <> {0} AND Documents.ID IN (SELECT DISTINCT DocID FROM Garnishes" +
							" WHERE GarnishID IN ({2}))", (S)1001, P.Part, syms);

					// Bump our internal RV marker to the Mft rv:
					if (mf != null)
						mLastRV = Manifest.GetContentRV();
					DB.FireEvent(EventID.Refreshed, REMOTE + EFactoryData.FXConfig, makemf ? EventOp.Created : EventOp.Edited);
					PX.Out(EOut.Info, @$"Remote {Name} config {(makemf ? "created" : "updated")}");
				}

				// Recorded after every push attempt that passed the permission check, including
				// one with no changes.
				mLastSync = DB.TSNow;

				return rv;
			}
		}

		/// <summary>
		/// Full path to the flux.exe file
		/// </summary>
		static string mEXEPath = null;
		/// <summary>
		/// Taken from the Flux/Location ini value on first use and cached.
		/// </summary>
		public static string EXEPath => mEXEPath ??= Path.Combine(PX.Ini["Flux"].GetS("Location"), "Flux.exe");

		/// <summary>
		/// Return the data directory effective for this context
		/// </summary>
		static string mDataDir = null;
		/// <summary>
		/// Read from the Flux/DataDir ini value unless SetFluxDir has set it.
		/// </summary>
		public static string DataDir => mDataDir ??= PX.Ini.SetSection("Flux").GetS("DataDir");

		public static bool IsReady
		{
			get
			{
				try
				{
					return !BuildNo.IsBlank();
				}
				catch
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Cached result: it starts as true and turns false only when the GL version string begins
		/// with a digit below '3'. Example: "4.6" gives true and "2.1" gives false. A blank or
		/// non-numeric version, or an exception, leaves it true.
		/// </summary>
		static bool? mHasGL = null;
		public static bool HasGL
		{
			get
			{
				if (mHasGL != null)
					return (bool)mHasGL;
				try
				{
					mHasGL = true;
					var glv = Flux.OpenGL.GL.GetString(Flux.OpenGL.EStringName.Version);
					if (!glv.IsBlank() && char.IsNumber(glv[0]))
						mHasGL = glv[0] >= '3';
				}
				catch
				{
				}
				return (bool)mHasGL;
			}
		}

		/// <summary>
		/// Outside developer mode remapping is forced, so id 13 becomes 120067. In developer mode
		/// it happens only when iRemapDevID is set. Ids not in DevMacIDs are returned unchanged.
		/// </summary>
		internal static int GetMacID(int id, bool iRemapDevID = false)
		{
			if (!PX.DeveloperMC)
				iRemapDevID = true;
			if (iRemapDevID && DevMacIDs.TryGetValue(id, out var nx))
				id = nx;

			return id;
		}

		static Dictionary<int, int> DevMacIDs = new Dictionary<int, int>()
		{
			[13] = 120067,
			[16] = 120076,
			[10] = 110001,
			[8]  = 110002,
		};

		/// <summary>
		/// Ids classed as Cut by ReadAllMachines and exempt from the Machine.Available type
		/// override in GetMachines.
		/// </summary>
		static readonly List<int> sLaserMachines = new List<int>() { 32, 1030, 1031 };

		/// <summary>
		/// Return a running flux.exe if any.
		/// </summary>
		/// <returns></returns>
		public static Process FindProc()
		{
			// Any second "flux" process is ignored.
			return Process.GetProcessesByName("flux").FirstOrDefault();
		}

		/// <summary>
		///  Used when loading up initial config.  using an FXCmd is
		///  more expensive than just parsing out response.ini to get it.. 
		/// </summary>
		/// <returns></returns>
		public static IEnumerable<(string name, string path, int ts)> GetConfigUsingFXCmd()
		{
			// Asks the engine for its config and yields installed-item lists first, with commas
			// turned into '|' and kind 0. It then yields one entry per reported file, whose
			// timestamp is the local file's write time or, if the file is missing, the reported
			// Revision.
			using var dir = TmpDir.New();

			var ini = FX.IssueCommand(FX.NewCommand(dir, "GetFluxConfig", ("GetInstalledItems", 1)), EngineFlavor);


			var cFiles = ini["Response"].GetN("FileCount");
			foreach (var s in InstalledItemKeys)
			{
				var Machines = ini.GetS(s);
				if (!Machines.IsBlank())
					yield return new(Machines.Replace(',', '|'), s, 0);
			}
			for (int i = 1; i <= cFiles; ++i)
			{
				var Name = ini[$"File {i}"].GetS("Name");
				var Target = ini.GetS("Target");
				var file = Path.Combine(DataDir, Target);
				var ts = file.IsFile() ? 
					File.GetLastWriteTime(file).DTToTS() : ini.GetN("Revision");

				yield return (Name, Target, ts);
			}
		}

		/// <summary>
		/// Build a flux ini for the device
		/// </summary>
		public static List<(int id, string name, string nickname, string family, float len, ETech tech, EProcess proc)> GetMachines()
		{
			Dictionary<string, MCIndex> mcx;
			mcx = Flux.API.Machine.Available.ToDict(x => x.Id, x => x);
			List<(int, string, string, string, float, ETech, EProcess)> mals = new();
			// Rows with at least four CSV fields are machines; shorter rows are family headings,
			// whose leading spaces give their nesting depth.
			IniFile ReadAllMachines(TmpDir dir)
			{
				try
				{
					var fxmc = PX.OpenRead("fxmc:manifest.txt").ReadAllLines();
					if (fxmc.IsBlank())
						return null;
					var answer = new IniFile(dir.Combine("fxmachines.ini"), "Response"){DelayedWrite = true};
					answer.Set("MachineCount", 0);
					int count = 0;
					var family = "";

					foreach (var ln in fxmc)
					{
						var pcs = ln.Trim().SplitCSV();
						if (pcs.Length >= 4)
						{
							var id = pcs[0].ToInt();
							var nm = pcs[1];
							var nick = pcs[2];

							answer[$"Machine {++count}"].Set("ID", id).Set("Name", nm).Set("Nickname", nick);
							if (!family.IsBlank())
								answer.Set("Family", family);

							// Fifteen or more fields mark a bend machine row, and field 5 is the
							// table length.
							if (pcs.Length >= 15)
							{   // id,name,A|M,wc,ws,len,depth,ton,version,code,cnc,60Series,params,OCX64,OCX32,context
								var bendTech = nick.Contains("BM") ? "BendCell" : "Bend";
								answer.Set("Technology", bendTech);
								answer.Set("TableLength", pcs[5]);
							}
							else if (nm.ContainsIC("TruBend Center") || nm.ContainsIC("Fold"))
								answer.Set("Technology", "Fold");
							else if (nm.ContainsIC("Laser") || nm.ContainsIC("Punch") || sLaserMachines.Contains(id))
								answer.Set("Technology", "Cut");
						}
						else
						{
							// Example: with family "Laser/2D" and the line "  X", the two leading
							// spaces copy "Laser" and "2D", then "/X" is appended, giving
							// "Laser/2D/X". A heading with no leading space starts a new top-level
							// family.
							if (ln.StartsWith(" "))
							{
								var fams = family.Split('/');
								family = "";
								if (fams.Length > 0)
								{
									for (int i = 0; i < ln.Length; i++)
									{
										if (ln[i] != ' ')
											break;
										if (i > 0)
											family += "/";
										family += fams[i];
									}
								}
								family += "/";
							}
							else
								family = "";
							family += pcs[0].Trim();

						}
					}
					// The count is written only after every row is added, since it is not known
					// until the loop ends.
					answer.DelayedWrite = false;
					answer["Response"].Set("MachineCount", count);
					return answer;
				}
				catch{}
				return null;
			}
			using var dir = TmpDir.New();
			var ini = ReadAllMachines(dir) ?? FX.IssueCommand(FX.NewCommand(dir, "ListAllMachines", ("IncludeAll", 1)), EngineFlavor);

			var count = ini["Response"].GetN("MachineCount");
			for (int i = 1; i <= count; ++i)
			{
				ini.Section = $"Machine {i}";

				var idx = ini.GetS("ID");
				if (!int.TryParse(idx, out var id))
					continue;
				if (!Lic.IsAllowed(id))
					continue;

				var fam = ini.GetS("Family");
				var tech = ini.GetS("Technology");
				var name = ini.GetS("Name");

				// Cut technology or a Laser family marks a cutting machine, but the type in
				// Machine.Available overrides this except for sLaserMachines.
				var tc = tech.EqualsIC("Cut") || fam.ContainsIC("Laser");
				if (!sLaserMachines.Contains(id) && mcx.TryGetValue(idx, out var idxm))
					tc = idxm.Type == "Cut";
				
				var ml = tc ? ETech.Laser : ETech.Bend;

				if (tech.EqualsIC("Fold"))
					ml = ETech.Fold;
				else if (tc)
				{
					if (fam.ContainsIC("punch") || name.ContainsIC("punch"))
						ml = ETech.Punch;
				}

				if (ml == ETech.Punch)
					continue;

				var mp = tc ? EProcess.CutCam : EProcess.Bend;

				mals.Add((id, name, ini.GetS("Nickname"), fam, ini.GetF("TableLength"), ml, mp));
			}
			return mals;
		}

		/// <summary>
		/// Installed folders are reconciled with the machines KeepFluxMachine accepts: extra
		/// folders are removed and missing ones added.
		/// </summary>
		public static bool SyncMachines()
		{
			var inst = GetInstalledMachines().ToArray();
			var avl = Machine.All.Where(x=>KeepFluxMachine(x)).Select(x => x.ID);
			var rmvMcs = inst.Except(avl);
			var addMcs = avl.Except(inst);

			return SyncMachines(addMcs, rmvMcs);
		}

		/// <summary>
		/// Keeps any non-MCAM machine that is enabled or still has active layouts.
		/// </summary>
		static bool KeepFluxMachine(Machine mc)
		{
			if (mc.IsEnabled && !mc.IsMCAM)
				return true;
			if (!mc.IsMCAM && EntityUtils.HasActiveLayouts(mc))
				return true;

			return false;
		}

		public static IEnumerable<int> GetInstalledMachines() => GetInstalled("Machine");
		public static IEnumerable<int> GetInstalledBendTools() => GetInstalled("BendTools");

		/// <summary>
		/// Yields only subfolders with an integer name that contain marker.bin; a missing item
		/// folder yields nothing.
		/// </summary>
		static IEnumerable<int> GetInstalled(string item)
		{
			var path = Path.Combine(DataDir, item);
			if (!path.IsDir())
				yield break;
			foreach (var dir in Directory.GetDirectories(path))
			{
				if (Path.Combine(dir, "marker.bin").IsFile() && 
					int.TryParse(Path.GetFileName(dir), out var id))
						yield return id;
			}
		}

		static bool SyncMachines(IEnumerable<int> add, IEnumerable<int> rmv) => SyncItems(add, rmv, "Machine");
		static bool SyncBendTools(IEnumerable<int> add, IEnumerable<int> rmv) => SyncItems(add, rmv, "BendTools");

		/// <summary>
		/// Returns false without changes when DataDir is missing; engine config is refreshed only
		/// if some marker changed.
		/// </summary>
		static bool SyncItems(IEnumerable<int> add, IEnumerable<int> rmv, string name)
		{
			if (!DataDir.IsDir())
				return false;
			bool rv = false;
			foreach (var id in rmv)		// remove first to release machines used
				rv |= SetMarker(id, false, name);
			foreach (var id in add)
				rv |= SetMarker(id, true, name);
			if (rv)
				RefreshConfig();
			return rv;
		}

		/// <summary>
		/// The folder is named by the remapped GetMacID id, while the lock key uses the id as
		/// given. It returns true when the marker's presence differed from iEnable before any
		/// change. On disable, the folder is deleted only once no files remain, and a failed delete
		/// is ignored.
		/// </summary>
		static bool SetMarker(int id, bool iEnable, string dir)
		{
			string oid, path;
			var macID = FX.GetMacID(id);
			oid = macID.ToString();
			path = Path.Combine(DataDir, dir, oid);
			var marker = Path.Combine(path, "marker.bin");
			if (iEnable != marker.IsFile())
			{
				using var wlck = IPLock.AcquireWrite("PX.SetMarker." + dir + "." + id);
				if (iEnable && !marker.IsFile())
				{
					Directory.CreateDirectory(path);
					// Opening and disposing the stream leaves an empty marker file.
					using var wrt = File.OpenWrite(marker);
				}
				else
				{
					if (marker.DeletePath() && Directory.GetFiles(path).IsBlank())
						try { Directory.Delete(path); } catch { }
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Start flux.exe with the given command line
		/// </summary>
		/// <param name="args">Command line</param>
		/// <param name="flavor"></param>
		/// <returns>The already running flux.exe process if any, otherwise the started one</returns>
		public static Process Exec(string args) => Exec(args, out _);
		public static Process Exec(string args, out bool newproc) => Exec(args, null, out newproc);
		/// <summary>
		/// A null flavor means Flavor, and "-" means "Engine" if flux is already running, else
		/// Flavor. Local config is synced first. Arguments with a space are wrapped in quotes. A
		/// new process is always started, but an already running one is returned instead, with
		/// newproc false.
		/// </summary>
		public static Process Exec(string args, string flavor, out bool newproc)
		{
			Process proc;
			proc = FindProc();
			newproc = proc == null;
			if (flavor is null)
				flavor = Flavor;
			else if (flavor == "-")
				if (proc != null)
					flavor = "Engine";
				else
					flavor = Flavor;

			SyncLocal();

			if (args.Contains(' '))
				args = '"' + args + '"';
			var started = Process.Start(EXEPath, " -flavor=" + flavor + " " + args);

			if (proc != null)
				started = proc;
			return started;
		}

		/// <summary>
		/// Shared command folder, emptied at the start of each IssueCommand(string, ...) call.
		/// </summary>
		static readonly TmpDir mTmpDir = TmpDir.New("FXCmds");

		/// <summary>
		/// True only when the ".fxresp" response exists and its Header/Completed value is above
		/// zero.
		/// </summary>
		public static bool IssueCommand(string cmd, params (string arg, object value)[] args)
		{
			mTmpDir.Delete();
			var ini = IssueCommand(NewCommand(mTmpDir, cmd, args));
			if (!ini.Filename.IsFile())
				return false;
			
			return ini["Header"].GetN("Completed", 0) > 0;
		}

		/// <summary>
		/// Generate a command file for flux to read then run the command line and wait
		/// for it to complete.  <paramref name="iniIn"/> is as returned from NewCommand
		/// </summary>
		/// <param name="iniIn">ini file with sections Header, Command, Fixture</param>
		/// <returns>The response ini file</returns>
		public static IniFile IssueCommand(IniFile iniIn, string flavor = null)
		{
			SyncLocal();
			var pf = iniIn.Filename;

			if (flavor.IsBlank())
				flavor = Flavor;

			var args = $"-flavor={flavor} \"{pf}\" -monitor={PX.ScreenNo}";

			PX.RunHiddenCommandLineApp(EXEPath, args, out var exitCode);
			return new IniFile(pf.ChangePathExtn("fxresp"), "");
		}

		/// <summary>
		/// Seeded on first use from the agent id. Example: AgentID 3 makes the first command
		/// 300001.fxcmd and the next 300002.fxcmd.
		/// </summary>
		static int JobId = 0;
		/// <summary>
		/// Generate a command file for flux to read (See Sections)
		/// </summary>
		/// <returns>A predefined Ini file of job spec for Flux</returns>
		/// <remarks>
		/// [Header]
		/// Type=FluxCommandFile
		///  
		/// [Command]
		/// Type=Flatten			; Flatten,  Traverse
		/// Anyobject=#-object-#	; e.g. Garnish=387:992:17:1
		/// </remarks>
		public static IniFile NewCommand(string dir, string cmd, params (string arg, object value)[] args)
		{
			if (JobId == 0)
				JobId = PX.AgentID * 100000;
			++JobId;
			var fname = Path.Combine(dir, JobId + ".fxcmd");
			var content = new StringBuilder("[Header]").AppendLine().
					AppendLine("Type=FluxCommandFile").
					AppendLine("[Command]").
					AppendLine($"Type={cmd}").
					AppendLine($"JobId={JobId}");

			foreach (var (arg, value) in args)
				content.AppendLine($"{arg}={value}");

			File.WriteAllText(fname, content.ToString());

			return new IniFile(fname, "Command");
		}

		#region Asynchronous

		/// <summary>
		/// Cancels any earlier pending request, so a superseded request returns null after its
		/// background load. Flux files use their own embedded thumbnail when present. Other files
		/// are loaded with OpenPart on a worker thread and rendered with the theme background. Any
		/// failure yields null.
		/// </summary>
		public static async Task<byte[]> MakeThumbnail(string file, int cx, int cy)
		{
			if (sCTS != null)
			{
				sCTS.Cancel();
				sCTS = null;
			}
			if (!file.IsFile())
				return null;

			byte[] answ = null;

			#region For a .fx file, use its own thumbnail
			if (file.IsFluxFile())
				if ((answ = GetFXThumbnail(file)) != null)
					return answ;
            #endregion

            try
			{
				var part = await Task.Run(() =>
				{
					if (CTS.Token.IsCancellationRequested)
						return null;
					try
					{
						return FX.OpenPart(file);
					}
					catch
					{
					}
					return null;
				}, CTS.Token);
				if (CTS.Token.IsCancellationRequested)
					return null;
				if (null != part)
					return part.MakeThumbnail(new Size2(cx, cy), Theme.ThumbnailBgrd);
			}
            catch { }
                return null;
		}

		public static byte[] MakeThumbnail(this Flux.API.Part P) => P.MakeThumbnail(PX.StdThumbSize, Color32.Transparent);

		/// <summary>
		/// Renders flat when asked or when GL is missing. The 3D size is DPI-scaled: 100x80 at
		/// scale 1.5 becomes 150x120. The flat path first tries to unfold to 2D and then draws the
		/// drawing at the unscaled size. The 3D path renders the solid or surface model at view
		/// angles -60 and 45, and falls back to the drawing when the part has neither.
		/// </summary>
		public static byte[] MakeThumbnail(this Flux.API.Part P, Size2 size, Color32 bgrd, bool iFlat = false)
		{
			if (P is null)
				return null;

			if (!iFlat)
				iFlat = !HasGL;
			Sys.InitLibrary();
			var cx = ((size.X * PX.DPIScale)).RoundN();
			var cy = ((size.Y * PX.DPIScale)).RoundN();
			Flux.API.Figure figure = null;
			Flux.API.Color32 bkground = new Flux.API.Color32(bgrd.A, bgrd.R, bgrd.G, bgrd.B);

            if (iFlat)
            {
                try
                {
					P.UnfoldTo2D(false);
                }
                catch
                {
                }

				return P.MakeDwgThumbnail(size.ToNPt(), bgrd, UseMMFThumbnailsForFlats);
			}


            var mdl = P.Model ?? P.SurfaceModel;
            if (mdl is not null)
            {
                try
                {
                    figure = mdl.GetThumbnail(bkground, cx, cy, -60, 45);
                }
                catch { }
            }
            else
            {

                return P.MakeDwgThumbnail(size.ToNPt(), bgrd, UseMMFThumbnailsForFlats);
            }
            return figure?.ToBytes("png");
		}
		/// <summary>
		/// Also cancels a pending asynchronous thumbnail. Unfolding is attempted only when the part
		/// has no drawing yet.
		/// </summary>
		public static byte[] MakeDwgThumbnail(string file, int cx, int cy, bool usemmf)
		{
			if (sCTS != null)
			{
				sCTS.Cancel();
				sCTS = null;
			}
			if (!file.IsFile())
				return null;
			try
			{
                Flux.API.Part part = null;
                if (file.IsFluxFile())
                    using (var str = PX.OpenRead(file))
                        part = Flux.API.Part.LoadFX(str);
                else
                    part = FX.OpenPart(file);

                if (part is not null)
				{
					try
					{
                        if (part.Dwg == null)
							part.UnfoldTo2D(false);
					}
					catch
					{
					}
					return part.MakeDwgThumbnail(new NPoint2(cx, cy), Theme.ThumbnailBgrd, usemmf);
				}
            }
			catch{}
            return null;
		}

		/// <summary>
		/// Uses the drawing's own renderer with GL unless MMF rendering is requested; otherwise it
		/// renders through Hub. Both return PNG bytes, or null when there is no drawing or
		/// rendering fails.
		/// </summary>
		public static byte[] MakeDwgThumbnail(this Flux.API.Part part, NPoint2 nsize, Color32 bg, bool usemmf)
		{
			if (null == part.Dwg)
				return null;
			try
			{
                if (HasGL && !usemmf)
					return part.Dwg.GetThumbnail(nsize.X, nsize.Y, new Flux.API.Color32(bg.A, bg.R, bg.G, bg.B))?.ToBytes("png");
				else
					return Hub.RenderToFigure(part, nsize, null, false)?.ToBytes("png");
			}
			catch
			{
			}
            return null;
		}

		/// <summary>
		/// A thumbnail can lag behind the change in garnish. Ensure the thumbnail fully represents the data, and
		/// regenerate it otherwise
		/// </summary>
		/// <param name="G"></param>
		/// <param name="angle"></param>
		/// <param name="size"></param>
		/// <returns></returns>
		public static byte[] LoadThumbnail(this Flux.API.Garnish G, double angle, int size)
		{
			// Grab existing image
			byte[] ans = null;
            Document doc = null;
			if (!G.GUID.IsEmpty())
			{
                doc = DB.FetchOne<Document>("UID={0}",G.GUID);
				if (doc != null)
					ans = DB.GetThumbnail(doc);
            }
			if (!HasGL)
				return ans;

			// If it's missing or small, regenerate:
			var regen = ans;
			// A stored image under 500 bytes is regenerated only if the bitmap loader reports it
			// invalid; if no loader is set, it is kept.
			if (ans != null && ans.Length < 500)
			{
				if (Figure.LoadBitmap?.Invoke(new MemoryStream(ans))?.IsValid == false)
					regen = null;
				if (regen != null)
					return ans;
			}
			if (regen is null)
            {
				// A regenerated image is saved back only when a document was found.
				ans = G.MakeThumbnail(angle, size);
				if (ans != null && doc != null)
					DB.SetThumbnail(doc, ans, 1);
            }
			return ans;
		}

		public static byte[] MakeThumbnail(this Flux.API.Garnish G, double angle, int size)
		{
			var fig = G.GetThumbnail(angle, size);

			return fig.ToBytes("png");
		}
		static CancellationTokenSource sCTS;
		#endregion
		#region Startup Synchronous
		public static void Init() => Init(null);

		/// <summary>
		/// The write lock serializes concurrent first calls; only the first call does any work.
		/// </summary>
		public static void Init(Window win)
		{
			Act.TrySafeWrite(() => DoInit(win), "Flux.Init");
		}

		static  bool sInitialized = false;
		static void DoInit(Window win)
        {
			// The flag is set before the work, so a call to Init made during initialization
			// returns at once.
			if (sInitialized)
				return;
			sInitialized = true;
			
            Locking.API.Lock.IsAegisLicensed();
            // Reset the username cache in flux_api
			var username = Environment.GetEnvironmentVariable("pxuserkey");
			// The pxuserkey variable is used only when it names a known user; otherwise the
			// database user name is used.
			if (User.Get(username) is null)
				username = DB.UserName;
			var glib = (win is not null ? ELib.TimerControl : ELib.Flux) |
				(!PX.DeveloperMC ? ELib.LocalEngine : 0) | ELib.SynchronousUpdate;

			bool useFlux = false;
			// With a window the timer-driven library is used, and the Flux library is added only
			// when GL is available. In that case a Rect.dxf thumbnail is made below as a startup
			// check.
			if (!glib.HasFlag(ELib.Flux) && HasGL)
			{
				glib |= ELib.Flux;
				useFlux = true;
			}

			Library.Init(glib, win, DataDir);
            SyncLocal();
			// Don't SyncWorkingCopy here - since it may (likely) have
			// undesired side effect of overwriting local changes to Techs
			// Units
			SyncUnit();

			SetUsername(username);

            try
			{
				if (useFlux)
				{
					// Rect.dxf is an essential file when HasGL - use
					// to Bootstrap check
					string file = "";
					if ((file = PX.GetEtc("Rect.dxf")).IsFile())
						MakeDwgThumbnail(file, 100, 100, false);
				}
			}
			catch (Exception e)
			{
				e.LogToFile();
			}
		}

		static INI Notes = null;

		static bool sWatchingSettingsChanges = false;
		/// <summary>
		/// Ignored until initialization has run.
		/// </summary>
		public static void SetUsername(string user)
		{
			if (sInitialized)
				Flux.API.Settings.UserName = user;
		}

		/// <summary>
		/// The engine unit is set only when it differs. DXF units are synced only when import
		/// settings are passed.
		/// </summary>
		public static void SyncUnit(ImportSettings set = null)
		{
			Flux.API.EUnit u = (Flux.API.EUnit)PX.Unit;
			if (Flux.API.Settings.Unit != u)
				Flux.API.Settings.Unit = u;
			SetFXDefaultUnit(PX.Unit);
			if (set != null)
			{
				var d = (Flux.API.EUnit)set.DXFUnit;
				if (d != Flux.API.Settings.DXFUnit)
					Flux.API.Settings.DXFUnit = d;
			}
		}

		/// <summary>
		/// The Notes.ini path is fixed at first use, and the file is written only if it already
		/// exists and its Unit differs, ignoring case.
		/// </summary>
		public static void SetFXDefaultUnit(EUnit unit)
		{
			Notes ??= new INI(Path.Combine(DataDir, "Recent", "Notes.ini"), "Basic");
			if (Notes.Filename.IsFile())
			{
				var u = unit.ToString();
				if (!Notes["Basic"].GetS("Unit").EqualsIC(u))
					Notes.Set("Unit", u);
			}
		}

		#endregion Startup Synchronous

		#region Property Changed Listeners

		static bool? mUseMMFThumbnailsForFlats = null;
        /// <summary>
        /// Cached until a Settings change clears it; the first read also subscribes to those
        /// changes.
        /// </summary>
        static bool UseMMFThumbnailsForFlats
        {
            get
            {
				WatchSettingsChanges();
				var rv = mUseMMFThumbnailsForFlats.GetValueOrDefault();
				if (mUseMMFThumbnailsForFlats is null)
					return (bool)(mUseMMFThumbnailsForFlats = PX.Settings.Import.UseMMFThumbnailsForFlats);
				return rv;
			}
        }

        static void WatchSettingsChanges()
		{
			if (sWatchingSettingsChanges)
				return;
			sWatchingSettingsChanges = true;

			PX.FactoryDataChanged += OnFactoryDataChanged;
		}

		
		static void OnFactoryDataChanged(EFactoryData data, object arg2, object arg3)
		{
			if (data == EFactoryData.Settings)
				mUseMMFThumbnailsForFlats = null; // reevaluate next usage
		}
        
		/// <summary>
		/// Empty data directories get an installation of a bendtool library that is expected to always be there
		/// </summary>
		public static void EnsureBTL()
		{
			if (!Machine.Available.Any(x=>x.Tech == ETech.Bend))
				return;
			if (BTLIndex.Installed.IsBlank())
			{   // BTL not added
				BToolLibrary.Install(1);
				var lex = BTLIndex.Installed;
			}
		}

        #endregion Property Changed Listeners

    }

}
