using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;

namespace Flux;

/// <summary>String utility methods used throughout our programs.</summary>
public static class BStringExtensions
{
    /// <summary>
    /// Parser states for SplitCSV.
    /// </summary>
    enum EState
    {
        Begin, SingleInProgress, DoubleInProgress, Word
    };

    public static bool Contains(this string s, char ch) => s.IndexOf(ch) != -1;

    public static bool ContainsIC(this string s, string sub) => s.IndexOf(sub, StringComparison.OrdinalIgnoreCase) != -1;

    public static int Compare(this string s, string other) => string.Compare(s, other, StringComparison.Ordinal);

    /// <summary>Case-insensitve version of EndsWith.</summary>
    public static bool EndsWithIC(this string s, string sub) => s.EndsWith(sub, StringComparison.OrdinalIgnoreCase);

    public static bool EqualsIC(this string s, string other) => s != null && s.Equals(other, StringComparison.OrdinalIgnoreCase);
    /// <summary>True when the string equals one of the given values (ordinal).</summary>
    public static bool OneOf(this string s, params string[] values) => Array.IndexOf(values, s) >= 0;

    public static int Index(this string s, string other) => s.IndexOf(other, StringComparison.Ordinal);


    /// <returns>True if there's nothing to look at.</returns>
    public static bool IsBlank([NotNullWhen(false)] this string? s) => string.IsNullOrWhiteSpace(s);

    /// <returns>True if <paramref name="s"/> is a file.</returns>
    public static bool IsFile(this string s)
    {
        try {
            return s != null && File.Exists(s);
        } catch { return false; }
    }

    /// <summary>Converts a string into a double, or returns a default if no conversion.</summary>
    /// <param name="fDefault">Returns this if conversion couldn't take place.</param>
    public static double ToDouble(this string s, double fDefault) => !BA.TryParse(s, out double f) ? fDefault : f;

    /// <returns>0 if not convertible, otherwise the value.</returns>
    public static double ToDouble(this string s) => !BA.TryParse(s, out double f) ? 0 : f;

    /// <summary>Converts a string into an integer. Returns <paramref name="nDefault"/> if attempted translation fails.</summary>
    public static int ToInt(this string s, int nDefault) => !int.TryParse(s, out int n) ? nDefault : n;

    /// <returns>Integer from string of zero if unsuccessful.</returns>
    public static int ToInt(this string s)
    {
        if (s.IsBlank())
            return 0;
        if (int.TryParse(s, out int n))
            return n;
        // Returns only the leading digits, so "12abc" gives 12. A leading sign is not a digit, so
        // "-1.5" gives 0.
        if (s[0].IsDigit()) // special numeric chars are not IsDigit, but we use this to return e.g. "1.2" as 1
            return int.Parse(new string(s.TakeWhile(char.IsDigit).ToArray()));
        return 0;
    }

    /// <returns>Long from string or zero if unsuccessful.</returns>
    public static long ToLong(this string s)
    {
        if (s.IsBlank())
            return 0;
        if (long.TryParse(s, out long n))
            return n;
        if (s[0].IsDigit()) // special numeric chars are not IsDigit, but we use this to return e.g. "1.2" as 1
            return long.Parse(new string(s.TakeWhile(char.IsDigit).ToArray()));
        return 0;
    }

    public static string ToFilename(this string s, char replacingChar = '-')
    {
        StringBuilder sb = new StringBuilder();
        foreach (char c in s)
            sb.Append("\\/:*?<>|\"".Contains(c) ? replacingChar : c);
        return sb.ToString();
    }

    /// <summary>Case-insensitve version of StartsWith.</summary>
    public static bool StartsWithIC(this string s, string sub) => s.StartsWith(sub, StringComparison.OrdinalIgnoreCase);

