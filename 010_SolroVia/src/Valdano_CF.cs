/*
 * Rewrites an NC listing held in CODELIST, whose lines carry an eight-character prefix, into
 * CODE_OUT_LIST and writes it to CFOUT. The unload-data cleanup finds MUNL DA definitions whose
 * parameters match, then redirects part references from each later duplicate to the first one. The
 * older variant also drops the duplicate definitions, rewrites the ZA,DA count and renumbers the
 * entries that remain. A separate step drops lines that hold only C.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolroVia
{
    class Valdano_CF:CFStart
    {
        /// <summary>
        /// Tracks two sections. Inside MACHINE_UNLOAD_DATA it gathers each DA,'MUNL- line, with the
        /// * lines that follow it appended, keyed by its name field; at the first other line of the
        /// section, or at its end marker, the duplicates are paired. Inside PARTS_IN_PROGRAM_POS,
        /// each line except MM,AT,1, has a duplicate name replaced by the kept name. Every input
        /// line, DA definitions included, is written out.
        /// </summary>
        public void CF_Valdano_CleanUpMUNL()
        {
            List<Tuple<string, string>> SortedDA = new List<Tuple<string, string>>();
            List<string> SeqNum = new List<string>();
            Dictionary<string, string> SortingTable = new Dictionary<string, string>();
            string[] str_buf = new string[2] { "", "" };
            bool SearchSprt_M = false;
            bool SearchPrt_M = false;
            bool InduceChange = true;
            string buf = "";

            foreach (string code in CODELIST)
            {
                // The end markers are tested before the section bodies and the begin markers after
                // them; the unload end marker still runs the merge below.
                if (code.Substring(8).Trim().StartsWith("ENDE_MACHINE_UNLOAD_DATA"))
                {
                    SearchSprt_M = false;
                }
                if (code.Substring(8).Trim().StartsWith("ENDE_PARTS_IN_PROGRAM_POS"))
                {
                    SearchPrt_M = false;
                }

                if (SearchSprt_M || code.Substring(8).Trim().StartsWith("ENDE_MACHINE_UNLOAD_DATA"))
                {
                    //SM6 DA parameter
                    if (code.Substring(8).Trim().StartsWith("DA,'MUNL-") || code.Substring(8).Trim().StartsWith("*"))
                    {
                        if (code.Substring(8).Trim().StartsWith("DA,'MUNL-"))
                        {
                            // Splitting the full line leaves the prefix and DA in field 0, so
                            // field 1 is the quoted name, for example 'MUNL-3'; str_buf keeps it
                            // so that * lines join the last DA line.
                            str_buf = code.Split(',');
                            SortingTable.Add(str_buf[1], code.Substring(8).Trim());
                        }
                        else
                        {
                            SortingTable[str_buf[1]] += code.Substring(8).Trim();
                        }
                    }
                    else
                    {
                        try
                        {
                            // The comparison runs again on each later non-DA line of the section,
                            // but pairs already removed from the table are not found again.
                            if (SortingTable.Count() > 0)
                            {
                                Tuple<string, string> ResortMUNL = new Tuple<string, string>("", "");
                                string seqNo;
                                string duplicateSeqNo;
                                for (int i = 0; i < SortingTable.Count(); i++)
                                {
                                    seqNo = SortingTable.ElementAt(i).Value.Split(',').GetValue(1).ToString();
                                    SeqNum.Add(seqNo);
                                    for (int j = i + 1; j < SortingTable.Count(); j++)
                                    {

                                        //find all identical MM AT
                                        //If index j design Item will be deleted from same Item index i, then j's next Item design will move up 1 level and j equals to j+1 item design
                                        //as call only can make j to delete -1 design, we need to backstep 1 level here to avoid miss a item design
                                        if (IsDAParameterEqual(SortingTable.ElementAt(i).Value, SortingTable.ElementAt(j).Value))
                                        {
                                            duplicateSeqNo = SortingTable.ElementAt(j).Value.Split(',').GetValue(1).ToString();
                                            // Each pair holds the kept name first and the
                                            // duplicate second, for example ('MUNL-1', 'MUNL-4')
                                            // when entry 4 repeats entry 1 from field 2 on.
                                            SortedDA.Add(new Tuple<string, string>(seqNo, duplicateSeqNo));
                                            SortingTable.Remove(SortingTable.ElementAt(j).Key);
                                            j--;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }

                }
                // Only parts lines that come after the merge see the pairs. For each line, the
                // first pair whose duplicate name occurs in it is applied and the rest are
                // skipped. The names include their quotes, so 'MUNL-1' does not match inside
                // 'MUNL-10'.
                if (SearchPrt_M && !code.Substring(8).Trim().StartsWith("MM,AT,1,"))
                {
                    foreach (Tuple<string, string> seqStr in SortedDA)
                    {
                        buf = code.Replace(seqStr.Item2, seqStr.Item1);
                        if (string.Compare(code, buf) != 0)
                        {
                            InduceChange = false;
                            break;
                        }
                    }
                }
                if (code.Substring(8).Trim().StartsWith("BEGIN_MACHINE_UNLOAD_DATA"))
                {
                    SearchSprt_M = true;
                }
                if (code.Substring(8).Trim().StartsWith("BEGIN_PARTS_IN_PROGRAM_POS"))
                {
                    SearchPrt_M = true;
                }

                // buf is used only when a replacement happened on this line; InduceChange is reset
                // so that the next line defaults to its original text.
                if (InduceChange)
                {
                    CODE_OUT_LIST.Add(code);
                }
                else
                {
                    CODE_OUT_LIST.Add(buf);
                }
                InduceChange = true;
            }
            File.WriteAllLines(CFOUT, CODE_OUT_LIST.ToArray());
        }

        /// <summary>
        /// Unlike the current method, this one holds back the DA and * lines and writes out only
        /// the entries that remain, then renames references across the whole output.
        /// </summary>
        [Obsolete("Obselete method:CF_Valdano_CleanUpMUNL2()  |   New method: CF_Valdano_CleanUpMUNL()")]
        public void CF_Valdano_CleanUpMUNL2()
        {
            List<Tuple<string, string>> SortedDA = new List<Tuple<string, string>>();
            List<string> SeqNum = new List<string>();
            Dictionary<string, string> SortingTable = new Dictionary<string, string>();
            string[] str_buf = new string[2] { "", "" };
            // DA_ARR counts input lines, so head_idx is the output position of the ZA,DA line as
            // long as no line before it was held back.
            int DA_ARR = 0;
            int head_idx = 0;
            bool SearchSprt_P = false;
            bool InduceChange = true;


            foreach (string code in CODELIST)
            {
                //SP7 DA parameter
                if (code.Substring(8).Trim().StartsWith("ENDE_MACHINE_UNLOAD_DATA"))
                {
                    SearchSprt_P = false;
                }
                if (SearchSprt_P || code.Substring(8).Trim().StartsWith("ENDE_MACHINE_UNLOAD_DATA"))
                {
                    InduceChange = true;
                    if (code.Substring(8).Trim().StartsWith("ZA,DA,"))
                    {
                        head_idx = DA_ARR;
                    }
                    if (code.Substring(8).Trim().StartsWith("DA,'MUNL-") || code.Substring(8).Trim().StartsWith("*"))
                    {
                        if (code.Substring(8).Trim().StartsWith("DA,'MUNL-"))
                        {
                            str_buf = code.Split(',');
                            SortingTable.Add(str_buf[1], code.Substring(8).Trim());
                        }
                        else
                        {
                            SortingTable[str_buf[1]] += code.Substring(8).Trim();
                        }
                        // Held-back lines are not written here; they come back from the rebuilt
                        // table below.
                        InduceChange = false;
                    }
                    else
                    {
                        try
                        {
                            if (SortingTable.Count() > 0 & InduceChange)
                            {
                                Tuple<string, string> ResortMUNL = new Tuple<string, string>("", "");
                                string seqNo;
                                string duplicateSeqNo;
                                for (int i = 0; i < SortingTable.Count(); i++)
                                {
                                    seqNo = SortingTable.ElementAt(i).Value.Split(',').GetValue(1).ToString();
                                    SeqNum.Add(seqNo);
                                    for (int j = i + 1; j < SortingTable.Count(); j++)
                                    {
                                        //find all identical MM AT
                                        //If index j design Item will be deleted from same Item index i, then j's next Item design will move up 1 level and j equals to j+1 item design
                                        //as call only can make j to delete -1 design, we need to backstep 1 level here to avoid miss a item design
                                        if (IsDAParameterEqual(SortingTable.ElementAt(i).Value, SortingTable.ElementAt(j).Value))
                                        {
                                            duplicateSeqNo = SortingTable.ElementAt(j).Value.Split(',').GetValue(1).ToString();
                                            SortedDA.Add(new Tuple<string, string>(seqNo, duplicateSeqNo));
                                            SortingTable.Remove(SortingTable.ElementAt(j).Key);
                                            j--;
                                        }
                                    }
                                }

                                // The ZA,DA line is overwritten with the number of remaining
                                // entries. Each entry is split on * back into its first line and
                                // its continuation lines, with the prefix restored. Example:
                                // "DA,'MUNL-1',A*B" becomes "00000000 DA,'MUNL-1',A" and "00000000
                                // *B".
                                CODE_OUT_LIST[head_idx] = "00000000 ZA,DA," + SortingTable.Count();
                                foreach (KeyValuePair<string, string> MUNL_Tuple in SortingTable)
                                {
                                    str_buf[0] = "00000000 ";
                                    string[] list = MUNL_Tuple.Value.Split('*');
                                    foreach (string s in list)
                                    {
                                        CODE_OUT_LIST.Add(str_buf[0] + s);
                                        str_buf[0] = "00000000 *";
                                    }
                                }
                                // Clearing the table keeps later lines of the section from writing
                                // the entries out again.
                                SortingTable.Clear();
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }

                }
                if (code.Substring(8).Trim().StartsWith("BEGIN_MACHINE_UNLOAD_DATA"))
                {
                    SearchSprt_P = true;
                }
                if (InduceChange)
                {
                    CODE_OUT_LIST.Add(code);
                }
                DA_ARR++;
            }

            //Sort MM seq value
            string bufCode = string.Join(Environment.NewLine, CODE_OUT_LIST.ToArray());
            int SeqTmpC = 0;
            foreach (Tuple<string, string> seqStr in SortedDA)
            {
                bufCode = bufCode.Replace(seqStr.Item2, seqStr.Item1);
            }
            // The remaining entries are renumbered by position from the second one on: entry i
            // becomes 'MUNL-(i+1)' when its number differs, so 'MUNL-1', 'MUNL-2', 'MUNL-5' end as
            // 'MUNL-1', 'MUNL-2', 'MUNL-3'. Names that do not parse to a positive number are left
            // alone.
            for (int i = 1; i < SeqNum.Count(); i++)
            {

                int.TryParse(SeqNum[i].Trim('\'').Replace("MUNL-", ""), out SeqTmpC);
                if (SeqTmpC > 0)
                {
                    if (i + 1 != SeqTmpC)
                    {
                        bufCode = bufCode.Replace(SeqNum[i], "'MUNL-" + (i + 1) + "'");
                    }
                }
            }

            // Written as one joined text rather than line by line.
            File.WriteAllText(CFOUT, bufCode);
        }

        /// <summary>
        /// Ignores fields 0 and 1, the DA word and the name, and compares the rest in order, so
        /// both definitions need the same number of fields with identical text, continuation text
        /// included. Example: "DA,'MUNL-1',A,B" and "DA,'MUNL-2',A,B" are equal.
        /// </summary>
        bool IsDAParameterEqual(string da1, string da2)
        {
            return da1.Split(',').Skip(2).SequenceEqual(da2.Split(',').Skip(2));
        }

        /// <summary>
        /// Keeps every line except those whose text after the prefix, once trimmed, is exactly C.
        /// </summary>
        public void CF_Valdano_Remove_C()
        {
            foreach (string code in CODELIST)
            {
                if (code.Substring(8).Trim() != "C")
                {
                    CODE_OUT_LIST.Add(code);
                }
            }
            File.WriteAllLines(CFOUT, CODE_OUT_LIST.ToArray());
        }

        public void CF_Valdano_SpecialMacro()
        {

        }
    }
}
