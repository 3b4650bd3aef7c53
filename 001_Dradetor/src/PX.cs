/*
 * Holds process-wide static state and services. Init mounts prefixed stream locators such as
 * "wad:", "home:" and "fxmc:", and OpenRead, OpenWrite and GetTime search them in priority order
 * before falling back to plain file paths; until Init has run, only plain paths resolve. Settings
 * builds a factory layer from unit-specific curl streams and puts the installation's own settings
 * over it, rebuilding when the settings file's write time changes; DefaultUnit and SaveSettings
 * feed and persist that pair. Commands go through IssueCmd to a stack of handlers, and Post queues
 * work for the UI thread through the main window's dispatcher, a synchronization context or a
 * one-shot timer. Reflection helpers read and write values by dotted paths, clone objects and
 * resolve type names through a cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Dradetor
{
	/// <summary>Application-wide services: settings, stream locators, dispatching and reflection helpers</summary>
	public partial class PX : BA
	{
		/// <summary>
		/// Guards Init's one-time setup and the lazy MCAMExe lookup; both use the same lock.
		/// </summary>
		private static readonly object sInitLock = new object();
		/// <summary>
		/// Set at the start of Init rather than the end, so a reentrant call on the same thread (C#
		/// locks are reentrant) returns at once instead of mounting the locators twice.
		/// </summary>
		private static bool sInited;
		/// <summary>
		/// Cached lookup value that is set to null whenever Settings rebuilds or the CAD lookup
		/// directory changes.
		/// </summary>
		private static string[] sCADLookup;
		/// <summary>
		/// Zero means "not computed yet"; DPIScale fills it and ScreenNo resets it to zero.
		/// </summary>
		private static float mDPIScale;
		public static bool IsModalDlgOpen;
		private static string sMCAMExe;
		private static string sTrekExe;
		private static object mMainWin; // object and List<object> below: PX then loads where WPF is missing (Mono)
		private static string mNetVersion;
		public static SynchronizationContext SyncContext;
		private static int mUIThread;
		private static string mVersion;
		private static FSM mWF;
		private static DradetorSettings mFactory;
		private static DradetorSettings mSettings;
		/// <summary>
		/// Write-time stamp of the loaded settings file. Settings returns the cached mSettings only
		/// while CheckOK() passes, and SaveSettings calls Update after writing.
		/// </summary>
		private static WriteTime mTSSettings;
		/// <summary>
		/// Created on the first AtExit registration; null simply means nothing is registered.
		/// </summary>
		private static List<Action> sAtExit;
		/// <summary>
		/// Filled lazily by IsFilenameValid or SanitizeFilename, so GetInvalidChars returns null in
		/// the first slot until one of them has run.
		/// </summary>
		private static char[] sInvalidPathChars;
		private static List<string> sJobFileTypes;
		/// <summary>
		/// Backing counter for NextRung; it is incremented without a lock.
		/// </summary>
		private static uint sNextRung;

		/// <summary>
		/// -1 marks AgentCount as not yet computed; after the first read, the value is kept for the
		/// life of the process.
		/// </summary>
		private static int snAgents = -1;
		/// <summary>
		/// Unknown marks the unit file as not yet read.
		/// </summary>
		private static EUnit mDefaultUnit = EUnit.Unknown;
		private static string[] sDefaultNamespaces = new string[] { "Dradetor", "System.Collections.Generic", "System", "AuDemo", "System.Windows" };
		/// <summary>
		/// Stays empty unless Init runs with installation files enabled.
		/// </summary>
		private static string mDataDir = "";
		public static readonly string DirChar = Path.DirectorySeparatorChar.ToString();
		private static int mScreenNo = -1;
		public static string LangRoot = "wad:lang/";

		/// <summary>
		/// Maps full CLR names to C# keywords. FindType also reads it in reverse, so "int" resolves
		/// to System.Int32.
		/// </summary>
		public static readonly Dictionary<string, string> NiceTypeNames = new Dictionary<string, string>()
		{
			["System.Double"] = "double",
			["System.Int32"] = "int",
			["System.UInt32"] = "uint",
			["System.Single"] = "float",
			["System.Boolean"] = "bool",
			["System.Int16"] = "short",
			["System.Byte"] = "byte",
			["System.UInt16"] = "ushort",
			["System.Object"] = "object",
			["System.String"] = "string",
		};

		/// <summary>
		/// Serializes the rebuild in Settings so two threads cannot build the factory and
		/// installation layers at the same time.
		/// </summary>
		private static readonly object mSettingsLock = new object();
		/// <summary>
		/// Used as a stack: AddCmdHandler appends and IssueCmd walks from the end.
		/// </summary>
		private static readonly List<CmdHandler> mHandlers = new List<CmdHandler>();
		/// <summary>
		/// GetField splits a path at the first '.' or '[', whichever comes first.
		/// </summary>
		private static char[] sDelim = new char[] { '.', '[' };
		/// <summary>
		/// Checked only when a bare file name is validated, because separators and the drive colon
		/// are legal in full paths.
		/// </summary>
		private static char[] sInvalidFileChars = new char[] { '/', '\\', ':', '>', '<', '*', '?', '"', '|' };

		/// <summary>
		/// The trailing ';' puts an empty string into AllFiles. IsSupportedFile rejects blank
		/// extensions before the lookup, so that entry never matches. Repeated entries such as
		/// ".prt" collapse in the set.
		/// </summary>
		private static readonly string AllFileTypes = ".obj;.sat;.sab;.iam;.ipt;.dlv;.exp;.model;.session;.CATDrawing;.CATPart;.CATProduct;.CATShape;.CGM;.3dxml;.dxf;.dwg;.fx;.fxjob;.fxsheet;.arc;.mf1;.unv;.pkg;.igs;.iges;.ifc;.ifczip;.3d;.pdg;.job;.lyt;.mech;.x_t;.x_b;.xmt;.xmt_txt;.jt;.prc;.asm;.neu;.prt;.xas;.xpr;.rdm;.prt;.asm;.par;.pwd;.psm;.sldasm;.sldprt;.stp;.step;.stp.z;.stl;.geo;.u3d;.vda;.vrml;.wrl;.fxprf;.csv;";
		/// <summary>
		/// Case-insensitive, so ".STP" and ".stp" both match.
		/// </summary>
		private static readonly HashSet<string> AllFiles = new HashSet<string>(AllFileTypes.Split(';'), StringComparer.OrdinalIgnoreCase);

		public static readonly string[] PartExtns = new string[] { ".dxf", ".dwg", ".geo", ".igs", ".iges", ".step", ".stp", ".sldprt", ".psm", ".par", ".pdg", ".3d", ".fx", ".x_t", ".x_b", ".prt", ".sat", ".sab", ".ipt" };
		/// <summary>
		/// "ASSY_NATIVE_LAST" is a marker, not an extension; ASMNATIVE records its position so code
		/// can tell the entries before it from those after it.
		/// </summary>
		public static readonly string[] AssemblyExtns = new string[] { ".iam", ".asm", ".sldasm", ".catproduct", ".lyt", ".job", "ASSY_NATIVE_LAST", ".igs", ".iges", ".stp", ".step", ".stp.z", ".sat", ".sab", ".3d", ".pdg", ".dxf", ".geo", ".fx" };
		/// <summary>
		/// Evaluates to 5 with the list above.
		/// </summary>
		public static readonly int ASMNATIVE = AssemblyExtns.IndexOf("ASSY_NATIVE_LAST");

		/// <summary>
		/// Caches misses as null as well as hits, so a failed lookup is never retried.
		/// </summary>
		private static Dictionary<string, Type> sTypesByName = new Dictionary<string, Type>();
		/// <summary>
		/// 36 symbols, matching the sRand.Next(36) call in RandomText.
		/// </summary>
		private static readonly string sNameChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
		private static readonly Random sRand = new Random();
		public static readonly Size2 StdThumbSize = new Size2(192d, 108d);
		/// <summary>
		/// Post inserts at index 0 and Poster removes the last item, so queued actions run
		/// first-in, first-out.
		/// </summary>
		private static List<Action> sPosted = new List<Action>();
		/// <summary>
		/// Created disarmed (due time -1). Post arms it for a single 1 ms tick only when there is
		/// no main window and no synchronization context.
		/// </summary>
		private static Timer sPostTimer = new Timer(Poster, null, -1, -1);
		/// <summary>
		/// Empty action that PumpMessages dispatches, so the call returns only after pending
		/// higher-priority dispatcher work has run.
		/// </summary>
		private static readonly Action sNothing = () => { };
		/// <summary>
		/// Stack of visible windows, maintained by SetTopWindow and pruned lazily by TopWindow.
		/// </summary>
		private static List<object> sWindows = new List<object>();
		/// <summary>
		/// Kept sorted by ascending Priority. The list itself serves as the lock for every read and
		/// write.
		/// </summary>
		private static List<IStmLocator> sStmLocators = new List<IStmLocator>();
		/// <summary>
		/// Filled only while the TrackWatches debug flag is on.
		/// </summary>
		private static List<PTrackData> sTrackData = new List<PTrackData>();

		/// <summary>Virtual key code of the caps lock key</summary>
		private const int VK_CAPITAL = 0x14;

		/// <summary>
		/// GetKeyState reports the toggle state of a key in the low bit of its result.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "GetKeyState")]
		private static extern short GetKeyState(int key);

		public PX() { }

		/// <summary>Sets up the stream locators and loads the default types</summary>
		public static void Init(bool noWadFile = false, bool noInstallationFiles = false, bool noAppTicket = false)
		{
			// Concurrent callers block here until the first Init finishes; they then see sInited
			// and return.
			lock (sInitLock)
			{
				if (sInited)
					return;
				sInited = true;
				Xlate = XLator.EnglishName;
				if (!noWadFile)
				{
					// The environment overrides are honored only under a developer license.
					string dir = Lic.Developer ? Environment.GetEnvironmentVariable("PRAXWAD") : null;
					if (dir != null)
						AddStmLocator(new FileStmLocator("wad:", dir));
					// When FLUXWAD is set, none of the local archives are mounted, including
					// dradetor.wad and Machines.wad.
					dir = Lic.Developer ? Environment.GetEnvironmentVariable("FLUXWAD") : null;
					if (dir != null)
						AddStmLocator(new FileStmLocator("fxwad:", dir));
					else
					{
						// Each archive is mounted only if its file exists, so a missing archive
						// leaves its prefix unresolved rather than failing.
						string wad = GetLocalFile("dradetor.wad");
						if (wad.IsFile())
							AddStmLocator(new ZipStmLocator("wad:", wad));
						wad = GetLocalFile("flux.wad");
						if (wad.IsFile())
							AddStmLocator(new ZipStmLocator("fxwad:", wad));
						wad = GetLocalFile("Machines.wad");
						if (wad.IsFile())
							AddStmLocator(new ZipStmLocator("fxmc:", wad));
					}
				}
				if (!noInstallationFiles)
				{
					bool developer = Lic.Developer;
					string home = null;
					// Developers take the data root from PRAXDATA and also get the dev: and
					// machine folders.
					if (developer)
					{
						home = Environment.GetEnvironmentVariable("PRAXDATA");
						AddStmLocator(new FileStmLocator("dev:", home + "\\Dev"));
						string fluxData = Environment.GetEnvironmentVariable("FLUXDATA");
						if (!fluxData.IsBlank())
						{
							AddStmLocator(new FileStmLocator("fxmc:", fluxData + "\\Machine"));
							AddStmLocator(new FileStmLocator("fxmc:", fluxData + "\\Archive\\Machines"));
						}
					}
					else if (!home.IsDir() && FX.DataDir.IsDir())
						home = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(FX.DataDir), "Fennoza"));
					// home is still null when PRAXDATA is unset or FX.DataDir is not a directory;
					// the empty string keeps DataDir from ever being null.
					if (home == null)
						home = "";
					AddStmLocator(new FileStmLocator("home:", home));
					AddStmLocator(new FileStmLocator("recent:", home + "\\Recent"));
					// Developers read this prefix from a folder; other installs read it from a
					// zipped archive next to the program.
					if (developer)
						AddStmLocator(new FileStmLocator("mcam:", home + "/Archive/MetaCAM"));
					else
						AddStmLocator(new ZipStmLocator("mcam:", GetLocalFile("metacam.wad")));
					mDataDir = home;
				}
				Bound2.Init();
				// Init runs its body only once, so this handler is subscribed only once.
				JobWorkflowSettings.CADLookupDirChanged += (s, e) => { sCADLookup = null; };
				AuType.LoadDefault();
				HtmlReport.Init();
			}
		}

		/// <summary>Number of agents that may run, limited by the seats and the configured count</summary>
		public static int AgentCount
		{
			get
			{
				// Under testing, the count is forced to 1 and cached.
				if (Testing)
					return snAgents = 1;
				if (snAgents >= 0)
					return snAgents;
				// Takes the smaller of the licensed seats and the ini "Agents" value, which
				// defaults to CPUCount. For example, 8 cores give CPUCount 7, and with 4 seats the
				// result is 4.
				int seats = DB.GetSeats(EApp.Agents, true);
				int agents = Ini.SetSection("Options").GetN("Agents", CPUCount);
				snAgents = Math.Min(seats, agents);
				return snAgents;
			}
		}

		public static string Flavor
		{
			get { return "Fennoza"; }
		}

		private static int CPUCount
		{
			// Leaves one core free but never drops below 2: 1 core gives 2, and 8 cores give 7.
			get { return Math.Max(2, Environment.ProcessorCount - 1); }
		}

		public static bool CapsLock
		{
			get { return (GetKeyState(VK_CAPITAL) & 1) != 0; }
		}

		public static EUnit Unit
		{
			get { return Settings.Env.Unit; }
		}

		/// <summary>The installation's default unit, stored in home:system/unit.dat</summary>
		public static EUnit DefaultUnit
		{
			get
			{
				// The first read defaults to MM; only a first line reading "inch" (after trimming,
				// in any case) switches the unit to Inch. The result is cached, so later edits to
				// the file are not seen.
				if (mDefaultUnit == EUnit.Unknown)
				{
					mDefaultUnit = EUnit.MM;
					using (Stream stm = OpenRead("home:system/unit.dat"))
					{
						List<string> lines = stm.ReadAllLines();
						if (lines.Count > 0 && lines[0].Trim().ToUpper() == "INCH")
							mDefaultUnit = EUnit.Inch;
					}
				}
				return mDefaultUnit;
			}
			set
			{
				// Returning early on an unchanged value avoids rewriting the file and rebuilding
				// the factory layer.
				if (mDefaultUnit == value)
					return;
				mDefaultUnit = value;
				using (Stream stm = OpenWrite("home:system/unit.dat"))
				using (StreamWriter sw = new StreamWriter(stm))
					sw.WriteLine(value == EUnit.Inch ? "inch" : "mm");
				// Runs only when Settings has already been built. It rebuilds the factory layer
				// from the new unit's curl stream and re-parents the existing installation layer
				// onto it, so the installation's own values survive the switch.
				if (mSettings != null)
				{
					Dictionary<SH, object> data = new Dictionary<SH, object>();
					using (Stream stm = OpenRead(value == EUnit.Inch ? "wad:core/settings-inch.curl" : "wad:core/settings.curl"))
					{
						Sheaf.Load(stm, data, typeof(DradetorSettings));
						mFactory = new DradetorSettings(new SheafHolder("Dradetor Default", data, (ISheafSite)null));
						mSettings.SSite.SetParent(mFactory.SSite);
					}
				}
			}
		}

		public static int PercentageDecimals
		{
			// Caps the decimals at 2: a UIDecimals of 3 gives 2, and 1 gives 1.
			get { return Math.Min(2, (int)Env.UIDecimals); }
		}

		public static string[] DefaultNamespaces
		{
			get { return sDefaultNamespaces; }
		}

		public static string DataDir
		{
			get { return mDataDir; }
		}

		public static float DPIScale
		{
			get
			{
				// Read from the main window's composition target; M11 is the horizontal device
				// scale, for example 1.5 at 144 DPI. If there is no window or no source yet, 1 is
				// cached until ScreenNo resets it.
				if (mDPIScale == 0f)
				{
					mDPIScale = 1f;
					if (MainWin != null)
					{
						PresentationSource source = PresentationSource.FromVisual(MainWin);
						if (source != null)
							mDPIScale = (float)source.CompositionTarget.TransformToDevice.M11;
					}
				}
				return mDPIScale;
			}
		}

		public static int ScreenNo
		{
			get { return mScreenNo; }
			set
			{
				// Clearing the cached scale makes the next DPIScale read measure it again for the
				// new screen.
				mDPIScale = 0f;
				mScreenNo = value;
			}
		}

		public static string TrekExe
		{
			get
			{
				// Cached once computed, including the empty string when no main executable is
				// known.
				if (sTrekExe != null)
					return sTrekExe;
				if (MCAMExe.IsBlank())
					return sTrekExe = "";
				return sTrekExe = Path.Combine(Path.GetDirectoryName(MCAMExe), "trek.exe");
			}
		}

		/// <summary>Location of the MetaCAM executable, looked up in the ini file and the registry</summary>
		public static string MCAMExe
		{
			get
			{
				// Double-checked: the unlocked read serves the common case, and the second check
				// inside the lock stops two threads from both running the registry search.
				if (sMCAMExe != null)
					return sMCAMExe;
				lock (sInitLock)
				{
					if (sMCAMExe != null)
						return sMCAMExe;
					// Both values come from the ini file. A Configured value of -1 disables the
					// search, and 0 means the location has not been confirmed yet.
					string dir = Ini.SetSection("MetaCAM").GetS("Location");
					int configured = Ini.GetN("Configured");
					string exe = Path.Combine(dir, "metacam.exe");
					// The registry is searched when the configured executable is missing or
					// Configured is still 0.
					if (!exe.IsFile() || configured == 0)
					{
						// Caches the empty string, so later reads return it without searching
						// again.
						if (configured == -1)
							return sMCAMExe = "";
						// The per-user registry value wins first, and the directory found is
						// written back to the ini.
						RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Lanmetec\\MetaCAM");
						if (key != null)
						{
							dir = (string)key.GetValue("Home");
							Ini.Set("Location", dir);
							exe = Path.Combine(dir, "metacam.exe");
						}
						if (!exe.IsFile())
						{
							// Falls back to the COM local-server registration, using the
							// WOW6432Node view on 64-bit Windows; splitting on '/' drops any
							// arguments after the executable path.
							string clsKey = "CLSID\\{44A73BF9-B0C5-49ce-AA52-FB475FA7FBE6}\\LocalServer32";
							if (Environment.Is64BitOperatingSystem)
								clsKey = "WOW6432Node\\CLSID\\{44A73BF9-B0C5-49CE-AA52-FB475FA7FBE6}\\LocalServer32";
							key = Registry.ClassesRoot.OpenSubKey(clsKey);
							if (key != null)
							{
								exe = ((string)key.GetValue("")).Split('/').First();
								Ini.Set("Location", Path.GetDirectoryName(exe));
							}
						}
					}
					// Only a path that exists is cached. Otherwise the possibly missing path is
					// returned uncached, so the next read searches again.
					if (exe.IsFile())
					{
						if (configured == 0)
							Ini.Set("Configured", 1);
						sMCAMExe = exe;
						string exeDir = Path.GetDirectoryName(exe);
						// These environment variables are inherited by any child process started
						// afterwards. TrekPath is set only when DeveloperMC is false.
						Environment.SetEnvironmentVariable("MCAMPath", exeDir);
						if (!DeveloperMC)
							Environment.SetEnvironmentVariable("TrekPath", exeDir);
					}
					return exe;
				}
			}
		}

		public static (string, ELanguage)[] Languages
		{
			get
			{
				// Builds a new array on every read, so callers can change the result freely.
				return new (string, ELanguage)[]
				{
					("English", ELanguage.EN),
					("日本語", ELanguage.JP),
					("Deutsch", ELanguage.DE),
					("Español", ELanguage.ES),
					("Français", ELanguage.FR),
				};
			}
		}

		public static Window MainWin
		{
			get { return (Window)mMainWin; }
			set { mMainWin = value; }
		}

		/// <summary>The topmost live window, or the main window</summary>
		public static Window TopWindow
		{
			get
			{
				// The most recently added window is checked first, and a visible one is returned
				// at once.
				Window win = (Window)sWindows.LastOrDefault();
				if (win?.IsVisible == true)
					return win;
				// Windows that are no longer live are popped until a live one is found; if the
				// stack empties, the main window is returned.
				while (win != null)
				{
					if (IsWindowLive(win))
						return win;
					sWindows.RemoveLast();
					win = (Window)sWindows.LastOrDefault();
				}
				return (Window)mMainWin;
			}
		}

		/// <summary>Version of the installed .NET Framework 4.x</summary>
		public static string NetVersion
		{
			get
			{
				if (mNetVersion == null)
				{
					// 4.0 stays as the answer whenever the registry read fails for any reason,
					// because the catch below swallows the exception.
					mNetVersion = "4.0";
					try
					{
						using (RegistryKey hklm = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, ""))
						using (RegistryKey key = hklm.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full"))
						{
							// The thresholds are tested in ascending order, so the last one met
							// decides the version. For example, release 461808 passes every test
							// up to 4.7.2 and fails only the 4.8 test.
							int release = key.GetValue("Release").ToString().ToInt(0);
							if (release >= 378389) mNetVersion = "4.5";
							if (release >= 378675) mNetVersion = "4.5.1";
							if (release >= 379893) mNetVersion = "4.5.2";
							if (release >= 393295) mNetVersion = "4.6";
							if (release >= 394254) mNetVersion = "4.6.1";
							if (release >= 394802) mNetVersion = "4.6.2";
							if (release >= 460798) mNetVersion = "4.7";
							if (release >= 461308) mNetVersion = "4.7.1";
							if (release >= 461808) mNetVersion = "4.7.2";
							if (release >= 528040) mNetVersion = "4.8";
						}
					}
					catch (Exception)
					{
					}
				}
				return mNetVersion;
			}
		}

		public static bool Shipping
		{
			get { return false; }
		}

		public static int UIThreadID
		{
			get { return mUIThread; }
		}

		public static string Version
		{
			get
			{
				if (mVersion != null)
					return mVersion;
				System.Version ver = typeof(PX).Assembly.GetName().Version;
				// The minor number is padded to two digits: version 3.5.0 gives "3.05", and 3.12.7
				// gives "3.12.7". A build number of 0 is left off.
				string text = $"{ver.Major}.{ver.Minor,2}".Replace(' ', '0');
				if (ver.Build > 0)
					text = text + "." + ver.Build.ToString();
				return mVersion = text;
			}
		}

		public static int BuildNo
		{
			get { return typeof(PX).Assembly.GetName().Version.Build; }
		}

		public static EnvSettings Env
		{
			get { return Settings.Env; }
		}

		public static event EventHandler LanguageChanged;

		public static event Action<EFactoryData, object, object> FactoryDataChanged;

		public static void FireFactoryDataChanged(EFactoryData what, object sender = null, object args = null)
		{
			// A language change raises LanguageChanged before the general FactoryDataChanged
			// event.
			if (what == EFactoryData.Language)
				LanguageChanged?.Invoke(null, new EventArgs());
			FactoryDataChanged?.Invoke(what, sender, args);
		}

		/// <summary>Settings of this installation, layered over the factory defaults</summary>
		[Nom(38)]
		public static DradetorSettings Settings
		{
			get
			{
				// The cached layers are reused while the settings file's write time is unchanged;
				// otherwise both layers are rebuilt under the lock.
				if (mSettings != null && mTSSettings.CheckOK())
					return mSettings;
				lock (mSettingsLock)
				{
					Dictionary<SH, object> data = new Dictionary<SH, object>();
					// The factory data is loaded from the unit-specific stream and then from the
					// base settings stream into the same dictionary.
					string file = DefaultUnit == EUnit.Inch ? "wad:core/settings-inch.curl" : "wad:core/settings.curl";
					using (Stream stm = OpenRead(file))
						Sheaf.Load(stm, data, typeof(DradetorSettings));
					using (Stream stm = OpenRead("wad:core/settings.curl"))
						Sheaf.Load(stm, data, typeof(DradetorSettings));
					if (DefaultUnit == EUnit.Inch)
					{
						// For inch installs, each key in the delta stream overwrites the same key
						// loaded before it.
						Dictionary<SH, object> delta = new Dictionary<SH, object>();
						using (Stream stm = OpenRead("wad:core/delta-inch.curl"))
							Sheaf.Load(stm, delta, typeof(DradetorSettings));
						foreach (KeyValuePair<SH, object> kv in delta)
							data[kv.Key] = delta[kv.Key];
					}
					// The factory layer has no parent site, so it is the bottom of the lookup
					// chain.
					mFactory = new DradetorSettings(new SheafHolder("Dradetor Default", data, (ISheafSite)null));
					data = new Dictionary<SH, object>();
					// Tests read a test copy of the file instead of the installation's own.
					file = Testing ? TestFile("system\\settings.curl") : "home:system/settings.curl";
					using (Stream stm = OpenRead(file))
						Sheaf.Load(stm, data, typeof(DradetorSettings));
					// The timestamp is taken after loading, so the next CheckOK compares against
					// the file just read.
					mTSSettings = WriteTime.Get(file);
					// The installation layer uses the factory site as its parent, so keys it lacks
					// come from the factory defaults.
					mSettings = new DradetorSettings(new SheafHolder("This Installation", data, mFactory.SSite));
					sCADLookup = null;
					return mSettings;
				}
			}
		}

		internal static void ReloadSettings()
		{
			// Setting the field to null makes the next Settings read rebuild both layers from
			// their files.
			mSettings = null;
			Material.Reload();
			Sheet.Reload();
			Machine.Reload();
			CADRoute.Reload();
			Config.Reload();
		}

		public static Rect RCMain { get; set; }
		/// <summary>RCMain in device-independent units (divided by the DPI scale).</summary>
		public static Rect RCMainScaled => RCMain.IsEmpty ? RCMain : new Rect(RCMain.X / DPIScale, RCMain.Y / DPIScale, RCMain.Width / DPIScale, RCMain.Height / DPIScale);

		public static double ScreenWidth
		{
			get { return SystemParameters.WorkArea.Width; }
		}

		public static double ScreenHeight
		{
			get { return SystemParameters.WorkArea.Height; }
		}

		public static FSM Workflow
		{
			// Created on first use without a lock.
			get { return mWF ?? (mWF = new FSM()); }
		}

		public static bool ValdanoAnalyticsOn
		{
			get
			{
				// The cheaper license and switch checks come first; thanks to short-circuiting,
				// Settings is not built when either fails.
				if (!Lic.Cutting || !GetEnvSwitch(ValdanoAnalytics.Switch))
					return false;
				if (!Settings.Analytics.ValdanoAnalyticsOn)
					return false;
				return true;
			}
		}

		public static string TmpTestFile
		{
			get { return TestFile("tmpfile.tmp"); }
		}

		public static void AddCmdHandler(CmdHandler handler)
		{
			// Re-adding the handler already on top is ignored. The same handler deeper in the
			// stack would still be added again.
			if (mHandlers.Count > 0 && mHandlers.Last() == handler)
				return;
			mHandlers.Add(handler);
		}

		public static void RemoveHandler(CmdHandler handler)
		{
			// Removes only the first occurrence of the handler.
			mHandlers.Remove(handler);
		}

		public static void AddStmLocator(IStmLocator stm)
		{
			lock (sStmLocators)
			{
				sStmLocators.Add(stm);
				// Re-sorted on every add, so lower Priority values are searched first. List.Sort
				// is not stable, so locators with equal priority may swap order.
				sStmLocators.Sort((a, b) => a.Priority - b.Priority);
			}
		}

		internal static bool RemoveStmLocator(IStmLocator stm)
		{
			lock (sStmLocators)
				return sStmLocators.Remove(stm);
		}

		public static void After(int ms, Action act)
		{
			Act.Delay(act, ms, int.MaxValue, true);
		}

		public static void After(Action act)
		{
			// Same as After(ms, act) with a 1 ms delay.
			Act.Delay(act, 1, int.MaxValue, true);
		}

		/// <summary>Runs the actions registered with AtExit</summary>
		public static void AppExiting()
		{
			if (sAtExit == null)
				return;
			// Iterates over a snapshot so an action can unregister itself. Exceptions are
			// swallowed so one failing action doesn't stop the rest.
			foreach (Action act in sAtExit.ToArray())
			{
				try
				{
					act();
				}
				catch (Exception)
				{
				}
			}
		}

		public static void AtExit(Action act, bool add = true)
		{
			// Passing add=false removes the action; the list is created only when something is
			// added.
			if (add && sAtExit == null)
				sAtExit = new List<Action>();
			if (add)
			{
				sAtExit.Add(act);
				return;
			}
			sAtExit?.Remove(act);
		}

		public static void BgrdExec(Action act)
		{
			ThreadPool.QueueUserWorkItem(o => act());
		}

		public static async Task BgrdUIExec(Action act)
		{
			// Without a main window, the method returns a completed task and the action never
			// runs.
			if (MainWin == null)
				return;
			await MainWin.Dispatcher.BeginInvoke(act, DispatcherPriority.Background);
		}

		/// <summary>Runs the action on a worker thread while showing a progress meter</summary>
		public static void FgrdExec(Action act, IProgressMeter P)
		{
			// When no meter is passed, the one returned by Hub.SetProgress is shown as
			// indeterminate.
			bool noMeter = P == null;
			P = Hub.SetProgress(P, true);
			if (P != null && noMeter)
				P.IsIndeterminate = true;
			// The action runs on a pool thread. The meter is disposed through Post on the UI path
			// whether the action succeeds or throws.
			Task task = Task.Run(() =>
			{
				try
				{
					act();
				}
				finally
				{
					if (P != null)
						Post(P.Dispose);
				}
			}, P?.CT ?? CancellationToken.None);
			if (P != null)
			{
				// If the meter reports cancellation after opening, the method returns without
				// waiting for the task or observing any exception from it.
				P.IsOpen = true;
				if (P.IsCancelled())
					return;
			}
			// Otherwise the caller blocks until the task ends; GetResult rethrows the action's
			// exception itself rather than wrapping it in an AggregateException.
			task.GetAwaiter().GetResult();
		}

		public static void Clamp<T>(ref T input, T min, T max) where T : IComparable
		{
			// The minimum is checked first, so with min greater than max the result is max.
			if (input.CompareTo(min) < 0)
				input = min;
			if (input.CompareTo(max) > 0)
				input = max;
		}

		public static T Clone<T>(T obj) where T : class
		{
			if (obj == null)
				return default(T);
			Type type = obj.GetType();
			AuType auType = AuType.TryGet(type);
			// A registered type clones through its own clone function.
			if (auType != null)
				return (T)auType.CloneFunc(obj);
			// Without a registered type, only fields declared on the runtime type itself are
			// copied, as a shallow copy into a new object of that type; inherited fields keep their defaults.
			FieldInfo[] fields = type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			// The runtime type needs a parameterless constructor, or Activator throws. Reference
			// fields are shared between the original and the copy.
			T copy = (T)Activator.CreateInstance(type);
			foreach (FieldInfo field in fields)
				field.SetValue(copy, field.GetValue(obj));
			return copy;
		}

		public static Color32 Clr(int r, int g, int b)
		{
			return new Color32(r, g, b);
		}

		public static Color32 Clr(uint value)
		{
			return new Color32(value);
		}

		public static Color32 Clr(int a, int r, int g, int b)
		{
			return new Color32(a, r, g, b);
		}

		public static T Convert<T>(object obj)
		{
			return Converter.Convert<T>(obj);
		}

		/// <summary>Copies cb bytes from src, starting at n, to dest</summary>
		public static unsafe void Copy(byte[] src, void* dest, int n, int cb)
		{
			// The caller must ensure that n + cb does not exceed src.Length and that dest has room
			// for cb bytes; nothing here checks either. The fixed block pins src while the bytes
			// are copied.
			byte* pDest = (byte*)dest;
			fixed (byte* pSrc = src)
			{
				for (int i = 0; i < cb; i++)
					pDest[i] = pSrc[i + n];
			}
		}

		/// <summary>Compares two objects, and lists element by element</summary>
		public static bool Equal(object a, object b)
		{
			if (a == null)
				return b == null;
			if (b == null)
				return a == null;
			// Values that are equal by Equals are equal. Failing that, two IList values are
			// compared element by element and recursively, so int[]{1,2} equals a List<int>
			// holding 1 and 2.
			if (Equals(a, b))
				return true;
			IList listA = a as IList;
			IList listB = b as IList;
			if (listA != null)
			{
				if (listB == null)
					return false;
				if (listA.Count != listB.Count)
					return false;
				for (int i = 0; i < listA.Count; i++)
				{
					if (!Equal(listA[i], listB[i]))
						return false;
				}
				return true;
			}
			return false;
		}

		/// <summary>Replaces the $ variables in a path</summary>
		public static string ExpandPath(string path, int machineID = 0)
		{
			if (path.IsBlank())
				return path;
			// When the path contains $MACHINE, it becomes the machine's name, or "MC" plus the ID
			// when no machine is found (ID 3 gives "MC3"). The other tokens are replaced on every
			// call, and all replacements are case-sensitive.
			if (path.IndexOf("$MACHINE", 0) >= 0)
			{
				Machine machine = Machine.Get(machineID);
				string mcName = machine == null ? "MC" + machineID.ToString() : machine.Name;
				path = path.Replace("$MACHINE", mcName);
			}
			path = path.Replace("$ROOT", DBRoot);
			path = path.Replace("$MCID", machineID.ToString());
			path = path.Replace("$COMMONDOCUMENTS", Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));
			path = path.Replace("$PROGRAMDATA", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
			path = path.Replace("$PROGRAMFILES", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
			return path;
		}

		public static void Fatal(string msg, params object[] data)
		{
			// The formatted message goes to the termination hook if there is one, otherwise to the
			// console; the process then exits with -1 either way.
			if (Hub.TerminateApp != null)
				Hub.TerminateApp(string.Format(msg, data));
			else
				Console.WriteLine(string.Format(msg, data));
			Environment.Exit(-1);
		}

		/// <summary>Reads a field by a path such as "A.B[2].C"</summary>
		public static object GetField(object obj, string name)
		{
			// The prefix before the first delimiter is resolved recursively and the rest is
			// applied to its value. Tracing "A.B[2].C": "A" is read, then "B[2].C" splits at '[',
			// item 2 of B is taken, and "C" is read from that item.
			int n = name.IndexOfAny(sDelim);
			if (n != -1)
			{
				object parent = GetField(obj, name.Substring(0, n));
				if (parent == null)
					return null;
				if (name[n] == '.')
					return GetField(parent, name.Substring(n + 1));
				int close = name.IndexOf(']', n);
				if (close == -1)
					return null;
				if (!int.TryParse(name.Substring(n + 1, close - n - 1), out int index))
					return null;
				IList list = parent as IList;
				if (list == null)
					return null;
				if (index < 0 || index >= list.Count)
					return null;
				object item = list[index];
				// The character right after ']' is skipped, since it is taken to be the '.'
				// separator, as in "[2].C".
				string rest = close + 2 < name.Length ? name.Substring(close + 2) : "";
				if (rest.IsBlank())
					return item;
				return GetField(item, rest);
			}
			if (obj == null)
				return null;
			Type type = obj.GetType();
			IProperty prop = DataUtil.GetProp(type, name);
			if (prop == null)
				return null;
			try
			{
				// A property whose getter throws gives a one-time warning and null.
				return prop.GetValue(obj);
			}
			catch (Exception)
			{
				Debug.WarnOnce("No getter for property {0}.{1}", type.Name, prop.Name);
				return null;
			}
		}

		public static T GetField<T>(object obj, string name)
		{
			object value = GetField(obj, name);
			// A missing value gives default(T), such as 0 for int. A boxed value of a different
			// type throws on the cast.
			if (value == null)
				return default(T);
			return (T)value;
		}

		public static Type GetFieldType(Type type, string name)
		{
			// Only '.' paths are supported here, with no indexing. At each step a property is
			// tried before a field, including static and non-public members.
			int n = name.IndexOf('.');
			if (n != -1)
				return GetFieldType(GetFieldType(type, name.Substring(0, n)), name.Substring(n + 1));
			if (type == null)
				return null;
			PropertyInfo prop = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
			if (prop != null)
				return prop.PropertyType;
			FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
			if (field != null)
				return field.FieldType;
			return null;
		}

		public static DateTime? GetFileTime(string filename)
		{
			// Invalid names and missing files both give null.
			if (IsFilenameValid(filename, true))
			{
				FileInfo info = new FileInfo(filename);
				if (info.Exists)
					return info.LastWriteTime;
			}
			return null;
		}

		public static double GetScale(ESemantics val)
		{
			return GetScale(val, Unit);
		}

		/// <summary>Factor from internal values to display values in the given unit</summary>
		public static double GetScale(ESemantics val, EUnit unit)
		{
			// Angles, percentages and points do not depend on the length unit in the same way as
			// other values, so they are handled before the unit test.
			switch (val)
			{
				case ESemantics.Angle:
					// Degrees per radian (180/π), so an internal angle of 1 displays as about
					// 57.3.
					return 57.29577951308232;
				case ESemantics.Percentage:
					return 100d;
				case ESemantics.Points:
					// Millimetres per point (25.4/72) for non-inch units, and inches per point
					// (1/72) for inches.
					if (unit != EUnit.Inch)
						return 0.35277777777777775;
					return 0.013888888888888888;
			}
			// With millimetres, area goes from square millimetres to square metres, so 1,000,000
			// mm² shows as 1; every other semantic passes through unchanged.
			if (unit == EUnit.MM)
				return val == ESemantics.Area ? 1e-06 : 1d;
			switch (val)
			{
				// The remaining cases apply only to units other than MM. Lengths scale by 1/25.4
				// only for Inch, so 254 shows as 10; any other unit gets 1.
				case ESemantics.Weight:
					return 2.20462;
				case ESemantics.Area:
					return 1.0763910416709723e-05;
				case ESemantics.FlatSize:
				case ESemantics.Length:
				case ESemantics.ModelSize:
				case ESemantics.Position:
				case ESemantics.Speed:
					return unit == EUnit.Inch ? 0.03937007874015748 : 1d;
				default:
					return 1d;
			}
		}

		public static Color32 Gray(int n)
		{
			return Clr(n, n, n);
		}

		public static bool IsFilenameValid(string filename, bool isFullPath = true)
		{
			if (string.IsNullOrWhiteSpace(filename))
				return false;
			// Bare names reject separators and wildcards, so "a/b.txt" fails when isFullPath is
			// false.
			if (!isFullPath && sInvalidFileChars.Any(filename.Contains))
				return false;
			// The path character set is filled on first use here, so GetInvalidChars depends
			// on this call having run.
			if (sInvalidPathChars == null)
				sInvalidPathChars = Path.GetInvalidPathChars();
			if (sInvalidPathChars.Any(filename.Contains))
				return false;
			return true;
		}

		public static (char[], char[]) GetInvalidChars()
		{
			return (sInvalidPathChars, sInvalidFileChars);
		}

		public static bool IsSupportedFile(string file)
		{
			string extn = file.GetPathExtn();
			if (extn.IsBlank())
				return false;
			// Extensions are normalized to start with '.', whatever form GetPathExtn returns.
			if (extn[0] != '.')
				extn = "." + extn;
			if (AllFiles.Contains(extn))
				return true;
			// Names that carry a trailing suffix after the extension, such as "part.prt.3", are
			// accepted by the substring tests.
			if (file.ContainsIC(".prt."))
				return true;
			if (file.ContainsIC(".asm."))
				return true;
			// The applet-provided job types are consulted last.
			if (JobFileTypes.ContainsIC(extn))
				return true;
			return false;
		}

		public static bool IsSupportedJobFile(string file)
		{
			string extn = file.GetPathExtn();
			if (extn.IsBlank())
				return false;
			if (extn[0] != '.')
				extn = "." + extn;
			if (JobFileTypes.ContainsIC(extn))
				return true;
			return false;
		}

		/// <summary>Replaces the characters not allowed in a file name with '_'</summary>
		public static string SanitizeFilename(string filename)
		{
			// A name that is already valid is returned unchanged. Otherwise each illegal character
			// becomes '_': "a:b?.txt" gives "a_b_.txt".
			if (IsFilenameValid(filename, false))
				return filename;
			StringBuilder sb = new StringBuilder();
			if (sInvalidPathChars == null)
				sInvalidPathChars = Path.GetInvalidPathChars();
			foreach (char ch in filename)
			{
				bool invalid = sInvalidFileChars.Contains(ch) || sInvalidPathChars.Contains(ch);
				sb.Append(invalid ? '_' : ch);
			}
			return sb.ToString();
		}

		public static string RemoveNumberSuffixFromName(string filename, char chSep)
		{
			// A separator at index 0 is never stripped. For example, "Part_12" with '_' gives
			// "Part", while "Part_x" is returned unchanged.
			int n = filename.LastIndexOf(chSep);
			if (n > 0 && n < filename.Length && int.TryParse(filename.Substring(n + 1), out _))
				return filename.Substring(0, n);
			return filename;
		}

		public static List<string> JobFileTypes
		{
			get
			{
				// If the applets throw, the list stays null and falls back to just ".csv". In
				// every case the cached list contains ".csv".
				if (sJobFileTypes == null)
				{
					try
					{
						sJobFileTypes = Applets.GetJobFileTypes();
						if (!sJobFileTypes.ContainsIC(".csv"))
							sJobFileTypes.Add(".csv");
					}
					catch
					{
					}
				}
				if (sJobFileTypes == null)
					sJobFileTypes = new List<string> { ".csv" };
				return sJobFileTypes;
			}
		}

		/// <summary>Passes the command to the handlers, most recent first, until one handles it</summary>
		public static bool IssueCmd(ECmd cmd, params object[] args)
		{
			// The newest handler is asked first, and the first one to return true stops the
			// search.
			for (int i = mHandlers.Count - 1; i >= 0; i--)
			{
				if (mHandlers[i](cmd, args))
					return true;
			}
			return false;
		}

		public static bool IssueCmd(ECmd cmd)
		{
			return IssueCmd(cmd, NoObjs);
		}

		public static bool IssueCmd(CmdArgs cmdargs)
		{
			// The CmdArgs object is passed as the single argument.
			return IssueCmd(cmdargs.Cmd, new object[] { cmdargs });
		}

		public static Type FindType(string name)
		{
			if (sTypesByName.TryGetValue(name, out Type type))
				return type;
			// Type.GetType is tried before scanning the loaded assemblies. A null result is
			// cached, so assemblies loaded later are not searched for that name.
			type = Type.GetType(name);
			if (type == null)
			{
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					if ((type = assembly.GetType(name)) != null)
						break;
				}
			}
			if (type == null)
			{
				// A keyword alias such as "double" is retried under its full name. The result is
				// cached under the full name, not under the alias.
				foreach (KeyValuePair<string, string> kv in NiceTypeNames)
				{
					if (kv.Value == name)
						return FindType(kv.Key);
				}
			}
			sTypesByName[name] = type;
			return type;
		}

		public static uint NextRung()
		{
			// Pre-increment, so the first value returned is 1.
			return ++sNextRung;
		}

		/// <summary>Modification time of a document, stream or file</summary>
		public static DateTime? GetTime(string name)
		{
			if (name.IsBlank())
				return null;
			// A name such as "px:42" is looked up by document ID; a stored time of 0 gives null.
			if (name.StartsWith("px:"))
			{
				if (!int.TryParse(name.Substring(3), out int id))
					return null;
				int ts = DB.Query<int>("SELECT TSModified FROM Documents WHERE ID={0}", id);
				if (ts == 0)
					return null;
				return BConverters.TSToDT(ts);
			}
			lock (sStmLocators)
			{
				// The first locator in priority order that knows the name supplies the time; plain
				// files are checked only after all locators.
				foreach (IStmLocator locator in sStmLocators)
				{
					DateTime? time = locator.GetTime(name);
					if (time.HasValue)
						return time;
				}
			}
			if (name.IsFile())
				return File.GetLastWriteTime(name);
			return null;
		}

		public static int GetNextJobNumber()
		{
			// Math.Max keeps the result at least 1.
			return Math.Max(1, DB.Query<int>("SELECT Max(JobNumber) FROM Jobs") + 1);
		}

		public static int GetNextLayoutNameNumber(string name)
		{
			return (int)DB.NextID("PXLYT:" + name);
		}

		public static int GetNextAssyNumber()
		{
			string key = "PX:AssyFilename";
			// A stored value is returned without advancing it; NextID is used only when the key
			// has no value, whereas NextAssyName calls NextID every time.
			int? n = DB.Ints[key];
			if (n.HasValue)
				return n.Value;
			return (int)DB.NextID(key);
		}

		public static string NextAssyName
		{
			get { return "ASM" + DB.NextID("PX:AssyFilename").ToString(); }
		}

		public static string NewPONumber(int nJob, int nItem)
		{
			// The job is padded to 4 digits and the item to 3: (12, 5) gives "0012-005". A
			// negative job gives "".
			if (nJob >= 0)
				return nJob.ToString().PadLeft(4, '0') + "-" + nItem.ToString().PadLeft(3, '0');
			return "";
		}

		public static string NewPONumber(string nJobStr, int nItem)
		{
			if (!nJobStr.IsBlank())
				return nJobStr + "-" + nItem.ToString().PadLeft(3, '0');
			return "";
		}

		public static string NewPONumber(Predicate<string> fnIsUnique, int nLength = 8)
		{
			// A length of 0 means 8. Up to 1000 random strings are tried and "" is returned if
			// none is unique; a null predicate accepts the first string.
			if (nLength == 0)
				nLength = 8;
			for (int i = 0; i < 1000; i++)
			{
				string text = RandomText(nLength);
				if (fnIsUnique == null || fnIsUnique(text))
					return text;
			}
			return "";
		}

		public static int GetNextProgramNo(string key, int offset = 1)
		{
			return GetNextProgramNo(key, DRange.Empty, offset);
		}

		/// <summary>Claims the next program number for the key, wrapping within the range if given</summary>
		public static int GetNextProgramNo(string key, DRange range, int offset = 1)
		{
			int? current = DB.Ints[key];
			// Ranges with Min below 1 or Max at or below 1 are treated as no range, which makes
			// numbering start at 1 and never wrap.
			if (range.Min < 1f || range.Max <= 1f)
				range = DRange.Empty;
			int first = range.IsEmpty ? 1 : (int)range.Min;
			if (!current.HasValue)
				DB.Ints[key] = current = first;
			for (int i = 0; i < 1000; i++)
			{
				// A value outside the range wraps to the first number. Whenever SetFrom returns
				// false, the stored value is reread and the loop tries again. With range 10-20, a
				// stored 20 returns 20 and stores 21; the next call finds 21 out of range, resets
				// to 10, returns 10 and stores 11.
				if (!range.IsEmpty && !range.Contains(current.GetValueOrDefault()))
				{
					if (DB.Ints.SetFrom(key, current, first))
						current = first;
					else
					{
						current = DB.Ints[key] ?? first;
						continue;
					}
				}
				if (DB.Ints.SetFrom(key, current, current + offset))
					return current.GetValueOrDefault();
				current = DB.Ints[key] ?? first;
			}
			// After 1000 failed attempts, the last value read is returned without being claimed.
			return current.GetValueOrDefault();
		}

		public static string RandomText(int nLength)
		{
			// A length of zero or less gives "".
			if (nLength <= 0)
				return "";
			StringBuilder sb = new StringBuilder();
			// sRand is shared across calls without a lock.
			for (int i = 0; i < nLength; i++)
				sb.Append(sNameChars[sRand.Next(36)]);
			return sb.ToString();
		}

		/// <summary>Opens a stream for reading through the stream locators, or as a plain file</summary>
		public static Stream OpenRead(string name)
		{
			lock (sStmLocators)
			{
				// The first locator in priority order that returns a stream wins.
				foreach (IStmLocator locator in sStmLocators)
				{
					Stream stm = locator.Open(name, FileAccess.Read);
					if (stm != null)
						return stm;
				}
			}
			// A colon anywhere but index 1 marks a locator prefix, so an unresolved "wad:x" gives
			// null. A colon at index 1 is a drive letter, as in "C:\x", and falls through to the
			// plain-file check.
			int n = name.IndexOf(':');
			if (n != -1 && n != 1)
				return null;
			Debug.Suspicious(28, name);
			if (IsFilenameValid(name, true) && name.IsFile())
				return BA.OpenRead(name);
			return null;
		}

		/// <summary>Opens a stream for writing through the stream locators, or an existing plain file</summary>
		public static Stream OpenWrite(string name)
		{
			lock (sStmLocators)
			{
				foreach (IStmLocator locator in sStmLocators)
				{
					Stream stm = locator.Open(name, FileAccess.Write);
					if (stm != null)
						return stm;
				}
			}
			int n = name.IndexOf(':');
			if (n != -1 && n != 1)
				return null;
			// Unlike locator names, plain paths are opened for writing only when the file already
			// exists; nothing is created.
			if (IsFilenameValid(name, true) && File.Exists(name))
				return BA.OpenWrite(name);
			return null;
		}

		public static void Out(EOut eo, Enum str, params object[] args)
		{
			BA.Out(eo, XLator.XL(str), args);
		}

		/// <summary>Finds the enum value whose translated name matches; the first value if none does</summary>
		public static object ParseEnum(Type enumType, string value)
		{
			// Translated names are compared case-insensitively, and the first enum value is the
			// fallback when none matches.
			object[] values = Enum.GetValues(enumType).ToObjArray();
			string[] names = values.Select(v => XLator.XL(v)).ToArray();
			for (int i = 0; i < names.Length; i++)
			{
				if (names[i].EqualsIC(value))
					return values[i];
			}
			return values[0];
		}

		/// <summary>Runs the action later on the UI thread</summary>
		public static void Post(Action action)
		{
			// Under testing, the action runs at once and synchronously.
			if (Testing)
			{
				action();
				return;
			}
			if (MainWin != null)
			{
				// The dispatcher path does not deduplicate; only the fallback queue below does.
				MainWin.Dispatcher.BeginInvoke(action);
				return;
			}
			lock (sPosted)
			{
				// Posting the same delegate instance while it is still queued is ignored.
				if (sPosted.Contains(action))
					return;
				sPosted.Insert(0, action);
			}
			SynchronizationContext context = SyncContext;
			if (context != null)
			{
				// Each Post schedules one Poster run, and each run takes a single action.
				context.Post(Poster, null);
				return;
			}
			// The timer fires once, about 1 ms later, on a pool thread.
			sPostTimer.Change(1, -1);
		}

		private static void Poster(object obj)
		{
			Action action = null;
			lock (sPosted)
			{
				if (sPosted.Count > 0)
					action = sPosted.RemoveLast();
			}
			if (action == null)
			{
				// An empty queue disarms the timer and ends the chain of Poster runs.
				sPostTimer.Change(-1, -1);
				return;
			}
			action();
			// Poster reschedules itself through the current thread's context; when there is none,
			// as on a timer thread, it uses the timer again. The chain runs until the queue is
			// empty.
			SynchronizationContext context = SynchronizationContext.Current;
			if (context != null)
			{
				context.Post(Poster, null);
				return;
			}
			sPostTimer.Change(1, -1);
		}

		/// <summary>Adds a property-changed handler, tracking where it was added from</summary>
		public static void PWatch(ref PropChangedHandler handler, PropChangedHandler target, string file, int line)
		{
			// The handler is always attached; the bookkeeping below happens only when the debug
			// flag is on.
			handler += target;
			if (Debug.GetBool(EDbg.TrackWatches))
			{
				for (int i = sTrackData.Count - 1; i >= 0; i--)
				{
					PTrackData data = sTrackData[i];
					// Entries are keyed by target, file and line. PTrackData is a struct, so the
					// incremented copy must be stored back into the list.
					if (data.Target == target && data.Line == line && data.File == file)
					{
						data.Count++;
						sTrackData[i] = data;
						return;
					}
				}
				sTrackData.Add(new PTrackData { Target = target, Count = 1, Line = line, File = file });
			}
		}

		public static void PUnwatch(ref PropChangedHandler handler, PropChangedHandler target)
		{
			handler -= target;
			if (Debug.GetBool(EDbg.TrackWatches))
			{
				for (int i = sTrackData.Count - 1; i >= 0; i--)
				{
					PTrackData data = sTrackData[i];
					// Entries are matched by target only, newest first. The count drops by one,
					// and the entry is removed when it reaches zero.
					if (data.Target == target)
					{
						if (--data.Count == 0)
						{
							sTrackData.RemoveAt(i);
							return;
						}
						sTrackData[i] = data;
						return;
					}
				}
			}
		}

		public static void PumpMessages()
		{
			// Invoke at Background priority returns only after the dispatcher has run its queued
			// higher-priority work.
			if (TopWindow != null)
				TopWindow.Dispatcher.Invoke(DispatcherPriority.Background, sNothing);
		}

		public static void RebuildSchema()
		{
			// Reads one type name per line from the dev: locator, which Init mounts only for
			// developers. An unknown type throws, and the closure is computed only after every
			// type is registered.
			foreach (string line in OpenRead("dev:seedtypes.txt").ReadAllLines())
			{
				if (!string.IsNullOrEmpty(line))
				{
					Type type = FindType(line);
					if (type == null)
						throw new PXDebugError("Can't find type {0}", line);
					AuType.Get(type);
				}
			}
			AuType.ComputeClosure();
		}

		public static void RestartTiming(string text)
		{
			StopTiming(text);
			StartTiming();
		}

		public static bool RunDialog(Window dlg)
		{
			// The previous flag is saved so that nested dialogs restore the outer state when they
			// close.
			bool wasOpen = IsModalDlgOpen;
			try
			{
				// Registering the dialog lets TopWindow return it while it is shown.
				SetTopWindow(dlg);
				dlg.ShowInTaskbar = false;
				IsModalDlgOpen = true;
				dlg.ShowDialog();
			}
			finally
			{
				IsModalDlgOpen = wasOpen;
			}
			// A null DialogResult counts as false.
			return dlg.DialogResult.GetValueOrDefault();
		}

		/// <summary>Tracks the window in the stack of visible windows</summary>
		public static void SetTopWindow(Window win)
		{
			// Keeps sWindows in step with visibility: a window that becomes visible is pushed, and
			// a hidden one is removed with RemoveLast.
			void WindowVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
			{
				Window w = (Window)sender;
				if (w.IsVisible)
				{
					if (!sWindows.Contains(w))
						sWindows.Add(w);
				}
				else
					sWindows.RemoveLast(w);
			}

			if (win == null)
				return;
			if (win.IsVisible && !sWindows.Contains(win))
				sWindows.Add(win);
			// Removing the handler before adding it keeps repeated calls from attaching it twice.
			win.IsVisibleChanged -= WindowVisibilityChanged;
			win.IsVisibleChanged += WindowVisibilityChanged;
		}

		public static void SaveSettings()
		{
			DradetorSettings settings = Settings;
			// The write happens only when a locator opens the stream. The timestamp is updated
			// afterwards, so Settings does not reload the file it just wrote.
			Stream stm = OpenWrite("home:/System/settings.curl");
			if (stm != null)
			{
				using (StreamWriter sw = new StreamWriter(stm))
					settings.Save(sw, true);
				if (Vault.CheckPermissions(EFactoryData.Settings, false))
					Config.Save("System/settings.curl");
				mTSSettings.Update();
			}
		}

		public static void SetLanguage(ELanguage language, bool saveSettings)
		{
			// Sets the language, saves the settings, then notifies LanguageChanged and
			// FactoryDataChanged listeners.
			if (language == Env.Language)
				return;
			Env.Language = language;
			SaveSettings();
			FireFactoryDataChanged(EFactoryData.Language, null, null);
		}

		/// <summary>Sets a field by a dotted path, converting the value to the field's type</summary>
		public static bool SetField(object obj, string name, object value)
		{
			if (obj == null)
				return false;
			// Only the prefix before the last-processed '.' goes through GetField, so indexed
			// prefixes such as "A[1].B" work. The final member receives the value converted to its
			// type, and any failure gives false.
			int n = name.IndexOf('.');
			if (n != -1)
			{
				object parent = GetField(obj, name.Substring(0, n));
				return parent != null && SetField(parent, name.Substring(n + 1), value);
			}
			Type type = obj.GetType();
			try
			{
				IProperty prop = DataUtil.GetProp(type, name);
				if (prop != null)
				{
					prop.SetValue(obj, Converter.Convert(value, prop.Type));
					return true;
				}
			}
			catch (Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// One entry per watch site; held by value, so edits must be written back into sTrackData.
		/// </summary>
		private struct PTrackData
		{
			public PropChangedHandler Target;
			public int Count;
			public string File;
			public int Line;
		}
	}
}
