/*
 * Builds DIN-style NC program text for a laser layout, one line at a time, in ProgramBlock
 * buffers. Begin writes the header into the main block, and End appends the closing lines and
 * returns the whole text. Between TurnLaserOn and TurnLaserOff, motion lines go into a fresh block
 * while the block that was current before is held in mLaserBlock. The PM, CM, EM, ZRH and Lead_In
 * lines go into that held block, and at laser-off the cut block is appended after them, so
 * parameters known only after the cut still come ahead of M14 and the cut moves. Fields such as
 * mHeadDown, m14Issued and mDRBit carry machine state between calls and decide between G0 and G01
 * and which M codes are written.
 */
namespace Flux
{
	using System;
	using System.Collections.Generic;
	using System.Text;

	class DINCodeGenerator : ICodeGenerator
	{
		/// <summary>
		/// Ordered buffer of output lines; ToString ends each line with a newline through
		/// StringBuilder.AppendLine.
		/// </summary>
		class ProgramBlock
		{
			readonly List<String> mLines;
			public ProgramBlock(Int32 initLineCapacity)
			{
				mLines = new List<String>(initLineCapacity);
			}
			public ProgramBlock Append(ProgramBlock other)
			{
				mLines.AddRange(other.mLines);
				return this;
			}
			public ProgramBlock AppendLine(String content)
			{
				mLines.Add(content);
				return this;
			}
			/// <summary>
			/// True when the last line starts with "G0", a prefix that G01 lines, G02/G03 arc lines
			/// and G04 dwells also have; false on an empty block.
			/// </summary>
			public Boolean IsLastLineG01()
			{
				if (mLines.Count == 0)
				{
					return false;
				}
				var lastLine = mLines[^1];
				return lastLine.StartsWith("G0") || lastLine.StartsWith("G01");
			}
			public ProgramBlock NewCommentLine(String content)
			{
				mLines.Add($"({content})");
				return this;
			}
			/// <summary>
			/// Writes the number three ways and advances the caller's counter: with blockNo 1 it
			/// adds G20 X1, N1 and BlockNo=1 and leaves blockNo at 2.
			/// </summary>
			public ProgramBlock NewBlockNo(ref Int32 blockNo)
			{
				mLines.Add($"G20 X{blockNo}");
				mLines.Add($"N{blockNo}");
				mLines.Add($"BlockNo={blockNo}");
				++blockNo;
				return this;
			}
			/// <summary>
			/// Returns null on an empty block rather than throwing.
			/// </summary>
			public String? RemoveLastLine()
			{
				if (mLines.Count == 0)
				{
					return null;
				}
				return mLines.RemoveLast();
			}
			public override String ToString()
			{
				var ret = new StringBuilder();
				foreach (var line in mLines)
				{
					ret.AppendLine(line);
				}

				return ret.ToString();
			}
		}

		const Boolean AggressiveUpdateParams = true;

		Double mLinearLeadInLength = 0.0;
		Double mCurvedLeadInLength = 0.0;
		/// <summary>
		/// Next block number, shared by all atoms through EnterAtom.
		/// </summary>
		Int32 mBlockNo = 1;
		/// <summary>
		/// mLEM, mPM and mCM keep the last EM, PM and CM value strings written.
		/// </summary>
		String mLEM;
		String mPM;
		String mCM;
		/// <summary>
		/// Union of all atom bounds, rebuilt in Begin and used in End to pick the multi-head
		/// parking X.
		/// </summary>
		Bound2 mWorkAreaBound = Bound2.Empty;
		/// <summary>
		/// -1 means no cut condition is active; ChangeCuttingCondition compares against it.
		/// </summary>
		Int32 mCurrentCutConditionId = -1;
		Double mCurHeadRetractLevel;
		ProgramBlock mMainBlock;
		ProgramBlock mCurrentBlock;
		/// <summary>
		/// Set by the private TurnLaserOn and cleared by TurnLaserOff, so a non-null value means a
		/// laser block is open.
		/// </summary>
		ProgramBlock? mLaserBlock;
		Double mDefaultHeadRetractLevel;
		/// <summary>
		/// Set by each Set* helper; makes TurnLaserOff write Update_Param and G61 once.
		/// </summary>
		Boolean miNeedUpdateParams = false;
		Boolean mMultiHead;
		/// <summary>
		/// Becomes true at the first M14 and is not reset here; before it, every move is written as
		/// G0.
		/// </summary>
		Boolean m14Issued;
		/// <summary>
		/// True after laser-on; cleared at laser-off unless the off type is 3 (head down).
		/// </summary>
		Boolean mHeadDown;
		Boolean mLaserSuppressed;
		Boolean mRetraceLeadIn;
		/// <summary>
		/// Distance regulation code from GetDRBit: 3 off, 2 positive, 0 otherwise.
		/// </summary>
		Int32 mDRBit;
		const Int32 ContourSizeFieldIndex = 0;
		const Int32 SpeedFieldIndex = 1;

