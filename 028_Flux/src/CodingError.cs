/*
 * Builds CodingError messages from a table of "number,text" lines. The table is loaded from a
 * resource on first use and kept in a static field.
 */
using System.IO;

namespace Flux;

[Serializable]
public partial class CodingError : FluxException
{
    static Dictionary<int, string> sMessages;

    /// <summary>Throw CodingError with resource string keyed on <paramref name="n"/>, and arguments from <paramref name="args"/></summary>
    public CodingError(int n, params object[] args) : base(GetMessage(n, args)) { }

    public static string GetMessage(int n, params object[] args)
    {
        if (sMessages == null) {
            sMessages = new Dictionary<int, string>();
            using (Stream s = BA.OpenRead("wad:core/codingerror.txt"))
                foreach (string line in s.ReadAllLines()) {
                    int iComma = line.IndexOf(',');
                    if (iComma != -1) {
                        // If a number appears twice, the later line wins. A key that isn't numeric
                        // parses as 0.
                        sMessages[line.Substring(0, iComma).ToInt()] = line.Substring(iComma + 1);
                    }
                }
        }
        if (!sMessages.TryGetValue(n, out string msg))
            msg = $"E{n,4} " + string.Join(",", args);
        return string.Format(msg, args);
    }
}
