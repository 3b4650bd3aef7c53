/*
 * Builds a Code 128 barcode as a set of filled rectangles. The text is split into runs by
 * character class, each run gets code set A, B or C, and the resulting symbol values are drawn
 * left to right. The private constructor is reached only through Encode and runs the whole
 * process, filling Values, Data and the mDump trace that Dump returns. DrawCode128 then appends a
 * weighted check symbol and a closing pattern after the data.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
  public class Barcode 
  {
    /// <summary>
    /// The non-zero values are the start symbols; Code128Auto only seeds the set tracking in
    /// GetBarcodeValues.
    /// </summary>
    enum EBarType
    {
      Code128Auto = 0,
      Code128A    = 103,
      Code128B    = 104,
      Code128C    = 105,
    }
    private readonly double  Height;
    private readonly double  QuietZone;
    public static Barcode Encode(string text, double barH) { return new Barcode(text, barH); }
    public List<Pline> Data { get; } = new();
    private          List<int> Values { get; set; } = new();
    private readonly List<string> mDump = new();
    private Barcode(string text, double barH)
    {
      Height   = barH;
      Text     = text;
      // Bars start ten stroke units in, which leaves a blank margin before the first bar.
      QuietZone = StrokeThickness * 10;
      if (text.IsBlank()) return;
      DrawCode128();
    }
    private static double StrokeThickness => 1;
    private string Text { get; }
    /// <summary>
    /// Each sWidths entry gives alternating bar and space widths, one digit each. Even positions
    /// become rectangles from y 0 to Height, and odd positions only advance x. With StrokeThickness
    /// 1, a digit '3' is 3 units wide.
    /// </summary>
    private void DrawBars(int value, ref double x)
    {
      var widths = sWidths[value].ToString();
      int len    = widths.Length;
      for (var i = 0; i < len; i++)
      {
        double w = widths[i] - '0' * StrokeThickness;
        if (i % 2 == 0) 
          Data.Add(Pline.MakeRectangle(new Bound2(new Point2(x, 0), new Point2(x + w, Height))));
        x += w;
      }
    }
    private void DrawCode128()
    {
      double x     = QuietZone;
      Values = GetBarcodeValues();
      var checksum = Values[0];
      var sidx     = 0;
      // Values[0] is always the start symbol; it gets weight 0 here, so it counts only once, and
      // each later value is weighted by its position. Values 104, 33, 34 ("AB" in set B) give 104
      // + 33 + 68 = 205, and 205 % 103 = 102 is the check symbol.
      Values.ForEach(c => { DrawBars(c, ref x); checksum += c * sidx++; });
      DrawBars(checksum % 103, ref x);
      DrawBars(106, ref x);
    }
    public string Dump() { return $"Barcode text: {Text}\n\n{string.Join(" ", mDump)}"; }

    private List<int> GetBarcodeValues()
    {
      List<string> list          = SplitByCodeSet128(Text);
      int          count         = list.Count;
      EBarType     codeType      = EBarType.Code128Auto;
      EBarType     lastCodeType  = codeType;
      var          vals          = new List<int>();
      var          shift         = false;
      for (var idx = 0; idx < count; idx++)
      {
        // A digit run switches to set C only when it is at least 4 long at either end of the text,
        // or at least 6 long in the middle; shorter digit runs use set B.
        int  minNumLen  = idx == 0 || idx == count - 1 ? 4 : 6;
        string str      = list[idx];
        int  length     = str.Length;
        if (str.All(c => c.IsDigit()) && length >= minNumLen) codeType = EBarType.Code128C;
        else codeType = str.All(char.IsControl) ? EBarType.Code128A : EBarType.Code128B;
        // The first run's set becomes the start symbol, so that run never gets a switch code.
        if (idx == 0)
        {
          vals.Add((int)codeType);
          Dump(codeType, mDump);
        }
        if (lastCodeType != codeType && idx > 0)
        {
          // A single non-alphanumeric character after set A or B gets a shift (98) instead of a
          // full switch. lastCodeType is then kept, so the next run is compared with the set in
          // use before the shift.
          shift = lastCodeType != EBarType.Code128C && length == 1 && !char.IsLetterOrDigit(str[0]);
          int val =SwitchCode(lastCodeType, codeType, shift);
          vals.Add(val);
          Dump(codeType, mDump, shift, val);
        }
        switch (codeType)
        {
          case EBarType.Code128A:
            str.ForEach(c =>
            {
              // Control characters map to c + 64, so 13 becomes 77; results of 96 or more are
              // dropped.
              int cv = c + 64;
              if (cv < 96)
              {
                vals.Add(cv);
                Dump(c, cv, mDump);
              }
            });
            break;

          case EBarType.Code128C:
            bool odd  = length % 2 == 1;
            // Digits are taken in pairs, one symbol value per pair: "1234" gives 12 and 34.
            var  strs = (length / 2).Generate().Select(i => str.Substring(i * 2, 2));
            strs.ForEach(s =>
            {
              int val;
              if (int.TryParse(s, out val) && val < 100)
              {
                vals.Add(val);
                Dump(s, 0, mDump);
              }
            });
            // An odd last digit is cut from this run and put at the front of the next run. When
            // the next run is all control characters or there is none, the digit goes into a new
            // run instead, and count grows so the loop reaches it.
            if (odd)
            {
              string lastCh = list[idx][(length - 1)..];
              list[idx] =  list[idx].Remove(length - 1);
              if (idx + 1 < count && !list[idx + 1].All(char.IsControl))
                list[idx + 1] = list[idx + 1].Insert(0, lastCh);
              else
              {
                list.Insert(idx + 1, lastCh);
                count++;
              }
            }
            break;

          case EBarType.Code128B:
            str.ForEach(c =>
            {
              // Space maps to 0 and '~' to 94; results of 95 or more are dropped.
              int cv = c - 32;
              if (cv < 95)
              {
                vals.Add(cv);
                Dump(c, cv, mDump);
              }
            });
            break;
        }
        if (!shift)
          lastCodeType = codeType;
      }
      return vals;
    }
    /// <summary>
    /// Cuts the text wherever the character class changes; letters and other printable symbols
    /// share one class. "AB12345" gives "AB" and "12345".
    /// </summary>
    private static List<string> SplitByCodeSet128(string s)
    {
      var l = new List<string>() { "" };
      for (var i = 0; i < s.Length; i++)
      {
        l[l.Count - 1] += s[i];
        if (i + 1 < s.Length && !SameCodeSet(s[i], s[i + 1]))
          l.Add("");
      }
      return l;
      static bool SameCodeSet(char c, char other)
      {
        bool IsSpecial(char a) { return !char.IsLetterOrDigit(a) && !char.IsControl(a); }
        if (c.IsDigit() && other.IsDigit()) 
          return true;
        if (char.IsControl(c) && char.IsControl(other)) 
          return true;
        if (char.IsLetter(c)) { if (char.IsLetter(other) || IsSpecial(other)) return true; }
        if (IsSpecial(c)) { if (IsSpecial(other) || char.IsLetter(other)) return true; }
        return false;
      }
    }

    /// <summary>
    /// Returns the symbol value that moves from set o to set n: 99 into C, 100 into B, 101 into A,
    /// 98 for a shift between A and B, and 0 from Code128Auto.
    /// </summary>
    private static int SwitchCode(EBarType o, EBarType n, bool shift = false)
    {
      switch (o)
      {
        case EBarType.Code128A: return n == EBarType.Code128B ? shift ? 98 : 100 : 99;
        case EBarType.Code128B: return n == EBarType.Code128A ? shift ? 98 : 101 : 99;
        case EBarType.Code128C: return n == EBarType.Code128B ? 100          : 101;
        default:                return 0;
      }
    }
    private static string CVal(string s, int val) { return val > 0 ? $"[{s} {val}]" : $"[{s}]"; }
    /// <summary>
    /// Logs the set's own enum value, or val when shift is set, after the last letter of the set
    /// name.
    /// </summary>
    private static void Dump(EBarType b, List<string> dump, bool shift = false, int val = 0)
    {
      dump.Add($"[{(shift?"Shift":"Code")}{b.ToString().Last()} {(int)(shift?(EBarType)val:b)}]"); 
    }
    private static void Dump(string s, int val, List<string> dump) { dump.Add(CVal(s, val)); }
    private static void Dump(char c, int val, List<string> dump)  { Dump($"{c}", val, dump); }

    private static readonly int[] sWidths  = {
      212222,
      222122,
      222221,
      121223,
      121322,
      131222,
      122213,
      122312,
      132212,
      221213,
      221312,
      231212,
      112232,
      122132,
      122231,
      113222,
      123122,
      123221,
      223211,
      221132,
      221231,
      213212,
      223112,
      312131,
      311222,
      321122,
      321221,
      312212,
      322112,
      322211,
      212123,
      212321,
      232121,
      111323,
      131123,
      131321,
      112313,
      132113,
      132311,
      211313,
      231113,
      231311,
      112133,
      112331,
      132131,
      113123,
      113321,
      133121,
      313121,
      211331,
      231131,
      213113,
      213311,
      213131,
      311123,
      311321,
      331121,
      312113,
      312311,
      332111,
      314111,
      221411,
      431111,
      111224,
      111422,
      121124,
      121421,
      141122,
      141221,
      112214,
      112412,
      122114,
      122411,
      142112,
      142211,
      241211,
      221114,
      413111,
      241112,
      134111,
      111242,
      121142,
      121241,
      114212,
      124112,
      124211,
      411212,
      421112,
      421211,
      212141,
      214121,
      412121,
      111143,
      111341,
      131141,
      114113,
      114311,
      411113,
      411311,
      113141,
      114131,
      311141,
      411131,
      211412,
      211214,
      211232,
      2331112,
    };
  }
}
