/*
 * Holds process-wide static state and helpers for the application. It derives the app identity
 * from AppName and detects developer and demo modes from environment variables and install files.
 * It also builds the paths that other code reads: the INI file, database, logs, updater and test
 * data. Most path properties compute once and cache in a static field, and several of them read
 * the shared Ini instance, each switching its current section. The rest are utilities:
 * change-detecting Set overloads, comma-tolerant number parsing, process launching with captured
 * output, and developer-only console output that opens a console on demand and colours text.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace Dradetor;

/// <summary>
/// Lets any code element be tagged with an EFeature value, which is exposed through the Feature
/// property.
/// </summary>
[AttributeUsage(AttributeTargets.All)]

public class FeatureAttribute(
    EFeature feature
) : Attribute {
    public EFeature Feature { get; set; } = feature;
}

/// <summary>
/// Lets any code element be tagged with an EPermit value, which is exposed through the Permit
/// property.
/// </summary>
[AttributeUsage(AttributeTargets.All)]

public class PermissionAttribute(
    EPermit permit
) : Attribute {
    public EPermit Permit { get; set; } = permit;
}

public class DradetorEnvironment {
    private static string? mAppName = "Dradetor";
    public static readonly string SchemaVersion = "131.1";
    /// <summary>
    /// A null value here and in mDemo means "not computed yet", so the first read of the matching
    /// property does the work and later reads reuse the stored result.
    /// </summary>
    private static bool? mDeveloperMC = null;
    private static bool? mDemo = null;
    private static readonly Random sRand = new Random((Int32)DateTime.Now.ToFileTime());
    /// <summary>
    /// This is a number of seconds that is added to every TSNow value, and it is set through
    /// SetCorrection.
    /// </summary>
    private static Int32 sCorrection = 0;
    /// <summary>
    /// This is the origin for TSNow, so timestamps are counted in seconds from this moment.
    /// </summary>
    internal static DateTime Epoch = new DateTime(2016, 1, 1, 0, 0, 0);
    public static int TestId;
    public static int AgentID = 0;

    /// <summary>
    /// Runs once, before the first access to any static member of this class.
    /// </summary>
    static DradetorEnvironment() {
        ResBinder.Bind(typeof(DradetorEnvironment));
    }

    /// <summary>
    /// A call to this empty method is enough to make the static constructor run, so resources get
    /// bound before any other member is used.
    /// </summary>
    public static void Init() {               //  dummy asm wants that -- do not remove
    }

    public static string? AppName {
        get => mAppName;
        // AppID is reset to None first, so a name that matches no case also clears the previous
        // ID. For example, "PEngine2" matches no case but still maps to Engine through the prefix
        // test in the default branch, and both "FenmeFen.Addin" and "API" map to API.
        set {
            mAppName = value;
            AppID = EApp.None;
            switch (value) {
                case "Dradetor":
                    AppID = EApp.Fennoza;
                    break;
                case "PEngine":
                    AppID = EApp.Engine;
                    break;
                case "PMonitor":
                    AppID = EApp.Monitor;
                    break;
                case "PServer":
                    AppID = EApp.Server;
                    break;
                case "FXPlugin":
                    AppID = EApp.Flux;
                    break;
                case "MCAMPlugin":
                    AppID = EApp.MetaCAM;
                    break;
                case "SyncStation":
                    AppID = EApp.Sync;
                    break;
                case "FenmeFen.Addin":
                case "API":
                    AppID = EApp.API;
                    break;
                default:
                    if (mAppName!.StartsWith("PEngine")) {
                        AppID = EApp.Engine;
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// The initial mAppName is set by a field initializer and does not go through the setter, so
    /// AppID keeps its default value until AppName is assigned.
    /// </summary>
    public static EApp AppID { get; private set; }

    public static bool DeveloperMC {
        get {
            // This is read once per process, and only the exact string "1" turns it on, so "true"
            // does not count here, unlike in GetEnvSwitch.
            if (!mDeveloperMC.HasValue) {
                mDeveloperMC = false;
                mDeveloperMC = Environment.GetEnvironmentVariable("PRAXDEVELOPER") == "1";
            }

            return mDeveloperMC.Value;
        }
    }

    public static bool? IsDemo {
        get {
            // In developer mode the result is null and is not cached, so the demo files are never
            // read.
            if (DeveloperMC) {
                return null;
            }

            if (mDemo.HasValue) {
                return mDemo;
            }

            // This reads the flavor file next to the assembly. If that throws, the fallback tests
            // the install directory path itself with ContainsIC. If the fallback also throws,
            // mDemo stays null and the whole check runs again on the next read.
            try {
                mDemo = File.ReadAllText(GetLocalFile("Flux.flavor")).ContainsIC("Fennoza=Demo");
            } catch {
                try {
                    mDemo = GetLocalFile("").ContainsIC("Demo");
                } catch {
                    // ignored
                }
            }

            return mDemo;
        }
    }

    /// <summary>
    /// Example: 90 seconds after Epoch with sCorrection at 10, this returns 100. The fraction is
    /// truncated by the Int32 cast.
    /// </summary>
    public static Int32 TSNow => (Int32)((DateTime.UtcNow - Epoch).TotalSeconds + sCorrection);

    public static Int32 Random() {
        return sRand.Next();
    }

    /// <summary>
    /// Returns a value from 0 to max - 1, and every Random overload draws from the same sRand
    /// instance.
    /// </summary>
    public static Int32 Random(Int32 max) {
        return sRand.Next(max);
    }

    /// <summary>
    /// The min bound is inclusive and the max bound is exclusive, so (1, 4) returns 1, 2 or 3.
    /// </summary>
    public static Int32 Random(Int32 min, Int32 max) {
        return sRand.Next(min, max);
    }
    /// <summary>
    /// Assigns the value and runs the action only when object.Equals reports a difference, so two
    /// nulls count as equal and the action may be null.
    /// </summary>
    public static void Set<T>(ref T variable, T value, Action? action) {
        if (!Equals(variable, value)) {
            variable = value;
            action?.Invoke();
        }
    }

    /// <summary>
    /// The double and float overloads use their own EQ comparison instead of Equals to decide
    /// whether a change happened, and they invoke the action without a null check.
    /// </summary>
    public static void Set(ref double variable, double value, Action action) {
        if (!DoubleExtensions.EQ(variable, value)) {
            variable = value;
            action.Invoke();
        }
    }

    public static void Set(ref float variable, float value, Action action) {
        if (!FloatExtensions.EQ(variable, value)) {
            variable = value;
            action.Invoke();
        }
    }

    /// <summary>
    /// Returns true only when the value changed and was stored, so the caller can react to the
    /// change itself.
    /// </summary>
    public static bool Set<T>(ref T variable, T value) {
        if (!Equals(variable, value)) {
            variable = value;
            return true;
        }

        return false;
    }

    public static bool Set(ref double variable, double value) {
        if (!DoubleExtensions.EQ(variable, value)) {
            variable = value;
            return true;
        }

        return false;
    }
    /// <summary>
    /// Shifts every later TSNow value by sec seconds.
    /// </summary>
    public static void SetCorrection(int sec) {                      // for Demo only
        sCorrection = sec;
    }

    /// <summary>
    /// Built on first use from IniPath as it is at that moment, with "Database" as its starting
    /// section. Changing Testing or the demo state afterwards does not move it to another file.
    /// </summary>
    public static INI Ini => sIni ?? (sIni = new INI(IniPath, "Database"));

    private static INI? sIni;

    public static string IniPath {
        get {
            // Testing takes precedence over developer mode. Otherwise a developer uses the INI
            // file beside the assembly, and all other runs use a file under the common application
            // data folder.
            if (Testing) {
                return Path.Combine(@"P:\\TData", "Dradetor.ini");
            }

            string ini = GetLocalFile("Dradetor.ini");
            if (DeveloperMC) {
                return ini;
            }

            // An unknown demo state (null) is treated as a non-demo install.
            ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                (IsDemo ?? false)
                ? "MMDemo\\Fennoza\\Dradetor.ini"
                : "Lanmetec\\Fennoza\\Dradetor.ini");

            return ini;
        }
    }

    #region Number Conversions

    /// <summary>
    /// A NumberFormatInfo built with its default constructor is culture-independent, so parsing
    /// with it always expects '.' as the decimal separator, whatever the user's locale is.
    /// </summary>
    public static NumberFormatInfo InvariantFormat => sInvariantFormat ?? (sInvariantFormat = new NumberFormatInfo());
    public static CultureInfo InvariantCulture => sInvariantCulture ?? (sInvariantCulture = CultureInfo.InvariantCulture);
    private static NumberFormatInfo? sInvariantFormat;
    private static CultureInfo? sInvariantCulture;

    #endregion Number Conversions

    /// <summary>
    /// This leaves the shared Ini on the "Service" section. Host is read from that same section,
    /// and only when AutoStart is greater than 0, because the &amp;&amp; short-circuits.
    /// </summary>
    public static bool IsServerSystem() {
        return Ini
            .SetSection("Service")
            .GetN("AutoStart") > 0
             && IsServerSystem(Ini.GetS("Host")!);
    }
    /// <summary>
    /// Checks the current Windows identity against the built-in Administrators role. Under UAC, a
    /// process that is not elevated gets false even for an admin account.
    /// </summary>
    public static bool IsInWindowsAdminRole() {
        var principal = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent());
        return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }


    static string TmpDir => Path.Combine(Path.GetTempPath(), "Fennoza");

    /// <summary>
    /// With no name given, the folder is named after the current tick count in hex, so 255 ticks
    /// would give "FF". The directory is created only when ensure is true, so the returned path may
    /// not exist yet.
    /// </summary>
    public static string GetTmpDir(string? name = null, bool ensure = false) {
        if (string.IsNullOrEmpty(name)) {
            name = DateTime.Now.Ticks.ToString("X");
        }

        string dir = Path.Combine(TmpDir, name);
        if (ensure) {
            Directory.CreateDirectory(dir);
        }
        return dir;
    }

    public static bool IsServerSystem(string host) {
        return Dradetor.Network.IsLocalComputer(host);
    }
    static string? mBuild;

    /// <summary>
    /// A value that GetInstalledApps stored in mBuild wins. Otherwise the build is taken from the
    /// assembly version, with the revision padded to two digits: Build 5 and Revision 3 give "5.
    /// 3", which becomes "5.03".
    /// </summary>
    public static string FennozaBuild {
        get {
            if (mBuild != null) {
                return mBuild;
            }

            var version = typeof(DradetorEnvironment).Assembly.GetName().Version!;
            return $"{version.Build}.{version.Revision,2}".Replace(' ', '0');
        }
    }
    static string? mDBRoot;
    static string? mDBPath;

    /// <summary>
    /// This is the parent folder of DBLocation, so C:\DradetorData\DB gives C:\DradetorData. It is
    /// computed once.
    /// </summary>
    public static string? DBRoot => mDBRoot ?? (mDBRoot = Path.GetDirectoryName(DBLocation));

    public static string DBLocation {
        get {
            if (mDBPath != null) {
                return mDBPath;
            }

            // Any ':' characters at the end of the configured value are trimmed off. The result is
            // cached, so later edits to the INI file are not seen. This also leaves the shared Ini
            // on the "DataBase" section.
            mDBPath = Ini["DataBase"].GetS("DataDir", @"C:\DradetorData\DB")!.TrimEnd(Path.VolumeSeparatorChar);
            return mDBPath;
        }
    }

    static string? mLogDir;

    public static string LogDir {
        get {
            if (mLogDir != null) {
                return mLogDir;
            }

            // "Local" is appended to the folder name itself rather than added as a subfolder. For
            // example, C:\DradetorData\DB gives C:\DradetorData\DBLocal\applog. If creation fails, the
            // path is still returned and cached.
            string dir = Path.Combine(DBLocation + "Local", "applog");
            try {
                Directory.CreateDirectory(dir);
            } catch {
                // ignored
            }

            return mLogDir = dir;
        }
    }

    /// <summary>
    /// Turning this on points IniPath at the test data INI file. It must be set before Ini is first
    /// used.
    /// </summary>
    public static bool Testing { get; set; }
    static string? sUpdateApp;

    public static string UpdateApp {
        get {
            if (sUpdateApp != null) {
                return sUpdateApp;
            }

            // These variables are set on the first read only, and they are then inherited by child
            // processes such as the updater that GetInstalledApps starts. Reading the Location key
            // also switches the shared Ini to the "MetaCAM" section.
            Environment.SetEnvironmentVariable("FennozaLocation", GetLocalFile(""), EnvironmentVariableTarget.Process);
            string loc = Ini["MetaCAM"].GetS("Location")!;
            if (!loc.IsBlank()) {
                Environment.SetEnvironmentVariable("MCAMLocation", loc, EnvironmentVariableTarget.Process);
            }

            sUpdateApp = GetLocalFile("PUpdate.exe");
            return sUpdateApp;
        }
    }

    /// <summary>
    /// A rooted path is returned as it is. A relative path is resolved against the current
    /// directory if that gives an existing directory; otherwise it is placed under the C: drive
    /// root. For example, "data" becomes C:\data when that folder is missing from the current
    /// directory.
    /// </summary>
    public static string EnsureDirRooted(string path) {
        char sc = Path.DirectorySeparatorChar;

        var root = path;
        if (Path.IsPathRooted(root)) {
            return root;
        }

        root = Path.GetFullPath(root);
        if (root.IsDir()) {
            return root;
        }

        root = Path.Combine("C:" + sc, path);
        root = Path.GetFullPath(root);

        return root;
    }

    public static void EditTextFile(string txtfile, bool waitforexit = true) {
        // The path is quoted so that names with spaces reach the editor as one argument. By
        // default the caller is blocked until the editor closes.
        var proc = Process.Start("notepad.exe", "\"" + txtfile + "\"");
        proc!.Activate();
        if (waitforexit) {
            proc.WaitForExit();
        }
    }

    public static string GetEtc(string name) {
        // Developer runs read these files from a fixed development folder instead of the "Etc"
        // folder beside the assembly.
        return Path.Combine(DeveloperMC ? @"P:\Etc\Ship\Data\Files" : GetLocalFile("Etc"), name);
    }

    static string? sManifest;

    /// <summary>
    /// Cached until reset is passed. Running the updater is slow and blocks until it exits. A
    /// "Fennoza=" line in its output overrides FennozaBuild; for example "Fennoza=131.05" makes
    /// FennozaBuild return "131.05".
    /// </summary>
    public static string GetInstalledApps(bool reset = false) {
        if (reset) {
            sManifest = null;
        }

        if (sManifest != null) {
            return sManifest;
        }

        // The exit code is discarded. Standard error lines are mixed into a as well, and the first
        // line starting with "Fennoza=" (in any case) is the one that sets mBuild.
        string[] a = RunHiddenCommandLineApp(UpdateApp, "-ListPackages -Silent", out _ /*for good measure*/);
        const string ss = "Fennoza=";
        for (int i = 0; i < a.Length; ++i) {
            if (a[i].StartsWith(ss, StringComparison.OrdinalIgnoreCase)) {
                mBuild = a[i].Substring(ss.Length);
                break;
            }
        }

        // The whole output is kept joined by ToCSV, and that joined string is the cached manifest.
        sManifest = a.ToCSV();
        return sManifest;
    }

    static string? sCodeBase;

    /// <summary>
    /// The base folder is fixed on the first call and reused after that. The executing assembly is
    /// tried first, then the calling assembly, then the entry assembly. Passing "" returns the base
    /// folder itself.
    /// </summary>
    public static string GetLocalFile(string file) {
        static string? GetLocation(Assembly? asm) {
            if (asm == null || string.IsNullOrEmpty(asm.Location)) {
                return null;
            }

            // Going through Uri.LocalPath turns the assembly location into a plain local file
            // path.
            var uri = new Uri(asm.Location);
            return uri.LocalPath;
        }

        // .NET Core Version - BV-780
        if (sCodeBase == null) {
            var location = GetLocation(Assembly.GetExecutingAssembly());
            if (location.IsBlank()) {
                location = GetLocation(Assembly.GetCallingAssembly());
                if (location.IsBlank()) {
                    location = GetLocation(Assembly.GetEntryAssembly());
                }
            }

            sCodeBase = Path.GetDirectoryName(location)!;
        }

        return Path.GetFullPath(Path.Combine(sCodeBase, file));
    }

    public static bool GetEnvSwitch(string name) {
        // An unset variable counts as empty. "1" and "true" in any case turn the switch on, so
        // "True" is on while "yes" is off.
        var s = (Environment.GetEnvironmentVariable(name) ?? "").ToUpperInvariant();

        return s == "1" ||
             s == "TRUE";
    }

    /// <summary>
    /// Returns null when no matching process is found, true when at least one process was killed,
    /// and false when every match was this process or failed to die. The current process is always
    /// skipped.
    /// </summary>
    public static bool? KillProc(string? process) {
        // GetProcessesByName expects a name without the .exe extension, so the extension is
        // stripped first.
        if (process.EndsWithIC(".exe")) {
            process = process.GetPathWOExtn();
        }

        var procs = Process.GetProcessesByName(process);

        if (procs.IsBlank()) {
            return null;
        }

        Process self = Process.GetCurrentProcess();

        bool iOK = false;
        procs.ForEach(p => {
            if (p.Id != self.Id) {
                try {
                    p.Kill();
                    iOK = true;
                } catch {
                    // ignored
                }
            }
        });

        return iOK;
    }

    public static double ParseD(string s) {
        // Commas become dots before parsing, so "1,5" gives 1.5. A comma is always read as the
        // decimal point, so "1,000" gives 1. Input that cannot be parsed throws.
        return double.Parse(s.Replace(',', '.'), NumberStyles.Float, InvariantFormat);
    }

    public static float ParseF(string s) {
        return float.Parse(s.Replace(',', '.'), NumberStyles.Float, InvariantFormat);
    }

    /// <summary>
    /// On failure val stays at default(T). Double, Single and Decimal accept a comma as the decimal
    /// point, while the other numeric types, DateTime and Boolean use the standard TryParse
    /// overloads.
    /// </summary>
    public static bool TryParse<T>(string s, out T val) {
        val = default!;
        if (s.IsBlank()) {
            return false;
        }

        // The parsed value is held boxed in v so that each branch can store its own type, and it
        // is cast back to T only once parsing has succeeded.
        object v = val!;
        bool ok = false;


        switch (DataLib.GetTypeCode(typeof(T))) {
            case TypeCode.Boolean:
                ok = bool.TryParse(s, out bool vb);
                if (ok) {
                    v = vb;
                }

                break;
            case TypeCode.Byte:
                ok = byte.TryParse(s, out byte vy);
                if (ok) {
                    v = vy;
                }

                break;
            case TypeCode.Char:
                ok = char.TryParse(s, out char vc);
                if (ok) {
                    v = vc;
                }

                break;
            case TypeCode.DateTime:
                ok = DateTime.TryParse(s, out var vt);
                if (ok) {
                    v = vt;
                }

                break;
            case TypeCode.Decimal:
                ok = decimal.TryParse(s.Replace(',', '.'), NumberStyles.Float, InvariantFormat, out decimal vm);
                if (ok) {
                    v = vm;
                }

                break;
            case TypeCode.Double:
                ok = TryParse(s, out double vd);
                if (ok) {
                    v = vd;
                }

                break;
            case TypeCode.Int16:
                ok = short.TryParse(s, out short vo);
                if (ok) {
                    v = vo;
                }

                break;
            case TypeCode.Int32:
                ok = int.TryParse(s, out int vi);
                if (ok) {
                    v = vi;
                }

                break;
            case TypeCode.Int64:
                ok = long.TryParse(s, out long ve);
                if (ok) {
                    v = ve;
                }

                break;
            case TypeCode.SByte:
                ok = sbyte.TryParse(s, out sbyte vk);
                if (ok) {
                    v = vk;
                }

                break;
            case TypeCode.Single:
                ok = TryParse(s, out float vf);
                if (ok) {
                    v = vf;
                }

                break;
            case TypeCode.String:
                v = s;
                ok = true;
                break;
            case TypeCode.UInt16:
                ok = ushort.TryParse(s, out ushort vh);
                if (ok) {
                    v = vh;
                }

                break;
            case TypeCode.UInt32:
                ok = uint.TryParse(s, out uint vu);
                if (ok) {
                    v = vu;
                }

                break;
            case TypeCode.UInt64:
                ok = ulong.TryParse(s, out ulong vq);
                if (ok) {
                    v = vq;
                }

                break;
            default:
                // Guid has no TypeCode of its own, so it is checked by type here. Any other type
                // goes through Convert.ChangeType, and any exception from that call counts as a
                // failure.
                if (typeof(T) == typeof(Guid)) {
                    ok = Guid.TryParse(s, out Guid g);
                    if (ok) {
                        v = g;
                    }
                } else {
                    try {
                        v = Convert.ChangeType(s, typeof(T));
                        ok = true;
                    } catch {
                        ok = false;
                    }
                }
                break;
        }

        if (ok) {
            val = (T)v;
            return true;
        }

        return false;
    }


    /// <summary>
    /// Null gives 0 and false, and so does an empty string, because double.TryParse rejects it.
    /// </summary>
    public static bool TryParse(string? s, out double f) {
        if (s == null) {
            f = 0;
            return false;
        }

        return double.TryParse(s.Replace(',', '.'), NumberStyles.Float, InvariantFormat, out f);
    }

    public static bool TryParse(string? s, out float f) {
        if (s == null) {
            f = 0;
            return false;
        }

        return float.TryParse(s.Replace(',', '.'), NumberStyles.Float, InvariantFormat, out f);
    }

    /// <summary>
    /// Because the string is split on commas first, the elements must use '.' as the decimal point:
    /// "1.5, 2" gives [1.5, 2]. If any element fails to parse, f stays null and the result is
    /// false.
    /// </summary>
    public static bool TryParse(string? s, out float[]? f) {
        f = null;
        if (s.IsBlank()) {
            return false;
        }

        try {
            f = s!.Split(',').Select(x => x.Trim()).Select(x => ParseF(x)).ToArray();
            return true;
        } catch {
            // ignored
        }

        return false;
    }

    /// <summary>
    /// Each element is parsed with Int32.Parse and then converted to Id. One bad element fails the
    /// whole list and leaves ids null.
    /// </summary>
    public static bool TryParse(string? s, out Id[]? ids) {
        ids = null;
        if (s.IsBlank()) {
            return false;
        }

        try {
            ids = s!.Split(',').Select(x => x.Trim()).Select(x => (Id)Int32.Parse(x)).ToArray();
            return true;
        } catch {
            // ignored
        }

        return false;
    }

    /// <summary>
    /// Afterwards a is never greater than b: passing a=5 and b=2 leaves a=2 and b=5.
    /// </summary>
    public static void Sort<T>(ref T a, ref T b) where T : IComparable {
        if (a.CompareTo(b) > 0) {
            T x = a;
            T y = b;
            b = x;
            a = y;
        }
    }

    public static void Sort(ref double a, ref double b) {
        // Any comparison with NaN is false, so a pair that contains NaN is left as it is.
        if (a > b) {
            double x = a;
            double y = b;
            b = x;
            a = y;
        }
    }

    public static void Swap<T>(ref T a, ref T b) {
        T x = a;
        T y = b;
        b = x;
        a = y;
    }

    public static int RunAsAdmin(string exe, string args, bool show = false) {
        // UseShellExecute together with the "runas" verb asks Windows for elevation. The call
        // blocks until the elevated process exits and then returns its exit code.
        var psi = new ProcessStartInfo {
            UseShellExecute = true,
            RedirectStandardOutput = false,
            FileName = exe,
            Arguments = args,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            Verb = "runas",
        };
        if (show) {
            psi.CreateNoWindow = false;
            psi.WindowStyle = ProcessWindowStyle.Normal;
        }

        var proc = Process.Start(psi)!;
        proc.WaitForExit();
        return proc.ExitCode;
    }

    static string TestBase {
        get {
            if (mTestBase == null) {
                mTestBase = Environment.GetEnvironmentVariable("PRAXTESTDATA");
                // PRAXTESTDATA overrides the default folder. An exception is thrown when the
                // chosen folder does not exist.
                if (mTestBase.IsBlank()) {
                    mTestBase = @"P:\TData";
                }

                if (!mTestBase!.IsDir()) {
                    throw new PXDebugError("PRAXTESTDATA environment variable not set");
                }
            }

            return mTestBase!;
        }
    }
    static string? mTestBase;

    public static string TestFile(string name) {
        if (Path.IsPathRooted(name)) {
            return name;
        }

        // Forward slashes are turned into backslashes, so "a/b.txt" becomes <TestBase>\a\b.txt.
        // Rooted names are returned unchanged.
        return Path.Combine(TestBase, name.Replace('/', '\\'));
    }

    #region Memory

    /// <summary>
    /// Copies cb bytes from src into a new array, so the caller must make sure src points to at
    /// least cb readable bytes. When cb is 0 the result is an empty array.
    /// </summary>
    public static unsafe byte[] ToByteArray(void* src, int cb) {
        byte* p = (byte*)src;
        byte[] bytes = new byte[cb];
        fixed (byte* b = bytes) {
            for (Int32 i = 0; i < cb; i++) {
                b[i] = p[i];
            }
        }

        return bytes;
    }
    #endregion Memory
    #region Debug

    /// <summary>
    /// Holds one running stopwatch per open StartTiming call, so timed sections can nest.
    /// </summary>
    private static readonly Stack<Stopwatch> sStack = new Stack<Stopwatch>();

    public static void StartTiming() {
        if (DeveloperMC) {
            // Outside developer mode nothing is pushed, so the matching StopTiming call finds the
            // stack empty and prints nothing.
            sStack.Push(Stopwatch.StartNew());
        }
    }

    public static void StopTiming(string fmt, params object[] args) {
        if (sStack.Count > 0) {
            string message = string.Format(fmt, args);
            var sw = sStack.Pop();
            sw.Stop();
            // The line starts with one dot per timer that is still open, so an inner section
            // closed inside one outer section prints ".msg: 1.23 ms".
            Out(EOut.Chatter, "{2}{0}: {1} ms", message, sw.Elapsed.TotalMilliseconds.ToString("F2"), new string('.', sStack.Count));
        }
    }

    public static void WarnOnce(string msg, params object[] args) {
    }

    /// <summary>
    /// Returns its input unchanged until some other code replaces it.
    /// </summary>
    public static Func<string, string> Xlate = x => x;

    public static void Out(string fmt, params object[] args) {
        if (!DeveloperMC) {
            return;
        }

        if (!Debugger.IsAttached) {
            OpenConsole();
        }

        // Formatting happens before the split, so backticks inside the arguments count too. For "a
        // `b` c", "b" is written in yellow and the other parts in the default colour. No newline
        // is added here.
        var x = string.Format(fmt, args).Split('`');
        for (int i = 0; i < x.Length; ++i) {
            // With no backtick, the whole text keeps whatever colour was set before the call,
            // which is how Out(EOut, ...) gets its colours across.
            if (x.Length > 1) {            // only escape if any found
                if ((i & 0x1) == 1) {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                } else {
                    Console.ResetColor();
                }
            }

            Console.Write(x[i]);
        }

        Console.ResetColor();
    }

    public static void OutL(string fmt, params object[] args) {
        if (DeveloperMC) {
            Out(fmt, args);
            Console.WriteLine();
        }
    }

    public static void Out(EOut eo, string fmt, params object[] args) {
        // A registered OutPrinter receives the unformatted fmt and args and takes over completely,
        // even outside developer mode.
        if (OutPrinter != null) {
            OutPrinter(eo, fmt, args);
            return;
        }

        if (DeveloperMC) {
            // Any EOut value not listed below prints in white. A message containing backticks
            // loses this colour, because Out resets it for every even segment.
            Console.ForegroundColor = ConsoleColor.White;
            switch (eo) {
                case EOut.Chatter:
                    Console.ForegroundColor = ConsoleColor.Gray;
                    break;
                case EOut.Warning:
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    break;
                case EOut.Error:
                    Console.ForegroundColor = ConsoleColor.Red;
                    break;
            }

            OutL(fmt, args);
        }
    }

    private static bool siConsoleOpened;

    private static void OpenConsole() {
        if (siConsoleOpened) {
            return;
        }

        try {
            // The flag is set before the attempt, so there is only one try per process even when
            // allocating the console fails.
            siConsoleOpened = true;
            if (SafeNativeMethods.GetConsoleWindow() == IntPtr.Zero) {
                SafeNativeMethods.AllocConsole();

                // Hook the STDOUT from within .NET
                Type type = typeof(Console);
                // After AllocConsole, the private writers inside Console are cleared and rebuilt
                // through reflection so that output reaches the new console. Any failure in this
                // block, including a missing member, is swallowed.
                FieldInfo? _out = type.GetField("_out", BindingFlags.NonPublic | BindingFlags.Static);
                FieldInfo? _error = type.GetField("_error", BindingFlags.NonPublic | BindingFlags.Static);
                var init = type.GetMethod("InitializeStdOutError",
                    BindingFlags.Static | BindingFlags.NonPublic);

                _out?.SetValue(null, null);
                _error?.SetValue(null, null);
                init!.Invoke(null, new object[] { true });
                Console.Title = "Dradetor";
            }
        } catch {
            // ignore
        }
    }

    #endregion Debug
    #region File IO

    public static Stream OpenRead(string path) {
        // FileShare.ReadWrite lets other processes keep reading and writing the file while this
        // stream is open.
        return File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    }

    public static Stream OpenWrite(string path) {
        // FileMode.Create replaces an existing file with an empty one.
        return File.Open(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
    }

    /// <summary>
    /// Run a command line application and return  its results as every line of output to a string.
    /// Boy, this code was easier in C.
    /// </summary>
    public static string[] RunHiddenCommandLineApp(string exe, string args, out int nExit, System.Text.Encoding? encoding = null, string? workingdir = null) {
        // Standard output and standard error are gathered into this one list in the order their
        // lines arrive.
        var output = new List<string>();
        var proc = Process.Start(new ProcessStartInfo {
            CreateNoWindow = true,
            UseShellExecute = false,
            Arguments = args,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = workingdir ?? Directory.GetCurrentDirectory(),
            FileName = exe,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = encoding,
        });

        if (proc == null) {
            throw new IOException($"Unable to execute {exe}");
        }

        proc.OutputDataReceived += (s, e) => {
            // Null data marks the end of a stream, so it is not added as a line.
            if (e.Data != null) {
                output.Add(e.Data);
            }
        };

        proc.ErrorDataReceived += (s, e) => {
            if (e.Data != null) {
                output.Add(e.Data);
            }
        };

        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();

        // When async reads are active, WaitForExit without a timeout also waits for both streams
        // to be drained, so all output is in the list before it is returned.
        proc.WaitForExit();
        nExit = proc.ExitCode;
        proc.Close();
        return output.ToArray();
    }

    public static void ShellExec(string exe, string? args = null, string? workingdir = null) {
        // Going through the shell means documents and other non-executable files open in their
        // associated program. The call does not wait for that program to finish.
        var proc = Process.Start(new ProcessStartInfo {
            CreateNoWindow = true,
            UseShellExecute = true,
            Arguments = args,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = workingdir ?? Directory.GetCurrentDirectory(),
            FileName = exe,
        });

#pragma warning disable IDE0079 // Remove unnecessary suppression
        // Only non-executable targets get activated, and the ".exe" check here is case-sensitive.
        if (!exe.EndsWith(".exe")) {
            proc?.Activate();
        }
#pragma warning restore IDE0079 // Remove unnecessary suppression
    }
    #endregion File IO
    #region Internal

    /// <summary>
    /// These are empty instances that are shared, so callers can avoid allocating a new empty
    /// collection each time.
    /// </summary>
    public static readonly byte[] NoBytes = new byte[0];
    public static readonly object[] NoObjs = new object[0];
    public static readonly int[] NoInts = new int[0];
    public static readonly Id[] NoIds = new Id[0];
    public static readonly double[] NoDoubles = new double[0];
    public static readonly List<KeyValuePair<string, object>> NoPairs = new List<KeyValuePair<string, object>>();
    public static readonly string[] NoStrings = new string[0];

    /// <summary>
    /// When this is set, it takes over all Out(EOut, ...) calls.
    /// </summary>
    public static Action<EOut, string, object[]>? OutPrinter;

    #endregion Internal
}
