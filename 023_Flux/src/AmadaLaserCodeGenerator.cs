/*
 * Turns a laser cutting layout into one Amada-style NC program text, built as a main block plus
 * reusable subprogram blocks. Moves made outside a recording only set the pending subprogram call
 * and origin, while StartRecording redirects output into a fresh block that holds coordinates
 * relative to that origin. EndRecording either stores the block or reuses an identical earlier
 * one, and appends the call (G93 position plus W number) to the main block. TurnLaserOn and
 * TurnLaserOff share head, M103 and kerf flags, and TurnLaserOn uses the traverse text saved by
 * the preceding traverse move. End then assembles the header, the subprograms, the main block and
 * the trailer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;

namespace Flux
{
    public class AmadaLaserCodeGenerator : ICodeGenerator
    {
        private ProgramBlock mMainProg;
        /// <summary>
        /// Block that output goes to: the main block, or the block being recorded between
        /// StartRecording and EndRecording.
        /// </summary>
        private ProgramBlock mCurCodeBlock;
        private List<ProgramBlock> mSubProgs;
        /// <summary>
        /// Number given to the next block that is recorded; it rises only when a recorded block is
        /// stored as a new subprogram.
        /// </summary>
        private int mNextSubProgNo = 60;
        /// <summary>
        /// G93 positioning line that is written before the next subprogram call; it is set by
        /// main-program moves.
        /// </summary>
        private string mCallSub;
        private Point2 mCurSubOriginPoint;
        private bool mHeadDown;
        private bool m103Issued;
        /// <summary>
        /// G code number 41 or 42 chosen by TurnLaserOn; it is meaningful only while
        /// mNeedKerfCorrection is set.
        /// </summary>
        private int mKerfCorrection;
        private bool mNeedKerfCorrection;
        /// <summary>
        /// Pending target of the last traverse, appended to the G00G4x line that TurnLaserOn
        /// writes.
        /// </summary>
        string mTraverse;
        public double Feedrate = 280000;
               
        public bool UseG00;
        private AmdIni mNCPrefs;

        public AmadaLaserCodeGenerator(Layout lay, EUnit unit) : base(lay, unit, -1)
        {
            mNCPrefs = new AmdIni(lay.Config.Machine.Id);
            mCurCodeBlock = mMainProg = new ProgramBlock(GetProgramName(lay),  false, 0, mNCPrefs);
            mSubProgs = new List<ProgramBlock>();
            UseG00 = true;
        }

        /// <summary>
        /// Uses the layout name if it isn't blank, otherwise the main program number, e.g.
        /// MainProgNo 5 gives "P5".
        /// </summary>
        public static string GetProgramName(Layout layout)
        {
            if (!layout.Name.IsBlank())
            {
                return layout.Name;
            }
            else
            {
                return $"P{layout.MainProgNo}";
            }
        }

        public override void ChangeCuttingCondition(LaserCondition cc, ELaserOnFlags flags = ELaserOnFlags.Default, Sheaf.ELevel acceleration = Sheaf.ELevel.Normal)
        {
            // Passes no pierce condition and no kerf correction, so only the cut condition
            // changes.
            base.TurnLaserOn(null, cc, EKerfCorrection.None, flags, acceleration);
        }

        public override void Dwell(float time, bool cool)
        {
            //  not implemented for this machine
        }

        public override void LinearMoveTo(Point2 pt, ESegmentPurpose purpose, ESegmentFlags flags = ESegmentFlags.None)
        {
            if (Xfm != null)
            {
                pt *= Xfm;
            }
            // Subprogram coordinates are relative to the call origin and unrotated by the block
            // angle, e.g. pt (110,50) with origin (100,40) and angle 0 gives X10 Y10.
            if (InSubprogram)
            {
                var pt2 = (pt - mCurSubOriginPoint).Rotated(-mCurCodeBlock.Angle);
                // Traverses inside a subprogram write no line of their own: the target waits in
                // mTraverse for the next TurnLaserOn, and an active kerf code is appended to the
                // line in progress.
                if (purpose == ESegmentPurpose.Traverse || purpose == ESegmentPurpose.SheetSliceTraverse)
                {
                    if (mNeedKerfCorrection)
                    {
                        mCurCodeBlock.Append($" G{mKerfCorrection}");
                    }
                    mTraverse = "X" + ToStr(pt2.X) + "Y" + ToStr(pt2.Y);
                    mCurCodeBlock.G01Active = false;
                }
                else
                {
                    var str = (mCurCodeBlock.G01Active ? "" : "G01") + "X" + ToStr(pt2.X) + "Y" + ToStr(pt2.Y);
                    mCurCodeBlock.AppendLine(str);
                    // Clearing the flag here means the next cutting line is also written with a
                    // G01 prefix.
                    mCurCodeBlock.G01Active = false;
                }
            }
            else // in main program
            {
                // Outside a recording, a move only prepares the call and origin for the next
                // recorded part, so the subprogram's first positioning is X0.0Y0.0 relative to
                // that origin.
                mCallSub = $"G93" +
                    $"X{ToStr(pt.X)}" +
                    $"Y{ToStr(pt.Y)}\r\n";
                mTraverse = "X0.0Y0.0";
                mCurCodeBlock.G01Active = false;
                mCurSubOriginPoint = pt;
            }
            CurrentPt = pt;
        }

        public override void MachineStop()
        {
            // NewLine prefixes an N line number, which starts at 1 in the main block.
            mCurCodeBlock.NewLine("M101" + "\r\nG50" + "\r\n");
        }

        public override void MeasureSheetThickness()
        {
        }

        public override void MoveAlong(Segment seg, ESegmentPurpose purpose, ESegmentFlags flags = ESegmentFlags.None, Vector3? a = null)
        {
            if (seg.IsCurved)
            {
                if (Xfm != null)
                    seg = seg.Xformed(Xfm);
                var seg2 = seg.Center - seg.A;
                if (InSubprogram)
                {
                    // Inside a subprogram the end point is offset by the call origin, but the
                    // centre offset needs no change because it is already relative.
                    var pt = seg.B - mCurSubOriginPoint;
                    mCurCodeBlock.AppendLine($"G0{(seg.IsCCW ? 3 : 2)}" +
                        $"X{ToStr(pt.X)}" +
                        $"Y{ToStr(pt.Y)}" +
                        $"I{ToStr(seg2.X)}" +
                        $"J{ToStr(seg2.Y)}");
                }
                else
                {
                    mCurCodeBlock.AppendLine($"G0{(seg.IsCCW ? 3 : 2)}" +
                        $"X{ToStr(seg.B.X)}" +
                        $"Y{ToStr(seg.B.Y)}" +
                        $"I{ToStr(seg2.X)}" +
                        $"J{ToStr(seg2.Y)}");
                }
                mCurCodeBlock.G01Active = false;
                CurrentPt = seg.B;
            }
            else
            {
                LinearMoveTo(seg.B, purpose);
            }
        }

        public override void Stop()
        {
            mCurCodeBlock.NewLine("M00" + "\r\n");
        }

        public override void TurnLaserOff(ELaserOffType flags, double headZOvertravel, bool suppressPingPong)
        {
            if (mHeadDown)
            {
                // M104 is written only if TurnLaserOn ran since the last TurnLaserOff.
                mCurCodeBlock.AppendLine("M104");
            }
            if (mNeedKerfCorrection)
            {
                mCurCodeBlock.AppendLine("G00G40");
                mNeedKerfCorrection = false;
            }
            // Resetting the flag lets the next TurnLaserOn write M103 again.
            m103Issued = false;
            mHeadDown = false;
        }

        public override void TurnLaserOn(LaserCondition pierceCond, LaserCondition cutCond, EKerfCorrection kerfCorr, Vector3? a, ELaserOnFlags flags = ELaserOnFlags.Default, Sheaf.ELevel acceleration = Sheaf.ELevel.Normal)
        {
            // cutCond is dereferenced here, so callers must pass a non-null cut condition.
            if (cutCond.IsMarking)
            {
                mCurCodeBlock.AppendLine("E10");
            }
            else if(pierceCond != null)
            {
                // Condition ids 2 and 3 map to E2 and E1, and any other id maps to E3.
                mCurCodeBlock.AppendLine(cutCond.Id switch 
                { 
                    2 => "E2", 
                    3 => "E1", 
                    _ => "E3" 
                });
            }
            // The kerf code and the traverse target go on one G00 line, so the pending traverse
            // from LinearMoveTo must be set before this call.
            if (kerfCorr == EKerfCorrection.ToLeft)
            {
                mKerfCorrection = 41;
                mCurCodeBlock.AppendLine("G00G41" + mTraverse);
                mNeedKerfCorrection = true;
            }
            else if (kerfCorr == EKerfCorrection.ToRight)
            {
                mKerfCorrection = 42;
                mCurCodeBlock.AppendLine("G00G42" + mTraverse);
                mNeedKerfCorrection = true;
            }
            else
            {
                mCurCodeBlock.AppendLine("G00G40" + mTraverse);
            }
            // M103 with its pierce code is written at most once between TurnLaserOff calls, even
            // if the laser is turned on repeatedly.
            if (pierceCond != null && !m103Issued)
            {
                mCurCodeBlock.AppendLine("M103" + GetPierceCode(pierceCond));
                m103Issued = true;
            }
            else if (cutCond != null && cutCond.IsMarking && !m103Issued)
            {
                mCurCodeBlock.AppendLine("M103");
                m103Issued = true;
            }
            mHeadDown = true;
        }

        protected override void Begin()
        {
        }

        protected override string End()
        {
            // The output order is header comments, clamps, setup, subprograms, main program, then
            // return and loader trailer.
            var sb = new StringBuilder(1024);
            var pageName = Lay.Config.LaserPage.PageName;

            sb.AppendLine($"O{Lay.MainProgNo}(1)");
            sb.AppendLine("(COMMENT        :)");
            sb.AppendLine("(PROGRAMMER     :)");
            sb.AppendLine("(PART NUMBER    :)");
            sb.AppendLine("(REVISION       :)");
            sb.AppendLine("(QUANTITY       :" + Lay.Copies.ToString() + ")");
            sb.AppendLine("(PART SIZE      :)");
            sb.AppendLine("(MATERIAL       :" + Lay.Config.Material.Name + ")");
            sb.AppendLine("(SHEET SIZE     :" + Lay.SheetSize.X.ToString() + " X "
                                             + Lay.SheetSize.Y.ToString() + ")");
            sb.AppendLine("(MACHINE        :FO4020)");
            sb.AppendLine("");
            var clamps = Lay.Clamps;
            if (clamps.Any())
            {
                for (int i = 0; i < clamps.Length; i++)
                {
                    sb.AppendLine($"(CLAMP: {i + 1} - {clamps[i].ToS(2)})");
                }
            }
            sb.AppendLine($"M102({pageName})");
            // Loader type 9 also gets G10 at the end, and type 6 gets G130, M707, M97 and optional
            // return.
            if (mNCPrefs.Loader > 0 && mNCPrefs.LoaderType == 9)
            {
                sb.AppendLine("M33");
            }
            // The G92 origin is the sheet's far corner when StartIsOrg is 0, and X0Y0 for any
            // other value.
            sb.AppendLine("G90G92" + (mNCPrefs.StartIsOrg == 0 ? "X" + ToStr(Lay.SheetSize.X) + "Y" + ToStr(Lay.SheetSize.Y) : "X0Y0"));
            if (mNCPrefs.Loader > 0)
            {
                if (mNCPrefs.LoaderType == 6 || mNCPrefs.LoaderType == 9)
                {
                    sb.AppendLine("G130");
                }
            }
            if (mNCPrefs.NeedEdgeDetection > 0)
            {
                sb.AppendLine(G121());
            }
            sb.AppendLine("M100");

            // output subprograms
            foreach (var sp in mSubProgs)
            {
                // Subprograms with a non-zero index are wrapped in U and V markers that carry that
                // index, e.g. U60 and V60.
                if (sp.PartTypeIndex != 0)
                {
                    sb.AppendLine("U" + sp.PartTypeIndex.ToString());
                    sp.WriteTo(sb, Unit);
                    sb.AppendLine("V" + sp.PartTypeIndex.ToString());
                }
                else
                {
                    sp.WriteTo(sb, Unit);
                }
            }

            // write main program
            mMainProg.WriteTo(sb, Unit);

            sb.AppendLine("G93X0Y0");
            sb.AppendLine("M101");
            if (mNCPrefs.Loader > 0)
            {
                if (mNCPrefs.LoaderType == 9)
                {
                    sb.AppendLine("G10");
                }
                else if (mNCPrefs.LoaderType == 6)
                {
                    sb.AppendLine("G130");
                    sb.AppendLine("M707");
                    sb.AppendLine("M97");
                    if (mNCPrefs.ReturnHome > 0)
                    {
                        // ReturnHome 1 writes G50, and any higher value writes M30.
                        sb.AppendLine(mNCPrefs.ReturnHome == 1 ? "G50" : "M30");
                    }
                }
            }
            else if (mNCPrefs.ReturnHome > 0)
            {
                sb.AppendLine(mNCPrefs.ReturnHome == 1 ? "G50" : "M30");
            }
            sb.AppendLine("%");
            return sb.ToString();
        }

        protected override void StartRecording(double angle)
        {
            // The block is named and indexed with the candidate number, which EndRecording either
            // keeps or discards in favour of an identical block.
            mCurCodeBlock = new ProgramBlock(mNextSubProgNo.ToString(), false, 0, mNCPrefs)
            {
                PartTypeIndex = mNextSubProgNo
            };
        }

        protected override void EndRecording(PartInstance pi)
        {
            // Identical means the same normalised angle, the same kind and StringBuilder.Equals on
            // the recorded text.
            var matchingSubProg = mSubProgs.FirstOrDefault(a => a.IsIdentical(mCurCodeBlock));
            if (matchingSubProg == null)
            {
                // Example: the first part records block 60, which is stored, and the main block
                // gets the G93 line and W60, so the counter becomes 61. A later identical part
                // adds its own G93 line and W60, and the counter stays at 61.
                mSubProgs.Add(mCurCodeBlock);
                // Output returns to the main program after each recording so the next part does
                // not append to the stored one.
                mCurCodeBlock = mMainProg;
                mMainProg.Append(mCallSub);
                mMainProg.AppendLine("W" + mNextSubProgNo.ToString());
                ++mNextSubProgNo;
            }
            else
            {
                mCurCodeBlock = mMainProg;
                mMainProg.Append(mCallSub);
                mMainProg.AppendLine("W" + matchingSubProg.PartTypeIndex.ToString());
            }
        }

        string GetPierceCode(LaserCondition pierceCond)
        {
            // Unknown names give an empty code, so M103 is written without a pierce parameter. A
            // positive M103Bparam, e.g. 2, turns "Power" into "A03B2".
            return pierceCond.Name switch
            {
                "Quick" => "A06",
                "Power" => mNCPrefs.M103Bparam > 0 ? "A03B" + mNCPrefs.M103Bparam.ToString() : "A03",
                "Peck" => "A07",
                "None" => "A0",
                _ => ""
            };
        }

        private string G121()
        {
            int mode = 1; // 1=rectangle,2=vertical slot,3=horizontal slot, 4=pane,
            int clampX = 49;
            int clampPitch = 4;
            int clampz = 2; // z=forward-most clamp
            double sizeX = 0;
            double sizeY = 0;
            // The scan area is 85% of the sheet, e.g. a 3000 by 1500 sheet gives J 2550 and Q
            // 1275.
            sizeX = this.Lay.SheetSize.X * 0.85;
            sizeY = this.Lay.SheetSize.Y * 0.85;

            return $"G121L2A{mode}X0Y0I{ToStr(clampX)}J{ToStr(sizeX)}Q{ToStr(sizeY)}D{clampPitch}Z{clampz}";
        }

        /// <summary>
        /// Accumulates the NC text of one program. Its content and angle decide whether two
        /// recorded parts can share a subprogram.
        /// </summary>
        class ProgramBlock
        {
            StringBuilder mSB = new StringBuilder();
            int mLineNumber;
            public readonly string Name;
            public readonly bool IsSubType;
            public readonly double Angle;
            public bool G01Active; // indicates whether G01 has been asserted
            public int PartTypeIndex;

            public ProgramBlock(string name, bool isSubProg, double angle, AmdIni mNCPrefs)
            {
                this.Name = name;
                this.Angle = Geo.NormalizeAngle(angle);
                IsSubType = isSubProg;
                // Line numbering starts at 1002 for blocks marked as subprograms and at 1
                // otherwise, and it advances only through NewLine.
                mLineNumber = isSubProg ? 1002 : 1;
            }

            public bool IsIdentical(ProgramBlock other)
            {
                return MiscExtensions1.EQ(Angle, other.Angle) && IsSubType == other.IsSubType && mSB.Equals(other.mSB);
            }

            public void NewLine(string format, bool requiresLineNumber = true, params object[] args)
            {
                if (requiresLineNumber)
                {
                    mSB.Append("N" + (mLineNumber++).ToString());
                }
                // format is passed to AppendFormat, so literal braces in it must be doubled.
                mSB.AppendFormat(format, args);
                mSB.AppendLine();
            }

            public ProgramBlock Append(string content) 
            {
                mSB.Append(content);
                return this;
            }

            public ProgramBlock AppendLine(string content) 
            {
                mSB.AppendLine(content);
                return this;
            }

            /// <summary>
            /// Removes a trailing newline so content continues the previous line. The buffer must
            /// not be empty, since the last character is read without a check.
            /// </summary>
            public void AppendLastLine(string content) 
            {
                if (mSB[mSB.Length - 1] == '\n') 
                {
                    int nl = Environment.NewLine.Length;
                    mSB = mSB.Remove(mSB.Length - nl, nl);
                }
                mSB.AppendLine(content);
            }

            public void WriteTo(StringBuilder sb, EUnit unit)
            {
                sb.Append(mSB);
            }
        }
    }
}
