using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Dradetor;

/// <summary>
/// The suite's extension methods on strings (tests, comparisons, formatting, paths).
/// </summary>
public static partial class StringExtensions
{
    public static bool IsBlank(this string s) => string.IsNullOrWhiteSpace(s);

    /// <summary>The path with the machine's placeholders expanded (<see cref="PX.ExpandPath"/>).</summary>
    public static string ExpandPath(this string path, int mcid) => PX.ExpandPath(path, mcid);

    /// <summary>Replaces every occurrence of old, found with the given comparison.</summary>
    public static string Replace(this string s, string oldValue, string newValue, StringComparison comparison)
    {
        var sb = new System.Text.StringBuilder();
        int at = 0, i;
        while ((i = s.IndexOf(oldValue, at, comparison)) >= 0)
        {
            sb.Append(s, at, i - at).Append(newValue);
            at = i + oldValue.Length;
        }
        return sb.Append(s, at, s.Length - at).ToString();
    }
    public static bool IsNotBlank(this string s) => !string.IsNullOrWhiteSpace(s);
    public static bool NotBlank(this string s) => !string.IsNullOrWhiteSpace(s);
    public static bool HasSome(this string s) => !string.IsNullOrEmpty(s);

    public static bool IsNotBlank<T>(this IEnumerable<T> items) => items != null && items.Any();
    public static bool NotBlank<T>(this IEnumerable<T> items) => items != null && items.Any();

    public static bool EqualsIC(this string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    public static bool StartsWithIC(this string s, string value) => s != null && value != null && s.StartsWith(value, StringComparison.OrdinalIgnoreCase);
    public static bool ContainsIC(this string s, string value) => s != null && value != null && s.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
    public static bool EndsWithIC(this string s, string value) => s != null && value != null && s.EndsWith(value, StringComparison.OrdinalIgnoreCase);

    /// <summary>string.Format with the string as the format.</summary>
    public static string Fmt(this string fmt, params object[] args) => args == null || args.Length == 0 ? fmt : string.Format(fmt, args);

    public static int ToInt(this string s, int def = 0)
    {
        if (s == null) return def;
        s = s.Trim();
        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return i;
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d >= int.MinValue && d <= int.MaxValue) return (int)d;
        return def;
    }

    /// <summary>The number in the text (invariant culture), else def.</summary>
    public static double ToDouble(this string s, double def = 0)
        => s != null && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : def;

    public static Guid ToGuid(this string s) => Guid.TryParse(s, out var g) ? g : Guid.Empty;

    /// <summary>The comma-separated fields; a field in double quotes may hold commas.</summary>
    public static string[] SplitCSV(this string s, char sep = ',')
    {
        if (string.IsNullOrEmpty(s)) return new string[0];
        var fields = new List<string>();
        var sb = new StringBuilder();
        bool inq = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '"')
            {
                if (inq && i + 1 < s.Length && s[i + 1] == '"') { sb.Append('"'); i++; }
                else inq = !inq;
            }
            else if (c == sep && !inq) { fields.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        fields.Add(sb.ToString());
        return fields.ToArray();
    }

    /// <summary>Split that gives no entries for a null or empty string.</summary>
    public static IEnumerable<string> SafeSplit(this string s, string sep)
        => string.IsNullOrEmpty(s) ? Enumerable.Empty<string>() : s.Split(new[] { sep }, StringSplitOptions.None);

    public static List<string> ToLines(this string s)
        => s == null ? new List<string>() : s.Replace("\r\n", "\n").Split('\n').ToList();

    public static string Quoted(this string s, char q = '"') => q + s + q;

    /// <summary>The text without surrounding double or single quotes.</summary>
    public static string Unquote(this string s)
    {
        if (s == null) return s;
        var t = s.Trim();
        if (t.Length >= 2 && (t[0] == '"' || t[0] == '\'') && t[t.Length - 1] == t[0]) return t.Substring(1, t.Length - 2);
        return t;
    }

