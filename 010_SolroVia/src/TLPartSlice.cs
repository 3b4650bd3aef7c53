/*
 * Splits the contour blocks of an NC program at vertical slice lines and writes the result to
 * CFOUT, doing nothing when CFIN lacks an ;>>SSData line. The constructor runs the whole pass
 * through StartProcess. StartProcess first scans CODELIST for slice lines and contour segments,
 * parsing each block with GetCodeInfo into the shared NCData map. It then tests every segment
 * against every slice with InterSectingPt, which uses FindLineCircleIntersections and IsPointOnArc
 * for arcs. A last pass over CODELIST inserts a lead-out and re-entry sequence before each crossed
 * block, then writes the text directly or through SaveCodeAfterLineReNumbering.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SolroVia
{
    internal class TLPartSlice : CFStart
    {

        struct PointD
        {
            public double X;
            public double Y;
            public PointD(double x, double y)
            {
                X = x;
                Y = y;
            }

            /// <summary>
            /// The * operator returns the straight-line distance between two points, not a product,
            /// e.g. (0,0)*(3,4) is 5; it gives both the split distance and the arc radius.
            /// </summary>
            public static double operator *(PointD p1, PointD p2)
            {
                return (Math.Sqrt(Math.Pow((p1.X - p2.X), 2) + Math.Pow((p1.Y - p2.Y), 2)));
            }
        }
        struct SliceLine
        {
            public PointD P1;
            public PointD P2;
        }
        /// <summary>
        /// GType holds the block's modal G value (1 for straight moves, 2 or 3 for arcs), LNo its
        /// 1-based line in CODELIST, NVal its N number, and P3 the arc centre.
        /// </summary>
        struct Segment
        {
            public PointD P1;
            public PointD P2;
            public PointD P3;
            public int GType;
            public int LNo;
            public int NVal;
        }

        /// <summary>
        /// One crossing of a contour segment by a slice line; SplitDistance orders the crossings
        /// that fall on the same block.
        /// </summary>
        struct BreakPointData
        {
            public SliceLine SL;
            public Segment Seg;
            public PointD SplitPt;
            public double SplitDistance;
        }
        /// <summary>
        /// Lead-out distances read from the ;&gt;&gt;SSData line; the output pass overwrites their
        /// signs for each crossing.
        /// </summary>
        private double PartPreCut, PartReEnty;
        private string NcFragment;
        private bool ParseActive = false;
        /// <summary>
        /// SliceActive is 0 outside a slice block, 1 while waiting for its first point and above 1
        /// afterwards; SegActive is non-zero while contour blocks are collected; ArcIntPointCt is
        /// the arc crossing count from the last InterSectingPt call.
        /// </summary>
        private int SliceActive = 0, SegActive = 0, ArcIntPointCt;

        /// <summary>
        /// Raw line-circle results of the last arc test; StartProcess reads Intersection2 directly
        /// when an arc is crossed twice.
        /// </summary>
        PointD Intersection1, Intersection2;
        private List<SliceLine> SliceList = new List<SliceLine>();
        private List<Segment> SegList = new List<Segment>();
        private List<BreakPointData> MasterSegInfo = new List<BreakPointData>();
        /// <summary>
        /// Holds only the block last parsed by GetCodeInfo, which clears it first, so values must
        /// be read before the next parse.
        /// </summary>
        private OrderedDictionary NCData = new System.Collections.Specialized.OrderedDictionary();
        /// <summary>
        /// Maps the zero-based CODELIST index of a crossed block to the number of crossings on it.
        /// </summary>
        private Dictionary<int, int> BreakPointAddress = new Dictionary<int, int>();
        /// <summary>
        /// Lines containing either string are skipped by the parse pass but still copied by the
        /// output pass.
        /// </summary>
        private string[] IgnoreStrArray = new string[] { "MSG", "TC_" };
        private string OutputCode = "";
        public TLPartSlice()
        {
            StartProcess();
        }
        private void StartProcess()
        {
            int lno = 0, SegType = 1;
            double oldx = 0, oldy = 0;
            string cut_mode = "";
            SliceLine LineData = new SliceLine();
            Segment Segdata = new Segment();
            PointD a = new PointD();

            // Without an ;>>SSData line nothing is parsed and no output file is written.
            if (!File.ReadAllText(CFIN).Contains(";>>SSData")) return;
            foreach (string l in CODELIST)
            {
                lno++;

                if (!(IgnoreStrArray).Any(x => l.Contains(x)))
                {


                    // End markers are checked before the coordinate parse and start markers after
                    // it, so a marker line's own coordinates never become slice or segment points.
                    if (l.Contains("STOP_TEXT"))
                    {
                        ParseActive = false;
                    }
                    if (l.Contains(";>>InnerCut") || l.Contains(";>>SegNoseUp"))
                    {
                        SegActive = 0;
                    }
                    if (l.Contains(";>>SliceCutEnd"))
                    {
                        SliceActive = 0;
                        // Only vertical slices, with equal X at both ends, are kept.
                        if (LineData.P1.X == LineData.P2.X)
                        {
                            SliceList.Add(LineData);
                        }
                    }
                    if (ParseActive && l.Contains("X") && l.Contains("Y"))
                    {
                        // The first nine characters are a fixed prefix, as wide as the 00000000
                        // and space that generated blocks carry, so parsing starts at the NC
                        // words.
                        GetCodeInfo(l.Substring(09));
                        a.X = Convert.ToDouble(NCData["X"]);
                        a.Y = Convert.ToDouble(NCData["Y"]);
                        // The first point of a slice block becomes P1 and every later one
                        // overwrites P2, so P2 ends as the last point before ;>>SliceCutEnd.
                        if (SliceActive > 0)
                        {
                            if (SliceActive > 1)
                            {
                                LineData.P2 = a;
                            }
                            else
                            {
                                LineData.P1 = a;
                            }
                            SliceActive++;
                        }
                        if (SegActive > 0)
                        {
                            // G is modal: SegType keeps the last G value seen, starting at 1, so
                            // blocks without G reuse the previous motion type.
                            if (NCData.Contains("G")) SegType = Convert.ToInt16(NCData["G"]);

                            // Each segment runs from the previous parsed point, which is updated
                            // for every coordinate block even outside contour blocks, to this
                            // block's end point.
                            Segdata.P1= new PointD(oldx, oldy);
                            Segdata.P2 = a;
                            Segdata.GType = SegType;
                            Segdata.LNo = lno;
                            Segdata.NVal = Convert.ToInt32(NCData["N"]);
                            if (SegType > 1)
                            {
                                if (NCData.Contains("I") && NCData.Contains("J"))
                                {
                                    Segdata.P3 = new PointD(oldx + Convert.ToDouble(NCData["I"]), oldy + Convert.ToDouble(NCData["J"]));
                                }
                            }

                            SegList.Add(Segdata);
                            SegActive++;
                        }
                        oldx = a.X;
                        oldy = a.Y;
                    }
                    if (l.Contains("START_TEXT"))
                    {
                        ParseActive = true;
                    }
                    if (l.Contains(";>>SliceCutStart"))
                    {
                        SliceActive = 1;
                    }
                    if (l.Contains(";>>OuterCut"))
                    {
                        SegActive = 1;
                    }
                    if (l.Contains(";>>SSData"))
                    {
                        // The ;>>SSData line is split on '|': field 1 is the pre-cut distance,
                        // field 2 the re-entry distance and field 3 the cut mode passed to
                        // TC_LASER_ON.
                        PartPreCut = Convert.ToDouble(l.Split('|').GetValue(1));
                        PartReEnty = Convert.ToDouble(l.Split('|').GetValue(2));
                        cut_mode = l.Split('|').GetValue(3).ToString();
                    }
                }
            }

            BreakPointData BP = new BreakPointData();
            foreach (Segment Seg in SegList)
            {
                foreach (SliceLine SL in SliceList)
                {
                    // InterSectingPt also sets ArcIntPointCt; when an arc is crossed twice the
                    // loop runs a second time using Intersection2.
                    a = InterSectingPt(SL, Seg);
                    int repeat = 1;
                   
                    if (ArcIntPointCt == 2) repeat = 2;
                    do
                    {
                        // (0,0) is the "no crossing" value.
                        if ((a.X != 0 || a.Y != 0))
                        {
                            // lno is raised before each line is handled, so LNo is 1-based and
                            // LNo-1 matches the output loop index i.
                            if (!BreakPointAddress.ContainsKey(Seg.LNo-1))
                            {
                                BreakPointAddress.Add(Seg.LNo-1, 1);
                            }
                            else
                            {
                                BreakPointAddress[Seg.LNo-1]++;
                            }

                            BP.Seg = Seg;
                            BP.SL = SL;
                            BP.SplitPt = a;
                            // The distance is measured in a straight line from the segment start,
                            // so on an arc it is the chord, which still grows along arcs up to a
                            // half circle.
                            BP.SplitDistance = a * Seg.P1;

                            MasterSegInfo.Add(BP);
                           
                            // Re-sorting after each insert keeps crossings grouped by source block
                            // and ordered by distance from its start, the order in which the
                            // output pass emits them.
                            MasterSegInfo = MasterSegInfo.OrderBy(s => s.Seg.LNo).ThenBy(b => b.SplitDistance).ToList();
                        }
                        if (ArcIntPointCt == 2)
                        {
                            a = Intersection2;
                        }
                        repeat--;
                    } while (repeat > 0);
                }
            }

            bool RecordCode= false;
            // With laser correction each crossing emits one more block, which changes both the
            // N-number step and the renumbering limit.
            bool IsLaserCorr = CODEFULL.Contains("TC_LASERCORR_ON") ? true : false ;
            for (int i = 0; i < CODELIST.Count(); i++)
            {
                NcFragment = "";              
                // Inserted blocks are built in NcFragment and written before the crossed block,
                // which follows either unchanged or, for arcs, rewritten.
                if (BreakPointAddress.ContainsKey(i))
                {
                    int Counter = 1;
                    double KeepX1 = 0, KeepY1 = 0;
                    // More than three crossings (two with laser correction) on one block need more
                    // inserted blocks than the N-number gap allows, so the whole output is renumbered.
                    if (BreakPointAddress[i] > (IsLaserCorr ? 2 : 3)) RecordCode = true;
                    // All of MasterSegInfo is scanned for each crossed block; only entries for
                    // block i are used, and the loop leaves after the last one counted in
                    // BreakPointAddress.
                    foreach (BreakPointData data in MasterSegInfo)
                    {
                        BreakPointData BPD = data;
                        // Inserted blocks take N numbers counting up to the original block's N:
                        // the first crossing starts at N-19 and steps by one, and each later
                        // crossing starts six later (seven with laser correction), e.g. N100
                        // gives 81,82,... then 87,...
                        var NCNUM = 19 - ((IsLaserCorr ? 7 : 6) * (Counter - 1));
                        if (BPD.Seg.LNo - 1 == i)
                        {


                            double X = Math.Round(BPD.SplitPt.X, 3), Y = Math.Round(BPD.SplitPt.Y, 3);



                            // The signs depend on which side of the slice's first point the
                            // crossing lies. E.g. PreCut 2 and ReEnty 5 with a crossing at Y=10
                            // below it: the cut goes on to Y=12, the laser goes off, a rapid goes
                            // to Y=7 and the head feeds back to Y=10.
                            if (Y < BPD.SL.P1.Y)
                            {
                                PartPreCut = Math.Abs(PartPreCut);
                                PartReEnty = Math.Abs(PartReEnty) * -1;
                            }
                            else
                            {
                                PartPreCut = Math.Abs(PartPreCut) * -1;
                                PartReEnty = Math.Abs(PartReEnty);
                            }


                            if (BPD.Seg.GType == 1)
                            {
                                // A straight block is split by feeding to the crossing first; the
                                // original block later finishes the line from the last crossing.
                                NcFragment += string.Format("00000000 N{0}G01X{1:0.000}Y{2:0.000}", BPD.Seg.NVal - NCNUM--, X, Y) + Environment.NewLine;
                            }
                            else
                            {
                                if (CODELIST[BPD.Seg.LNo - 1].Contains("N" + BPD.Seg.NVal))
                                {
                                    CODELIST[BPD.Seg.LNo - 1] = string.Format("00000000 N{0} G0{1}X{2:0.000}Y{3:0.000}I{4:0.000}J{5:0.000}", BPD.Seg.NVal, BPD.Seg.GType, Math.Round(BPD.Seg.P2.X, 3), Math.Round(BPD.Seg.P2.Y, 3), Math.Round(BPD.Seg.P3.X - BPD.SplitPt.X, 3), Math.Round(BPD.Seg.P3.Y - BPD.SplitPt.Y, 3));
                                }
                                else
                                {
                                    MessageBox.Show("Error in Part Slice Calcuation. Check the code.");
                                }


                                // KeepX1 and KeepY1 hold the start of the arc piece being emitted:
                                // the block's start for the first crossing and the previous
                                // crossing after that.
                                if (Counter == 1)
                                {
                                    KeepX1 = BPD.Seg.P1.X;
                                    KeepY1 = BPD.Seg.P1.Y;
                                }


                                NcFragment += string.Format("00000000 N{0}G0{1}X{2:0.000}Y{3:0.000}I{4:0.000}J{5:0.000}", BPD.Seg.NVal - NCNUM--, BPD.Seg.GType, X, Y, Math.Round(BPD.Seg.P3.X - KeepX1, 3), Math.Round(BPD.Seg.P3.Y - KeepY1, 3)) + Environment.NewLine;
                            }
                            // Lead-out and re-entry: feed past the crossing by PreCut, laser off,
                            // rapid by ReEnty, laser on with the SSData cut mode, optional
                            // correction, then feed back onto the crossing.
                            NcFragment += string.Format("00000000 N{0}G01X{1:0.000}Y{2:0.000}", BPD.Seg.NVal - NCNUM--, X, (Y + PartPreCut)) + Environment.NewLine;
                            NcFragment += string.Format("00000000 N{0}TC_LASER_OFF(4)", BPD.Seg.NVal - NCNUM--) + Environment.NewLine;
                            NcFragment += string.Format("00000000 N{0}G00 X{1:0.000} Y{2:0.000}", BPD.Seg.NVal - NCNUM--, X, (Y + PartReEnty + PartPreCut)) + Environment.NewLine;
                            NcFragment += string.Format("00000000 N{0} TC_LASER_ON(11,\"{1}\",0,100)", BPD.Seg.NVal - NCNUM--, cut_mode) + Environment.NewLine;
                            if (IsLaserCorr)
                            {
                                NcFragment += string.Format("00000000 N{0} TC_LASERCORR_ON(T_RIGHT)", BPD.Seg.NVal - NCNUM--) + Environment.NewLine;
                            }
                            NcFragment += string.Format("00000000 N{0} G01 X{1:0.000} Y{2:0.000}", BPD.Seg.NVal - NCNUM--, X, Y) + Environment.NewLine;
                            // Once Counter reaches this block's crossing count, every crossing on
                            // it has been emitted.
                            if (Counter == BreakPointAddress[i])
                            {
                                break;
                            }
                            Counter++;
                            // The next arc piece on the same block starts at this crossing.
                            KeepX1 = BPD.SplitPt.X;
                            KeepY1 = BPD.SplitPt.Y;
                        }
                    }
                    OutputCode += NcFragment;
                }
                // Marker lines whose NC text starts with ;>> are dropped; every other line,
                // ignored ones included, is copied.
                if (!CODELIST[i].Substring(9).Trim().StartsWith(";>>"))
                {
                    OutputCode += CODELIST[i] + Environment.NewLine;
                }
                
               
                
            }

            // RecordCode is set when any block had more crossings than its N-number gap can hold.
            if(!RecordCode) 
            {               
                File.WriteAllText(CFOUT, OutputCode);
            }
            else
            {
                SaveCodeAfterLineReNumbering();
            }
            

        }

        /// <summary>
        /// Gives unique N numbers to the finished output: in each START_TEXT to STOP_TEXT section,
        /// every block whose NC text starts with N is renumbered 10, 15, 20 and so on.
        /// </summary>
        private void SaveCodeAfterLineReNumbering()
        {
            bool LineNoEnable=false;
            int i;
            int nvalue = 5;
            // Splitting on \r\n matches the Environment.NewLine used to build OutputCode on
            // Windows.
            CODE_OUT_LIST = new List<string>(OutputCode.Split(new[] { "\r\n" }, StringSplitOptions.None));                        
            for (i=0;i < CODE_OUT_LIST.Count();i++)
            {
                if (CODE_OUT_LIST[i].Contains("STOP_TEXT"))
                {
                    LineNoEnable = false;
                    // nvalue restarts at 5 for each section and is raised by 5 before use, so the
                    // first renumbered block is N10.
                    nvalue = 5;
                }
                
                if (LineNoEnable)
                {
                    if (CODE_OUT_LIST[i].Substring(9).Trim() == "") continue;

                    GetCodeInfo(CODE_OUT_LIST[i].Substring(9));
                    if (CODE_OUT_LIST[i].Substring(9).Trim().StartsWith("N"))
                    {                     
                        // Remove deletes the N and its digits, whose length comes from the value
                        // just parsed, and Insert puts the new number there; e.g. 00000000
                        // N81G01X... becomes 00000000 N10G01X....
                        CODE_OUT_LIST[i] = CODE_OUT_LIST[i].Remove(9, (NCData["N"].ToString().Length) + 1).Insert(9, string.Format("N{0}",nvalue+=5));                        
                    }

                }

                // START_TEXT is checked after the block, so the marker line itself is not
                // renumbered.
                if (CODE_OUT_LIST[i].Contains("START_TEXT"))
                {
                    LineNoEnable = true;
                }
            }
            File.WriteAllLines(CFOUT,CODE_OUT_LIST.ToArray()) ;
        }
        /// <summary>
        /// Returns where SL crosses SG, or (0,0). For arcs, when both points lie on the arc,
        /// Intersection1 is returned with ArcIntPointCt 2 and the second point left in
        /// Intersection2.
        /// </summary>
        private PointD InterSectingPt(SliceLine SL, Segment SG)
        {
            ArcIntPointCt = 0;
            double A1, A2, B1, B2, C1, C2, A4, B4, C4, det;
            double maxX = Math.Max(SG.P1.X, SG.P2.X);
            double minX = Math.Min(SG.P1.X, SG.P2.X);
            PointD a = new PointD();
            double minY, maxY;

            
            // SL is a copy, so stretching it by 0.5 at each end only widens the accepted Y range
            // here; e.g. a slice from 0 to 20 accepts -0.5 to 20.5.
            if (SL.P1.Y > SL.P2.Y)
            {
                SL.P1.Y += 0.5;
                SL.P2.Y -= 0.5;
                maxY = SL.P1.Y;
                minY = SL.P2.Y;
            }
            else
            {
                SL.P1.Y -= 0.5;
                SL.P2.Y += 0.5;
                maxY = SL.P2.Y;
                minY = SL.P1.Y;
            }

            if (SG.GType == 1)
            {
                // Both lines take the form A·x + B·y = C and are solved by Cramer's rule; det is
                // zero for parallel lines.
                A1 = SL.P2.Y - SL.P1.Y;
                B1 = SL.P1.X - SL.P2.X;
                C1 = A1 * SL.P1.X + B1 * SL.P1.Y;

                A2 = SG.P2.Y - SG.P1.Y;
                B2 = SG.P1.X - SG.P2.X;
                C2 = A2 * SG.P1.X + B2 * SG.P1.Y;

                det = A1 * B2 - A2 * B1;

                if (det == 0) return a;

                a.X = (B2 * C1 - B1 * C2) / det;
                a.Y = (A1 * C2 - A2 * C1) / det;

                // For a vertical slice, a point within the segment's X range lies on the segment,
                // and the Y test keeps it within the stretched slice.
                if (a.Y >= minY && a.Y <= maxY && a.X <= maxX && a.X >= minX)
                {
                    return a;
                }
                a.X = 0;
                a.Y = 0;
            }
            else
            {
                // The arc is treated as a circle around P3 whose radius is the distance from P3 to
                // the end point, cut by the infinite line through the slice ends; the range and
                // angle tests keep only real crossings.
                FindLineCircleIntersections(SG.P3.X, SG.P3.Y, (SG.P3 * SG.P2), SL.P1, SL.P2, out Intersection1, out Intersection2);
                a.X = 0;
                a.Y = 0;
                // Angles are taken at the centre, in degrees from -180 to 180, for the start, end
                // and each candidate point.
                double initialLineAngle = GetLineAngle(SG.P3, SG.P1);
                double finalLineAngle = GetLineAngle(SG.P3, SG.P2);
                double interSectLineAngle;
                if (Intersection1.X != Double.NaN || Intersection1.Y != Double.NaN)
                {
                    // A NaN coordinate from a missing solution fails this range test, so it is
                    // never taken.
                    if ((Intersection1.Y >= minY) && (Intersection1.Y <= maxY))
                    {
                        interSectLineAngle = GetLineAngle(SG.P3, Intersection1);
                        if (IsPointOnArc(initialLineAngle, finalLineAngle, interSectLineAngle, SG.GType))
                        {
                            a = Intersection1;
                            ArcIntPointCt = 1;
                        }
                    }
                }
                if (Intersection2.X != Double.NaN || Intersection2.Y != Double.NaN)
                {
                    if ((Intersection2.Y >= minY) && (Intersection2.Y <= maxY))
                    {
                        interSectLineAngle = GetLineAngle(SG.P3, Intersection2);
                        if (IsPointOnArc(initialLineAngle, finalLineAngle, interSectLineAngle, SG.GType))
                        {
                            if (ArcIntPointCt == 0)
                            {
                                a = Intersection2;
                                ArcIntPointCt = 1;
                            }
                            else
                            {
                                ArcIntPointCt = 2;
                            }
                        }
                    }
                }
            }
            return a;
        }
        private double GetLineAngle(PointD A, PointD B)
        {
            // Atan2 gives the direction from A to B, converted to degrees, e.g. (1,1) seen from
            // the origin is 45.
            return Math.Atan2(B.Y - A.Y, B.X - A.X) * 180 / Math.PI;
        }
        /// <summary>
        /// Tests whether IAng lies on the sweep from SAng to EAng, clockwise for GType 2 and
        /// anticlockwise for GType 3; the branches on the angles' signs handle sweeps through 0 or
        /// ±180.
        /// </summary>
        private bool IsPointOnArc(double SAng, double EAng, double IAng, int GType)
        {
            // Equal start and end angles are taken as a full circle, so any angle matches.
            if (SAng == EAng) return true;
            {
                if (GType == 2) //clkwise
                {
                    if (SAng >= 0)
                    {
                        if (EAng >= 0)
                        {
                            // If the start is not below the end, the clockwise sweep stays between
                            // them; otherwise it wraps the long way, e.g. 30 to 60 accepts 30 and
                            // below or 60 and above.
                            if ((SAng >= EAng) ? (IAng <= SAng && IAng >= EAng) : (IAng <= SAng || IAng >= EAng))
                            {
                                return true;
                            }
                        }
                        if (EAng <= 0)
                        {
                            // Clockwise from a non-negative start to a non-positive end passes
                            // through 0, e.g. 90 to -90 accepts 0 to 90 and -90 to 0.
                            if (((IAng >= 0) && (IAng <= SAng)) || ((IAng <= 0) && (IAng >= EAng)))
                            {
                                return true;
                            }
                        }
                    }
                    if (SAng <= 0)
                    {
                        if (EAng <= 0)
                        {
                            if ((SAng >= EAng) ? (IAng <= SAng && IAng >= EAng) : (IAng <= SAng || IAng >= EAng))
                            {
                                return true;
                            }
                        }
                        if (EAng >= 0)
                        {
                            // Clockwise from a negative start to a positive end passes through
                            // ±180, e.g. -10 to 10 accepts -10 and below or 10 and above.
                            if ((IAng <= SAng) || (IAng >= EAng))
                            {
                                return true;
                            }
                        }
                    }

                }
                if (GType == 3) //Anticlkwise
                {
                    if (SAng >= 0)
                    {
                        if (EAng >= 0)
                        {
                            if ((SAng <= EAng) ? (IAng >= SAng && IAng <= EAng) : (IAng >= SAng || IAng <= EAng))
                            {
                                return true;
                            }
                        }
                        if (EAng <= 0)
                        {
                            // Anticlockwise from a non-negative start to a non-positive end passes
                            // through ±180, e.g. 170 to -170 accepts 170 and above or -170 and
                            // below.
                            if ((IAng >= SAng) || (IAng <= EAng))
                            {
                                return true;
                            }
                        }
                    }
                    if (SAng <= 0)
                    {
                        if (EAng <= 0)
                        {
                            if ((SAng <= EAng) ? (IAng >= SAng && IAng <= EAng) : (IAng >= SAng || IAng <= EAng))
                            {
                                return true;
                            }
                        }
                        if (EAng >= 0)
                        {
                            // Anticlockwise from a negative start to a positive end passes through
                            // 0, e.g. -30 to 30 accepts angles between -30 and 30.
                            if (((IAng > SAng) && (IAng < 0)) || ((IAng < EAng) && IAng > 0))
                            {
                                return true;
                            }
                        }
                    }

                }
            }
            return false;
        }

        /// <summary>
        /// Points on the line are point1 + t·(point2 − point1), and substituting them into the
        /// circle gives A·t² + B·t + C = 0. The method returns the number of roots and gives NaN
        /// points for missing ones. t is not limited to 0..1, so points beyond the given ends are
        /// returned too.
        /// </summary>
        private int FindLineCircleIntersections(double cx, double cy, double radius, PointD point1, PointD point2, out PointD intersection1, out PointD intersection2)
        {
            // Find the points of intersection.
            double dx, dy, A, B, C, det, t;

            dx = point2.X - point1.X;
            dy = point2.Y - point1.Y;

            A = dx * dx + dy * dy;
            B = 2 * (dx * (point1.X - cx) + dy * (point1.Y - cy));
            C = (point1.X - cx) * (point1.X - cx) +
                (point1.Y - cy) * (point1.Y - cy) -
                radius * radius;

            det = B * B - 4 * A * C;
            // A near zero means the two points coincide and define no line; a negative
            // discriminant means the line misses the circle.
            if ((A <= 0.0000001) || (det < 0))
            {
                // No real solutions.
                intersection1 = new PointD(Double.NaN, Double.NaN);
                intersection2 = new PointD(Double.NaN, Double.NaN);
                return 0;
            }
            else if (det == 0)
            {
                // One solution.
                t = -B / (2 * A);
                intersection1 =
                    new PointD(point1.X + t * dx, point1.Y + t * dy);
                intersection2 = new PointD(Double.NaN, Double.NaN);
                return 1;
            }
            else
            {
                // Two solutions.
                t = (float)((-B + Math.Sqrt(det)) / (2 * A));
                intersection1 =
                    new PointD(point1.X + t * dx, point1.Y + t * dy);
                t = (float)((-B - Math.Sqrt(det)) / (2 * A));
                intersection2 =
                    new PointD(point1.X + t * dx, point1.Y + t * dy);
                return 2;
            }
        }

        /// <summary>
        /// Splits one NC block into address words in NCData: letters or symbol characters form the
        /// key and the characters after them its value, skipping brackets, underscores, spaces and
        /// semicolons. E.g. N100G01X12.5Y-3 gives N=100, G=01, X=12.5, Y=-3, and TC_LASER_OFF(4)
        /// gives TCLASEROFF=4.
        /// </summary>
        private void GetCodeInfo(string NCLine)
        {
            string alpha = "", num = "";
            bool num_active = false, alpha_active = false;
            NCData.Clear();
            char[] NCArr = NCLine.ToUpper().ToCharArray();
            foreach (char ch in NCArr)
            {
                if (ch != '(' && ch != ')' && ch != '_' && ch != ' ' && ch != ';')
                {
                    if (Char.IsLetter(ch) || Char.IsSymbol(ch))
                    {
                        // A key is stored only once a value character has followed it, so letters
                        // with no value between them join into one key.
                        if (alpha_active == true && num_active == true)
                        {
                            // Only the first value of a repeated letter is kept.
                            if (!NCData.Contains(alpha))
                            {
                                NCData.Add(alpha, num);
                            }
                            alpha = "";
                        }
                        alpha += ch;
                        num = "";
                        num_active = true;
                        alpha_active = false;
                    }
                    else
                    {
                        num += ch;
                        alpha_active = true;
                    }
                }
            }
            // The last word has no following letter to store it, so it is stored here.
            if (alpha_active == true && num_active == true)
            {
                if (!NCData.Contains(alpha))
                {
                    NCData.Add(alpha, num);
                }
            }
        }

    }
}
