using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Flux.Hula;

namespace Flux
{
  public static class StringExtensions
  {
    private static Dictionary<string, string> sTranslationTable;
    private static Dictionary<string, string> sEnglishTable;
    private static bool siRegistred;
    private static Dictionary<ELanguage, Dictionary<string, string>> sLangDicts;

    /// <summary>
    /// Produces a programmer's dictionary name version.
    /// Uses the currently active text dictionary.
    /// </summary>
    /// <param name="progTerm">English term as in code</param>
    /// <returns>normalized English term or null</returns>
    public static string EnglishName(this string progTerm)
    {
      // The cached table is rebuilt lazily after a language change clears it; the handler is
      // attached only once.
      if (sTranslationTable == null)
      {
        sTranslationTable = GetLangDict(FX.Env.Language);
        if (!siRegistred)
        {
          siRegistred = true;
          FX.LanguageChanged += (object s1, EventArgs ev) => sTranslationTable = null;
        }
      }

      // Lookup order is the active language, then English, then null.
      if (sTranslationTable.TryGetValue(progTerm, out string s))
        return s;

      // optimization
      if (sEnglishTable == null)
        sEnglishTable = GetLangDict(ELanguage.EN);

      if (sEnglishTable.TryGetValue(progTerm, out s))
        return s;

      return null;
    }

    /// <summary>
    /// Find all possible translations of a given English term (as it appears in code)
    /// Only use in developer mode
    /// </summary>
    public static Dictionary<ELanguage, string> AllTranslations(this string inEnglish)
    {
      // Collects every key whose value in the active language equals the term, since several keys
      // may share one text.
      List<string> code = new();
      Dictionary<string, string> dict = GetLangDict(FX.Env.Language);
      foreach (var kvp in dict)
        if (kvp.Value == inEnglish)
          code.Add(kvp.Key);

      if (code.Count == 0)
        return null;

      Dictionary<ELanguage, string> result = new();
      foreach (var lang in FX.Languages)
      {
        Dictionary<string, string> d = GetLangDict(lang.Item1);
        foreach (string c in code)
          if (d.TryGetValue(c, out string tx))
          {
            // Takes the first matching key per language; a language with no match is left out of
            // the result.
            result[lang.Item1] = tx;
            break;
          }
      }

      return result;
    }

    private static Dictionary<string, string> GetLangDict(ELanguage lang)
    {
      if (sLangDicts == null)
        sLangDicts = new();

      if (!sLangDicts.TryGetValue(lang, out var dict))
      {
        dict = new Dictionary<string, string>();
        string path = lang.ToString() + "/";
        // English and unknown languages read the base folder rather than a language subfolder.
        if (path == "EN/" || path == "Unk/")
          path = "";

        string[] langFileNames =
        {
          "2d", "3d", "cut", "bend",
          "general", "stringtable", "editors", "settings", "fold",
          "workflow", "report", "boost", "cell"
        };

        foreach (string filename in langFileNames)
        {
          // A file missing from the language folder falls back to the base English file of the
          // same name.
          Stream stm = BA.OpenRead("wad:lang/" + path + filename + ".txt");
          if (stm == null)
            stm = BA.OpenRead("wad:lang/" + filename + ".txt");

          if (stm != null)
            using (stm)
              AddLinesToStringtable(dict, stm.ReadAllLines());
        }

        sLangDicts[lang] = dict;
      }
      return dict;
    }

    public static string FmtXL(this string s, params object[] args)
    {
      for (int i = 0; i < args.Length; i++)
      {
        object obj = args[i];
        // Ints are treated as string IDs and translated; this writes into the caller's args array.
        if (obj is int)
          args[i] = ((int)obj).XL();
        else if (obj is Enum e)
          args[i] = e.XL();
      }

      return string.Format(s, args);
    }

    /// <summary>
    /// Trims a string at the first nul-char or returns the string if none found.
    /// </summary>
    public static string TrimAtNul(this string s)
    {
      int idx = s.IndexOf('\0');
      return idx == -1 ? s : s[..idx];
    }

    /// <summary>
    /// Helps to fit a string into overlays in a smarter manner that s.Substring(0, n)
    /// </summary>
    public static string Trim(this string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>
    /// Parses a range of the form 'min-max' and returns true if successful
    /// </summary>
    public static bool TryParseRange(this string s, out int min, out int max)
    {
      min = max = 0;
      // A negative number such as "-5" splits into three or two parts, so it either fails or
      // parses wrongly as a range.
      string[] range = s.Split('-');
      if (range.Length == 2)
      {
        if (!int.TryParse(range[0].Trim(), out min))
          return false;
        if (!int.TryParse(range[1].Trim(), out max))
          return false;
        // A reversed range such as "9-3" is rejected instead of swapped.
        if (min > max)
          return false;
      }
      else if (int.TryParse(s, out min))
        max = min;
      else
        return false;

      return true;
    }

    /// <summary>
    /// This method does nothing anymore, except for marking a string as needing translation
    /// </summary>
    public static string XL(this string s) => s;

    /// <summary>A text key with arguments, looked up and formatted as int.XL(args) does.</summary>
    public static string XL(this string s, params object[] args) => string.Format(s.EnglishName() ?? s, args);

    /// <summary>
    /// 'Measure|m' -> 'Measure'
    /// </summary>
    public static string TrimSuffix(this string s, string suffix) => s.Split(suffix).FirstOrDefault();

    private static void AddLinesToStringtable(Dictionary<string, string> dict, IList<string> lines)
    {
      bool wantStop = Debug.GetBool(EDbg.StrID);

      bool afterStop = false;

      char[] sep = { ',' };
      for (int i = 0; i < lines.Count; i++)
      {
        string l = lines[i].TrimEnd();
        // Once "// STOP" is seen in debug mode, every later value is prefixed with "#" to flag it.
        if (wantStop && l.StartsWith("// STOP"))
          afterStop = true;

        if (l.Length > 0 && !l.StartsWith("//"))
        {
          int len = l.Length;
          // A trailing '+' joins the next line with a newline and "++" joins it with a blank line;
          // a '+' on the final line runs past the end of the list.
          while (l[len - 1] == '+')
          {
            if (len > 1 && l[len - 2] == '+')
              l = l[..(len - 2)] + "\n\n" + lines[++i];
            else
              l = l[..(len - 1)] + "\n" + lines[++i];
            len = l.Length;
          }

          // Splits at the first comma only, so values may contain commas.
          string[] parts = l.Split(sep, 2);
          if (parts.Length == 2)
          {
            string key = parts[0];
            string val = afterStop ? "#" + parts[1].TrimStart() : parts[1].TrimStart();
            if (BA.DeveloperMC && dict.TryGetValue(key, out string val0))
            {
              Log.OutL("String {0} has 2 values:", key);
              Log.OutL("  '{0}'", val0);
              Log.OutL("  '{0}'", val);
            }
            // A later duplicate key overwrites the earlier value, and later files override earlier
            // ones.
            dict[key] = val;
          }
        }
      }
    }
  }
}
