/*
 * Drives an external MetaCAM installation. It attaches to, or starts, the interactive application
 * and a hidden per-agent engine over COM, and runs the helper programs that sit in Dir. It also
 * keeps config.dat, metal.in and the material lists in step. The nested MConfig adapts Config so
 * that config.dat carries its revision stamp inside its document summary, and it picks which files
 * take part in a sync. Static fields cache the build number, the directory, the CAM-setting list
 * and the last helper output, so later calls reuse the first result. Most launch paths sync the
 * local config before starting anything.
 */
using Flux.API;
using MetaCAMLib;
using Dradetor.Nesting;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace Dradetor
{
	public static partial class MCAM
	{
		/// <summary>
		/// Config specialization for the MetaCAM directory; a single lazily created instance (Cfg)
		/// is shared by the static helpers below.
		/// </summary>
		private class MConfig : Config
		{
			/// <summary>
			/// Name of the document-summary property that holds config.dat's revision stamp.
			/// </summary>
			private static readonly string RevisionID = "PXTimestamp";
			private static MConfig sConfig;

			internal static MConfig Cfg => sConfig ??= new();
			public MConfig() : base(@"/Etc/Config/MCAM", Dir) { }
			public override string Name => "MetaCAM";
			public override EFactoryData FactoryData => EFactoryData.MCAMConfig;

			/// <summary>
			/// With a null or empty target, or one ending in config.dat, runs the full publish
			/// sequence before syncing: reconcile materials, refresh laser page summaries, copy to
			/// the DMM folder and stamp the revision. Any other target goes straight to Sync(false,
			/// target). Returns the sync result.
			/// </summary>
			internal static bool Save(string target = null)
			{
				if (String.IsNullOrEmpty(target) || IsConfigDat(target))
				{
					var file = "config.dat";
					var path = Path.Combine(Dir, file);
					// Kill runs before the helper programs rewrite files, and the cached
					// CAM-setting list is dropped so GetCAMSettings rebuilds it.
					Kill();
					sCAMSet = null;
					if (!path.IsFile())
						throw new DradetorException(XLator.XL(ESetupError.MCAMConfigError));
					///
					/// Ensure that the config.dat and database.in have the same materials
					/// as specified by the selected Material DB for this vault.
					///
					var metals = LoadMaterials();
					// With no materials read from metal.in, the whole reconciliation is skipped.
					if (!metals.IsBlank())
					{
						var dirty = false;
						List<String> missing = null;
						var mcam = Material.MCAM;
						// The comparison is case-insensitive but order-sensitive. For example,
						// metals [A,B] and MCAM [b,a,C] differ, and missing becomes [C], the MCAM
						// names that metal.in lacks.
						if (!metals.SequenceEqual(mcam, StringComparer.OrdinalIgnoreCase))
						{
							dirty = Material.AddToCAM(metals);
							missing = Material.MCAM.Where(x => !metals.ContainsIC(x)).ToList();
						}
						///
						/// If the user has requested that raw-material names should be added to MetaCAM config...
						///
						var mapRmToMcamMetal = PX.Settings.Cut?.MapRawMaterialToMCAMMetal ?? false;
						if (mapRmToMcamMetal || !missing.IsBlank())
						{
							if (mapRmToMcamMetal)
							{
								// Collects raw-material names used by any sheet that resolve to a
								// RawMaterial whose name is not already a metal.
								var rms = Sheet.All
									.Select(x => x.RM)
									.Distinct()
									.Select(x => RawMaterial.Find(x))
									.NonNull()
									.Where(x => !metals.ContainsIC(x.Name))
									.ToList();
								if (!rms.IsBlank())
								{
									// missing is still null when the two lists matched, so it is
									// created here.
									missing ??= new();
									missing.AddRange(rms.Select(x => x.Name));
									missing = missing.Distinct().ToList();
								}
							}
							if (!missing.IsBlank())
							{
								try
								{
									var path2 = Path.Combine(Dir, "metal.in");
									var lines = File.ReadAllLines(path2).ToList();
									int.TryParse(lines[0].Split('=')[1], out int count);
									// Maps each record name to its comma fields. Each line is cut
									// to the text after its last '=', the header line is skipped,
									// and only records with at least four fields are kept.
									var metada = lines
										.NonNull(x => x.Split('=').LastOrDefault())
										.Skip(1)
										.Select(x => x.Split(','))
										.Where(w => w.Length >= 4)
										.ToDict(w => w[0], w => w);

									foreach (var m in missing)
									{
										if (!mcam.ContainsIC(m))
										{
											mcam.Add(m);
											dirty = true;
										}
										if (!metada.ContainsKey(m))
										{
											// A new name gets a default record. If it resolves to
											// a Material, directly or through a raw material, that
											// already has a record, that record's three values are
											// copied. For example, raw material X whose Matl is
											// Steel with "Steel,7,2,1" becomes "X,7,2,1".
											string record = $"{m},{1},{5},{0}";
											Material mat = Material.Find(m) ??
												RawMaterial.Find(m)?.Matl;
											if (mat != null && metada.TryGetValue(mat.Name, out var w))
												record = $"{m},{w[1]},{w[2]},{w[3]}";
											// The key is the current line count, so with a header
											// and three records the new line is "4=...".
											lines.Add($"{lines.Count}={record}");
										}
									}
									// The header is rewritten with the total MCAM count before
									// impmetal imports the file.
									lines[0] = $"Count={mcam.Count}";
									File.WriteAllLines(path2, lines);
									ExecApp("impmetal");
								}
								catch (Exception ex)
								{
									// A failure here is only logged; Save goes on with page
									// summaries and syncing.
									ex.LogToFile("Raw-Material names could not be written to MetaCAM metals.");
								}
							}
						}
						if (dirty)
							Material.SaveAll();
					}
					/// 
					/// Update page summaries for all laser-like machines.
					/// 
					foreach (var m in Machine.Available.Where(x => x.IsMCAM && x.IsLaser()))
					{
						// The page summary of each MCAM laser machine is extracted and its
						// pages.txt is saved through Config.
						var mid = m.ID;
						var pagepath = $"Machine/{mid}/pages.txt";
						LaserBook.ExtractPageSummary(mid);
						Config.Save(pagepath);
					}
					///
					/// Send a copy of the MetaCAM config file to a DMM sync folder, if one is configured...
					///
					var dmmTarget = PX.Settings.Cut?.DMMConfigTarget;
					// The copy overwrites an existing file; copy errors are logged and do not stop
					// the save.
					if (dmmTarget.IsDir())
					{
						var destFile = Path.Combine(dmmTarget, file);
						try
						{
							File.Copy(path, destFile, true);
						}
						catch (Exception ex)
						{
							ex.LogToFile("Error copying config to DMM sync folder");
						}
					}
					// This stamp is what GetConfigTimestamp reads back when GetFiles reports
					// config.dat to the Sync that follows.
					Cfg.SetTimestamp(path, BConverters.TSToDT(DB.TSNow));
				}
				return target == null ? Cfg.Sync(false) : Cfg.Sync(false, target);
			}
			/// <summary>
			/// SyncLocal and Sync differ only in the flag passed to Config.Sync: true here, false
			/// in Sync.
			/// </summary>
			internal static bool SyncLocal(params String[] targets) => Cfg.Sync(true, targets);

			internal static bool Sync(params String[] targets) => Cfg.Sync(false, targets);

			protected override int GetTimestamp(string file)
			{
				if (IsConfigDat(file))
					return GetConfigTimestamp(file);
				return base.GetTimestamp(file);
			}

			/// <summary>
			/// Reads the stamp from the file's document summary. An unreadable summary or a zero
			/// stamp falls back to the base timestamp.
			/// </summary>
			public int GetConfigTimestamp(string path)
			{
				using var dsi = new DocSummaryInfo(path);
				if (!dsi.OK)
					return base.GetTimestamp(path);
				var ts = dsi.GetValue<int>(RevisionID);
				if (ts == 0)   // no stored revision: fall back to the file's own timestamp
					ts = base.GetTimestamp(path);
				return ts;
			}
			/// <summary>
			/// For config.dat the stamp goes into the document summary; when the summary cannot be
			/// opened, nothing is stored. Other files use the base behaviour.
			/// </summary>
			protected override void SetTimestamp(string file, DateTime dt)
			{
				if (IsConfigDat(file))
				{
					using var dsi = new DocSummaryInfo(file, true);
					if (!dsi.OK)
					{
						base.GetTimestamp(file);
						return;
					}
					dsi.SetValue(RevisionID, dt.DTToTS());
				}
				else
					base.SetTimestamp(file, dt);
			}
			/// <summary>
			/// Yields (full path, relative path, timestamp). The relative path has forward slashes
			/// and no leading slash, e.g. Dir "C:\M" and "C:\M\Sub\a.txt" give "Sub/a.txt". With no
			/// targets it yields config.dat plus the top-level files of each configured sync item
			/// that is a directory.
			/// </summary>
			protected override IEnumerable<(string, string, int)> GetFiles(params String[] targets)
			{
				var dir = Dir;
				if (targets.IsBlank())
				{
					var p = Path.Combine(dir, "config.dat");
					yield return (p, p.Replace(dir, "").Replace('\\', '/').TrimStart('/'), GetConfigTimestamp(p));
					var syncitems = PX.Settings.Cut?.MetaCAMSyncItems;
					if (!syncitems.IsBlank())
					{
						foreach (var d in syncitems)
						{
							var p2 = Path.Combine(dir, d);
							if (p2.IsDir())
							{
								foreach (var file in Directory.GetFiles(p2, "*"))
								{
									yield return (file, file.Replace(dir, "").Replace('\\', '/').TrimStart('/'), GetTimestamp(file));
								}
							}
						}
					}
				}
				else
				{
					foreach (var alias in targets)
					{
						// GetFullPath collapses segments such as ".." before the Dir prefix is
						// stripped.
						var p = Path.GetFullPath(Path.Combine(dir, alias));
						yield return (p, p.Replace(dir, "").Replace('\\', '/').TrimStart('/'), GetTimestamp(p));
					}
				}
			}
			/// <summary>
			/// For config.dat, an existing DMM target directory counts as released at once.
			/// Otherwise the lock counts as released only if Kill(false) reports success, and 100
			/// ms are allowed to pass after it.
			/// </summary>
			protected override bool TryReleaseLock(string target)
			{
				if (!IsConfigDat(target))
					return base.TryReleaseLock(target);
				if (PX.Settings.Cut.DMMConfigTarget.IsDir()) // if writing to presync area (DMM case), no need to fuss with mcam lock
					return true;
				var rv = Kill(false);
				if (rv)
					Thread.Sleep(100);
				return rv;
			}

			/// <summary>
			/// A case-insensitive suffix test, so any name ending in config.dat matches, including
			/// uconfig.dat.
			/// </summary>
			private static bool IsConfigDat(string target) => target.EndsWithIC("config.dat");

			internal static void ForceRefresh() => Cfg.ResetSync();
		}
		/// <summary>
		/// Cached build string; once set it is returned without querying MetaCAM again.
		/// </summary>
		private static string mMetaCAMBuild = null;

		/// <summary>
		/// Returns true from the INI flag and the executable check alone, without touching COM.
		/// Only otherwise does it get the Engine, show it and require a non-blank build number. Any
		/// exception yields false.
		/// </summary>
		public static bool IsReady
		{
			get
			{
				try
				{
					if (BA.Ini.SetSection("MetaCAM").GetN("Configured") == 1 && PX.MCAMExe.IsFile())
						return true;
					var mcam = Engine;
					if (mcam == null)
						return false;
					Show(mcam);
					// Engine may be busy on another thread, so don't use mcam.IsReady()
					return !String.IsNullOrWhiteSpace(mcam.GetBuildNumber());
				}
				catch { return false; }
			}
		}

		/// <summary>
		/// Tests bit value 4 of SyncMode: 6 &amp; 4 = 4 gives true, 3 &amp; 4 = 0 gives false.
		/// </summary>
		private static bool IsSyncStation => (BA.Ini.SetSection("Options").GetN("SyncMode") & 4) > 0;

		/// <summary>
		/// Attach order: the running application, then a retry once an existing non-engine process
		/// is idle, then a new "-skipsplash" start, and last a "-viewer" start. Each attach is
		/// stored in sApp. Returns null when every step fails.
		/// </summary>
		public static IaMetaCAM App
		{
			get
			{
				IaMetaCAM mcam = null;
				var prog_id = "MetaCAM5.Application";
				///
				/// Try to attach to Metacam...
				///
				try
				{
					sApp = mcam = (IaMetaCAM) COM.GetActiveObject(prog_id);
					if (mcam != null)
						return mcam;
				}
				catch (Exception) { }
				var proc = GetMCAMProc();
				if (proc != null)
				{
					proc.WaitForInputIdle();
					PX.PumpMessages();
					///
					/// ...if attach failed, try again...
					///
					try
					{
						sApp = mcam = (IaMetaCAM) COM.GetActiveObject(prog_id);
						if (mcam != null)
							return mcam;
					}
					catch (Exception) { }
				}
				///
				/// ...if attach failed, execute MetaCAM...
				///
				try
				{
					var exe = PX.MCAMExe;
					if (!exe.IsFile())
						throw new Exception("Unable to connect to MetaCAM.");
					proc = Process.Start(exe, "-skipsplash");
					proc.WaitForInputIdle();

					// Ten attempts with waits of 0, 25, ... 225 ms (1125 ms in all), stopping at
					// the first attach that does not throw.
					for (int i = 0; i < 10; ++i)
					{
						PX.PumpMessages();
						Wait(i * 25);
						try
						{
							sApp = mcam = (IaMetaCAM)COM.GetActiveObject(prog_id);
							break;
						}
						catch (Exception) { }
					}
				}
				catch (Exception) { }
				///
				/// ...still not attached!?  Execute it as viewer..
				///
				if (mcam != null)
					return mcam;

				try
				{
					var exe = PX.MCAMExe;
					if (!exe.IsFile())
						throw new Exception("Unable to connect to MetaCAM.");
					Process.Start(exe, "-viewer -skipsplash");
					for (int i = 0; i < 10; ++i)
					{
						PX.PumpMessages();
						Wait(i * 25);
						try
						{
							sApp = mcam = (IaMetaCAM) COM.GetActiveObject(prog_id);
							break;
						}
						catch (Exception) { }
					}
				}
				catch (Exception) { }
				return mcam;
			}
		}
		/// <summary>
		/// Serializes Exec so that concurrent callers do not both see no process and start two.
		/// </summary>
		private static object sMCAMExecLock = new object();
		private static void Wait(int ms) => Thread.Sleep(ms);
		/// <summary>
		/// Tries the cached app, then the cached engine, then the Engine getter, which may launch a
		/// process. When all fail it returns "" without caching it, so the next call tries again.
		/// </summary>
		public static string BuildNo
		{
			get
			{
				if (mMetaCAMBuild != null)
					return mMetaCAMBuild;
				if (sApp != null) try { return mMetaCAMBuild = sApp.GetBuildNumber(); } catch { }
				if (sEngine != null) try { return mMetaCAMBuild = sEngine.GetBuildNumber(); } catch { }
				try { return mMetaCAMBuild = Engine.GetBuildNumber(); } catch { }
				return "";
			}
		}

		public static IaMetaCAM Backend => GetBackendMCAM(null);

		/// <summary>
		/// Needs admin permission. Syncs first so Save works on current files, then copies the
		/// result to the trek directory through RefreshConfig.
		/// </summary>
		public static bool SaveConfig()
		{
			if (!Vault.CheckPermissions(EPermit.Admin))
				return false;
			SyncLocal();
			if (MConfig.Save())
			{
				RefreshConfig();
				return true;
			}
			return false;
		}

		/// <summary>
		/// With checkstopped set, returns false while an interactive MetaCAM process is found. A
		/// missing config.dat forces a full resync.
		/// </summary>
		public static bool SyncLocal(bool checkstopped = false)
		{
			if (checkstopped && FindProc() != null)
				return false;
			if (!Path.Combine(Dir, "config.dat").IsFile())  // just in case dir config file has been deleted
				MConfig.ForceRefresh();
			if (MConfig.SyncLocal())
			{
				RefreshConfig();
				return true;
			}
			return false;
		}

		private static string sDir;
		public static string Dir => sDir ??= Path.GetDirectoryName(PX.MCAMExe);

		private static IaMetaCAM sEngine;
		private static IaMetaCAM sApp;
		/// <summary>
		/// Not cached: every get re-attaches through DoGet and, on failure, launches a hidden
		/// engine. The prog id gets EngineID appended when it is above zero, e.g. EngineID 3 gives
		/// "MetaCAM.Engine3".
		/// </summary>
		public static IaMetaCAM Engine
		{
			get
			{
				IaMetaCAM DoGet()
				{
					IaMetaCAM mcam = null;
					var id = EngineID;
					var prog_id = "MetaCAM.Engine";
					if (id > 0)
						prog_id += id.ToString();

					try
					{
						sEngine = mcam = (IaMetaCAM) COM.GetActiveObject(prog_id);
						if (mcam != null)
							return mcam;
					}
					catch (Exception) { }
					try
					{
						var exe = PX.MCAMExe;
						if (!exe.IsFile())
							throw new Exception("Unable to connect to MetaCAM.");
						// A process-level variable, inherited by the engine process started just
						// below.
						Environment.SetEnvironmentVariable("MEntEngine", "<MENT_ENGINE_KEY>", EnvironmentVariableTarget.Process);

						var psi = new ProcessStartInfo(exe, $"-hidden -engine={id}") { WindowStyle = ProcessWindowStyle.Minimized };
						Process.Start(psi).WaitForInputIdle();

						// Up to ten attach attempts, waiting 50, 75, ... 275 ms.
						for (int i = 0; i < 10; ++i)
						{
							Wait(50 + (i * 25));
							try
							{
								sEngine = mcam = (IaMetaCAM) COM.GetActiveObject(prog_id);
								break;
							}
							catch (Exception) { }
						}
					}
					catch (Exception) { }
					// The per-engine log is recreated empty on each get; if the delete fails, the
					// old file is kept.
					var elog = Path.Combine(Dir, $"mcamengine{id}.log");
					try
					{
						File.Delete(elog);
					}
					catch (Exception) { }
					if (!elog.IsFile())
						using (File.OpenWrite(elog)) ;
					if (mcam != null)
					{
						mcam.SetErrorLog(elog, 0);
						Wait(mcam, 100);
					}
					return mcam;
				}
				return DoGet();
			}
		}

		/// <summary>
		/// Brings only a live, non-engine process with a main window to the foreground.
		/// </summary>
		public static void Activate()
		{
			var proc = GetMCAMProc();
			if (proc == null || proc.HasExited)
				return;
			var hwnd = proc.MainWindowHandle;
			if (hwnd == IntPtr.Zero)
				return;
			Wait(50);
			SafeNativeMethods.SetForegroundWindow(hwnd);
		}
		/// <summary>
		/// Attaches only and never launches anything; returns null when the object is not
		/// available.
		/// </summary>
		public static IaMetaCAM Get(bool iEngine = false)
		{
			try
			{
				var prog_id = "MetaCAM.Engine";
				if (EngineID > 0)
					prog_id += EngineID.ToString();
				return (IaMetaCAM)COM.GetActiveObject(iEngine ? prog_id : "MetaCAM5.Application");
			}
			catch { }
			return null;
		}
		/// <summary>
		/// A null iEngine tries the engine, then the application; true tries only the engine and
		/// false only the application. Get first checks whether one is already running. If the
		/// getter had to create it, it is shown: normally for true, minimized otherwise.
		/// </summary>
		public static IaMetaCAM GetBackendMCAM(bool? iEngine)
		{
			var flags = new List<int> { 0, 1 };
			if (iEngine ?? false)
				flags.Remove(1);
			else if (iEngine == false)
				flags.Remove(0);
			IaMetaCAM mcam = null;
			foreach (var f in flags)
			{
				bool Null = (mcam = Get(f == 0)) == null;
				mcam = f == 0 ? Engine : App;
				if (mcam != null && Null)
					Show(mcam, iEngine ?? false ? EShowWin.Default : EShowWin.Minimized);
				if (mcam != null)
					break;
			}
			return mcam;
		}
		private static IniFile sIni;
		/// <summary>
		/// The parameter is not used. The INI path is PX.MCAMExe with an "ini" extension, in
		/// section Options, and it is cached after the first call.
		/// </summary>
		public static IniFile GetINI(this IaMetaCAM a)
		{
			if (String.IsNullOrEmpty(PX.MCAMExe))
				return null;
			return sIni ??= new IniFile(Path.ChangeExtension(PX.MCAMExe, "ini"), "Options");
		}

		/// <summary>
		/// The lifted | on nullable results is true if either call returned true; a null total
		/// counts as false.
		/// </summary>
		public static bool Kill(bool iKillTrek = true)
		{
			var rv = BA.KillProc("metacam");
			if (iKillTrek)
				rv |= BA.KillProc("trek");
			return rv ?? false;
		}

		/// <summary>
		/// An active part takes precedence over an active layout.
		/// </summary>
		public static bool LoadActive(TArgs args)
		{
			var mcam = Get();
			if (mcam == null)
				return false;
			var part = (IaPart)mcam.GetActivePart();
			if (part != null)
			{
				args.Set(part);
				return true;
			}
			var layout = (IaLayout)mcam.GetActiveLayout();
			if (layout != null)
			{
				args.Set(layout);
				return true;
			}
			return false;
		}
		/// <summary>
		/// Returns -1 when there is no active layout.
		/// </summary>
		public static int GetUniquePartCount()
		{
			var lyt = GetActiveLayout();
			if (lyt != null)
				return lyt.GetUniquePartCount();
			return -1;
		}
		/// <summary>
		/// Uses the nest's cached layout, or captures the active one into it. The CAD file is
		/// copied beside the layout file under destfile, then inserted, and the layout is issued a
		/// command.
		/// </summary>
		public static bool InsertPartInLayout(this Nest nest, string cadpath, string destfile, bool copyfile = true)
		{
			var lyt = nest.MCAMLyt;
			if (lyt.IsNull() && (lyt = nest.MCAMLyt = GetActiveLayout()).IsNull())
				return false;
			var ldir = Path.GetDirectoryName(lyt.GetFile());
			var pp = Path.Combine(ldir, destfile);
			if (copyfile)
				File.Copy(cadpath, pp, true);
			lyt.InsertPart(pp, 0);
			lyt.IssueCommand(22051, 0);
			return true;
		}
		public static bool IsLayoutValid(this Nest nest)
		{
			return	nest.MCAMLyt.GetToolingStatus() == 0;
		}
		public static void UndoLayout()
		{
			var lyt = GetActiveLayout();
			if (lyt.IsNull())
				return;
			lyt.IssueCommand(23006, 0);
		}
		/// <summary>
		/// Reads the active layout into a new Nest, using a temporary directory disposed on return.
		/// The live layout is kept on the nest for later InsertPartInLayout calls.
		/// </summary>
		public static Nest GetLayoutObject(CutMachine mac)
		{
			var lyt = GetActiveLayout();
			if (lyt.IsNull())
				return null;
			var pnests = new Dictionary<string, Dradetor.Nesting.NestPart>();
			using var tmpdir = TmpDir.New();
			var nest = MCAMNesting.ReadLytDef(lyt, pnests, mac, tmpdir, false);
			nest.MCAMLyt = lyt;
			return nest;
		}
		private static IaLayout GetActiveLayout()
		{
			var mcam = Get();
			if (mcam.IsNull())
				return null;
			var lyt = (IaLayout)mcam.GetActiveLayout();
			if (lyt.IsNull())
				return null;
			return lyt;
		}
		public static void SwitchToTooling(bool iPart = true)
		{
			var mcam = App;
			if (mcam == null)
				return;
			if (iPart)
			{
				var part = (IaPart)mcam.GetActivePart();
				if (part != null)
					part.Pane = 1;  // tooling
			}
		}
		public static Process Exec(string args) => Exec(args, out var _, false);
		/// <summary>
		/// Syncs the local config only when no interactive process exists. A new process is started
		/// with args either way, but when one already ran, that older process is returned. When
		/// waiting, it polls Get up to ten times 250 ms apart, then settles 750 ms for a new
		/// process or 250 ms for an existing one.
		/// </summary>
		public static Process Exec(string args, out bool newproc, bool waitForProcessToStart)
		{
			lock (sMCAMExecLock)
			{
				newproc = false;
				var mpath = PX.MCAMExe;
				if (!mpath.IsFile())
				{
					PX.Out(EOut.Error, Str.MCAMMissing);
					return null;
				}
				var proc_old = FindProc();
				if (newproc = (proc_old == null))
					SyncLocal();
				var proc_new = Process.Start(mpath, args ?? "");
				if (proc_old != null)
					proc_new = proc_old;
				if (waitForProcessToStart)
				{
					if (newproc)
						Wait(250);
					for (int i = 1; i <= 10; ++i)
					{
						var mcam = Get();
						if (mcam == null)
							Wait(250);
						else
						{
							Wait(mcam, newproc ? 750 : 250);
							break;
						}
					}
				}
				return proc_new;
			}
		}
		/// <summary>
		/// Output of the last command-line helper run; cleared at the start of each run, so
		/// GetInstalledMachines reads it straight after ExecApp.
		/// </summary>
		private static string[] LastExecAppOutput = null;

		/// <summary>
		/// Stops MetaCAM (not trek), pausing 100 ms if something was stopped, then runs the helper
		/// capturing its console output.
		/// </summary>
		internal static int ExecApp(string app, params object[] args)
		{
			if (Kill(false))
				Thread.Sleep(100);
			return ExecApp(app, true, args);
		}
		/// <summary>
		/// Appends .exe when missing and quotes each argument followed by a space, e.g. ("a b", 5)
		/// gives "\"a b\" \"5\" ". Command-line mode returns the captured run's exit code;
		/// otherwise a hidden shell start is waited on.
		/// </summary>
		private static int ExecApp(string app, bool cmdline, params object[] args)
		{
			LastExecAppOutput = null;
			if (!app.EndsWithIC(".exe"))
				app += ".exe";
			var sargs = "";
			if (!args.IsBlank())
				args.ForEach(a => sargs += $"\"{a}\" ");
			app = Path.Combine(Dir, app);
			if (cmdline)
			{
				LastExecAppOutput = BA.RunHiddenCommandLineApp(app, sargs, out int exitCode, null, Dir);
				return exitCode;
			}
			else
			{
				var proc = Process.Start
				(new ProcessStartInfo(app, sargs)
				{
					CreateNoWindow = true,
					WindowStyle = ProcessWindowStyle.Hidden,
					WorkingDirectory = Dir,
					UseShellExecute = true,
				});
				proc.WaitForExit();
				return proc.ExitCode;
			}
		}
		/// <summary>
		/// The interactive instance: title contains "metacam" but not "engine". GetMCAMProc instead
		/// excludes only titles containing " engine".
		/// </summary>
		public static Process FindProc() => Process.GetProcessesByName("metacam").FirstOrDefault
		(x => x.MainWindowTitle.IndexOf("metacam", StringComparison.OrdinalIgnoreCase) >= 0 &&
			  x.MainWindowTitle.IndexOf("engine", StringComparison.OrdinalIgnoreCase) < 0);
		/// <summary>
		/// Sleeps first, then probes IsReady and waits once more on the GetSysHelper object;
		/// exceptions from the probes are swallowed.
		/// </summary>
		public static void Wait(this IaMetaCAM mcam, int ms = 10)
		{
			Wait(ms);
			if (mcam != null)
			{
				// Probe the interfaces; any failure is ignored.
				try { mcam.IsReady(); Wait(mcam.GetSysHelper(), 10); }
				catch { }
			}
		}

		/// <summary>
		/// The engine search matches " engine", or " engine : N" when EngineID is above zero, e.g.
		/// EngineID 2 gives " engine : 2".
		/// </summary>
		private static Process GetMCAMProc(bool iEngine = false)
		{
			var procs = Process.GetProcessesByName("metacam");
			if (iEngine)
			{
				var suffix = " engine";
				if (EngineID > 0)
					suffix += " : " + EngineID.ToString();
				return procs.Where(x => x.MainWindowTitle.IndexOf(suffix, StringComparison.OrdinalIgnoreCase) >= 0).FirstOrDefault();
			}
			else
				return procs.Where(x => x.MainWindowTitle.IndexOf(" engine", StringComparison.OrdinalIgnoreCase) < 0).FirstOrDefault();
		}
		/// <summary>
		/// An AgentID below zero gives 0; otherwise it is shifted by one, so AgentID 0 gives 1 and
		/// 4 gives 5.
		/// </summary>
		public static int EngineID => (BA.AgentID < 0) ? 0 : BA.AgentID + 1;
		private static List<string> sCAMSet = null;
		/// <summary>
		/// The cached list is reused until the manifest revision changes. Rebuilding runs
		/// LISTCAMSET through the string TrekExec overload into a temporary INI and reads Count
		/// entries keyed "1".."Count". Index 0 is always the empty string.
		/// </summary>
		public static IEnumerable<string> GetCAMSettings()
		{
			try
			{
				SyncLocal(true);
			}
			catch {}
			if (sCAMSetTS != MConfig.Cfg.ManfiestRevision)
				sCAMSet = null;
			if (sCAMSet != null)
				return sCAMSet;

			using var wd = TmpDir.New();
			var camsetfile = wd.Combine("mcamset.ini");
			sCAMSet = new() { String.Empty };
			TrekExec($"LISTCAMSET {camsetfile}").WaitForExit();
			if (camsetfile.IsFile())
			{
				var ini = new IniFile(camsetfile, "Header");
				var count = ini.GetN("Count");
				ini.Section = "Entries";
				for (int i = 0; i < count; ++i)
					sCAMSet.Add(ini.GetS($"{i + 1}"));
			}
			sCAMSetTS = MConfig.Cfg.ManfiestRevision;
			return sCAMSet;
		}

		/// <summary>
		/// Manifest revision the cached CAM-setting list was built for.
		/// </summary>
		private static ulong sCAMSetTS;

		/// <summary>
		/// In manifest.txt, an unindented line sets the current ETech and an indented line with
		/// under four CSV fields sets camtype ("tech/vendor"). Longer lines are machines, kept when
		/// their id is in machines.txt or that file yields no rows. The description is the ninth
		/// dot field, falling back to the third CSV field.
		/// </summary>
		public static List<(int id, string name, string model, string camtype, string desc, ETech tech, int piercetype)> GetMachines()
		{
			List<(int id, string name, string camtype, string desc, string model, ETech tech, int piercetype)> rv = new();
			string[][] _machinesMap = PX.OpenRead("mcam:Machine/machines.txt").ReadAllLines()
				.Where(x => x.Length > 0 && Char.IsDigit(x.FirstOrDefault())).Select(x => x.Split('.').Select(y => y.Trim()).ToArray()).ToArray();
			//[178] = "1131.1076.10462.Laser.Valdano.6.Laser.Valdano/METAL ONLY.Sample machine description: Valdano TruLaser 2030"

			List<string> manifestLines = PX.OpenRead("mcam:Machine/manifest.txt").ReadAllLines();
			var tech = ETech.None;
			var camtype = "";
			for (int i = 0; i < manifestLines.Count; ++i)
			{
				string line = manifestLines[i];
				if (line.IsBlank()) continue;
				if (line[0] != ' ')
				{
					tech = (ETech)Enum.Parse(typeof(ETech), line);
					continue;
				}
				string[] fields = line.Trim().SplitCSV();
				if (fields.Length < 4)
				{
					camtype = XLator.XL(tech) + "/" + fields[0];
					if (fields[0].EqualsIC("Valdano")) //special case
						camtype += "/MetaCAM";
					continue;
				}
				var m = _machinesMap.FirstOrDefault(x => x[0] == fields[0]);
				if (m != null || _machinesMap.Length == 0)
				{
					var desc = m == null ? fields[2] : m.ElementAtOrDefault(8);
					if (desc.IsBlank())
						desc = fields[2];
					rv.Add((int.Parse(fields[0]), fields[1], desc, camtype, fields[3], tech, int.Parse(fields[4])));
				}
			}
			return rv;
		}

		/// <summary>
		/// Output paths in the layout's own directory are reduced to file names, e.g. layout
		/// "C:\j\a.lyt" and nc "C:\j\a.nc" pass "a.nc". The unit goes as its integer value.
		/// </summary>
		public static void ResaveLayout(string lytfile, EUnit unit = default, string ncfile = "", string repfile = "", string ltt = "")
		{
			string TrimDir(string filename, string dir)
			{
				if (Path.GetDirectoryName(filename).EqualsIC(dir))
					return Path.GetFileName(filename);
				return filename;
			}
			var dir = Path.GetDirectoryName(lytfile);
			if (!ncfile.IsBlank()) ncfile = TrimDir(ncfile, dir);
			if (!repfile.IsBlank()) repfile = TrimDir(repfile, dir);
			TrekExec("RESAVELYT", (int)unit, lytfile, ncfile, repfile, ltt);
		}

		public static void RunTrekCommand(string commandFile, string resultFile, Action<string> fnLog = null)
		{
			// For some reason MetaCAM doesn't always write expected results, so retry a couple times if needed.
			for (int i = 0; i < 3; ++i)
			{
				TrekExec("PRAXCMD", commandFile);
				if (File.Exists(resultFile))
				{
					break;
				}
				else
				{
					System.Threading.Thread.Sleep(50);
					if (BA.DeveloperMC && null != fnLog)
						fnLog("Trek did not complete as expected. Retrying...");
				}
			}
		}

		/// <summary>
		/// Each argument is quoted and the string overload starts trek; this call blocks until trek
		/// exits.
		/// </summary>
		public static bool TrekExec(params object[] args)
		{
			var sargs = "";
			if (!args.IsBlank())
				args.ForEach(a => sargs += $"\"{a}\" ");
			var proc = MCAM.TrekExec(sargs);
			proc.WaitForExit();
			return proc.ExitCode == 2;  //2 = success
		}

		/// <summary>
		/// Trek engine ids are offset by 101, so EngineID 0 gives 101 and 3 gives 104. Sync and
		/// config-copy errors are swallowed so trek still starts.
		/// </summary>
		internal static Process TrekExec(string args)
		{
			int engineid = EngineID + 101;
			args = $"{args} -engine={engineid}";
			// Keeps config.engine{id}.dat beside the trek executable no older than config.dat. A
			// missing or zero stamp counts as stale; engine 0 uses the shared config and needs no
			// copy.
			void UpdateTrekConfig()
			{
				if (EngineID == 0)
					return;  // no need to update global config
				string srcConfigFile = Path.Combine(MCAM.Dir, "config.dat");
				if (!srcConfigFile.IsFile())
					return;
				string trkConfigFile = Path.Combine(Path.GetDirectoryName(PX.TrekExe), $"config.engine{engineid}.dat");

				var srcts = MConfig.Cfg.GetConfigTimestamp(srcConfigFile);
				if (srcts == 0)
				{
					SyncLocal();
					srcts = MConfig.Cfg.GetConfigTimestamp(srcConfigFile);
					if (srcts == 0)
						return;
				}
				var engts = MConfig.Cfg.GetConfigTimestamp(trkConfigFile);
				if (engts == 0 || engts < srcts)
				{
					try { File.Copy(srcConfigFile, trkConfigFile, true); }
					catch { }
				}
			}
			try
			{
				SyncLocal();
				UpdateTrekConfig();
			}
			catch { }
			return Process.Start(new ProcessStartInfo(PX.TrekExe, args)
			{
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden,
				UseShellExecute = true,
			});
		}

		/// <summary>
		/// Install exports the machine definition, clears its cached page summary and inserts it
		/// with its tools only if not yet listed. Uninstall removes it only when more than one
		/// machine is installed. Returns false only when machine.dat cannot be written; a change
		/// triggers SaveConfig, whose result is ignored.
		/// </summary>
		public static bool InstallMachine(int idMC, bool iInstall)
		{
			Kill();
			if (BA.KillProc("insertmc") ?? false)
				Thread.Sleep(100);
			SyncLocal();
			bool rv;
			var installedMachines = GetInstalledMachines().ToList();
			bool dirty = false;
			if (iInstall)
			{
				var pagepath = $"Machine/{idMC}/pages.txt";
				var exportedMC = Path.Combine(Dir, $"mac{idMC}.dat");
				exportedMC.DeletePath();
				if (!PX.OpenRead($"mcam:Machine/{idMC}/machine.dat").SaveAs(exportedMC, false))
					return false;
				//
				// Clear cached page summary because we're installing/reinstalling this MetaCAM machine.
				//
				Path.Combine(PX.DataDir, pagepath).DeletePath();
				if (!installedMachines.Contains(idMC))
				{
					ExecApp("insertmc", exportedMC);
					exportedMC.DeletePath();
					InsertMachineTools(idMC);
					Thread.Sleep(100);
					dirty = true;
				}
				rv = true;
			}
			else
			{
				if (installedMachines.Count > 1 && installedMachines.Contains(idMC))
				{
					ExecApp("removemc", idMC);
					dirty = true;
				}
				rv = true;
				Fennoza.PurgeUnusedMachines();
			}
			if (dirty)
				SaveConfig();
			return rv;
		}
		/// <summary>
		/// Lazy: listmc runs only when the sequence is enumerated. From lines starting with a digit
		/// and having at least three dot fields, the second field is the id, e.g. "3.1131.Laser"
		/// yields 1131.
		/// </summary>
		private static IEnumerable<int> GetInstalledMachines()
		{
			ExecApp("listmc");
			var lines = LastExecAppOutput;
			if (lines.IsBlank())
				yield break;
			foreach (var line in lines)
			{
				var l = line.Trim();
				if (l.IsBlank() || !Char.IsDigit(l[0]))
					continue;
				var words = l.Split('.');
				if (words.Length >= 3 && int.TryParse(words[1], out int p1))
					yield return p1;
			}
		}

		/// <summary>
		/// The finally block refreshes folders and syncs config even when no legacy folders exist
		/// or a step throws.
		/// </summary>
		public static void UninstallLegacy()
		{
			try
			{
				Fennoza.PlugLegacyMCAM(false);
				Path.GetFullPath(Path.Combine(PX.DataDir, "Legacy/MetaCAM")).DeletePath();
				var rows = Folder.Fetch("/Etc/Config/Dradetor/Legacy/MetaCAM/", true);
				if (rows.IsBlank())
					return;
				var ids = rows.Select(x => x.ID).OrderBy(x => x).ToList();
				DB.Exec("DELETE FROM Documents WHERE FolderID IN ({0})", ids);
				DB.Exec("DELETE FROM Folders WHERE ID IN ({0})", ids);
			}
			finally
			{
				DB.RefreshFolders();
				Config.Sync();
			}
		}

		/// <summary>
		/// Reads IDToolSystem from section Machine1; 0 means there is nothing to install. When
		/// exptool produces no file, the stored tool file is imported instead. The default turret
		/// is then applied through trek without stopping MetaCAM. Temporary files are deleted after
		/// use.
		/// </summary>
		private static void InsertMachineTools(int idMC)
		{
			string pp = $"Machine/{idMC}/machine.ini";
			using (var iniReader = PX.OpenRead($"mcam:{pp}"))
			{
				if (iniReader == null)
					return;
				var ini = new IniFile(iniReader.ReadAllLines(), "Machine1");
				int idToolSys = ini.GetN("IDToolSystem");
				if (idToolSys == 0)
					return;

				string pp2 = Path.Combine(Dir, $"tool{idToolSys}.dat");
				pp2.DeletePath();
				ExecApp("exptool", idToolSys.ToString());
				if (!pp2.IsFile())
				{
					if (!PX.OpenRead($"mcam:ToolSys/tool{idToolSys}.dat").SaveAs(pp2, false))
						return;
					ExecApp("imptool", idToolSys.ToString());
				}
				pp2.DeletePath();

				pp2 = Path.Combine(Dir, $"{idMC}.tur");
				pp2.DeletePath();
				if (!PX.OpenRead($"mcam:Machine/{idMC}/default.tur").SaveAs(pp2, false))
					return;
				ExecApp("trek", false, "SetTurret", idMC, pp2);
				pp2.DeletePath();
			}
		}

		/// <summary>
		/// Each raw material becomes "name,value", e.g. ("Steel", 2.5f) gives "Steel,2.5".
		/// export2.dat is imported only when FillPages filled at least one page and the save
		/// succeeded.
		/// </summary>
		public static bool EnsurePages(int idMC, IEnumerable<(string, float)> rawmtls)
		{
			var EnsurePages = LoadLaserDB(idMC);
			if (EnsurePages.FillPages(rawmtls.Select(x => $"{x.Item1},{x.Item2}").ToArray()) > 0 &&
				EnsurePages.Save())
			{
				ExecApp("dbimport", "export2.dat");
				return true;
			}
			return false;
		}

		public static LaserBook GetLaserDB() => new LaserBook(Material.MCAM);
		internal static LaserBook LoadLaserDB(int idMC) => LoadMachine(new LaserBook(Material.MCAM), idMC);

		/// <summary>
		/// A book that already holds this machine's database only gets its MachineID set; otherwise
		/// dbexport runs and export.dat is loaded.
		/// </summary>
		internal static LaserBook LoadMachine(this LaserBook book, int idMC)
		{
			if (book.ContainsDB(idMC))
			{
				book.MachineID = idMC;
				return book;
			}
			ExecApp("dbexport", idMC);
			var file2Load = "export.dat";
			var path = Path.Combine(Dir, file2Load);
			book.Load(path);
			return book;
		}

		/// <summary>
		/// Exports metals, then reads metal.in, the same file Save extends with missing names.
		/// </summary>
		public static IEnumerable<String> LoadMaterials()
		{
			ExecApp("expmetal");
			return new LaserBook(Path.Combine(Dir, "metal.in")).Materials;
		}

		/// <summary>
		/// Overwrites config.dat with the stored base copy after stopping MetaCAM, then copies it
		/// to the trek directory.
		/// </summary>
		public static void RestoreConfig()
		{
			Kill();
			PX.OpenRead("mcam:config.base").SaveAs(Path.Combine(Dir, "config.dat"), false);
			RefreshConfig();
		}

		/// <summary>
		/// With onlyConfig, only config.dat is handled. When Dir differs from the trek directory,
		/// the files are copied there, with copy errors ignored. Per-engine copies are deleted in
		/// both places, so TrekExec recopies config.dat for each engine on its next run.
		/// </summary>
		public static void RefreshConfig(bool onlyConfig = true)
		{
			void DeleteEngineCopies(string dir, string file)
			{
				// Every '.' becomes ".engine*.", e.g. "config.dat" gives the pattern
				// "config.engine*.dat".
				var slist = file.Replace(".", ".engine*.");
				Directory.GetFiles(dir, slist).ForEach(x => Act.Try(() => x.DeletePath()));
			};

			void DeleteEtc(string dir)
			{
				"cf_in.tmp,cf_out.tmp,mcamengine.log,_tmpstitch.dxf,_tmpstitch.out".Split(',')
					.ForEach(x =>
					{
						Act.Try(() => Path.Combine(dir, x).DeletePath());
						// Also removes numbered variants, e.g. "cf_in.tmp" gives the pattern
						// "cf_in*.tmp".
						var file = x.Replace(".", "*.");
						Directory.GetFiles(dir, file).ForEach(x => Act.Try(() => x.DeletePath()));
					});
			}
			var trekDir = Path.GetDirectoryName(PX.TrekExe);
			// Nothing is copied or deleted when the trek directory does not exist.
			if (!trekDir.IsDir())
				return;
			var configFiles = "config.dat,uconfig.dat,wadfile.dat,MetaCAM.ini".Split(',').AsEnumerable();
			if (onlyConfig)
				configFiles = configFiles.Take(1);
			if (!Dir.EqualsIC(trekDir))
			{
				configFiles.ForEach
				(x =>
				{
					var src = Path.Combine(Dir, x);
					var dst = Path.Combine(trekDir, x);
					Act.Try(() => File.Copy(src, dst, true));
					DeleteEngineCopies(trekDir, x);
				});
				if (!onlyConfig)
					DeleteEtc(trekDir);
			}
			configFiles.ForEach(x => DeleteEngineCopies(Dir, x));
			if (!onlyConfig)
				DeleteEtc(Dir);
		}
	}
}
