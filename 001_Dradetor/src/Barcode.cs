/*
 * Converts a text into Code 128 bar rectangles. The text is split into runs of digits, control
 * characters and letters/punctuation, and each run gets a code set (A, B or C). Each run's
 * characters become symbol values, with a start value first and switch or shift values between
 * runs. The values plus a weighted checksum and the stop symbol are drawn as rectangles from the
 * width table. A readable trace of the chosen values is kept alongside for Dump().
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Flux.API;
using Pline = Flux.API.Pline;

namespace Dradetor
{
    public class Barcode
    {
        /// <summary>
        /// Only entry point. A blank text gives a barcode with no rectangles.
        /// </summary>
        public static Barcode Encode(string text, double barH)
        {
            return new Barcode(text, barH);
        }

        public readonly double Height;
        /// <summary>
        /// One closed rectangle per dark bar, left to right, spanning y from 0 up to Height.
        /// </summary>
        public List<Pline> Data { get; } = new List<Pline>();

        private List<int> Values = new List<int>();
        /// <summary>
        /// Trace text added during GetBarcodeValues, such as "[CodeB 104]" or "[12]", and joined by
        /// Dump().
        /// </summary>
        private readonly List<string> mDump = new List<string>();

        private Barcode(string text, double barH)
        {
            Height = barH;
            Text = text;
            // The first bar starts 10 stroke widths right of x 0; nothing is added after the stop
            // symbol.
            QuietZone = StrokeThickness * 10;
            // Returning here leaves Values empty, so DrawCode128 never reads Values[0] of an empty
            // list.
            if (text.IsBlank()) return;
            DrawCode128();
        }

        private string Text { get; }

        private static double StrokeThickness => 1;
        private readonly double QuietZone;

        private void DrawBars(int value, ref double x)
        {
            // Each decimal digit of the table entry is a width in strokes, with bars on even
            // positions and spaces on odd ones. For an entry 212222 starting at x, bars cover
            // x..x+2, x+3..x+5 and x+7..x+9, and x ends 11 further on.
            var str = sWidths[value].ToString();
            var w = str.Length;
            for (var i = 0; i < w; i++)
            {
                var width = (str[i] - 48) * StrokeThickness;
                if (i % 2 == 0)
                {
                    Data.Add(Pline.MakeRectangle(new Flux.API.Bound2(new Point2(x, 0), new Point2(x + width, Height))));
                }
                x += width;
            }
        }

        private void DrawCode128()
        {
            double xPos = QuietZone;
            Values = GetBarcodeValues();
            // Weighted sum: the start value counts once, and the symbol at index i (idx begins at
            // 0) counts i times. For "12345" the values are 105, 12, 34, 100, 21, so the sum is
            // 105+12+68+300+84 = 569, and 569 % 103 gives check symbol 54.
            var chk = Values[0];
            var idx = 0;

            foreach (var val in Values)
            {
                DrawBars(val, ref xPos);
                chk += val * idx++;
            }

            DrawBars(chk % 103, ref xPos);
            // Entry 106 is the stop pattern, whose seven digits end the code.
            DrawBars(106, ref xPos);
        }
        
        public string Dump()
        {
            return "Barcode text: "+Text+"\n\n"+string.Join(" ", mDump);
        }

        private List<int> GetBarcodeValues()
        {
            // For "AB12CD" this gives "AB", "12" and "CD". codeBlocks may gain extra blocks during
            // the loop, which is why blockLenth is kept as a local count.
            var codeBlocks = SplitByCodeSet128(Text);
            var blockLenth = codeBlocks.Count;
            var curType = EBarType.Code128Auto;
            var prevType = curType;
            var vals = new List<int>();
            var wasShift = false;
            for (int i = 0; i < blockLenth; i++)
            {
                // A digit run must be at least 4 long at either end of the text and 6 long in the
                // middle to use code C. So the "12" in "AB12CD" stays in code B, and no switch is
                // needed.
                var size = i == 0 || i == blockLenth - 1 ? 4 : 6;
                var subCode = codeBlocks[i];
                var len = subCode.Length;
                //  C-128 encodes digits two-at-a-time in Subtype C, so any 'odd' remaining digits will be moved over.
                // We should only switch to code C if we have at least 4 digits (even numbers), or we have odd digits at least size type.
                if (subCode.All(c => c.IsDigit()) && len >= size)
                {
                    curType = EBarType.Code128C;
                }
                else
                {
                    // Runs of only control characters get code A (103); every other run, including
                    // short digit runs, gets code B (104).
                    curType = (EBarType) (subCode.All(char.IsControl) ? 103 : 104);
                }

                // The first block's type is also the start symbol (103, 104 or 105).
                if (i == 0)
                {
                    vals.Add((int) curType);
                    Dump(curType, mDump);
                }

                if (prevType != curType && i > 0)
                {
                    // A single punctuation character between non-C runs counts as a shift. While
                    // wasShift stays true, prevType is not advanced, so the following block is
                    // compared with the set that was in use before the shift.
                    wasShift = prevType != EBarType.Code128C && len == 1 && !char.IsLetterOrDigit(subCode[0]);
                    var switcher = SwitchCode(prevType, curType, wasShift);
                    vals.Add(switcher);
                    Dump(curType, mDump, wasShift, switcher);
                }

                switch (curType)
                {
                    case EBarType.Code128A:
                        subCode.ForEach(c =>
                        {
                            // Control characters 0–31 map to 64–95. Any character that would reach
                            // 96 or more is dropped without an error.
                            var r = c + 64;
                            if (r < 96)
                            {
                                vals.Add(r);
                                Dump(c, r, mDump);
                            }
                        });
                        break;
                    case EBarType.Code128C:
                        var odd = len % 2 != 0;
                        // Digits are taken in pairs, so "1234" gives 12 and 34 with no trace
                        // number. Only len / 2 pairs are read, so an odd last digit is left out
                        // here.
                        IntExtensions.Generate(len / 2).Select(ix => subCode.Substring(ix * 2, 2)).ForEach(a =>
                        {
                            if (int.TryParse(a, out var r))
                            {
                                if (r < 100)
                                {
                                    vals.Add(r);
                                    Dump(a, 0, mDump);
                                }
                            }
                        });
                        if (odd)
                        {
                            // If we have an Odd digit set, we move it over to the next orignal block
                            // that is just coming (if available) or we create a new otherwise.
                            var single = subCode.Substring(len - 1, subCode.Length - (len - 1));
                            // The leftover digit is removed here and later coded in the next
                            // block, or in a new block added after this one.
                            codeBlocks[i] = codeBlocks[i].Remove(len - 1);
                            // The leftover digit is put at the front of the next block unless that
                            // block is all control characters. Otherwise it becomes its own block,
                            // which the loop then visits. For "12345" the extra block "5" is
                            // encoded in code B after switch 100.
                            if (i + 1 < blockLenth && !codeBlocks[i + 1].All(char.IsControl))
                            {
                                codeBlocks[i + 1] = codeBlocks[i + 1].Insert(0, single);
                            }
                            else
                            {
                                codeBlocks.Insert(i + 1, single);
                                blockLenth++;
                            }
                        }
                        break;
                    case EBarType.Code128B:
                        subCode.ForEach(c =>
                        {
                            // A space maps to 0 and '~' to 94. Characters that map to 95 or more
                            // are dropped.
                            var r = c - 32;
                            if (r < 95)
                            {
                                vals.Add(r);
                                Dump(c, r, mDump);
                            }
                        });
                        break;
                }

                if (!wasShift)
                {
                    prevType = curType;
                }
            }
            return vals;
        }

        private static List<string> SplitByCodeSet128(string s)
        {
            var list = new List<string> {""};
            for (var i = 0; i < s.Length; i++)
            {
                var @char = s[i];
                list[list.Count-1] += @char;
                // A new empty block starts whenever two neighbours fail SameCodeSet, so every
                // block is a maximal run of one kind.
                if (i + 1 < s.Length && !SameCodeSet(s[i], s[i + 1])) list.Add(string.Empty);
            }
            return list;
        }

        private static bool SameCodeSet(char c, char other)
        {
            // Punctuation and symbols are anything that is neither a letter, a digit nor a control
            // character.
            bool IsSpecial(char @char) => !char.IsLetterOrDigit(@char) && !char.IsControl(@char);
            // Digits group only with digits, and control characters only with control characters.
            // Letters and punctuation group with each other, in either order.
            switch (true)
                {
                    case true when c.IsDigit() && other.IsDigit():
                        return true;
                    case true when char.IsControl(c) && char.IsControl(other):
                        return true;
                    case true when char.IsLetter(c):
                        if (char.IsLetter(other) || IsSpecial(other)) return true;
                        break;
                    case true when IsSpecial(c):
                        if (IsSpecial(other) || char.IsLetter(other)) return true;
                        break;
                }
            return false;
        }

        /// <summary>
        /// Returns the switch or shift symbol that moves from set o to set n. A shift (98) is used
        /// only between A and B. The Auto case returns 0 but is never reached, because switching
        /// needs i &gt; 0.
        /// </summary>
        private static int SwitchCode(EBarType o, EBarType n, bool shift=false)
        {
            switch (o)
            {
                case EBarType.Code128A:
                    return n == EBarType.Code128B ? (shift ? 98 : 100) : 99;
                case EBarType.Code128B:
                    return n == EBarType.Code128A ? (shift ? 98 : 101) : 99;
                case EBarType.Code128C:
                    return n == EBarType.Code128B ? 100 : 101;
                case EBarType.Code128Auto:
                default:
                    return 0;
            }
        }

        private static string CVal(string s, int val)
        {
            return val > 0 ? "[" + s + " " + val + "]" : "[" + s + "]";
        }

        private static void Dump(EBarType b, List<string> dump, bool shift = false , int val = 0)
        {
            // The letter is the last character of the enum name. The number is the set's start
            // value, or val when shift is true; for example, "[ShiftB 98]".
            dump.Add($"[{(shift ? "Shift" : "Code")}{b.ToString().Last()} {(int) (shift ? (EBarType) val : b)}]");
        }

        private static void Dump(string s, int val, List<string> dump)
        {
            dump.Add(CVal(s, val));
        }

        private static void Dump(char c, int val, List<string> dump)
        {
            Dump(c.ToString(), val, dump);
        }

        /// <summary>
        /// Values A–C equal the Code 128 start symbols, so the casts in GetBarcodeValues double as
        /// start codes.
        /// </summary>
        private enum EBarType
        {
            Code128Auto = 0,
            Code128A = 103,
            Code128B = 104,
            Code128C = 105
        }

        #region Widths
        // stop = '2331112' has value 106
        private static readonly int[] sWidths =
        {
            212222, 222122, 222221, 121223, 121322, 131222, 122213,
            122312, 132212, 221213, 221312, 231212, 112232, 122132,
            122231, 113222, 123122, 123221, 223211, 221132, 221231,
            213212, 223112, 312131, 311222, 321122, 321221, 312212,
            322112, 322211, 212123, 212321, 232121, 111323, 131123,
            131321, 112313, 132113, 132311, 211313, 231113, 231311,
            112133, 112331, 132131, 113123, 113321, 133121, 313121,
            211331, 231131, 213113, 213311, 213131, 311123, 311321,
            331121, 312113, 312311, 332111, 314111, 221411, 431111,
            111224, 111422, 121124, 121421, 141122, 141221, 112214,
            112412, 122114, 122411, 142112, 142211, 241211, 221114,
            413111, 241112, 134111, 111242, 121142, 121241, 114212,
            124112, 124211, 411212, 421112, 421211, 212141, 214121,
            412121, 111143, 111341, 131141, 114113, 114311, 411113,
            411311, 113141, 114131, 311141, 411131, 211412, 211214,
            211232, 2331112
        };
        #endregion
    }
}
