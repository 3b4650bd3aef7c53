/*
 * Reads an NC file whose lines carry a nine-character prefix, strips the prefixes into CLEANCODE,
 * and pulls out the settings line and PreLoad part sizes at construction. The public steps must
 * run in order. GetMainProgramCalls and LoadSubPrograms fill MainCalls and Subs,
 * GetCommonLine_Subs picks subs without cutter compensation and attaches part names,
 * AddMicroJoints rewrites those subs through NcCore, and OutputNCFile writes them back with a zero
 * prefix. NcExtensions supplies the point geometry NcCore uses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolroVia
{
    class NCHelper
    {
        string ncPath;

        Dictionary<int, List<string>> Subs = new Dictionary<int, List<string>>();
        /// <summary>
        /// Maps a subroutine number to the X/Y given on its call in the main program; the first
        /// call per number wins.
        /// </summary>
        Dictionary<int, PointF> MainCalls = new Dictionary<int, PointF>();
        Dictionary<string, SizeF> PartInfo = new Dictionary<string, SizeF>();
        /// <summary>
        /// Maps a common-line subroutine number to its part file name, or to an empty string when
        /// no PartSub line names it.
        /// </summary>
        Dictionary<int, string> CommonLine_Subs = new Dictionary<int, string>();

        string MainProgSection;
        string CLEANCODE = "";

        public NCHelper(string NCPath)
        {
            ncPath = NCPath;
            Initialize_CommonLineData();
        }

        /// <summary>
        ///     Initializes CommonLine Based values looks for preload & micro joint parameters
        ///     Input/Results as Paramters.
        /// </summary>
        void Initialize_CommonLineData()
        {
            // Every line must be at least nine characters long, or Substring throws. Lines are
            // rejoined with Environment.NewLine, and the later patterns expect \r\n line ends.
            File.ReadAllLines(ncPath).ToList().ForEach(x =>
            {
                CLEANCODE += x.Substring(9) + Environment.NewLine;
            });

            var mcPat = @"\(&CLSettings[0-9.\| ]+CLSettings&\)\r\n";
            var markFnd = Regex.Match(CLEANCODE, mcPat);

            if(markFnd.Success)
            {
                //00000000 (&CLSettings |     0.500|    10.000|       1|CLSettings&)
                var mcVals = markFnd.Value.Split('|');
                // Splitting on '|' gives the label, gap, monitor distance and size-analysis flag,
                // for example 0.500, 10.000 and 1 from the sample above. A value that fails to
                // parse sets its field to 0, since TryParse writes 0 on failure.
                double.TryParse(mcVals[1], out NcCore.Joint_Gap);
                double.TryParse(mcVals[2], out NcCore.MontiorDistance);
                int.TryParse(mcVals[3], out NcCore.PerformSizeAnalysis);
                CLEANCODE = CLEANCODE.Replace(markFnd.Value, "");
            }

            //PreLoad
            mcPat = @".*PreLoad\|.*\n";
            MatchCollection mcMat = Regex.Matches(CLEANCODE, mcPat);

            // Fields 1 to 3 of a PreLoad line are part name, width and height. The first line per
            // name is kept, and every PreLoad line is removed from CLEANCODE even if its numbers
            // fail to parse.
            foreach (Match mat in mcMat)
            {
                var CValues = mat.Value.Split('|');
                float partWdX, partWdY;

                if (float.TryParse(CValues[2], out partWdX) && float.TryParse(CValues[3], out partWdY))
                    if (!PartInfo.ContainsKey(CValues[1]))
                        PartInfo.Add(CValues[1], new SizeF(partWdX, partWdY));

                CLEANCODE = CLEANCODE.Replace(mat.Value, "");
            }            
        }

        //Subs in MainProgram with No G41/G42 Codes are our proxy for CommonLine Subs
        public void GetCommonLine_Subs()
        {
            foreach(var val in Subs)
            {
                if (NcCore.IsCommonLineSub(val.Value))
                    CommonLine_Subs.Add(val.Key, "");
            }

            //Part Specific Sub Program in Main Program
            //(&PartSub |1000|TF_2VS_258x260.PRT|1000|PartSub&)
            var partFnd = @".*PartSub *\|.*\n";
            MatchCollection mcMat = Regex.Matches(CLEANCODE, partFnd);

            foreach (Match mat in mcMat)
            {
                var splt = mat.Value.Split('|');
                int SubNo;

                // Only subs already marked as common line take a name. Field 2 is stored
                // untrimmed, so it must match the PreLoad key character for character.
                if (int.TryParse(splt[1], out SubNo))
                {
                    if (CommonLine_Subs.ContainsKey(SubNo))
                        CommonLine_Subs[SubNo] = splt[2];
                }
            }
        }

        public void AddMicroJoints()
        {
            SizeF val = new SizeF();

            foreach(var sub in CommonLine_Subs)
            {
                if (PartInfo.ContainsKey(sub.Value))
                    val = PartInfo[sub.Value];                
                
                Subs[sub.Key] = NcCore.InsertMicroJoint(Subs[sub.Key], val, MainCalls[sub.Key]);
            }
          
        }

        /// <summary>
        ///     Creates Final Outpuf AR_PlitTemp File
        /// </summary>
        public void OutputNCFile(string OutPath)
        {

            //If no CommonLine Sub same is returned
            if(CommonLine_Subs.Count == 0)
            {
                // Without common-line subs, the original prefixed text is written back with only
                // the PreLoad, CLSettings and PartSub lines removed.
                var pat = new string[]{@".*PreLoad\|.*\n", @".*&CLSettings *\|.*\n", @".*PartSub *\|.*\n"};

                var fData = File.ReadAllText(ncPath);

                foreach (var s in pat)
                {
                    foreach (Match mat in Regex.Matches(fData, s))
                        fData = fData.Replace(mat.Value, "");
                }

                File.WriteAllText(OutPath, fData);
                return;
            }

            // Otherwise the output is rebuilt only from the main section and the stored subs, each
            // line prefixed again by IndentZero.
            var cod1 = MainProgSection.Split(new string[] { "\r\n" }, StringSplitOptions.None).ToList();

            string indentedCode;

            //Indent Main Code Section
            indentedCode = IndentZero(cod1);

            //Indent all Sub Sections
            foreach(var sub in Subs)
            {
                indentedCode += Environment.NewLine + IndentZero(sub.Value); 
            }

            File.WriteAllText(OutPath, indentedCode);            
        }

        string IndentZero(List<string> Code)
        {
            Code = Code.Select(x => x = "00000000 " + x).ToList();
          
            return string.Join("\n", Code);
        }     

        /// <summary>
        /// Find and Store Main Program Section, Find and Store all MainCalls in MainHashTable
        /// Main Calls are abbotted by Q Parameters == MainSubNo
        /// </summary>
        public void GetMainProgramCalls()
        {
            //Regex
            var mainSubRegEx = @"G90[GXYM0-9-\r\n. ]+Q[0-9]+";
            var part = new PointF();

            int MainSubNo = 0;

            //Get Main Section Code
            MainProgSection = CLEANCODE.Split(new string[] { "(* Subroutine 10)" }, 2, StringSplitOptions.None)[0];

            //Find Main Section Calls
            MatchCollection mcMat = Regex.Matches(MainProgSection, mainSubRegEx);

            foreach (Match mat in mcMat)
            {
                var sp = mat.Value.Split(new string[] { "\r\n" }, StringSplitOptions.None).ToList();

                // Only four-line matches count: line two holds the position and line four the Q
                // number. For example, "G00 X12.5 Y30.0" becomes "G00 12.5 30.0", giving (12.5,
                // 30.0), and "Q1000" gives sub 1000.
                if(sp.Count == 4)
                {
                    sp[1] = sp[1].Replace("X", "").Replace("Y", "");
                    var matValues = sp[1].Split(' ');
                    float ptX;
                    float.TryParse(matValues[1], out ptX);
                    part.X = ptX;

                    float ptY;
                    float.TryParse(matValues[2], out ptY);
                    part.Y = ptY;

                    int.TryParse(sp[3].Replace("Q", ""), out MainSubNo);

                    if (!MainCalls.ContainsKey(MainSubNo))
                        MainCalls.Add(MainSubNo, part);
                }                
            }
        }

        /// <summary>
        ///     Finds and stores Sub Programs from Code
        /// </summary>
        public void LoadSubPrograms()
        {
            var subSectionPat = @"\(\* Subroutine [0-9]*\)[A-Z0-9"" =.$\(\)-_\r\n ]+?" + "M02";

            MatchCollection mcMat = Regex.Matches(CLEANCODE, subSectionPat, RegexOptions.IgnoreCase);

            var subNoPat = @"Subroutine [0-9]*";

            foreach(Match mat in mcMat)
            {
                List<string> subCode = mat.Value.Split(new string[] { "\r\n" }, StringSplitOptions.None).ToList();
                var SubNoString = Regex.Match(subCode[0], subNoPat).Value.Replace("Subroutine ", "");
                // A header without a number makes int.Parse throw, and a repeated number makes Add
                // throw.
                Subs.Add(int.Parse(SubNoString), subCode);
            }
        }    
    }

    /// <summary>
    /// Contains collection of seered used Extensions
    /// </summary>
    public static class NcExtensions
    {
        /// <summary>
        /// Distance from one point to another
        /// </summary>
        public static double Distance(this PointF Point1, PointF Point2)
        {
            return Math.Sqrt(Math.Pow((Point1.X - Point2.X), 2) + Math.Pow((Point1.Y - Point2.Y), 2));
        }

        /// <summary>
        /// Get Mid Point Of Two Points 
        /// </summary>
        public static PointF GetMidPoint(this PointF Point1, PointF Point2)
        {
            return new PointF { X = (Point1.X + Point2.X) / 2, Y = (Point1.Y + Point2.Y) / 2 };
        }      

        /// <summary>
        ///     Get Point on line indicated by user specifed distance 
        /// </summary>
        public static PointF GetPointOnLine(this PointF Point1, PointF Point2, double Distance)
        {
            PointF Pt = new PointF();

            // t is the fraction of the segment length: from (0,0) to (4,0) with distance 1, t is
            // 0.25 and the point is (1,0). A distance beyond the length lands past Point2, and
            // coincident points divide by zero.
            float t = (float)(Distance / Point1.Distance(Point2)); 

            Pt.X = (1 - t) * Point1.X + t * Point2.X;
            Pt.Y = (1 - t) * Point1.Y + t * Point2.Y;
           
            return Pt;
        }
    }
}