    /// <summary>"SomeName" as "Some Name".</summary>
    public static string UnCamel(this string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (i > 0 && char.IsUpper(c) && (char.IsLower(s[i - 1]) || (i + 1 < s.Length && char.IsLower(s[i + 1]) && char.IsUpper(s[i - 1]))))
                sb.Append(' ');
            sb.Append(c == '_' ? ' ' : c);
        }
        return sb.ToString();
    }

    /// <summary>A login name without its domain part ("DOMAIN\user" gives "user").</summary>
    public static string CleanupLogin(this string s)
    {
        if (s.IsBlank()) return "";
        s = s.Trim();
        int i = s.LastIndexOf('\\');
        if (i >= 0) s = s.Substring(i + 1);
        return s.Trim();
    }

    /// <summary>A 64-bit hash of the text: the four words of its SHA-256 digest XOR-ed together.</summary>
    public static long GetLongHash(this string text)
    {
        var h = 0L;
        if (!string.IsNullOrEmpty(text))
        {
            using var sha = SHA256.Create();
            var b = sha.ComputeHash(Encoding.Default.GetBytes(text));
            h = BitConverter.ToInt64(b, 0) ^ BitConverter.ToInt64(b, 8) ^ BitConverter.ToInt64(b, 16) ^ BitConverter.ToInt64(b, 24);
        }
        return h;
    }

    /// <summary>A secret (password) as stored in settings: protected for this machine, in base64.</summary>
    public static string Encrypt(this string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(data);
    }

    /// <summary>The secret Encrypt stored.</summary>
    public static string Decrypt(this string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var data = ProtectedData.Unprotect(Convert.FromBase64String(s), null, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(data);
    }

    /// <summary>
    /// The query text with its {n} arguments written in: as SQL literals when sqlLiterals is set,
    /// else as plain text.
    /// </summary>
    public static string PrintQ(this string sql, object[] args, bool sqlLiterals = false)
    {
        if (sql == null) return "";
        if (args == null || args.Length == 0) return sql;
        var vals = args.Select(a => sqlLiterals ? SqlLiteral(a) : Convert.ToString(a, CultureInfo.InvariantCulture) ?? "").Cast<object>().ToArray();
        try { return string.Format(CultureInfo.InvariantCulture, sql, vals); }
        catch (FormatException) { return sql + " [" + string.Join(", ", vals) + "]"; }
    }

    /// <summary>The query text with its named parameters (@p0...) written in.</summary>
    public static string PrintQ(this string sql, List<KeyValuePair<string, object>> args, bool sqlLiterals = false)
    {
        if (sql == null) return "";
        if (args == null || args.Count == 0) return sql;
        // Longer names first, so "@p10" is not taken for "@p1".
        foreach (var kv in args.OrderByDescending(x => x.Key?.Length ?? 0))
            if (!string.IsNullOrEmpty(kv.Key))
                sql = sql.Replace(kv.Key, sqlLiterals ? SqlLiteral(kv.Value) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? "");
        return sql;
    }

    static string SqlLiteral(object a) => a switch
    {
        null => "NULL",
        DBNull => "NULL",
        bool b => b ? "1" : "0",
        string s => "'" + s.Replace("'", "''") + "'",
        DateTime d => "'" + d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'",
        Guid g => "'" + g + "'",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => "'" + a.ToString().Replace("'", "''") + "'",
    };

    public static bool IsFile(this string path) => !string.IsNullOrWhiteSpace(path) && File.Exists(path);
    public static bool IsDir(this string path) => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path);

    /// <summary>True when there is no such file or it is empty.</summary>
    public static bool IsEmptyFile(this string path) => !path.IsFile() || new FileInfo(path).Length == 0;

    /// <summary>Creates the folder if needed and returns it.</summary>
    public static string EnsureDir(this string dir)
    {
        if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Deletes the file, or the folder with all it holds; true when nothing is left.</summary>
    public static bool DeletePath(this string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return true;
        try
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            else if (Directory.Exists(path))
                Directory.Delete(path, true);
            return !File.Exists(path) && !Directory.Exists(path);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>Clears the read-only attribute of the file.</summary>
    public static void RemoveRO(this string path)
    {
        if (!path.IsFile()) return;
        var attr = File.GetAttributes(path);
        if (attr.HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
    }

    /// <summary>A Flux part file (.fx).</summary>
    public static bool IsFluxFile(this string path) => path != null && Path.GetExtension(path).EqualsIC(".fx");

    /// <summary>A flat 2D drawing (.dxf, .dwg, .geo, .pdg) rather than a 3D model.</summary>
    public static bool IsLegacyPart(this string path)
        => path != null && new[] { ".dxf", ".dwg", ".geo", ".pdg" }.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>True for this computer's names and addresses (".", "localhost", its host name, loopback).</summary>
    public static bool IsLocalComputer(this string host)
    {
        if (host.IsBlank()) return true;
        host = host.Trim();
        if (host == "." || host.EqualsIC("localhost") || host.EqualsIC("(local)") || host.EqualsIC(Environment.MachineName) || host.EqualsIC(Dns.GetHostName()))
            return true;
        return IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip);
    }

    /// <summary>
    /// The extension list of a tool's ImportTypes answer "part:.a,.b;job:.c,.d": the job one, else
    /// what follows the first ':'.
    /// </summary>
    public static string GetSupportedJobExtensionsAsCSV(this string args)
    {
        if (args == null) return "";
        foreach (var group in args.Split(';'))
        {
            int i = group.IndexOf(':');
            if (i > 0 && group.Substring(0, i).Trim().EqualsIC("job")) return group.Substring(i + 1);
        }
        int j = args.IndexOf(':');
        return j >= 0 ? args.Substring(j + 1) : args;
    }
}
