/*
 * Gathers static helpers used throughout the program: tolerant number comparison and parsing,
 * reflection access to members by path, type lookup by name, file and stream access, timing, and
 * scheduling of work onto the UI thread or the thread pool. Stream access runs through a
 * priority-sorted list of IStmLocator hooks. OpenRead, OpenWrite, EnumFiles, EnumFolders and
 * GetStmTime each consult that list under one lock before falling back to the local file system.
 * Assigning MainWin captures the UI thread and its SynchronizationContext and resets the cached
 * DPI scale, so Post, After, UIPost and DPIScale behave differently before and after that
 * assignment. Under Testing, Post and CtrlPressed bypass the message loop and the keyboard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Flux
{
	public class BA
	{
		private static string[] sDefaultNamespaces = new[] { "Flux", "System.Collections.Generic", "System.Collections.Immutable", "System",
			"AuDemo", "RightAngle" };

		/// <summary>
		/// Maps CLR full names to C# keywords; FindType searches it in reverse, so a keyword such
		/// as "double" resolves to System.Double.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, string> NiceTypeNames = new Dictionary<string, string>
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
			["System.String"] = "string"
		};

		public static string BoostCmd;

		public static bool BoostFlavor, BoostFoldMC;

		private static bool mCtrlPressed;

		private static bool? mDeveloperMC;

		/// <summary>
		/// Zero means not yet computed; the MainWin setter resets it to zero.
		/// </summary>
		private static float mDPIScale;

		public static bool Migrating;

		/// <summary>
		/// Absolute tolerance used by DoubleEqual and FloatEqual, not scaled to the size of the
		/// values.
		/// </summary>
		public const double Epsilon = 1.0e-6;
		public const int EDigits = 6;   //number of digits to round extents numbers to when writing files. 6 works with 1e-6 epsilon

		public static readonly object[] NoObjs = Array.Empty<object>();
		public static readonly int[] NoInts = Array.Empty<int>();
		public static readonly double[] NoDoubles = Array.Empty<double>();
		public static readonly float[] NoFloats = Array.Empty<float>();
		public static readonly Mesh3[] NoMeshes = Array.Empty<Mesh3>();
		public static readonly CMesh[] NoCMeshes = Array.Empty<CMesh>();
		public static readonly string[] NoStrings = Array.Empty<string>();

		// The WPF-typed statics live in WpfStatics, so BA itself loads where WPF is absent.
		static class WpfStatics
		{
			public static readonly DependencyProperty NeedsEnterProperty = DependencyProperty.RegisterAttached(
				"NeedsEnter", typeof(bool), typeof(BA), new FrameworkPropertyMetadata(false));
			/// <summary>
			/// Dialogs shown through RunDialog, with the innermost one on top.
			/// </summary>
			public static Stack<Window> ModalDlgs = new Stack<Window>();
			public static Window mMainWin;
		}

		public static DependencyProperty NeedsEnterProperty => WpfStatics.NeedsEnterProperty;

		private static IniFile mIni;

		private static NumberFormatInfo sInvariantFormat;
		private static CultureInfo sInvariantCulture;

		public static bool IsModalDlgOpen;
		public static Stack<Window> ModalDlgs => WpfStatics.ModalDlgs;
		public static Bound2 RCMain;
		public static bool ReverseMouseWheel;
		public static bool RightAngle, Fennoza;
		public static Color32 ScreenBgrd = Clr(200, 200, 208);
		public static bool ShiftPressed;
		public static SynchronizationContext SyncContext;
		private static int mUIThread;

		public static bool Testing;
		public static int TestId;
		public static bool ParallelTest;
		public static object TestPrePick;

		public static string BAVersion
		{
			get
			{
				Version ver = typeof(BA).Assembly.GetName().Version;
				return ver.Build.ToString();
			}
		}
		public static Color32 Clr(int r, int g, int b) => new Color32(r, g, b);

		public static Color32 Clr(uint value) => new Color32(value);

		public static Color32 Clr(int a, int r, int g, int b) => new Color32(a, r, g, b);

		public static T Convert<T>(object obj) => Converter.Convert<T>(obj);

		public static bool CtrlPressed
		{
			get
			{
				// Under Testing the getter returns whatever was last assigned, so tests control
				// it; otherwise both Ctrl keys are read live and the assigned value is ignored.
				if (Testing)
					return mCtrlPressed;
				return Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
			}
			set { mCtrlPressed = value; }
		}

		public static bool DeveloperMC
		{
			get
			{
				// Computed once: the FLUXDEVELOPER environment switch turns it on, and a
				// -NOTDEVELOPERMC command-line argument, matched with EqualsIC, turns it off
				// regardless of the environment.
				if (!mDeveloperMC.HasValue)
				{
					mDeveloperMC = GetEnvSwitch("FLUXDEVELOPER");
					if (Environment.GetCommandLineArgs().Any(a => a.EqualsIC("-NOTDEVELOPERMC")))
						mDeveloperMC = false;
				}

				return mDeveloperMC.Value;
			}
			set { mDeveloperMC = value; }
		}

		public static string[] DefaultNamespaces => sDefaultNamespaces;

		public static float DPIScale
		{
			get
			{
				// Zero marks the value as unknown. If no main window exists yet, the value caches
				// as 1 until the MainWin setter clears it. M11 of the device transform is the
				// horizontal scale, e.g. 1.5 on a 144-DPI display.
				if (mDPIScale == 0)
				{
					mDPIScale = 1;
					if (MainWin != null)
					{
						PresentationSource src = PresentationSource.FromVisual(MainWin);
						if (src != null)
							mDPIScale = (float) src.CompositionTarget.TransformToDevice.M11;
						if (Testing)
							mDPIScale = 1;
					}
				}
				return mDPIScale;
			}
		}

		public static IniFile Ini => mIni ??= new IniFile(GetLocalFile("flux.ini"));

		/// <summary>
		/// A newly constructed NumberFormatInfo uses invariant settings with '.' as the decimal
		/// separator, which ParseD, ParseF and TryParse rely on.
		/// </summary>
		public static NumberFormatInfo InvariantFormat => sInvariantFormat ??= new NumberFormatInfo();
		public static CultureInfo InvariantCulture => sInvariantCulture ??= CultureInfo.InvariantCulture;

		public static Window MainWin
		{
			get { return WpfStatics.mMainWin; }
			set
			{
				// Because the current thread and its SynchronizationContext are recorded here,
				// MainWin must be assigned on the UI thread; Post later marshals work through that
				// captured context.
				mDPIScale = 0;
				WpfStatics.mMainWin = value;
				mUIThread = Thread.CurrentThread.ManagedThreadId;
				SyncContext = SynchronizationContext.Current;
			}
		}

		public static int UIThreadID => mUIThread;

		/// <summary>
		/// True when FLUX_SKIP_ANIMATION is set to any value; the variable is read again on every
		/// access.
		/// </summary>
		public static bool SkipAnimation => Environment.GetEnvironmentVariable("FLUX_SKIP_ANIMATION") != null;

		public static void AddRenamedType(string oldName, string newName)
		{
			// A later registration for the same old name replaces the earlier one. FindType
			// consults this map only after every other lookup fails, and it resolves the new name
			// recursively.
			sRenamedTypes[oldName] = newName;
		}

		private static Dictionary<string, string> sRenamedTypes = new Dictionary<string, string>();

		//
		//  IStmLocator

		public static void AddStmLocator(IStmLocator stm)  //add a hook to find data
		{
			// The list is re-sorted ascending by Priority after each add, so every lookup asks
			// lower values first. List.Sort is not stable, so locators with equal Priority have no
			// fixed relative order.
			lock (sStmLocators)
			{
				sStmLocators.Add(stm);
				sStmLocators.Sort((a, b) => a.Priority - b.Priority);
			}
		}

		private static readonly List<IStmLocator> sStmLocators = new List<IStmLocator>();
		private static readonly Dictionary<int, CancellationTokenSource> sBgrdActions = new Dictionary<int, CancellationTokenSource>();
		/// <summary>
		/// FindType's cache; it stores misses as null as well as hits.
		/// </summary>
		private static Dictionary<string, Type> sTypesByName = new Dictionary<string, Type>();
		protected static char[] sDelim = new[] { '.', '[' };

		public static void After(int ms, Action act)
		{
			// Without a main window there is no dispatcher loop, so the action runs at once and
			// synchronously instead of after the delay.
			if (MainWin == null)
			{
				act();
				return;
			}

			// Creates a one-shot DispatcherTimer: the local handler unhooks itself and disables
			// the timer before running the action, so the action fires once on the UI thread.
			var dt = MakeTimer(ms);
			dt.Tick += OnTick;
			dt.IsEnabled = true;

			void OnTick(object sender, EventArgs e)
			{
				dt.Tick -= OnTick;
				dt.IsEnabled = false;
				act();
			}
		}

		public static bool AngleEQ(double a, double b)
		{
			return Geo.NormalizeAngle(a).EQ(Geo.NormalizeAngle(b), 5e-6);
		}

		public static void BgrdExec(Action act) => ThreadPool.QueueUserWorkItem(o => act());

		/// <summary>
		/// Runs action on the thread pool, keyed by taskId. Starting a task with an id that is
		/// still running cancels the earlier token, so the action must watch its token to stop
		/// early. Cancellation exceptions are swallowed; other exceptions are not caught here.
		/// </summary>
		public static async void BgrdExec(int taskId, Action<CancellationToken> action, CancellationTokenSource cts = null)
		{
			lock (sBgrdActions)
			{
				if (sBgrdActions.TryGetValue(taskId, out var ts))
					ts.Cancel();
				cts ??= new CancellationTokenSource();
				sBgrdActions[taskId] = cts;
			}

			try
			{
				await Task.Run(() =>
				{
					action(cts.Token);
				}, cts.Token);
			}
			catch (TaskCanceledException)
			{
			}
			catch (OperationCanceledException)
			{
			}
			finally
			{
				lock (sBgrdActions)
				{
					// A later call with the same id may already have replaced the entry, so the
					// entry is removed only if it still holds this call's source. Example: calls A
					// then B with id 5, where B cancels A; A's finally finds B's source and leaves
					// it in place.
					if (sBgrdActions.ContainsKey(taskId) && sBgrdActions[taskId] == cts)
						sBgrdActions.Remove(taskId);
					cts.Dispose();
				}
			}
		}

		public static void Clamp<T>(ref T input, T min, T max)
			where T : System.IComparable
		{
			// The checks run in order, so if min exceeds max, an input below min ends at max.
			if (input.CompareTo(min) < 0)
				input = min;
			if (input.CompareTo(max) > 0)
				input = max;
		}

		public static T Clone<T>(T obj) where T : class
		{
			if (obj == null)
				return null;
			// Uses the clone function that AuType supplies for the object's runtime type, not for
			// the declared T.
			var auType = AuType.Get(obj.GetType());

			return (T) auType.CloneFunc(obj);
		}

		public static T SafeClone<T>(T obj, params object[] context)
			where T : class
		{
			if (obj == null)
				return null;
			// Makes a deep copy by round trip: the object is serialized with AuWriter and read
			// back with AuReader, and context is passed to Load.
			ByteStm stm = new AuWriter(obj).Save();
			return (T) new AuReader(stm).Load(context);
		}

		public static byte[] SafelyReadAllBytes(string filePath)
		{
			// FileShare.ReadWrite lets this open a file that another process holds open for
			// writing. Convert.ToInt32 throws OverflowException for files over int.MaxValue bytes.
			using var fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			int len = System.Convert.ToInt32(fs.Length);
			byte[] data = new byte[len];

			fs.Read(data, 0, len);

			return data;
		}

		public static unsafe void Copy(byte[] src, void* dest, int n, int cb)
		{
			// Copies cb bytes from src, starting at offset n, into dest. No bounds are checked, so
			// the caller must ensure that n + cb fits in src and that dest has room for cb bytes.
			byte* d = (byte*) dest;

			fixed (byte* s = src)
			{
				for (int i = 0; i < cb; i++)
					d[i] = s[i + n];
			}
		}

		public static bool CCopy<T>(ref ImmutableArray<T> dest, ImmutableArray<T> src, Func<T, T, bool> equals)
		{
			// Assigns only when the contents differ according to equals, and returns true when
			// dest changed.
			if (!EQ(dest, src, equals))
			{
				dest = src;
				return true;
			}
			return false;
		}

		public static bool DeleteFile(string file)
		{
			try
			{
				// A missing file and a failed delete both return false; exceptions are swallowed.
				if (file.IsFile())
				{
					File.Delete(file);
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		public static bool DeleteDirectory(string dir)
		{
			try
			{
				if (Directory.Exists(dir))
				{
					Directory.Delete(dir, true);
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		public static bool DoubleEqual(double a, double b)
		{
			// The difference must be under Epsilon: 1.0000005 equals 1.0, while 1.000002 does not.
			return Math.Abs(a - b) < Epsilon;
		}

		public static void DumpPropChangedHandlers(bool iReset)
		{
			Log.OutL("PropHandlers:");
			// Entries are sorted by file and line, and adjacent entries for the same location are
			// merged with their counts summed. The merged entry keeps the first entry's Target. i
			// steps back after RemoveAt so the next entry is compared with the merged one.
			var dict = sTrackData.OrderBy(a => a.File).ThenBy(a => a.Line).ToList();

			for (int i = 1; i < dict.Count; i++)
			{
				var prev = dict[i - 1];
				var curr = dict[i];
				if (prev.File == curr.File && prev.Line == curr.Line)
				{
					prev.Count += curr.Count;
					dict[i - 1] = prev;
					dict.RemoveAt(i);
					i--;
				}
			}
			dict = dict.OrderByDescending(a => a.Count).ToList();

			foreach (var kv in dict)
			{
				Log.Out("{0}  {1}:{2}  ", kv.Count, kv.File, kv.Line);
				var list = kv.Target.GetInvocationList();
				for (int i = 0; i < list.Length; i++)
				{
					if (i > 0)
						Log.Out("          ");
					var mi = list[i].GetMethodInfo();
					Log.OutL("{0}.{1}", mi.DeclaringType.Name, mi.Name);
				}
			}

			if (iReset)
				sTrackData.Clear();
		}

		public static bool EQ<T>(ImmutableArray<T> one, ImmutableArray<T> two, Func<T, T, bool> equals)
		{
			// Arrays of different length are unequal at once. The != on ImmutableArray compares
			// the underlying array reference, so two views of one array count as equal without
			// calling equals.
			bool result = one.Length == two.Length;

			if (result && one != two)
			{
				for (int i = 0; i < one.Length; i++)
				{
					if (!equals(one[i], two[i]))
					{
						result = false;
						break;
					}
				}
			}

			return result;
		}

		public static IEnumerable<string> EnumFiles(string folder, string extension)
		{
			// As an iterator, this takes the lock on the first MoveNext and holds it until
			// enumeration finishes or is disposed. Results from every locator are concatenated.
			lock (sStmLocators)
			{
				foreach (var stm in sStmLocators)
				{
					foreach (var f in stm.EnumFiles(folder).Where(a => a.EndsWithIC(extension)))
						yield return f;
				}
			}
		}

		public static IList<string> EnumFolders(string folder)
		{
			lock (sStmLocators)
			{
				foreach (var stm in sStmLocators)
				{
					// Unlike EnumFiles, the first locator that returns a non-null list wins, and
					// later locators are not asked.
					var res = stm.EnumFolders(folder);
					if (res != null)
						return res;
				}
			}
			return NoStrings;
		}

		public static bool ExistsRead(string name)
		{
			try
			{
				// IndexOf(':') at most 1 covers no colon, a leading colon, and a drive letter at
				// position 1. Names with a colon further in skip straight to the locators.
				if (name.IndexOf(':') <= 1 && File.Exists(name))
					return true;
			}
			catch
			{
			}
			try
			{
				// Falls back to OpenRead, so names that only a locator can resolve still count as
				// existing; the stream is closed at once.
				if (OpenRead(name) is { } stm)
				{
					stm.Close();
					return true;
				}

				return false;
			}
			catch
			{
				return false;
			}
		}

		public static Action<string> FatalMessage = s => Console.WriteLine(s);

		public static void Fatal(string msg, params object[] data)
		{
			FatalMessage(string.Format(msg, data));
			Environment.Exit(-1);
		}

		/// <summary>
		/// Lookup order is the cache, Type.GetType, every loaded assembly, the keyword map in
		/// reverse, then the renamed-types map. A null result is cached too, so later calls for the
		/// same name return null without searching.
		/// </summary>
		public static Type FindType(string name)
		{
			if (sTypesByName.TryGetValue(name, out var val))
				return val;

			val = Type.GetType(name);

			if (val == null)
			{
				foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
				{
					if ((val = asm.GetType(name)) != null)
						break;
				}
			}

			if (val == null)
			{
				// reverse dictionary search
				foreach (var kvp in NiceTypeNames)
					if (kvp.Value == name)
						return FindType(kvp.Key);
			}

			if (val == null)
			{
				if (sRenamedTypes.TryGetValue(name, out var alt))
					val = FindType(alt);
			}

			sTypesByName[name] = val;
			return val;
		}

		public static bool FloatEqual(float a, float b)
		{
			return Math.Abs(a - b) < Epsilon;
		}

		public static bool GetEnvSwitch(string name)
		{
			// An unset variable reads as empty; only "1" or "true", in any letter case, counts as
			// on.
			var str = (Environment.GetEnvironmentVariable(name) ?? "").ToUpperInvariant();
			return str == "1" || str == "TRUE";
		}

		/// <summary>
		/// Reads a property or field by path. A '.' steps into a member, [digits] indexes an IList,
		/// and any other [key] indexes an IDictionary with the string key. Example "Items[2].Name":
		/// the split at '[' reads Items, end is 7, sub is "2", and the remainder after "]." is
		/// "Name". A missing member, a null step or an out-of-range index yields null.
		/// </summary>
		public static object GetField(object obj, string name)
		{
			int pos = name.IndexOfAny(sDelim);
			if (pos != -1)
			{
				var o = GetField(obj, name.Substring(0, pos));
				if (o == null)
					return null;

				if (name[pos] == '.')
					return GetField(o, name.Substring(pos + 1, name.Length - pos - 1));

				int end = name.IndexOf(']', pos);
				if (end == -1)
					return null;

				string sub = name.Substring(pos + 1, end - pos - 1);
				// An empty bracket pair passes All but fails int.TryParse, so it returns null.
				if (sub.All(a => a.IsDigit()))
				{
					if (!int.TryParse(sub, out var ix))
						return null;
					if (!(o is IList list))
						return null;
					if (ix < 0 || ix >= list.Count)
						return null;
					o = list[ix];
					// end + 2 skips the ']' and the one character after it, which is taken to be
					// the '.' separator.
					string remainder = end + 2 <= name.Length ? name.Substring(end + 2, name.Length - end - 2) : "";
					return remainder.IsBlank() ? o : GetField(o, remainder);
				}
				else
				{
					if (!(o is IDictionary dict))
						return null;
					o = dict[sub];
					string remainder = end + 2 <= name.Length ? name.Substring(end + 2, name.Length - end - 2) : "";
					return remainder.IsBlank() ? o : GetField(o, remainder);
				}
			}

			if (obj == null)
				return null;
			var type = obj.GetType();
			// Passing a Type reads its static members.
			if (obj is Type tt)
				type = tt;
			// Members of any visibility, static or instance, are found, and a property wins over a
			// field of the same name. A getter that throws logs a one-time warning and yields
			// null.
			var pi = type.GetProperty(name, BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
				BindingFlags.Static);
			if (pi != null)
			{
				try
				{
					return pi.GetValue(obj);
				}
				catch (Exception)
				{
					Debug.WarnOnce("No getter for property " + type.Name + "." + pi.Name);
					return null;
				}
			}
			var fi = type.GetField(name, BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
			if (fi == null)
				return null;
			else
				return fi.GetValue(obj);
		}

		public static T GetField<T>(object obj, string name)
		{
			var val = GetField(obj, name);
			// A null value, including a missing member, becomes default(T); a value of an
			// unrelated type throws InvalidCastException.
			return val == null ? default(T) : (T) val;
		}

		public static uint GetFileTS(string file)
		{
			// Packs the UTC last write time into 32 bits: minute in bits 0–5, hour from bit 6, day
			// from bit 11, month from bit 16 and years since 2000 from bit 20. Seconds are
			// dropped, and a missing file returns 0. SetFileTS reverses this layout.
			FileInfo info = new FileInfo(file);
			if (!info.Exists)
				return 0;
			var t = info.LastWriteTimeUtc;
			//divide into categories for packing; significance decreases, and year is uinlikely to keep increasing
			return (uint) (t.Minute + t.Hour * 64 + t.Day * 2048 + t.Month * 65536 + (t.Year - 2000) * 1048576);
		}

		public static Type GetFieldType(Type type, string name)
		{
			// Only '.' paths are followed here, not the [index] form that GetField accepts; a
			// missing intermediate member makes the result null.
			int pos = name.IndexOf('.');
			if (pos != -1)
			{
				var t = GetFieldType(type, name.Substring(0, pos));
				return GetFieldType(t, name.Substring(pos + 1, name.Length - pos - 1));
			}

			if (type == null)
				return null;
			var pi = type.GetProperty(name, BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
				BindingFlags.Static);
			if (pi != null)
				return pi.PropertyType;
			var fi = type.GetField(name, BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
			if (fi != null)
				return fi.FieldType;
			else
				return null;
		}

		private static string sCodeBase = null; //The folder from which program data is read & written
		public static string GetLocalFile(string file)
		{
			string GetLocation(Assembly asm)
			{
				if (asm == null)
					return null;
				return new Uri(asm.Location).LocalPath;
			}

			// The base folder is resolved once from the entry assembly's location, falling back to
			// the executing and then the calling assembly. Path.Combine returns file unchanged
			// when it is rooted, so absolute paths bypass the base folder.
			if (sCodeBase == null)
			{
				string s = Assembly.GetEntryAssembly()?.Location;
				if (s.IsBlank())
				{
					s = GetLocation(Assembly.GetExecutingAssembly());
					if (s.IsBlank())
					{
						s = GetLocation(Assembly.GetCallingAssembly());
					}
				}
				sCodeBase = Path.GetDirectoryName(s);
			}
			return Path.GetFullPath(Path.Combine(sCodeBase, file));
		}

		//in DIU (Device independent units)
		public static Point GetMousePos(Visual relativeTo = null)
		{
			SafeNativeMethods.POINT mouseScreenPos = new SafeNativeMethods.POINT();
			mouseScreenPos.X = mouseScreenPos.Y = 0;

			// GetCursorPos reports screen pixels. Without relativeTo they are divided by DPIScale,
			// e.g. pixel 300 at scale 1.5 gives 200. For MainWin, the window's Left and Top are
			// added after PointFromScreen. If the conversion throws, the raw pixel point is
			// returned.
			SafeNativeMethods.GetCursorPos(ref mouseScreenPos);
			Point p = new Point(mouseScreenPos.X, mouseScreenPos.Y);
			if (relativeTo == null)
				return new Point(p.X / DPIScale, p.Y / DPIScale);

			try
			{
				p = relativeTo.PointFromScreen(p);  //p is in actual pixels
				if (relativeTo == MainWin)
				{
					p.X += MainWin.Left;
					p.Y += MainWin.Top;
				}
				return p;
			}
			catch (Exception)
			{
				return p;
			}
		}

		private static int sBgrdTaskId = 1;
		/// <summary>
		/// Uses post-increment, so ids start at 1.
		/// </summary>
		public static int GetNewBgrdTaskId() => sBgrdTaskId++;

		public static DateTime GetStmTime(string name)
		{
			// Locators are asked first. A plain file gives its local last write time, and anything
			// else gets a fixed early DateTime that compares older than real files.
			lock (sStmLocators)
			{
				foreach (var stm in sStmLocators)
				{
					var ts = stm.GetTime(name);
					if (ts.HasValue)
						return ts.Value;
				}
			}
			if (name.IsFile())
				return new FileInfo(name).LastWriteTime;
			return new DateTime(1900, 1, 1);
		}

		public static void InitB()
		{
			Bound2.Init();
			Bound3.Init();
			Point2.Init();
			// Registering this provider makes legacy code-page encodings available through
			// Encoding.GetEncoding.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		public static T[] MakeArray<T>(T value, int count)
		{
			// A count of 0 gives an empty array; a negative count throws OverflowException.
			T[] arr = new T[count];
			arr.AsSpan().Fill(value);
			return arr;
		}

		private static uint sNextRung;
		public static uint NextRung()
		{
			return ++sNextRung;
		}

		public static Stream OpenRead(string name)
		{
			if (name.IsBlank())
				return null;
			// Locators are tried in Priority order, and the first non-null stream is returned.
			lock (sStmLocators)
			{
				foreach (var stm in sStmLocators)
				{
					if (stm.Open(name, FileAccess.Read) is { } s)
						return s;
				}
			}
			int pos = name.IndexOf(':');
			// A colon anywhere but position 1 marks a prefixed name that only a locator may serve,
			// so the file system is not touched.
			if (pos != -1 && pos != 1)
				return null;

			if (name.IsFile())
				return File.OpenRead(name);
			return null;
		}

		public static Stream OpenWrite(string name)
		{
			lock (sStmLocators)
			{
				foreach (var stm in sStmLocators)
				{
					if (stm.Open(name, FileAccess.Write) is { } s)
						return s;
				}
			}
			int pos = name.IndexOf(':');
			if (pos != -1 && pos != 1)
				return null;

			// FileMode.Create truncates an existing file or creates a new one.
			return File.Open(name, FileMode.Create, FileAccess.Write);
		}

		public static ZipArchive OpenZip(byte[] data)
		{
			// leaveOpen is false, so disposing the archive also disposes the MemoryStream around
			// data.
			return new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read, false);
		}

		public static double ParseD(string s)
		{
			// Commas become periods so both decimal separators parse. A thousands separator fails:
			// "1,234.5" becomes "1.234.5" and throws FormatException.
			return double.Parse(s.Replace(',', '.'), NumberStyles.Float, InvariantFormat);
		}

		public static float ParseF(string s)
		{
			return float.Parse(s.Replace(',', '.'), NumberStyles.Float, InvariantFormat);
		}

		private static readonly List<Action> sPosted = new List<Action>();
		private static Timer sPostTimer;
		/// <summary>
		/// Queues action to run later, one action per turn, in posting order. A delegate that is
		/// already waiting is not queued twice.
		/// </summary>
		public static void Post(Action action)
		{
			if (Testing)
			{
				action();
				return;
			}

			var sc = SyncContext;
			// The timer starts stopped, with due time -1; only Change starts it, and only when no
			// SynchronizationContext was captured.
			if (sPostTimer == null)
				sPostTimer = new Timer(RunNextPosted, null, -1, -1);

			lock (sPosted)
			{
				if (sPosted.Contains(action))
					return;
				// Inserting at the front and taking from the end with RemoveLast makes the list
				// first-in, first-out.
				sPosted.Insert(0, action);
			}

			// With a captured context, each Post schedules one RunNextPosted. With no context but
			// a main window, the dispatcher receives the action itself. With neither, the timer
			// fires after 1 ms.
			if (sc != null)
				sc.Post(RunNextPosted, null);
			else if (MainWin != null)
				MainWin.Dispatcher.BeginInvoke(action);
			else
				sPostTimer.Change(1, -1);

			// execute on the next timer tick - one action at a time
			void RunNextPosted(object obj)
			{
				Action act = null;
				lock (sPosted)
				{
					if (sPosted.Count > 0)
						act = sPosted.RemoveLast();
				}
				// Runs at most one queued action and then reschedules itself; an empty queue stops
				// the timer and ends the chain.
				if (act == null)
				{
					sPostTimer.Change(-1, -1);
					return;
				}
				act();
				if (sc != null)
					sc.Post(RunNextPosted, null);
				else
					sPostTimer.Change(1, -1);
			}
		}

		public static string[] ReadAllLines(string path)
		{
			try
			{
				// If this throws, the fallback reopens the file with FileShare.ReadWrite and reads
				// it line by line; an error in the fallback propagates.
				return File.ReadAllLines(path);
			}
			catch
			{
				string s;
				var list = new List<string>();
				using StreamReader tr = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
				while ((s = tr.ReadLine()) != null)
					list.Add(s);
				return list.ToArray();
			}
		}

		public static void RemoveStmLocator(IEnumerable<IStmLocator> stms)
		{
			lock (sStmLocators)
			{
				foreach (var stm in stms)
					sStmLocators.Remove(stm);
			}
		}

		public static void RemoveStmLocators(string prefix)
		{
			lock (sStmLocators)
			{
				// Removes every locator whose Prefix starts with prefix.
				sStmLocators.RemoveIf(a => a.Prefix.StartsWith(prefix));
			}
		}

		public static bool RunDialog(Window dlg)
		{
			// The previous flag is restored rather than cleared, so a dialog opened from another
			// dialog leaves IsModalDlgOpen true when it closes. The pop runs even if ShowDialog
			// throws. A null DialogResult counts as false.
			var oldOpen = IsModalDlgOpen;
			try
			{
				ModalDlgs.Push(dlg);
				dlg.ShowInTaskbar = false;
				IsModalDlgOpen = true;
				dlg.ShowDialog();
			}
			finally
			{
				IsModalDlgOpen = oldOpen;
				ModalDlgs.Pop();
			}
			return dlg.DialogResult.GetValueOrDefault();
		}

		public static void SetFileTS(string file, uint ts)
		{
			FileInfo info = new FileInfo(file);
			if (info.Exists)
			{
				// Reverses GetFileTS, e.g. hour 4 and minute 5 pack to 4*64+5 = 261; then 261 % 64
				// = 5 and (261 / 64) % 32 = 4. Seconds become 0.
				int iTS = (int) ts;
				int year = iTS / 65536 / 16;
				int month = (iTS / 65536) % 16;
				int day = (iTS / 2048) % 32;
				int hour = (iTS / 64) % 32;
				int minute = iTS % 64;

				info.LastWriteTimeUtc = new DateTime(year + 2000, month, day, hour, minute, 0);
			}
		}

		public static DispatcherTimer MakeTimer(int ms, bool enabled = false)
		{
			// A DispatcherTimer binds to the dispatcher of the thread that creates it, so call
			// this on the UI thread.
			return new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms), IsEnabled = enabled };
		}

		public static void UIPost(Action action)
		{
			// With a main window, the action is queued asynchronously on its dispatcher; without
			// one, it runs synchronously on the calling thread.
			if (MainWin != null)
				MainWin.Dispatcher.BeginInvoke(action);
			else
				action();
		}

		private static readonly List<Action> sUIPosted = new List<Action>();
		public static void UIPostOnce(Action action)
		{
			if (MainWin == null)
			{
				action();
				return;
			}
			// Repeated requests for a pending delegate are ignored, so they collapse into one
			// call. Handler removes the action before running it, so a request made during the
			// action is queued again.
			lock (sUIPosted)
			{
				if (sUIPosted.Contains(action))
					return;
				sUIPosted.Add(action);
			}

			MainWin.Dispatcher.BeginInvoke(new Action<Action>(Handler), action);

			void Handler(Action act)
			{
				bool rem = false;
				lock (sUIPosted)
				{
					rem = sUIPosted.Remove(act);
				}
				if (rem)
					act();
			}
		}

		private static Action sNothing = delegate () { };
		public static void PumpMessages()
		{
			if (MainWin != null)
				MainWin.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, sNothing);
		}

		public static void PWatch(ref PropChangedHandler handler, PropChangedHandler target, string file, int line)
		{
			handler += target;
			// When the PTrack flag is on, subscriptions are counted per target and caller-supplied
			// file and line, for DumpPropChangedHandlers.
			if (Debug.GetBool(EDbg.PTrack))
			{
				//keep a count of duplicates
				for (int i = sTrackData.Count - 1; i >= 0; i--)
				{
					var data = sTrackData[i];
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

		private struct PTrackData
		{
			public PropChangedHandler Target;
			public int Count;
			public string File; public int Line;
		}

		private static List<PTrackData> sTrackData = new List<PTrackData>();

		public static void PUnwatch(ref PropChangedHandler handler, PropChangedHandler target)
		{
			handler -= target;
			// Decrements the newest record for target whatever its file and line, and drops the
			// record at zero.
			if (Debug.GetBool(EDbg.PTrack))
			{
				for (int i = sTrackData.Count - 1; i >= 0; i--)
				{
					var data = sTrackData[i];
					if (data.Target == target)
					{
						if (--data.Count == 0)
							sTrackData.RemoveAt(i);
						else
							sTrackData[i] = data;
						break;
					}
				}
			}
		}

		public static bool SelectionContains(Type type)
		{
			// Matches exact runtime types only, not subclasses. It is true when the selection
			// itself has the type, or is a non-empty IList whose every element has it. A null
			// element makes it false.
			var cs = BHub.Selection;
			if (cs == null)
				return false;
			if (cs.GetType() == type)
				return true;
			if (cs is not IList list || list.Count == 0)
				return false;

			for (int i = 0; i < list.Count; i++)
			{
				var o = list[i];
				if (o == null || o.GetType() != type)
					return false;
			}
			return true;
		}

		public static void Set<T>(ref T variable, T value, Action action)
		{
			// object.Equals treats two nulls as equal and boxes value types. action runs only on a
			// change and may be null.
			if (!(Equals(variable, value)))
			{
				variable = value;
				action?.Invoke();
			}
		}

		public static void Set(ref double variable, double value, Action action)
		{
			// Compares with the EQ extension, so a difference within its tolerance keeps the old
			// value and skips action. Here action must not be null.
			if (!(variable.EQ(value)))
			{
				variable = value;
				action();
			}
		}

		public static void Set(ref float variable, float value, Action action)
		{
			if (!(variable.EQ(value)))
			{
				variable = value;
				action();
			}
		}

		public static bool Set<T>(ref T variable, T value)
		{
			if (!(Equals(variable, value)))
			{
				variable = value;
				return true;
			}
			return false;
		}

		public static bool Set(ref double variable, double value)
		{
			if (!(variable.EQ(value)))
			{
				variable = value;
				return true;
			}
			return false;
		}

		public static bool SetField(object obj, string name, object value)
		{
			if (obj == null)
				return false;
			// Only '.' paths are supported, and each step before the last is read with GetField.
			int pos = name.IndexOf('.');
			if (pos != -1)
			{
				var o = GetField(obj, name.Substring(0, pos));
				if (o != null)
					return SetField(o, name.Substring(pos + 1, name.Length - pos - 1), value);
				else
					return false;
			}
			var type = obj.GetType();
			if (obj is Type tt)
				type = tt;
			// value is converted to the member type by Converter.Convert. A failed conversion or
			// setter is swallowed and returns false, as does a missing member.
			try
			{
				var pi = type.GetProperty(name, BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
					BindingFlags.Static);
				if (pi != null)
				{
					pi.SetValue(obj, Converter.Convert(value, pi.PropertyType));
					return true;
				}
				var fi = type.GetField(name, BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
					BindingFlags.Static);
				if (fi != null)
				{
					fi.SetValue(obj, Converter.Convert(value, fi.FieldType));
					return true;
				}
			}
			catch (Exception)
			{
			}
			return false;
		}

		public static void Sort<T>(ref T a, ref T b)
			where T : System.IComparable
		{
			// Swaps only when a is greater, so a ≤ b afterward.
			if (a.CompareTo(b) > 0)
			{
				T hold = a;
				a = b;
				b = hold;
			}
		}

		public static void Sort(ref double a, ref double b)
		{
			// With NaN, a > b is false, so no swap happens.
			if (a > b)
			{
				double hold = a;
				a = b;
				b = hold;
			}
		}

		private static Stack<Stopwatch> sStack = new Stack<Stopwatch>();
		public static void StartTiming()
		{
			// Timing is active only for DeveloperMC; otherwise StopTiming finds an empty stack and
			// logs nothing.
			if (DeveloperMC)
				sStack.Push(Stopwatch.StartNew());
		}

		public static void StopTiming(string fmt, params object[] args)
		{
			if (sStack.Count > 0)
			{
				string name = string.Format(fmt, args);
				var sw = sStack.Pop();
				sw.Stop();
				// Each line is prefixed with one dot per timer still open, so a stop nested inside
				// one outer timer prints one dot.
				Log.OutL("{2}{0}: {1} ms", name, sw.Elapsed.TotalMilliseconds.ToString("F2"), new string('.', sStack.Count));
			}
		}

		public static void Swap<T>(ref T a, ref T b)
		{
			T hold = a;
			a = b;
			b = hold;
		}

		public static unsafe byte[] ToByteArray(void* src, int cb)
		{
			var s = (byte*) src;
			byte[] dest = new byte[cb];

			fixed (byte* d = dest)
			{
				for (int i = 0; i < cb; i++)
					d[i] = s[i];
			}
			return dest;
		}

		public static bool TryParse(string s, out double f)
		{
			// A null string returns false with 0 instead of throwing; commas become periods as in
			// ParseD.
			if (s == null)
			{
				f = 0;
				return false;
			}
			return double.TryParse(s.Replace(',', '.'), NumberStyles.Float, InvariantFormat, out f);
		}

		public static bool TryParse(string s, out float f)
		{
			if (s == null)
			{
				f = 0;
				return false;
			}
			return float.TryParse(s.Replace(',', '.'), NumberStyles.Float, InvariantFormat, out f);
		}

		public static bool UpdateDirTS(string directory, ref DateTime timeStamp)
		{
			DirectoryInfo info = new DirectoryInfo(directory);
			// UTC last write times are compared exactly. A missing directory leaves timeStamp
			// untouched and returns false.
			if (info.Exists && info.LastWriteTimeUtc != timeStamp)
			{
				timeStamp = info.LastWriteTimeUtc;
				return true;
			}
			return false;
		}

		public static void WarnOnce(string msg, params object[] a)
		{
		}

		public static string GetTempFileName()
		{
			string path = Path.GetTempPath();

			// Path.GetRandomFileName only builds a name; unlike Path.GetTempFileName, no file is
			// created.
			return Path.Combine(path, Path.GetRandomFileName());
		}
	}
}
