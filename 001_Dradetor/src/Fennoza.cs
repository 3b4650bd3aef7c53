/*
 * Brings an installation into a working state and keeps machine, material and settings data
 * consistent with the external CAM and Flux data folders. CheckAndInstall is the entry point. It
 * checks the server connection, installs or upgrades the database on server systems, and checks
 * for application updates on clients. It then validates the data folder and license, seeds or
 * syncs machines, materials and configuration, and finally configures the external links. Machine
 * creation flows through MakeMachine and SetMachines, which reconcile Machine.All with the Flux
 * and CAM installs. ImportSettings unpacks a settings archive into the matching data folders and
 * then re-syncs configuration and sheets.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Flux.API;
using Microsoft.Win32;
using Aegis.API;

namespace Dradetor
{
	public partial class Fennoza
	{
		/// <summary>
		/// Key in DB.Strs that holds the schema version last applied; ApplySchemaUpdates compares
		/// it with BA.SchemaVersion and rewrites it on success.
		/// </summary>
		private const string SchemaVersionKey = "pxSchemaVersion";
		/// <summary>
		/// Backing store for LastInstallationOK; it is set only when CheckAndInstall reaches its
		/// success path.
		/// </summary>
		private static bool mInstallationOK = false;
		/// <summary>
		/// Locator currently registered by PlugLegacyMCAM, kept so that the next call can remove it
		/// before registering another.
		/// </summary>
		private static FileStmLocator sLegacyMCAMStorage = null;

		/// <summary>
		/// Errors found along the way are appended to the caller's list when one is given, so the
		/// caller can inspect them after a false return or a license exception.
		/// </summary>
		public static bool CheckAndInstall(List<ESetupError> errors = null)
		{
			errors = errors ?? new List<ESetupError>();

			// Nothing else can run without the server, so a failed connection stops setup before
			// any database or file work.
			if (!CheckConnection(false))
			{
				errors.Add(ESetupError.ConnectionError);
				return false;
			}

			BA.GetInstalledApps(false);
			
			bool newdb = false;

			if (BA.IsServerSystem())
			{
				// Selects the Database section of the application ini before the install step,
				// which reads database settings from it.
				BA.Ini.Section = "Database";

				// InstallDB returns true only when it actually created the database, so newdb
				// marks a first run that needs the seeding below.
				newdb = InstallDB();

				if (!DatabaseOK)
				{
					errors.Add(ESetupError.DBNotInstalled);
					return false;
				}

				var pendingVersion = DB.Strs[SchemaVersionKey];

				// Any difference between the stored and the built-in version triggers an upgrade;
				// ApplySchemaUpdates decides whether that direction is allowed.
				if (pendingVersion != BA.SchemaVersion)
				{
					var res = ApplySchemaUpdates(pendingVersion, BA.SchemaVersion);

					if (res != ESetupError.None)
					{
						errors.Add(res);
						return false;
					}
				}
			}
			else
			{
				// The count includes any errors the caller passed in, so a non-empty incoming list
				// skips the update check.
				if (errors.Count == 0)
				{
					var err = CheckAndUpdate();

					if (err != ESetupError.None)
					{
						errors.Add(err);
						return false;
					}
				}
			}

			// A missing System folder under the data dir is reported as a missing developer lock
			// in developer mode and as a missing data source otherwise.
			if (!Path.Combine(PX.DataDir, "System").IsDir())
			{
				errors.Add(BA.DeveloperMC ? ESetupError.DevLockMissing : ESetupError.DataSourceMissing);
				return false;
			}

			//-------------------------------------------------------------------------------

			if (!Lic.Valid)
			{
				errors.Add(ESetupError.LicenseNotAvailable);
				// The error is recorded in the list before the throw, so a caller catching
				// LicenseException still sees LicenseNotAvailable.
				throw new LicenseException(Lic.Status);
			}

			//-------------------------------------------------------------------------------

			if (newdb)
			{
				// Fresh database: users are cleared first, and setup stops if that leaves no
				// current DB.User, since the resets below run as that user.
				User.ClearAll(LastInstallationOK);

				if (DB.User == null)
				{
					return false;
				}
				else
				{
					Customer.ClearAll();
					Sheet.ResetDB();

					CheckExistingFluxInstall();

					SplShape.Reset();
					SplShape.Save();

					Turret.Reset();
					Turret.Save();

					MCAM.SaveConfig();
					Config.Sync();
				}
			}
			else
			{
				// On an existing database only local config is refreshed; the Flux import prompt
				// is offered only to users holding the Installs permission.
				Config.SyncLocal();

				if (Vault.CheckPermissions(EPermit.Installs))
				{
					CheckExistingFluxInstall();
				}
			}

			//------------------------------------------------------------------------------

			if (!FX.IsReady)
			{
				// FX problems are recorded but do not return early, so material import and sheet
				// cleanup still run; the collected error then sends control to the failure branch.
				if (!FX.EXEPath.IsFile())
				{
					errors.Add(ESetupError.FXNotInstalled);
				}
				else
				{
					errors.Add(ESetupError.FXNotReady);
				}
			}
			else if (newdb)
			{
				FX.Init(PX.MainWin);
				FX.EnsureBTL();
				FX.SyncConfig();
			}

			//---------------------------------------------------------------------

			var mcam = MCAM.IsReady;

			// Materials are imported from the Flux data only when none exist, and the CAM material
			// list is filled only when it is empty, so existing edits are not overwritten.
			if (Material.All.IsBlank())
			{
				ImportMaterials();
			}

			if (Material.MCAM.IsBlank())
			{
				var list = MCAM.LoadMaterials();

				if (!list.IsBlank())
				{
					Material.AddToCAM(list);
					Material.SaveAll();
				}
			}

			//---------------------------------------------------------------------

			if (Sheet.All.Any(x => x.Editing > 0))
			{
				Sheet.StopEditing(true);
			}

			//---------------------------------------------------------------------
			
			if (errors.Count == 0)
			{
				//---------------------------------------------------------------------

				if (newdb)
				{
					// Config is synced a second time because the steps above may have changed
					// machines, materials or FX settings.
					Config.Sync();
				}
				else
				{
					Config.SyncLocal();
				}

				ConfigureLinks();

				if (MCAM.IsReady)
				{
					PlugLegacyMCAM();
				}

				//---------------------------------------------------------------------

				if (!System.Environment.GetCommandLineArgs().Contains("-delaymonitor") && !BA.Testing)
				{
					PMonitor.Start();
				}

				//---------------------------------------------------------------------

				return LastInstallationOK = DatabaseOK;
			}
			else
			{
				// On failure, machines are still seeded from the Flux folders when the list is
				// empty.
				if (Machine.All.Count == 0)
				{
					ImportMachines();
				}

				return false;
			}
		}

		//---------------------------------------------------------------------------------------

		private struct MtlKey
		{
			public string Name;
			public double Thk;

			public MtlKey(string name)
			{
				Name = name;
				Thk = 0;
			}

			public override string ToString()
			{
				return $"{Name},{Thk}";
			}

			public override int GetHashCode()
			{
				return ToString().GetHashCode();
			}

			public override bool Equals(object obj)
			{
				return (obj is MtlKey)
					&& ((MtlKey) obj).Name == Name
					&& Thk.EqThk(((MtlKey) obj).Thk);
			}
		}

		//---------------------------------------------------------------------------------------

		private static ESetupError ApplySchemaUpdates(string from, string to)
		{
			// Reads the fractional part of a version as an integer by stripping the leading zero
			// and separator from its text. For example, 1.25 gives x=1 and "0.25", trimmed to
			// "25", so the result is 25. For 2.0 the text "0" trims to empty, TryParse fails and
			// the result is 0. The comma in the trim set covers cultures that use a decimal comma.
			int Decimal(double d)
			{
				var n = 0;
				var x = (int) d;
				var s = Math.Round(d - x, 6).ToString().TrimStart('0', '.', ',');

				int.TryParse(s, out n);
				return n;
			}

			try
			{
				// A blank stored version means the schema was never stamped; the upgrade steps are
				// then skipped and the target version is simply written.
				from = from ?? ""; to = to ?? "";

				if (!from.IsBlank())
				{
					// Unparsable versions become 0 because the TryParse results are ignored.
					var from_v = 0.0; double.TryParse(from, out from_v);
					var to_v = 0.0; double.TryParse(to, out to_v);

					// A database stamped with a higher version than this build expects is refused
					// rather than downgraded.
					if (to_v < from_v)
					{
						return ESetupError.SchemaIsNewer;
					}

					if (from_v > 0 && to_v > 0 && from_v > to_v)
					{
						return ESetupError.CannotUpdateSchema;
					}

					// The integer part drives the major scripts and the decimal digits drive the
					// minor ones, so 1.25 to 3.4 applies major steps 1 and 2, then minor steps
					// from 25 to 4.
					ApplyMajorUpdates((int) from_v, (int) to_v);
					ApplyMinorUpdates(Decimal(from_v), Decimal(to_v));
				}

				// The new version is stamped only after every step succeeded; any exception leaves
				// the old stamp and returns CannotUpdateSchema.
				DB.Strs[SchemaVersionKey] = to;
				return ESetupError.None;
			}
			catch
			{
				// All exceptions from parsing, scripts or DB writes collapse into
				// CannotUpdateSchema, so the caller gets no detail.
				return ESetupError.CannotUpdateSchema;
			}
		}

		/// <summary>
		/// Applies each step from `from` up to `to` - 1. The loop only counts upward, so it relies
		/// on ApplySchemaUpdates having rejected a target below the source.
		/// </summary>
		private static void ApplyMajorUpdates(int from, int to)
		{
			if (from != to)
			{
				var us = new Internal.UpgradeScript();

				for (var v = from; v != to; v++)
				{
					// The generic upgrade script for step v runs first, then the version-specific
					// statements in the switch.
					us.ApplyFor(v);

					switch (v)
					{
						case 110:
							DB.Exec("UPDATE Documents SET StateID={1} WHERE StateID='4004' AND ProfileID={0}", (P) 1002, (S) 32767);
							break;

						case 109:
							// Failures of this statement are swallowed, so step 109 never aborts
							// the upgrade.
							try
							{
								DB.Exec("UPDATE Documents SET StateID={2} WHERE StateID={1} AND ProfileID={0}", (P) 1002, (S) 4000, (S) 3004);
							}
							catch { }
							break;

						// At step 129 the upgrade only logs a warning when Job.OrderID is not
						// positive; the loop continues regardless.
						default: if (v == 129 && Job.OrderID <= 0)
							{
								BA.Out(EOut.Warning, "Order upgrades were not applied");
							}
							break;
					}
				}
			}
		}

		private static void ApplyMinorUpdates(int from, int to)
		{
		}

		//---------------------------------------------------------------------------------------

		public static bool IntializeFromFlux()
		{
			// remove extraneous macs

			var mcs = Machine.All.OfType<NCMachine>().Where(x => !x.IsMCAM).ToList();
			var fxmcs = FX.GetInstalledMachines().ToList();
			var save = false;

			mcs.Where(x => !fxmcs.Contains(x.ID)).ForEach(x => save |= Machine.All.Remove(x));

			// machines

			save |= ImportMachines();

			if (save) Machine.SaveAll();

			// materials

			FX.Init();

			// Null-conditional: when the Flux material list is null, fxmtls is null and the
			// IsBlank check skips the material step.
			var fxmtls = Flux.API.Material.All?.Select(x => x.Name).ToList();

			if (!fxmtls.IsBlank())
			{
				// A single Flux material with no local match triggers a full material reimport and
				// regenerates the sheet stock from scratch.
				if (fxmtls.Any(x => Material.Find(x) == null))
				{
					ImportMaterials();
					Sheet.ClearAll();
					Sheet.PopulateRandom(true);
					save = true;
				}
			}

			//-----------------------------------------------------------------------------------

			if (save)
			{
				Config.Sync();
				FX.SyncConfig();
				PX.FireFactoryDataChanged(EFactoryData.Machine);

				return true;
			}

			return false;
		}

		//---------------------------------------------------------------------------------------

		public static ESetupError CheckAndUpdate()
		{
			// Declining the prompt and a failed update both report ApplicationOutOfDate, which
			// stops CheckAndInstall on client systems.
			if (ServerHasNewUpdates)
			{
				if (Hook.Ask(XLator.XL(Str.FennozaUpdate), XLator.XL(Str.NewVersionAvailable)))
				{
					if (!ApplyUpdates())
					{
						return ESetupError.ApplicationOutOfDate;
					}
				}
				else
				{
					return ESetupError.ApplicationOutOfDate;
				}
			}

			return ESetupError.None;
		}

		private static bool ApplyUpdates()
		{
			// Runs DoApplyUpdates under Act.TrySafeWrite with the given label and returns its
			// boolean result.
			return Act.TrySafeWrite(DoApplyUpdates, "Dradetor.Core.ApplyUpdates");
		}

		//---------------------------------------------------------------------------------------

		public static bool DatabaseOK
		{
			get
			{
				// Without a configured service host the database is treated as not installed, even
				// before any query is tried.
				if (BA.Ini["Service"].GetS("Host").IsBlank())
				{
					return false;
				}

				try
				{
					// Any exception while reading the flag, such as an unreachable database, is
					// treated as not installed.
					return DB.Ints["pxDBInstalled"] == 1;
				}
				catch
				{
				}

				return false;
			}
		}

		public static bool LastInstallationOK
		{
			get
			{
				return mInstallationOK;
			}

			private set
			{
				mInstallationOK = value;
			}
		}

		public static bool ServerHasNewUpdates
		{
			get
			{
				// Any difference between the locally installed app listing and the one recorded in
				// the database counts as a pending update, whichever side is newer.
				return !BA.GetInstalledApps(false).Equals(DB.GetInstalledApps());
			}
		}

		//---------------------------------------------------------------------------------------

		public static bool CheckConnection(bool iResetUrl)
		{
			try
			{
				// Passing true drops the cached connection first, forcing a fresh server lookup.
				if (iResetUrl)
				{
					Dradetor.Net.IPC.ResetConnection();
				}

				// Any exception during reset or lookup counts as no connection.
				return Dradetor.Net.IPC.GetServer() != null;
			}
			catch
			{
				return false;
			}
		}

		public static bool InstallDB()
		{
			return Act.TrySafeWrite(DoInstallDB, "Dradetor.Fennoza.InstallDB");
		}

		/// <summary>
		/// Creates the schema only when the pxDBInstalled flag is not set, so the method returns
		/// true only when it actually installed something.
		/// </summary>
		private static bool DoInstallDB()
		{
			if (!DatabaseOK)
			{
				if (BA.IsServerSystem() && !Net.Server.CheckDatabaseConnection())
				{
					return false;
				}

				// The database is reset before the install scripts run.
				DB.ResetDatabase(false);

				using (var stm = PX.OpenRead("wad:core/install.sql"))
				{
					DB.Exec(string.Join("\n", stm.ReadAllLines()));
				}

				// SQLite is assumed on a server system whose Database section names no DBServer;
				// the scripts are then adjusted for it.
				var dc = new
				{
					sqlLite = BA.IsServerSystem() && BA.Ini["Database"].GetS("DBServer").IsBlank()
				};

				// Loads a bundled script, maps varbinary(max) to image for SQLite, and runs each
				// chunk separated by the --x----x-- marker as its own statement.
				void exesql(string script)
				{
					var sql = "";

					using (var stm = PX.OpenRead("wad:core/" + script))
					{
						sql = new StreamReader(stm).ReadToEnd();
					}

					if (dc.sqlLite)
					{
						sql = sql.Replace("varbinary(max)", "image");
					}

					sql.Split("--x----x--").ForEach(q => DB.Exec(q));
				}

				exesql("metadata.sql");
				exesql("index.sql");

				// The installed flag is written after all scripts ran, so a script failure leaves
				// DatabaseOK false and the next run installs again.
				DB.Ints["pxDBInstalled"] = 1;

				// Creates the root folder "/" that the folder tree starts from.
				DB.Save(new Folder { Name = "/", Lineage = "/", AuthorName = "system" });
				return true;
			}

			return false;
		}

		//---------------------------------------------------------------------------------------

		private static bool ImportMachines()
		{
			// Machine import needs a cutting or bending license; without either, nothing is added.
			if (!Lic.Cutting && !Lic.Bending)
			{
				return false;
			}

			var added = false;
			var path = FX.DataDir;
			// Loaded lazily from FX only when the first unknown machine folder is found, and then
			// reused for the remaining folders.
			var hMCs = (List<(int ID, string, string Name, string Brand, float TableSize, ETech Tech, EProcess)>) null;

			foreach (var dir in Directory.EnumerateDirectories($@"{path}\Machine"))
			{
				// Only subfolders with numeric names are machine IDs; other folders are ignored.
				if (int.TryParse(Path.GetFileName(dir), out var mcid))
				{
					if (!Machine.All.Any(x => x.ID == mcid))
					{
						if (hMCs == null)
						{
							hMCs = FX.GetMachines();
						}

						var hMC = hMCs.FirstOrDefault(x => x.ID == mcid);
						
						// FirstOrDefault on a tuple list yields a tuple with ID 0 when no FX
						// machine matches, so 0 means "not found".
						if (hMC.ID != 0)
						{
							var name = hMC.Name;
							var brand = hMC.Brand;
							var tableSize = hMC.TableSize.ToString();
							var tech = hMC.Tech;

							// Each new machine is added to Machine.All before the next
							// NextStatusBit call, so consecutive imports get distinct status bits.
							var mc = MakeMachine(tech, mcid, name, brand, NextStatusBit(), tableSize);

							if (mc != null && !Machine.All.Contains(mc))
							{
								Machine.All.Add(mc);
								added = true;
							}
						}
					}
				}
			}

			if (added)
			{
				// Newly imported cut machines have zero width, so their stroke limits are filled
				// in from Flux.
				FixMachineStrokes();
			}

			return added;

			//-----------------------------------------------------

			bool FixMachineStrokes()
			{
				FX.Init();

				var b = false;

				foreach (CutMachine cm in Machine.All.OfType<CutMachine>().Where(x => !x.IsMCAM && x.MaxWidth == 0))
				{
					if (Flux.API.CutMachine.Get(cm.ID) is Flux.API.CutMachine hcm)
					{
						cm.MaxLength = hcm.Stroke.X;
						cm.MaxWidth = hcm.Stroke.Y;
						b = true;
					}
				}

				return b;
			}
		}

		/// <summary>
		/// Returns the lowest status bit from 0 to 254 that no NC machine uses, also counting the
		/// optional extra machines. Bits {0,1,3} give 2. When all 255 are taken it throws
		/// MachineLimitReached.
		/// </summary>
		internal static byte NextStatusBit(IEnumerable<NCMachine> more = null)
		{
			var mcs = Machine.All.OfType<NCMachine>();

			if (more != null)
			{
				mcs = mcs.Concat(more);
			}

			for (byte b = 0; b < 255; b++)
			{
				if (!mcs.Any(m => m.StatusBit == b))
				{
					return b;
				}
			}

			throw new DradetorException(XLator.XL(Str.MachineLimitReached));
		}

		/// <summary>
		/// Returns the existing machine when the ID is already present. Otherwise the new machine
		/// gets the highest NC status bit plus one, or 0 when the machine list is empty.
		/// </summary>
		private static Machine InstallMachine(ETech tech, int id, string name, string brand, string tablesize, int flags = 0)
		{
			var list = Machine.All.ToList();
			var mac = Machine.All.FirstOrDefault(x => x.ID == id);

			if (mac != null)
			{
				return mac;
			}
			else
			{
				var sb = (byte) 0;

				if (Machine.All.Count > 0)
				{
					sb = Machine.All.OfType<NCMachine>().Max(x => x.StatusBit);
					sb += 1;
				}

				mac = MakeMachine(tech, id, name, brand, sb, tablesize, flags);

				list.Add(mac);
				// The full current list plus the new machine goes through SetMachines, which adds
				// only entries it does not already know. The first machine it reports as added is
				// returned.
				return SetMachines(list.OfType<NCMachine>()).FirstOrDefault();
			}
		}

		/// <summary>
		/// With a value, it persists the legacy CAM switch after checking the Installs permission;
		/// without one, it reads the stored switch, with a missing value meaning off.
		/// </summary>
		internal static void PlugLegacyMCAM(bool? set = null)
		{
			int flag;
				
			if (set.HasValue)
			{
				Vault.AssertPermissions(EPermit.Installs);

				DB.Ints["pxUsingLegacyMCAM"] = (flag = set.Value ? 1 : 0);
			}
			else
			{
				flag = DB.Ints["pxUsingLegacyMCAM"] ?? 0;
			}

			// The previous locator is always removed first, so repeated calls never register two
			// locators for "mcam:".
			if (sLegacyMCAMStorage != null)
			{
				PX.RemoveStmLocator(sLegacyMCAMStorage);
			}

			if (flag == 0)
			{
				return;
			}
			else
			{
				// Priority 5 is given to the legacy folder locator for the "mcam:" prefix.
				sLegacyMCAMStorage = new FileStmLocator("mcam:", PX.DataDir + "/Legacy/MetaCAM") { Priority = 5 };
				PX.AddStmLocator(sLegacyMCAMStorage);
			}
		}

		/// <summary>
		/// Reconciles Machine.All with the given list. Unknown machines are added and returned;
		/// licensed machines missing from the list are removed. Flux and the CAM are then updated
		/// to match.
		/// </summary>
		public static List<Machine> SetMachines(IEnumerable<NCMachine> macs)
		{
			var list = new List<Machine>();
			if (macs.IsBlank()) { return list; }

			var mcamAdds = new Dictionary<int, bool>();

			//-------------------------------------------------------------------------------

			var mca = Machine.All.Where(x => Lic.IsAllowed(x))
								 .ToDict(x => x.Process == EProcess.Bending ? FX.GetMacID(x.ID, true) : x.ID);

			var changes = false;

			foreach (var mc in macs)
			{
				if (mca.ContainsKey(mc.ID))
				{
					// Matched entries are taken out of the map; whatever remains afterwards is a
					// machine that the new list no longer contains.
					mca.Remove(mc.ID);
				}
				else
				{
					if (mc.IsMCAM)
					{
						// True marks a CAM machine to install later; removals below record false
						// under the same MachineID.
						mcamAdds[mc.MachineID] = true;
					}

					Machine.All.Add(mc);
					list.Add(mc);

					changes = true;
				}
			}

			//-------------------------------------------------------------------------------

			foreach (var elt in mca)
			{
				// Only machines allowed by the license were mapped, so unlicensed ones are never
				// removed here.
				Machine.All.Remove(elt.Value);
				changes = true;

				if (elt.Value is CutMachine rcm && rcm.IsMCAM)
				{
					mcamAdds[rcm.MachineID] = false;
				}
			}

			//-------------------------------------------------------------------------------

			if (changes)
			{
				if (!mcamAdds.IsBlank())
				{
					// The CAM process is stopped before its machine set changes; the short sleep
					// runs only when Kill reports success.
					if (MCAM.Kill(true))
					{
						Thread.Sleep(100);
					}
				}

				FX.SyncMachines();

				// Only newly added non-CAM cutting machines are installed in Flux, and their
				// stroke and NC extension are copied back from it.
				foreach (CutMachine cm in list.Where(x => x.Process == EProcess.Cutting))
				{
					if (!cm.IsMCAM)
					{
						Flux.API.Machine.Install(cm.ID.ToString(), false);

						if (Flux.API.CutMachine.Get(cm.ID) is Flux.API.CutMachine hcm)
						{
							cm.MaxLength = hcm.Stroke.X;
							cm.MaxWidth = hcm.Stroke.Y;
							cm.NCExtension = hcm.NCExtension;
						}
					}
				}

				// Machines are saved before the CAM install calls, which use the key to choose
				// install (true) or removal (false).
				Machine.SaveAll();

				foreach (var elt in mcamAdds)
				{
					MCAM.InstallMachine(elt.Key, elt.Value);
				}
			}

			return list;
		}

		internal static NCMachine MakeMachine(ETech tech, int id, string name, string brand, byte statusbit, string tablesize, int flags = 0)
		{
			if (tech == ETech.Bend || tech == ETech.Fold)
			{
				// Bend and fold machines take a single table length; a zero length becomes 3000.
				var len = float.Parse(tablesize);

				if (len.IsZero())
				{
					len = 3000;
				}

				var b = new BendMachine(id, name, tech)
				{
					Brand = brand,
					Icon = IconName(tech, brand),
					TableLength = len,
					StatusBit = statusbit,
				};

				return b;
			}
			else
			{
				var parts = new float[] { };

				if (tablesize.IsBlank())
				{
					// A blank size for a cut machine defaults to "4000 2000". Each space-separated
					// part is rounded to a whole number.
					tablesize = "4000 2000";
				}

				parts = tablesize.Split(' ').Select(x => (float) Math.Round(double.Parse(x.Trim()))).ToArray();

				// Unless flag 0x00010000 is set, the first dimension is doubled, so "3000 1500"
				// gives MaxLength 6000 and MaxWidth 1500.
				if ((flags & 0x00010000) == 0)
				{
					parts[0] *= 2;
				}

				// Default maximum thickness is 10 for laser, 6 otherwise, and 80 for waterjet; a
				// third size part overrides all of these.
				var thk = (tech.HasFlag(ETech.Laser)) ? 10f : 6f;

				if (tech.HasFlag(ETech.Waterjet))
				{
					thk = 80;
				}

				var clen = 0f;
				var cwid = 0f;

				// With a single part, the width equals the length.
				if (parts.Length >= 1)
				{
					cwid = clen = parts[0];

					if (parts.Length > 1)
					{
						cwid = parts[1];
					}
					if (parts.Length > 2)
					{
						thk = parts[2];
					}
				}

				var m = new CutMachine(id, name, tech)
				{
					Brand = brand,
					Icon = IconName(tech, brand),
					MaxLength = clen,
					MaxWidth = cwid,
					StatusBit = statusbit,
					NCExtension = "nc",
					MaxThk = thk,
				};

				return m;
			}
		}

		//-------------------------------------------------------------------------------

		internal static string IconName(ETech tech, string brand)
		{
			// Fold machines get a fixed icon. Other techs take the brand's prefix from sIcons plus
			// a tech suffix, and fall back to a fixed name per tech when the brand is unknown.
			if (tech == ETech.Fold)
			{
				return "TrubendCenter";
			}
			else if (tech == ETech.Bend)
			{
				return (sIcons.TryGetValue(brand, out var res) ? res + "bend" : "Trubend");
			}
			else if (tech == ETech.Punch)
			{
				return (sIcons.TryGetValue(brand, out var res) ? res + "punch" : "Trupunch");
			}
			else
			{
				return (sIcons.TryGetValue(brand, out var res) ? res + "laser" : "Trulaser");
			}
		}

		/// <summary>
		/// Brand-to-icon-prefix table, looked up with the Compare.StrIC comparer.
		/// </summary>
		static readonly Dictionary<string, string> sIcons = new Dictionary<string, string>(Compare.StrIC)
		{
			["Amada"] = "amada",
			["Cincinnati"] = "cin",
			["Telnevel"] = "bystar",
			["Euromac"] = "euro",
			["Accurpress"] = "accu",
			["Muratec"] = "murata",
			["Safan"] = "safan",
			["Prima Power"] = "prima",
			["Mitsubishi"] = "mits",
			["Mazak"] = "mazak",
			["Strippit"] = "strippit",
			["JFY"] = "jfy",
			["VALROTRO"] = "valrotro",
			["Komatsu"] = "koma",
			["Ursviken"] = "ursvi",
			["RALLERIX"] = "rallerix",
			["Syvanix"] = "flex",
			["Proteck"] = "pro",
			["Messer"] = "messer",
			["Testing"] = "pro",
		};

		/// <summary>
		/// Builds or updates an NC machine from a Flux machine record. The type tag "_t" picks bend
		/// or fold. Machines are matched by name first.
		/// </summary>
		private static Machine GetMachine(IDictionary<string, object> macFX)
		{
			var mtech = ETech.None;

			switch (macFX.GetS("_t"))
			{
				case "BendMachine":
					mtech = ETech.Bend;
					break;

				case "FoldMachine":
					mtech = ETech.Fold;
					break;
			}

			var mname = macFX.GetS("Name");
			var mid = macFX.GetN("Id");

			NCMachine nMc = Machine.Get(mname) as NCMachine;

			// An unknown bend or fold machine is created only when Flux can return it by ID;
			// lookup failures leave the result null.
			if (nMc == null)
			{
				if (mtech == ETech.Fold || mtech == ETech.Bend)
				{
					object fxmc = null;

					try
					{
						if (mtech == ETech.Bend)
						{
							fxmc = Flux.API.BendMachine.Get(mid.ToString());
						}
						else
						{
							fxmc = Flux.API.FoldMachine.Get(mid);
						}
					}
					catch
					{
						fxmc = null;
					}

					if (fxmc != null)
					{
						nMc = new BendMachine(mid, mname, mtech)
						{
							TableLength = (float) macFX.GetF("TableLength"),
						};
					}
				}
			}

			// Extension, brand and material list are copied onto both existing and newly built
			// machines.
			if (nMc != null)
			{
				nMc.NCExtension = macFX.GetS("NCExtension");
				nMc.Brand = macFX.GetS("Brand");

				if (macFX.Get("Materials") is List<object> mats)
				{
					nMc.Materials = mats.Cast<string>().ToArray();
				}
			}

			return nMc;
		}

		//---------------------------------------------------------------------------------------

		private static void ImportMaterials()
		{
			var mtllst = new List<Material>();

			// Materials come from the Flux material file; when it cannot be loaded, existing
			// materials are left untouched.
			var jsmtls = Internal.CurlFile.Load(Path.Combine(FX.DataDir, 
				"System\\material.curl"));

			if (jsmtls == null)
			{
				return;
			}

			Material.Reset();

			// Each entry updates the material found by name or creates a new one. Every key is
			// copied onto it, with special handling for the keys below.
			foreach (IDictionary<string, object> setting in (List<object>) jsmtls.Get("All"))
			{
				var mtl = Material.Find(setting.GetS("Name"));

				if (mtl == null)
				{
					mtl = new Material();
					mtllst.Add(mtl);
				}

				foreach (var p in setting)
				{
					if (p.Key == "AltNames")
					{
						mtl.AltNames = ((List<object>) p.Value).Cast<string>().ToArray();
					}
					else if (p.Key == "RawMaterials")
					{
						CopyRawMtl(((List<object>) p.Value).Cast<IDictionary<string, object>>(), mtl);
					}
					else if (p.Key == "DisplayName")
					{
						// A blank DisplayName leaves FName unchanged.
						var name = p.Value?.ToString() ?? "";

						if (!name.IsBlank())
						{
							mtl.FName = name;
						}
					}
					else
					{
						// Any other key is set by field name through PX.SetField.
						PX.SetField(mtl, p.Key, p.Value);
					}
				}

				// The bend material name always mirrors the material name after import.
				mtl.BendMaterial = mtl.Name;
			}

			//------------------------------------------------------

			mtllst.ForEach(x => Material.Add(x));

			var mcamList = MCAM.LoadMaterials();

			// The CAM material list is replaced only when the CAM returns a non-empty one.
			if (!mcamList.IsBlank())
			{
				Material.MCAM.Clear();
				Material.MCAM.AddRange(mcamList);
			}

			Material.SaveAll();
		}

		/// <summary>
		/// Rebuilds a material's raw materials in file order. Existing raw materials are reused by
		/// name so their other state survives, and ones absent from the file are dropped.
		/// </summary>
		private static void CopyRawMtl(IEnumerable<IDictionary<string, object>> coll, Material mtl)
		{
			var list = new List<RawMaterial>();

			foreach (var ele in coll)
			{
				var name = ele.GetS("Name");
				var rm = mtl.RawMaterials.FirstOrDefault(x => x.Name == name);

				if (rm == null)
				{
					rm = new RawMaterial(mtl);
				}

				list.Add(rm);

				foreach (var p in ele)
				{
					if (p.Key == "AltNames")
					{
						rm.AltNames = ((List<object>) p.Value).Cast<string>().ToArray();
					}
					else
					{
						PX.SetField(rm, p.Key, p.Value);
					}
				}
			}

			mtl.RawMaterials.Clear();
			list.ForEach(rm => mtl.AddRawMaterial(rm));
		}

		//-------------------------------------------------------------------------------------

		public static void ExportSettings(string file)
		{
			// The export is written to memory first, so the target file is written only after
			// ExportSettings(stm) returns.
			using (var stm = new System.IO.MemoryStream())
			{
				ExportSettings(stm);
				System.IO.File.WriteAllBytes(file, stm.ToArray());
			}
		}

		public static void ImportSettings(string file)
		{
			MCAM.UninstallLegacy();

			// The archive is applied twice. After the first pass Machine.All is cleared and
			// pending messages are pumped, so the second pass rebuilds machines from the files
			// just written.
			for (int f = 0; f < 2; f++)
			{
				using (var stm = System.IO.File.OpenRead(file))
				{
					ImportSettings(stm);

					if (f == 0)
					{
						Machine.All.Clear();
						PX.PumpMessages();
						Thread.Sleep(50);
					}
				}
			}

			// Machine folders left without a matching machine after the import are removed.
			PurgeUnusedMachines();

			// The legacy CAM locator is switched on when the archive brought a legacy machine
			// list.
			if (Path.Combine(PX.DataDir, "Legacy/MetaCAM/Machine/machines.txt").IsFile())
			{
				PlugLegacyMCAM(true);
			}
		}

		private static void ImportSettings(Stream stm)
		{
			Vault.AssertPermissions(EPermit.Installs);

			// The SyncLocal calls run before files are overwritten; SyncAll(false) after
			// extraction pushes the imported files back.
			SyncAll(true);
			FX.RefreshConfig();

			var step = false;
			var mfound = MCAM.IsReady;

			using (var tmp = TmpDir.New())
			{
				using (var zip = new ZipArchive(stm, ZipArchiveMode.Read))
				{
					foreach (var entry in zip.Entries)
					{
						// Directory entries in the archive carry no data and are skipped.
						if (entry.Length == 0 && entry.FullName.EndsWith("/"))
						{
							continue;
						}
	
						var relpath = (string) null;
						var ndx = entry.FullName.IndexOf('/');

						if (ndx >= 0)
						{
							var folder = entry.FullName.Substring(0, ndx);

							// The first path segment picks the destination root: Flux data, CAM
							// folder, own data dir, a temp folder for MISC, or an app's Roaming
							// folder for any other name.
							switch (folder.ToUpper())
							{
								case "FLUX":
									relpath = FX.DataDir;
									break;

								case "MCAM":
									// CAM files are ignored when no CAM install is present.
									// Otherwise the CAM process is killed once, before its first
									// file is written.
									if (!mfound)
									{
										continue;
									}

									if (!step)
									{
										MCAM.Kill(true);
										step = true;
									}

									relpath = MCAM.Dir;
									break;

								case "DRADETOR":
									relpath = PX.DataDir;
									break;

								case "MISC":
									relpath = (string) tmp;
									break;

								default:
									relpath = $@"{PX.DataDir}\Apps\{folder}\Roaming";

									// A folder name that would resolve outside the Apps directory
									// is skipped.
									if (!IsWithinDir(relpath, $@"{PX.DataDir}\Apps"))
									{
										continue;
									}
									break;
							}

							if (!relpath.IsBlank())
							{
								var path = Path.GetFullPath($@"{relpath}\{entry.FullName.Substring(ndx + 1, entry.FullName.Length - ndx - 1)}");

								// Entries whose resolved path leaves the destination root, for
								// example through "..", are skipped.
								if (!IsWithinDir(path, relpath))
								{
									continue;
								}

								Directory.CreateDirectory(Path.GetDirectoryName(path));

								var fname = Path.GetFileName(path);

								// Files named in Skip are never overwritten; a write error is
								// logged and the import continues with the next entry.
								if (!Skip.ContainsIC(fname))
								{
									using (var stm2 = entry.Open())
									{
										try
										{
											File.WriteAllBytes(path, stm2.ReadAllBytes());
										}
										catch (Exception e)
										{
											e.LogToFile();
										}
									}
								}
							}
						}
					}

					SyncAll(false);

					var path2 = tmp.Combine("sheets.txt");

					// When the archive had no sheets.txt under MISC, the current sheets are
					// exported first, so the import below restores them.
					if (!path2.IsFile())
					{
						MtlXfer.ExportSheets(path2);
					}

					var list = Sheet.All;

					if (list.Count > 0)
					{
						// Database sheets not matching an in-memory sheet are deleted, and
						// in-memory sheets missing from the database get ID 0 before the sheet
						// file is imported.
						var ids = DB.QueryCol<Id>("SELECT ID FROM Sheets WHERE ID IN ({0})", list.Select(x => x.ID));

						if (!ids.IsBlank())
						{
							DB.Exec("DELETE FROM Sheets WHERE ID NOT IN ({0})", ids);
						}
						else
						{
							DB.Exec("DELETE FROM Sheets");
						}

						list.Where(x => !ids.Contains(x.ID))
							.ForEach(x => x.ID = 0);
					}

					if (path2.IsFile())
					{
						MtlXfer.ImportSheets(path2);
					}

					PX.FireFactoryDataChanged(EFactoryData.WorkingUnit);
				}
			}
		}

		/// <summary>
		/// The separator appended to the root keeps a sibling such as "Data2" from passing as
		/// inside "Data". The comparison ignores case.
		/// </summary>
		private static bool IsWithinDir(string path, string baseDir)
		{
			var root = Path.GetFullPath(baseDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
			return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Deletes numeric machine folders with no machine of that ID, along with the matching
		/// config folder in the database. It returns true only when a database folder was deleted,
		/// which also triggers a refresh and sync.
		/// </summary>
		internal static bool PurgeUnusedMachines()
		{
			var mcdir = Path.Combine(PX.DataDir, "Machine");
			var mcdirs = Directory.GetDirectories(mcdir);
			var allmcs = Machine.All.ToList();
			var study = false;

			foreach (var path in mcdirs)
			{
				if (int.TryParse(path.Substring(mcdir.Length + 1, path.Length - mcdir.Length - 1), out var mcid))
				{
					if (!allmcs.Any(x => x.ID == mcid))
					{
						Directory.Delete(path, true);

						// DB.Delete is evaluated on every iteration, and its result is OR-ed with
						// the earlier ones.
						study = DB.Delete(DB.GetFolder($"/Etc/Config/Dradetor/Machine/{mcid}", false), true) | study;
					}
				}
			}

			if (study)
			{
				DB.RefreshFolders();
				Config.Sync();
			}

			return study;
		}

		//--------------------------------------------------------------------------------------

		private static void SyncAll(bool local)
		{
			// Each external system is synced only when its data folder or install is present.
			var fxexist = FX.DataDir.IsDir();
			var mcexist = MCAM.IsReady;

			if (local)
			{
				if (fxexist)
				{
					FX.SyncLocal();
				}
				if (mcexist)
				{
					MCAM.SyncLocal(false);
				}
				
				Config.SyncLocal();
			}
			else
			{
				if (mcexist)
				{
					MCAM.SaveConfig();
				}
				if (fxexist)
				{
					FX.SyncConfig();
					FX.RefreshConfig();
				}

				Config.Sync();
			}
		}

		//-----------------------------------------------------------------------------------

		private static readonly string[] Skip = { "Manifest", "Manifest.ini", "Users.px", "BTools.px", "PTools.px", "Customers.px", };

		internal static void CheckExistingFluxInstall()
		{
			// UseExistingInstall=1 in the ini asks for a one-time offer to import from an existing
			// Flux install. The offer is made only if the database has not recorded an answer and
			// the part library is empty.
			if (BA.Ini["Flux"].GetN("UseExistingInstall") == 1)
			{
				int cur = DB.Ints["pxFluxInstallChecked"] ?? 0;

				if (cur == 0 && DB.PartLibraryEmpty)
				{
					// Accepting imports from Flux and stores 2; declining stores -1. Both the ini
					// and the database record the answer, so the offer is not repeated.
					if (Hook.Ask(XLator.XL(Str.Fennoza), XLator.XL(Str.UseExistingFluxInstallationData)))
					{
						IntializeFromFlux();

						BA.Ini["Flux"].Set("UseExistingInstall", 2);
						DB.Ints["pxFluxInstallChecked"] = (cur = 2);
					}
					else
					{
						BA.Ini["Flux"].Set("UseExistingInstall", -1);
						DB.Ints["pxFluxInstallChecked"] = (cur = -1);
					}

					if (cur == 0)
					{
						DB.Ints["pxFluxInstallChecked"] = (cur = 1);
					}
				}
				else
				{
					// When the offer does not apply, the ini value becomes 3, so the check is not
					// attempted again.
					BA.Ini["Flux"].Set("UseExistingInstall", 3);
				}
			}
		}

		//-----------------------------------------------------------------------------------

		internal static string GetServiceHost()
		{
			var host = BA.Ini["Service"].GetS("Host");

			if (host.IsBlank())
			{
				host = "localhost";
			}

			return host;
		}

		internal static void ConfigureLinks()
		{
			// Developer setups skip all link and license-server configuration.
			if (BA.DeveloperMC)
			{
				return;
			}

			ConfigureLicenseServers();
			ConfigureRALink();
			ConfigureVulcanLink();
		}

		internal static void ConfigureRALink()
		{
			// Only values above 1 request configuration; afterwards RALink is set to 1 through
			// BA.Ini.Set.
			if (BA.Ini["Options"].GetN("RALink") <= 1)
			{
				return;
			}

			var ralink = Path.Combine(Path.GetDirectoryName(PX.DataDir), "RA");
			
			if (ralink.IsDir())
			{
				// The link needs at least one available bend machine, whose MachineID is written
				// when the ini names no known machine.
				if (Machine.Available.OfType<BendMachine>().FirstOrDefault() is var mca && mca != null)
				{
					var ini = new IniFile(Path.Combine(ralink, @"RData\Middleware.ini"), "Experimental");

					ini.Set("FennozaLink", BA.GetLocalFile(""));

					if (Machine.Get(ini["Basic"].GetN("MachineID")) == null)
					{
						ini.Set("MachineID", mca.MachineID);
					}

					BA.Ini.Set("RALink", 1);
				}
			}
		}

		internal static void ConfigureVulcanLink()
		{
			if (BA.Ini["Options"].GetN("VulcanLink") <= 1)
			{
				return;
			}

			var vlink = Path.Combine(Path.GetDirectoryName(PX.DataDir), "Vulcan");

			if (vlink.IsDir())
			{
				// Starts with a default machine ID and name, switching to the alternate pair only
				// when the default is unlicensed and the alternate is licensed.
				var mcid = 1031;
				var name = "Proteck Laser Blaze";
				var ini = new IniFile(Path.Combine(vlink, @"Data\Experimental.ini"), "Settings");

				ini.Set("FennozaLink", BA.GetLocalFile(""));

				BA.Ini.Set("VulcanLink", 1);

				//-------------------------------------------

				if (!Lic.IsAllowed(mcid) && Lic.IsAllowed(2230001))
				{
					mcid = 2230001;
					name = "Proteck Dual Head";
				}

				var path = Path.Combine(vlink, @"Data\Settings.curl");

				if (path.IsFile())
				{
					var text = File.ReadAllText(path);

					// Rewrites the machine ID in the settings file, case-insensitively, and only
					// when the old ID text is present.
					if (text.ContainsIC("MachineId:31"))
					{
						text = text.Replace("MachineId:31", $"MachineId:{mcid}", StringComparison.OrdinalIgnoreCase);
						File.WriteAllText(path, text);
					}
				}

				//-------------------------------------------

				var pcm = Machine.All.OfType<CutMachine>().FirstOrDefault(x => x.ID == mcid);

				// When no cut machine with the chosen ID exists, it is installed through
				// InstallMachine; if that fails, a warning is logged and the MachineID is not
				// written.
				if (pcm == null)
				{
					if (Machine.Get(mcid) == null)
					{
						if (InstallMachine(ETech.Laser, mcid, name, "Proteck", "") == null)
						{
							BA.Out(EOut.Warning, "A Vulcan supported machine is not installed.");
							return;
						}
					}

					ini.Set("MachineID", mcid);
				}
			}
		}

		internal static void ConfigureLicenseServers()
		{
			// Runs once: LicenseConfigured is set at the end, and any value above 0 skips the
			// method.
			if (BA.Ini["Options"].GetN("LicenseConfigured") > 0)
			{
				return;
			}

			if (FX.DataDir.IsDir())
			{
				var path = Path.Combine(FX.DataDir, "System", "Flux.lock");

				// The Flux lock file is looked for in its data folder and then in a fixed path.
				// Only when neither exists is the license server written into notes.ini, and only
				// if it is blank.
				if (!path.IsFile())
				{
					path = @"C:\ProgramData\Lanmetec\Flux\System\Flux.lock";
				}

				if (!path.IsFile())
				{
					var recentdir = Path.Combine(FX.DataDir, "Recent");
					var ini = new IniFile(Path.Combine(recentdir, "notes.ini"), "Basic");

					if (ini.GetS("LicenseServer").IsBlank())
					{
						ini["Basic"].Set("LicenseServer", GetServiceHost());
					}
				}
			}

			if (MCAM.Dir.IsDir())
			{
				// The same rule applies to the CAM: without its lock file, a blank LicenseServer
				// gets the service host.
				if (!Path.Combine(MCAM.Dir, "metacam.lock").IsFile())
				{
					var ini = MCAM.GetINI();

					if (ini["Options"].GetS("LicenseServer").IsBlank())
					{
						ini.Set("LicenseServer", GetServiceHost());
					}
				}
			}

			BA.Ini["Options"].Set("LicenseConfigured", 1);
		}

		//-----------------------------------------------------------------------------------

		public static void ResetEngine()
		{
			// The engine and CAM processes are stopped before their generated files are deleted,
			// since running processes could keep them open.
			BA.KillProc("pengine");
			MCAM.Kill(true);

			if (PX.MCAMExe.IsFile())
			{
				RestoreMCAMFiles(PX.MCAMExe, false);
				new INI(Path.Combine(Path.GetDirectoryName(PX.MCAMExe), "metacam.ini"), "Options").Set("MEnt", 2);
			}

			if (PX.TrekExe.IsFile())
			{
				RestoreMCAMFiles(PX.TrekExe, true);
			}
		}

		/// <summary>
		/// Deletes the generated engine config, ini and temp files beside the executable, ignoring
		/// files that cannot be deleted, then copies a fresh config.dat over the old one.
		/// </summary>
		private static void RestoreMCAMFiles(string mcampath, bool iTrek)
		{
			var dir = Path.GetDirectoryName(mcampath);

			foreach (var p in Directory.EnumerateFiles(dir, "config.engin*.dat"))
			{
				try
				{
					File.Delete(p);
				}
				catch
				{
				}
			}

			foreach (var p in Directory.EnumerateFiles(dir, "uconfig.engin*.dat"))
			{
				try
				{
					File.Delete(p);
				}
				catch
				{
				}
			}

			foreach (var p in Directory.EnumerateFiles(dir, "MetaCAM.engin*.ini"))
			{
				try
				{
					File.Delete(p);
				}
				catch
				{
				}
			}

			foreach (var p in Directory.EnumerateFiles(dir, "cf_*.tmp"))
			{
				try
				{
					File.Delete(p);
				}
				catch
				{
				}
			}

			//------------------------------------------------------

			if (BA.DeveloperMC)
			{
				// Developer setups take config.dat from the dev folder of the data dir; others
				// take it from the MetaCAM folder next to the application. Copy failures are
				// ignored.
				try
				{
					File.Copy(Path.Combine(PX.DataDir, @"dev\config.dat"), Path.Combine(dir, "config.dat"), true);
				}
				catch
				{
				}
			}
			else
			{
				var path = BA.GetLocalFile(@"..\MetaCAM");

				try
				{
					File.Copy(Path.Combine(path, "config.dat"), Path.Combine(dir, "config.dat"), true);
				}
				catch
				{
				}
			}
		}
	}
}
