/*
 * Applies text rewrites to an NC listing whose lines carry a nine-character prefix before the NC
 * words. GetCodeFinisherType scans CFIN for marker strings, returns one number per marker found,
 * and points ActiveLSTCode at CFIN so the file-based steps start from the input.
 * ConvertZeroWJ_G821Format, RemoveLast2Lines and StartXYSwap work on the CODELIST and
 * CODE_OUT_LIST lists. MakeSliceSubProgram and STOPA_MAT_Name_Replace reread the file at
 * ActiveLSTCode. Each step writes CFOUT, and most point ActiveLSTCode at it. GetCodeInfo parses
 * one line into the shared NCData map, which StartXYSwap and GetNVal read straight after each
 * call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using Atom;
using System.Windows.Forms;

namespace SolroVia
{
    /// <summary>
    /// Post-processes one Valdano LST program. Each public step reads CODELIST or the file named by
    /// ActiveLSTCode, writes CFOUT, and usually points ActiveLSTCode at CFOUT so the next step
    /// works on its result.
    /// </summary>
    class ValdanoSwapXY_Slice : CFStart
    {
        /// <summary>
        /// Off until a START_TEXT line has gone by, and off again from a STOP_TEXT line; being a
        /// field, it carries over between StartXYSwap calls.
        /// </summary>
        bool StartActive;
        /// <summary>
        /// Path that MakeSliceSubProgram and STOPA_MAT_Name_Replace read; it is null until
        /// GetCodeFinisherType or a step sets it.
        /// </summary>
        string ActiveLSTCode;
        /// <summary>
        /// Written only by GetCodeInfo, which clears it first, so it always holds the words of the
        /// last parsed line; the ordered dictionary keeps those words in line order for the swap.
        /// </summary>
        OrderedDictionary NCData = new OrderedDictionary();
        /// <summary>
        /// A line containing any of these substrings is copied by StartXYSwap without being
        /// swapped.
        /// </summary>
        string[] IgnoreStrArray = new string[] { ";", "MSG", "TC_" };
        /// <summary>
        /// Scratch space for one swapped line: the string fields collect the rebuilt words, and Yd
        /// and Jd receive the parsed values that get negated.
        /// </summary>
        struct Param
        {
            public string X;
            public string Y;
            public string I;
            public string J;
            public double Xd;
            public double Yd;
            public double Id;
            public double Jd;
        }
        Param V;
        /// <summary>
        /// Empties the word strings before each swapped line so that a word missing from that line
        /// is not carried over from the previous one; the doubles need no reset because they are
        /// only read right after TryParse writes them.
        /// </summary>
        void FlushV()
        {
            V.X = "";
            V.Y = "";
            V.I = "";
            V.J = "";
        }
        /// <summary>
        /// The numbers come in a fixed order (1, 2, 3, 4, 100), each at most once, one for each
        /// marker found anywhere in the text; a file with no marker gives an empty list.
        /// </summary>
        public List<int> GetCodeFinisherType()
        {
            List<int> ActiveCFNum = new List<int>();
            string ActiveCode = File.ReadAllText(CFIN); ;
            ActiveLSTCode = CFIN;
            //YAxisRepo
            if (ActiveCode.Contains("$YAxisRepoActive$"))
            {
                ActiveCFNum.Add(1);
            }

            //SliceSheet
            if (ActiveCode.Contains(";---$SliceSheetStart$"))
            {
                ActiveCFNum.Add(2);
            }

            //Laser LSV Safety Exit
            if (ActiveCode.Contains("$DeleteLast2Lines$"))
            {
                ActiveCFNum.Add(3);
            }

            //Convert G821SoftWireJoint
            if (ActiveCode.Contains(";---$G821_SoftWireJoint$"))
            {
                ActiveCFNum.Add(4);
            }
            if (ActiveCode.Contains("<+<|STOPA_MAT_INFO|"))
            {
                ActiveCFNum.Add(100);
            }
            return ActiveCFNum;
        }
        //Convert MJ into G821 when total X and Y move is 0;
        public void ConvertZeroWJ_G821Format()
        {
            bool searchTarget = true;
            List<string> ZeroUJCode = new List<string>();
            // Picks up the previous step's output when there is one; the copy keeps the Clear
            // below from emptying CODELIST too.
            if (CODE_OUT_LIST.Count() != 0)
            {
                CODELIST = new List<string>(CODE_OUT_LIST);
            }
            CODE_OUT_LIST.Clear();
            // TakeWhile stops at the first BEGIN_PROGRAMM line, so only the lines before it are
            // collected.
            CODE_OUT_LIST.AddRange(CODELIST.TakeWhile(x =>
            {
                if(searchTarget && x.Contains("BEGIN_PROGRAMM"))
                {
                    searchTarget = false;
                }
                return searchTarget;
            }));
            // Drops the first line of the file, so at least one line must come before
            // BEGIN_PROGRAMM.
            CODE_OUT_LIST.RemoveAt(0);
            List<string> SelectCODELIST = CODELIST.GetRange(CODE_OUT_LIST.Count() + 1, CODELIST.Count() - CODE_OUT_LIST.Count() - 1);
            for (int i = 0; i < SelectCODELIST.Count(); i++)
            {
                // A candidate block is the line after TC_LASER_OFF plus every ;LEAD-IN line among
                // the eight lines starting at the laser-off line.
                if (SelectCODELIST[i].Contains("TC_LASER_OFF"))
                {
                    ZeroUJCode = new List<string>();
                    if (i + 1 < SelectCODELIST.Count())
                    {
                        ZeroUJCode.Add(SelectCODELIST[i + 1]);
                    }
                    for (int j = i; j < i + 8 && j < SelectCODELIST.Count(); j++)
                    {
                        if (SelectCODELIST[j].Contains(";LEAD-IN"))
                        {
                            ZeroUJCode.Add(SelectCODELIST[j]);
                        }
                    }
                    // At least two lines are needed, so a laser-off with no lead-in within reach
                    // is left alone.
                    if (ZeroUJCode.Count > 1)
                    {
                        if (IsZeroWidthMJ(ZeroUJCode))
                        {
                            // The line before the laser-off gets G821. The do-while then deletes
                            // from the laser-off line up to the line containing the text of the
                            // last collected lead-in, and the RemoveAt after it deletes that line
                            // as well.
                            SelectCODELIST[i - 1] += " G821";
                            do
                            {
                                SelectCODELIST.RemoveAt(i);
                            } while (!SelectCODELIST[i].Contains(ZeroUJCode[ZeroUJCode.Count-1]));
                            SelectCODELIST.RemoveAt(i);
                        }
                    }
                }
            }
            CODE_OUT_LIST.AddRange(SelectCODELIST);
            File.WriteAllLines(CFOUT, CODE_OUT_LIST.ToArray());
            ActiveLSTCode = CFOUT;
        }
        /// <summary>
        /// Adds up the first X number and the first Y number found after the prefix of each line;
        /// numbers that fail to parse, such as a lone "X-", are skipped.
        /// </summary>
        bool IsZeroWidthMJ(List<string> NcSnippet)
        {
            double XWidth = 0.0;
            double YWidth = 0.0;
            string XPattern = @"X[0-9.-]+";
            string YPattern = @"Y[0-9.-]+";
            foreach (string NCLine in NcSnippet)
            {
                Match measure = Regex.Match(NCLine.Substring(9),XPattern);
                double move;
                if (measure.Success)
                {
                    if(double.TryParse(measure.Value.Trim('X'), out move))
                    {
                        XWidth += move;
                    }
                }
                measure = Regex.Match(NCLine.Substring(9), YPattern);
                if (measure.Success)
                {
                    if (double.TryParse(measure.Value.Trim('Y'), out move))
                    {
                        YWidth += move;
                    }
                }
            }
            // Rounding to three decimals lets moves such as X5.0 and X-5.0004 still total zero:
            // 5.0 - 5.0004 = -0.0004, which rounds to 0.
            if (Math.Round(XWidth,3) == 0 && Math.Round(YWidth,3) == 0)
            {
                return true;
            }
            return false;
        }
        //delete last 2 line of NCFile. Even though we delete laser safe exit from boundary of mm(if you tick cross)  or bamo template(if laser safe exit a normal boundary point).
        //we can't guarantee last motion is always yexit. so the most safe way is to delete last 2 line directly. 
        public void RemoveLast2Lines()
        {
            // Unlike ConvertZeroWJ_G821Format, this shares the list instead of copying it, so the
            // removals below also change CODE_OUT_LIST.
            if (CODE_OUT_LIST.Count() != 0)
            {
                CODELIST = CODE_OUT_LIST;
            }
            // Walks back from the end, skipping lines that are blank after the prefix, and removes
            // the last two lines that have content. Example: a list ending in "00000000 A",
            // "00000000 B", "00000000 " loses B and then A.
            int i = CODELIST.Count() - 1;
            int nNum = 0;
            do
            {
                if (CODELIST[i].Substring(9).Trim() != "")
                {
                    CODELIST.RemoveAt(i);
                    nNum++;
                }
                i--;
            } while (nNum < 2);
            File.WriteAllLines(CFOUT, CODELIST.ToArray());
            ActiveLSTCode = CFOUT;
            // Keeps CODE_OUT_LIST on the trimmed list for the next in-memory step.
            CODE_OUT_LIST = CODELIST;
        }
        /// <summary>
        /// Reads CODELIST and appends to CODE_OUT_LIST without clearing it, so anything already
        /// there stays in front of the swapped lines. Lines between START_TEXT and STOP_TEXT that
        /// contain an X or a Y, and none of the IgnoreStrArray strings, are rebuilt from their
        /// parsed words.
        /// </summary>
        public void StartXYSwap()
        {
            foreach (string Code in CODELIST)
            {
                string SwapCode = Code;
                // Checked before the swap, so the STOP_TEXT line itself is copied unchanged;
                // START_TEXT is checked after the swap for the same reason, and swapping begins on
                // the next line.
                if (Code.Contains("STOP_TEXT")) { StartActive = false; }
                if (StartActive)
                {
                    bool bMachineMessage = true;
                    foreach (string s in IgnoreStrArray)
                    {
                        if (Code.Contains(s))
                        {
                            bMachineMessage = false;
                        }
                    }
                    if (bMachineMessage)
                    {
                        // The test covers the whole line, prefix included, so an X or Y letter
                        // anywhere sends the line through the parser.
                        if (Code.Contains("X") || Code.Contains("Y"))
                        {
                            GetCodeInfo(Code.Substring(9));
                            SwapCode = "00000000 ";
                            FlushV();
                            foreach (DictionaryEntry NcParam in NCData)
                            {
                                string Key = NcParam.Key.ToString();
                                string Value = NcParam.Value.ToString();
                                switch (Key)
                                {
                                    case "G":
                                    case "N":
                                        SwapCode += Key + Value;
                                        break;
                                    // GetCodeInfo drops spaces, so "TRANS X10" parses as key
                                    // TRANSX and comes out as "TRANS Y10".
                                    case "TRANSX":
                                    case "X":
                                        V.Y = "Y" + Value;
                                        if (Key == "TRANSX")
                                        {
                                            SwapCode += ("TRANS ");
                                        }
                                        break;
                                    // Y becomes X with its sign flipped, while X becomes Y
                                    // unchanged; a Y value that does not parse is moved without
                                    // negation. Example: "N10G01X5Y2.5" becomes "00000000
                                    // N10G01X-2.5Y5".
                                    case "Y":
                                        if (double.TryParse(Value, out V.Yd))
                                        {
                                            V.Yd *= -1;
                                            Value = Math.Round(V.Yd, 4, MidpointRounding.ToEven).ToString();
                                        }
                                        V.X = "X" + Value;
                                        break;
                                    case "I":
                                        V.J = "J" + Value;
                                        break;
                                    case "J":
                                        if (double.TryParse(Value, out V.Jd))
                                        {
                                            V.Jd *= -1;
                                            Value = Math.Round(V.Jd, 4, MidpointRounding.ToEven).ToString();
                                        }
                                        V.I = "I" + Value;
                                        break;
                                }
                            }
                            SwapCode += V.X + V.Y + V.I + V.J;
                        }
                    }
                }
                if (Code.Contains("START_TEXT")) { StartActive = true; }
                // Lines holding the $YAxisRepoActive$ marker are dropped from the output.
                if (!SwapCode.Contains("$YAxisRepoActive$"))
                {
                    CODE_OUT_LIST.Add(SwapCode);
                }
            }
            File.WriteAllLines(CFOUT, CODE_OUT_LIST.ToArray());
            ActiveLSTCode = CFOUT;
        }
        /// <summary>
        /// Example: "N120G01X5" gives 120, and a line not starting with N gives 777. The call
        /// overwrites NCData through GetCodeInfo.
        /// </summary>
        int GetNVal(string NcLine)
        {
            if (NcLine.StartsWith("N"))
            {
                GetCodeInfo(NcLine);
                return Convert.ToInt32(NCData["N"].ToString());
            }
            return 777;
        }
        /// <summary>
        /// Moves each block between $SliceSheetStart$ and $SliceSheetEnd$ out of the main program
        /// into a separate list and leaves an N line naming SP{n}slicing in its place. The
        /// collected blocks are then inserted before each DA line containing ,'HP',.
        /// </summary>
        public void MakeSliceSubProgram()
        {
            bool SliceSheetActive = false;
            List<string> SliceSheetCode = new List<string>();
            CODELIST = File.ReadAllLines(ActiveLSTCode).ToList();
            CODE_OUT_LIST.Clear();
            int SliceSheetIndex = 1;
            bool InsertDA = false;
            int loopIndex;
            for (int i = 0; i < CODELIST.Count(); i++)
            {
                if (CODELIST[i].Contains("$SliceSheetEnd$"))
                {
                    CODELIST.RemoveAt(i);
                    SliceSheetActive = false;
                }
                if (SliceSheetActive)
                {
                    // The DA header and START_TEXT open each block once. They use the same
                    // SliceSheetIndex as the N line inserted at that block's start marker, and the
                    // index is advanced afterwards.
                    if (InsertDA)
                    {
                        SliceSheetCode.Add(String.Format("00000000 DA,'SP{0}slicing','UP','',0.27,'LST',1,0", SliceSheetIndex));
                        SliceSheetCode.Add("00000000 START_TEXT");
                        InsertDA = false;
                        SliceSheetIndex++;
                    }
                    // The line is moved into the block and the index is stepped back, because the
                    // removal shifts the next line into position i.
                    SliceSheetCode.Add(CODELIST[i]);
                    CODELIST.RemoveAt(i);
                    i--;
                }
                // The start marker is removed, then the scan moves forward to the first line
                // containing G01. An N line is inserted after it, numbered with that line's N plus
                // 10, and G01 is stripped from the found line. Example: "00000000 N40G01X5" at
                // index 1 leaves "00000000 N40X5" followed by "00000000 N50SP1slicing".
                if (CODELIST[i].Contains("$SliceSheetStart$"))
                {
                    SliceSheetActive = true;
                    InsertDA = true;
                    CODELIST.RemoveAt(i);
                    do
                    {
                        if (CODELIST[i].Contains("G01"))
                        {
                            CODELIST.Insert(i + 1, String.Format("00000000 N{0}SP{1}slicing", GetNVal(CODELIST[i].Substring(9)) + 10, SliceSheetIndex));
                        }
                        i++;
                    } while (!CODELIST[i - 1].Contains("G01"));
                    CODELIST[i - 1] = CODELIST[i - 1].Replace("G01", "");
                }
            }
            //delete exitlead
            for (loopIndex = 0; loopIndex < 3 * (SliceSheetIndex - 1); loopIndex++)
            {
                // Three lines per block come off the end; SliceSheetIndex ends one past the number
                // of blocks, so two blocks remove 3 * (3 - 1) = 6 lines.
                CODELIST.RemoveAt(CODELIST.Count() - 1);
            }
            //adjust DA line
            foreach (string NcLine in CODELIST)
            {
                // The blocks go in ahead of every DA line containing ,'HP', so a program with two
                // such lines gets them twice.
                if (NcLine.Contains(",'HP',")){
                    if (NcLine.Substring(9).StartsWith("DA,"))
                    {
                        CODE_OUT_LIST.AddRange(SliceSheetCode);
                    }
                }
                CODE_OUT_LIST.Add(NcLine);
            }
            File.WriteAllLines(CFOUT, CODE_OUT_LIST.ToArray());
            ActiveLSTCode = CFOUT;
        }
        /// <summary>
        /// Splits an NC word string into key/value pairs. A key is a run of letters or symbols, the
        /// value is the text up to the next key, and ( ) _ and spaces are skipped. For example,
        /// "N10G01X5.2" gives N=10, G=01, X=5.2. A key repeated on one line keeps its first place
        /// and carries the later words too, so "G01G41X5" gives G=01G41, X=5.
        /// </summary>
        void GetCodeInfo(string NCLine)
        {
            string Key = "";
            string Value = "";
            bool bKeyReady = false;
            bool bValueReady = false;
            NCData.Clear();
            foreach (char C in NCLine.ToUpper().ToCharArray())
            {
                if ((C != '(') && (C != ')') && (C != '_') && (C != ' '))
                {
                    // Minus and period are neither letters nor symbols, so they join the value;
                    // plus and equals count as symbols, so they start or extend a key.
                    if (Char.IsLetter(C) || Char.IsSymbol(C))
                    {
                        if (bValueReady && bKeyReady)
                        {
                            NCData[Key] = NCData.Contains(Key) ? NCData[Key] + Key + Value : Value;
                            Key = "";
                        }
                        Key += C.ToString();
                        Value = "";
                        bKeyReady = true;
                        bValueReady = false;
                    }
                    else
                    {
                        Value += C.ToString();
                        bValueReady = true;
                    }
                }
            }
            // A trailing key with no value is not stored.
            if (bValueReady && bKeyReady)
            {
                NCData[Key] = NCData.Contains(Key) ? NCData[Key] + Key + Value : Value;
            }
        }

        /// <summary>
        /// Finds the first STOPA_MAT_INFO token, a run with no whitespace, and splits it on '|':
        /// field 2 holds a quoted value, field 3 an ini file name under the startup folder, and
        /// field 4 a key. Field 2 is replaced by what IniFile returns from the SheetLocation
        /// section for the key and the unquoted field 2. When the ini file is missing, ST040 is
        /// used and a message box is shown. Without a token, nothing is written and ActiveLSTCode
        /// keeps its value.
        /// </summary>
        public void STOPA_MAT_Name_Replace()
        {
            string CodeBuffer = File.ReadAllText(ActiveLSTCode);
            string MatDetPat = @"<\+<\|STOPA_MAT_INFO\|\S*\|>\+>";
            Match MatDetMatch = Regex.Match(CodeBuffer, MatDetPat);
            IniFile MatInfo;
            if (MatDetMatch.Success)
            {
                string[] patterns = MatDetMatch.Value.Split('|');
                if (File.Exists(Application.StartupPath + "\\" + patterns[3]))
                {
                    MatInfo = new IniFile(Application.StartupPath + "\\" + patterns[3]);
                    patterns[2] = MatInfo.SetSection("SheetLocation").GetS(patterns[4], patterns[2].Trim('\''));
                }
                else
                {
                    patterns[2] = "ST040";
                    MessageBox.Show(patterns[3] + " file is missing in " + Application.StartupPath);
                }
                // Every token in the text is replaced, each with the value taken from the first
                // one, wrapped in single quotes.
                CodeBuffer = Regex.Replace(CodeBuffer, MatDetPat, "\'" + patterns[2] + "\'");
                File.WriteAllText(CFOUT, CodeBuffer);
                ActiveLSTCode = CFOUT;
            }
             
        }

    }
}