		/// <summary>
		/// A head index of 0 or more selects multi-head output; the overshoot height becomes the
		/// lowest retract level SetZUp will write.
		/// </summary>
		public DINCodeGenerator(Layout lay, Int32 head = -1)
		: base(lay, EUnit.MM, head)
		{
			mCurrentBlock = mMainBlock = new ProgramBlock(128);

			mDefaultHeadRetractLevel = lay.Config.SettingsLaserSeq.OvershootHeight;
			mMultiHead = head >= 0;
		}

		/// <summary>
		/// Writes the header into the main block: frame index 0 gives CNC_ID = 1, a MachiningTime
		/// of 90 gives MachiningTime = 1.5, and multi-head output adds M50 between G90 and M15.
		/// </summary>
		protected override void Begin()
		{
			mMainBlock.AppendLine("%1(" + FileName + ")");
			mMainBlock.NewCommentLine("MACHINE: " + Lay.Config.Machine.NCName);
			mMainBlock.NewCommentLine("USER: " + Lay.Author);
			if (mMultiHead)
			{
				mMainBlock.AppendLine($"CNC_ID = {Seq[0].NFrame + 1}");
			}

			mMainBlock.AppendLine("Sheet_Size_X = " + LengthStr(Lay.SheetSize.X));
			mMainBlock.AppendLine("Sheet_Size_Y = " + LengthStr(Lay.SheetSize.Y));

			var bound = Lay.ContentBound;
			mMainBlock.AppendLine("Job_Size_X = " + LengthStr(bound.Width));
			mMainBlock.AppendLine("Job_Size_Y = " + LengthStr(bound.Height));

			// Restarts from Empty and grows by each atom's bound, so the limits cover the whole
			// sequence.
			mWorkAreaBound = Bound2.Empty;
			foreach (var ca in Seq)
			{
				mWorkAreaBound.Union(ca.Bound);
			}
			mMainBlock.AppendLine("X_Limit_Minus = " + LengthStr(mWorkAreaBound.XMin));
			mMainBlock.AppendLine("X_Limit_Plus = " + LengthStr(mWorkAreaBound.XMax));
			mMainBlock.AppendLine("Y_Limit_Minus = " + LengthStr(mWorkAreaBound.YMin));
			mMainBlock.AppendLine("Y_Limit_Plus = " + LengthStr(mWorkAreaBound.YMax));
			mMainBlock.AppendLine($"MachiningTime = {(Lay.MachiningTime / 60.0).Round(3)}");
			mMainBlock.AppendLine($"EndBlockNumber = {Int32.MaxValue}");
			if (mMultiHead)
			{
				mMainBlock.AppendLine("G90")
					.AppendLine("M50")
					.AppendLine("M15");
			}
			else
			{
				mMainBlock.AppendLine("G90")
					.AppendLine("M15");
			}

			mMainBlock.AppendLine("G17 D=SheetRotation");
			mMainBlock.AppendLine("G253 F=\"TT:" + Lay.Config.LaserPage.PageName + "\" E0");
			mMainBlock.AppendLine("H" + Lay.Config.LaserPage.Id);
			mMainBlock.AppendLine("CheckBoundPrg");
		}

