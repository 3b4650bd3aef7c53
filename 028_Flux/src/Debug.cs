/*
 * Holds developer diagnostics: settings read from the Debug section of BA.Ini and cached, warnings
 * and failures written through Log, a formatted stack trace, and a table of event counters. Most
 * members check BA.DeveloperMC first and return 0, null, an empty string or nothing outside
 * developer mode, while the counters and GetStackTrace run regardless. Suspicious feeds WarnOnce,
 * which drops repeated texts, and Assert feeds Fail, which may end the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace Flux;

public static class Debug {
    /// <summary>
    /// Texts that WarnOnce has already logged; a repeated text is dropped.
    /// </summary>
    private static readonly HashSet<string> sWarned = [];
    /// <summary>
    /// One slot for each ECounter value, from zero up to the largest value.
    /// </summary>
    private static readonly long[] sCounters = new long[Enum.GetValues(typeof(ECounter)).Cast<ECounter>().Select(a => (int)a).DefaultIfEmpty(-1).Max() + 1];
    /// <summary>
    /// Per-key cache that ignores case, so each key is read from the ini only once.
    /// </summary>
    static Dictionary<string, int> sDebugInts;
    /// <summary>
    /// Slots 0 to 31, indexed by EDbg value, loaded together by GetInt(EDbg) and changed in memory
    /// by SetBool.
    /// </summary>
    static int[] sDebugInt;
    static Dictionary<string, string> sDebugStrs;

    public static Dictionary<ECounter, long> Counters {
        get {
            Dictionary<ECounter, long> q = new();
            // Counters still at zero are left out of the result.
            for (int i = 0; i < sCounters.Length; i++) if (sCounters[i] > 0) q.Add((ECounter)i, sCounters[i]);
            return q;
        }
    }

    public static int GetInt(string key) {
        if (!BA.DeveloperMC) return 0;
        if (sDebugInts == null) sDebugInts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (!sDebugInts.TryGetValue(key, out int q)) sDebugInts[key] = q = BA.Ini["Debug"].GetN(key);
        return q;
    }

    public static int[] GetInts(string key) {
        if (!BA.DeveloperMC) return null;
        // Turns "3,,7" into [3, 7]; a value with no numbers gives null, not an empty array.
        int[] j = BA.Ini["Debug"].GetS(key).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.ToInt()).ToArray();
        if (j.Length != 0) return j;
        return null;
    }

    public static int GetInt(EDbg key) {
        if (!BA.DeveloperMC) return 0;
        if (sDebugInt == null) {
            var q = BA.Ini["Debug"];
            sDebugInt = new int[32];
            // Loads slots from EDbg.First up to 31 by enum name, and lower slots stay 0.
            for (EDbg i = EDbg.First; (int)i < 32; i++) sDebugInt[(int)i] = q.GetN(i.ToString());
        }
        return sDebugInt[(int)key];
    }

    public static string GetStr(string key) {
        if (!BA.DeveloperMC) return "";
        if (sDebugStrs == null) sDebugStrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!sDebugStrs.TryGetValue(key, out string q)) sDebugStrs[key] = q = BA.Ini["Debug"].GetS(key);
        return q;
    }

    /// <summary>
    /// Only exactly 1 counts as true here, while GetBool(EDbg) accepts any non-zero value.
    /// </summary>
    public static bool GetBool(string key) => GetInt(key) == 1;

    public static string GetStackTrace(Exception e) {
        // Any exception while formatting becomes the returned text, so callers always get a
        // string.
        try {
            StringBuilder sb = new();
            sb.AppendFormat("Flux {0}, {1}-bit, {2:yy.MM.dd HH:mm}\n", BA.BAVersion, Environment.Is64BitProcess ? "64" : "32", DateTime.Now);
            sb.AppendFormat("{0}\n\n", e.Message);
            System.Diagnostics.StackTrace st = new(e, 0, true);
            var sfs = st.GetFrames();
            foreach (var sf in sfs) {
                MethodBase mb = sf.GetMethod();
                string methodFullName = mb.ReflectedType.FullName;
                // Strips one System. prefix and then one Flux. prefix, so Flux.Debug shows as
                // Debug.
                if (methodFullName.StartsWith("System.")) methodFullName = methodFullName.Substring(7, methodFullName.Length - 7);
                if (methodFullName.StartsWith("Flux.")) methodFullName = methodFullName.Substring(5, methodFullName.Length - 5);
                string scopeName = Path.ChangeExtension(mb.Module.ScopeName, null);
                sb.Append($"• {methodFullName}.{mb.Name} (");
                // Frames whose module scope name starts with Flux list parameter types plus file
                // and line, or the hex IL offset when there is no file; other frames show an
                // ellipsis.
                if (scopeName.StartsWithIC("Flux")) {
                    sb.Append(string.Join(", ", mb.GetParameters().Select(a => a.ParameterType.Name)));
                    sb.Append(')');
                    string fileName = sf.GetFileName();
                    var line = sf.GetFileLineNumber();
                    if (!fileName.IsBlank()) _ = sb.Append($" × {Path.GetFileName(fileName)} × {line}");
                    else _ = sb.Append($" × {sf.GetILOffset(),4:x4}");
                    sb.AppendLine();
                } else sb.Append("...)\n");
            }
            return sb.ToString();
        } catch (Exception f) { return "Error in obtaining stack trace " + f.ToString(); }
    }

    public static void SetBool(EDbg key, bool value) {
        if (!BA.DeveloperMC) return;
        // Ensures sDebugInt is loaded before the write; only the in-memory value changes.
        _ = GetBool(key);
        sDebugInt[(int)key] = value ? 1 : 0;
    }

    public static bool GetBool(EDbg key) => GetInt(key) != 0;

    public static void Fail(string msg, params object[] args) {
        if (BA.DeveloperMC) {
            Log.OutL(msg, args);
            // Outside developer mode nothing happens and the caller continues; otherwise the
            // process exits with -1 unless testing.
            if (!BA.Testing) Environment.Exit(-1);
        }
    }

    /// <summary>
    /// Suspicion numbers ignored whenever BA.Testing is set.
    /// </summary>
    static int[] sAllayForTests = [9, 19, 24, 25, 26, 27, 30, 36, 48];

    public static void Suspicious(int n = 0) {
        if (BA.DeveloperMC) Suspicious(n, BA.NoObjs);
    }

    public static void Suspicious(int n, params object[] args) {
        if (BA.DeveloperMC) {
            // The numbered texts and the AllaySuspicions list load together on the first call and
            // are not reread.
            if (sSuspicious == null) {
                sSuspicious = new Dictionary<int, string>();
                using var inStm = BA.OpenRead("dev:suspicious.txt");
                var lines = inStm.ReadAllLines();
                sAllaySuspicions = GetInts("AllaySuspicions");
                foreach (string a in lines) {
                    // Splits at the first comma only, so "12,Bad {0}" gives number 12 and a format
                    // text that args fill in; lines without a comma are skipped, and a repeated
                    // number keeps its last text.
                    var b = a.Split([','], 2);
                    if (b.Length == 2) {
                        int m = b[0].ToInt();
                        sSuspicious[m] = $"Suspcious {m}: {b[1].Trim()}";
                    }
                }
            }
            if (BA.Testing && sAllayForTests.Contains(n)) return;
            // Listed numbers are silenced, and unknown numbers get a generic text.
            if (sAllaySuspicions == null || !sAllaySuspicions.Contains(n)) {
                if (!sSuspicious.TryGetValue(n, out string text)) text = $"Suspicous {n}";
                WarnOnce(string.Format(text, args));
            }
        }
    }

    public static void Warn(string msg, params object[] args) { if (BA.DeveloperMC) Log.OutL(msg, args); }

    public static void WarnOnce(string text) {
        if (BA.DeveloperMC && sWarned.Add(text)) {
            var str = Environment.StackTrace.Split('\n').Where(a => !a.Trim().StartsWith("at System.Environment.") && !a.Trim().StartsWith("at Flux.Debug.")).Take(3).ToArray();
            // Appended after the duplicate check, so the keys in sWarned lack the test id.
            if (BA.TestId > 0) text += $" (Test {BA.TestId})";
            Log.OutL(text);
        }
    }

    public static void Assert(bool value, string msg, params object[] args) { if (!value) Fail("Assertion failed: {0}", string.Format(msg, args)); }

    public static void Assert(bool value) { if (!value) Fail("Assertion failed"); }

    public static void Bump(ECounter c) => sCounters[(int)c]++;

    public static long GetCounter(ECounter c) => sCounters[(int)c];

    public static void Bump(ECounter c, int n) => sCounters[(int)c] += n;

    public static void ResetCounters() => sCounters.Clear();

    static Dictionary<int, string> sSuspicious;
    static int[] sAllaySuspicions;

    public static bool ShowBendCrash = false;
}
