/*
 * Builds laser NC program text as one main block plus subprogram blocks, with duplicate
 * subprograms merged. Begin writes the header into the main block. StartRecording swaps in a fresh
 * subprogram block, and moves in it are written relative to mCurSubOriginPoint. EndRecording keeps
 * that block or reuses an identical earlier one, then adds an L call line to the main block. Laser
 * on/off and thickness calls set mNeedLaserOnMCodes, mNeedHeadLockMCodes and mSpecialPierceOn,
 * which later move lines read to append M codes. End joins the main block and then the
 * subprograms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Flux
{
	public class TelnevelLaserCodeGenerator : ICodeGenerator
	{
		private ProgramBlock mMainProg;
		private List<ProgramBlock> mSubProgs;
		/// <summary>
		/// Points at mMainProg except between StartRecording and EndRecording, when it holds the
		/// subprogram being recorded.
		/// </summary>
		private ProgramBlock mCurCodeBlock;
		/// <summary>
		/// Set by each G52 move in the main block; subprogram coordinates are the point minus this
		/// origin.
		/// </summary>
		private Point2 mCurSubOriginPoint;
		private bool mHeadDown = false;
		/// <summary>
		/// Set by TurnLaserOn and cleared by the next move that may append M04, so the code is
		/// emitted at most once per laser-on.
		/// </summary>
		private bool mNeedLaserOnMCodes = false;
		/// <summary>
		/// Counter rather than flag: the M10M11 append fires only when it is exactly 1 and then
		/// bumps it to 2. One MeasureSheetThickness before a subprogram move gives M10M11 once, and
		/// two increments give none. TurnLaserOff resets it to 0.
		/// </summary>
		private short mNeedHeadLockMCodes = 0;
		private string mActiveSVal = "";
		private string mSpecialPierceOn = ""; // may contain "M14"
		/// <summary>
		/// Advanced only when EndRecording keeps a new block, so a discarded duplicate's number is
		/// reused.
		/// </summary>
		private int mNextSubProgNo = 1;
		/// <summary>
		/// Reset by StartRecording so SubProgStartNCLines writes its origin line once per
		/// subprogram.
		/// </summary>
		private bool mFirstSubProgMove = true;
		public bool UseG00;

		public double Feedrate = 280000;

		/// <summary>
		/// False only when the machine NC extension is LCC in any letter case; it selects tagged
		/// NCP comments over the plain header.
		/// </summary>
		private bool mOutNCPformat = true;

		public TelnevelLaserCodeGenerator(Layout lay, EUnit unit)
			: base(lay, unit, -1)
		{
			mOutNCPformat = lay.Config.Machine.NCExtension.ToUpper() != "LCC";
			mMainProg = new ProgramBlock(GetProgramName(lay), false, 0) {IsNCP = mOutNCPformat};
			mCurCodeBlock = mMainProg;
			mSubProgs = new List<ProgramBlock>();
			UseG00 = true;
		}

		public static string GetProgramName(Layout layout)
		{
			// A blank layout name falls back to "P" plus the main program number, for example
			// MainProgNo 12 gives "P12".
			return !(layout.Name.IsBlank())
				? layout.Name
				: "P" + layout.MainProgNo;
		}

		public override void ChangeCuttingCondition(LaserCondition cc, ELaserOnFlags flags = ELaserOnFlags.Default, Sheaf.ELevel acceleration = Sheaf.ELevel.Normal)
		{
			base.TurnLaserOn(null, cc, EKerfCorrection.None, flags, Sheaf.ELevel.Normal);
			return;
		}

		public override void Dwell(float time, bool cool)
		{
			return;
		}

		public override void LinearMoveTo(Point2 pt, ESegmentPurpose purpose, ESegmentFlags flags = ESegmentFlags.None)
		{
			string append = "";
			// M04 is attached here only to sheet slice cuts; other purposes leave the pending flag
			// for a later move.
			if (mNeedLaserOnMCodes && purpose == ESegmentPurpose.SheetSliceCut)
			{
				append = "M04";
				mNeedLaserOnMCodes = false;
			}

			LinearMoveTo(pt, purpose, append);
		}

		private void LinearMoveTo(Point2 pt, ESegmentPurpose purpose, string append)
		{
			// The transform is applied before the subprogram origin is subtracted.
			if (Xfm != null)
				pt = pt * Xfm;

			if (InSubprogram)
			{
				SubProgStartNCLines();
				if (mNeedHeadLockMCodes == 1)
				{
					append = "M10M11";
					mNeedLaserOnMCodes = true;
					mNeedHeadLockMCodes = (short)(mNeedHeadLockMCodes + 1);
				}

				// For example, origin (100,50) and point (110,55) give X10 Y5.
				Vector2 newSubPt = pt - mCurSubOriginPoint;
				// A rapid G00 is used only for traverse purposes when UseG00 is set and the head
				// is not down.
				if ((purpose == ESegmentPurpose.Traverse || purpose == ESegmentPurpose.SheetSliceTraverse) && UseG00 && !mHeadDown)
				{
					mCurCodeBlock.NewLine("G00" + "X" + ToStr(newSubPt.X) + "Y" + ToStr(newSubPt.Y) + append, true, Array.Empty<object>());
					mCurCodeBlock.G01Active = false;
				}
				else
				{
					string s = (mCurCodeBlock.G01Active ? "" : "G01") + "X" + ToStr(newSubPt.X) + "Y" + ToStr(newSubPt.Y);
					mCurCodeBlock.NewLine(s + append, true, Array.Empty<object>());
					mCurCodeBlock.G01Active = false;
				}
			}
			else
			{
				// Outside a subprogram, Append adds no newline, so the next NewLine text joins
				// this line. "N5G52X10Y20" followed by "L1C0" becomes "N5G52X10Y20L1C0".
				mCurCodeBlock.Append("G52" + "X" + ToStr(pt.X) + "Y" + ToStr(pt.Y) + append);
				mCurCodeBlock.G01Active = false;
				// Becomes the origin for the next recorded subprogram's relative coordinates.
				mCurSubOriginPoint = pt;
			}

			CurrentPt = pt;
		}

		public override void MachineStop()
		{
			mCurCodeBlock.NewLine("M00", true, Array.Empty<object>());
			return;
		}


		public override void MeasureSheetThickness()
		{
			mNeedHeadLockMCodes = (short) (mNeedHeadLockMCodes + 1);
			return;
		}

		public override void MoveAlong(Segment seg, ESegmentPurpose purpose, ESegmentFlags flags = ESegmentFlags.None, Vector3? unk = default(Vector3?))
		{
			// An approach on a straight segment with laser-on pending gets "M04", plus "M14" for a
			// peck pierce. An escape gets "M05", and everything else gets nothing. A curved
			// approach gets nothing, yet the pending flag is still cleared below.
			string append = (purpose == ESegmentPurpose.Approach) ? (!seg.IsCurved && mNeedLaserOnMCodes ? "M04" + mSpecialPierceOn : "") : ((purpose != ESegmentPurpose.Escape) ? "" : "M05");

			// During marking, this replaces whatever was chosen above.
			if (IsMarkCutActive() && mNeedLaserOnMCodes)
				append = "M18M04";

			mNeedLaserOnMCodes = false;
			if (seg.IsCurved)
			{
				if (Xfm != null)
					seg = seg.Xformed(Xfm);

				// The arc centre is always relative to the sub origin; only the endpoint switches
				// to absolute outside a subprogram.
				Vector2 newSubCenter = seg.Center - mCurSubOriginPoint;
				if (InSubprogram)
				{
					Vector2 newSubPt = seg.B - mCurSubOriginPoint;
					// Writes G03 for counter-clockwise arcs and G02 otherwise.
					mCurCodeBlock.NewLine("G0{0}X{1}Y{2}I{3}J{4}" + append, true, seg.IsCCW ? 3 : 2, ToStr(newSubPt.X), ToStr(newSubPt.Y), ToStr(newSubCenter.X), ToStr(newSubCenter.Y));
				}
				else
				{
					mCurCodeBlock.NewLine("G0{0}X{1}Y{2}I{3}J{4}" + append, true, seg.IsCCW ? 3 : 2, ToStr(seg.B.X), ToStr(seg.B.Y), ToStr(newSubCenter.X), ToStr(newSubCenter.Y));
				}
				mCurCodeBlock.G01Active = false;
				CurrentPt = seg.B;
			}
			else
			{
				LinearMoveTo(seg.B, purpose, append);
			}
		}

		public override void Stop()
		{
			mCurCodeBlock.NewLine("M00", true, Array.Empty<object>());
			return;
		}

		public override void TurnLaserOff(ELaserOffType flags, double headZOvertravel, bool suppressPingPong)
		{
			// M15 is added when marking or when a peck pierce was chosen by TurnLaserOn.
			string append = IsMarkCutActive() || !string.IsNullOrEmpty(mSpecialPierceOn) ? "M15" : "";

			// M05 is joined onto the previous line instead of a new one, except when moving the
			// head home.
			if (flags != ELaserOffType.MoveHeadToHome)
				mCurCodeBlock.AppendLastLine("M05" + append);

			if (!IsMarkCutActive())
			{
				mCurCodeBlock.NewLine("G40", true, Array.Empty<object>());
				// Closes the contour tag that TurnLaserOn opened, only in NCP subprograms and not
				// for sheet slice cuts.
				if (mOutNCPformat && mCurCodeBlock.IsSubType && !CurrentAtom.Entity.IsSheetSliceCut)
					mCurCodeBlock.NewLine("(</Contour>)", false, Array.Empty<object>());
			}

			mNeedHeadLockMCodes = 0;
		}

		public override void TurnLaserOn(LaserCondition pierceCond, LaserCondition cutCond, EKerfCorrection kerfCorr, Vector3? unk, ELaserOnFlags flags = ELaserOnFlags.Default, Sheaf.ELevel acceleration = Sheaf.ELevel.Normal)
		{
			if (cutCond != null)
				mActiveSVal = GetCutSVal(cutCond);

			// A pierce condition named "Peck" selects M14; any other name or a null condition
			// clears it.
			mSpecialPierceOn = pierceCond?.Name == "Peck" ? "M14" : "";
			SubProgStartNCLines();
			// This path returns early, leaving the laser-on flag unchanged and only counting
			// toward the head-lock codes.
			if (pierceCond == null && flags.HasFlag(ELaserOnFlags.DistRegulationOff))
			{
				mNeedHeadLockMCodes = (short) (mNeedHeadLockMCodes + 1);
				return;
			}
			else if (IsMarkCutActive())
			{
				mCurCodeBlock.NewLine("G10S2", true, Array.Empty<object>());
			}
			else
			{
				if (kerfCorr != EKerfCorrection.None)
					mCurCodeBlock.NewLine(kerfCorr == EKerfCorrection.ToLeft ? "G41" : "G42", true, Array.Empty<object>());

				if (pierceCond != null)
				{
					// Uses the S value from GetCutSVal, for example cut condition "Pulse" gives
					// "G10S1".
					mCurCodeBlock.NewLine("G10" + mActiveSVal, true, Array.Empty<object>());
					if (mOutNCPformat && !CurrentAtom.Entity.IsSheetSliceCut)
						mCurCodeBlock.NewLine("(<Contour>)", false, Array.Empty<object>());
				}
			}

			mNeedLaserOnMCodes = true;
		}

		#region PRIVATE_FUNCTIONALITY

		protected override void Begin()
		{
			string unitsString = Unit == EUnit.Inch ? "English" : "Metric";
			var sheetThickness = LengthStr(Lay.Config.Thickness);
			var sheetSizeX = LengthStr(Lay.SheetSize.X);
			var sheetSizeY = LengthStr(Lay.SheetSize.Y);

			var pageName = Lay.Config.LaserPage.PageName;

			mMainProg.NewLine("%", false, Array.Empty<object>());
			if (mOutNCPformat)
			{
				mMainProg.NewLine(@"(<NcpProgram Version=""1.0"" Units=""" + unitsString + @""">)", false, Array.Empty<object>());
				mMainProg.NewLine($@"(<MaterialInfo Label=""{pageName}"" MaterialCode=""{pageName}"" Thickness=""{sheetThickness}"" FormatType=""Sheet"" DimX=""{sheetSizeX}"" DimY=""{sheetSizeY}""/>)", false, Array.Empty<object>());
				mMainProg.NewLine(@"(<ProcessInfo CutTechnology=""Laser"" Clamping=""False""/>)", false, Array.Empty<object>());
				mMainProg.NewLine($@"(<Plan JobCode=""{mMainProg.Name}"" Label=""{mMainProg.Name}"">)", false, Array.Empty<object>());
			}
			else
			{
				mMainProg.NewLine("(" + mMainProg.Name + ")", false, Array.Empty<object>());
				mMainProg.NewLine("(Shelves)", false, Array.Empty<object>());
				mMainProg.NewLine($"(#FORMAT#X{sheetSizeX}Y{sheetSizeY})", false, Array.Empty<object>());
				mMainProg.NewLine($@"(RAWMATCODE="";{sheetThickness}in;{sheetSizeX}x{sheetSizeY}"")", false, Array.Empty<object>());
				mMainProg.NewLine($@"(MaterialInfo Label=""{pageName};{sheetSizeX}x{sheetSizeY}"" MaterialCode="""" Thickness=""{sheetThickness}"")", false, Array.Empty<object>());
				mMainProg.NewLine(@"(#TIME#44.2827s)", false, Array.Empty<object>());
				mMainProg.NewLine("(Units=\"" + unitsString + "\")", false, Array.Empty<object>());
			}

			var contentWidth = Convert.ToDouble(Lay.ContentBound.Size.X);
			var contentHeight = Convert.ToDouble(Lay.ContentBound.Size.Y);
			// Writes the content bound size and the copy count from the layout.
			mMainProg.NewLine($"G29X{LengthStr(contentWidth)}Y{LengthStr(contentHeight)}P1H{Lay.Copies}A1", true, Array.Empty<object>());
		}

		protected override string End()
		{
			StringBuilder sb = new StringBuilder(1024);
			// The main block receives no length formatter; WriteTo uses it only in the subprogram
			// header.
			mMainProg.WriteTo(sb, Unit, null);
			foreach (ProgramBlock subPrg in mSubProgs)
				subPrg.WriteTo(sb, Unit, LengthToS);
			if (mOutNCPformat)
				sb.AppendLine("(</NcpProgram>)");
			sb.AppendLine("&");
			return sb.ToString();
		}

		protected override void EndRecording(PartInstance pi)
		{
			// Blocks match on emitted text, angle and type, so repeated geometry at the same angle
			// is called rather than written again.
			var matchingProgram = mSubProgs.FirstOrDefault(p => p.IsIdentical(mCurCodeBlock));
			if (matchingProgram == null)
			{
				if (pi != null)
				{
					var dwg = pi.PartTech.Dwg;
					// The size is the bound of the part's polylines after the instance transform;
					// without a part instance the sheet size is used.
					mCurCodeBlock.BoundBoxSize = dwg.E2Plines.Select(pl => pl.Pline.Xformed(pi.Xfm)).GetBound().Size;
				}
				else
				{
					mCurCodeBlock.BoundBoxSize = Lay.SheetSize;
				}

				mSubProgs.Add(mCurCodeBlock);
				mNextSubProgNo++;
				matchingProgram = mCurCodeBlock;
			}

			// The call line always names the kept block, whether new or reused.
			mMainProg.NewLine("L" + matchingProgram.Name + "C0", false, Array.Empty<object>());
			mCurCodeBlock = mMainProg;
		}

		protected override void StartRecording(double angle)
		{
			// The block is named from the counter, so the third kept subprogram is "3" with
			// PartTypeIndex 3.
			mCurCodeBlock = new ProgramBlock(mNextSubProgNo.ToString(), true, angle) {PartTypeIndex = mNextSubProgNo, IsNCP = mOutNCPformat};
			mFirstSubProgMove = true;
		}

		private bool IsMarkCutActive()
		{
			return CurrentAtom.Step.IsMarking;
		}

		private void SubProgStartNCLines()
		{
			if (mFirstSubProgMove)
			{
				mCurCodeBlock.NewLine("G00X0.0Y0.0", true, Array.Empty<object>());
				mFirstSubProgMove = false;
			}
		}

		private string GetCutSVal(LaserCondition cond)
		{
			// Unrecognised condition names map to S0.
			switch (cond.Name)
			{
				case "Macro1":
					return "S3";
				case "Mark":
					return "S2";
				case "Pulse":
					return "S1";
				default:
					return "S0";
			}
		}
		
		class ProgramBlock
		{
			public readonly string Name;
			public readonly bool IsSubType;
			public readonly double Angle;
			public bool G01Active;
			public int PartTypeIndex;
			public Size2 BoundBoxSize;
			private int mLineNumber;
			public bool IsNCP = true;

			private StringBuilder mSB = new StringBuilder();

			public ProgramBlock(string name, bool isSubProg, double angle)
			{
				Name = name;
				Angle = angle.NormalizeAngle();
				IsSubType = isSubProg;
				// Subprogram numbering starts at 1002 because WriteTo writes the subprogram header
				// as N1001.
				mLineNumber = isSubProg ? 1002 : 1; // program numbers must be unique, but line numbers apparently don't need to be
			}

			public bool IsIdentical(ProgramBlock other)
			{
				// StringBuilder.Equals compares content, so identical emitted lines count as
				// equal.
				return Angle.EQ(other.Angle) && IsSubType == other.IsSubType && mSB.Equals(other.mSB);
			}

			public void NewLine(string format, bool requiresLineNumber = true, params object[] args)
			{
				if (requiresLineNumber)
					mSB.Append("N" + (mLineNumber++));
				mSB.AppendFormat(format, args);
				mSB.AppendLine();
			}

			public void Append(string content)
			{
				mSB.Append("N" + mLineNumber + content);
				mLineNumber++;
			}

			public void AppendLastLine(string content)
			{
				// Removes a trailing newline of Environment.NewLine length so the content extends
				// the last line. "N7G01X1Y2" plus "M05" becomes "N7G01X1Y2M05". The block must not
				// be empty here.
				if (mSB[mSB.Length - 1] == '\n')
				{
					int nlLength = Environment.NewLine.Length;
					mSB = mSB.Remove(mSB.Length - nlLength, nlLength);
				}
				mSB.AppendLine(content);
			}

			public void WriteTo(StringBuilder sb, EUnit unit, Func<double, EUnit, string> LenToSPredicate)
			{
				// The closing line takes the next unused line number, G98 for subprograms and G99
				// for the main block; NCP output adds closing tags.
				string endstring = IsSubType ? $"N{mLineNumber}G98" + (IsNCP ? "\r\n(</Part>)" : "") : $"N{mLineNumber}G99" + (IsNCP ? "\r\n(</Plan>)" : "");
				if (IsSubType)
				{
					if (IsNCP) sb.AppendLine($@"(<Part PartCode=""{Name}"" Debit=""24"">)");
					// The bound box size is formatted by the supplied length formatter, and the L
					// value is PartTypeIndex.
					sb.AppendLine($@"N1001G28X{LenToSPredicate(BoundBoxSize.X, unit)}Y{LenToSPredicate(BoundBoxSize.Y, unit)}L{PartTypeIndex}P1");
				}
				sb.Append(mSB);
				sb.AppendLine(endstring);
			}
		}
		#endregion
	}
}