		public override void ChangeCuttingCondition(
			LaserCondition? cc,
			 ICodeGenerator.ELaserOnFlags flags = ICodeGenerator.ELaserOnFlags.Default,
			 Sheaf.ELevel acceleration = Sheaf.ELevel.Normal)
		{
			// A null condition maps to -1, the same value as "none active", so it only reaches the
			// regulation check below when no condition is active.
			var id = cc?.Id ?? -1;
			if (id != mCurrentCutConditionId)
			{
				// A different condition closes the open laser block as a head-down stop without
				// G40, keeping kerf correction, and then opens a new one.
				TurnLaserOff(ICodeGenerator.ELaserOffType.HeadDown, 0.0, false, false);
				base.TurnLaserOn(null, cc, ICodeGenerator.EKerfCorrection.None, flags, Sheaf.ELevel.Normal);
				return;
			}

			// If distance regulation is dynamically changed (switched on or off), we must add a hack line.
			if (flags.HasFlag(ICodeGenerator.ELaserOnFlags.DistRegulationOff) != (mDRBit == 3))
			{
				// With mDRBit 0 and DistRegulationOff requested, mDRBit becomes 3 and M1011 is
				// written; dropping the flag while mDRBit is 3 writes M1012.
				mDRBit = GetDRBit(flags);
				if (flags.HasFlag(ICodeGenerator.ELaserOnFlags.DistRegulationOff))
				{
					mCurrentBlock.AppendLine("M1011");
				}
				else
				{
					mCurrentBlock.AppendLine("M1012");
				}
			}
		}

		/// <summary>
		/// Writes G04 with the time given two decimals by ToS.
		/// </summary>
		public override void Dwell(Single time, Boolean cool) => mCurrentBlock.AppendLine("G04 X" + time.ToS(2));

		/// <summary>
		/// Multi-head parking: frame 0 moves to XMin*1.1 and other frames to XMax*0.9 (XMax 2000
		/// gives 1800), only when more than 0.001 away. The move goes through LinearMoveTo, so it
		/// can be split.
		/// </summary>
		protected override String End()
		{
			if (mMultiHead)
			{
				// Ensure the c-axis is on the end side of the sheet.
				if (Seq[0].NFrame == 0)
				{
					const Double accumulatedOverTravel = 1.1;
					var targetX = mWorkAreaBound.XMin * accumulatedOverTravel;
					if (CurrentPt.X > targetX + 0.001)
					{
						LinearMoveTo(new Point2(targetX, CurrentPt.Y), ICodeGenerator.ESegmentPurpose.Traverse);
					}
				}
				else
				{
					const Double accumulatedOverTravel = 0.9;
					var targetX = mWorkAreaBound.XMax * accumulatedOverTravel;
					if (CurrentPt.X < targetX - 0.001)
					{
						LinearMoveTo(new Point2(targetX, CurrentPt.Y), ICodeGenerator.ESegmentPurpose.Traverse);
					}
				}
			}

			// Written to mMainBlock, which holds all output once TurnLaserOff has merged each cut
			// block back into it.
			mMainBlock
				.AppendLine("G99 (program end)") // The P4xx processes a couple of lines after a G99 for ... reasons.
				.AppendLine($"N{Int32.MaxValue}")
				.AppendLine("CallBoundPrg")
				.AppendLine("G99")
				;
			return mMainBlock.ToString();
		}

		/// <summary>
		/// Each atom starts with a fresh block number.
		/// </summary>
		protected override void EnterAtom() => mCurrentBlock.NewBlockNo(ref mBlockNo);
		protected override void EndRecording(ICodeGenerator.PartInstance pi)
		{
		}

		protected override void EnterPart(Int32 partNumber) => mCurrentBlock.AppendLine($"M01 (part {partNumber})");

