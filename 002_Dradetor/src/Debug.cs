using System.Reflection;
using System.Text;

namespace Dradetor;

/// <summary>
/// Developer diagnostics: switches read from the [Debug] section of the settings file, warnings and
/// assertions. Outside a developer machine the switches are off and nothing is reported.
/// </summary>
public static class Debug {
    private static readonly HashSet<string> sWarned = [];
    static int[] sDebugInt;

    public static int GetInt(EDbg key) {
        if (!BA.DeveloperMC) return 0;
        if (sDebugInt == null) {
            var q = BA.Ini["Debug"];
            var n = Enum.GetValues(typeof(EDbg)).Cast<int>().Max() + 1;
            var vals = new int[n];
            foreach (EDbg i in Enum.GetValues(typeof(EDbg))) vals[(int)i] = q.GetN(i.ToString(), 0);
            sDebugInt = vals;
        }
        return sDebugInt[(int)key];
    }

    public static bool GetBool(EDbg key) => GetInt(key) != 0;

    /// <summary>The exception's message and stack, one frame a line, headed by the program and time.</summary>
    public static string GetStackTrace(Exception e, string appname) {
        try {
            var sb = new StringBuilder();
            sb.AppendFormat("{0} {1}, {2}-bit, {3:yy.MM.dd HH:mm}\n", appname, BA.FennozaBuild, Environment.Is64BitProcess ? "64" : "32", DateTime.Now);
            sb.AppendFormat("{0}\n\n", e.Message);
            var st = new System.Diagnostics.StackTrace(e, true);
            foreach (var sf in st.GetFrames() ?? new System.Diagnostics.StackFrame[0]) {
                MethodBase mb = sf.GetMethod();
                if (mb == null) continue;
                sb.Append($"• {mb.ReflectedType?.FullName}.{mb.Name} (");
                sb.Append(string.Join(", ", mb.GetParameters().Select(a => a.ParameterType.Name)));
                sb.Append(')');
                var fileName = sf.GetFileName();
                if (!string.IsNullOrEmpty(fileName)) sb.Append($" × {Path.GetFileName(fileName)} × {sf.GetFileLineNumber()}");
                sb.AppendLine();
            }
            return sb.ToString();
        } catch (Exception f) { return "Error in obtaining stack trace " + f; }
    }

    /// <summary>Reports an unexpected situation numbered n (developer machines only, once per text).</summary>
    public static void Suspicious(int n, params object[] args) {
        if (BA.DeveloperMC) WarnOnce($"Suspicious {n}: {string.Join(", ", args)}");
    }

    public static void Warn(string msg, params object[] args) {
        if (BA.DeveloperMC) BA.Out(EOut.Warning, msg, args);
    }

    public static void WarnOnce(string msg, params object[] args) {
        var text = args.Length == 0 ? msg : string.Format(msg, args);
        lock (sWarned) {
            if (!BA.DeveloperMC || !sWarned.Add(text)) return;
        }
        BA.Out(EOut.Warning, text);
    }

    public static void Assert(bool value, string msg = "Assertion failed", params object[] args) {
        if (!value && BA.DeveloperMC) BA.Out(EOut.Error, args.Length == 0 ? msg : string.Format(msg, args));
    }
}

/// <summary>
/// Throws the exceptions the code raises by name.
/// </summary>
public static class Except {
    public static void Argument(string name) => throw new ArgumentException(name);

    public static void NullCheck(object obj, string name) {
        if (obj == null) throw new ArgumentNullException(name);
    }

    /// <summary>A coding error n; raised on developer machines only.</summary>
    public static void CodingError(int n, params object[] args) { if (BA.DeveloperMC) throw new CodingError(n, args); }
    public static void CodingError() { if (BA.DeveloperMC) throw new CodingError(0); }

    public static void IOException(string msg, params object[] args) => throw new IOException(args.Length == 0 ? msg : string.Format(msg, args));

    /// <summary>Code that does not handle this case yet; raised on developer machines only.</summary>
    public static void Incomplete(string msg, params object[] args) { if (BA.DeveloperMC) throw new NotImplementedException(args.Length == 0 ? msg : string.Format(msg, args)); }
    public static void Incomplete() => Incomplete("");

    /// <summary>Reports the exception to the user.</summary>
    public static void OutE(Exception e) => BA.Out(EOut.Error, e.Message);

    /// <summary>Whether SQL Server refused a row for a duplicate key (errors 2601, 2627).</summary>
    public static bool IsDucplicateItemError(Exception e) => e is System.Data.SqlClient.SqlException s && (s.Number == 2601 || s.Number == 2627);

    public static void InvalidOp(string message) => throw new InvalidOperationException(message);

    /// <summary>An error the application reports to its user.</summary>
    public static void PX(string message) => throw new DradetorException(message);
}
