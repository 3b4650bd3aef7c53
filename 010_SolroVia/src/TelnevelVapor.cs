/*
 * Adds vapor copies of subprograms to a program containing the PVC_Vaporize_Active marker.
 * StartProcess runs the steps in fixed order. GetSubs collects blocks from the prefix-free text
 * into Subs by L number, SubsToVapor filters and edits their lines, and PrefixSubs restores the
 * 9-character prefix. ProcessMainProgram adds shifted copies of the G52 calls, renumbers lines and
 * appends the copies under new L numbers, and CODELIST is then written out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolroVia
{
    public class TelnevelVapor : CFStart
    {
        Dictionary<int, List<string>> Subs;

        /// <summary>
        /// Any line containing one of these codes is left out of the vapor copies.
        /// </summary>
        List<string> Filters = new List<string>{
            "G40" , "G41", "G42", "G10S"
        };
        public TelnevelVapor()
        {
            Subs = new Dictionary<int, List<string>>();
        }
        
        public void StartProcess()
        {
            if (CODEFULL.Contains("PVC_Vaporize_Active"))
            {
                GetSubs(CLEANCODE);
                SubsToVapor();
                PrefixSubs();
                ProcessMainProgram();
                File.WriteAllLines(CFOUT, CODELIST);
            }
        }
        public void ProcessMainProgram() {
            int L;
            // With subprograms L1 and L2 the shift is 2, so the copies become L3 and L4. With none
            // it is 0.
            int LShift = Subs.Count > 0 ? Subs.Keys.Max() : 0;
            string RegExCode = "^N[0-9]+G52[XY0-9LC.-]+";
            MatchCollection Matches1 = Regex.Matches(CLEANCODE, RegExCode, RegexOptions.Multiline);
            List<string> NewG52 = new List<string>();
            foreach (Match Mat in Matches1) // Process every std job subprogram
            {
                string l;
                l = Regex.Match(Mat.Value, "L[0-9]+").Value;
                if (int.TryParse(l.Substring(1),out L))
                {
                    // Each call is copied with its L number moved past the existing subprograms;
                    // with a highest subprogram L5, L2 becomes L7, so the copies call the vapor versions.
                    NewG52.Add("00000000 "+Mat.Value.Replace(l, "L" + (L + LShift)));
                }
            }
            for (int i = 0; i < CODELIST.Count; i++)
            {
                if (CODELIST[i].Contains("G52") || CODELIST[i].Contains("G99"))
                {
                    string G5299 = Regex.Match(CODELIST[i], "N[0-9]+").Value;
                    int No;
                    {                        
                        if(int.TryParse(G5299.Substring(1),out No)){
                            // G52 and G99 lines move up by the number of copied calls. With two
                            // copies, N3 and N4 become N5 and N6, while the copies keep N3 and N4.
                            CODELIST[i]=CODELIST[i].Replace(G5299, "N" + (No + Matches1.Count));
                        }
                    }
                }
                if (CODELIST[i].Contains("G29"))
                {
                    // Inserting at i + 1 from the last copy backwards keeps the copies in order
                    // after the G29 line. i then skips them so they are not renumbered.
                    for (int j = NewG52.Count - 1; j >= 0; j--)
                    {
                        CODELIST.Insert(i + 1, NewG52[j]);
                    }
                    i += NewG52.Count;
                }
                // Nothing after the first G99 line is renumbered or receives copies.
                if (CODELIST[i].Contains("G99")) i = CODELIST.Count;
            }
            // Add the subprograms back in before the last line of the program
            for (int i = 0; i < Subs.Count; i++)
            {
                List<string> subLines = Subs.ElementAt(i).Value;
                L = Subs.ElementAt(i).Key;
                // Only the block's first line gets the shifted L number.
                subLines[0] = subLines[0].Replace("L" + L.ToString(), "L" + (L + LShift));
                CODELIST.InsertRange(CODELIST.Count - 1, subLines);
            }
        }
        private void PrefixSubs() {
            for (int i=0;i<Subs.Count;i++) {
                List<string> subLines = Subs.ElementAt(i).Value;
                // Restores the 9-character prefix that CLEANCODE dropped, so the lines match the
                // format of CODELIST.
                Subs[Subs.ElementAt(i).Key] = subLines.Select(x => x = "00000000 " + x).ToList();
            }
        }

        private void SubsToVapor()
        {
            for (int i = 0; i < Subs.Count; i++)
            {
                List<string> subLines = Subs.ElementAt(i).Value;
                // Filters first, then in the remaining lines replaces M04 with M4M16 and deletes
                // M14.
                Subs[Subs.ElementAt(i).Key] = subLines.Where(x => IsValidVaporCommand(x)).ToList();
                Subs[Subs.ElementAt(i).Key] = Subs.ElementAt(i).Value.Select(NcLine => {
                    if (NcLine.Contains("M04"))
                    {
                        NcLine = NcLine.Replace("M04", "M4M16");
                    }
                    if (NcLine.Contains("M14"))
                    {
                        NcLine = NcLine.Replace("M14", "");
                    }
                    return NcLine;
                }).ToList();
            }
        }
        private bool IsValidVaporCommand(string NcLine)
        {
            foreach(string Z in Filters)
            {
                if (NcLine.Contains(Z)) return false;
            }
            return true;
        }

        public void GetSubs(string CodeTxt)
        {
            List<string> subLines = new List<string>();
            try
            {
                // A block starts at a line beginning N…G28 and continues across lines made only of
                // the listed characters until G98, so any other letter ends it. The split below
                // uses CR LF, which matches CLEANCODE only where Environment.NewLine is CR LF.
                string RegexSubsFromOutputCode = "^N[0-9]+G28[XY0-9LP.-]+[-NIJMSGXY0-9.\r\n]+G98";
                MatchCollection matches3 = Regex.Matches(CodeTxt, RegexSubsFromOutputCode, RegexOptions.Multiline);
                string RegExLID = "L[0-9]+";
                foreach (Match m3 in matches3)
                {
                    subLines = m3.Value.Split(new string[] { "\r\n" }, StringSplitOptions.None).ToList();
                    string subNumber = Regex.Match(subLines[0],RegExLID).Value.Substring(1);
                    // A repeated L number, or a first line without one, throws. The error is
                    // logged, earlier blocks stay and later ones are skipped.
                    Subs.Add(int.Parse(subNumber), subLines);
                }
            }
            catch (Exception e)
            {
                LogMessage("RegEx Error: " + e.Message, CreateCFINCopy: true);
            }
        }
    }
}