		public override void LinearMoveTo(Point2 pt,
			ICodeGenerator.ESegmentPurpose purpose,
			ICodeGenerator.ESegmentFlags flags = ICodeGenerator.ESegmentFlags.None)
		{
			// Q0=1 marks stitch-cut moves and Q0=0 stitch traverses; AddCurve writes the same
			// marks for arcs.
			if (purpose == ICodeGenerator.ESegmentPurpose.StitchCut)
			{
				mCurrentBlock.AppendLine("Q0=1");
			}
			else if (purpose == ICodeGenerator.ESegmentPurpose.StitchCutTraverse)
			{
				mCurrentBlock.AppendLine("Q0=0");
			}
			if (Xfm is not null)
			{
				pt *= Xfm;
			}
			// A multi-head traverse whose X change exceeds 500 is split into n = floor(|dx|/250)
			// steps at fractions i/n between CurrentPt and pt; dx 1200 gives n 4, the last step
			// ending at pt.
			if (purpose == ICodeGenerator.ESegmentPurpose.Traverse && mMultiHead && Math.Abs(pt.X - CurrentPt.X) > 500.000001) // Only split long traverses in a multi-head.
			{
				var n = (Int32)((Math.Abs(pt.X - CurrentPt.X) / 250.0));

				for (var i = 1; i <= n; i++)
				{
					var pt1 = ((Double)i / n).Along(CurrentPt, pt);
					// Inside a split traverse, G01 is written once M14 has been issued and the
					// head is still down.
					if (!m14Issued || !mHeadDown)
					{
						mCurrentBlock.AppendLine("G0 X" + ToStr(pt1.X) + " Y" + ToStr(pt1.Y));
					}
					else
					{
						mCurrentBlock.AppendLine("G01 X" + ToStr(pt1.X) + " Y" + ToStr(pt1.Y));
					}
				}
			}
			else
			{
				// G0 before the first M14 or for a traverse with the head up; everything else is
				// G01, including traverses while the head stays down after a head-down laser-off.
				if (!m14Issued || (purpose == ICodeGenerator.ESegmentPurpose.Traverse && !mHeadDown))
				{
					mCurrentBlock.AppendLine("G0 X" + ToStr(pt.X) + " Y" + ToStr(pt.Y));
				}
				else
				{
					mCurrentBlock.AppendLine("G01 X" + ToStr(pt.X) + " Y" + ToStr(pt.Y));
				}

				if (purpose == ICodeGenerator.ESegmentPurpose.Approach)
				{
					// CurrentPt is still the start here, so this adds the move's own length to the
					// linear lead-in that SetLeadIn reads at laser-off.
					mLinearLeadInLength += CurrentPt.DistTo(pt);
				}
			}

			// CurrentPt holds the transformed point, so later distances and splits use output
			// coordinates.
			CurrentPt = pt;
		}

		public override void MachineStop() => mCurrentBlock.AppendLine("M00");

		/// <summary>
		/// Opens a laser block with the standard condition, positive regulation and the laser
		/// suppressed, so CM gets kwm bit 2 and a later public TurnLaserOn writes M1014 instead.
		/// </summary>
		public override void MeasureSheetThickness() => TurnLaserOn(null, Lay.Config.LaserPage.StdCC, ICodeGenerator.EKerfCorrection.None, ICodeGenerator.ELaserOnFlags.DistRegulationPositive, true);

		public override void MoveAlong(Segment seg,
			ICodeGenerator.ESegmentPurpose purpose,
			ICodeGenerator.ESegmentFlags flags = ICodeGenerator.ESegmentFlags.None,
			Vector3? a = null)
		{
			void AddCurve(Segment segment)
			{
				// b = center point relative to starting point a.
				var b = segment.Center - segment.A;

				if (purpose == ICodeGenerator.ESegmentPurpose.StitchCut)
				{
					mCurrentBlock.AppendLine("Q0=1");
				}
				else if (purpose == ICodeGenerator.ESegmentPurpose.StitchCutTraverse)
				{
					mCurrentBlock.AppendLine("Q0=0");
				}

				mCurrentBlock.AppendLine($"G0{(segment.IsCCW ? 3 : 2)} X{ToStr(segment.B.X)} Y{ToStr(segment.B.Y)} I{ToStr(b.X)} J{ToStr(b.Y)}");
				if (purpose == ICodeGenerator.ESegmentPurpose.Approach)
				{
					mCurvedLeadInLength += segment.Length;
				}

				CurrentPt = segment.B;
			}

			if (seg.IsCurved)
			{
				// Arcs are transformed here; straight segments get Xfm inside LinearMoveTo.
				if (Xfm is not null)
				{
					seg = seg.Xformed(Xfm);
				}
				if (mMultiHead)
				{
					// If C-axis gets close, sometimes there is numerical jitter resulting in tiny segments & wrong tangents. Need to split at r = 0.
					foreach (var s in seg.GetMonotones())
					{
						// A seg may result in two monotone segments where two points are reversed, like: 
						// { { (366.036 40.594) (0.000 40.594) -1.000 } { (0.000 40.594) (366.036 40.594) 1.000 } }.
						// Such generates an invalid arc command -> skip on of them.
						if (CurrentPt.EQ(s.B, 0.001))
						{
							continue;
						}

						AddCurve(s);
					}
				}
				else
				{
					AddCurve(seg);
				}
			}
			else
			{
				LinearMoveTo(seg.B, purpose);
			}
		}