    /// <summary>Split comma-separated values, paying attention to quotes.</summary>
    public static string[] SplitCSV(this string s, char separator = ',')
    {
        List<string> rs = new List<string>();
        string current = "";
        EState eState = EState.Begin;
        // Quote characters are removed and their contents kept as is. Text after a closing quote
        // is appended to the same field.
        foreach (char ch in s) {
            switch (eState) {
            case EState.Begin:  // initial state
                if (ch == '\'')
                    eState = EState.SingleInProgress;
                else if (ch == '"')
                    eState = EState.DoubleInProgress;
                else if (ch == separator)
                    rs.Add(current);
                else if (char.IsWhiteSpace(ch)) { }  // Skip over initial whitespace on e.g. "foo  , bar"
                else {
                    current = current + ch;
                    eState  = EState.Word;
                }
                break;
            case EState.DoubleInProgress:
                if (ch == '"')
                    eState = EState.Word;
                else
                    current = current + ch;
                break;
            case EState.SingleInProgress:
                if (ch == '\'')
                    eState = EState.Word;
                else
                    current = current + ch;
                break;
            case EState.Word: if (ch == separator) {
                    rs.Add(current);
                    current = "";
                    eState  = EState.Begin;
                } else
                    current = current + ch;
                break;
            default: break;
            }
        }
        // The last field is always added, so "" gives one empty field and "a," gives "a" and "".
        rs.Add(current);
        return rs.ToArray();
    }

    /// <summary>If the string is longer than <paramref name="maxLength"/>, truncate it and add an ellipsis.</summary>
    public static string TrimWithEllipsis(this string s, int maxLength)
    {
        if (s != null && s.Length > maxLength)
            return s.Substring(0, maxLength) + "…";
        return s;
    }

    /// <returns>Remove leading minus sign from some number-like strings.</returns>
    public static string Unminus(this string s)
    {
        if (!s.StartsWith("-"))
            return s;
        // Only negative zeros with up to six decimals lose the sign; any other negative string is
        // left unchanged.
        return s switch {
            "-0"        => "0",
            "-0.0"      => "0.0",
            "-0.00"     => "0.00",
            "-0.000"    => "0.000",
            "-0.0000"   => "0.0000",
            "-0.00000"  => "0.00000",
            "-0.000000" => "0.000000",
            _           => s
        };
    }

    /// <returns>String with any double or single quotes beginning and ending it removed.</returns>
    public static string Unquote(this string s)
    {
        if (s.Length >= 2) {
            char chFirst = s[0];
            char chLast  = s[s.Length - 1];
            if (chFirst == chLast && (chFirst == '"' || chFirst == '\'')) {
                // Removes only one matching pair of quotes; a lone quote or mismatched quotes are
                // left as they are.
                return s[1..^1];
            }
        }
        return s;
    }

    /// <summary>Convert "CamelCase" into "Camel Case", s must already be Pascal/Camel case.</summary>
    public static string UnCamel(this string s)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++) {
            char c = s[i];
            if (i == 0)
                sb.Append(c);
            else {
                if (char.IsUpper(c)) {
                    // Inside a run of capitals, a space goes before the last capital when a
                    // lowercase letter follows: "XMLFile" gives "XML File".
                    bool fSpace = !char.IsUpper(s[i - 1]);
                    if (i < s.Length - 1 && !char.IsUpper(s[i + 1]))
                        fSpace = true;
                    if (fSpace)
                        sb.Append(' ');
                }
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <returns><C>camelCase</C> from <C>PascalCase</C>.</returns>
    /// <remarks>
    ///   <see href="https://en.wikipedia.org/wiki/Camel_case#Variations_and_synonyms">List of variations.</see>
    /// </remarks>
    public static string PascalToCamelCase(this string s)
    {
        // Throws on an empty string, because s[0] does not exist.
        if (char.IsUpper(s[0])) {
            char newFirstLetter = char.ToLower(s[0]);
            return newFirstLetter + s[1..];
        }
        return s;
    }
}
