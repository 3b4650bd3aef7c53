/*
 * Turns a layout's cutting and marking moves into one NC program text for a laser. Each recorded
 * part goes into its own ProgramBlock, and those moves are written relative to the part's
 * placement point. Identical blocks are shared, and the main block calls a block once per
 * placement. Laser-on and laser-off calls switch state flags (marking, feed, kerf correction,
 * first move of the part) that Line later reads to choose which codes to emit. End joins the
 * header, the main block and the distinct blocks into the final text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using static Flux.ICodeGenerator;

namespace Flux
{
	public class CincyLaserCodeGenerator : ICodeGenerator
    {
        /// <summary>
        /// Buffers the text of one program (the main one or a part subprogram) and keeps two
        /// separate N-number counters.
        /// </summary>
        private class ProgramBlock
        {
            public readonly string Name;
            public readonly bool IsSubType;
            public readonly double Angle;
            public bool G01Active;
            public int PartTypeIndex;
            private int mLineNumber;
            private int mLineNumberSub;
            private StringBuilder mSB = new StringBuilder();

            public ProgramBlock(string name, bool isSubProg, double angle)
            {
                this.Name = name;
                this.Angle = Geo.NormalizeAngle(angle);
                this.IsSubType = isSubProg;
                // NewLine numbering starts at 2, so traverse lines never reuse N1, which is the
                // jump label written after each GOTO1.
                mLineNumber = 2;
                // NewLineSub numbers the main program's placement lines from N1, so the first
                // placement is the target of "GOTO1( Goto Part )".
                mLineNumberSub = 1;
            }

            /// <summary>
            /// Used by EndRecording to spot a repeat part: angle, kind and buffered text must
            /// match. Name and PartTypeIndex are not compared, so two blocks with different numbers
            /// can still count as equal.
            /// </summary>
            public bool IsIdentical(ProgramBlock other)
            {
                return
                    this.Angle.EQ(other.Angle) &&
                    this.IsSubType == other.IsSubType &&
                    this.mSB.Equals(other.mSB);
            }

            public void NewLine(string content)
            {
                mSB.Append("N" + mLineNumber++).AppendLine(content);
            }
            public void NewLineSub(string content)
            {
                mSB.Append("N" + mLineNumberSub++).AppendLine(content);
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
            /// Drops one trailing newline of Environment.NewLine length, if the buffer ends in
            /// '\n', so the new content continues the last line instead of starting a new one.
            /// </summary>
            public void AppendLastLine(string content)
            {
                if (mSB[mSB.Length - 1] == '\n')
                {
                    int NewLineLength = Environment.NewLine.Length;
                    mSB = mSB.Remove(mSB.Length - NewLineLength, NewLineLength);
                }
                mSB.AppendLine(content);
            }

            public void WriteTo(StringBuilder sb)
            {
                sb.Append(mSB);
            }
        }

        public bool UseG00;

        private ProgramBlock mMainProg;
        private ProgramBlock mCurCodeBlock;
        private string mCallSub;
        /// <summary>
        /// Absolute point of the current part placement, set by the traverse made outside a
        /// subprogram. Every coordinate inside the subprogram is written relative to it.
        /// </summary>
        private Point2 mCurSubOriginPoint;

        private int mKerfCorrection;
        private bool mNeedFeed = true;
        /// <summary>
        /// True after laser-off, so the next cutting laser-on re-emits G84 and #2000=#200 once.
        /// </summary>
        private bool NeedG84 = true;
        private bool mNeedKerfCorrection;
        private bool mNeedG40;
        private bool mNeedD148;
        private bool mMarkNeedD148;
        private bool mFirstSubProgMove = true;
        /// <summary>
        /// Fraction of #148 used for the pierce feed. TurnLaserOn sets it from the cut condition's
        /// UVal[2] divided by 100, so 30 becomes 0.3.
        /// </summary>
        private double mFeedPercent = .3;
        private bool mIsMarking;
        private bool mLastmarking;
        private string mPagename;
        private List<ProgramBlock> mSubProgs;
        /// <summary>
        /// Numbers handed to new subprograms. Each number is also the block's Name, its
        /// PartTypeIndex and its ":" label in End.
        /// </summary>
        private int mNextSubProgNo = 1000;

        public CincyLaserCodeGenerator(Layout lay, EUnit unit) : base(lay, unit, -1)
        {
            mCurCodeBlock = mMainProg = new ProgramBlock(GetProgramName(lay), false, 0);
            UseG00 = true;
            mSubProgs = new List<ProgramBlock>();
            mPagename = Lay.Config.LaserPage.PageName;
        }
        public static string GetProgramName(Layout layout)
        {
            // A blank layout name falls back to "P" plus MainProgNo, for example "P12" when
            // MainProgNo is 12.
            if (BStringExtensions.IsBlank(layout.Name))
            {
                return "P" + layout.MainProgNo;
            }
            else
            {
                return layout.Name;
            }
        }


        public override void ChangeCuttingCondition(LaserCondition cc
            , ELaserOnFlags flags = ELaserOnFlags.Default
            , Sheaf.ELevel acceleration = Sheaf.ELevel.Normal)
        {
            // Sends the new condition to the base laser-on with no pierce condition and no kerf
            // correction; the requested acceleration is not passed on.
            base.TurnLaserOn(null, cc, EKerfCorrection.None, flags, Sheaf.ELevel.Normal);
        }
        public override void Dwell(float time, bool cool)
        {
        }

        public override void LinearMoveTo(Point2 pt, ESegmentPurpose purpose, ESegmentFlags flags = ESegmentFlags.None)
        {
            if (Xfm != null)
            {
                pt *= Xfm;
            }

            // Inside a part, a traverse becomes a numbered G00 relative to the placement origin.
            // For example, origin (100,50) and point (110,60) give X and Y values of 10 and 10.
            // Any other purpose is cut as a line.
            if (InSubprogram)
            {
                var ptOffset = pt;
                if (purpose == ESegmentPurpose.Traverse ||
                    purpose == ESegmentPurpose.SheetSliceTraverse)
                {
                    mCurCodeBlock.NewLine(
                        "G00" +
                        "X" + ToStr(ptOffset.X - mCurSubOriginPoint.X) +
                        "Y" + ToStr(ptOffset.Y - mCurSubOriginPoint.Y)
                        );
                    mCurCodeBlock.G01Active = false;
                }
                else
                {
                    Line(pt, ptOffset);
                    mCurCodeBlock.G01Active = false;
                    mNeedFeed = false;
                }
            }
            else
            {

                // Outside a part, the move only records the placement. Its absolute XY becomes the
                // G53 call text in EndRecording, and the point becomes the origin for the
                // following subprogram moves.
                mCallSub =
              "X" + ToStr(pt.X) +
              "Y" + ToStr(pt.Y);
                mCurCodeBlock.G01Active = false;
                mCurSubOriginPoint = pt;
            }
            CurrentPt = pt;
        }
        public override void MachineStop()
        {
        }
        public override void MeasureSheetThickness()
        {
        }
        public override void MoveAlong(Segment seg
            , ESegmentPurpose purpose, ESegmentFlags flags = ESegmentFlags.None, Vector3? v3 = default)
        {
            if (Xfm != null)
            {
                seg = seg.Xformed(Xfm);
            }

            // Arc I/J values are the centre offset from the segment start, not from the placement
            // origin.
            Vector2 vCenter = seg.Center - seg.A;
            if (CurrentAtom.Entity.IsSheetSliceCut)
            {
                // Sheet-slice cuts emit only this fixed text line and no coordinates.
                mCurCodeBlock.AppendLine("slicecut move code");
                return;
            }
            else if (purpose.Equals(ESegmentPurpose.Approach))
            {
                Line(seg.A, seg.B);
                return;
            }
            else if (seg.IsCurved)
            {
                Arc(seg, vCenter);
                mCurCodeBlock.G01Active = false;
            }
            else
            {
                Line(seg.A, seg.B);
                mCurCodeBlock.G01Active = false;
                mNeedFeed = false;
            }
        }

        public override void Stop()
        {
        }
        public override void TurnLaserOff(ELaserOffType flags, double headZOvertravel, bool suppressPingPong)
        {
            // Sheet-slice cuts always end with M35 and M47. Other cuts end only if a Line has set
            // mNeedG40: cutting cancels kerf with G40 before M35 and M47, while marking writes
            // only M35.
            if (CurrentAtom.Entity.IsSheetSliceCut)
            {
                mCurCodeBlock.AppendLine("M35" + "\r\n" + "M47");
            }
            else
            {
                if (mNeedG40)
                {
                    if (!mIsMarking)
                    {
                        mCurCodeBlock.AppendLine("G40" + "\r\n" + "M35" + "\r\n" + "M47");
                    }
                    else
                    {
                        mCurCodeBlock.AppendLine("M35");
                    }
                    mNeedG40 = false;
                }
            }

            // mLastmarking records whether the laser that just went off was marking. TurnLaserOn
            // uses it to reload the library when the mode changes.
            if (mIsMarking)
            {
                mIsMarking = false;
                mLastmarking = true;
            }
            else
            {
                mLastmarking = false;
            }

            // Re-arms the pierce-feed sequence in Line for the next laser-on.
            mNeedFeed = true;
            NeedG84 = true;
        }

        public override void TurnLaserOn(
              LaserCondition pierceCond
            , LaserCondition cutCond
            , EKerfCorrection kerfCorr
            , Vector3? v3
            , ELaserOnFlags flags = ELaserOnFlags.Default
            , Sheaf.ELevel acceleration = Sheaf.ELevel.Normal)
        {
            if (cutCond == null)
            {
                // With no cut condition, the first marking condition of the laser page is used. If
                // the page has none, the next line dereferences null.
                cutCond = Lay.Config.LaserPage.GetCCs(ECut.Mark).FirstOrDefault();
            }

            if (cutCond.IsMarking)
            {
                mIsMarking = true;
                mMarkNeedD148 = true;
            }
            else
            {
                // Switching from marking back to cutting inside the same part first writes a
                // block-skip M47.
                if (mLastmarking)
                {
                    mCurCodeBlock.AppendLine("/M47");
                }
            }
            // After the first laser-on of a part, a change between marking and cutting reloads the
            // matching library through Loadpage.
            if (mFirstSubProgMove == false)
            {
                if ((!mIsMarking) && mLastmarking)
                {
                    Loadpage(mPagename);
                    mLastmarking = false;
                }
                else if (mIsMarking && (mLastmarking == false))
                { Loadpage(mPagename); }
            }
            if (!CurrentAtom.Entity.IsSheetSliceCut)
            {
                if (!mIsMarking)
                {
                    // Later cutting laser-ons repeat G84 and #2000=#200 only once per laser-off,
                    // because NeedG84 guards them. Marking writes G85 every time.
                    if (mFirstSubProgMove == false)
                    {
                        if (NeedG84)
                        {
                            mCurCodeBlock.AppendLine("G84" + "\r\n" + "#2000=#200");
                            NeedG84 = false;
                        }
                    }
                }
                else
                {
                    if (mFirstSubProgMove == false)
                    {
                        mCurCodeBlock.AppendLine("G85");
                    }
                }
            }
            else
            {
                if (mFirstSubProgMove == false)
                {
                    mCurCodeBlock.AppendLine("G84");
                }
            }
            
            // 41 or 42 is stored here and written as G41 or G42 on the next Line, which then
            // clears mNeedKerfCorrection.
            if (kerfCorr == EKerfCorrection.ToLeft)
            {
                mKerfCorrection = 41;
                mNeedKerfCorrection = true;
            }
            else if (kerfCorr == EKerfCorrection.ToRight)
            {
                mKerfCorrection = 42;
                mNeedKerfCorrection = true;
            }
            else
            {
                mNeedKerfCorrection = false;
            }

            // The first laser-on of a part writes the part's header. Marking loads its etch
            // library, then GOTO1 jumps to the N1 label, then the cutting or marking setup
            // follows. Sheet-slice cuts instead load the page and set F#148.
            if (mFirstSubProgMove)
            {
                if (!CurrentAtom.Entity.IsSheetSliceCut)
                {
                    if (mIsMarking)
                    {
                        Loadpage(mPagename);

                    }
                    mCurCodeBlock.AppendLine("GOTO1 (Goto Feature)" + "\r\n" + "N1");
                    if (!mIsMarking)
                    {
                        mCurCodeBlock
                            .AppendLine("G84")
                            .AppendLine("#2000=#200");
                    }
                    else
                    {
                        mCurCodeBlock.AppendLine("G85");
                    }
                }
                else
                {
                    Loadpage(mPagename);
                    mCurCodeBlock.AppendLine("G84" + "\r\n" + "F#148");
                }
                mFirstSubProgMove = false;
            }

            mFeedPercent = cutCond.UVal[2] / 100f;
        }

        protected override void Begin()
        {
        }
        protected override string End()
        {
            StringBuilder sb = new StringBuilder(1024);
            // Header order: program name, a timestamp (left out while BA.Testing so test output
            // stays fixed), material, units, and the sheet size. Width comes from SheetSize.Y and
            // length from SheetSize.X. Then the sheet library load and subprogram 100, which holds
            // the main block.
            sb.AppendLine("%")
                .AppendLine($"( {Lay.Name} )");
            if (!BA.Testing)
                sb.AppendLine(
                    $"( {DateTime.Now.ToString("MM/dd/yyyy")}  {DateTime.Now.ToString("HH:mm:ss")} )");

            sb
                .AppendLine($"(MATERIAL = {mPagename} )")
                .AppendLine(Unit == EUnit.Inch ? "G20" : "G21")
                .AppendLine(
                    $"#120={LengthToS(Lay.SheetSize.Y, Unit)}(SHEET WIDTH FOR CUTOFFS)\r\n" +
                    $"#121={LengthToS(Lay.SheetSize.X, Unit)}(SHEET LENGTH FOR CUTOFFS)")
                .AppendLine("M42")
                .AppendLine($"G89 P {mPagename}.lib")
                .AppendLine("#200=#2000")
                .AppendLine("GOTO1( Goto Sheet )\r\nN1M98 P100( Sheet 1 )\r\nM42\r\nM30")
                .AppendLine(":100\r\nG61\r\nM42\r\nG92X#5021Y#5022\r\nG90");
             sb.AppendLine("GOTO1( Goto Part )");
            mMainProg.WriteTo(sb);
            sb.AppendLine("M42\r\nG53X0Y0\r\nM50\r\nM99");

            // Each distinct part block follows as a ":" labelled subprogram ending in M99. Blocks
            // with PartTypeIndex 0 are skipped.
            foreach (ProgramBlock subProg in mSubProgs)
            {
                if (subProg.PartTypeIndex != 0)
                {
                    sb.AppendLine(":" + subProg.PartTypeIndex);
                    subProg.WriteTo(sb);
                    sb.AppendLine("M99");
                }
            }

            return sb.ToString();
        }

        protected override void StartRecording(double angle)
        {
            // Recording always starts a fresh block numbered mNextSubProgNo at angle 0, whatever
            // angle is passed in. The number is only used up in EndRecording if the block turns
            // out to be new.
            mCurCodeBlock = new ProgramBlock(mNextSubProgNo.ToString(), false, 0);
            mCurCodeBlock.PartTypeIndex = mNextSubProgNo;
        }
        protected override void EndRecording(PartInstance pi)
        {
            // A repeat part is not stored again. The main program calls the existing block's Name
            // instead, and mNextSubProgNo stays the same.
            ProgramBlock existing = mSubProgs.FirstOrDefault(a => a.IsIdentical(mCurCodeBlock));

            if (existing == null)
            {
                mSubProgs.Add(mCurCodeBlock);
            }

            mCurCodeBlock = mMainProg;
            // Each placement in the main program is a numbered G53 move to the absolute XY from
            // mCallSub. G92X0Y0 then makes that point the zero, before the M98 call and M47.
            mMainProg.NewLineSub("G53" + mCallSub);
            mMainProg.AppendLine("G92X0Y0" + "\r\n" + "M98 P" + (existing == null ? mNextSubProgNo.ToString() : existing.Name) + "\r\n" + "M47");
            if (existing == null)
                mNextSubProgNo++;
            // Resets state so the next recorded part writes its own GOTO1/N1 header and does not
            // treat the previous part's marking as current.
            mFirstSubProgMove = true;
            mLastmarking = false;
        }

        #region Coding

        private void Line(Point2 pt, Point2 ptOffset)
        {

            // Line builds one G01 line: optional G41/G42 kerf start, then coordinates relative to
            // the placement origin, then any feed codes. Setting mNeedG40 here is what makes
            // TurnLaserOff cancel kerf.
            string curCode = "";
            if (!CurrentAtom.Entity.IsSheetSliceCut)
            {
                curCode = mNeedKerfCorrection ? $"G{mKerfCorrection}" : "";
                mNeedKerfCorrection = false;
                mNeedG40 = true;
                curCode += (mCurCodeBlock.G01Active ? "" : "G01");

                curCode += "X" + ToStr(ptOffset.X - mCurSubOriginPoint.X);
                curCode += "Y" + ToStr(ptOffset.Y - mCurSubOriginPoint.Y);

                if (!mIsMarking)
                {
                    // After the pierce line, mNeedD148 is set, so the next cutting line sets the
                    // feed back to full #148.
                    if (mNeedD148)
                    {
                        curCode += "F#148";
                        mNeedD148 = false;
                    }
                    // Only the first cutting line after a laser-on has mNeedFeed set. It gets a
                    // reduced feed of #148 times mFeedPercent, formatted by ToS with argument 2,
                    // followed by M45, M67 and a G04 dwell of #117.
                    if (mNeedFeed)
                    {
                        curCode +=
                        "G9F[#148*" + ToS(mFeedPercent, 2) + "]" +
                        "\r\nM45\r\nM67" +
                        "\r\nG04P#117";
                        mNeedFeed = false;
                        mNeedD148 = true;
                    }
                }
                else
                {
                    // Marking sets the full feed #148 only once per marking laser-on.
                    if (mMarkNeedD148)
                    {
                        curCode += "F#148";
                        mMarkNeedD148 = false;
                    }

                }
            }
            else
            {
                curCode += (mCurCodeBlock.G01Active ? "" : "G01");
                curCode += "X" + ToStr(ptOffset.X - mCurSubOriginPoint.X);
                curCode += "Y" + ToStr(ptOffset.Y - mCurSubOriginPoint.Y);
            }
            mCurCodeBlock.AppendLine(curCode);
        }
        private void Arc(Segment seg, Vector2 vCenter)
        {
            // Counter-clockwise arcs use G03 and clockwise arcs use G02. The end point is relative
            // to the placement origin, and I/J come from MoveAlong's centre offset.
            string curcode = $"G0{(seg.IsCCW ? "3" : "2")}";

            curcode += "X" + ToStr(seg.B.X - mCurSubOriginPoint.X);
            curcode += "Y" + ToStr(seg.B.Y - mCurSubOriginPoint.Y);
            curcode += "I" + ToStr(vCenter.X);
            curcode += "J" + ToStr(vCenter.Y);
            mCurCodeBlock.AppendLine(curcode);
        }
        #endregion
        private void Loadpage(string pageName)
        {
            // Marking chooses an etch library by gas, based on the page name: names containing
            // "N2" are checked before "O2", and any other name uses the air library. Cutting loads
            // the page's own library. Every branch follows with #200=#2000.
            if (mIsMarking)
            {
                if (pageName.Contains("N2"))
                {
                    mCurCodeBlock.AppendLine("G89 P ETCHN2.LIB" + "\r\n" + "#200=#2000");
                }
                else if (pageName.Contains("O2"))
                {
                    mCurCodeBlock.AppendLine("G89 P ETCHO2.LIB" + "\r\n" + "#200=#2000");
                }
                else
                {
                    mCurCodeBlock.AppendLine("G89 P ETCHAIR.LIB" + "\r\n" + "#200=#2000");
                }
            }
            else
            {
                mCurCodeBlock.AppendLine("G89 P " + pageName + ".LIB" + "\r\n" + "#200=#2000");
            }
        }
    }
}