		protected override void StartRecording(Double angle)
		{
		}

		public override void Stop() => mCurrentBlock.AppendLine("M00");

		protected override Boolean SupportsSubprogram => false;

		public override void TurnLaserOff(ICodeGenerator.ELaserOffType type, Double headZOvertravel, Boolean suppressPingPong)
			=> TurnLaserOff(type, headZOvertravel, suppressPingPong, true);

		/// <summary>
		/// Does nothing when no laser block is open. EM, ZRH, Update_Param/G61 and Lead_In go into
		/// the held block before the cut lines are appended; M15 and optional G40 E1 follow the
		/// cut.
		/// </summary>
		private void TurnLaserOff(ICodeGenerator.ELaserOffType type, Double headZOvertravel, Boolean suppressPingPong, Boolean turnOffKerfCorrection)
		{
			if (mLaserBlock is null)
			{
				return;
			}

			// Determine if ping pong and/or freeze head controls are switched on after laser-off.
			var laserOffType = 1;
			// The last atom gives type 2 even when HeadDown was requested; HeadDown gives 3; any
			// other case gives 1.
			if (type == ICodeGenerator.ELaserOffType.MoveHeadToHome || CurrentAtomIndex == Seq.Length - 1)
			{
				laserOffType = 2;
			}
			else if (type == ICodeGenerator.ELaserOffType.HeadDown)
			{
				laserOffType = 3;
			}

			// Head control is frozen when the atom is final and its entity is cut free.
			SetEM(laserOffType, suppressPingPong, CurrentAtom.IsFinal && CurrentAtom.Entity.IsCutFree);
			SetZUp(headZOvertravel);

			// Aggressively update params now so the machine is ready to move when we return.
			if (miNeedUpdateParams)
			{
				mLaserBlock.AppendLine("Update_Param");
				mLaserBlock.AppendLine("G61");
				miNeedUpdateParams = false;
			}

			SetLeadIn();

			// Merges the cut block after the parameter lines and makes the merged block current
			// again.
			mLaserBlock.Append(mCurrentBlock);
			mCurrentBlock = mLaserBlock;
			mLaserBlock = null;

			mCurrentBlock.AppendLine("M15");
			if (turnOffKerfCorrection)
			{
				mCurrentBlock.AppendLine("G40 E1");
			};

			if (laserOffType != 3)
			{
				mHeadDown = false;
			}
		}

		public override void TurnLaserOn(
			LaserCondition? pierceCond,
			LaserCondition? cutCond,
			ICodeGenerator.EKerfCorrection kerfCorr,
			Vector3? a,
			ICodeGenerator.ELaserOnFlags flags = ICodeGenerator.ELaserOnFlags.Default,
			Sheaf.ELevel acceleration = Sheaf.ELevel.Normal)
		{
			// A suppressed laser block that is still open is switched on with M1014, without
			// opening a new block.
			if (mLaserBlock is not null && mLaserSuppressed)
			{
				mCurrentBlock.AppendLine("M1014"); // New stator control -> laser switched from "on" to "on suppressed".
				return;
			}

			TurnLaserOn(pierceCond, cutCond, kerfCorr, flags, false);
		}

