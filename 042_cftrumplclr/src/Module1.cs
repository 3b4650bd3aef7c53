/*
 * Rewrites a text program read from cf_in.tmp in the application directory, writes the result to
 * cf_out.tmp, and can run helper programs before and after. GetFile loads ordinary lines into the
 * 1-based MainLine array and turns marker lines into flags, counts and lookup tables held in
 * static fields. Main then runs each enabled pass in a fixed order, and SaveFile writes every
 * non-empty line. Most passes rebuild the text by appending to TmpLine through AddTmp and swapping
 * it in with Tmp2Main; others edit MainLine in place. In retry mode each subprogram block is
 * written twice, once filtered under a new number, and the main program's call lines are
 * renumbered to match; otherwise markers are stripped and the last laser-off code of each block
 * can be changed.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace cftrumpl_clr
{
    /// <summary>
    /// All members are static, so every pass works on the shared MainLine array and counters, and
    /// Main's call order decides what each pass sees.
    /// </summary>
    [StandardModule]
    sealed class Module1
    {
        private struct TypeMainPara
        {
            public int Counter1;
            public int Base2;
            public int MainNO3;
            public int SubCallNo4;
            /// <summary>
            /// Derived, not read: (Counter1 + NowMaxSubProNo) * Base2 + MainNO3 when Base2 is
            /// non-zero, else SubCallNo4 + NowMaxSubProNo.
            /// </summary>
            public int ChgLNo;
        }

        private struct TypeMainData
        {
            public int[] MainLineNo;
            public int MainLineNoCnt;
            public TypeMainPara Para;
        }

        /// <summary>
        /// Line range of one subprogram block, from its DA,'...','UP' line (StartTxtNo) to its
        /// STOP_TEXT line (EndTxtNo), both as MainLine indices.
        /// </summary>
        private struct TypeSubData
        {
            public int SubNo;
            public int StartTxtNo;
            public int EndTxtNo;
            /// <summary>
            /// Index of the last line inside the block that contains TC_LASER_OFF(. It stays 0 when
            /// there is none, and 0 never equals a MainLine index that is checked, so no line is
            /// changed.
            /// </summary>
            public long LasLaserOffLno;
        }

        private struct TypeSliceData
        {
            public int StartTxtNo;
            public int EndTxtNo;
            /// <summary>
            /// Fields 1 and 2 of the start marker, kept as text and pasted unchanged into the G01
            /// move.
            /// </summary>
            public string PierceX;
            public string PierceY;
        }

        private struct TypePstr
        {
            public int SubNo;
            public string buf;
        }

        /// <summary>
        /// Every array below grows one slot at a time and is used from index 1. Slot 0 stays empty,
        /// and each *Cnt or *Max field holds the last used index.
        /// </summary>
        private static int SubArrayCnt = 0;
        private static TypeSubData[] SubArray;
        private static int MainArrayCnt = 0;
        private static TypeMainData[] MainArray;
        private static int MainStartTxtNo = 0;
        private static int MainEndTxtNo = 0;
        private static int SliceDataCnt = 0;
        private static TypeSliceData[] SliceData;
        /// <summary>
        /// The working program text. Each pass reads it and either edits it in place or replaces it
        /// through Tmp2Main.
        /// </summary>
        private static string[] MainLine;
        /// <summary>
        /// Output buffer filled by AddTmp and handed back to MainLine by Tmp2Main, which also
        /// empties it.
        /// </summary>
        private static string[] TmpLine;
        /// <summary>
        /// Holds the block that SliceSubPro moves to the end; ChgY2VectorOldType and
        /// AddPierceAfterM00 also clear it.
        /// </summary>
        private static string[] TmpBuf;
        private static int MainLineMax = 0;
        private static bool DorrivexSpecialFlag = false;
        private static bool RetryFlag = false;
        /// <summary>
        /// 0 until BEGIN_PROGRAMM, -1 after it, then the index of the first ZA,DA, line; the lines
        /// before that index form the header MakeRetryMain copies unchanged.
        /// </summary>
        private static short StText = 0;
        private static short ZaDaCnt = 0;
        private static int StepSeqNo = 10;
        private static int NowMaxSubProNo = 0;
        private static bool IsVapSplas = false;
        private static int TmpLineMax = 0;
        private static bool LastCutLaserOff2 = false;
        private static bool tcPartEndSts = false;
        private static bool SliceSubProType = false;
        private static int TmpBufMax = 0;
        private static int[] PierceAfterM00SubNo;
        private static int PierceAfterM00SubNoCnt = 0;
        private static bool PierceAfterM00Sw = false;
        private static int pY2VectorOldType = 0;
        private static TypePstr[] Pdat;
        private static int PDatCnt = 0;
        private static short CfCallCnt = 0;
        private static string[] CfCall;
        private static string pLiftMasterCompactBuf = "";
        private static short iTaiyouKouGyo = 0;

        [STAThread]
        public static void Main()
        {
            // Keeps a copy of the untouched input before ChkAOC_Marl may overwrite cf_in.tmp with
            // the output of CfAoc.exe.
            File.Copy(My.MyProject.Application.Info.DirectoryPath + "\\cf_in.tmp", My.MyProject.Application.Info.DirectoryPath + "\\cf_in_bak.tmp", true);

            // Must run before GetFile, because it can replace cf_in.tmp and GetFile then reads the
            // replaced content.
            ChkAOC_Marl();
            GetFile();
            // ChangeSheetGroup works on the loaded lines before either main pass, so the lines it
            // blanks are carried through both.
            if (DorrivexSpecialFlag)
                ChangeSheetGroup();
            // Retry mode needs at least one subprogram block; with none, neither main pass runs
            // and the lines keep their markers.
            if (RetryFlag)
            {
                if (SubArrayCnt > 0)
                    MakeRetryMain();
            }
            else
            {
                // SliceSubPro runs only after the no-retry pass, on lines whose markers are
                // already stripped.
                MakeNoRetryMain();
                if (SliceSubProType)
                    SliceSubPro();
            }
            // The following passes run on the result of either branch, in this order. ReNumber
            // comes after the passes that insert or remove lines, so its sequence covers the final
            // set of lines.
            if (PierceAfterM00Sw)
                AddPierceAfterM00();
            if (pY2VectorOldType == 1)
                ChgY2VectorOldType();
            if (iTaiyouKouGyo == 1)
                sbTaiyokougyo();
            if (StepSeqNo > 0)
                ReNumber();
            if (tcPartEndSts)
                ChgTcPartEnd();
            if (!(pLiftMasterCompactBuf == ""))
                ChgLiftMasterCompact();

            // SaveFile skips empty lines, which is how the lines blanked by ChangeSheetGroup leave
            // the output.
            SaveFile();
            MainLine = null;
            MainLineMax = 0;
            // Runs after SaveFile because each chained program starts from cf_out.tmp.
            if (CfCallCnt > 0)
                sbCfCall();
            ProjectData.EndApp();
        }

        private static void sbCfCall()
        {
            short cnt;
            string dorrovik_in;

            string dorrovik_out = My.MyProject.Application.Info.DirectoryPath + "\\cf_out.tmp";
            dorrovik_in = My.MyProject.Application.Info.DirectoryPath + "\\cf_in.tmp";
            // Each step copies the latest cf_out.tmp onto cf_in.tmp. Every program therefore reads
            // the previous one's output and writes cf_out.tmp for the next; with two entries, the
            // second sees what the first produced.
            for (cnt = 1; cnt <= CfCallCnt; cnt++)
            {
                File.Copy(dorrovik_out, dorrovik_in, true);
                // Keeps each step's input next to the application as cf_in.tmp.CfCall.1,
                // cf_in.tmp.CfCall.2 and so on.
                string hatsugenSakiBackup = My.MyProject.Application.Info.DirectoryPath + "\\cf_in.tmp.CfCall." + Strings.Format(cnt, null);
                File.Copy(dorrovik_in, hatsugenSakiBackup, true);
                // Both paths are wrapped in double quotes, so directories containing spaces still
                // reach the program as exactly two arguments.
                string arg = "\"" + dorrovik_in + "\" \"" + dorrovik_out + "\"";
                // CfCall entries are taken relative to the application directory, and GetFullPath
                // resolves any .. parts before the containment check.
                string exe = Path.GetFullPath(My.MyProject.Application.Info.DirectoryPath + "\\" + CfCall[cnt]);
                // An entry that resolves outside the directory is skipped; the next step then
                // copies the same cf_out.tmp again.
                if (!IsInsideFolder(My.MyProject.Application.Info.DirectoryPath, exe))
                    continue;
                // Waiting for exit keeps the steps strictly sequential, since each step's input is
                // the previous step's output file.
                var p = Process.Start(exe, arg);
                p.WaitForExit();
                System.Threading.Thread.Sleep(100);
                System.Windows.Forms.Application.DoEvents();
            }
            System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// Appends exactly one separator to the normalised base, so a base of D:\Tools matches
        /// D:\Tools\a.exe but not D:\ToolsX\a.exe. The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string fullPath)
        {
            string root = Path.GetFullPath(baseDir).TrimEnd('\\', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static void ChgY2VectorOldType()
        {
            string tmpLine;
            int pos;
            int subNo;
            TmpLineMax = 0;
            TmpBuf = null;
            // Each line holding @@OutPartYminMax@@ is cut at the marker and completed with the
            // matching Pdat text; other lines pass through unchanged.
            int limit = MainLineMax;
            for (int i = 1; i <= limit; i++)
            {
                pos = Strings.InStr(MainLine[i], "@@OutPartYminMax@@", CompareMethod.Binary);
                if (pos > 0)
                {
                    tmpLine = Strings.Mid(MainLine[i], 1, pos - 1);
                    string[] items = Strings.Split(MainLine[i], ",");
                    subNo = (int)Math.Round(Conversion.Val(items[3]));
                    // The first matching entry wins; with no match, the line keeps only the text
                    // before the marker.
                    for (pos = 1; pos <= PDatCnt; pos++)
                    {
                        if (subNo == Pdat[pos].SubNo)
                        {
                            tmpLine = tmpLine + Pdat[pos].buf;
                            break;
                        }
                    }
                    AddTmp(tmpLine);
                }
                else AddTmp(MainLine[i]);
            }
            // Pdat is released once the lines are rebuilt.
            Pdat = null;
            Tmp2Main();
        }

        private static void AddPierceAfterM00()
        {
            string tmpLine;
            short mode;
            int subCall;
            short flag;
            string piercePos;
            string[] items;

            int I;
            // This list is local to the call and is rebuilt from the current lines each time.
            int[] PierceAfterM00SubNo = null;
            int PierceAfterM00SubNoCnt = 0;

            TmpLineMax = 0;
            TmpBuf = null;

            flag = 0;
            mode = 0;
            tmpLine = "";
            piercePos = "";
            int limit = MainLineMax;
            // First pass: collects the sub numbers in field 2 of every @@PierceAfterM00Sub@@ line,
            // and takes field 2 of the last @@PierceAfterM00Move@@ line as the text of the pierce
            // move.
            for (int i = 1; i <= limit; i++)
            {
                flag = 0;
                if (Strings.InStr(MainLine[i], ",@@PierceAfterM00Sub@@", CompareMethod.Binary) > 0)
                {
                    items = Strings.Split(MainLine[i], ",");
                    PierceAfterM00SubNoCnt++;
                    PierceAfterM00SubNo = (int[])Utils.CopyArray(PierceAfterM00SubNo, new int[PierceAfterM00SubNoCnt + 1]);
                    PierceAfterM00SubNo[PierceAfterM00SubNoCnt] = (int)Math.Round(Conversion.Val(items[2]));
                }
                if (Strings.InStr(MainLine[i], ",@@PierceAfterM00Move@@,", CompareMethod.Binary) > 0)
                {
                    items = Strings.Split(MainLine[i], ",");
                    piercePos = items[2];
                }
            }
            mode = 0;
            // Second pass: all three kinds of marker line are left out of the output, and every
            // other line is copied.
            for (int i = 1; i <= limit; i++)
            {
                flag = 0;
                if (Strings.InStr(MainLine[i], ",@@PierceAfterM00Move@@,", CompareMethod.Binary) > 0)
                    flag = 1;
                if (Strings.InStr(MainLine[i], ",@@PierceAfterM00Sub@@", CompareMethod.Binary) > 0)
                    flag = 1;
                if (Strings.InStr(MainLine[i], ",@@PierceAfterM00Call@@", CompareMethod.Binary) > 0)
                {
                    // mode turns 1 after the first insertion, so the three pierce lines are added
                    // at most once.
                    if (mode == 0)
                    {
                        items = Strings.Split(MainLine[i], ",");
                        subCall = (int)Math.Round(Conversion.Val(items[2]));
                        for (I = 1; I <= PierceAfterM00SubNoCnt; I++)
                        {
                            if (PierceAfterM00SubNo[I] == subCall)
                            {
                                flag = 1;
                                break;
                            }
                        }
                        // The insertion goes where the first call line whose sub number is not in
                        // the list stood. Example: listed subs 3 and 4 with call lines for 3, 4
                        // and 7 put the comment, the move and M00 in place of the call line for 7.
                        // With an empty list, nothing is inserted.
                        if (flag == 0 & PierceAfterM00SubNoCnt > 0)
                        {
                            mode = 1;
                            tmpLine = "00000000 ;(==PIERCE AFTER M00==)";
                            AddTmp(tmpLine);
                            tmpLine = "00000000 " + piercePos;
                            AddTmp(tmpLine);
                            tmpLine = "00000000 M00";
                            AddTmp(tmpLine);
                        }
                    }
                    // Call marker lines are never copied, whether or not they triggered the
                    // insertion.
                    flag = 1;
                }
                if (flag == 0)
                    AddTmp(MainLine[i]);
            }
            PierceAfterM00SubNo = null;
            items = null;
            Tmp2Main();
        }

        private static void SliceSubPro()
        {
            int i;
            short mode = 0;
            // TmpBufMax restarts at 0, and the old TmpBuf slots are overwritten as the buffer
            // grows again.
            TmpBufMax = 0;
            TmpLineMax = 0;

            int limit = MainLineMax;
            // Moves the block from the line after the first ZA,DA, line up to and including the ED
            // line to the end of the text. Modes 0 and 1 copy the header, modes 2 to 4 collect
            // into TmpBuf, and mode 5 copies what follows.
            for (i = 1; i <= limit; i++)
            {
                switch (mode)
                {
                    case 0:
                        // Each mode's test is made before the line is stored, so the line that
                        // switches the mode still goes where the current mode sends it.
                        if (Strings.InStr(MainLine[i], "BEGIN_PROGRAMM", CompareMethod.Binary) > 0)
                            mode = 1;
                        AddTmp(MainLine[i]);
                        break;
                    case 1:
                        if (Strings.InStr(MainLine[i], "ZA,DA,", CompareMethod.Binary) > 0)
                            mode = 2;
                        AddTmp(MainLine[i]);
                        break;
                    case 2:
                        // Modes 2, 3 and 4 only track progress through the first DA,' line,
                        // ENDE_PROGRAMM and the ED line; all their lines go to TmpBuf alike.
                        if (Strings.InStr(MainLine[i], "DA,'", CompareMethod.Binary) > 0)
                            mode = 3;
                        AddTmpBufS(i);
                        break;
                    case 3:
                        if (Strings.InStr(MainLine[i], "ENDE_PROGRAMM", CompareMethod.Binary) > 0)
                            mode = 4;
                        AddTmpBufS(i);
                        break;
                    case 4:
                        // Matches only when the text from column 10, after the 9-character prefix,
                        // is exactly ED.
                        if (Operators.CompareString(Strings.Mid(MainLine[i], 10), "ED", false) == 0)
                            mode = 5;
                        AddTmpBufS(i);
                        break;
                    case 5:
                        AddTmp(MainLine[i]);
                        break;
                }
            }
            // If no ED line is found, every remaining line is buffered and appended here, which
            // leaves the order unchanged.
            int limit2 = TmpBufMax;
            for (i = 1; i <= limit2; i++)
                AddTmp(TmpBuf[i]);
            Tmp2Main();
        }

        /// <summary>
        /// Appends MainLine[i] to TmpBuf one slot at a time, keeping slot 0 unused like the other
        /// buffers.
        /// </summary>
        private static void AddTmpBufS(int i)
        {
            TmpBufMax++;
            TmpBuf = (string[])Utils.CopyArray(TmpBuf, new string[TmpBufMax + 1]);
            TmpBuf[TmpBufMax] = MainLine[i];
        }

        private static void MakeNoRetryMain()
        {
            string tmpLine;
            int i, j;
            int subEndTxt = 0;


            int limit = MainLineMax;
            for (i = 1; i <= limit; i++)
            {
                subEndTxt = 0;
                // subEndTxt is non-zero only when this line is the last TC_LASER_OFF( line of some
                // subprogram block.
                for (j = 1; j <= SubArrayCnt; j++)
                {
                    if (SubArray[j].LasLaserOffLno == i)
                    {
                        subEndTxt = i;
                        break;
                    }
                }
                tmpLine = MainLine[i];
                // With LastCutLaserOff2 set, only that last laser-off line of each block has
                // TC_LASER_OFF(1) turned into TC_LASER_OFF(2); earlier ones keep (1).
                if (LastCutLaserOff2)
                    if (subEndTxt > 0 & Strings.InStr(tmpLine, "TC_LASER_OFF", CompareMethod.Binary) > 0)
                        tmpLine = Strings.Replace(tmpLine, "TC_LASER_OFF(1)", "TC_LASER_OFF(2)", 1, -1, CompareMethod.Binary);
                // The markers are removed together with their surrounding commas, so
                // a,@@NoVerbo@@,b becomes ab.
                tmpLine = Strings.Replace(tmpLine, ",@@NoVerbo@@,", "", 1, -1, CompareMethod.Binary);
                tmpLine = Strings.Replace(tmpLine, ",@@VerboOnly@@,", "", 1, -1, CompareMethod.Binary);
                AddTmp(tmpLine);
            }
            Tmp2Main();
        }

        private static void MakeRetryMain()
        {
            string tmpLine;
            int subNo = 0;
            int j, i;

            int limit = MainArrayCnt;
            // Works out the new number for each call group. Example: NowMaxSubProNo 5, Counter1 3,
            // Base2 100 and MainNO3 7 give (3 + 5) * 100 + 7 = 807; with Base2 0 and SubCallNo4 12
            // the result is 17.
            for (i = 1; i <= limit; i++)
            {
                if (MainArray[i].Para.Base2 != 0)
                    MainArray[i].Para.ChgLNo = (MainArray[i].Para.Counter1 + NowMaxSubProNo) * MainArray[i].Para.Base2 + MainArray[i].Para.MainNO3;
                else
                {
                    MainArray[i].Para.ChgLNo = MainArray[i].Para.SubCallNo4 + NowMaxSubProNo;
                }
            }
            // The header before the first ZA,DA, line is copied as it is; that ZA,DA line itself
            // is replaced by the new one below.
            int limit2 = StText - 1;
            for (i = 1; i <= limit2; i++)
                AddTmp(MainLine[i]);
            // The count is twice the number of blocks plus one, so three blocks give 00000000
            // ZA,DA,7.
            subNo = SubArrayCnt * 2 + 1;
            tmpLine = "00000000 ZA,DA," + Strings.Format(subNo, null);
            AddTmp(tmpLine);

            int limit3 = SubArrayCnt;
            // Each block's new number is the ChgLNo of the group whose SubCallNo4 equals the
            // block's SubNo. With no such group, a message is shown and the block is written with
            // 0.
            for (i = 1; i <= limit3; i++)
            {
                subNo = 0;
                int limit4 = MainArrayCnt;
                for (j = 1; j <= limit4; j++)
                {
                    if (SubArray[i].SubNo == MainArray[j].Para.SubCallNo4)
                    {
                        subNo = MainArray[j].Para.ChgLNo;
                        break;
                    }
                }
                if (subNo == 0)
                    Interaction.MsgBox("SubProgram Call Error !! " + Strings.Format(SubArray[i].SubNo, null));
                // All retry copies are written first, then all original blocks, each original
                // keeping its own number.
                MakeRetrySub(i, subNo);
            }
            int limit5 = SubArrayCnt;
            for (i = 1; i <= limit5; i++)
                MakeNoRetrySub(i);
            // MakeMainLno rewrites the call lines in MainLine before the main section is copied,
            // and returns the highest rewritten index.
            int LastLno = 0;
            MakeMainLno(ref LastLno);

            // Lines from StText up to MainStartTxtNo - 1 reach the output only when they fall
            // inside a block range.
            int limit6 = MainEndTxtNo;
            for (i = MainStartTxtNo; i <= limit6; i++)
            {
                MakeNoRetry1Line(i, 0L);
                // The slice blocks go in right after the last rewritten call line. Each one opens
                // with the ENTRY_LASER comment, TRANS X0Y0, G90 and a G01 move to its PierceX and
                // PierceY, and closes with G90.
                if (i == LastLno)
                    if (SliceDataCnt > 0)
                    {
                        int limit7 = SliceDataCnt;
                        for (j = 1; j <= limit7; j++)
                        {
                            AddTmp("00000000 ;ENTRY_LASER:");
                            AddTmp("00000000 TRANS X0Y0");
                            AddTmp("00000000 G90");
                            tmpLine = "00000000 G01X" + SliceData[j].PierceX + "Y" + SliceData[j].PierceY;
                            AddTmp(tmpLine);
                            int limit8 = SliceData[j].EndTxtNo;
                            for (subNo = SliceData[j].StartTxtNo; subNo <= limit8; subNo++)
                                MakeRetry1Line(subNo, 0);
                            AddTmp("00000000 G90");
                        }
                    }
            }
            int limit9 = MainLineMax;
            // The tail after the main section is copied through MakeNoRetry1Line, which strips
            // markers and expands pierce lines.
            for (i = MainEndTxtNo + 1; i <= limit9; i++)
                MakeNoRetry1Line(i, 0L);
            Tmp2Main();
        }

        private static void MakeMainLno(ref int LastLno)
        {
            string tmpLine;
            int i, j, n;
            int limit = MainArrayCnt;
            for (i = 1; i <= limit; i++)
            {
                int limit2 = MainArray[i].MainLineNoCnt;
                for (j = 1; j <= limit2; j++)
                {
                    n = MainArray[i].MainLineNo[j];
                    tmpLine = MainLine[n];
                    // Each recorded call line keeps its 9-character prefix, and everything after
                    // it becomes L plus the group's ChgLNo, e.g. 00000000 L807.
                    tmpLine = Strings.Mid(tmpLine, 1, 9) + "L" + Strings.Format(MainArray[i].Para.ChgLNo, null);
                    MainLine[n] = tmpLine;
                    // LastLno starts from the caller's value, 0 here, so it ends as the highest
                    // call line index, or 0 when there are none.
                    if (LastLno < n)
                        LastLno = n;
                }
            }
        }

        /// <summary>
        /// Copies the block unchanged apart from marker stripping and pierce expansion. It passes
        /// the block's last laser-off index, so only that line can get TC_LASER_OFF(2).
        /// </summary>
        private static void MakeNoRetrySub(int SubNo)
        {
            int i;
            int limit = SubArray[SubNo].EndTxtNo;
            for (i = SubArray[SubNo].StartTxtNo; i <= limit; i++)
                MakeNoRetry1Line(i, SubArray[SubNo].LasLaserOffLno);
        }

        private static void MakeNoRetry1Line(int i, long ChgSubLasOffLno)
        {
            string tmpLine = MainLine[i];
            tmpLine = Strings.Replace(tmpLine, ",@@NoVerbo@@,", "", 1, -1, CompareMethod.Binary);
            tmpLine = Strings.Replace(tmpLine, ",@@VerboOnly@@,", "", 1, -1, CompareMethod.Binary);
            // Columns 1 to 9 are a fixed prefix kept as it is; only the text from column 10 is
            // rewritten.
            string aPara = Strings.Mid(tmpLine, 1, 9);
            string bPara = Strings.Mid(tmpLine, 10);
            // A pierce line is expanded and skips the laser-off change. Callers other than
            // MakeNoRetrySub pass 0, which matches no line.
            if (Strings.InStr(bPara, "<PIERCE>", CompareMethod.Binary) > 0)
            {
                string cPara = MakeNoRetryLineBuf(bPara);
                tmpLine = aPara + cPara;
            }
            else if (LastCutLaserOff2)
                if (i == ChgSubLasOffLno & Strings.InStr(bPara, "TC_LASER_OFF", CompareMethod.Binary) > 0)
                {
                    string cPara = Strings.Replace(bPara, "TC_LASER_OFF(1)", "TC_LASER_OFF(2)", 1, -1, CompareMethod.Binary);
                    tmpLine = aPara + cPara;
                }
            AddTmp(tmpLine);
        }

        private static string MakeNoRetryLineBuf(string buf)
        {
            string ret = buf;
            ret = Strings.Replace(ret, "<PIERCE>", "", 1, -1, CompareMethod.Binary);
            // Once <PIERCE> is removed, the text is P/L/T/template. Example:
            // 5/3/120/X<PM>Y<LM>Z<TN> gives X5Y3Z120; anything after a fourth slash is dropped.
            string[] items = Strings.Split(ret, "/");
            // The values are rounded and held as short, so they must stay within the short range.
            short lval = (short)Math.Round(Conversion.Val(items[1]));
            short pval = (short)Math.Round(Conversion.Val(items[0]));
            short tno = (short)Math.Round(Conversion.Val(items[2]));
            ret = Strings.Replace(items[3], "<PM>", Strings.Format(pval, null), 1, -1, CompareMethod.Binary);
            ret = Strings.Replace(ret, "<LM>", Strings.Format(lval, null), 1, -1, CompareMethod.Binary);
            ret = Strings.Replace(ret, "<TN>", Strings.Format(tno, null), 1, -1, CompareMethod.Binary);
            return ret;
        }

        private static string MakeRetryLineBuf(string buf, ref bool AddBol)
        {
            string ret = buf;
            ret = Strings.Replace(ret, "<PIERCE>", "", 1, -1, CompareMethod.Binary);
            string[] items = Strings.Split(ret, "/");
            // Unlike the no-retry version, L is always 0 and T always 400; only P comes from the
            // line.
            short lval = 0;
            short pval = (short)Math.Round(Conversion.Val(items[0]));
            short tno = 400;
            short tpval;
            // With @@EnableSplintlas, a P of 5 or 6 is kept and any other value becomes 11;
            // without it, P is always 6. Example: P 9 gives 11 with the flag and 6 without.
            if (IsVapSplas)
            {
                tpval = 11;
                if (pval == 6 | pval == 5)
                { }
                else
                    pval = tpval;
            }
            else
                pval = 6;
            ret = Strings.Replace(items[3], "<PM>", Strings.Format(pval, null), 1, -1, CompareMethod.Binary);
            ret = Strings.Replace(ret, "<LM>", Strings.Format(lval, null), 1, -1, CompareMethod.Binary);
            ret = Strings.Replace(ret, "<TN>", Strings.Format(tno, null), 1, -1, CompareMethod.Binary);
            if (pval == 30)
                AddBol = false;
            return ret;
        }

        private static void MakeRetry1Line(int i, int Lno)
        {
            // addStr decides whether the line reaches the output; the tests below leave out the
            // lines the retry copy does not carry.
            bool addStr = true;
            string tmpLine = MainLine[i];
            string aPara = Strings.Mid(tmpLine, 1, 9);
            string bPara = Strings.Mid(tmpLine, 10);
            if (Strings.InStr(bPara, "<PIERCE>", CompareMethod.Binary) > 0)
            {
                string cPara = MakeRetryLineBuf(bPara, ref addStr);
                tmpLine = aPara + cPara;
            }
            else
            {
                // Example: with Lno 807, CALL("SUBPRO-NO:12") has idx 7, keeps its first 16
                // characters up to the colon, and becomes CALL("SUBPRO-NO:807").
                short idx = (short)Strings.InStr(bPara, "SUBPRO-NO:", CompareMethod.Binary);
                // Only the first matching test applies, so a SUBPRO-NO: line rewritten here is
                // never dropped by the later tests. A line holding M0 anywhere, such as M00, is
                // dropped.
                if (idx > 0 & Lno > 0)
                {
                    string cPara = Strings.Mid(bPara, 1, idx + 9);
                    cPara = cPara + Strings.Format(Lno, null) + "\")";
                    tmpLine = aPara + cPara;
                }
                else if (Strings.InStr(bPara, "TC_LASER_ON", CompareMethod.Binary) > 0)
                    addStr = false;
                else if (Strings.InStr(bPara, ";PRICUT-BACK", CompareMethod.Binary) > 0)
                    addStr = false;
                else if (Strings.InStr(bPara, "TC_WAIT", CompareMethod.Binary) > 0)
                    addStr = false;
                else if (Strings.InStr(bPara, "M0", CompareMethod.Binary) > 0)
                    addStr = false;
                else if (Strings.InStr(bPara, "<BACK_TO_PIERCE", CompareMethod.Binary) > 0)
                    addStr = false;
                else if (Strings.InStr(bPara, "<GO_TO_PIERCE", CompareMethod.Binary) > 0)
                    addStr = false;
                else if (Strings.InStr(bPara, "TC_LASER_OFF(11)", CompareMethod.Binary) > 0)
                    addStr = false;
                else if (Strings.InStr(bPara, ",@@NoVerbo@@,", CompareMethod.Binary) > 0)
                    addStr = false;
                else if (Strings.InStr(bPara, ",@@VerboOnly@@,", CompareMethod.Binary) > 0)
                    tmpLine = Strings.Replace(tmpLine, ",@@VerboOnly@@,", "", 1, -1, CompareMethod.Binary);
            }
            if (addStr)
                AddTmp(tmpLine);
        }

        private static void MakeRetrySub(int SubNo, int ChgLNo)
        {
            string line;
            int i = SubArray[SubNo].StartTxtNo;
            line = MainLine[i];
            // The block's opening line keeps its first 14 characters and gets the new number plus
            // ','UP','',0 appended, so any further fields of the original line are dropped.
            string buf1 = Strings.Mid(line, 1, 14);
            line = buf1 + Strings.Format(ChgLNo, null) + "','UP','',0";
            AddTmp(line);
            int limit = SubArray[SubNo].EndTxtNo;
            // The remaining lines receive the same number, so SUBPRO-NO: references inside the
            // copy point to the new number.
            for (i = i + 1; i <= limit; i++)
                MakeRetry1Line(i, ChgLNo);
        }

        /// <summary>
        /// Grows TmpLine by one slot per call, so index n holds the n-th line added since the last
        /// Tmp2Main.
        /// </summary>
        private static void AddTmp(string buf)
        {
            TmpLineMax++;
            TmpLine = (string[])Utils.CopyArray(TmpLine, new string[TmpLineMax + 1]);
            TmpLine[TmpLineMax] = buf;
        }

        /// <summary>
        /// Copies into a fresh MainLine and empties TmpLine, so the next pass starts from an empty
        /// buffer.
        /// </summary>
        private static void Tmp2Main()
        {
            MainLineMax = TmpLineMax;
            MainLine = new string[MainLineMax + 1];
            int limit = MainLineMax;
            for (int i = 1; i <= limit; i++)
                MainLine[i] = TmpLine[i];
            TmpLine = null;
            TmpLineMax = 0;
        }

        private static void GetFile()
        {
            string st;
            int fp;
            string[] msrdata;

            // Reads cf_in.tmp line by line. Directive lines only set fields and are not stored;
            // every other line is appended to MainLine and may also enter its own index into the
            // block, call and slice tables.
            fp = FileSystem.FreeFile();
            Pdat = null;
            FileSystem.FileOpen(fp, My.MyProject.Application.Info.DirectoryPath + "\\cf_in.tmp", OpenMode.Input, OpenAccess.Default, OpenShare.Default, -1);
            bool flag = false;
            short idx = 0;
            int pos = 0, j = 0, k = 0;
            short mode = 0;

            while (!FileSystem.EOF(fp))
            {
                st = FileSystem.LineInput(fp);
                // Each @@CfCall@@, line adds its field 1 as the next program for sbCfCall.
                if (Strings.InStr(st, "@@CfCall@@,", CompareMethod.Binary) > 0)
                {
                    msrdata = Strings.Split(st, ",");
                    CfCallCnt++;
                    CfCall = (string[])Utils.CopyArray(CfCall, new string[CfCallCnt + 1]);
                    CfCall[CfCallCnt] = msrdata[1];
                }
                else if (Strings.InStr(st, "@@@,SliceSubProType", CompareMethod.Binary) > 0)
                {
                    // The SliceSubProType line also raises MainEndTxtNo by one; an ED line later
                    // in the main section overwrites that value.
                    SliceSubProType = true;
                    MainEndTxtNo++;
                }
                else
                {
                    // TC_PART_END lines are only noted here and still go through the checks below.
                    if (Strings.InStr(st, "TC_PART_END", CompareMethod.Binary) > 0)
                        tcPartEndSts = true;
                    // The lines matched in this chain, up to and including @@STEP,, are directives
                    // and are never stored.
                    if (Strings.InStr(st, "@@DORRIVEX", CompareMethod.Binary) > 0)
                        DorrivexSpecialFlag = true;
                    else if (Strings.InStr(st, "@@RetryMaking", CompareMethod.Binary) > 0)
                        RetryFlag = true;
                    else if (Strings.InStr(st, "@@LastCutLaserOff2", CompareMethod.Binary) > 0)
                        LastCutLaserOff2 = true;
                    else if (Strings.InStr(st, "@@EnableSplintlas", CompareMethod.Binary) > 0)
                        IsVapSplas = true;
                    else if (Strings.InStr(st, "@@STEP,", CompareMethod.Binary) > 0)
                    {
                        msrdata = Strings.Split(st, ",");
                        // Example: @@STEP,5 sets the step to 5, and @@STEP,0 turns renumbering
                        // off.
                        StepSeqNo = (int)Math.Round(Conversion.Val(msrdata[1]));
                    }
                    else
                    {
                        // This marker sets the switch, but the line is still stored;
                        // AddPierceAfterM00 later reads and removes it.
                        if (Strings.InStr(st, ",@@PierceAfterM00", CompareMethod.Binary) > 0)
                            PierceAfterM00Sw = true;
                        if (Strings.InStr(st, "@@@@Y2VectorOldType", CompareMethod.Binary) > 0)
                            pY2VectorOldType = 1;
                        else if (Strings.InStr(st, "@@@LiftMasterCup@@@", CompareMethod.Binary) > 0)
                        {
                            msrdata = Strings.Split(st, ",");
                            pLiftMasterCompactBuf = msrdata[1];
                        }
                        else if (Strings.InStr(st, "@@InPartYminMax@@,", CompareMethod.Binary) > 0)
                        {
                            msrdata = Strings.Split(st, ",");
                            PDatCnt++;
                            Pdat = (TypePstr[])Utils.CopyArray(Pdat, new TypePstr[PDatCnt + 1]);
                            Pdat[PDatCnt].SubNo = (int)Math.Round(Conversion.Val(msrdata[1]));
                            Pdat[PDatCnt].buf = msrdata[2] + "," + msrdata[3];
                        }
                        else
                        {
                            // The tool-number marker line is also stored, so sbTaiyokougyo can
                            // find it.
                            if (Strings.InStr(st, "@@@@@BELNERIA_ToolNo@@@@@", CompareMethod.Binary) > 0)
                                iTaiyouKouGyo = 1;
                            if (Strings.InStr(st, "@@@SYSALIX@@@", CompareMethod.Binary) > 0)
                            {
                                msrdata = Strings.Split(st, ",");
                                // The SYSALIX line is handled at once and is not stored.
                                sbSysalix(msrdata[2]);
                            }
                            else
                            {
                                // START_TEXT and STOP_TEXT open and close the text blocks in which
                                // duplicate laser-on lines are collapsed.
                                if (Strings.InStr(st, "START_TEXT", CompareMethod.Binary) > 0)
                                    flag = true;
                                if (Strings.InStr(st, "STOP_TEXT", CompareMethod.Binary) > 0)
                                    flag = false;
                                // Inside a block, a TC_LASER_ON line directly after a stored
                                // TC_LASER_ON line is dropped, so a run of them keeps only the
                                // first.
                                if (flag & MainLineMax > 0)
                                {
                                    if (Strings.InStr(st, "TC_LASER_ON", CompareMethod.Binary) > 0 & Strings.InStr(MainLine[MainLineMax], "TC_LASER_ON", CompareMethod.Binary) > 0)
                                        continue;
                                }
                                // <BACK_TO_PIERCE> lines never enter MainLine, whatever the mode.
                                if (Strings.InStr(st, "<BACK_TO_PIERCE>", CompareMethod.Binary) > 0)
                                    continue;
                                if (Strings.InStr(st, "@@SliceSheetStrat", CompareMethod.Binary) > 0)
                                {
                                    SliceDataCnt++;
                                    SliceData = (TypeSliceData[])Utils.CopyArray(SliceData, new TypeSliceData[SliceDataCnt + 1]);
                                    // MainLineMax + 1 is the index the next stored line will get,
                                    // since the marker line is not stored. The end marker later
                                    // sets EndTxtNo to the last stored line and expects a start
                                    // marker before it.
                                    SliceData[SliceDataCnt].StartTxtNo = MainLineMax + 1;
                                    SliceData[SliceDataCnt].EndTxtNo = 0;
                                    msrdata = Strings.Split(st, ",");
                                    SliceData[SliceDataCnt].PierceX = msrdata[1];
                                    SliceData[SliceDataCnt].PierceY = msrdata[2];
                                }
                                else if (Strings.InStr(st, "@@SliceSheetEnd", CompareMethod.Binary) > 0)
                                    SliceData[SliceDataCnt].EndTxtNo = MainLineMax;
                                else
                                {
                                    // Block parsing starts only after BEGIN_PROGRAMM and the first
                                    // ZA,DA, line that follows it; lines before that are stored
                                    // without parsing.
                                    if (Strings.InStr(st, "BEGIN_PROGRAMM", CompareMethod.Binary) > 0)
                                        StText = -1;
                                    idx = (short)Strings.InStr(st, "ZA,DA,", CompareMethod.Binary);
                                    if (StText == -1 & idx > 0)
                                    {
                                        msrdata = Strings.Split(st, ",");
                                        StText = (short)(MainLineMax + 1);
                                        ZaDaCnt = (short)Math.Round(Conversion.Val(msrdata[2]));
                                    }
                                    else if (StText > 0)
                                    {
                                        idx = (short)Strings.InStr(st, "DA,'", CompareMethod.Binary);
                                        pos = Strings.InStr(st, "'UP'", CompareMethod.Binary);
                                        // A DA,' line with 'UP' opens a block. Example: 00000000
                                        // DA,'L12','UP' gives field 1 'L12', which loses its
                                        // quotes and L and yields SubNo 12.
                                        if (idx > 0 & pos > 0)
                                        {
                                            mode = 1;
                                            msrdata = Strings.Split(st, ",");
                                            msrdata[1] = Strings.Replace(msrdata[1], "'", "", 1, -1, CompareMethod.Binary);
                                            msrdata[1] = Strings.Replace(msrdata[1], "L", "", 1, -1, CompareMethod.Binary);
                                            SubArrayCnt++;
                                            SubArray = (TypeSubData[])Utils.CopyArray(SubArray, new TypeSubData[SubArrayCnt + 1]);
                                            // StartTxtNo, EndTxtNo and LasLaserOffLno all use
                                            // MainLineMax + 1, the index this line receives at the
                                            // end of the iteration.
                                            SubArray[SubArrayCnt].StartTxtNo = MainLineMax + 1;
                                            SubArray[SubArrayCnt].SubNo = (int)Math.Round(Conversion.Val(msrdata[1]));
                                        }
                                        idx = (short)Strings.InStr(st, "STOP_TEXT", CompareMethod.Binary);
                                        // STOP_TEXT closes the open block, with the STOP_TEXT line
                                        // itself included in it.
                                        if (idx > 0 & mode == 1)
                                        {
                                            SubArray[SubArrayCnt].EndTxtNo = MainLineMax + 1;
                                            mode = 0;
                                        }
                                        idx = (short)Strings.InStr(st, "TC_LASER_OFF(", CompareMethod.Binary);
                                        // Each later TC_LASER_OFF( line in the block overwrites
                                        // the value, so the last one is kept.
                                        if (idx > 0 & mode == 1)
                                            SubArray[SubArrayCnt].LasLaserOffLno = MainLineMax + 1;
                                        idx = (short)Strings.InStr(st, "DA,'", CompareMethod.Binary);
                                        pos = Strings.InStr(st, "'HP'", CompareMethod.Binary);
                                        // A DA,' line with 'HP' marks the start of the main
                                        // section, and mode 2 enables the ED and @@LNO, checks.
                                        if (idx > 0 & pos > 0)
                                        {
                                            MainStartTxtNo = MainLineMax + 1;
                                            mode = 2;
                                        }
                                        // The main section ends at the first line whose text from
                                        // column 10 is exactly ED.
                                        if (Operators.CompareString(Strings.Mid(st, 10), "ED", false) == 0)
                                            idx = 1;
                                        else idx = 0;

                                        if (idx > 0 & mode == 2)
                                        {
                                            MainEndTxtNo = MainLineMax + 1;
                                            mode = 0;
                                        }
                                        idx = (short)Strings.InStr(st, "@@LNO,", CompareMethod.Binary);
                                        // Call lines are grouped by field 4, compared numerically.
                                        // The first line with a new number also supplies fields 1
                                        // to 3 and may raise NowMaxSubProNo; later lines with the
                                        // same number only add their index.
                                        if (idx > 0 & mode == 2)
                                        {
                                            msrdata = Strings.Split(st, ",");
                                            k = 0;
                                            int limit = MainArrayCnt;
                                            for (j = 1; j <= limit; j++)
                                            {
                                                if (MainArray[j].Para.SubCallNo4 == Conversion.Val(msrdata[4]))
                                                {
                                                    k = j;
                                                    break;
                                                }
                                            }
                                            if (k == 0)
                                            {
                                                MainArrayCnt++;
                                                MainArray = (TypeMainData[])Utils.CopyArray(MainArray, new TypeMainData[
                                                    MainArrayCnt + 1]);
                                                MainArray[MainArrayCnt].MainLineNoCnt = 0;
                                                MainArray[MainArrayCnt].Para.Counter1 = (int)Math.Round(Conversion.Val(msrdata[1]));
                                                MainArray[MainArrayCnt].Para.Base2 = (int)Math.Round(Conversion.Val(msrdata[2]));
                                                MainArray[MainArrayCnt].Para.MainNO3 = (int)Math.Round(Conversion.Val(msrdata[3]));
                                                MainArray[MainArrayCnt].Para.SubCallNo4 = (int)Math.Round(Conversion.Val(msrdata[4]));
                                                if (NowMaxSubProNo < MainArray[MainArrayCnt].Para.Counter1)
                                                    NowMaxSubProNo = MainArray[MainArrayCnt].Para.Counter1;
                                                k = MainArrayCnt;
                                            }
                                            MainArray[k].MainLineNoCnt++;
                                            MainArray[k].MainLineNo = (int[])Utils.CopyArray(MainArray[k].MainLineNo, new int[MainArray[k].MainLineNoCnt + 1]);
                                            MainArray[k].MainLineNo[MainArray[k].MainLineNoCnt] = MainLineMax + 1;
                                        }
                                    }
                                    // Stored lines get consecutive indices starting at 1.
                                    MainLineMax++;
                                    MainLine = (string[])Utils.CopyArray(MainLine, new string[MainLineMax + 1]);
                                    MainLine[MainLineMax] = st;
                                }
                            }
                        }
                    }
                }
            }
            FileSystem.FileClose(fp);
        }

        private static void SaveFile()
        {
            string st;
            int fpw = FileSystem.FreeFile();
            st = My.MyProject.Application.Info.DirectoryPath + "\\cf_out.tmp";
            // cf_out.tmp is opened for output, so any earlier content is replaced.
            FileSystem.FileOpen(fpw, st, OpenMode.Output, OpenAccess.Default, OpenShare.Default, -1);

            int limit = MainLineMax;
            for (int i = 1; i <= limit; i++)
            {
                st = MainLine[i];
                // Empty lines, including those blanked by earlier passes, are not written.
                if (Operators.CompareString(st, "", false) == 0)
                    continue;
                FileSystem.PrintLine(fpw, st);
            }

            FileSystem.FileClose(fpw);
        }

        private static void ChgTcPartEnd()
        {
            string tmpLine;
            string buf;
            int sp, ep;
            int cnt = 0;
            int limit = MainLineMax;
            for (int i = 1; i <= limit; i++)
            {
                tmpLine = MainLine[i];

                // Takes the text between the first ( and the first ) of the line. Example:
                // TC_PART_END(5), TC_PART_END(0) and TC_PART_END(9) become TC_PART_END(1), stay as
                // they are, and become TC_PART_END(2).
                if (Strings.InStr(tmpLine, "TC_PART_END", CompareMethod.Binary) > 0)
                {
                    sp = Strings.InStr(tmpLine, "(", CompareMethod.Binary);
                    ep = Strings.InStr(tmpLine, ")", CompareMethod.Binary);
                    buf = Strings.Mid(tmpLine, sp + 1, ep - (sp + 1));
                    if (Conversion.Val(buf) > 0d)
                    {
                        cnt++;
                        // The line is cut after the new number, so any text after the closing
                        // parenthesis is lost.
                        MainLine[i] = Strings.Mid(tmpLine, 1, sp) + Strings.Format(cnt, null) + ")";
                    }
                }
            }
        }
        /// <summary>
        /// Puts N plus a running number after column 9 on each line in a START_TEXT to STOP_TEXT
        /// block. The count restarts at 0 per block, so with step 10 the lines get N10, N20 and so
        /// on. &gt;&gt;MSGBOX and &gt;&gt;ABORT lines and empty lines are left unnumbered.
        /// </summary>
        private static void ReNumber()
        {
            string tmpLine, aSegment, bSegment, cSegment;
            int i;
            short mode;
            int SeqNo = 0;
            int limit = MainLineMax;
            int i2;
            mode = 0;
            // mode stays 0 until the first STOP_TEXT or BEGIN_PROGRAMM line, so a START_TEXT seen
            // before either does not start numbering.
            for (i = 1; i <= limit; i++)
            {
                tmpLine = MainLine[i];
                // These checks run before numbering, so the STOP_TEXT line itself is not numbered.
                if (Strings.InStr(tmpLine, "STOP_TEXT", CompareMethod.Binary) > 0)
                    mode = 1;
                if (Strings.InStr(tmpLine, "BEGIN_PROGRAMM", CompareMethod.Binary) > 0)
                    mode = 1;
                if (mode == 2)
                {
                    i2 = 0;
                    if (Strings.InStr(tmpLine, ">>MSGBOX ", CompareMethod.Binary) > 0)
                        i2 = 1;
                    if (Strings.InStr(tmpLine, ">>ABORT", CompareMethod.Binary) > 0)
                        i2 = 1;
                    if (Operators.CompareString(tmpLine, "", false) == 0)
                        i2 = 1;

                    if (i2 == 0)
                    {
                        SeqNo += StepSeqNo;
                        // Example: with step 10, the first line of a block, 00000000 G90, becomes
                        // 00000000 N10G90.
                        aSegment = Strings.Mid(tmpLine, 1, 9);
                        bSegment = Strings.Mid(tmpLine, 10);
                        cSegment = "N" + Conversions.ToString(SeqNo);
                        MainLine[i] = aSegment + cSegment + bSegment;
                    }
                }
                // Tested after numbering, so the START_TEXT line stays unnumbered and numbering
                // begins with the line after it.
                if (Strings.InStr(tmpLine, "START_TEXT", CompareMethod.Binary) > 0 & mode == 1)
                {
                    mode = 2;
                    SeqNo = 0;
                }
            }
        }

        /// <summary>
        /// Merges seven SuctionGroups lines into a single comment after each SheetLoad or
        /// SheetUnLoad. The SheetLoad and SheetUnLoad lines are blanked, and the seventh
        /// SuctionGroups line is replaced by the result.
        /// </summary>
        private static void ChangeSheetGroup()
        {
            string ret1, buf, buf1, buf2;
            string work1 = "", outBuf = "";

            short st, i, idx, cnt = 0;
            int j;
            short[] gData = new short[78];
            short[] tmpDa = new short[8];
            short[] grStep = new short[12];
            short loadFlg = 0, unloadFlg = 0;
            short[] Bits = new short[13];

            // Uses UBound, so the loop walks every slot of MainLine, index 0 included.
            int lineCnt = Information.UBound(MainLine, 1);

            for (j = 0; j <= lineCnt; j++)
            {
                buf = MainLine[j];

                // The first SheetLoad line starts a group: the text before <Sheet becomes the
                // output prefix, and the line is blanked so SaveFile drops it. Further SheetLoad
                // lines before the group completes are only blanked.
                if ((idx = (short)Strings.InStr(buf, "SheetLoad", CompareMethod.Binary)) > 0)
                {
                    if (loadFlg == 0)
                    {
                        outBuf = "";
                        idx = (short)Strings.InStr(buf, "<Sheet", CompareMethod.Binary);
                        outBuf = Strings.Mid(buf, 1, idx - 1);
                        loadFlg = 1;
                        work1 = "SHEETLOAD ";
                        cnt = 0;
                    }
                    MainLine[j] = "";
                }
                if ((idx = (short)Strings.InStr(buf, "SheetUnLoad", CompareMethod.Binary)) > 0)
                {
                    if (unloadFlg == 0)
                    {
                        outBuf = "";
                        idx = (short)Strings.InStr(buf, "<Sheet", CompareMethod.Binary);
                        outBuf = Strings.Mid(buf, 1, idx - 1);
                        unloadFlg = 1;
                        work1 = "SHEETUNLOAD ";
                        cnt = 0;
                    }
                    MainLine[j] = "";
                }
                // The number is taken from a 10-character slice starting 18 characters after
                // SuctionGroups, minus its last two characters, and it must convert to a short.
                if ((idx = (short)Strings.InStr(buf, "SuctionGroups", CompareMethod.Binary)) > 0)
                {
                    buf1 = Strings.Mid(buf, idx + 18, 10);
                    buf2 = Strings.Mid(buf1, 1, Strings.Len(buf1) - 2);
                    tmpDa[cnt] = Conversions.ToShort(buf2);
                    Dec2Bit(buf2, ref Bits);
                    // The first six lines give 12 bits each at gData 0 to 71, and the seventh only
                    // its lowest 5 bits at 72 to 76. That makes 77 bits in all, which is 11 groups
                    // of 7.
                    if (cnt < 6)
                    {
                        for (i = 0; i <= 11; i++)
                            gData[cnt * 12 + i] = Bits[i];
                    }
                    else
                    {
                        for (i = 0; i <= 4; i++)
                            gData[72 + i] = Bits[i];
                    }
                    cnt++;
                    // On the seventh line, the 11 group values are joined with colons after
                    // SHEETLOAD or SHEETUNLOAD and written in place of this line as the prefix
                    // followed by ;("SHEETLOAD v0:v1:...:v10"). The first six SuctionGroups lines
                    // stay unchanged.
                    if (cnt == 7)
                    {
                        BitsGrouping(ref gData, ref grStep);
                        ret1 = "";
                        for (st = 0; st <= 10; st++)
                        {
                            ret1 = Conversions.ToString(grStep[st]);
                            work1 += ret1;
                            if (st != 10)
                                work1 += ":";
                        }
                        outBuf = outBuf + " ;(\"" + work1 + "\")";
                        MainLine[j] = outBuf;
                        // Both flags are reset, so the next SheetLoad or SheetUnLoad starts a new
                        // group.
                        loadFlg = 0;
                        unloadFlg = 0;
                    }
                }
            }
        }
        private static void Dec2Bit(string IVals, ref short[] BitsData)
        {
            short[] thousandsBits, hundredsBits, tensBits, onesBits;
            thousandsBits = new short[4];
            hundredsBits = new short[4];
            tensBits = new short[4];
            onesBits = new short[4];

            // Splits the value into its decimal digits, truncating each quotient. Example: 1234
            // gives 1, 2, 3 and 4.
            short thousands = (short)(Math.Round(Conversions.ToDouble(IVals)) / 1000d);
            short hundreds = (short)Math.Round(Conversions.ToDouble(IVals) % 1000d);
            hundreds = (short)(hundreds / 100);
            short tens = (short)Math.Round(Conversions.ToDouble(IVals) % 100d);
            tens = (short)(tens / 10);
            short ones = (short)Math.Round(Conversions.ToDouble(IVals) % 10d);
            Convert2Bit(thousands, ref thousandsBits);
            Convert2Bit(hundreds, ref hundredsBits);
            Convert2Bit(tens, ref tensBits);
            Convert2Bit(ones, ref onesBits);
            // Only three bits per digit are stored: bits 0-2 from the ones, 3-5 from the tens, 6-8
            // from the hundreds and 9-11 from the thousands. For 1234, the first seven bits are
            // 0,0,1,1,1,0,0.
            for (short i = 0; i <= 2; i++)
            {
                BitsData[i] = onesBits[i];
                BitsData[3 + i] = tensBits[i];
                BitsData[6 + i] = hundredsBits[i];
                BitsData[9 + i] = thousandsBits[i];
            }
        }
        private static void Convert2Bit(short Value, ref short[] Ret)
        {
            short i;
            // Fills Ret[0] to Ret[UBound - 1] with the low bits, least significant first, and
            // leaves the last slot alone. For the 4-slot arrays used here that is three bits, so 5
            // gives 1,0,1, and a digit of 8 or 9 keeps only its low three bits.
            short n = (short)(Information.UBound(Ret, 1) - 1);
            for (i = 0; i <= n; i++)
            {
                Ret[i] = (short)(Value % 2);
                Value = (short)(Value / 2);
            }
        }
        private static void BitsGrouping(ref short[] BitData, ref short[] GroupingData)
        {
            short i;
            object a, b;
            short aa, bb;
            short[] tmpD = new short[8];
            bb = 0;
            // Each of the 11 groups takes 7 bits and forms a three-digit value: bit 6 as hundreds,
            // bits 3-5 as a tens digit from 0 to 7, and bits 0-2 as a ones digit from 0 to 7.
            // Example: 0,0,1,1,1,0,0 gives 0*100 + 3*10 + 4 = 34.
            for (short st = 0; st <= 10; st++)
            {
                for (i = 0; i <= 6; i++)
                    tmpD[i] = BitData[7 * bb + i];
                a = 0;
                b = 0;
                aa = 0;
                a = tmpD[6];
                b = tmpD[3] + tmpD[4] * 2 + tmpD[5] * 4;
                aa = (short)(tmpD[0] + tmpD[1] * 2 + tmpD[2] * 4);
                GroupingData[bb] = Conversions.ToShort(Operators.AddObject(Operators.AddObject(Operators.MultiplyObject(a, 100), Operators.MultiplyObject(b, 10)), aa));
                bb = (short)(bb + 1);
            }
        }

        private static void ChkAOC_Marl()
        {
            string st = "";
            bool Rflag;
            int fpR = FileSystem.FreeFile();
            Rflag = false;
            FileSystem.FileOpen(fpR, My.MyProject.Application.Info.DirectoryPath + "\\cf_in.tmp", OpenMode.Input, OpenAccess.Default, OpenShare.Default, -1);
            // Looks only for the first @@CF_AOC: line; the marker line itself is left in the file.
            while (!FileSystem.EOF(fpR))
            {
                st = FileSystem.LineInput(fpR);
                if (Strings.InStr(st, "@@CF_AOC:", CompareMethod.Binary) > 0)
                {
                    Rflag = true;
                    break;
                }
            }
            FileSystem.FileClose(fpR);
            if (!Rflag)
                return;
            st = My.MyProject.Application.Info.DirectoryPath + "\\CfAoc.exe";
            // CfAoc.exe is started without arguments and waited for; its cf_out.tmp then replaces
            // cf_in.tmp, which GetFile reads next. When the program is missing, a message is shown
            // and the input stays as it is.
            if (File.Exists(st))
            {
                Process p = Process.Start(st);
                p.WaitForExit();
                System.Threading.Thread.Sleep(100);
                System.Windows.Forms.Application.DoEvents();
                File.Copy(My.MyProject.Application.Info.DirectoryPath + "\\cf_out.tmp", My.MyProject.Application.Info.DirectoryPath + "\\cf_in.tmp", true);
            }
            else
                Interaction.MsgBox("Not found CfAoc.exe", MsgBoxStyle.Critical);
        }
        private static void sbSysalix(string inbuf)
        {
            string outBuf = "";
            int fd = FileSystem.FreeFile();
            // The argument is field 2 of the @@@SYSALIX@@@ line. It holds '|'-separated values:
            // kubun, two sheet width and length pairs, the part length and width, and an ina file
            // name.
            string[] msrdata = Strings.Split(inbuf, "|");
            int kubun = (int)Math.Round(Conversion.Val(msrdata[0]));
            double rcSheetWidth = Conversion.Val(msrdata[1]), rcSheetLength = Conversion.Val(msrdata[2]), rcSheet2Width = Conversion.Val(msrdata[3]), rcSheet2Length = Conversion.Val(msrdata[4]), rcPartLen = Conversion.Val(msrdata[5]), rcPartWid = Conversion.Val(msrdata[6]);
            string inaFile = msrdata[7];
            double Nx = 0d, Ny = 0d;

            WindowsIni wi = new WindowsIni();
            int aocj1;
            // kubun -1 skips the calculation, so 0.00,0.00 is written.
            if (kubun == -1)
            {
            }
            else
            {
                // kubun 0 reads McJobSliceTate and any other value reads McJobSliceYoko from the
                // ina file; the text left in outBuf is read as aocj1.
                if (kubun == 0)
                    wi.WindowsIniReadIna(inaFile, "McJobSliceTate", ref outBuf);
                else
                    wi.WindowsIniReadIna(inaFile, "McJobSliceYoko", ref outBuf);
                aocj1 = (int)Math.Round(Conversion.Val(outBuf));
                // Example: kubun 0, aocj1 1, widths 1000 and 1500 and part length 3000 give Nx =
                // 3000 - 1500 = 1500, with Ny the part width. With aocj1 0, Nx is the smaller
                // width, 1000.
                if (kubun == 0)
                {
                    if (aocj1 == 0)
                    {
                        if (rcSheetWidth < rcSheet2Width)
                            Nx = rcSheetWidth;
                        else
                            Nx = rcSheet2Width;
                    }
                    else
                    {
                        if (rcSheetWidth > rcSheet2Width)
                            Nx = rcPartLen - rcSheetWidth;
                        else
                            Nx = rcPartLen - rcSheet2Width;
                    }
                    Ny = rcPartWid;
                }
                else
                {
                    // Mirrors the kubun 0 case on the lengths, with Ny worked out against the part
                    // width and Nx fixed to the part length.
                    if (aocj1 == 0)
                    {
                        if (rcSheetLength < rcSheet2Length)
                            Ny = rcSheetLength;
                        else
                            Ny = rcSheet2Length;
                    }
                    else
                    {
                        if (rcSheetLength > rcSheet2Length)
                            Ny = rcPartWid - rcSheetLength;
                        else
                            Ny = rcPartWid - rcSheet2Length;
                    }
                    Nx = rcPartLen;
                }
            }

            // cf_out.ina is rewritten on each call, so with several SYSALIX lines only the last
            // result remains.
            outBuf = My.MyProject.Application.Info.DirectoryPath + "\\cf_out.ina";
            FileSystem.FileOpen(fd, outBuf, OpenMode.Output, OpenAccess.Default, OpenShare.Default, -1);
            // Both values are written with two decimals, e.g. 1500.00,250.00.
            outBuf = Strings.Format(Nx, "0.00") + "," + Strings.Format(Ny, "0.00");
            FileSystem.PrintLine(fd, outBuf);
            FileSystem.FileClose(fd);
        }
        private static void ChgLiftMasterCompact()
        {
            string suctionHex;
            int i;

            suctionHex = RemakeSuctionBuf(pLiftMasterCompactBuf);
            // Only the first line containing @@@LiftMaster@@@ gets the hex text; the method
            // returns right after replacing it.
            for (i = 1; i <= MainLineMax; i++)
            {
                if (Strings.InStr(MainLine[i], "@@@LiftMaster@@@", CompareMethod.Binary) > 0)
                {
                    MainLine[i] = Strings.Replace(MainLine[i], "@@@LiftMaster@@@", suctionHex, 1, -1, CompareMethod.Binary);
                    return;
                }
            }
        }
        private static string RemakeSuctionBuf(string in_buf)
        {
            string tmp_s, bcd, ret;
            int lx, i, n;
            string[] bcdTable = { "0000", "0001", "0010", "0011", "0100", "0101", "0110", "0111", "1000", "1001", "1010", "1011", "1100", "1101", "1110", "1111" };

            bcd = "0123456789ABCDEF";
            lx = Strings.Len(in_buf);
            ret = "";
            // Walks the four-character groups from the last to the first and prepends each digit,
            // so the output keeps the input order. Example: 00011010 has length 8, n runs 1 then
            // 0, and the result grows from A to 1A. With length 6, 0.5 rounds to 0, so only the
            // first group is read.
            for (n = (int)Math.Round((double)lx / 4.0d - 1.0d); n >= 0; n--)
            {
                tmp_s = Strings.Mid(in_buf, n * 4 + 1, 4);
                for (i = 0; i <= 15; i++)
                {
                    // The index of a matching table entry picks the digit at the same position in
                    // bcd; a group that matches no entry, such as a short tail, adds nothing.
                    if (Operators.CompareString(tmp_s, bcdTable[i], false) == 0)
                        ret = Strings.Mid(bcd, i + 1, 1) + ret;
                }
            }
            return ret;
        }
        private static void sbTaiyokougyo()
        {
            string[] OutLines = null;
            int OutLineMax = 0;
            int ToolNo = 0;
            int toolNoPos = 0;
            short flag = 0;
            short mode = 0;
            int i;
            string[] cols = null;
            int limit = MainLineMax;
            // Copies lines through BEGIN_PROGRAMM and the first ZA,DA, line that follows. After
            // that it drops every block that begins at a @@@@@BELNERIA_ToolNo@@@@@ line and ends
            // at the next STOP_TEXT line, both included.
            for (i = 1; i <= limit; i++)
            {
                switch (mode)
                {
                    case 0:
                        if (Strings.InStr(MainLine[i], "BEGIN_PROGRAMM", CompareMethod.Binary) > 0)
                            mode = 1;
                        OutLineMax += 1;
                        OutLines = (string[])Utils.CopyArray(OutLines, new string[OutLineMax + 1]);
                        OutLines[OutLineMax] = MainLine[i];
                        break;
                    case 1:
                        if (Strings.InStr(MainLine[i], "ZA,DA,", CompareMethod.Binary) > 0)
                        {
                            mode = 2;
                            toolNoPos = i;
                            cols = Strings.Split(MainLine[i], ",");
                            // ToolNo starts at field 2 of the ZA,DA, line and loses one for each
                            // dropped block.
                            ToolNo = (int)Math.Round(Conversion.Val(cols[2]));
                            OutLineMax += 1;
                            OutLines = (string[])Utils.CopyArray(OutLines, new string[OutLineMax + 1]);
                            OutLines[OutLineMax] = MainLine[i];
                        }
                        else
                        {
                            OutLineMax += 1;
                            OutLines = (string[])Utils.CopyArray(OutLines, new string[OutLineMax + 1]);
                            OutLines[OutLineMax] = MainLine[i];
                        }
                        break;
                    case 2:
                        // Example: ZA,DA,7 with two marked blocks ends as ZA,DA,5.
                        if (Strings.InStr(MainLine[i], ",@@@@@BELNERIA_ToolNo@@@@@,", CompareMethod.Binary) > 0)
                        {
                            flag = 1;
                            ToolNo -= 1;
                        }
                        // While flag is 1, lines are skipped, and the STOP_TEXT line that clears
                        // it is skipped as well.
                        if (flag == 0)
                        {
                            OutLineMax += 1;
                            OutLines = (string[])Utils.CopyArray(OutLines, new string[OutLineMax + 1]);
                            OutLines[OutLineMax] = MainLine[i];
                        }
                        else if (Strings.InStr(MainLine[i], "STOP_TEXT", CompareMethod.Binary) > 0)
                            flag = 0;
                        break;
                }
            }
            // Lines before the ZA,DA, line are copied one for one, so toolNoPos still points at
            // that line in the new array.
            MainLineMax = OutLineMax;
            MainLine = new string[OutLineMax + 1];
            int limit2 = OutLineMax;
            for (i = 1; i <= limit2; i++)
                MainLine[i] = OutLines[i];
            // The line is rebuilt from fields 0 and 1 plus the new count, so any fields after
            // field 2 are dropped; this needs a ZA,DA, line after BEGIN_PROGRAMM.
            MainLine[toolNoPos] = cols[0] + "," + cols[1] + "," + Strings.Format(ToolNo, null);
            OutLines = null;
            cols = null;
        }
    }
}
