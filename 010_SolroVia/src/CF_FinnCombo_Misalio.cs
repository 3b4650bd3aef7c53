/*
 * Splits the program into a main part, subprogram bodies, chute-info lines and a tail, folds
 * repeated subprograms into one, fills part sorting data from the chute lines, and writes the
 * program back out. CF_Start does this in one pass over CODELIST. Marker lines open and close a
 * body, DoIdsMatchXMl with TrimContourLine decides whether a finished body repeats an earlier one,
 * and SubNameList issues the names written into SUB_PART headers and SUB_CALL lines. SUBS, SubName
 * and NCData are shared between these steps. Output order is main part, kept bodies, then tail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Windows.Forms;


namespace SolroVia
{
    /// <summary>
    /// MetaCAM CS Post-Processors for Finn Power Press/Laser
    /// What is this:
    /// - Derived from 'CFStart' (Logging -> CFStart -> CF_FinnCombo_Misalio) that consists of common routines to process NC Codes
    /// - Sorting Sub Duplicate for optimization and linking the NC Codes.
    /// </summary>
    public class CF_FinnCombo_Misalio : CFStart
    {
        private String[] NCData;
        List<string> CODE_OUT_LIST_2 = new List<string>();
        /// <summary>
        /// One body per slot. Slots are filled without gaps, which the final null check relies on.
        /// </summary>
        List<string>[] SUBS = new List<string>[500];
        List<string> CHUTE_INFO_LIST = new List<string>();
        List<int> SortingType = new List<int>();
        /// <summary>
        /// Maps each issued quoted name to its numeric suffix. Key position j is read back as the
        /// name of body j.
        /// </summary>
        Dictionary<String, Int32> SubName = new Dictionary<String, Int32>();
        Dictionary<String, String> ChutePartList = new Dictionary<string, string>();


        public CF_FinnCombo_Misalio()
        {
        }

        private string TrimContourLine(string CID)
        {
            try
            {
                // Wraps the line in a root element so it parses, then sets ContourID on MOVE_SMART
                // to 0, so lines differing only in that id compare equal. If parsing or the lookup
                // throws, the wrapped text is returned.
                if (CID.Contains("ContourID="))
                {
                    CID = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine + "<Contour>" + Environment.NewLine + CID + Environment.NewLine + "</Contour>";
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(CID);
                    xmlDoc.SelectSingleNode("/Contour/MOVE_SMART").Attributes["ContourID"].Value = "0";
                    CID = (xmlDoc.SelectSingleNode("/Contour/MOVE_SMART").OuterXml);
                }
            }
            catch (Exception e)
            {
            }
            return CID;
        }

        internal bool DoIdsMatchXMl(List<string> sub1, List<string> sub2)
        {
            bool idsMatch = false;
            if (sub1.Count == sub2.Count)
            {
                idsMatch = true;
                // Starts at 1 to skip the header line that carries the name, so differently named
                // bodies can still match. Each line loses its first 9 characters before
                // comparison.
                for (int i = 1; i < sub1.Count; i++)
                {
                    idsMatch = idsMatch && ((TrimContourLine(sub1[i].Substring(9)) == TrimContourLine(sub2[i].Substring(9))));
                    if (!idsMatch) break;
                }
            }

            return (sub1.Count == sub2.Count) & (idsMatch);
        }

        private String SubNameList(string NCLine)
        {
            string[] tmp = NCLine.Split('"');
            int i = 0;
            // Max loops - 4999
            while (tmp.Count() > 1)
            {
                // For a line with SubName="Hole", the first call returns "Hole_0" including the
                // quotes and the next returns "Hole_1". A line with no quote returns "0".
                tmp[0] = '"' + tmp[1] + '_' + i + '"';
                if (!SubName.ContainsKey(tmp[0]))
                {
                    SubName.Add(tmp[0], i);
                    return tmp[0];
                }
                if (++i > 4999)
                {
                    MessageBox.Show("Error: Incorrect SubIndex.");
                    return "0";
                }
            }
            return "0";
        }

        public bool CF_Start()
        {
            bool bIsSubs = false, bHasObjectsLeft = true;
            int subCount = 0, currentSubCount = -1;
            string assignedName, currentSub = " ";

            for (int i = 0; i < CODELIST.Count(); i++)
            {
                if (CODELIST[i].Contains("<!--|MetaCAM_StartSub|"))
                {
                    bIsSubs = true;
                    CODELIST.RemoveAt(i);
                    currentSub = CODELIST[i];
                }
                if (CODELIST[i].Contains("<!--|MetaCAM_EndSub|"))
                {
                    int tmpSubCount = subCount;
                    bIsSubs = false;
                    // Index i now holds the following line, which this same pass handles as a
                    // main-part line.
                    CODELIST.RemoveAt(i);
                    assignedName = SubNameList(currentSub);

                    for (int j = 0; j < subCount; j++)
                    {

                        if (DoIdsMatchXMl(SUBS[subCount], SUBS[j]))
                        {
                            // On a repeat the count steps back so the increment below cancels out.
                            // The next main-part line then replaces this slot with a fresh list,
                            // dropping the repeated body, and the earlier body's name is used
                            // instead of the new one.
                            subCount--;
                            currentSubCount = subCount;
                            SubName.Remove(assignedName);
                            assignedName = SubName.Keys.ElementAt(j);
                            break;
                        }
                    }
                    // New header for merged subs 
                    if (SUBS[tmpSubCount][0].Contains("<SUB_PART SubName"))
                    {
                        string[] quoteParts = SUBS[tmpSubCount][0].Split('"');
                        SUBS[tmpSubCount][0] = quoteParts[0] + assignedName + quoteParts[2];
                    }
                    // Rewrites any SUB_CALL among the last four output lines, so a call output
                    // just before this body gets the assigned or reused name.
                    for (int j = CODE_OUT_LIST.Count() - 1; j > CODE_OUT_LIST.Count() - 5; j--)
                    {
                        if (CODE_OUT_LIST[j].Contains("<SUB_CALL SubName="))
                        {
                            string[] quoteParts = CODE_OUT_LIST[j].Split('"');
                            CODE_OUT_LIST[j] = quoteParts[0] + assignedName + quoteParts[2];

                        }
                    }
                    subCount++;
                }
                if (!bIsSubs)
                {
                    // From the first </SUB> line onward, every main-part line goes to the tail
                    // list instead.
                    if (CODELIST[i].Length >= 9 && CODELIST[i].Substring(9).StartsWith("</SUB>")) bHasObjectsLeft = false;
                    if (bHasObjectsLeft)
                    {
                        if (!CODELIST[i].Contains("($ChuteInfo$)"))
                        {
                            CODE_OUT_LIST.Add(CODELIST[i]);
                        }
                        else
                        {
                            CHUTE_INFO_LIST.Add(CODELIST[i]);
                        }
                    }
                    else
                    {
                        CODE_OUT_LIST_2.Add(CODELIST[i]);
                    }
                    if (currentSubCount != subCount)
                    {
                        SUBS[subCount] = new List<string>();
                        currentSubCount = subCount;
                    }
                }
                else
                {
                    SUBS[subCount].Add(CODELIST[i]);
                }
            }
            // Final Merges
            bool partHit = false, chutePartFound = false;
            string partNumber = "";
            foreach (string lineCI in CHUTE_INFO_LIST) {
                NCData = lineCI.Split('|');
                // Field 2 is the part key. Fields 4 and 6 become its address and sorting type, and
                // the first line for a key wins.
                if (!ChutePartList.ContainsKey(NCData[2])) { ChutePartList.Add(NCData[2], NCData[4] + "|" + NCData[6]); }
                
            }
            for (int k=0;k<CODE_OUT_LIST.Count();k++)
            {
                if (CODE_OUT_LIST[k].Contains("<PartName>")) {
                    partHit = true;
                }
                if (partHit) {
                    // The value is read from every line while partHit is set, and any trailing
                    // _suffix is cut, so "Bracket_3" becomes "Bracket".
                    partNumber = GetXMLValue(CODE_OUT_LIST[k]);
                    if (partNumber.Contains("_"))
                    {
                        partNumber = partNumber.Substring(0, partNumber.LastIndexOf("_"));
                    }
                    // A match found on one line takes effect from the next line on. Address and
                    // SortingType must follow the part's name, and SortingType ends the part.
                    if (chutePartFound) {
                        if (CODE_OUT_LIST[k].Contains("<Address>"))
                        {
                            // Replace swaps every occurrence of the old value, so with stored
                            // "12|2" the line "<Address>0</Address>" becomes
                            // "<Address>12</Address>".
                            CODE_OUT_LIST[k] = CODE_OUT_LIST[k].Replace(GetXMLValue(CODE_OUT_LIST[k]), NCData[0]);
                        }
                        if (CODE_OUT_LIST[k].Contains("<SortingType>"))
                        {
                            CODE_OUT_LIST[k] = CODE_OUT_LIST[k].Replace(GetXMLValue(CODE_OUT_LIST[k]), NCData[1]);
                            chutePartFound = false;
                            partHit = false;
                        }
                    }
                    foreach (KeyValuePair<string,string> KV in ChutePartList)
                    {
                        if (KV.Key == partNumber)
                        {
                            chutePartFound = true;
                            NCData = KV.Value.Split('|');
                            continue;
                        }
                    }
                    
                    
                }
            }
            foreach (List<string> Sb in SUBS)
            {
                if (Sb == null) break; 
                CODE_OUT_LIST.AddRange(Sb);
            }
            CODE_OUT_LIST.AddRange(CODE_OUT_LIST_2);

            
            System.IO.File.WriteAllLines(CFOUT, CODE_OUT_LIST.ToArray());
            return true;
        }

        private string GetXMLValue(string XLine) {
            try
            {
                // "<Address>5</Address>" splits into "", "Address", "5", … and element 2 is "5". A
                // line with fewer parts throws and is returned unchanged.
                XLine = XLine.Replace("<","|").Replace(">", "|").Split('|').GetValue(2).ToString();
            }
            catch(Exception e)
            {
            }
            return XLine;

        }
    }
}