		private void TurnLaserOn(
			LaserCondition? pierceCond,
			LaserCondition? cutCond,
			ICodeGenerator.EKerfCorrection kerfCorr,
			ICodeGenerator.ELaserOnFlags flags,
			Boolean suppressLaser)
		{
			// The held block receives PM and CM now and EM, ZRH and Lead_In at laser-off.
			mLaserBlock = mCurrentBlock;
			mCurrentBlock = new ProgramBlock(32);

			if (kerfCorr == ICodeGenerator.EKerfCorrection.ToLeft)
			{
				mCurrentBlock.AppendLine("G41 D1 R=P1300");
			}
			else if (kerfCorr == ICodeGenerator.EKerfCorrection.ToRight)
			{
				mCurrentBlock.AppendLine("G42 D1 R=P1300");
			}

			{
				// First mov after GOxx is used for retrace lead in, so remove it.
				if (mLaserBlock.IsLastLineG01())
				{
					// The throw cannot fire, because IsLastLineG01 is false on an empty block; the
					// moved line comes before M14 in the cut block.
					mCurrentBlock.AppendLine(mLaserBlock.RemoveLastLine() ?? throw new InvalidOperationException());
				}
			}

			mCurrentBlock.AppendLine("M14"); // Valve on
			m14Issued = true;

			// The dummy move is written for vaporize-at-pierce with a vaporize radius below 0.001,
			// or for a pierce-only command.
			if ((cutCond is not null && cutCond.LaserOp == 1 && Lay.Config.Vaporize == Sheaf.EVaporization.Pierce && Lay.Config.SettingsLaserCAM.VaporizePtRadius < 0.001)
				||
				(pierceCond is not null && cutCond is null))
			{
				// This is a vaporization only on/off command.
				// Dummy movement to start laser so setup times are
				// mostly independend of the state we left the laser in before.
				mCurrentBlock.AppendLine("G1 X0.001 I2 (Dummy movement)");
			}

			// Retrace lead-in applies only to PlineCut steps that carry the RetraceLeadIn flag.
			mRetraceLeadIn = CurrentAtom.Step is PlineCut && flags.HasFlag(ICodeGenerator.ELaserOnFlags.RetraceLeadIn);
			{
				// Resets the lead-in totals so each laser-on counts only its own approach moves.
				mLinearLeadInLength = mCurvedLeadInLength = 0;
				var pierceType = 0;
				if (pierceCond is not null)
				{
					// Pierce ops not listed map to 1, like Normal.
					pierceType = pierceCond.LaserOp switch
					{
						(Int32)EPierce.None		=> 0,
						(Int32)EPierce.Normal	=> 1,
						(Int32)EPierce.Gentle	=> 2,
						(Int32)EPierce.Peck		=> 3,
						(Int32)EPierce.Multi	=> 20,
						(Int32)EPierce.RampPower=> 22,
						(Int32)EPierce.RampDuty	=> 23,
						(Int32)EPierce.RampFocus=> 24,
						(Int32)EPierce.Mark		=> 30,
						_=> 1
					};
				}

				SetPM(pierceType);

				var cutType = 0;
				var contourSize = 0;
				if (cutCond is not null)
				{
					// Cut ops not listed keep 0.
					cutType = (ECut)cutCond.LaserOp switch
					{
						ECut.Cut => 1,
						ECut.Vaporize => 5,
						ECut.Mark or ECut.DotMark => 3,
						_ => cutType// Only parametrized cut types are in scope for CM parameter.
					};

					if ((ECut)cutCond.LaserOp == ECut.Cut)
					{
						// Only values 1 and 2 are copied; any other value leaves contourSize at 0.
						switch ((Int32)cutCond.Val[ContourSizeFieldIndex]) // 0-based!
						{
							case 1: contourSize = 1; break;
							case 2: contourSize = 2; break;
						}
					}
					mCurrentCutConditionId = cutCond.Id;
				}
				else
				{
					mCurrentCutConditionId = -1;
				}

				mDRBit = GetDRBit(flags);
				// The assignment inside the argument stores suppressLaser in mLaserSuppressed for
				// the public TurnLaserOn.
				SetCM(cutType, contourSize, GetDRBit(flags), CurrentAtom.Step is StitchCut, mLaserSuppressed = suppressLaser);

				mHeadDown = true;
			}
		}

		/// <summary>
		/// DistRegulationOff is tested first, so a flag set holding both gives 3.
		/// </summary>
		Int32 GetDRBit(ICodeGenerator.ELaserOnFlags flag)
		{
			if (flag.HasFlag(ICodeGenerator.ELaserOnFlags.DistRegulationOff))
			{
				return 3;
			}
			if (flag.HasFlag(ICodeGenerator.ELaserOnFlags.DistRegulationPositive))
			{
				return 2;
			}
			return 0;
		}

