/*
 * Holds the application's global state and shared helpers: command-line switches, the unit, the
 * data folders, layered settings, install paths and the version, most of them resolved lazily. It
 * also holds the stream locator setup and the loaders that turn drawing, model, mesh and part
 * files into Drawing2, Model3 and Part objects. Init must run first, because it registers the
 * locators (wad:, home:, mc: and the rest) and sets the DataDir that Notes, Settings and the
 * loaders read through OpenRead. Settings reads DefaultUnit, which reads Notes, so the stored unit
 * decides which setting layers load. Imports flow from LoadPart through LoadDrawing, LoadModel and
 * the per-extension readers, and external tools run as child processes through RunTrek and similar
 * helpers. Messages go through Out, which buffers them until an OutPrinter is attached.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Flux.Hula;

namespace Flux {
	public class FX : BA {
		/// <summary>
		/// Null until the first read. The getter then caches whether "-admin" appeared on the
		/// command line, and the setter can override that result at any time.
		/// </summary>
		private static bool? _adminMode = null;
		public static bool AdminMode {
			get {
				if (_adminMode is bool b) return b;
				bool ret = Environment.GetCommandLineArgs().Contains("-admin");
				_adminMode = ret;
				return ret;
			}
			set {
				_adminMode = value;
			}
		}

		public static string AppName {
			get { return Permit.AppName; }
		}

		/// <summary>
		/// 99 marks "not yet read". The first get replaces it with MM, or with Inch when the notes
		/// file stores "inch" in any letter case.
		/// </summary>
		static EUnit mDefaultUnit = (EUnit)99;
		public static EUnit DefaultUnit {
			get {
				if (mDefaultUnit == (EUnit)99) {
					mDefaultUnit = EUnit.MM;
					if (Notes.GetS("Unit").ToUpper() == "INCH")
						mDefaultUnit = EUnit.Inch;
				}
				return mDefaultUnit;
			}
			// A changed unit is written to the notes file only when BoostCmd is blank. In that
			// case mSettings is also cleared, so the next Settings access rebuilds it with or
			// without the inch delta.
			set {
				if (mDefaultUnit == value)
					return;
				mDefaultUnit = value;

				if (BoostCmd.IsBlank()) {
					Notes.Set("Unit", value == EUnit.Inch ? "inch" : "mm");
					mSettings = null;
				}
			}
		}

		public static bool BatchRun = false;
		public static bool BulkWorkflowRunning = false; // Bulk workflow may hide Apollo window if true
		public static EDoFlags BulkWorkflowFlags = EDoFlags.Default;
		public static bool BoostSession = false;
		public static bool MetaCAMSession = false;
		public static bool SecondInstance = false;
		public static bool UseSingleThreadInNesting = false;

		/// <summary>
		/// Takes the process arguments on the first read. A caller may replace them through the
		/// setter before or after that.
		/// </summary>
		static public string[] CmdLineArgs {
			get {
				return mCmdLineArgs ?? (mCmdLineArgs = Environment.GetCommandLineArgs());
			}
			set {
				mCmdLineArgs = value;
			}
		}
		static string[] mCmdLineArgs = null;

		static string mDataDir = null;
		static public string DataDir {
			get { return mDataDir; }
		}

		/// <summary>
		/// DataDir must already be set by Init, because it is the copy source; at the end it is
		/// switched to tempDir. Any existing tempDir is deleted first, so the copies, which never
		/// overwrite, start from an empty tree.
		/// </summary>
		public static void SetTempDataDir(string tempDir) {
			BA.DeleteDirectory(tempDir);

			// Copy over data stuff to temp dir
			foreach (string sub in new string[] { "Machine", "BendTools", "Recent" }) {
				string srcDir = DataDir + "/" + sub;
				if (Directory.Exists(srcDir)) {
					foreach (string srcFile in Directory.EnumerateFiles(DataDir + "/" + sub, "*.*", SearchOption.AllDirectories)) {
						// Enumerated paths begin with the DataDir string, so cutting its length
						// leaves the relative part. For example, DataDir "C:/D" and file
						// "C:/D/Machine/a.mc" give tempDir + "/Machine/a.mc".
						string destFile = tempDir + srcFile.Substring(DataDir.Length);
						Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
						File.Copy(srcFile, destFile, false);
					}
				}
			}

			// Insert new locators at top of chain
			BA.AddStmLocator(new FileStmLocator("mc:", tempDir + "/Machine") { Priority = 4 });
			BA.AddStmLocator(new FileStmLocator("btool:", tempDir + "/BendTools") { Priority = 4 });
			BA.AddStmLocator(new FileStmLocator("bgrip:", tempDir + "/BGrippers") { Priority = 4 });
			BA.AddStmLocator(new FileStmLocator("recent:", tempDir + "/Recent") { Priority = 4 });
			// From here on DataDir points at the copy, so a Notes file not yet created and any
			// later SetTempDataDir call use tempDir.
			mDataDir = tempDir;
		}

		public static bool Diagnostic = false;

		public static string[] FileDialogWhitelist {
			get;
			set;
		}

		/// <summary>
		/// mFactory holds the shipped defaults built from wad files. mSettings is the installation
		/// layer, whose parent is mFactory.SSite. Both are rebuilt together whenever mSettings is
		/// null.
		/// </summary>
		static FluxSettings mFactory;
		static FluxSettings mSettings;
		public static FluxSettings Settings {
			get {
				if (mSettings != null)
					return mSettings;
				// Layers merge by key, with later ones winning: settings.curl, then
				// delta-inch.curl when DefaultUnit is Inch, then the permit's overlay file when
				// one is named.
				lock (mSettingsLock) {
					var data = new Dictionary<SH, object>();
					using (var stm = OpenRead("wad:core/settings.curl"))
						Sheaf.Load(stm, data);

					// Inch mode?
					if (DefaultUnit == EUnit.Inch) {
						var delt = new Dictionary<SH, object>();
						using (var stm = OpenRead("wad:core/delta-inch.curl"))
							Sheaf.Load(stm, delt);

						// Example: if settings.curl holds K = 10 and delta-inch.curl holds K =
						// 0.4, data[K] ends as 0.4.
						foreach (var kvp in delt)
							data[kvp.Key] = delt[kvp.Key];
					}

					// Any overlay?
					string overlay = Permit.SettingsOverlay;
					if (!overlay.IsBlank()) {
						var delt = new Dictionary<SH, object>();
						using (var stm = OpenRead("wad:core/" + overlay))
							Sheaf.Load(stm, delt);

						foreach (var kvp in delt)
							data[kvp.Key] = delt[kvp.Key];
					}

					// The merged defaults become a named holder. The installation layer is then
					// read into a fresh dictionary and chained to that holder's site.
					mFactory = new FluxSettings(new SheafHolder("Flux Default", data, null));

					data = new Dictionary<SH, object>();
					// Under Testing the installation layer comes from the test data folder through
					// File.Open, which throws when that file is missing.
					if (Testing) {
						// Honor a local System/settings.curl in the test data
						using (var stm = File.Open(TestFile("System/settings.curl"), FileMode.Open, FileAccess.Read))
							Sheaf.Load(stm, data);
					} else {
						using (var stm = OpenRead("home:System/settings.curl"))
							Sheaf.Load(stm, data);
					}

					mSettings = new FluxSettings(new SheafHolder("This Installation (Application Defaults)", data, mFactory.SSite));

					// Copied here so BA picks up the mouse-wheel preference each time settings are
					// built.
					BA.ReverseMouseWheel = Env.ReverseMouseWheel;
				}

				return mSettings;
			}
			// Assigning replaces only the installation layer; mFactory stays as last built.
			set {
				mSettings = value;
			}
		}

		public static IOSettings IO => Settings.IO;

		/// <summary>
		/// Both key dictionaries are built afresh from the current IO settings on every access.
		/// Callers may therefore add or overwrite keys such as "LOD" without affecting other
		/// callers.
		/// </summary>
		public static Dictionary<string, object> ExportKeys => new Dictionary<string, object>() {
			["OutBendInfo"] = IO.OutBendinfo,
			["OutBlackToGray"] = IO.OutBlackToGray,
			["OutNoPolyline"] = IO.OutNoPolyline,
			["DXFInteriorAngle"] = IO.DXFInteriorAngle,
		};
		/// <summary>
		/// This is the base key set for imports. LoadPart lays the caller's keys over it, and
		/// Convert3D and the archive loader add "LOD".
		/// </summary>
		public static Dictionary<string, object> MakeIOKeys => new Dictionary<string, object>() {
			["WhiteToBlack"] = IO.DXFWhiteToBlack,
			["IgnoreLayers"] = IO.IgnoreLayers,
			["DarkenColors"] = IO.DarkenColors,
			["StitchThreshold"] = IO.StitchThreshold,
			["ExplodeBlock2D"] = IO.ExplodeBlock2D,
			["DXFInteriorAngle"] = IO.DXFInteriorAngle,
			["DXFUnit"] = IO.DXFUnit,
			["DXFImportPtTreatment"] = IO.DXFImportPtTreatment,
			["SplineConversionMode"] = IO.SplineConvert,
			["SplineConversionStyle"] = IO.SplineConvertN,
			["SplineDecurvePitch"] = IO.SplineConvertPitch,
			["SplineDecurveError"] = IO.SplineConvertDeviation,
			["DeleteOverlaps"] = IO.DeleteOverlaps,
			["RemoveNarrowSlits"] = IO.RemoveNarrowSlits
		};

		/// <summary>
		/// FireLanguageChanged and SetLanguage raise this with a null sender.
		/// </summary>
		public static event EventHandler LanguageChanged = null;
		public static void FireLanguageChanged() {
			LanguageChanged?.Invoke(null, EventArgs.Empty);
		}

		/// <summary>
		/// Raised by the Simulating setter only when the value actually changes.
		/// </summary>
		public static event Action SimStartOrStop = null;
		static bool mSimulating = false;
		/// <summary>
		/// While true, Out drops every message. SaveSettings sets it for the duration of a save.
		/// </summary>
		public static bool Silent = false;

		public static EnvSettings Env => Settings.Env;

		/// <summary>
		/// Each name maps to ELanguage by position plus one, so _languges must stay in enum order:
		/// index 0 is value 1, index 7 is value 8. ELanguage.TE is left out unless Permit.Valdano
		/// is set.
		/// </summary>
		public static List<System.Tuple<ELanguage, string>> Languages => _languges.Select((n, i) => Tuple.Create((ELanguage)(1 + i), n))
														.Where(a => a.Item1 != ELanguage.TE || Permit.Valdano)
														.ToList();
		/// <summary>
		/// Display names in each language's own script. A fresh array is built on every access.
		/// </summary>
		static string[] _languges => new[]{ "English",
			   "Deutsch",
			   "简化字",
			   "正體字",
			   "Čeština",
			   "Dansk",
			   "Español",
			   "English (Valdano)",
			   "Français",
			   "Ελληνικά",
			   "Bahasa Indonesia",
			   "Italiano",
			   "日本語",
			   "한국어",
			   "Magyar nyelv",
			   "Nederlands",
			   "Język Polski",
			   "Português do Brasil",
			   "Pуccкий",
			   "Slovenčina",
			   "Suomen kieli",
			   "Svenska",
			   "ภาษาไทย",
			   "Türkçe" };

		/// <summary>
		/// Holds the resolved path once found; null means not yet resolved.
		/// </summary>
		static string sMCAMPath = null;
		public static string MCAMPath {
			get {
				if (sMCAMPath == null) {
					// First source: the "Home" value of the per-user registry key, kept only if
					// the expected executable exists in that folder.
					var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Lanmetec\MetaCAM");
					if (key != null) {
						sMCAMPath = (string)key.GetValue("Home");
						string exe = Path.Combine(sMCAMPath!, "metacam.exe");
						if (!exe.IsFile())
							sMCAMPath = null;
					}

					if (sMCAMPath == null) {
						// Second source: the registered local server command line. Text before the
						// first '/' is taken as the executable path, and its folder is used if
						// that file exists.
						key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"CLSID\{44A73BF9-B0C5-49ce-AA52-FB475FA7FBE6}\LocalServer32");
						if (key != null) {
							string it = ((string)key.GetValue("")).Split('/').First();
							if (it.IsFile())
								sMCAMPath = Path.GetDirectoryName(it);
						}
					}

					// When not blank, the MCAMPath environment variable overrides both registry
					// results.
					var str = Environment.GetEnvironmentVariable("MCAMPath");
					if (!str.IsBlank())
						sMCAMPath = str;

					// A trailing backslash is ensured so callers can append file names directly.
					// When nothing is found the getter throws rather than caching null, so every
					// later access repeats the lookups.
					if (sMCAMPath != null && !sMCAMPath.EndsWith(@"\"))
						sMCAMPath += "\\";

					if (sMCAMPath == null)
						throw new Exception("Environment variable MCAMPATH not set");
				}
				return sMCAMPath;
			}
		}

		/// <summary>
		/// Filled on the first call to MCAMIDToBValency and kept for the process. Several IDs map
		/// to the same valency.
		/// </summary>
		static Dictionary<int, EBValency> sMValency;
		/// <summary>
		/// Unknown IDs throw. The first call fills the table and then calls itself once, so the
		/// lookup and the error live in one place.
		/// </summary>
		public static EBValency MCAMIDToBValency(int n) {
			if (sMValency != null) {
				if (!sMValency.TryGetValue(n, out EBValency ret))
					throw new Exception($"Unknown MetaCAM valency: {n}");
				return ret;
			}

			sMValency = new Dictionary<int, EBValency>() {
				[11] = EBValency.PLVDA,
				[12] = EBValency.PLVDB,
				[13] = EBValency.PLVDC,
				[14] = EBValency.PLVDD,
				[15] = EBValency.PValdano,
				[16] = EBValency.PGasparini,
				[18] = EBValency.PBayelerR,
				[19] = EBValency.PBayelerS,
				[20] = EBValency.PBayelerRFA,
				[21] = EBValency.PAmada,
				[22] = EBValency.PAmerican,
				[23] = EBValency.PBayelerEuro,
				[24] = EBValency.PColgar,
				[25] = EBValency.PUrsviken,
				[27] = EBValency.PValdano,
				[32] = EBValency.PToyokoki,
				[121] = EBValency.PWeinbrennerS,
				[122] = EBValency.PJFY,
				[126] = EBValency.PWeinbrenner50,

				// Japanese International heavy bender
				[41] = EBValency.HGaspariniR,
				[42] = EBValency.HAmadaR,
				[43] = EBValency.HWilaSmallR,

				// Japanese international small bender with adapter
				[60] = EBValency.DAmadaWB,
				[61] = EBValency.DValdano,
				[62] = EBValency.DValdanoHem,
				[63] = EBValency.DAmada2V,
				// North American small bend with adapter
				[64] = EBValency.DAmadaQuick,
				[65] = EBValency.DAmadaF,
				[66] = EBValency.DAmada60,
				[67] = EBValency.DAmada90,
				[68] = EBValency.DAmada30,
				[69] = EBValency.DAmada120,

				[70] = EBValency.DWeinbrenner,
				[71] = EBValency.DAmada160,
				[72] = EBValency.DAmada190,
				[73] = EBValency.DAmadaQuickMount,
				// Loadable Turret Dies
				[74] = EBValency.DLVD,
				[75] = EBValency.DToyokokiQuickV,
				[76] = EBValency.DToyokokiQuick2V,
				[77] = EBValency.DAmadaQuick8,

				// Japanese International small bender without adapter
				[100] = EBValency.PAmada,
				[102] = EBValency.PKomatsu,
				[103] = EBValency.PEHT,
				[110] = EBValency.DAmada60,
				// North American small bend without adapter
				[200] = EBValency.PValdano,
				[202] = EBValency.DWila,
				[208] = EBValency.DEHT,
				[223] = EBValency.DEHT90,
				[224] = EBValency.DUKBWB,
				[225] = EBValency.DDirect,
				[226] = EBValency.DAmada1V60,
				[227] = EBValency.DEHT110,
				[228] = EBValency.DEHT40,
				[214] = EBValency.DBeyeler110,

				[116] = EBValency.PWilaNS,


				[510] = EBValency.DAmada60,
				[512] = EBValency.DAmada60,
				[516] = EBValency.DAmadaWB,
				[517] = EBValency.DAmadaQuickMount,
				[518] = EBValency.DAmadaQuick,
				[520] = EBValency.DAmadaF,
				[522] = EBValency.DAmada2V,

				[600] = EBValency.PAmada,
				[610] = EBValency.DAmada60,
				[612] = EBValency.DAmada60,
				[616] = EBValency.DAmadaWB,
				[617] = EBValency.DAmadaQuickMount,
				[618] = EBValency.DAmadaQuick,
				[620] = EBValency.DAmadaF,
				[622] = EBValency.DAmada2V,
				[230] = EBValency.DWeinbrenner50,
				[500] = EBValency.PKomatsu,
				[901] = EBValency.HWilaINZU,
				[902] = EBValency.HWilaRU,
				[903] = EBValency.HWila34,
				[951] = EBValency.SWilaINZL,
				[1101] = EBValency.HWilaAmericanINZU,
				[1102] = EBValency.HWilaAmericanRU,
				[1151] = EBValency.SWilaAmericanINZL,
				[1304] = EBValency.HWilsonWTRU30,

				[1504] = EBValency.HWilsonAmericanRU30,

				[1701] = EBValency.HAmadaINZU,
				[1702] = EBValency.HAmadaRU,
				[1706] = EBValency.HAmadaRU15,
				[1707] = EBValency.HAmadaRU20,
				[1751] = EBValency.SAmadaINZL,
				[1903] = EBValency.HTelnevelBeyelerP12,
				[1904] = EBValency.HTelnevelBeyelerRU30,
				[1906] = EBValency.HTelnevelBeyelerRU15,

				[2001] = EBValency.HEuramAmadaINZU,
				[2002] = EBValency.HEuramAmadaRU,
				[2004] = EBValency.HEuramAmadaRU30,
				[2051] = EBValency.SEuramAmadaINZL,

				[2201] = EBValency.HEuroStampAmadaINZU,
				[2202] = EBValency.HEuroStampAmadaRU,
				[2204] = EBValency.HEuroStampAmadaRU30,
				[2251] = EBValency.SEuroStampAmadaINZL,

				[2302] = EBValency.HEuroStampBeyelerRU,

				[2401] = EBValency.HEuroStampValdanoINZU,
				[2402] = EBValency.HEuroStampValdanoRU,
				[2404] = EBValency.HEuroStampValdanoRU30,
				[2405] = EBValency.HEuroStampValdanoINBU,
				[2451] = EBValency.SEuroStampValdanoINZL,

				[2501] = EBValency.HFabSupplyINZU,
				[2502] = EBValency.HFabSupplyRU,
				[2551] = EBValency.SFabSupplyINZL,
				[2601] = EBValency.HFerrariAmadaINZU,
				[2602] = EBValency.HFerrariAmadaRU,
				[2604] = EBValency.HFerrariAmadaRU30,
				[2605] = EBValency.HFerrariAmadaINBU,
				[2651] = EBValency.SFerrariAmadaINZL,

				[2702] = EBValency.HFerrariBeyelerRU,

				[2801] = EBValency.HFerrariValdanoINZU,
				[2802] = EBValency.HFerrariValdanoRU,
				[2851] = EBValency.SFerrariValdanoINZL,
				
				[2901] = EBValency.HGimecAmadaINZU,
				[2902] = EBValency.HGimecAmadaRU,
				[2904] = EBValency.HGimecAmadaRU30,
				[2951] = EBValency.SGimecAmadaINZL,

				[3001] = EBValency.HGimecBeyelerINZU,
				[3002] = EBValency.HGimecBeyelerRU,
				[3051] = EBValency.SGimecBeyelerINZL,

				[3101] = EBValency.HGimecColgarINZU,
				[3102] = EBValency.HGimecColgarRU,
				[3151] = EBValency.SGimecColgarINZL,

				[3201] = EBValency.HGimecValdanoINZU,
				[3202] = EBValency.HGimecValdanoRU,
				[3251] = EBValency.SGimecValdanoINZL,

				[3301] = EBValency.HMateEuropeanINZU,
				[3302] = EBValency.HMateEuropeanRU,
				[3304] = EBValency.HMateEuropeanRU30,
				[3351] = EBValency.SMateEuropeanINZL,

				[3401] = EBValency.HMateWilaValdanoINZU,
				[3402] = EBValency.HMateWilaValdanoRU,
				[3405] = EBValency.HMateWilaValdanoINBU,
				[3451] = EBValency.SMateWilaValdanoINZL,

				[3501] = EBValency.HRolleriAmadaINZU,
				[3502] = EBValency.HRolleriAmadaRU,
				[3504] = EBValency.HRolleriAmadaRU30,
				[3505] = EBValency.HRolleriAmadaINBU,
				[3506] = EBValency.HRolleriAmadaRU15,
				[3507] = EBValency.HRolleriAmadaRU20,
				[3551] = EBValency.SRolleriAmadaINZL,

				[3601] = EBValency.HRolleriBeyelerINZU,
				[3604] = EBValency.HRolleriBeyelerRU30,
				[3651] = EBValency.SRolleriBeyelerINZL,

				[3702] = EBValency.HRolleriColgarRU,

				[3802] = EBValency.HRolleriGaspariniRU,

				[4001] = EBValency.HRolleriValdanoINZU,
				[4002] = EBValency.HRolleriValdanoRU,
				[4004] = EBValency.HRolleriValdanoRU30,
				[4051] = EBValency.SRolleriValdanoINZL,

				[4101] = EBValency.HTechnoStampAmadaINZU,
				[4102] = EBValency.HTechnoStampAmadaRU,
				[4105] = EBValency.HTechnoStampAmadaINBU,
				[4151] = EBValency.STechnoStampAmadaINZL,
				
				[4201] = EBValency.HTechnoStampBeyelerINZU,
				[4202] = EBValency.HTechnoStampBeyelerRU,
				[4205] = EBValency.HTechnoStampBeyelerINBU,
				[4251] = EBValency.STechnoStampBeyelerINZL,

				[4301] = EBValency.HTechnoStampValdanoINZU,
				[4302] = EBValency.HTechnoStampValdanoRU,
				[4305] = EBValency.HTechnoStampValdanoINBU,
				[4351] = EBValency.STechnoStampValdanoINZL,

				[4701] = EBValency.HBarusAmadaINZU, 
				[4702] = EBValency.HBarusAmadaRU, 
				[4704] = EBValency.HBarusAmadaRU30, 
				[4706] = EBValency.HBarusAmadaRU15, 
				[4707] = EBValency.HBarusAmadaRU20, 
				[4751] = EBValency.SBarusAmadaINZL, 
				
				[4804] = EBValency.HBarusWilaValdanoRU30, 
				[4806] = EBValency.HBarusWilaValdanoRU15, 
				[4807] = EBValency.HBarusWilaValdanoRU20, 
				
				[4903] = EBValency.HToolPressBeyelerP12, 
				[4904] = EBValency.HToolPressBeyelerRU30, 
				[4906] = EBValency.HToolPressBeyelerRU15, 
				
				[5001] = EBValency.HValdanoEHTINZU, 
				[5002] = EBValency.HValdanoEHTRU, 
				[5003] = EBValency.HValdanoEHTP12, 
				[5004] = EBValency.HValdanoEHTRU30, 
				[5005] = EBValency.HValdanoEHTINBU, 
				[5007] = EBValency.HValdanoEHTRU20, 
				[5008] = EBValency.HValdanoEHTG25, 
				[5051] = EBValency.SValdanoEHTINZL, 
				
				[5101] = EBValency.HUKBAmadaINZU, 
				[5102] = EBValency.HUKBAmadaRU, 
				[5104] = EBValency.HUKBAmadaRU30, 
				[5105] = EBValency.HUKBAmadaINBU, 
				[5151] = EBValency.SUKBAmadaINZL, 

				[5201] = EBValency.HUKBTelnevelINZU, 
				[5202] = EBValency.HUKBTelnevelRU, 
				[5205] = EBValency.HUKTelnevelINBU, 
				[5251] = EBValency.SUKBTelnevelINZL, 
				
				[5301] = EBValency.HUKBWilaINZU, 
				[5302] = EBValency.HUKBWilaRU, 
				[5305] = EBValency.HUKBWilaINBU, 
				[5351] = EBValency.SUKBWilaINZL, 
				
				[5401] = EBValency.HUKBEHTINZU, 
				[5402] = EBValency.HUKBEHTRU, 
				[5405] = EBValency.HUKBEHTINBU, 
				[5451] = EBValency.SUKBEHTINZL, 
				
				[5501] = EBValency.HUKBLVDINZU, 
				[5502] = EBValency.HUKBLVDRU, 
				[5505] = EBValency.HUKBLVDINBU, 
				[5551] = EBValency.SUKBLVDINZL,

				[5601] = EBValency.HUKBValdanoINZU, 
				[5602] = EBValency.HUKBValdanoRU, 
				[5605] = EBValency.HUKBValdanoINBU, 
				[5651] = EBValency.SUKBValdanoINZL, 
				
				[5701] = EBValency.HUKBWeinbrennerINZU, 
				[5702] = EBValency.HUKBWeinbrennerRU, 
				[5705] = EBValency.HUKBWeinbrennerINBU, 
				[5751] = EBValency.SUKBWeinbrennerINZL, 

			};
			return MCAMIDToBValency(n);
		}

		/// <summary>
		/// Created on first read as notes.ini under DataDir/Recent, with section "Basic". DataDir
		/// must already be set by Init or SetTempDataDir, and the Recent folder is created if
		/// missing.
		/// </summary>
		static IniFile mNotes = null;
		public static IniFile Notes {
			get {
				if (mNotes == null) {
					Directory.CreateDirectory(mDataDir + "/Recent");
					mNotes = new IniFile(DataDir + "/Recent/notes.ini", "Basic");
				}
				return mNotes;
			}
			set {
				mNotes = value;
			}
		}

		static string mNetVersion = null;
		/// <summary>
		/// Resolved once and cached, including the "4.0" fallback.
		/// </summary>
		public static string NetVersion {
			get {
				if (mNetVersion == null) {
					// Default to 4.0
					mNetVersion = "4.0";

					try {
						using (var baseKey = Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, ""))
						using (var ndpKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full")) {
							// The Release value is tested against ascending thresholds, and each
							// match overwrites the last, so the highest satisfied one wins. For
							// example, 461808 passes every check up to 461808 and yields "4.7.2".
							// A missing key or unreadable value throws into the catch and leaves
							// "4.0".
							int release = ndpKey.GetValue("Release").ToString().ToInt();
							// https://msdn.microsoft.com/en-us/library/hh925568(v=vs.110).aspx

							// Walk down the chain of releases, incrementing version number if matched
							// http://stackoverflow.com/questions/24302703/detect-net-4-5-1-using-reg-exe
							if (release >= 378389)
								mNetVersion = "4.5";
							if (release >= 378675)
								mNetVersion = "4.5.1";
							if (release >= 379893)
								mNetVersion = "4.5.2";
							if (release >= 393295)
								mNetVersion = "4.6";
							if (release >= 394254)
								mNetVersion = "4.6.1";
							if (release >= 394802)
								mNetVersion = "4.6.2";
							if (release >= 460798)
								mNetVersion = "4.7";
							if (release >= 461308)
								mNetVersion = "4.7.1";
							if (release >= 461808)
								mNetVersion = "4.7.2";
							if (release >= 528040) // https://docs.microsoft.com/en-us/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed
								mNetVersion = "4.8";
						}
					} catch (Exception) {
						// Keep default
					}
				}
				return mNetVersion;
			}
		}

		/// <summary>
		/// The setter ignores same-value writes, so SimStartOrStop fires once per real start or
		/// stop.
		/// </summary>
		public static bool Simulating {
			get {
				return mSimulating;
			}
			set {
				if (mSimulating == value)
					return;
				mSimulating = value;
				SimStartOrStop?.Invoke();
			}
		}

		static string mTestBase = null;
		/// <summary>
		/// The test data root is FLUXTESTDATA when that variable is not blank, otherwise a fixed
		/// drive path. It is resolved once.
		/// </summary>
		static string TestBase {
			get {
				if (mTestBase == null) {
					mTestBase = Environment.GetEnvironmentVariable("FLUXTESTDATA");
					if (mTestBase.IsBlank())
						mTestBase = @"X:\TDATA";
				}
				return mTestBase;
			}
		}

		/// <summary>
		/// True only when three checks pass. The flavor must qualify: Boost, Valdano, or Flux with
		/// a laser permit. The environment switch named by ValdanoAnalytics.Switch must be on. For
		/// the Valdano flavor, the Env setting must also allow it.
		/// </summary>
		public static bool ValdanoAnalyticsOn {
			get {
				var flavor = Permit.Flavor;
				if (flavor != EFlavor.Boost && flavor != EFlavor.Valdano)
					if (!Permit.Laser || flavor != EFlavor.Flux)
						return false;
				if (!GetEnvSwitch(ValdanoAnalytics.Switch))
					return false;
				if (flavor == EFlavor.Valdano && !Env.ValdanoAnalyticsOn)
					return false;
				return true;
			}
		}

		static string sTrekPath = null;
		/// <summary>
		/// The TrekPath environment variable is used only when that directory exists; otherwise the
		/// local "trek\" path is used. Whichever value is returned is cached and not checked again.
		/// </summary>
		public static string TrekPath {
			get {
				if (sTrekPath != null)
					return sTrekPath;

				var str = Environment.GetEnvironmentVariable("TrekPath");
				if (!str.IsBlank())
					sTrekPath = str;
				if (!sTrekPath.IsBlank() && Directory.Exists(sTrekPath))
					return sTrekPath;

				return sTrekPath = GetLocalFile(@"trek\");
			}
		}

		/// <summary>
		/// Fixed scratch names resolved through WTestFile, so with WTestInstance set each test
		/// instance gets its own copies.
		/// </summary>
		public static string TmpTestFile => WTestFile("tmpfile.tmp");
		public static string TmpTestFile2 => WTestFile("tmpfile2.tmp");
		public static string TmpTxtFile => WTestFile("tmpfile.txt");
		public static string TmpPDFFile => WTestFile("tmpfile.pdf");
		public static string TmpHTMLFile => WTestFile("tmpfile.html");
		public static string TmpCurlFile => WTestFile("tmpfile.curl");
		public static string TmpDXFFile => WTestFile("tmpfile.dxf");
		public static string TmpGEOFile => WTestFile("tmpfile.geo");
		public static string TmpXMLFile => WTestFile("tmpfile.xml");
		public static string TmpBNCFile => WTestFile("tmpfile.bnc");
		public static string TmpJSONFile => WTestFile("tmpfile.json");
		public static string TmpPNGFile => WTestFile("tmpfile.png");

		public static string WTestInstance = null;
		/// <summary>
		/// With no instance name, files resolve under TestBase as in TestFile. Otherwise they go
		/// under the server root plus WTestInstance, and that folder is created on each call. For
		/// example, instance "W3" and "tmpfile.txt" give X:\TData\PCLIENT\W3\tmpfile.txt.
		/// </summary>
		static string WTestFile(string str) {
			if (WTestInstance == null) {
				return TestFile(str);
			}

			const string serverroot = @"X:\TData\PCLIENT\"; // We hard-code this to the T:Data at this point because it relies on central coordination

			var testfolder = serverroot + WTestInstance;
			Directory.CreateDirectory(testfolder);

			return testfolder + @"\" + str;
		}

		static string sUserName = null;
		public static string UserName {
			get {
				// Under Testing a fixed name is returned whatever the setter stored, so the value
				// does not depend on who runs the tests.
				return Testing ? "FluxTest" : (sUserName ?? (sUserName = Environment.UserName));
			}
			set {
				sUserName = value;
			}
		}

		static string sVersion;
		public static string Version  {
			get {
				// Built from the assembly version: Build, plus ".Revision" when Revision is above
				// 0. For example, 1.0.2301.4 gives "2301.4" and 1.0.2301.0 gives "2301".
				if (sVersion == null) {
					var ver = typeof(FX).Assembly.GetName().Version!;
					sVersion = $"{ver.Build}";
					if (ver.Revision > 0)
						sVersion += $".{ver.Revision}";

					// Apply build script overrides if we can
					if (LocalFileExists(@"..\version.dat", out var versionFile) || LocalFileExists(@"..\vrshf.prd", out versionFile)) {
						try {
							var line = ReadAllLines(versionFile) [0];
							if (line.Length.Between(2, 64))
								sVersion = line;
						} catch {
							// Ignore errors
						}
					}
				}
				return sVersion;
			}
		}

		public static int BuildNo {
			get {
				var ver = typeof(FX).Assembly.GetName().Version!;
				return ver.Build;
			}
		}
		public static int BuildRev {
			get {
				var ver = typeof(FX).Assembly.GetName().Version!;
				// Packs build and revision into one number: Build 2301 with Revision 4 gives
				// 230104. The numbers keep their order only while Revision stays below 100.
				return ver.Build * 100 + ver.Revision;
			}
		}

		// Date App was deployed
		public static DateTime LastDate = new DateTime(2025, 12, 19);

		/// <summary>
		/// Shared empty arrays, so code can return "none" without allocating.
		/// </summary>
		public static readonly Collider[] NoColliders = Array.Empty<Collider>();
		public static readonly Attachment[] NoAttachments = Array.Empty<Attachment>();

		/// <summary>
		/// Names of the environment variables Init reads to detect an SDK run and to find its data
		/// and wad folders.
		/// </summary>
		public const string SDKDATA = "FLUXSDK_DATA";
		public const string SDKACTIVE = "FLUXSDK_ACTIVE";
		public const string SDKWAD = "FLUXSDK_WAD";
		public static bool IsApi { get; set; }

		public static bool IsFluxSDK { get; set; }

		/// <summary>
		/// Handlers are kept in registration order; IssueCmd walks them from newest to oldest.
		/// </summary>
		static readonly List<Func<ECmd, object[], bool>> mHandlers = new List<Func<ECmd, object[], bool>>();
		public static void AddCmdHandler(Func<ECmd, object[], bool> handler) {
			mHandlers.Add(handler);
		}

		/// <summary>
		/// Picks a subset of pieces whose sum is exactly total, preferring the fewest pieces. d
		/// maps each reachable sum to a bitmask of the pieces used, where bit i stands for
		/// pieces[i]. On failure, ok is false and the list holds total alone.
		/// </summary>
		public static List<int> Assemble(int[] pieces, int total, out bool ok) {

			// Memoize a (sum -> bits) mapping, only with the nonzero bits
			var d = new Dictionary<int, uint>() { [0] = 0 };
			uint n = 1;

			foreach (var piece in pieces) {
				// Snapshotting the keys keeps sums created in this pass from being extended by the
				// same piece again.
				var keys = d.Keys.ToArray();
				foreach (var key in keys) {
					var nKey = key + piece;
					if (nKey <= total) {
						var bits = d[key];
						var nBits = n | bits;
						// A mask already updated in this pass contains n, so bits equals nBits and
						// the piece is not used twice. A new sum is stored, and an existing one is
						// replaced only by a mask with fewer set bits. Example: pieces [5,3,2],
						// total 5. After 5 the sums are {0,5}; after 3 they add 3. With 2, 3+2 = 5
						// gives a two-bit mask, which loses to the one-bit mask already stored for
						// 5, so the result is [5].
						if (bits != nBits) {
							if (!d.TryGetValue(nKey, out bits) || nBits.BitCount() < bits.BitCount())
								d[nKey] = nBits;
						}
					}
				}

				n <<= 1;
			}

			// Set bits are mapped back to pieces in input order. Equal values in pieces each have
			// their own bit, so each can appear once.
			if (d.TryGetValue(total, out var res)) {
				var ret = new List<int>();
				for (int i = 0; i < pieces.Length; i++) {
					var nMask = 1 << i;
					if ((res & nMask) != 0)
						ret.Add(pieces[i]);
				}
				ok = true;
				return ret;
			}

			ok = false;
			return new List<int>() { total };
		}

		/// <summary>
		/// Each Cached overload fills a backing field on first use. It treats its own unset marker
		/// (NaN, null, an empty bound, no value, a nil point or system) as missing, calls compute,
		/// stores the result and returns it. A compute result that equals the marker is recomputed
		/// on every call.
		/// </summary>
		public static double Cached(ref double f, Func<double> compute) { return f.IsNaN() ? (f = compute()) : f; }
		public static T Cached<T>(ref T value, Func<T> compute) where T : class => value ?? (value = compute());
		public static Bound2 Cached(ref Bound2 b, Func<Bound2> compute) { return b.IsEmpty ? (b = compute()) : b; }
		public static Bound3 Cached(ref Bound3 b, Func<Bound3> compute) { return b.IsEmpty ? (b = compute()) : b; }
		public static T Cached<T>(ref T? value, Func<T> compute) where T : struct {
			if (!value.HasValue)
				value = compute();
			return value.Value;
		}
		public static Point2 Cached(ref Point2 p, Func<Point2> compute) { return p.IsNil ? (p = compute()) : p; }
		public static Point3 Cached(ref Point3 p, Func<Point3> compute) { return p.IsNil ? (p = compute()) : p; }
		public static CoordSystem Cached(ref CoordSystem cs, Func<CoordSystem> compute) { return cs.IsNil ? (cs = compute()) : cs; }

		/// <summary>
		/// Calls Equals on value itself, so value must not be null when T is a reference type.
		/// </summary>
		public static T Cached<T>(ref T value, T invalid, Func<T> compute) {
			if (value.Equals(invalid))
				value = compute();
			return value;
			// Watch out: cannot say Cached(ref X, null, ...) (you lose type inference) unless constrained to classes
		}

		/// <summary>
		/// The predicate decides when the value is stale, so a caller can treat several values as
		/// unset.
		/// </summary>
		public static T Cached<T>(ref T value, Func<T, bool> invalid, Func<T> compute) {
			if (invalid(value))
				value = compute();
			return value;
		}
		public static void CopyFields(object src, object dst, FCFlags flags, bool echo = false) => CopyFields(src, dst, AuType.Get(src.GetType()).Version, echo);
		/// <summary>
		/// Copies every instance field, public or not, from src to dst by reflection, so reference
		/// fields end up shared between them. Fields whose names start with "_" are skipped, as are
		/// delegate-typed fields such as event backing fields. nVersion must equal the AuType
		/// schema version of src's type, or FluxException is thrown.
		/// </summary>
		public static void CopyFields(object src, object dst, int nVersion, bool echo = false) {
			var found = src.GetType();
			if (AuType.Get(found).Version != nVersion)
				throw new FluxException("Version mismatch for {0} in FX.CopyFields", found.Name);
			foreach (var fi in found.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)) {
				if (!fi.Name.StartsWith("_") && !typeof(Delegate).IsAssignableFrom(fi.FieldType)) {
					fi.SetValue(dst, fi.GetValue(src));
					if (echo)
						Log.OutL("{0,20}  {1,-20} = {2}", fi.FieldType.NiceName(), fi.Name, fi.GetValue(src));
				}
			}
			if (echo)
				Log.OutL("---");
		}

		/// <summary>
		/// The extensions choose the path. A .3D to .MESH conversion runs trek's 3DtoL3D step
		/// through a temporary .L3D next to the output, deleted afterwards. Any other input to
		/// .MESH loads through LoadModel with the import keys plus LOD. Everything else goes to
		/// HoopsReader.Convert, where 0 means success. The input's file name is passed to
		/// MeshWriter as the source name.
		/// </summary>
		public static bool Convert3D(string input, string output, string quality) {
			var str = Path.GetFileName(input);
			if (input.EndsWithIC(".3D") && output.EndsWithIC(".MESH")) {
				// Convert 3D Models
				var tmpFile = Path.ChangeExtension(output, ".L3D");
				RunTrek(@"3DtoL3D", input, tmpFile);
				var l3d = LWModelReader.Load(tmpFile, true);
				MeshWriter.Save(l3d, output, str);
				DeleteFile(tmpFile);
				return true;
			} else if (output.EndsWithIC(".MESH")) { 
				var keys = MakeIOKeys;
				keys["LOD"] = quality; // GUI ETessLOD names happen to match what hoops expects

				var m = LoadModel(input, keys);
				var p = new Part() { SurfaceModel = m };
				MeshWriter.Save(p.SurfaceModel, output, str);
				return true;
			} else {
				return HoopsReader.Convert(input, output, true) == 0;
			}
		}

		/// <summary>
		/// Counter that gives each DWGtoDXF call its own temp folder: DwgToDxf1, DwgToDxf2 and so
		/// on.
		/// </summary>
		static int cDXF = 0;
		/// <summary>
		/// Copies the DWG alone into a fresh temp folder and runs the converter at IO.TeighaPath on
		/// that folder, with its Op subfolder as output. After the wait, the produced DXF is copied
		/// next to the source as name_tmpdxf.dxf; the caller must delete it, as LoadDrawing does.
		/// Throws IOException when no DXF appears.
		/// </summary>
		public static string DWGtoDXF(string file) {
			cDXF++;
			var sDir = Path.Combine(Path.GetTempPath(), "DwgToDxf" + cDXF.ToString());
			var sDir2 = Path.Combine(sDir, "Op");
			var name = Path.GetFileNameWithoutExtension(file);
			var dxfFile = Path.GetDirectoryName(file) + @"\" + name + "_tmpdxf.dxf";
			Directory.CreateDirectory(sDir);
			Directory.CreateDirectory(sDir2);
			var dwgCopy = sDir + @"\" + name + ".dwg";
			File.Copy(file, dwgCopy, true);
			try {
				// The copy can carry the source's read-only attribute; clearing it is best-effort
				// and errors are ignored.
				new FileInfo(dwgCopy).IsReadOnly = false;
			} catch {
			}
			var start = new ProcessStartInfo(IO.TeighaPath, sDir + " " + sDir2 + " ACAD2013 DXF 0 1") {
				WindowStyle = ProcessWindowStyle.Hidden,
				UseShellExecute = true
			};
			Process.Start(start).WaitForExit();
			var converted = sDir2 + @"\" + name + ".dxf";
			if (!converted.IsFile())
				throw new IOException(string.Format(3518.XL(), IO.TeighaPath, name));
			File.Copy(converted, dxfFile, true);
			DeleteDirectory(sDir);
			return dxfFile;
		}

		/// <summary>
		/// Opens the file with its associated program through the shell. Failures are reported
		/// through Out, not thrown.
		/// </summary>
		public static void EditDoc(string file) {
			try {
				Process.Start(new ProcessStartInfo(file) {
					UseShellExecute = true,
				});
			} catch (Exception ex) {
				Out(EOut.Error, ex.Message);
			}
		}

		/// <summary>
		/// Deep comparison: equal under Object.Equals, or both ILists of the same length whose
		/// items are Equal in turn. So int[]{1,2} and a List&lt;int&gt; holding 1 and 2 compare
		/// equal. Two nulls are equal; one null alone is not.
		/// </summary>
		public static bool Equal(object a, object b) {
			if (a == null)
				return b == null;
			if (b == null)
				return false;
			if (Object.Equals(a, b))
				return true;
			if (a is System.Collections.IList l) {
				if (!(b is System.Collections.IList m))
					return false;
				if (l.Count != m.Count)
					return false;
				for (int i = 0; i < l.Count; i++)
					if (!Equal(l [i], m [i]))
						return false;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Expands placeholders in an output path. A leading $Machine\ becomes an mc: path for the
		/// machine, and a leading $Output\ becomes a fixed output folder. The tokens $MCID,
		/// $PARTNAME (sanitized), $COMMONDOCUMENTS and $PROGRAMDATA are replaced anywhere. For
		/// example, "$Machine\post\$PARTNAME.txt" with machine "M1" and part "a/b" gives
		/// "mc:M1/post\a_b.txt".
		/// </summary>
		public static string ExpandPath(string path, string machineID, string partname) {
			if (path.StartsWith(@"$Machine\"))
				path = "mc:" + machineID + @"/" + path.Substring(9, path.Length - 9);
			if (path.StartsWith(@"$Output\"))
				path = @"C:\Flux\Output\" + path.Substring(8, path.Length - 8);
			path = path.Replace("$MCID", machineID);
			path = path.Replace("$PARTNAME", SanitizeFilename(partname));
			path = path.Replace("$COMMONDOCUMENTS", Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));
			path = path.Replace("$PROGRAMDATA", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
			return path;
		}

		public static Color32 Gray(int n) {
			return new Color32(n, n, n);
		}

		/// <summary>
		/// Built lazily from the platform's invalid path characters plus '/', so a forward slash
		/// makes any name invalid.
		/// </summary>
		static char[] sInvalidPathChars;
		static readonly char[] sInvalidFileChars = { ':', '/', '\\', '*', '?', '"', '<', '>', '|' }; // Must be valid for windows Filename

		/// <summary>
		/// Blank names are invalid. Path characters are always checked; with isFullPath false,
		/// filename characters such as ':' and '\' are rejected too.
		/// </summary>
		public static bool IsFilenameValid(string filename, bool isFullPath = true) {
			if (string.IsNullOrWhiteSpace(filename))
				return false;

			if (sInvalidPathChars == null)
				sInvalidPathChars = Path.GetInvalidPathChars().Concat('/').ToArray();
			if (sInvalidPathChars.Any(filename.Contains))
				return false;

			if (!isFullPath && sInvalidFileChars.Any(filename.Contains))
				return false;
			return true;
		}

		/// <summary>
		/// The first handler that returns true consumes the command, so handlers registered later
		/// take precedence.
		/// </summary>
		public static void IssueCmd(ECmd cmd, params object[] args) {
			// Walk backwards, since handlers may Add/Remove within the command loop
			for (int n = mHandlers.Count - 1; n >= 0; n--)
				if (mHandlers[n](cmd, args))
					break;
		}
		public static void IssueCmd(ECmd cmd) {
			IssueCmd(cmd, BA.NoObjs);
		}

		/// <summary>
		/// Created on first use and reused for later tickets.
		/// </summary>
		static Random sTicket;
		/// <summary>
		/// Fills 16 random bytes and hides the current hour and minute digits in four of them. Each
		/// chosen byte becomes another random byte XOR a shifted digit: hour tens by 3, hour units
		/// by 2, minute tens by 4, minute units by 1. The result is 32 upper-case hex digits
		/// without dashes, which VerifyAppTicket reverses.
		/// </summary>
		public static string GetAppTicket() {
			if (sTicket == null)
				sTicket = new Random();
			var now = DateTime.Now;
			var bytes = new byte[16];
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = (byte)sTicket.Next(byte.MaxValue + 1);
			var a = now.Hour / 10;
			var b = now.Hour % 10;
			var c = now.Minute / 10;
			var d = now.Minute % 10;
			bytes[13] = (byte)(bytes[6] ^ (a << 3));
			bytes[4] = (byte)(bytes[15] ^ (b << 2));
			bytes[10] = (byte)(bytes[2] ^ (c << 4));
			bytes[1] = (byte)(bytes[8] ^ (d << 1));
			var str = BitConverter.ToString(bytes);
			return str.Replace("-", "");
		}

		/// <summary>
		/// Accepts a ticket given as a path: the fixed c:\tmp\k1\ prefix followed by exactly 32 hex
		/// digits. Each pair is decoded case-insensitively ('0'-'9' as 0-9, 'a'-'f' as 10-15), and
		/// the XOR pairs undo GetAppTicket's encoding. The ticket passes when its time equals now
		/// or is one minute earlier.
		/// </summary>
		public static bool VerifyAppTicket(string ticket) {
			var numArray = new byte[16];
			var path = ticket;
			if (!path.StartsWith(@"c:\tmp\k1\"))
				return false;
			var slice = path[10..];
			if (slice.Length != 32)
				return false;
			for (int n = 0; n < 16; n++) {
				var a = (int)char.ToLower(slice[n * 2]);
				var b = (int)char.ToLower(slice[n * 2 + 1]);
				numArray[n] = a <= 57 ? (byte)((a - 48 << 4) + (b <= 57 ? b - 48 : b - 87)) : (byte)((a - 87 << 4) + (b <= 57 ? b - 48 : b - 87));
			}
			var num1 = numArray[13] ^ numArray[6];
			var num2 = numArray[4] ^ numArray[15];
			var num3 = numArray[10] ^ numArray[2];
			var num4 = numArray[1] ^ numArray[8];
			// Example: a ticket made at 14:07 stores the digits 1, 4, 0 and 7, so num5 = 1*10+4 =
			// 14 and num6 = 0*10+7 = 7.
			var num5 = (num1 >> 3 & 15) * 10 + (num2 >> 2 & 15);
			var num6 = (num3 >> 4 & 15) * 10 + (num4 >> 1 & 15);
			var now = DateTime.Now;
			if (num5 == now.Hour && num6 == now.Minute)
				return true;
			// Moving the ticket time forward one minute lets a ticket from the previous minute
			// pass. Issued at 13:59 and checked at 14:00, 59 becomes 60, wraps to 0 and carries
			// the hour to 14. Hour 24 wraps to 0 for tickets issued at 23:59.
			++num6;
			if (num6 == 60) {
				num6 = 0;
				++num5;
			}
			if (num5 == 24)
				num5 = 0;
			if (num5 == now.Hour && num6 == now.Minute)
				return true;
			return false;
		}

		/// <summary>
		/// Translated names of the enum's values in declaration order; ParseEnum matches against
		/// the same names.
		/// </summary>
		public static string[] GetEnumNames(Type enumType) {
			return enumType.GetEnumValues().ToObjArray().Select(a => a.XL()).ToArray();
		}

		/// <summary>
		/// Returns the last write time when the name is valid and the file exists. In every other
		/// case, errors included, it returns the current time.
		/// </summary>
		public static DateTime GetFileTime(string filename) {
			try {
				if (IsFilenameValid(filename, true)) {
					var fi = new FileInfo(filename);
					if (fi.Exists)
						return fi.LastWriteTime;
				}
			} catch {
				// Ignore errors
			}
			return DateTime.Now;
		}

		/// <summary>
		/// When the remaining name still contains a colon, everything up to and including the first
		/// one is dropped, so "mc:part" yields "part".
		/// </summary>
		public static string GetFileNameWithoutExtension(string s) {
			s = Path.GetFileNameWithoutExtension(s);
			int n = s.IndexOf(':');
			if (n != -1)
				return s[(n + 1)..];
			return s;
		}

		/// <summary>
		/// Cache of the metal list, mapping ID to a trimmed upper-case name; filled once per
		/// process.
		/// </summary>
		static Dictionary<int, string> sMCAMMetals = null;

		/// <summary>
		/// Runs trek's LISTMETAL into a temp ini, reads "Count" from its Header section and visits
		/// sections "Metal 1" through "Metal Count". If trek fails, RunTrek throws and nothing is
		/// cached.
		/// </summary>
		public static Dictionary<int, string> GetMCAMMetals() {
			if (sMCAMMetals == null) {
				var metals = new Dictionary<int, string>();
				string tmp = BA.GetTempFileName();
				RunTrek("LISTMETAL", tmp);

				var ini = new IniFile(tmp, "Header");
				int n = ini.GetN("Count");
				for (int i = 1; i <= n; i++) {
					if (ini[$"Metal {i}"].GetN("Type") < 10000) { // Exclude boost mats imported in config.dat
						string name = ini.GetS("Name").Trim().ToUpper();
						int id = ini.GetN("ID");
						metals[id] = name;
					}
				}

				DeleteFile(tmp);
				sMCAMMetals = metals;
			}
			return sMCAMMetals;
		}

		/// <summary>
		/// Resolves a member path such as "Items[2].Name" by recursion. The part before the first
		/// sDelim character is resolved on type, and the rest on that member's type. After an
		/// indexer the array element type is used, and a Dictionary-typed member is returned
		/// itself. Returns null when a step is neither a property nor a field.
		/// </summary>
		public static MemberInfo GetMemberInfo(Type type, string member) {
			var n = member.IndexOfAny(sDelim);
			if (n != -1) {
				var parent = GetMemberInfo(type, member[0..n]);
				Type parentType;
				if (parent is PropertyInfo pi)
					parentType = pi.PropertyType;
				else if (parent is FieldInfo fi)
					parentType = fi.FieldType;
				else
					return null;

				if (member[n] == '[') {
					// n moves past ']', and the slice below skips one more character, the '.'. For
					// "Items[2].Name", '[' is at 5 and ']' at 7, so n becomes 8 and "Name"
					// remains.
					n = member.IndexOf(']', n) + 1;
					if (parentType.IsArray)
						parentType = parentType.GetElementType()!;
					if (parentType.NiceName().StartsWith("Dictionary"))
						return parent;
				}

				return GetMemberInfo(parentType, member[(n + 1)..]);
			}

			if (type == null)
				return null;

			// Properties win over fields of the same name. Static, instance, public and non-public
			// members all count.
			var ret = type.GetProperty(member, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
			if (ret != null)
				return ret;

			var fld = type.GetField(member, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
			if (fld != null)
				return fld;

			return null;
		}

		/// <summary>
		/// Opens a single file. A cancelled dialog sets file to null and returns false.
		/// </summary>
		public static bool GetOpenFilename(Window owner, FileDialog.EPath path, out string file, Action<Border, string> render = null) {
			return GetFilename(owner, FileDialog.Mode.Open, path, out file, null, render);
		}

		/// <summary>
		/// Multi-select open. files is null when the dialog is cancelled. The path kind must have
		/// an entry in sFilterMap.
		/// </summary>
		public static bool GetOpenFilenames(Window owner, FileDialog.EPath path, out string[] files, Action<Border, string> render = null) {
			var fd = new FileDialog(FileDialog.Mode.Open, path) {
				Filters = sFilterMap[path],
				MultiSelect = true,
				RenderThumbnail = render
			};
			if (fd.Run(owner)) {
				files = fd.FileNames.ToArray();
				return true;
			} else {
				files = null;
				return false;
			}
		}

		/// <summary>
		/// suggest, when given, becomes the dialog's initial file name with the first filter's
		/// extension added.
		/// </summary>
		public static bool GetSaveFilename(Window owner, FileDialog.EPath path, out string file, string suggest = null) {
			return GetFilename(owner, FileDialog.Mode.Save, path, out file, suggest);
		}

		static bool GetFilename(Window owner, FileDialog.Mode mode, FileDialog.EPath path, out string file, string suggest = null, Action<Border, string> render = null) {
			var fd = new FileDialog(mode, path) {
				Filters = sFilterMap[path],
				RenderThumbnail = render
			};
			// Example: the EPath.FXOpen filter "Flux Part files|*.fx" gives ".fx", so the
			// suggestion "Bracket 1" becomes "Bracket 1.fx" after sanitizing.
			if (suggest != null) {
				// Append the first filter's extension to the suggestion
				var ext = sFilterMap[path][0].Split('|')[1].TrimStart('*');
				fd.FileName = SanitizeFilename(suggest + ext);
			}
			if (fd.Run(owner)) {
				file = fd.FileName;
				return true;
			} else {
				file = null;
				return false;
			}
		}

		/// <summary>
		/// A directory counts as marked when marker.bin opens through OpenRead; the stream is
		/// disposed at once.
		/// </summary>
		public static bool HasMarker(string directory) {
			using (var stm = OpenRead(Path.Combine(directory, "marker.bin")))
				return stm != null;
		}

		static bool sInited = false;
		static readonly object sInitLock = new object();
		/// <summary>
		/// Runs once per process, and later calls return without doing anything, whatever their
		/// arguments. It registers the stream locators in a fixed order and sets DataDir. It then
		/// sets up the converters, BA and the type schema.
		/// </summary>
		public static void Init(bool noWadFile = false, bool noInstallationFiles = false, bool noAppTicket = false) {
			lock (sInitLock) {
				if (!sInited) {
					sInited = true;

					// An SDK run is flagged by FLUXSDK_ACTIVE being exactly "YES". It turns off
					// the developer paths even under a developer permit.
					var sdk = Environment.GetEnvironmentVariable(SDKACTIVE)=="YES";
					var developer = Permit.Developer && !sdk;
					var sdkdata = Environment.GetEnvironmentVariable(SDKDATA);
					var sdkwad = Environment.GetEnvironmentVariable(SDKWAD);

					// Turn off DeveloperMC unless running as developer
					if (!developer || Debug.GetBool("NotDeveloperMC"))
						DeveloperMC = false;

					// Sources for wad:, in order of choice: the SDK wad file; a developer folder
					// from FLUXWAD or a fixed default; or flux.wad next to the program when it
					// exists. noWadFile skips the last two.
					var isDev = developer;
					if (sdk) // Data is built as a wad file, so allow using data even if program files is named dev
						AddStmLocator(new ZipStmLocator("wad:", Path.Combine(sdkwad,"flux.wad")));
					else if (!noWadFile) {
						if (isDev) {
							var str = Environment.GetEnvironmentVariable("FLUXWAD");
							if (str.IsBlank())
								str = @"X:\Wad";
							AddStmLocator(new FileStmLocator("wad:", str));
						} else {
							var wadFile = GetLocalFile("flux.wad");
							if (wadFile.IsFile())
								AddStmLocator(new ZipStmLocator("wad:", wadFile));
						}
					}

					// Choosing the data root: developers use FLUXDATA or a fixed default, plus a
					// dev: locator; everyone else gets a ProgramData subfolder picked by flavor
					// and permit flags. The checks run in sequence, so when several apply the last
					// one wins; the SDK flavor always ends on FLUXSDK_DATA.
					if (!noInstallationFiles) {
						string progdata;
						if (isDev) {
							progdata = Environment.GetEnvironmentVariable("FLUXDATA");
							if (progdata.IsBlank())
								progdata = @"X:\Data";
							AddStmLocator(new FileStmLocator("dev:", progdata + @"\Dev"));
						} else {
							var programDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
							progdata = Path.Combine(programDataDir, Permit.Valdano ? @"Valdano\Flux" : @"Lanmetec\Flux");
							if (Permit.Flavor == EFlavor.Taldelor)
								progdata = @"C:\Taldelor\Bend\Data";
							if (Permit.Flavor == EFlavor.OneCore)
								progdata = Path.Combine(programDataDir, @"Lanmetec\OneCore");
							if (Permit.Flavor == EFlavor.EasyPro)
								progdata = Path.Combine(programDataDir, @"Valdano\EasyProgramming");
							if (Permit.BoostTZBend)
								progdata = Path.Combine(programDataDir, @"Valdano\DradaRio\TecZoneBend");
							if (Permit.BoostTZLaser)
								progdata = Path.Combine(programDataDir, @"Valdano\DradaRio\TecZoneLaser");
							if (Permit.ValdanoTZLaser)
								progdata = Path.Combine(programDataDir, @"VALDANO\TecZoneLaser");
							if (Permit.SFTouchpoint)
								progdata = @"D:\SaveData\Flux";
							if (Permit.SFSyrerel)
								progdata = @"C:\SFSyrerel\Data";
							if (RightAngle)
								progdata = Path.Combine(programDataDir, @"Lanmetec\RA\Data");
							if (Permit.Flavor is EFlavor.Flux or EFlavor.Engine && FennozaFlavor.EqualsIC("Demo"))
								progdata = Path.Combine(programDataDir, @"MMDemo\Flux");
							if (Permit.Flavor==EFlavor.SDK)
								progdata = sdkdata;

						}
						AddStmLocator(new FileStmLocator("home:", progdata));
						AddStmLocator(new FileStmLocator("recent:", progdata + @"\Recent"));
						// Machine, tool and cell libraries come from read-only Archive folders for
						// developers. Otherwise they come from wad archives next to the program,
						// or in the SDK wad folder. TaldelorMachines.wad is registered first when
						// it exists.
						if (isDev) {
							AddStmLocator(new FileStmLocator("btool:", progdata + @"/Archive/BendTools") { ReadOnly = true });
							AddStmLocator(new FileStmLocator("mc:", progdata + @"/Archive/Machines") { ReadOnly = true });
							AddStmLocator(new FileStmLocator("cellitem:", progdata + @"/Archive/CellItems") { ReadOnly = true });
							AddStmLocator(new FileStmLocator("cell:", progdata + @"/Archive/Cells") { ReadOnly = true });
							AddStmLocator(new FileStmLocator("bgrip:", progdata + @"/Archive/BGrippers") { ReadOnly = true });
							AddStmLocator(new FileStmLocator("robot:", progdata + @"/Archive/Robots") { ReadOnly = true });
							AddStmLocator(new FileStmLocator("unloader:", progdata + @"/Archive/Unloaders") { ReadOnly = true });
							AddStmLocator(new FileStmLocator("ftool:", progdata + @"/Archive/FoldTool") { ReadOnly = true });
						} else {
							var wadRoot = sdk ? sdkwad : GetLocalFile("") ; // Skip wad: locator - they're in the root in test env
							string WadFile(string name) => Path.Combine(wadRoot, name);
							AddStmLocator(new ZipStmLocator("btool:", WadFile("BendTools.wad")));
							if (File.Exists(WadFile("TaldelorMachines.wad"))) // Taldelor selectively builds the machine wad whereas this file doesnt exist normally
								AddStmLocator(new ZipStmLocator("mc:", WadFile("TaldelorMachines.wad")) { Priority = 5 });
							AddStmLocator(new ZipStmLocator("mc:", WadFile("Machines.wad")));
							AddStmLocator(new ZipStmLocator("cellitem:", WadFile("CellItems.wad")));
							AddStmLocator(new ZipStmLocator("cell:", WadFile("Cells.wad")));
							AddStmLocator(new ZipStmLocator("bgrip:", WadFile("BGrippers.wad")));
							AddStmLocator(new ZipStmLocator("robot:", WadFile("Robots.wad")));
							AddStmLocator(new ZipStmLocator("unloader:", WadFile("Unloaders.wad")));
							AddStmLocator(new ZipStmLocator("ftool:", WadFile("FoldTools.wad")));
						}

						// Writable folders under the data root are then registered for the same
						// prefixes. The ftool:, btool: and mc: folders get Priority 5; bgrip:
						// keeps the default.
						AddStmLocator(new FileStmLocator("bgrip:", progdata + "/BGrippers"));
						AddStmLocator(new FileStmLocator("ftool:", progdata + "/FoldTools") { Priority = 5 });
						AddStmLocator(new FileStmLocator("btool:", progdata + "/BendTools") { Priority = 5 });
						AddStmLocator(new FileStmLocator("mc:", progdata + "/Machine") { Priority = 5 });
						// DataDir uses forward slashes, matching the "/" joins in SetTempDataDir
						// and Notes.
						mDataDir = progdata.Replace('\\', '/');
					}

					// Lets stored bool values convert to EShading: true becomes Smooth, false
					// becomes Wire.
					Converter.Register(typeof(bool), typeof(EShading), (o, _) => (bool)o ? EShading.Smooth : EShading.Wire);
					InitB();
					AuType.LoadDefault();
					FileDialogWhitelist = NoStrings;

					// Rename invalid key names
					AddRenamedType("Flux.BCComponent+EFlags", "Flux.CellComponent+EFlags");

					// If there is no wad file and no registry installation, then we are running from an Api
					// run a check to ensure that we are in fact being run legally from a valid function
					if (noWadFile && noInstallationFiles && !noAppTicket) { 
						var args = Environment.GetCommandLineArgs();
						if (args.Length < 2 || !VerifyAppTicket(args [1]))
							Environment.Exit(-1);
						// Run from MetaCAM with its ticket: the caller serves the machine data, without install markers.
						MetaCAMSession = true;
					}
				}
			}
		}

		/// <summary>
		/// Returns null in any of these cases: a null name, an unsupported extension, IGES without
		/// iLoad2DIGS, DWG without a converter path or with a failed conversion, or a stream that
		/// will not open. When keys is given it receives file metadata such as PartUnit and
		/// SrcFilename.
		/// </summary>
		public static Drawing2 LoadDrawing(string file, Dictionary<string, object>? keys = null, bool iLoad2DIGS = false, Encoding? encoding = null) {
			if (file == null)
				return null;

			var ext = Path.GetExtension(file).ToLower();
			string dwgFile = null;
			if (ext == ".igs" || ext == ".iges") {
				if (!iLoad2DIGS) // Only motion seams allow 2D
					return null;
			} else if (ext == ".dwg") {
				if (IO.TeighaPath.IsBlank())
					return null;

				dwgFile = file;
				try {
					file = DWGtoDXF(file);
				} catch (Exception ex) {
					Out(EOut.Error, ex.Message);
					return null;
				}
			} else if (ext != ".geo" && ext != ".dxf" && ext != ".wzg" && ext != ".geox") {
				return null;
			}

			// A name with no colon, or with its colon at index 1, is opened directly if it exists
			// on disk. Anything else goes through the locator chain; "mc:M1/a.dxf" is an example,
			// with its colon at 2.
			var nDrive = file.IndexOf(':');
			var stm = (nDrive <= 1 && file.IsFile()) ? File.OpenRead(file) : OpenRead(file);
			if (stm == null)
				return null;

			Drawing2 dwg = null;
			// Moves every text entity to the standard layer for the IO TextProcess mode, Mark or
			// Annotation, and clears the entity's own colour. TextProcess None leaves texts alone.
			void UpdateTextLayers() {
				var tp = Settings.IO.TextProcess;
				if (dwg == null || tp == Sheaf.ETextProcess.None)
					return;
				var layer = dwg.GetStdLayer(tp switch {
					Sheaf.ETextProcess.None => Layer2.EUse.Ignored,
					Sheaf.ETextProcess.Mark => Layer2.EUse.Mark,
					_ => Layer2.EUse.Annotation
				});
				foreach (var text in dwg.Entities.OfType<E2Text>()) {
					text.Color = Color32.Nil;
					text.Layer = layer;
				}
			}

			using (stm) {
				switch (ext) {
				case ".geo":
				case ".wzg": {
						dwg = new GEOReader(stm, keys, encoding).Load();
						break;
					}
				case ".geox":
					dwg = LoadGEOX(stm, keys);
					break;
				// Here the stream is the temporary DXF, so it is closed and deleted once read.
				// keys record the original DWG's path, time and name, and PartUnit is set to the
				// IO DXF unit.
				case ".dwg": {
						dwg = new DXFReader(stm, keys)
							.Load()
							.SetLayerUses(IO.LayerUses, false)
							.CleanupLayerNames(false);
						if (keys != null) {
							keys["SrcFilename"] = dwgFile;
							keys["SrcTimestamp"] = GetFileTime(dwgFile);
							keys["Name"] = Path.GetFileNameWithoutExtension(dwgFile);
							keys["PartUnit"]=IO.DXFUnit;
						}
						stm.Dispose();
						DeleteFile(file);
						break;
					}
				case ".dxf": {
						dwg = new DXFReader(stm, keys)
							.Load()
							.SetLayerUses(IO.LayerUses, false)
							.CleanupLayerNames(false);
						// A PartUnit already supplied by the caller is kept.
						if (keys!=null && !keys.ContainsKey("PartUnit"))
							keys["PartUnit"]=IO.DXFUnit;
						break;
					}
				case ".igs":
				case ".iges": {
						// 2D Only
						var iges = new IGESReader(stm, null);
						dwg = iges.Load2D();

						// With a positive StitchThreshold, ends are joined first at a tiny
						// tolerance and then at the threshold. Slits are removed when IO asks for
						// it, and polylines are cleaned at the smaller of 0.01 and the threshold;
						// a threshold of 0.05 cleans at 0.01.
						float stitchThreshold = keys.Get<float>("StitchThreshold");
						if (stitchThreshold > 0f) {
							dwg.DoStitch(0.000001, 0.000001);
							dwg.DoStitch(stitchThreshold, stitchThreshold);
							if (IO.RemoveNarrowSlits)
								dwg.RemoveSlits();
							dwg.DoCleanupPlines(Math.Min(0.01, stitchThreshold)); // get rid of equal point lines;
						}
						break;
					}
				}
				UpdateTextLayers();
				dwg.FitSmallSegsToArcOrLine(); // Ok on 2d only, because changes can invalidate Z values silently
			}

			return dwg;
		}

		/// <summary>
		/// A .geox file is a zip holding a .GEO drawing and an .INI whose BENDINGSDONE section
		/// lists lines already bent. The entry scan stops once both have been found.
		/// </summary>
		public static Drawing2 LoadGEOX(Stream stm, Dictionary<string, object>? keys) {
			Drawing2 dwg = null;

			E2Bendline FindBend(Point2 pa, Point2 pb) => dwg.Bendlines.FirstOrDefault(eb => eb.Pts [0].EQ(pa, 0.01) && eb.Pts.Final().EQ(pb, 0.01));

			IniFile ini = null;
			var zf = new ZipArchive(stm, ZipArchiveMode.Read);
			foreach (var ent in zf.Entries) {
				if (ent.Name.EndsWithIC(".GEO"))
					dwg = zf.GetDrawing(ent.FullName, keys);
				if (ent.Name.EndsWithIC(".INI"))
					ini = zf.GetIni(ent.FullName, "BENDINGSDONE");
				if (dwg!=null && ini!=null)
					break;
			}

			if (dwg!=null && ini!=null) {
				var nBends = ini.GetN("NumberOfBendingsDone");
				for (var nn = 1; nn <= nBends; nn++) {
					// Each "LineN" entry holds four numbers split on spaces, '#' or commas:
					// "10,0#10,50" gives (10,0) and (10,50). A bendline whose ends match within
					// 0.01, in either direction, is marked pre-bent. Entries without exactly four
					// numbers are skipped.
					var strs = ini.GetS($"Line{nn}").Split(new[] { ' ', '#', ',' }, StringSplitOptions.RemoveEmptyEntries);
					if (strs.Length == 4) {
						var p = Geo.P2(strs.Select(a => a.ToDouble()).ToArray());
						var eb = FindBend(p [0], p [1]) ?? FindBend(p [1], p [0]);
						if (eb!=null)
							eb.IsPreBent = true;
					}
				}
			}

			// Onboard boost work done seldom so assume file isnt open
			if (keys!=null) {
				// keys get the stream's file name and time when the stream has a name.
				var file = stm.GetFilename();
				if (!file.IsBlank()) {
					keys["SrcFilename"] = file;
					keys["SrcTimestamp"] = FX.GetFileTime(file);
				}
			}
			return dwg;
		}

		/// <summary>
		/// Both caches are keyed by file name alone; FlushMeshes clears them.
		/// </summary>
		static readonly Dictionary<string, CMesh[]> sCMeshDict = new Dictionary<string, CMesh[]>();
		static readonly Dictionary<string, Mesh3[]> sMeshDict = new Dictionary<string, Mesh3[]>();

		/// <summary>
		/// Builds one CMesh from all the file's meshes, transformed by xfm (identity when null). A
		/// cached result is returned whatever xfm is passed, so the first call's transform holds
		/// until FlushMeshes.
		/// </summary>
		public static CMesh[] LoadCMeshes(string filename, Matrix3 xfm = null) {
			if (xfm == null)
				xfm = Matrix3.Identity;

			if (sCMeshDict.TryGetValue(filename, out var ret))
				return ret;

			var cmb = new CMesh.Builder();
			LoadMeshes(filename)
				.ForEach(a => cmb.AddMesh(a, xfm));

			sCMeshDict[filename] = ret = new CMesh[] { cmb.Build() };
			return ret;
		}

		/// <summary>
		/// After this, the next load of any file reads it again.
		/// </summary>
		public static void FlushMeshes() {
			sCMeshDict.Clear();
			sMeshDict.Clear();
		}

		/// <summary>
		/// With frozen true, results are marked IsFrozen and cached per file, so callers share
		/// them. With frozen false the cache is bypassed in both directions and fresh meshes come
		/// back. .mesh files go through MeshReader; anything else goes through LoadModel.
		/// </summary>
		public static Mesh3[] LoadMeshes(string filename, bool frozen = true) {
			if (frozen && sMeshDict.TryGetValue(filename, out var ret))
				return ret;

			var ext = Path.GetExtension(filename).ToLower();
			if (ext == ".mesh") {
				var meshen = new MeshReader(filename).Meshes;
				ret = meshen.Select(a => a.ToMesh3()).ToArray();
			} else {
				var m = LoadModel(filename);
				ret = m.EnumMeshes().ToArray();
			}

			if (frozen) {
				ret.ForEach(a => a.IsFrozen = true);
				sMeshDict[filename] = ret;
			}
			return ret;
		}

		/// <summary>
		/// Tries the Hoops path first, when HoopsReader accepts the name and the file exists. Next
		/// comes the boost converter, then the built-in readers for .mesh, IGES, STL and OBJ.
		/// Failures in the first two are reported through Out and fall through to the built-in
		/// readers. Null means nothing could read the file.
		/// </summary>
		public static Model3 LoadModel(string file, Dictionary<string, object> keys = null) {

			if (file == null) 
				return null;

			var ext = Path.GetExtension(file).ToLower();
			if (HoopsReader.CanReadFile(file) && BA.ExistsRead(file)) {
				if (Permit.Hoops) {
					var hr = new HoopsReader(file, keys);
					// LOD arrives as a string key, such as "ExtraLow" from the archive loader, and
					// is parsed into ETessLOD. A value that will not parse leaves the reader's
					// default.
					if (keys != null && keys.ContainsKey("LOD") && Enum.TryParse(keys["LOD"].ToString(), out Flux.Hula.ETessLOD lod)) {
						hr.LOD = lod; // Convert string to enum
					}
					if (Debug.GetBool(EDbg.HoopsCADGeomOnly))
						hr.NoTessellation = true;
					if (Debug.GetBool(EDbg.HoopsTessOnly))
						hr.OnlyTessellation = true;
					try {
						var model = hr.Load();
						// Models from these formats are flagged IsConnectivitySuspect. The name
						// test also catches numbered files such as "a.prt.3".
						if (	   ext == ".igs" || ext == ".iges" 
								|| ext == ".stp" || ext == ".step") // Known suspect file formats, read from these formats.
							model.IsConnectivitySuspect = true;
						if (file.Contains(".prt.") || ext == ".prt") // NX Part file format
							model.IsConnectivitySuspect = true;
						if (	   ext == ".catpart" || ext == ".ipt" 
								|| ext == ".jt" )
							model.IsConnectivitySuspect = true;
						return model;
					} catch (HoopsException ex) {
						// One specific error code gets message 1087; any other code is reported in
						// message 1033.
						if (ex.Code == -10004)
							Out(EOut.Error, 1087);
						else
							Out(EOut.Error, 1033, ex.Code);
					}
				} else if (Permit.Boost && mBoostExts.Contains(ext)) {
					try {
						// Runs an external converter that writes a temporary STL, waits for it,
						// and reads the STL as a single mesh. A missing converter, a non-zero exit
						// or any read error is reported as message 8500. The temp STL is deleted
						// after a successful read.
						var converter = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VALDANO", "DradaRio", "Common", "Importer3DService", "bin", "lib", "Code", "bin", "Converter.exe");
						var tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".stl");
						if (!File.Exists(converter))
							throw new IOException("Converter not found.");
						Process process = new Process();
						process.StartInfo.FileName = converter;
						process.StartInfo.Arguments = $"-i \"{file}\" -o \"{tempFile}\"";
						process.StartInfo.UseShellExecute = true;
						process.StartInfo.CreateNoWindow = true;
						process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
						process.Start();
						process.WaitForExit();
						if (process.ExitCode != 0)
							throw new IOException($"Converter returned error code {process.ExitCode}");

						var stream = tempFile.IsFile() ? File.OpenRead(tempFile) : OpenRead(tempFile);
						if (stream == null)
							throw new IOException("Convert 3D model failed.");
						var mesh = STLReader.Load(stream.ReadAllBytes());
						var meshEntity = new Model3();
						meshEntity.Entities.Add(new E3Mesh(mesh));

						stream.Dispose();
						DeleteFile(tempFile);
						return meshEntity;
					} catch {
						Out(EOut.Error, 8500);
					}
				} else {
					Out(EOut.Error,7500);
				}
			}

			if (!m3DExts.Contains(ext))
				return null;

			if (ext == ".mesh") {
				var mr = new MeshReader(file);
				mr.ShowSourceFile();
				return mr.MakeModel();
			}

			// Same rule as LoadDrawing for choosing between direct and locator-based opening.
			var nDrive = file.IndexOf(':');
			var stm = (nDrive <= 1 && file.IsFile()) ? File.OpenRead(file) : OpenRead(file);
			if (stm == null)
				return null;

			switch (ext) {
			case ".igs":
			case ".iges": {
					using (stm) {
						return new IGESReader(stm, keys).Load();
					}
				}
			case ".stl":
			// STL is read whole from the stream, and OBJ goes through an auto-smoothing reader.
			// Either way the mesh is wrapped in a Model3 with one entity.
			case ".obj": {
					Mesh3 mesh;
					if (ext == ".stl")
						mesh = STLReader.Load(stm.ReadAllBytes());
					else
						using (var rdr = new OBJReader(stm) { AutoSmooth = true })
							mesh = rdr.Load();
					var ret = new Model3();
					ret.Entities.Add(new E3Mesh(mesh));
					return ret;
				}
			}
			return null;
		}

		/// <summary>
		/// Any exception while loading becomes null.
		/// </summary>
		public static Part TryLoadPart(string file) {
			try {
				return LoadPart(file, Part.EFXLoadFlags.Full);
			} catch {
				return null;
			}
		}

		/// <summary>
		/// Import keys start from MakeIOKeys with the caller's keys laid over them, and the same
		/// dictionary collects metadata from the readers. A 2D drawing is tried first, then a 3D
		/// model, then the native formats by extension.
		/// </summary>
		public static Part LoadPart(string file, Part.EFXLoadFlags fxFlags = Part.EFXLoadFlags.Full, Dictionary<string, object> keys = null) {
			if (!BA.ExistsRead(file))
				return null;

			if (Permit.Flavor == EFlavor.Taldelor)
				Permit.Enforce(true);

			// Figure out the import keys then do the right thing
			Part ret = null;
			Model3 m3 = null;
			var iokeys = MakeIOKeys;
			if (keys!=null)
				foreach (var kvp in keys)
					iokeys [kvp.Key] = kvp.Value;
			var dwg = LoadDrawing(file, iokeys);
			var ext = Path.GetExtension(file).ToLower();
			// In the viewer only .fx files load; the check comes after the drawing attempt.
			if (Permit.Viewer && ext != ".fx")
				return null;

			if (dwg==null) {
				m3 = LoadModel(file, iokeys);
				if (m3 == null) {
					switch (ext) {
					case ".fxprf": {
							var prf = (Profile)AuCurl.Load(file);
							ret = prf.MakeExtrudedDwg();
							break;
						}
					case ".pdgfx":
					case ".pdg":
						ret = MPDGReader.LoadFrom(file);
						break;
					case ".3d":
					case ".3dfx":
						ret = M3DReader.LoadFrom(file, CancellationToken.None);
						break;
					case ".mech":
						ret = new Part() { RawMech = Mechanism.LoadFrom(file) };
						SetFileInfo(ret);
						break;
					case ".mesh": {
							ret = new Part() { SurfaceModel = new MeshReader(file).MakeModel() };
							SetFileInfo(ret);
							break;
						}
					case ".mesh2": {
							var (model, subdsurf) = MeshReader.LoadMesh2(file);
							ret = new Part() { SurfaceModel = subdsurf, Model = model };
							SetFileInfo(ret);
							break;
						}
					case ".geo2": {
							var (dwg2, mtx) = GEOReader.LoadGEO2(file);
							ret = new Part() { Dwg = dwg2 };
							SetFileInfo(ret);
							break;
						}
					// Native part files return straight from Part.LoadFX, skipping the unit,
					// settings, naming and dirty-flag steps below.
					case ".fx":
					case ".fxdiag":
					case ".fxlantek":
						return Part.LoadFX(file, fxFlags);
					default:
						return null;
					}
				} else {
					// Really nasty hack because many a file are in fact a drawing, or geometry with no entities
					var cat = m3.Category;
					// An IGES file that yields a model with no entities is reloaded as a 2D
					// drawing.
					if (m3.Entities.Count==0
						 && (ext==".igs" || ext==".iges")) {
						dwg = LoadDrawing(file, iokeys, true);
						m3 = null;
					}
				}
			}

			if (ret==null)
				ret = new Part() { Dwg = dwg };

			// A model with any E3Thick entity becomes the solid Model; otherwise it becomes the
			// SurfaceModel.
			if (m3!=null) {
				if (m3.Entities.Any(a => a is E3Thick)) {
					ret.Model = m3; // Guaranteed to be that
				} else {
					ret.SurfaceModel = m3;
				}
			}

			// Local helper for formats whose readers do not set the source file name and time.
			void SetFileInfo(Part p) {
				if (p != null) {
					p.Info.SrcFilename = file;
					p.Info.SrcTimestamp = GetFileTime(file);
				}
			}

			// The unit starts at DefaultUnit. A sidecar .settings file next to the source then
			// adds its keys to iokeys, and SetInfo applies them all to the part.
			ret.Info.Unit = DefaultUnit;
			var settingsFile = Path.ChangeExtension(file, ".settings");
			Part.LoadSettingsFile(settingsFile, iokeys);
			ret.SetInfo(iokeys);

			// Strip junk from output name
			ret.Info.Name = Path.GetFileNameWithoutExtension(Regex.Replace(file, @"\.prt.\d*", ""));

			// A .geo file with a matching .bnc next to it gets its bend setup imported, except
			// when BoostCmd is set.
			if (ext == ".geo" && BoostCmd.IsBlank()) {
				DoGeoBNCImport(file, ret);
			}

			// Cleared last, so the load and the bend import do not leave the part marked as
			// changed.
			ret.IsDirty = false;
			return ret;
		}

		/// <summary>
		/// Loads a part from a path relative to TestBase.
		/// </summary>
		public static Part LoadTestPart(string file) {
			return LoadPart(TestFile(file));
		}

		/// <summary>
		/// Loads a part from an archive attachment whose name is stored under key. The bytes go
		/// into a shared temp "Archiv" folder and are read as a low-detail 3D model, or else as a
		/// drawing; the folder is deleted in finally. Returns null when the name or the attachment
		/// is missing.
		/// </summary>
		public static Part LoadPart(Archiv archiv, String key) {
			var name = archiv.GetS(key);
			if (name.IsBlank())
				return null;

			var bytes = archiv.GetAttachment(name);
			if (bytes==null)
				return null;

			var tmp = Path.Combine(Path.GetTempPath(), "Archiv");
			Directory.CreateDirectory(tmp);
			try {
				var tmpFile = Path.Combine(tmp, Path.GetFileName(name));
				File.WriteAllBytes(tmpFile, bytes);

				var keys = MakeIOKeys;
				keys["LOD"] = "ExtraLow"; // Non important 3D, speed
				var m3 = LoadModel(tmpFile, keys);
				var dwg = m3==null ? LoadDrawing(tmpFile, keys) : null;
				return new Part() { SurfaceModel = m3, Dwg = dwg };
			} finally {
				DeleteDirectory(tmp);
			}
		}

		/// <summary>
		/// Reads the .bnc next to a .geo file. It switches the part to bending and loads one setup
		/// for all ops. For op i, row i of the step table gives width, position and gauge-set name,
		/// and the gauge row with that name gives both gauge positions. Any failure drops BendTech,
		/// marks bends unsequenced and reports 3005; success reports 3004.
		/// </summary>
		static void DoGeoBNCImport(string file, Part p) {
			var bncFile = Path.ChangeExtension(file, ".bnc");
			if (!File.Exists(bncFile))
				return;
			var dwg = p.Dwg;

			try {
				p.DoSwitchToBending(EDoFlags.Default);
				var setup = BendSetup.LoadFromBNC(bncFile, p.BendTech);
				p.BendTech.Ops.ForEach(op => op.Setup = setup);
				var bm = p.BendTech.BMachine;
				var center = bm.NCXCenter;
				var bnc = new BNCReader(bncFile);
				var tbl1 = bnc.GetTable("BIEGESCHRITTDATEN");
				var tbl2 = bnc.GetTable("ANSCHLAG_SETZEN");
				for (int i = 0; i < p.BendTech.Ops.Count; i++) {
					var bop = p.BendTech.Ops [i];
					var width = tbl1 [i, 80].ToDouble();
					var pos1 = tbl1 [i, 90].ToDouble();
					var xMid = (bop.XSpans [0].Min + bop.XSpans.Final().Max) / 2f;
					// X centres the op: position plus half the width, less the machine's NC centre
					// and the middle of the op's X spans. For example, pos1 100, width 200, center
					// 500 and spans -100..100 give X = 100 + 100 - 500 - 0 = -300.
					bop.MappingPt = new Point3(pos1 + width / 2 - center - xMid, 0.0, bop.DieHeight);
					var setname = tbl1 [i, 140];
					var srr2 = -1;
					for (int r = 0; r < tbl2.Rows.Count; r++) {
						if (tbl2 [r, 10] == setname) {
							srr2 = r;
							break;
						}
					}

					// Gauge X is taken relative to the mapping point and centre in the same way.
					// Y, Z and rotation are used as read, and both gauges share the rotation.
					var x = tbl2 [srr2, 20].ToDouble() - bop.MappingPt.X - center;
					var y = tbl2 [srr2, 30].ToDouble();
					var z = tbl2 [srr2, 40].ToDouble();
					var rot = tbl2 [srr2, 180].ToDouble();
					bop.Gauges [0].Set(new Vector3(x, y, z), rot, false);

					x = tbl2 [srr2, 50].ToDouble() - bop.MappingPt.X - center;
					y = tbl2 [srr2, 60].ToDouble();
					z = tbl2 [srr2, 70].ToDouble();
					bop.Gauges [1].Set(new Vector3(x, y, z), rot, false);
				}
				Out(EOut.Info, 3004, bncFile);
			} catch (Exception) {
				p.BendTech = null;
				dwg.AreBendsSequenced = false;
				Out(EOut.Info,3005,bncFile);
			}
		}

		/// <summary>
		/// Returns the drawing's own Pline objects, unfrozen, so changes to them affect the drawing
		/// too. With autoCenter and exactly one point entity, every pline is shifted so that point
		/// lands on the origin; a point at (10,5) means a shift of (-10,-5).
		/// </summary>
		public static Pline[] LoadPlines(Drawing2 dwg, bool autoCenter = false) {
			var ret = dwg.E2Plines.Select(a => a.Pline).ToArray();
			ret.ForEach(a => a.IsFrozen = false); // Flux lib, we may change data in the lib for our needs
			if (autoCenter) {
				// ... something every Pline test wants
				var points = dwg.Entities.OfType<E2Point>().ToArray();
				if (points.Length == 1) {
					var xfm = Matrix2.Translation(-points [0].Pt.X, -points [0].Pt.Y);
					ret.ForEach(a => a.Xform(xfm));
				}
			}
			return ret;
		}

		public static Pline[] LoadPlines(string filename, bool autoCenter = false) {
			return LoadPlines(LoadDrawing(filename), autoCenter);
		}

		/// <summary>
		/// Looks for the converter vendor folder under Program Files (x86) first, then Program
		/// Files. It picks the subfolder with the greatest name matching the newer converter
		/// naming, and otherwise the older naming; null when neither matches. Folder names are
		/// compared as text, not as version numbers.
		/// </summary>
		public static string GetTeighaPath() {
			var possibleFolders = new string[] {
				Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\ODA",
				Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\ODA",
			};

			string baseFolder = null;
			foreach (var folder in possibleFolders) {
				if (Directory.Exists(folder)) {
					baseFolder = folder;
					break;
				}
			}
			if (baseFolder == null) {
				return null; // No ODA converters installed
			}

			Regex regex = new Regex(@"ODAFileConverter(.*)[1-9][0-9]*.[0-9]+.[0-9]+");
			var path = Directory.GetDirectories(baseFolder)
				.OrderByDescending(x => x)
				.FirstOrDefault(x => regex.IsMatch(Path.GetFileName(x)));

			if (path != null)
				return Path.Combine(path, "ODAFileConverter.exe");

			regex = new Regex(@"Teigha File Converter [1-9][0-9]*.[0-9]+.[0-9]+");
			path = Directory.GetDirectories(baseFolder)
				.OrderByDescending(x => x)
				.FirstOrDefault(x => regex.IsMatch(Path.GetFileName(x)));

			if (path != null)
				return Path.Combine(path, "TeighaFileConverter.exe");

			return null; // can't find it
		}

		/// <summary>
		/// Parses "key=value" lines, splitting at the first '=' and trimming both sides. Lines
		/// without '=', or with an empty key or value, are skipped, and later keys replace earlier
		/// ones; "a = b=c" gives a → "b=c".
		/// </summary>
		public static Dictionary<string, string> MakeStringTable(IEnumerable<string> lines) {
			var tbl = new Dictionary<string, string>();
			foreach (var line in lines) {
				var n = line.IndexOf('=');
				if (n != -1) {
					var key = line[0..n].Trim();
					var val = line[(n + 1)..].Trim();
					if (key != "" && val != "")
						tbl [key] = val;
				}
			}
			return tbl;
		}

		/// <summary>
		/// Init compares this with "Demo", ignoring case, to pick the demo data folder.
		/// </summary>
		public static string FennozaFlavor = "";

		/// <summary>
		/// When set, Out sends messages here, after first flushing the ones buffered while it was
		/// unset.
		/// </summary>
		public static Action<EOut, string, object[]> OutPrinter;

		/// <summary>
		/// Under Testing or Silent, messages are dropped outright. With no printer, DeveloperMC
		/// writes them in colour to the console. Otherwise they wait in a buffer that keeps the
		/// newest 100; after 105 messages the oldest 5 are gone.
		/// </summary>
		public static void Out(EOut eo, string fmt, params object[] args) {
			if (BA.Testing || Silent)
				return;

			if (OutPrinter != null) {
				if (mMessageStorage.Count > 0) {
					mMessageStorage.ForEach(m => OutPrinter(m.Item1, m.Item2, m.Item3));
					mMessageStorage.Clear();
				}
				OutPrinter(eo, fmt, args);
			} else if (DeveloperMC) {
				System.Console.ForegroundColor = eo switch { 
					EOut.Chatter => System.ConsoleColor.Gray,
					EOut.Warning => System.ConsoleColor.Yellow,
					EOut.Error => System.ConsoleColor.Red,
					_ => System.ConsoleColor.White,
				};
				Log.OutL(fmt, args);
				System.Console.ResetColor();
			} else {
				mMessageStorage.Add(Tuple.Create(eo, fmt, args));

				// Message buffer - to not overload memory on long operations
				if (mMessageStorage.Count > 100)
					mMessageStorage.RemoveRange(0, mMessageStorage.Count - 100);
			}
		}
		private static List<Tuple<EOut, string, object[]>> mMessageStorage = new List<Tuple<EOut, string, object[]>>();

		private static int mPrevIdFmt = -1;

		// These ID version should be used instead of Out() and these can be XSL'd
		private static void Out(EOut eo, int idFmt, params object[] args) {
			// Outside DeveloperMC, the translated text gets an "F" plus the four-digit ID and a
			// bullet in front; 42 gives "F0042 • " followed by the text.
			var str = idFmt.XL();
			if (!DeveloperMC)
				str = "F" + idFmt.ToString("D4") + " • " + str;
			Out(eo, str, args);
		}
		public static void Out(EOut eo, int idFmt) {
			Out(eo, idFmt, NoObjs);
		}
		public static void Out(EOut eo, int idFmt, object a) {
			Out(eo, idFmt, new object[] { a });
		}
		public static void Out(EOut eo, int idFmt, object a, object b) {
			Out(eo, idFmt, new object[] { a, b });
		}
		public static void Out(EOut eo, int idFmt, object a, object b, object c) {
			Out(eo, idFmt, new object[] { a, b, c });
		}
		public static void Out(EOut eo, int idFmt, object a, object b, object c, object d) {
			Out(eo, idFmt, new object[] { a, b, c, d });
		}

		/// <summary>
		/// Drops a message whose ID equals the last one shown, until the timer started here through
		/// After(100, ...) clears it.
		/// </summary>
		public static void OutNoQuickRepeats(EOut eo, int idFmt) {
			if (mPrevIdFmt == idFmt)
				return;
			Out(eo, idFmt);
			mPrevIdFmt = idFmt;
			After(100, () => {
				mPrevIdFmt = -1;
			});
		}

		/// <summary>
		/// Matches value case-insensitively against the translated names. When nothing matches it
		/// returns the first enum value instead of failing.
		/// </summary>
		public static object ParseEnum(Type enumType, string value) {
			var vals = enumType.GetEnumValues().ToObjArray();
			var strs = vals.Select(a => a.XL()).ToArray();
			for (int i = 0; i < strs.Length; i++)
				if (strs [i].EqualsIC(value))
					return vals [i];
			return vals [0];
		}

		/// <summary>
		/// Env.PickBox divided by the scene's PixelsPerMM; 5 when there is no UI scene.
		/// </summary>
		public static double PickBoxF {
			get { 
				if(Lux.UIScene is null) return 5; // Working around CLI calls to this library
				return Env.PickBox / Lux.UIScene.PixelsPerMM; 
			}
		}

		/// <summary>
		/// Registers every type named in dev:seedtypes.txt with AuType, then computes the closure.
		/// It needs the dev: locator from a developer Init and throws on any unknown type name.
		/// </summary>
		public static void RebuildSchema() {
			var seeds = MiscExtensions1.ReadAllLines(OpenRead("dev:seedtypes.txt"));
			foreach (var seed in seeds) {
				var found = BA.FindType(seed);
				if (found == null)
					throw new FluxException("Can't find type {0}", seed);
				AuType.Get(found);
			}
			AuType.ComputeClosure();
		}

		public static void RemoveCmdHandler(Func<ECmd, object[], bool> handler) {
			mHandlers.Remove(handler);
		}

		/// <summary>
		/// Quotes any argument containing a space, writing it back into args, and starts the
		/// executable in MCAMPath without waiting. Any failure, including an unresolved path, gives
		/// warning 3034.
		/// </summary>
		public static void RunMCAM(params object[] args) {
			try {
				for (int n = 0; n < args.Length; n++)
					if (args [n].ToString().Contains(' '))
						args [n] = "\"" + args [n] + "\"";
				var str = string.Join(" ", args);
				var start = new ProcessStartInfo(Path.Combine(MCAMPath, "metacam.exe"), str);
				Process.Start(start);
			} catch {
				Out(EOut.Warning, 3034);
			}
		}

		static readonly object sTrekLock = new object();
		/// <summary>
		/// sTrekLock serialises calls, so only one trek process runs at a time from here. The first
		/// call also prepares config.dat; a config-backup.dat in TrekPath, if present, is then
		/// copied over config.dat and wins. That join assumes TrekPath ends with a backslash.
		/// </summary>
		public static void RunTrek(string cmd, params object[] args) {
			lock (sTrekLock) {
				if (!siRanTrek) {
					siRanTrek = true;

					// Replace T:\config.dat with the one from MCAM
					if (!Testing) {
						// Outside tests, config.dat is copied from MCAMPath over trek's own copy
						// unless both paths are the same. Copy errors are ignored.
						try {
							var metCfg = Path.Combine(MCAMPath, "config.dat");
							var trekCfg = Path.Combine(TrekPath, "config.dat");
							if (!trekCfg.EqualsIC(metCfg))
								File.Copy(metCfg, trekCfg, true);
						} catch {
							// Ignore errors
						}
					}

					// Replace t:\config.dat with config-backup so we can restore any FT specific entries
					if ((TrekPath + "config-backup.dat").IsFile())
						File.Copy(TrekPath + "config-backup.dat", TrekPath + "config.dat", true);
				}

				// Embedded quotes are removed from each argument, and it is quoted when it
				// contains a space or is blank, so empty values stay in place as "". args is
				// changed in place.
				for (int n = 0; n < args.Length; n++) {
					var arg = args [n].ToString().Replace("\"", "");
					if (arg.Contains(' ') || arg.IsBlank())
						arg = "\"" + arg + "\"";
					args [n] = arg;
				}

				var str = cmd + " " + string.Join(" ", args);
				var start = new ProcessStartInfo(Path.Combine(TrekPath, "trek.exe"), str) {
					CreateNoWindow = true,
					WindowStyle = ProcessWindowStyle.Hidden,
					UseShellExecute = true,
				};
				// Waits for exit and throws IOException on a non-zero code.
				var proc = Process.Start(start);
				proc.WaitForExit();
				if (proc.ExitCode != 0)
					throw new IOException($"Trek({cmd}) returned error code {proc.ExitCode}");
			}
		}
		static bool siRanTrek = false;

		/// <summary>
		/// The Set overloads assign only when the new value differs under EQ, then run the action
		/// or return true.
		/// </summary>
		public static void Set(ref Point2 variable, Point2 value, Action action) {
			if (!variable.EQ(value)) {
				variable = value;
				action();
			}
		}

		public static bool Set(ref Point3 variable, Point3 value) {
			if (!variable.EQ(value)) {
				variable = value;
				return true;
			}
			return false;
		}

		public static bool Set(ref CoordSystem cs, CoordSystem value) {
			if (!cs.EQ(value)) {
				cs = value;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Counts as a change: null to non-null, non-null to null, or two matrices that are not EQ.
		/// Two nulls are no change.
		/// </summary>
		public static bool Set(ref Matrix3 variable, Matrix3 value) {
			var ret = (variable == null) != (value == null) || (variable != null && !variable.EQ(value));
			if (ret)
				variable = value;
			return ret;
		}

		public static void Set(ref Matrix3 variable, Matrix3 value, Action onchange) {
			if (Set(ref variable, value))
				onchange();
		}

		/// <summary>
		/// Setting the current language does nothing. Otherwise it clears BHub's selection, stores
		/// the language in Env, saves settings when asked and raises LanguageChanged.
		/// </summary>
		public static void SetLanguage(ELanguage language, bool saveSettings = false) {
			if (language == Env.Language)
				return;
			BHub.ClearSelection();
			Env.Language = language;
			if (saveSettings)
				SaveSettings();
			LanguageChanged?.Invoke(null, EventArgs.Empty);
		}

		/// <summary>
		/// Runs exe without a window and gathers stdout and stderr lines into one array in arrival
		/// order, dropping the null that marks end of stream. The parameterless WaitForExit also
		/// waits for the redirected output to finish, so the array is complete on return. encoding
		/// applies to stdout only.
		/// </summary>
		public static string[] RunHiddenCommandLineApp(string exe, string args, out int nExit, Encoding? encoding = null, string workingdir = null) {
			var output = new List<string>();
			var start = new ProcessStartInfo() {
				CreateNoWindow = true,
				UseShellExecute = false,
				Arguments = args,
				WorkingDirectory = workingdir ?? Directory.GetCurrentDirectory(),
				FileName = exe,
				RedirectStandardError = true,
				RedirectStandardOutput = true,
				StandardOutputEncoding = encoding,
			};
			var proc = Process.Start(start) ?? throw new IOException("Unable to execute '" + exe + "'");
			proc.OutputDataReceived += (_, e) => output.AddNonNull<string>(e.Data);
			proc.ErrorDataReceived += (_, e) => output.AddNonNull<string>(e.Data);
			proc.BeginOutputReadLine();
			proc.BeginErrorReadLine();
			proc.WaitForExit();
			nExit = proc.ExitCode;
			proc.Close();
			return output.ToArray();
		}

		private static readonly object mSettingsLock = new object();
		/// <summary>
		/// Does nothing in Diagnostic sessions. Outside tests it writes the installation layer to
		/// home:System/settings.curl, with Silent and SavingSettings set during the write and
		/// restored in finally. Hub.ConfigChanged then runs, under Testing too.
		/// </summary>
		public static void SaveSettings() {
			if (Diagnostic)
				return;
			if (!Testing) {
				if (Settings == null)
					return;
				var stm = OpenWrite("home:System/settings.curl");
				if (stm != null) {
					try {
						Silent = SavingSettings = true;
						using (var wr = new StreamWriter(stm))
							Settings.Save(wr, true);
					} finally {
						Silent = SavingSettings = false;
					}
				}
			}
			Hub.ConfigChanged();
		}

		public static bool SavingSettings = false;

		/// <summary>
		/// Writes the part's drawing to a temp DXF in millimetres and picks a material name that
		/// trek knows. It then runs trek's DXFtoPDG, deletes the DXF, and opens the result when IO
		/// asks for it.
		/// </summary>
		public static void SaveToPDG(Part part, string filename, Dictionary<string, object> keys, bool quiet = false) {
			var dwg = part.Dwg;
			var info = part.Info;
			var dxfName = Path.ChangeExtension(GetTempFileName(), ".dxf");
			DXFWriter.Save(dwg, dxfName, EUnit.MM, keys);

			// Figure out what MetaCAM-friendly material name to use
			var metalMap = GetMCAMMetals().Values.ToArray();
			string name = null;
			foreach (var alt in info.Material.AltNames) {
				if (metalMap.Contains(alt.ToUpper())) {
					name = alt;
					break;
				}
			}

			var zrm = info.RawMaterial;
			if (zrm.Thickness.EQ(info.Thickness, 0.01) && zrm.AltNames != null) {
				foreach (var alt in zrm.AltNames) {
					if (metalMap.Contains(alt.ToUpper())) {
						name = alt;
						break;
					}
				}

				if (metalMap.Contains(zrm.Name.ToUpper()))
					name = zrm.Name;
			}

			if (name == null) {
				if (!quiet)
					Out(EOut.Warning, 1034, info.MatlName);
				name = info.MatlName;
			} else if (info.MatlName.ToUpper() != name.ToUpper())
				if (!quiet)
					Out(EOut.Info, 1035, info.MatlName, name);

			RunTrek("DXFtoPDG", dxfName, info.Name, name, info.Thickness, filename, part.Info.Unit.ToString().ToLower());
			DeleteFile(dxfName);

			if (IO.OpenPDGinMCAM)
				RunMCAM(filename);
		}

		/// <summary>
		/// Keeps the first colon and turns later ones into '_'. If the result is still not a valid
		/// bare name, every invalid filename character, ':' included, becomes '_'; "a/b?.fx" gives
		/// "a_b_.fx".
		/// </summary>
		public static string SanitizeFilename(string filename) {
			if (filename.Count(':') > 1) {
				var n = filename.IndexOf(':');
				filename = filename[0..(n + 1)] + filename[(n + 1)..].Replace(':', '_');
			}
			if (IsFilenameValid(filename, false))
				return filename;
			var sb = new StringBuilder();
			foreach (var ch in filename)
				sb.Append(sInvalidFileChars.Contains(ch) ? '_' : ch);
			return sb.ToString();
		}

		public static string SanitizeBNCFilename(string file, string extension) {
			// Schule BNC files insists that the file name is maximum 31 chars, starting with a letter
			file = new string(file.Where(a => char.IsLetterOrDigit(a) || a == '_').ToArray());
			if (file.Length == 0 || !char.IsLetter(file [0]))
				file = "P" + file;
			if (file.Length > 31) {
				file = file [0..31];
				After(10, () => Out(EOut.Warning, 4409, file + extension));
			}

			return file;
		}

		/// <summary>
		/// Turning the marker on creates the folder and an empty marker.bin. Turning it off deletes
		/// the marker and removes the folder when no files remain anywhere below it. All errors are
		/// swallowed.
		/// </summary>
		public static void SetMarker(string directory, bool on = true) {
			var file = Path.Combine(directory, "marker.bin");
			try {
				if (on) {
					Directory.CreateDirectory(directory);
					File.WriteAllBytes(file, Array.Empty<byte>());
				} else {
					DeleteFile(file);
					if (Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories).Length == 0)
						Directory.Delete(directory);
				}
			} catch {
				// Ignore read errors
			}
		}

		/// <summary>
		/// Splits both lists as CSV, trims each tag and reports whether any tag appears in both,
		/// ignoring case; "A, b" and "B,c" share b.
		/// </summary>
		public static bool TagsIntersect(string set1, string set2) {
			var tags1 = set1.SplitCSV(',').Select(a => a.Trim()).ToList();
			var tags2 = set2.SplitCSV(',').Select(a => a.Trim()).ToList();
			foreach (var tag1 in tags1)
				foreach (var tag2 in tags2)
					if (tag1.EqualsIC(tag2))
						return true;
			return false;
		}

		/// <summary>
		/// Rooted names come back unchanged. Relative names have '/' turned into '\' and are joined
		/// to TestBase.
		/// </summary>
		public static string TestFile(string name) {
			if (Path.IsPathRooted(name))
				return name;
			return Path.Combine(TestBase, name.Replace('/', '\\'));
		}

		/// <summary>
		/// A year of 1900 from GetStmTime is treated as absent. A missing destination is always out
		/// of date, and a missing source never makes it so. Otherwise the destination is out of
		/// date when it is older than the source.
		/// </summary>
		public static bool OutOfDate(string srcfile, string destfile) {
			var out_time = GetStmTime(destfile);
			if (out_time.Year == 1900)
				return true;
			var in_time = GetStmTime(srcfile);
			if (in_time.Year == 1900)
				return false;
			return out_time < in_time;
		}


		/// <summary>
		/// With WindowMode off, offsets count from RCMain's origin; otherwise they count from
		/// MainWin's top-left corner.
		/// </summary>
		public static double GetTopWindowPosFromTop(double top) {
			if (Experimental.WindowMode == false)
				return RCMain.YMin + top;
			else
				return MainWin.Top + top;
		}

		public static double GetLeftWindowPosFromLeft(double left) {
			if (Experimental.WindowMode == false)
				return RCMain.XMin + left;
			else
				return MainWin.Left + left;
		}

		public static void SetWindowPositionFromTopLeft(Window win, double top, double left) {
			if(Experimental.WindowMode == false) {
				win.Top = RCMain.YMin + top;
				win.Left = RCMain.XMin + left;
			}
			else {
				win.Top = MainWin.Top + top;
				win.Left = MainWin.Left + left;
			}
		}
		/// <summary>
		/// Each entry is "label|pattern". GetFilename takes the save extension from the first
		/// entry's pattern, and every EPath used with the dialogs needs an entry here.
		/// </summary>
		static readonly Dictionary<FileDialog.EPath, string[]> sFilterMap = new() {
			[FileDialog.EPath.BTools]   = new[] { "Bend Tool Lists|*.btools" },
			[FileDialog.EPath.Attachments] = new[] { "All Files|*.*" },
			[FileDialog.EPath.Report]  = new[] { "Report files|*.ftrep" },
			[FileDialog.EPath.PDF]  = new[] { "PDF files|*.pdf" },
			[FileDialog.EPath.HTML]  = new[] { "HTML files|*.html" },
			[FileDialog.EPath.TSO]      = new[] { "TSO Batch files|*.tso" },
			[FileDialog.EPath.BToolArv] = new[] { "Bend tool ARV files|*.arv" },
			[FileDialog.EPath.BendCSV]  = new[] { "Bend deduction CSV files|*.csv" },
			[FileDialog.EPath.FXOpen]   = new[] { "Flux Part files|*.fx" },
			[FileDialog.EPath.CellCFG]  = new[] { "Cell configuration files|*.cfg" },
			[FileDialog.EPath.FoldXML] =  new[] { "TruBendCenter NC XML|*.xml" },
			[FileDialog.EPath.FXDiag]   = new[] { "Flux diagnostic files|*.fxdiag" },
			[FileDialog.EPath.BSetup]  =  new[] { "Bend setup files|*.bsetup" },
			[FileDialog.EPath.TData]    = new[] { "Tool data files|*.tdata" },
			[FileDialog.EPath.FXLyt]    = new[] { "Flux layout|*.fxlyt", "Flux layout (Diagnostic)|*.fxlytdiag" },
			[FileDialog.EPath.FXJob]    = new[] { "Flux nest job|*.fxjob" },
			[FileDialog.EPath.BGripper]   = new[] { "Bend Gripper|*.fxbgrip" },
			[FileDialog.EPath.NestJobCSV] = new[] { "Nest job CSV files|*.csv" },
			[FileDialog.EPath.BGripperIn] = new[] { "Bend Gripper|*.arv;*.fxbgrip;*.dxf;*.geo" },
			[FileDialog.EPath.SheetContourIn] = new []{ "2D Files|*.dxf;*.geo" },
			[FileDialog.EPath.SheetContourOut] = new []{ "2D Files|*.dxf;*.geo" },
			[FileDialog.EPath.BSeparator] = new []{ "2D Files|*.dxf;*.geo" },
			[FileDialog.EPath.BCup] = new []{ "Suction cup models|*.*" },
			[FileDialog.EPath.NestedDXF] = new []{ "2D Files|*.dxf" },
			[FileDialog.EPath.FSetup] =  new[] { "Fold setup files|*.fsetup" },
		};

		/// <summary>
		/// Resolves relativePath through GetLocalFile and reports whether a file exists there.
		/// </summary>
		internal static bool LocalFileExists(string relativePath, out string fullPath) {
			fullPath = GetLocalFile(relativePath);
			return File.Exists(fullPath);
		}

		/// <summary>
		/// Extensions that LoadModel hands to the boost converter when Hoops is not permitted.
		/// </summary>
		public static string[] mBoostExts = [".sat", ".sldprt", ".ipt", ".igs", ".iges", ".stp", ".step", ".x_t", ".par", ".prt"];
		/// <summary>
		/// Extensions LoadModel reads with its own readers once the Hoops and boost paths have not
		/// returned a model.
		/// </summary>
		static readonly string[] m3DExts = [".mesh", ".iges", ".igs", ".stl", ".obj"];
	}
	/// <summary>How FX.CopyFields copies: Shallow copies every field without checking the stored version.</summary>
	public enum FCFlags { Shallow }
}
