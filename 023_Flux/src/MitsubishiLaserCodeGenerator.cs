/*
 * Builds a Mitsubishi laser NC program made of a main program and numbered subprograms.
 * StartRecording switches output to a new subprogram block, and the motion and laser calls fill
 * that block with coordinates relative to the sub origin. EndRecording then either keeps the block
 * or drops it in favour of an identical earlier one, and writes an M98 call into the main program.
 * In the main program, moves become G52 origin shifts, which set the point that later subprogram
 * coordinates are measured from. Subprogram numbers come from the layout's NextSubProgramNo entry
 * when it is present, and otherwise from the NcPref counter; End writes the next number back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace Flux
{
    /// <summary>
    /// Generates the NC code used for traditional dump-style programs.
    /// PROGRAM FLOW:
    ///  Main program with subprograms corresponding to each part type.
    /// </summary>
    public class MitsubishiLaserCodeGenerator : ICodeGenerator
    {
        public bool UseG00;
        public double Feedrate = 280000;

        private int mnTabCount;
        private Point2 mPtAtomStart;
        /// <summary>
        /// Set by TurnLaserOn and written on the first G1 line after it, for example "G41D5".
        /// </summary>
        private string mKerfCmd = "";
        /// <summary>
        /// A rapid move held back until the next linear move, or until the next laser-on, which
        /// merges it into its own G0 line; null when nothing is pending.
        /// </summary>
        private string mTraverseMove;
        private int mNextSubProgNo = 1;

        private ProgramBlock mMainProg;
        private List<ProgramBlock> mSubProgs;

        private ProgramBlock mCurCodeBlock;
        private Point2 mCurSubOriginPoint;
        /// <summary>
        /// True until the first laser-on of a subprogram; while it is true, SubProgStartNCLines
        /// writes the subprogram prologue.
        /// </summary>
        private bool mFirstSubProgMove = true;
        private bool mHeadDown;
        private bool mOutputKerfCmd;
        /// <summary>
        /// Counters for the (BND:n) and (MLT:n) comments; the prologue writes number 1 and sets
        /// them to 2, and later contours continue from there.
        /// </summary>
        private int mPartBoundaryCount = 1;
        private int mPartPreMeltCount = 1;
        private NcPref mNCPrefs;
        /// <summary>
        /// Cleared once the vaporize setup block has been written; a boundary or tab cut sets it
        /// again, so the next vaporize cut repeats the setup.
        /// </summary>
        private bool OutputVaporSetupCmds = true;
        /// <summary>
        /// Ids of conditions used by laser-on calls; the header marks these with "()".
        /// </summary>
        private List<int> mUsedCond = new List<int>();
        private bool miUseSubProgNoFromLay;

        public MitsubishiLaserCodeGenerator(Layout lay, EUnit unit, int head = -1)
            : base(lay, unit, head)
        {
            mNCPrefs = new NcPref(lay.Config.Machine.Id);
            // Output starts in the main program; StartRecording and EndRecording switch
            // mCurCodeBlock between it and subprogram blocks.
            mCurCodeBlock = mMainProg = new ProgramBlock(GetProgramName(lay), false, 0, mNCPrefs);
            mSubProgs = new List<ProgramBlock>();
            UseG00 = true;
        }

        public static string GetProgramName(Layout layout)
        {
            return layout.Name.IsBlank() ? "P" + layout.MainProgNo.ToString() : layout.Name;
        }

        public override void ChangeCuttingCondition(
            LaserCondition cc,
            ELaserOnFlags flags = ELaserOnFlags.Default,
            Sheaf.ELevel acceleration = Sheaf.ELevel.Normal)
        { }

        public override void Dwell(float time, bool cool)
        {
            // The time is formatted invariantly, so 0.5 gives "G4X0.5".
            mCurCodeBlock.NewLine($"G4X{time.ToString(BA.InvariantFormat)}");
        }

        public override void LinearMoveTo(Point2 pt, ESegmentPurpose purpose, ESegmentFlags flags = ESegmentFlags.None)
        {
            this.LinearMoveTo(pt, purpose);
        }

        void LinearMoveTo(Point2 pt, ESegmentPurpose purpose)
        {
            if (Xfm != null)
                pt *= Xfm;

            if (InSubprogram)
            {
                SubProgStartNCLines(purpose == ESegmentPurpose.Vaporize);

                if (!string.IsNullOrEmpty(mTraverseMove))
                {
                    // A rapid held back by the previous call is flushed before this move, so at
                    // most one rapid is ever pending.
                    mCurCodeBlock.NewLine("G0" + mTraverseMove);
                    mTraverseMove = null;
                }

                // Subprogram coordinates are relative to the origin set by the last main-program
                // G52 move.
                var v = pt - mCurSubOriginPoint;
                string str;

                if ((purpose == ESegmentPurpose.Traverse || purpose == ESegmentPurpose.SheetSliceTraverse) && UseG00 && !mHeadDown)
                {
                    mTraverseMove = "X" + ToStr(v.X) + "Y" + ToStr(v.Y);
                }
                else
                {
                    str = mCurCodeBlock.G01Active ? "" : "G1";

                    if (mOutputKerfCmd)
                    {
                        // The kerf word goes only on the first cutting line after a non-vaporize
                        // laser-on; mOutputKerfCmd is then cleared.
                        str += mKerfCmd;
                    }

                    str += "X" + ToStr(v.X) + "Y" + ToStr(v.Y);

                    mCurCodeBlock.NewLine(str);

                    mOutputKerfCmd = false;
                }

                mCurCodeBlock.G01Active = false;
            }
            else
            {
                // In the main program a move shifts the local origin with G52 instead of moving
                // the head, and this point becomes the sub origin.
                mCurCodeBlock.NewLine("G52X" + ToStr(pt.X) + "Y" + ToStr(pt.Y));
                mCurCodeBlock.G01Active = false;
                mCurSubOriginPoint = pt;
            }
            CurrentPt = pt;
        }

        public override void MachineStop()
        {
            mCurCodeBlock.NewLine("M00");
        }

        public override void MeasureSheetThickness()
        {
            // not supporgted
        }

        public override void MoveAlong(Segment seg,
                                       ESegmentPurpose purpose,
                                       ESegmentFlags flags = ESegmentFlags.None,
                                       Vector3? headOrientation = null)
        {
            if (seg.IsCurved)
            {
                if (Xfm != null)
                    seg = seg.Xformed(Xfm);

                var v = (seg.Center - seg.A);

                if (InSubprogram)
                {
                    // Only the end point is made relative to the sub origin.
                    var thisv = seg.B - mCurSubOriginPoint;

                    // A stitch-cut traverse puts M120 in front of the arc word.
                    mCurCodeBlock.NewLine((purpose == ICodeGenerator.ESegmentPurpose.StitchCutTraverse ? " M120" : "")
                        + $"G{(seg.IsCCW ? 3 : 2)}X{ToStr(thisv.X)}Y{ToStr(thisv.Y)}I{ToStr(v.X)}J{ToStr(v.Y)}");
                }
                else
                {
                    mCurCodeBlock.NewLine((purpose == ICodeGenerator.ESegmentPurpose.StitchCutTraverse ? " M120" : "")
                        + $"G{(seg.IsCCW ? 3 : 2)}X{ToStr(seg.B.X)}Y{ToStr(seg.B.Y)}I{ToStr(v.X)}J{ToStr(v.Y)}");
                }

                mCurCodeBlock.G01Active = false;

                CurrentPt = seg.B;
            }
            else
                LinearMoveTo(seg.B, purpose);
        }

        public override void Stop()
        {
            mCurCodeBlock.NewLine("M00");
        }

        public override void TurnLaserOff(ELaserOffType flags, double headZOvertravel, bool suppressPingPong)
        {
            mCurCodeBlock.NewLine("M87");

            // After M87, M199 follows only when this atom is the final one and the off type is not
            // HeadDown.
            if (CurrentAtom.IsFinal && flags != ELaserOffType.HeadDown)
            {
                mCurCodeBlock.NewLine("M199");
            }
        }

        public override void TurnLaserOn(
            LaserCondition pierceCond,
            LaserCondition cutCond,
            EKerfCorrection kerfCorr,
            Vector3? headOrientation,
            ELaserOnFlags flags = ELaserOnFlags.Default,
            Sheaf.ELevel acceleration = Sheaf.ELevel.Normal)
        {
            if (cutCond == null)
                cutCond = Lay.Config.LaserPage.GetCCs(ECut.Mark).FirstOrDefault();

            string kerfCorrStr = (kerfCorr == EKerfCorrection.None ? "G40" :
                                  (kerfCorr == EKerfCorrection.ToLeft ? "G41" :
                                                                        "G42"));

            // Vaporize is detected purely by the condition name.
            bool isVaporizeCut = (cutCond.Name == "Vaporize");

            SubProgStartNCLines(isVaporizeCut);

            if (mFirstSubProgMove)
            {
                // The first cut of a subprogram starts from the sub origin, X0 Y0.
                mCurCodeBlock.NewLine("G0G40" + GetLaserOnStr(isVaporizeCut) + "X0.0Y0.0");
            }
            else
            {
                // A new contour is one whose entity is not contour-jointed, or whose first atom
                // start differs from the last recorded one; it gets a BND or MLT marker, while a
                // continuation of the same jointed entity gets a TAB marker.
                if (!CurrentAtom.Entity.ContourJointed || !mPtAtomStart.Equals(CurrentAtom.Entity.FirstAtom.Start))
                {
                    if (isVaporizeCut)
                    {
                        mCurCodeBlock.NewLine("", false);
                        VaporizeSetupCommands();
                        mCurCodeBlock.NewLine($"(MLT:{mPartPreMeltCount++})");
                    }
                    else
                    {
                        mCurCodeBlock.NewLine("", false);
                        mCurCodeBlock.NewLine($"(BND:{mPartBoundaryCount++})");
                        // Tab numbering restarts at 1 for each new boundary.
                        mnTabCount = 1;
                        OutputVaporSetupCmds = true;
                    }
                }
                else if (!isVaporizeCut)
                {
                    mCurCodeBlock.NewLine($"(TAB:{mnTabCount++})");
                    OutputVaporSetupCmds = true;
                }

                if (!string.IsNullOrEmpty(mTraverseMove))
                {
                    // The pending rapid is merged into the laser-on G0 line, and it is cleared
                    // below even when empty.
                    mCurCodeBlock.NewLine("G0G40" + GetLaserOnStr(isVaporizeCut) + mTraverseMove);
                }
                mTraverseMove = null;

                mPtAtomStart = CurrentAtom.Entity.FirstAtom.Start;
            }

            if (isVaporizeCut)
                mCurCodeBlock.NewLine("M86");

            if (pierceCond != null)
            {
                // The D number is the condition id modulo 100; for example, Id 1205 with left
                // compensation gives "G41D5".
                mKerfCmd = kerfCorrStr + "D" + (cutCond.Id % 100).ToString();
                // #501 takes the value of the variable numbered by the condition id, which the
                // header sets to that id; the pierce macro chosen by name is called next.
                mCurCodeBlock.NewLine($"#501=#{cutCond.Id}");
                mCurCodeBlock.NewLine("M98P" + GetPierceCode(pierceCond));
            }
            else
            {
                // Without a pierce condition only marking conditions emit anything, using a fixed
                // G40D11 kerf word and macro 9008.
                if (cutCond.IsMarking)
                {
                    mKerfCmd = "G40D11";
                    mCurCodeBlock.NewLine($"#501=#{cutCond.Id}");
                    mCurCodeBlock.NewLine("M98P9008");
                }
            }

            if (!mUsedCond.Contains(cutCond.Id))
                mUsedCond.Add(cutCond.Id);

            // Vaporize cuts never output the kerf word.
            mOutputKerfCmd = !isVaporizeCut;
            mFirstSubProgMove = false;
        }

        protected override void Begin()
        {
            string s;
            int n;
            // A layout entry NextSubProgramNo takes precedence; numbers then count up by one and
            // are written back to the layout in End.
            if (Lay.Dict.TryGetValue("NextSubProgramNo", out s) && Int32.TryParse(s, out n))
            {
                this.miUseSubProgNoFromLay = true;
                mNextSubProgNo = n;
            }
            else
                mNextSubProgNo = mNCPrefs.NextSubNumber;
        }

        protected override string End()
        {
            var sb = new StringBuilder(1024);
            // The header comes first in the text but is built only now, after recording, so
            // mUsedCond holds every condition that was used.
            WriteMainCodeBlockHeader(sb);

            if (this.miUseSubProgNoFromLay)
                Lay.Dict["NextSubProgramNo"] = mNextSubProgNo.ToString();
            else
                mNCPrefs.NextSubNumber = mNextSubProgNo;

            // Main
            mMainProg.WriteTo(sb);
            // Sub
            foreach (var sp in mSubProgs)
                sp.WriteTo(sb);

            sb.AppendLine("%");

            return sb.ToString();
        }

        protected override void StartRecording(double angle)
        {
            // The block is named and numbered with the candidate number, which is consumed only if
            // EndRecording keeps the block.
            mCurCodeBlock = new ProgramBlock(mNextSubProgNo.ToString(), true, angle, mNCPrefs);
            mCurCodeBlock.PartTypeIndex = mNextSubProgNo;
            mFirstSubProgMove = true;
        }

        protected override void EndRecording(PartInstance pi)
        {
            // Subprogram lines are numbered from 1 each time, so the same cuts recorded twice give
            // the same text and match.
            var mymatch = mSubProgs.FirstOrDefault(a => a.IsIdentical(mCurCodeBlock));

            if (mymatch == null)
            {
                if (pi != null)
                {
                    var dwg = pi.PartTech.Dwg;
                    // A kept block's size is the bound of the part's polylines placed by the
                    // instance transform, or the sheet size when there is no instance.
                    mCurCodeBlock.BoundBoxSize = dwg.E2Plines.Select(a => a.Pline.Xformed(pi.Xfm)).GetBound().Size;
                }
                else
                {
                    mCurCodeBlock.BoundBoxSize = Lay.SheetSize;
                }

                mSubProgs.Add(mCurCodeBlock);
                // Only a kept block advances the number; after a match, the same candidate is
                // reused for the next recording.
                mNextSubProgNo = this.miUseSubProgNoFromLay
                    ? mNextSubProgNo + 1
                    : mNCPrefs.NextSubNumber;
                mymatch = mCurCodeBlock;
            }

            // The decimal name is padded to eight digits to match the O header that WriteTo
            // writes, so "11001" becomes "00011001".
            var subProgNo = int.Parse(mymatch.Name).ToString("D8");
            mMainProg.NewLine("M98P" + subProgNo);

            // Output returns to the main program.
            mCurCodeBlock = mMainProg;
        }

        protected override string ToS(double f, int precision)
        {
            // For example, 12.500 at precision 3 gives "12.5", while 12.000 gives "12." because
            // only zeros are trimmed.
            return f.ToString("F" + precision.ToString(), BA.InvariantFormat).TrimEnd('0').Unminus();
        }

        private bool IsMarkCutActive()
        {
            return CurrentAtom.Step.IsMarking;
        }

        private string GetLaserOnStr(bool isVaporizeCut)
        {
            bool isMark = IsMarkCutActive() || isVaporizeCut;

            // M101 is added only for ordinary cuts, not for marking or vaporize.
            return (isMark ? "" : "M101"); 
        }

        private void SubProgStartNCLines(bool isVaporizeCut)
        {
            // The prologue is written only while no laser-on has yet happened in this subprogram.
            if (mFirstSubProgMove)
            {
                if (mNCPrefs.UseM200Subs)
                {
                    mCurCodeBlock.NewLine("M200");
                }

                if (!isVaporizeCut)
                {
                    mCurCodeBlock.NewLine("(BND:1)");
                    mCurCodeBlock.NewLine("#3002=0 (TIMER)");
                    mPartBoundaryCount = 2;
                }
                else
                {
                    VaporizeSetupCommands();
                    mCurCodeBlock.NewLine("(MLT:1)");
                    mCurCodeBlock.NewLine("#3002=0 (TIMER)");
                    mPartPreMeltCount = 2;
                    // Recording the entity start means a jointed continuation of this entity does
                    // not get a new MLT marker.
                    mPtAtomStart = CurrentAtom.Entity.FirstAtom.Start;
                }
            }
        }

        private string GetPierceCode(LaserCondition pierceCond)
        {
            switch (pierceCond.Name)
            {
                case "Quick": return "9009";
                case "Power": return "9012";
                case "Rapid": return "9013";
                case "Marking": return "9008";
                case "Re-Pierce": return "9001";
                case "Jet": return "9004";
                case "DBN-Pwr": return "9019";
                case "Blow": return "9021";
                case "Mound": return "9015";
                case "Oil-spray": return "9112";
                case "Soap-spray": return "9111";
            }
            // Unlisted pierce names fall back to 9010.
            return "9010";
        }

        private void WriteMainCodeBlockHeader(StringBuilder sb)
        {
            int iLine = 1;
            var laserDB = Lay.Config.LaserPage;
            float cutKerfWidth = 0;
            float markKerfWidth = 0;
            // Cut conditions are listed first, then mark conditions.
            var ccs = laserDB.GetCCs(ECut.Cut).Concat(laserDB.GetCCs(ECut.Mark)).ToArray();
            sb.AppendLine("%");
            sb.AppendLine("O" + Lay.MainProgNo + "\r\n");
            sb.AppendLine($"(PART NAME    : {Lay.Name})");
            sb.AppendLine($"(PART SIZE    : {LengthToS(this.Lay.SheetSize.X, Unit)} x {LengthToS(this.Lay.SheetSize.Y, Unit)})");
            sb.AppendLine($"(MATERIAL     : {Lay.Material.Name})");
            sb.AppendLine("\r\n(CONDITION-VARIABLES)");
            foreach (var cc in ccs)
            {
                // Each condition variable is set to its own id, which TurnLaserOn's #501=#id line
                // reads back.
                sb.AppendLine($"#{cc.Id}={cc.Id.ToString()}{(mUsedCond.Contains(cc.Id) ? "()" : "")}");
                // The loop overwrites these widths, so the last standard condition sets the cut
                // width and the last other one sets the mark width.
                if (cc.IsStdCC)
                    cutKerfWidth = (float)cc.KerfWidth;
                else
                    markKerfWidth = (float)cc.KerfWidth;
            }
            sb.AppendLine("#121=15.0");
            sb.AppendLine("#122=10.0");
            sb.AppendLine("");
            sb.AppendLine("(Re-pierce dwell)\r\n#525=1.0\r\n");
            sb.AppendLine("");

            sb.AppendLine("(THICK-PLATE-VARIABES)");
            for (int i = 502; i < 509; i++)
            {
                sb.AppendLine($"#{i}=0.0");
            }
            sb.AppendLine("");

            sb.AppendLine("(SET-CUTTER-COMP)");
            for (int i = 3; i < 10; i++)
            {
                // #2003 to #2009 all get the cut kerf width, labelled D03 to D09.
                sb.AppendLine($"#{2000 + i}={this.LengthToS(cutKerfWidth, this.Unit)}(D{i:D2})");
            }
            sb.AppendLine($"#2010={this.LengthToS(markKerfWidth, this.Unit)}");
            // Numbered lines start at N0001; with M200 the header uses N0001 to N0005, without it
            // N0001 to N0004, which is why the main ProgramBlock starts at 6 or 5.
            sb.AppendLine($"N{iLine++:D4} (MATERIAL-SELECT)\r\n" +
                          $"N{iLine++:D4} M100[{laserDB.PageName}]");

            if (mNCPrefs.UseM200)
            {
                sb.AppendLine($"N{iLine++:D4} M200");
            }

            sb.AppendLine($"N{iLine++:D4} G90G92X0Y0" +
                          $"\r\nN{iLine++:D4} M66");
        }

        private void VaporizeSetupCommands()
        {
            // Written at most once until TurnLaserOn sets OutputVaporSetupCmds again for a
            // boundary or tab.
            if (OutputVaporSetupCmds)
            {
                mCurCodeBlock.NewLine("#6015=1.0(gas pressure For melting)");
                mCurCodeBlock.NewLine("M80");
                mCurCodeBlock.NewLine("M198");
                mCurCodeBlock.NewLine("M74");
                mCurCodeBlock.NewLine("G90 G92 Z0");
                mCurCodeBlock.NewLine("G0 Z" + LengthStr(50.8) + "(melting height)");
                mCurCodeBlock.NewLine("S300 (Power)");
                mCurCodeBlock.NewLine("T1000 (Duty 1000 = 100)");
                mCurCodeBlock.NewLine("B500 (Frequency)");
                mCurCodeBlock.NewLine("F400. (Melting feed)\r\n");

                OutputVaporSetupCmds = false;
            }
        }

        private class ProgramBlock
        {
            private int mnLineNumber = 1;
            private StringBuilder mBlockCode = new StringBuilder();

            public readonly double Angle;
            public Size2 BoundBoxSize;
            public bool G01Active;
            public readonly bool IsSubType;
            public readonly NcPref mNcPref;
            public readonly string Name;

            public int PartTypeIndex;


            public ProgramBlock(string name, bool isSubProg, double angle, NcPref ncPref)
            {
                this.Name = name;
                this.Angle = Geo.NormalizeAngle(angle);
                this.IsSubType = isSubProg;
                this.mNcPref = ncPref;
                // Subprograms number their own lines from 1; the main block continues after the
                // header's numbered lines.
                this.mnLineNumber = isSubProg
                    ? 1
                    : !ncPref.UseM200
                        ? 5
                        : 6;
            }

            public bool IsIdentical(ProgramBlock other)
            {
                // Name and PartTypeIndex are not compared, so blocks recorded under different
                // numbers can still match.
                return this.Angle.EQ(other.Angle)
                    && this.IsSubType == other.IsSubType
                    && this.mBlockCode.Equals(other.mBlockCode);
            }

            /// <summary>
            /// Each read consumes a line number.
            /// </summary>
            private string LineNo { get { return $"{mnLineNumber++:D4} "; } }

            /// <summary>
            /// The text passes through AppendFormat, so braces in it are read as format items for
            /// args.
            /// </summary>
            public void NewLine(string format, bool requiresLineNumber = true, params object[] args)
            {
                if (requiresLineNumber)
                    mBlockCode.Append("N" + LineNo);

                mBlockCode.AppendFormat(format, args);
                mBlockCode.AppendLine();
            }

            public void Append(string content)
            {
                mBlockCode.Append($"N{LineNo}{content}");
            }

            public void AppendLastLine(string content)
            {
                // Remove the last newline and append the specified content on that line.
                var sb = mBlockCode;
                // The newline is removed by Environment.NewLine's length, and the content is then
                // appended to that same line.
                if (sb[sb.Length - 1] == '\n')
                {
                    var len = System.Environment.NewLine.Length;
                    mBlockCode = mBlockCode.Remove(mBlockCode.Length - len, len);
                }

                mBlockCode.AppendLine(content);
            }

            public void WriteTo(StringBuilder sb)
            {
                string blockEnd;
                if (this.IsSubType)
                {
                    // PartTypeIndex 11001 gives the header "O00011001(11001)".
                    sb.AppendLine($"O{PartTypeIndex:D8}({PartTypeIndex})").
                      AppendLine("");

                    // The closing M121 and M99 lines continue the block's numbering.
                    blockEnd = $"N{LineNo}M121\r\n" +
                               $"N{LineNo}M99\r\n";
                }
                else
                {
                    blockEnd = "N" + LineNo + "G0G28Z0\r\n";
                    // ReturnHome adds a G28X0Y0 line before M30.
                    if (mNcPref.ReturnHome)
                    {
                        blockEnd += $"N{LineNo}G0G28X0Y0\r\n" +
                            $"N{LineNo}M30\r\n";
                    }
                    else
                    {
                        blockEnd += $"N{LineNo}M30\r\n";
                    }
                }

                sb.Append(mBlockCode)
                  .AppendLine(blockEnd);
            }
        }
    }
}
