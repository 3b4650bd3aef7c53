/*
 * Builds a Mazak laser NC program as one text block: motion and laser calls append G-code lines to
 * a single ProgramBlock, and End wraps that block in a fixed header and trailer. Cutting moves
 * inside a subprogram are not written at once. They are held in mMovecode so that the next call
 * can flush them plainly, or Stop can prefix the last one with G09. Laser-off is deferred in the
 * same way through mLaseroff and mNeedlaseroff and is written only before the next traverse.
 * TurnLaserOn records the cut condition's UVal[0], which End later emits as the first M98P call.
 */
using System;
using System.Linq;
using System.Text;

namespace Flux
{
    public class MazakLaserCodeGenerator : ICodeGenerator
    {
        public MazakLaserCodeGenerator(Layout lay, EUnit unit)
            : base(lay, unit, -1)
        {
            // All output goes into this one block, named by GetProgramName.
            mCurCodeBlock = new ProgramBlock(GetProgramName(lay), false, 0);
            // The page name is read once here and used by End for the header comments and for
            // choosing the gas subprogram call.
            mPagename = Lay.Config.LaserPage.PageName;
        }

        public static string GetProgramName(Layout layout)
        {
            // For example, a blank name with MainProgNo 1234 gives "P1234".
            return layout.Name.IsBlank() ? "P" + layout.MainProgNo.ToString() : layout.Name;
        }

        public override void ChangeCuttingCondition(LaserCondition cc,
            ELaserOnFlags flags = ELaserOnFlags.Default,
            Sheaf.ELevel acceleration = Sheaf.ELevel.Normal)
        {
        }

        public override void Dwell(float time, bool cool)
        {
        }

        public override void LinearMoveTo(Point2 pt, ESegmentPurpose purpose, ESegmentFlags flags = ESegmentFlags.None)
        {
            // A cut move held back by the previous call is written first, so lines keep the order
            // in which the calls arrived.
            if (mNeedMoveCode)
            {
                mCurCodeBlock.AppendLine(mMovecode); 
                mNeedMoveCode = false;
            }

            if (Xfm != null)
                pt *= Xfm;

            var lineToMove = pt;

            if (InSubprogram)
            {
                if (purpose == ESegmentPurpose.Traverse || purpose == ESegmentPurpose.SheetSliceTraverse)
                {
                    // The laser-off line queued by TurnLaserOff goes out only here, just before
                    // the rapid move, after any held cut line has already been flushed above.
                    if (mNeedlaseroff)
                    {
                        mCurCodeBlock.AppendLine(mLaseroff);
                    }
                    // Only rapid lines carry N numbers, and mLineNumber counts them from 1 over
                    // the whole program.
                    mCurCodeBlock.AppendLine($"N{mLineNumber++}" + "G00X" + ToStr(lineToMove.X) + "Y" + ToStr(lineToMove.Y));
                    mNeedlaseroff = false;
                    mCurCodeBlock.G01Active = false;
                }
                else
                {
                    // The cut move is stored rather than written; the next move, TurnLaserOff or
                    // Stop flushes it, and Stop adds a G09 prefix.
                    mMovecode = mCurCodeBlock.G01Active ? "" : "G01";
                    mMovecode += "X" + ToStr(lineToMove.X) + "Y" + ToStr(lineToMove.Y);
                    mNeedMoveCode = true;
                    mCurCodeBlock.G01Active = false;
                }
            }
            else
            {
                // Outside a subprogram every move is written as a numbered rapid to the
                // transformed point, whatever its purpose.
                mCurCodeBlock.AppendLine($"N{mLineNumber++}" + "G00X" + ToStr(lineToMove.X) + "Y" + ToStr(lineToMove.Y));
                mCurCodeBlock.G01Active = false;
            }

            // CurrentPt holds the transformed point, not the one passed in.
            CurrentPt = pt;
        }

        public override void MachineStop()
        {
        }

        public override void MeasureSheetThickness()
        {
        }

        public override void MoveAlong(Segment seg, ESegmentPurpose purpose, ESegmentFlags flags = ESegmentFlags.None, Vector3? headOrientation = null)
        {
            if (mNeedMoveCode)
            {
                mCurCodeBlock.AppendLine(mMovecode); 
                mNeedMoveCode = false;
            }

            if (seg.IsCurved)
            {
                if (Xfm != null)
                    seg = seg.Xformed(Xfm);

                var v = (seg.Center - seg.A);
                // Arc lines go out at once with no N number, and their X and Y are the transformed
                // end point.
                mCurCodeBlock.AppendLine("G0" + (seg.IsCCW ? 3 : 2) +
                                          "X" + ToStr(seg.B.X) + "Y" + ToStr(seg.B.Y) +
                                          "I" + ToStr(v.X) + "J" + ToStr(v.Y));

                mCurCodeBlock.G01Active = false;

                CurrentPt = seg.B;
            }
            else
                LinearMoveTo(seg.B, purpose);
        }

        public override void Stop()
        {
            if (mNeedMoveCode)
                mCurCodeBlock.AppendLine("G09" + mMovecode);
            mNeedMoveCode = false;
        }