		/// <summary>
		/// A per-condition cutReducedApp entry wins over the configured ReducedApp.
		/// </summary>
		Single GetReducedApp(LaserPathCut p)
			=> p.CC.SHDict is not null && p.CC.SHDict.TryGetValue(SH.cutReducedApp, out var v) ? (Single)v : p.Config.SettingsLaserCAM.ReducedApp;

		/// <summary>
		/// With linear 4, curved 1.5 and a reduced-app factor of 0.5, this writes Lead_In with 2
		/// and a bracketed total of 5.5; retrace uses the configured lead-in length instead.
		/// </summary>
		void SetLeadIn()
		{
			var leadInLength = mLinearLeadInLength;

			if (CurrentAtom.Step is LaserPathCut lp)
			{
				if (mRetraceLeadIn)
				{
					leadInLength = lp.CC.SHDict is not null && lp.CC.SHDict.TryGetValue(SH.cutLeadIn, out var v) ? (Single)v : lp.Config.SettingsLaserCAM.PreCutLength;
				}
				else
				{
					var f = GetReducedApp(lp);
					if (f > 0)
					{
						leadInLength *= f;
					}
				}
			}

			mLaserBlock!.AppendLine($"Lead_In={leadInLength.ToS(2)}({(mLinearLeadInLength + mCurvedLeadInLength).ToS(2)})");
		}

		/// <summary>
		/// Bit 1 requests ping-pong unless suppressed or the off type is 3; bit 2 freezes head
		/// control. Type 1, unsuppressed and frozen gives EM=1.300.
		/// </summary>
		void SetEM(Int32 laserOffType, Boolean suppressPingPong, Boolean freezeHC)
		{
			var level3 = 0;

			if (laserOffType != 3)
			{
				// Ping-pong settings are only of relevance if head down operation is ended.
				if (!suppressPingPong)
				{
					level3 |= 1;
				}
			}

			if (freezeHC)
			{
				level3 |= 2;
			}

			var str = $"{laserOffType}.{level3}00";
			mLaserBlock!.AppendLine("EM=" + (mLEM = str));
			miNeedUpdateParams = true;
		}

		/// <summary>
		/// A Multi pierce writes PM=20.000.
		/// </summary>
		void SetPM(Int32 pierceType)
		{
			var str = pierceType + ".000";
			mLaserBlock!.AppendLine("PM=" + (mPM = str));
			miNeedUpdateParams = true;
		}

		/// <summary>
		/// A cut with contour 1, regulation off and reduced app &gt; 0 gives CM=113.100; retrace
		/// lead-in makes it 113.110, and a stitch cut adds 4 to the fly-control digit.
		/// </summary>
		void SetCM(Int32 cutType, Int32 contourSize, Int32 distRegulationBit, Boolean flyControlOn, Boolean suppressLaser)
		{
			var flyControlBit = CurrentAtom.Step is LaserPathCut lp && GetReducedApp(lp) > 0 ? 1 : 0;
			var kwm = 0;

			if (flyControlOn)
			{
				flyControlBit |= 4;
			}
			if (suppressLaser)
			{
				kwm |= 2;
			}
			if (mRetraceLeadIn)
			{
				flyControlBit |= 1;
				kwm |= 1;
			}

			var str = $"{cutType}{contourSize}{distRegulationBit}.{flyControlBit}{kwm}0";
			mLaserBlock!.AppendLine("CM=" + (mCM = str));
			miNeedUpdateParams = true;
		}

		/// <summary>
		/// The level is never below the default: default 5 and request 2 write ZRH for 5.
		/// </summary>
		void SetZUp(Double headZTravel)
		{
			if (headZTravel < mDefaultHeadRetractLevel)
			{
				headZTravel = mDefaultHeadRetractLevel;
			}

			mLaserBlock!.AppendLine("ZRH=" + ToStr(headZTravel));
			mCurHeadRetractLevel = headZTravel;
			miNeedUpdateParams = true;
		}
	}
}
