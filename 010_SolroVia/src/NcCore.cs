/*
 * Static helpers that insert micro joints into the straight cuts of a common-line subprogram. For
 * each long G01 move, InsertMicroJoint asks GetWireJointCount how many joints to place. It then
 * emits cut, work-off, short rapid and work-on blocks, followed by the shortened remainder of the
 * move. The three input fields are static and shared, and NCHelper overwrites them from the file's
 * settings line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolroVia
{
    class NcCore
    {
        static string WORK_ON = "$(WORK_ON)(1,1)";
        static string WORK_OFF = "$(WORK_OFF)(1,P3)";

        //INPUTS
        public static double Joint_Gap = .010;
        public static double MontiorDistance = 3.000;
        /// <summary>
        /// Zero makes GetWireJointCount return 0, so each qualifying move gets only the single
        /// joint at its midpoint.
        /// </summary>
        public static int PerformSizeAnalysis = 1;

        /// <summary>
        ///     Determines whether SubSection is a common line sub section and returns bool
        /// </summary>
        public static bool IsCommonLineSub(List<string> SubSection)
        {
            // A list with no G41 or G42 anywhere, including an empty list, counts as common line.
            bool IsCommonLine = true;

            SubSection.ForEach(x =>
            {
                if (x.Contains("G41") || x.Contains("G42"))
                    IsCommonLine = false;
            });

            return IsCommonLine;
        }


        /// <summary>
        ///     Analyzes the Sub Section, Part Size, Reference Point and Inserts Micro Joints
        /// </summary>
        public static List<string> InsertMicroJoint(List<string> SubSection, SizeF PartSize, PointF RefPoint)
        {
            // P1 stays at the origin for every line, so each move's X and Y are handled as a
            // vector from (0,0), and the emitted pieces add up to the original move.
            PointF P1 = new PointF();
            PointF P2 = new PointF();

            //Sub Section including Micro Joints
            List<string> MSubSec = new List<string>();
            //Most Recent End Point of line command
            P1 = new PointF(0, 0);

            foreach (string s in SubSection)
            {
                // Determine X, Y, G values
                var line = s;
                var ncl = GetXYValues(line);

                if (ncl.G > 0)
                {
                    //End Point of Line Command
                    P2 = new PointF { X = ncl.X, Y = ncl.Y };
                    PointF Mid = P1.GetMidPoint(P2); 

                    double lineDist = P1.Distance(P2);

                    if (lineDist > MontiorDistance && ncl.G == 1)
                    {
                        int JntCount = GetWireJointCount(PartSize, lineDist);
                        var PierceDelta = P1.GetPointOnLine(P2, Joint_Gap);

                        if (JntCount > 1)
                        {
                            var del1 = (lineDist / JntCount) / 2;

                            Mid = P1.GetPointOnLine(P2, del1);

                            var endRef = P1.GetPointOnLine(P2, (del1 - Joint_Gap));

                            // Worked example along X with a gap of 0.01: a move 12 long with
                            // JntCount 3 gives del1 2, Mid (2,0), PierceDelta (0.01,0) and endRef
                            // (1.99,0). Each pass emits 2 + 0.01 + 1.99 and takes 4 off P2, so
                            // after two passes P2 is 4. The final joint below then leaves G01
                            // X1.99, and all pieces sum to 12.
                            while (JntCount > 1)
                            {
                                PlaceMJMoveCommands(Mid, PierceDelta, MSubSec);

                                MSubSec.Add(string.Format("G01 X{0} Y{1}", endRef.X, endRef.Y));
                                P2.X = P2.X - Mid.X - PierceDelta.X - endRef.X;
                                P2.Y = P2.Y - Mid.Y - PierceDelta.Y - endRef.Y;
                                JntCount--;
                            }
                        }

                        // When JntCount is 0 or 1 the loop is skipped and the single joint sits at
                        // the midpoint: G01 X4 Y0 becomes a cut to (2,0), a rapid of 0.01 and G01
                        // X1.99 Y0.
                        PlaceMJMoveCommands(Mid, PierceDelta, MSubSec);
                        
                        P2.X = P2.X - Mid.X - PierceDelta.X;
                        P2.Y = P2.Y - Mid.Y - PierceDelta.Y;

                        var braksp = line.Split(' ');
                       
                        line = string.Format("G01 X{0} Y{1}", P2.X, P2.Y);

                        if (braksp.Count() == 4)
                            line += " " + braksp[3];
                    }
                }

                MSubSec.Add(line);
            }

            return MSubSec;
        }

        /// <summary>
        /// Check's Size and Length of Segment Returns Wire Joints Count per Segment
        /// </summary>
        static int GetWireJointCount(SizeF size, double SegmentLength)
        {
            int Cnt = 0;

            if (PerformSizeAnalysis == 0)
                return Cnt;

            //in mm
            SegmentLength = SegmentLength * 25.4;

            // Joints are placed only when the segment, in millimetres, exceeds 1.98 times the part
            // width or height. For a 100 by 50 part and an 8 inch segment, 203.2 mm gives ratios
            // 2.0 and 4.1; the width fraction is 0, so the count is 2. When both fractions are 0
            // the height result wins, and when neither is 0 the average side is used.
            if (SegmentLength > (size.Width * 1.98) || SegmentLength > (size.Height * 1.98))
            {
                var widthRatio = Math.Round(SegmentLength / size.Width, 1);
                var heightRatio = Math.Round(SegmentLength / size.Height, 1);

                var widthFraction = widthRatio - (int)widthRatio;
                var heightFraction = heightRatio - (int)heightRatio;

                if (widthFraction == 0)
                    Cnt = (int)(SegmentLength / size.Width);

                if (heightFraction == 0)
                    Cnt = (int)(SegmentLength / size.Height);

                if (widthFraction != 0 && heightFraction != 0)
                    Cnt = (int)(SegmentLength / ((size.Width + size.Height) / 2));
                
            }

            return Cnt;
        }

        static void PlaceMJMoveCommands(PointF EndPoint, PointF PiercePoint, List<string> SubRef)
        {
            SubRef.Add(string.Format("G01 X{0} Y{1}", EndPoint.X, EndPoint.Y));
            SubRef.AddRange(new string[] { "G08", "G40", WORK_OFF });
            SubRef.Add(string.Format("G00 X{0} Y{1}", PiercePoint.X, PiercePoint.Y));
            SubRef.AddRange(new string[] { WORK_ON, "G09" });
        }

        static NcLineParam GetXYValues(string NcLine)
        {
            NcLineParam ncVars = new NcLineParam();

            //Regex
            string XPattern = @"X[0-9.-]+";
            string YPattern = @"Y[0-9.-]+";
            string GPattern = @"G[0-9]+";

            // Find matches
            Match XFnd = Regex.Match(NcLine, XPattern);
            Match YFnd = Regex.Match(NcLine, YPattern);
            Match GFnd = Regex.Match(NcLine, GPattern);

            if (XFnd.Success && YFnd.Success && GFnd.Success)
            {
                float.TryParse(XFnd.Value.TrimStart('X'), out ncVars.X);
                float.TryParse(YFnd.Value.TrimStart('Y'), out ncVars.Y);
                int.TryParse(GFnd.Value.TrimStart('G'), out ncVars.G);
            }

            return ncVars;
        }
    }
}
