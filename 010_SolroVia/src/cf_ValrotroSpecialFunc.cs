/*
 * Gathers special-function records into one merged block, optionally strips bend comments, adds
 * bend lines from a temp file, and writes the program out. StartProcess first joins each record's
 * continuation lines onto its marker line. It then reverses CODELIST so the search starts from the
 * end, parses and removes records up to the last Rest line, sums them with the + operator of
 * SFData, and inserts the block. CleanUpBendInfoData runs on the reversed list, and AddBendInfo
 * runs after the order is restored because it inserts at a fixed index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Atom;

namespace SolroVia
{ // Special func Chute code
  // <#SpecialFunc#>|4|3|25.1|Mantel4Ton|255.0,134.6,<PRESSINGPOINT 12 Y 134.600D>,<PRESSINGPOINT 13 Y 255D>
  // <#SpecialFunc#>|type|punches|delta|tool|x1,y1,x2,y2,x3,y3 ..
    public sealed class ValrotroSpecialFunc : CFStart
    {
        /// <summary>
        /// Built by the static initializer no later than first use of Instance, so the base
        /// constructor reads the input at that point.
        /// </summary>
        private static readonly ValrotroSpecialFunc _instance = new ValrotroSpecialFunc();

        public static ValrotroSpecialFunc Instance
        {
            get
            {
                return _instance;
            }
        }
        List<SFData> SFDataList;
        private ValrotroSpecialFunc()
        {
            SFDataList = new List<SFData>();
        }

        public void StartProcess()
        {
            SFData theData;
            System.Text.StringBuilder SB = new StringBuilder();
            string[] NCLines;
            string PX = "", PY = "";
            int i, posLoc = -1;
            int j = -1;
            Boolean delPoint = false;

            //Consolidate SpecialFunc values into one line per.

            for (i = 0; i < CODELIST.Count(); i++)
            {
                if (CODELIST[i].Contains("<#SpecialFunc#>"))
                {
                    delPoint = true;
                    // j keeps the marker's index, and i moves to the first continuation line.
                    j = i++;
                }
                while (delPoint)
                {
                    if (CODELIST[i].Contains("<#SpecialFuncEnd#>")) delPoint = false;
                    // Continuation text is appended without its 9-character prefix or a separator,
                    // so "|10,20" followed by "00000000 |30,40" becomes "|10,20|30,40". The end
                    // marker line is also removed, and i steps back so the line after it is still
                    // examined.
                    if (delPoint) CODELIST[j] += CODELIST[i].Substring(9);
                    CODELIST.RemoveAt(i);
                    if (!delPoint) i--;
                }

            }


            CODELIST.Reverse();
            for (int k = 0; k < CODELIST.Count(); k++)
            {
                if (CODELIST[k].Contains("<#SpecialFunc#>"))
                {
                    theData = new SFData();
                    NCLines = CODELIST[k].Split('|');
                    theData.SFType = NCLines[1];
                    theData.SFPunchCt = int.Parse(NCLines[2]);
                    theData.SFTool = NCLines[4].Trim();
                    double tmpDouble;
                    // A positive delta goes to slot 0. Zero or negative goes to slot 1 as its
                    // magnitude, so -3 is stored as 3. An unparsable delta leaves both slots at 0.
                    if (double.TryParse(NCLines[3], out tmpDouble)) {
                        if (tmpDouble > 0)
                        {
                            theData.SFDelta[0] = tmpDouble;
                        }
                        else
                        {
                            theData.SFDelta[1] = tmpDouble * -1;
                        }
                    }
                    // now parse the positions
                    for (i = 5; i < NCLines.Count(); i++)
                    {
                        double[] hit = StringToDoublePair(NCLines[i]);
                        theData.SFXYHitsList.Add(new Tuple<double,double>(hit[0], hit[1]));
                    }
                    SFDataList.Add(theData);
                    CODELIST.RemoveAt(k--);
                }
                else if (CODELIST[k].Substring(9).StartsWith("Rest"))
                {
                    // In the reversed list this is the program's last Rest line, so only records
                    // after it are taken. Inserting at its index puts the block right after it
                    // once the order is restored.
                    posLoc = k;
                    k = CODELIST.Count();
                }
            }
            if (SFDataList.Count() > 0)
            {
                SFData mergedData = new SFData();

                foreach (SFData p in SFDataList)
                {
                    // The operator changes and returns its left operand, so the result is the last
                    // record collected, the earliest in the program. It holds every point and the
                    // summed punch count, and its type and tool are the ones printed.
                    mergedData = p + mergedData;
                }

                // Tuples sort by X first, then by Y.
                mergedData.SFXYHitsList.Sort();

                foreach (Tuple<double, double> pt in mergedData.SFXYHitsList)
                {
                    PX += " " + pt.Item1;
                    PY += " " + pt.Item2;
                }

                SB.AppendLine(string.Format("00000000 SpecialFunc {0} {1} {2} {3}", mergedData.SFType, mergedData.SFPunchCt, mergedData.SFTool, 0));
                SB.AppendLine(string.Format("00000000 SpecialDimX{0}", PX));
                SB.AppendLine(string.Format("00000000 SpecialDimY{0}", PY));
                SB.AppendLine(string.Format("00000000 SpecialDelta {0} {1}", mergedData.SFDelta[0], mergedData.SFDelta[1]));

            }
            // Inserted only if a block was built; without a Rest line it goes at the end of the program.
            if (SB.Length > 0) CODELIST.Insert(Math.Max(posLoc, 0), SB.ToString().Trim());

            CleanUpBendInfoData();
            CODELIST.Reverse();

            AddBendInfo();

            System.IO.File.WriteAllLines(CFOUT, CODELIST.ToArray());
        }
        /*
         * Adding bend info into the main body of the code so that we can use the Auto tools
         * package to calibrate the press.
         * */
        private void AddBendInfo()
        {
            StringBuilder SB = new StringBuilder();
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\temp.bends"))
            {
                IniFile TMP_File = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "\\temp.bends");
                int bendCount = TMP_File.SetSection("Header").GetN("BendCount");
                for (int i = 1; i <= bendCount; ++i)
                {
                    BndVal.XVal = TMP_File.SetSection("Bend " + i).GetF("StartX");
                    BndVal.Ang = TMP_File.SetSection("Bend " + i).GetF("Angle");
                    BndVal.BendDirection = TMP_File.SetSection("Bend " + i).GetN("Direction");
                    // Angles over 90 are folded and direction 1 flips the sign, so 135 becomes 45
                    // and then -45.
                    if (BndVal.Ang > 90.0)
                    {
                        BndVal.Ang = 180.0 - BndVal.Ang;
                    }
                    if (BndVal.BendDirection == 1)
                    {
                        BndVal.Ang = BndVal.Ang * -1.0;
                    }
                    BndVal.Thk = TMP_File.SetSection("Bend " + i).GetF("Thickness");
                    BndVal.BendTool = TMP_File.SetSection("Bend " + i).GetS("BendTool");
                    // Whole values lose ".000", so 45 prints as "45" while 12.5 stays "12.500".
                    SB.Append("00000000 " + string.Format("Bend {0:0.000} {1:0.000} {2:0.000} {3}", BndVal.XVal, BndVal.Ang, BndVal.Thk, BndVal.BendTool).Replace(".000", ""));
                    if (i != bendCount) SB.Append(Environment.NewLine);
                }

                TMP_File.Dispose();
                // The file is renamed to .txt after use, so a later run does not add the same
                // bends again.
                File.Copy(AppDomain.CurrentDomain.BaseDirectory + "\\temp.bends", AppDomain.CurrentDomain.BaseDirectory + "\\temp.bends.txt", true);
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\temp.bends");
                // All bend lines go in as one entry at index 7, which needs at least seven lines
                // in CODELIST.
                CODELIST.Insert(7, SB.ToString());
            }
        }

        private void CleanUpBendInfoData()
        {
            IniFile options;
            try
            {
                options = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "\\Tools\\Valrotro\\mcamauto.ini");

                // When KeepBendInfo is missing or 0, lines whose text after 9 characters starts
                // with "Comment  BEND|" are removed. Any exception stops this without a message.
                if (options.SetSection("Options").GetN("KeepBendInfo", 0) == 0)
                {
                    for(int i =0;i< CODELIST.Count();i++)
                    {
                        if (CODELIST[i].Remove(0, 9).StartsWith("Comment  BEND|"))
                        {
                            CODELIST.RemoveAt(i--);
                        }
                    }
                }
            }
            catch (Exception e)
            { }

        }

        private double[] StringToDoublePair(string str)
        {
            double[] doubleP = new double[2];
            string[] strArr;
            int i = 0;
            if (str.Contains(","))
            {
                strArr = str.Split(',');
                for (; i<2; i++ ) {
                    double.TryParse(strArr[i], out doubleP[i]);
                }
            }
            return doubleP;
        }

    }

    public class SFData { 

        public string SFType;
        public string SFTool;
        public int SFPunchCt;

        /// <summary>
        /// Slot 0 holds a positive delta and slot 1 the size of a negative one.
        /// </summary>
        public double[] SFDelta = new double[2];

        public List<Tuple<double, double>> SFXYHitsList;

        public SFData()
        {
            SFXYHitsList = new List<Tuple<double, double>>();
        }

        public static SFData operator +(SFData sf1, SFData sf2)
        {
            SFData retData = new SFData();
            // retData refers to sf1, so sf1 itself is changed. If its slot 0 is positive it takes
            // slot 1 from sf2, otherwise slot 0, so deltas +25.1 and -3 combine to 25.1 and 3.
            retData = sf1;
            retData.SFPunchCt += sf2.SFPunchCt;
            retData .SFXYHitsList.AddRange(sf2.SFXYHitsList);
            if (retData.SFDelta[0] > 0)
            {
                retData.SFDelta[1] = sf2.SFDelta[1];
            }
            else
            {
                retData.SFDelta[0] = sf2.SFDelta[0];
            }
            return retData;
        }
    }
}