        public override void TurnLaserOff(ELaserOffType flags, double headZOvertravel, bool suppressPingPong)
        {
            if (mNeedMoveCode)
            {
                // Flushing here keeps the last cut line ahead of the laser-off command that
                // LinearMoveTo writes later.
                mCurCodeBlock.AppendLine(mMovecode);
                mNeedMoveCode = false;
            }

            // The off command is picked from the marking state before that state is cleared; a
            // marking cut adds Q0.
            mLaseroff = mIsMarking ? "G605E0R0Q0" : "G605E0R0";
            mIsMarking = false;
            mNeedlaseroff = true;
        }

        public override void TurnLaserOn(LaserCondition pierceCond, LaserCondition cutCond, EKerfCorrection kerfCorr, Vector3? headOrientation,
            ELaserOnFlags flags = ELaserOnFlags.Default, Sheaf.ELevel acceleration = Sheaf.ELevel.Normal)
        {
            if (cutCond == null)
                cutCond = Lay.Config.LaserPage.GetCCs(ECut.Mark).FirstOrDefault();

            // Kept for End, which calls this number as the first M98P subprogram; when there are
            // several laser-on calls, the last one wins.
            mSubprogramNo = cutCond.UVal[0];

            if (cutCond.IsMarking)
            {
                // mIsMarking is set only here and cleared only in TurnLaserOff, so it stays set
                // across later laser-on calls until the laser is turned off.
                mIsMarking = true;
            }

            if (!mIsMarking)
            {
                mCurCodeBlock.AppendLine("G600S" + cutCond.Id);
                mCurCodeBlock.AppendLine("G602");
                // Right kerf compensation gives G42D64, left gives G41D64, and any other value
                // cancels compensation with G40.
                mCurCodeBlock.AppendLine(kerfCorr == EKerfCorrection.ToRight ? "G42D64" :
                                           kerfCorr == EKerfCorrection.ToLeft ? "G41D64" : "G40");
            }
            else
            {
                // A marking condition emits only its condition select, with no kerf compensation
                // command.
                mCurCodeBlock.AppendLine("G602S" + cutCond.Id);
            }
        }

        protected override void Begin()
        {
        }

        protected override string End()
        {
            var sb = new StringBuilder(1024);
            // The thickness comment and the M622 parameter both come from the first part on the
            // layout.
            sb.AppendLine("%").
                AppendLine("O" + Lay.MainProgNo).
                AppendLine("(" + Lay.Name + ")").
                AppendLine($"(Material : {mPagename})").
                AppendLine($"(Thickness : {Lay.PartsOnLayout.FirstOrDefault().Thickness})").
                AppendLine("(Sheet Size :" + Lay.SheetSize.X + " X " + Lay.SheetSize.Y + ")"). 
                AppendLine($"M622J{Lay.PartsOnLayout.FirstOrDefault().Thickness}({mPagename})").
                AppendLine("G91G28Z0").
                AppendLine("G28X0Y0").
                AppendLine("G90G92X122.0472Y61.0236").
                AppendLine("G90G54").
                AppendLine($"M98P{mSubprogramNo}");
            

            // The checks run in this order and Contains is case-sensitive, so a page name
            // containing both "Air" and "O2" calls 59.
            if (mPagename.Contains("MIX") || mPagename.Contains("Air"))
            {
                sb.AppendLine("M98P59");
            }
            else if (mPagename.Contains("O2") || mPagename.Contains("COPPER"))
            {
                sb.AppendLine("M98P56");
            }
            else
            {
                sb.AppendLine("M98P58");
            }


            // The recorded body sits between the header and the fixed trailer, which issues
            // G605E0R1, returns to G28 home and ends with M30.
            mCurCodeBlock.WriteTo(sb);

            sb.AppendLine("G605E0R1\r\nG91G28Z0\r\nG28X0Y0\r\nG90\r\nM30\r\n%");
            return sb.ToString();
        }

        int mLineNumber = 1;

        protected override void EndRecording(PartInstance pi)
        {
        }

        protected override void StartRecording(double angle)
        {
        }

        class ProgramBlock
        {
            public ProgramBlock(string name, bool isSubProg, double angle)
            {
                Name = name;
                Angle = Geo.NormalizeAngle(angle);
                IsSubType = isSubProg;
            }

            public readonly string Name;
            public readonly bool IsSubType;
            public readonly double Angle;

            public void WriteTo(StringBuilder sb)
            {
                sb.Append(this.mSB);
            }

            public ProgramBlock Append(string content)
            {
                this.mSB.Append(content);
                return this;
            }

            public ProgramBlock AppendLine(string content)
            {
                this.mSB.AppendLine(content);
                return this;
            }

            /// <summary>
            /// Cleared after every move; LinearMoveTo reads it to decide whether to write the G01
            /// word.
            /// </summary>
            public bool G01Active = false;

            private StringBuilder mSB = new StringBuilder();
        }

        ProgramBlock mCurCodeBlock;
        bool mIsMarking = false;
        bool mNeedlaseroff;
        private string mPagename;
        private double mSubprogramNo;
        string mLaseroff;
        string mMovecode;
        bool mNeedMoveCode;

     
    }
}
