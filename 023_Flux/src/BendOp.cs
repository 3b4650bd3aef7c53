/*
 * Property accessors for one bend operation in a bending sequence, most of them backed by bits in
 * a shared flag set through Get and Set, or by lazily cached fields that use NaN, 0, null or Empty
 * to mean "not computed yet". Setters use the bool from Set so that only a real change goes on to
 * mark this op dirty through Dirty, IDirty and PFire, and often the neighbouring PrevStage and
 * NextStage as well, because steps and crash results depend on adjacent stages. RawState reads
 * many error and warning checks and folds them into one EBStatus bitmask; State then removes the
 * Suppressed bits. SeqNo and Setup reset or re-subscribe the caches and event watchers that the
 * other accessors read.
 */
using static Flux.MathNames;
using static System.Double;
using System;
using System.Collections.Immutable;
using System.Linq;
using Path = System.IO.Path;
using Rect = System.Windows.Rect;


namespace Flux{
	/// <summary>
	/// A sheaf-space potential bending operation.
	/// </summary>
	public sealed partial class BendOp: ISheafSite, IBSimStage{
		/// <summary>
		/// The weakest tool in the stack limits the load: the first die mount and its adapter
		/// mounts are joined and the smallest MaxLoad wins. For example, a die rated 100 on an
		/// adapter rated 80 gives 80. With no die mounts the result is 0.
		/// </summary>
		public float DieMaxLoad{get{
			var die=DieMounts;
			if(die.IsBlank())return 0;
			return Setup.GetAdapterMounts(die[0]).SConcat(die[0]).Min(a=>a.Tool.MaxLoad);
		}}

		/// <summary>
		/// Takes the baseplane outer point that is lowest in Y under the zero pose and compares its
		/// Z under the one pose with its Z under the zero pose. It reports true only for a drop of
		/// more than 5; for example, Z 20 moving to 14 gives 14 &lt; 15, so true.
		/// </summary>
		public bool DoesBaseplaneSwingDown{get{
			var baseplane=Owner.Model.Baseplane;
			var zMat=(Matrix3)ZeroPoseSheet[baseplane].XfmToMC;
			var oMat=(Matrix3)OnePoseSheet[baseplane].XfmToMC;
			var plPtPre=baseplane.OuterPoints.MinBy(a=>(a*zMat).Y); var tipPost=plPtPre*zMat; var plPtPost=plPtPre*oMat;
			return (plPtPost.Z < tipPost.Z-5);
		}}

		public BCRegrip EmbedRegrip{get;set;}

		public bool FlipLocked{get=>Get(EFlags.FlipLocked); set=>Set(EFlags.FlipLocked,value);}

		/// <summary>
		/// Cached until a SeqNo change clears _footprint, so it reflects the bends ahead of this op
		/// at that point.
		/// </summary>
		public Drawing2 Footprint{get=>_footprint??=new PoseSheet(Tech.Model,PoseSheet.ETech.Model) {XfmToMC=Tech.Model.FromHandleCS,Lies=OnePoseSheet.Lies}
				.GetFootprint(0);}

		/// <summary>
		/// A change to the gripper turn discards the cached gripper arguments. It also marks steps
		/// and crashes dirty here and on both neighbouring stages, since their transitions into or
		/// out of this op depend on it.
		/// </summary>
		public bool GripperSTurn{get=>Get(EFlags.GripperSTurn);set{if(Set(EFlags.GripperSTurn,value)){
					mGripperArgs=null; Dirty(EBDirty.Steps|EBDirty.Crashes);
					PrevStage?.Dirty(EBDirty.Steps|EBDirty.Crashes); NextStage?.Dirty(EBDirty.Steps|EBDirty.Crashes);
					Tech.Redraw();
		}}}

		#region hemming info--IsHem,AutoHemBaseline,HemMutePoint,HemRadiusFactor,HemContactMode
		/// <summary>
		/// A hem with a hem-punch flavor returns at least the punch minimum plus 2. For example, a
		/// stored value of 3 with a minimum of 5 returns 7. The setter writes Settings unchanged,
		/// so reading the property back can differ from what was set.
		/// </summary>
		public float HemMutePoint{get{
			var mute=Settings.HemMutePoint; bool zpartial=IsHem;
			if(zpartial){var punch=UsedPunch; if(punch is{SplFlavor:BTool.ESplFlavor.HemPunch or BTool.ESplFlavor.I0HemPunch}){
				if(mute<punch.MinHemMutePoint-0.0001)mute=punch.MinHemMutePoint+2;
			}}return mute;
		} set => Settings.HemMutePoint = value;}
		#endregion

		#region I axis--(Owner DieI), IAxis, BumpCorrection, BumpFactor, BendCalc AdapterHeight
		internal BendToolerHint Hint{get=>_btHint??=new BendToolerHint(this); set=>_btHint=value;}

		/// <summary>
		/// The value is cached in mIAxisPosition, with NaN meaning "recompute". A skipped op
		/// reports 0 without touching the cache; IsOnDVSlot2 resets the cache to NaN.
		/// </summary>
		public double IAxisPosition{get{double Get2(){var bMach=Owner.BMachine;
			if(bMach.HasHemTable||bMach.MaxIAxisType==0)return 0;
			if(IsHem)return ComputeIAxisForHem();
			if(IsZBend){var sZBdieDM=DieMounts.FirstOrDefault(a=>a.Tool.SplFlavor==BTool.ESplFlavor.ZBendDie);
				if(sZBdieDM!=null)return -sZBdieDM.MountPt.Y-UsedDie.YShift*(sZBdieDM.IsFlipped?-1:1);
			}
			// The die offset is the negated mount Y minus the die YShift, with the shift sign
			// reversed for flipped mounts; the punch YShift is then subtracted the same way. For
			// example, mount Y 10, die shift 2 unflipped and punch shift 1 flipped give -10-2+1 =
			// -11.
			double i=0; var sd=DieMounts.FirstOrDefault(); if(sd!=null)i=-sd.MountPt.Y-UsedDie.YShift*(sd.IsFlipped?-1:1);
			var sp=PunchMounts.FirstOrDefault(); if(sp!=null)i-=UsedPunch.YShift *(sp.IsFlipped?-1:1);
			return i;
		}var r=IsSkipped?0:mIAxisPosition; return IsNaN(r)?mIAxisPosition=Get2():r;} set => mIAxisPosition=value;}

		#endregion

		/// <summary>This op's index in the simulation stages collection.</summary>
		public int SimIndex=>Tech.GetSimIndex(this);

		/// <summary>This op's index in the stages collection.</summary>
		public int Index=>Tech.Stages.IndexOf(this);

		#region gripper turn--InsertBeforeBG, IsAssymetric, IsBumping, IsBumpingLocked, IsFlipped, IsFoldTooled, IsPostBent, IsPreBent, IsSkipped, IsZbendRotated, 
		/// <summary>
		/// Private setter: outside code goes through SetInsertBeforeBG, so the gauge retraction and
		/// path choice come along with the flag.
		/// </summary>
		public bool InsertBeforeBG{get=>Get(EFlags.InsertBeforeBG);private set{if(Set(EFlags.InsertBeforeBG,value)){
			Dirty(EBStatus.PunchCrash|EBStatus.DieCrash|EBStatus.BGCrash|EBStatus.BGDieCrash|EBStatus.BGCrashTransition,EBDirty.Steps);
		}}}

		/// <summary>
		/// Enabling the flag drops the cached die-lower crash and pulls the previous op's gauges
		/// back to 50 beyond this op's fore bound at pose 0. The owner's code is marked dirty
		/// whether the flag is enabled or disabled.
		/// </summary>
		public void SetInsertBeforeBG(bool value,bool bgSideThenFront){
			InsertBeforeBG=value;
			if(value){_crashOnDieLower=null;
				PrevOp.RetractGaugesTo(ForeBoundAt0.YMax+50);
				if(bgSideThenFront)BGSideThenFront=true; // takes dirty with it
			}
			Owner.CodeDirty=true;
		}

		public bool IsAssymetric{get=>Get(EFlags.Assymetric);set=>Set(EFlags.Assymetric,value);}

		/// <summary>
		/// When the flag changes, the tool hint and suggested tools are cleared, because bumping
		/// alters tool choice. Every flex then switches between BumpBend and AirBend, and a bump
		/// spine leads head first only when the op is not flipped.
		/// </summary>
		public bool IsBumping{get=>Get(EFlags.Bumping);set{if(!Set(EFlags.Bumping,value))return;
			Hint=null;mSuggestedDie=mSuggestedPunch="";foreach(var flex in Flexes){if(value){flex.Kind=E3Flex.EKind.BumpBend;
				((BumpBendSpine)flex.Spine).HeadFirst=!IsFlipped;
			}else flex.Kind=E3Flex.EKind.AirBend;}
			// A step count is only filled in while none is set: R2D of the end angle divided by
			// 12.6, rounded up and clamped to 3..99. For example, 90 gives 7.14, so 8; 20 gives 2,
			// which is raised to 3.
			if(value&&mBumpSteps==0)mBumpSteps=((int)Math.Ceiling(R2D(EndTurnAngle)/12.6)).Clamp(3,99);
			if(!Owner.Robotic)BGTransition=Sheaf.EBGTransition.DownButton;
			Dirty(EBStatus.IsBumping,EBDirty.IsBumping); Set(EFlags.GroundComputed,false); DoPositionGauges(null); Owner.Redraw();
		}}

		public bool IsBumpingLocked{get=>Get(EFlags.BumpLocked);set{Set(EFlags.BumpLocked,value);}}

		/// <summary>
		/// On a robotic owner, locking also pushes the current OpenStroke into the routing UI.
		/// </summary>
		public bool IsOpenStrokeLocked{get=>Get(EFlags.OpenStrokeLocked);set{
			Set(EFlags.OpenStrokeLocked,value); if(value&&Owner.Robotic)Routing.SetRamOpeningUI(OpenStroke); }}

		public bool IsSheetSupported{get=>Get(EFlags.SheetSupported);set=>Set(EFlags.SheetSupported,value);}

		/// <summary>
		/// XFullSpan is read before the flag flips. Min+Max is the shift that maps a span mirrored
		/// about X=0 back onto itself: 100..300 mirrors to -300..-100, and adding 400 gives
		/// 100..300 again. Hems get no shift.
		/// </summary>
		public bool IsFlipped{get=>Get(EFlags.FlipInsert);set{var xSpan=XFullSpan; if(!Set(EFlags.FlipInsert,value))return;
			var mPush=IsHem?0:xSpan.Min+xSpan.Max; if(!mPush.IsZero(0.001))mMappingPt.X+=mPush;
			// Every cached bound depends on orientation, so all of them are emptied and rebuilt on
			// demand.
			_boundAt1=_boundAt0=_bound=_foreBoundAt1=_foreBoundAt0=Bound3.Empty;
			foreach(var flex in Flexes){ if(flex.Spine is BumpBendSpine spine){ spine.HeadFirst=!spine.HeadFirst; Dirty(EBStatus.IsBumping,EBDirty.IsBumping); } }
			Dirty(EBStatus.IsFlippedChanged,EBDirty.IsFlippedChanged);
			if(PrevStage is BendOp ba){ba.mPartFlip=EHandlingFlip.Unknown; if(Owner.Robotic)ba.mRouting=null;} PrevStage?.Dirty(EBDirty.Steps|EBDirty.Crashes);
			if(NextStage is BendOp bb)bb.mPartFlip=EHandlingFlip.Unknown; if(Owner.Robotic)NextStage?.Dirty(EBDirty.Steps|EBDirty.Crashes);
			// The slim bound is mirrored by negating and swapping its ends, so 2..5 becomes
			// -5..-2.
			if(!_slimBound.IsEmpty)_slimBound=new(-_slimBound.Max,-_slimBound.Min); mPartFlip=EHandlingFlip.Unknown;
			mRouting=null; PFire(EProp.Height); if(!mPush.IsZero(0.001))PFire(EProp.MappingPt);
			NextStage?.IDirty(EBInput.PartFlip);
		}}

		public bool IsFoldTooled=>Flexes.Any(a=>a.IsFoldTooled);

		public bool IsPostBent=>Get(EFlags.Postbent);

		public bool IsPreBent=>Get(EFlags.Prebent);

		public bool IsSkipped{get=>Get(EFlags.Skip);set{if(!Set(EFlags.Skip,value))return;
			Dirty(EBStatus.IsSkippedChanged,EBDirty.IsSkippedChanged);PFire(EProp.IsSupported);}}

		/// <summary>
		/// Like IsFlipped, this resets the neighbours' handling flip, the slim bound and routing,
		/// but it does not shift the mapping point or clear the cached bounds.
		/// </summary>
		public bool IsZBendRotated{get=>Get(EFlags.RotateZBend);set{if(!Set(EFlags.RotateZBend,value))return;
			Dirty(EBStatus.IsFlippedChanged,EBDirty.IsFlippedChanged);
			if(PrevStage is BendOp ba)ba.mPartFlip=EHandlingFlip.Unknown; if(NextStage is BendOp bb)bb.mPartFlip=EHandlingFlip.Unknown;
			if(!_slimBound.IsEmpty)_slimBound=new(-_slimBound.Max,-_slimBound.Min); mPartFlip=EHandlingFlip.Unknown; mRouting=null; PFire(EProp.Height);}}
		#endregion

		#region state description - RawState,NoCrash,State,Suppressed,NoRetraction

		/// <summary>
		/// Skipped and Fractured return on their own, hiding every other flag.
		/// </summary>
		public EBStatus RawState{get{
			var stat=EBStatus.OK; if(IsSkipped)return EBStatus.Skipped; if(ErrFractured)return EBStatus.Fractured;

			// compute crash warnings
			if(!IsValid(EBStatus.OldCrash))CrashTestAtEveryLie(ECrashTest.BG); // side-effect: fills in .OldCrash state flag
			stat|=mStat&EBStatus.OldCrash;
			if(ErrFlangeTooNarrow)stat|=EBStatus.FlangeTooNarrow;
			if(WarnHoleNearFlex)stat|=EBStatus.HoleNearFlex;
			if(WarnNoHemmingBar)stat|=EBStatus.NoHemmingBar;
			if(ErrToolTooShort)stat|=EBStatus.ToolTooShort;
			if(ErrBGCrashTransition)stat|=EBStatus.BGCrashTransition;
			// Punch and die checks run only when the bend is not too long. Within each tool, a
			// missing tool hides process errors, and a process error hides span, overload and
			// excess checks.
			if(ErrBendTooLong)stat|=EBStatus.BendTooLong;
			else{
				// tooling warnings
				if(ErrNoPunches)stat|=EBStatus.PunchMissing;
				else{if(ErrPunchProcess)stat|=EBStatus.PunchProcess;
					else{
						if(ErrPunchSpan)stat|=EBStatus.PunchSpan;
						if(ErrPunchOverload)stat|=EBStatus.PunchOverload;
						if(WarnPunchExcess)stat|=EBStatus.PunchExcess;
						// A sensor on an edge takes precedence over sensors that are too close.
						if(WarnSensorEdge)stat|=EBStatus.SensorOnEdge;else if(WarnSensorClose)stat|=EBStatus.SensorsTooClose;
					}
				}
				if(ErrNoDies)stat|=EBStatus.DieMissing;
				else if(ErrDieProcess)stat|=EBStatus.DieProcess;
				else{
					if(ErrDieSpan)stat|=EBStatus.DieSpan;
					if(ErrDieOverload)stat|=EBStatus.DieOverload;
					if(WarnDieExcess)stat|=EBStatus.DieExcess;
				}
				if(ErrMCOverload)stat|=EBStatus.MCOverload;
			}

			// gauges
			if(NeedsGauges&&Setup!=null){var engaged=Gauges.Count(a=>a.IsEngaged);
				if(engaged==0)stat|=EBStatus.BGMissing;
				// A single engaged gauge is flagged only for spans over 250 on a machine with more
				// than one gauge, non-manual X and no half tandem.
				if(engaged==1&&SpanLength>250&&!Owner.BMachine.BGXManual&&Owner.BMachine.BGCount>1
					&&!Owner.IsHalfTandem)stat|=EBStatus.BGSingle;
			}
			if(WarnPunchOverhang)stat|=EBStatus.PunchOverhang;
			if(WarnDieOverhang)stat|=EBStatus.DieOverhang;
			if(ErrBGStroke)stat|=EBStatus.BGStroke;
			if(ErrSelfCrash)stat|=EBStatus.SelfCrash;else if(ErrOverbendCrash)stat|=EBStatus.OverbendCrash;
			// The worst gauge decides: poorness 2, or an unstable gauge, is very poor and poorness
			// 1 is poor.
			var poor=mGauges.MaxOrDefault(a=>a.Poorness); if(poor==2||ErrUnstableBG)stat|=EBStatus.BGVeryPoor; else if(poor==1)stat|=EBStatus.BGPoor;
			if(WarnTippingBack)stat|=EBStatus.TippingBack;

			// ACB - angle component
			if(Owner.BMachine.HasAnyACB){
				if(ACBMode==EACBMode.Off)stat|=EBStatus.NoACB;
				else{if(WarnACBFlange);
					// Flange and off-range bits are carried from mStat only in Identify mode.
					if(ACBMode==EACBMode.Identify)stat|=mStat&(EBStatus.ACBFlange|EBStatus.ACBOffRange);
					stat|=mStat&EBStatus.ACBHole;
					if(ErrACBReference)stat|=EBStatus.ACBReference;
				}
			}
			// ACB - distance component
			if(ACBSystem==EACBSystem.Laser){
				if(ACBMode==EACBMode.Off)stat|=EBStatus.NoACB;
				else{
					if(WarnACBOneLaserUsed)stat|=EBStatus.ACBOneLaserUsed;
					if(ErrACBTraceLength)stat|=EBStatus.ACBLengthVeryLow;
					else if(WarnACBTraceLength){stat|=EBStatus.ACBLengthLow;}
					if(ErrACBReference)stat|=EBStatus.ACBReference;
				}
			}

			if(Owner.BMachine.HasBendAids){
				if(BAMissing)stat|=EBStatus.BAMissing;
				if(BAPoor)stat|=EBStatus.BAPoor;
			}
			if(ErrToolNotClamped)stat|=EBStatus.ToolNotClamped;
			if(WarnAdapterGap)stat|=EBStatus.AdapterGap;


			// compute crash errors
			RunCrashTests(EBStatus.NewCrash,EBCStatus.OK); stat|=mStat&EBStatus.NewCrash;

			return stat;
		}}

		/// <summary>
		/// True when there are no gauges, or when none has a nonzero pullback.
		/// </summary>
		public bool NoRetraction=>mGauges?.None(a=>a.Pullback.LengthSquared>0)??true;

		/// <summary>Identifies which of several prebend cycles this is, if any.</summary>
		public char PrebendSuffix{get{
			// A 1-based count of earlier prebend ops, wrapped into 1..8 and cached until SeqNo
			// resets it. Adding 64 maps 1 to 'A', so a count of 10 wraps to 2 and gives 'B'.
			if(_prebendIndex==0){_prebendIndex=Tech.Ops.Before(this).Count(a=>a.IsPrebend)+1;
			while(_prebendIndex>8)_prebendIndex-=8;}
			return (char)(64+Math.Max(_prebendIndex,0));
		}}

		/// <summary>If not null, applies to an op, if null, applies to the tech.</summary>
		public ImmutableArray<float> RegripStnPos{get=>mRegripStnPos!=null? mRegripStnPos.ToIArray()
				: Tech.Cell?.RegripStnHome??ImmutableArray<float>.Empty;
		// A default or empty array stores null, which makes the getter fall back to the cell's
		// home position. When the next stage is a regrip, the op that regrip belongs to is dirtied
		// as well.
		set{
			mRegripStnPos=value.IsDefaultOrEmpty? null: value.ToArray();
			Dirty(EBDirty.Steps|EBDirty.Crashes);
			PrevStage?.Dirty(EBDirty.Steps|EBDirty.Crashes);
			NextStage?.Dirty(EBDirty.Steps|EBDirty.Crashes);
			if(NextStage is BCRegrip br)br.Op.Dirty(EBDirty.Steps|EBDirty.Crashes);
			Tech.CodeDirty=true;}}

		/// <summary>Regrip station anticipated after exiting this op.</summary>
		public ImmutableArray<float> RegripStnNextPos{get=>NextStage is BendOp nextBend? nextBend.RegripStnPos:
				NextStage is BCRegrip regrip? (regrip.NeedsStation? RegripStnPos: regrip.Op.RegripStnPos): RegripStnPos;}

		public EBStatus State=>RawState & ~Suppressed;

		public EBStatus Suppressed{get=>mSuppress; set=>mSuppress=value;}
		#endregion

		#region prebend - PrebendFraction, SkipPreSafe, Skip Presafe

		public bool SkipPreSafe{get=>Get(EFlags.SkipPreSafe);set=>Set(EFlags.SkipPreSafe,value);}
		#endregion

		#region table location - SSTablePos, SelfCrashGrid, TappedPt

		/// <summary>
		/// Setting an equal point does nothing; a real change only invalidates the table-related
		/// crash checks.
		/// </summary>
		public Point3 SSTablePos{get=>mSSTablePos;set{if(mSSTablePos.EQ(value))return;
				mSSTablePos=value; Dirty(EBStatus.SSCrash|EBStatus.SSBGCrash,EBDirty.Steps);}}

		#endregion

		#region misc props - MappingPt, IAxisPosition, CutLength, UseFlange1, IsOnDVSlot2, UseOppCOL

		public bool IsTagged{get=>Get(EFlags.Tagged);set=>Set(EFlags.Tagged,value);}

		/// <summary>
		/// Selection is pushed down to each flex.
		/// </summary>
		public bool IsSelected{get=>Get(EFlags.Selected);set{Set(EFlags.Selected,value);
			_flexes.ForEach(a=>{a.IsSelected=value;});}}

		public bool IsOnDVSlot2{get=>Get(EFlags.DVSlot2); set {if(!Set(EFlags.DVSlot2,value))return;
			mIAxisPosition=NaN;_dieMounts=null;
			Dirty(EBStatus.DieCrash|EBStatus.DieSpan|EBStatus.BGPunchCrash|EBStatus.BGDieCrash|EBStatus.BGDieWingCrash,EBDirty.UsedMounts);
			foreach(var bend in Owner.Ops)bend.Dirty(EBStatus.PunchDieCrash);
			if(Owner.Robotic)Owner.Stages.ForEach(a=>a.Dirty(EBDirty.Steps));
		}}

		/// <summary>
		/// Computed once, with 0 meaning "not computed". A double-V die picks whichever V is closer
		/// to the suggested width, and ties go to 2. For example, widths 12 and 16 with 15 desired
		/// give 2. Setting 0 forces a recompute without dirtying anything.
		/// </summary>
		public int VNumber{get{if(mVNumber==0) {mVNumber=1;
						if(DieMounts.FirstOrDefault()?.Tool is BDie die){if(die.IsDoubleVDie){
							var desired=Owner.BendCalc.SuggestDieWidth(Owner.Thickness,Radius,IntAngle);
							BDie d1=die, d2=die.Twin??die; if(d1.VWidth>d2.VWidth)BA.Swap(ref d1,ref d2);
							mVNumber=Math.Abs(desired-d1.VWidth)<Math.Abs(desired-d2.VWidth)?1:2;
				}}}return mVNumber;
			}set{if(mVNumber==value)return;mVNumber=value;if(value!=0)Dirty(EBStatus.DieCrash|EBStatus.DieSpan|EBStatus.BGPunchCrash|EBStatus.BGDieCrash|EBStatus.BGDieWingCrash,EBDirty.UsedMounts);}}
		#endregion

		#region misc actions - FinishToolerOffset(was CorrectIf...), ReacquirePunchStation(Station), Identify

		/// <summary>Position op in machine</summary>
		public Point3 MappingPt{get=>mMappingPt;set{if(mMappingPt.EQ(value))return;
			// Form bends keep X at 0. Cached bounds that are present are translated by the change
			// rather than rebuilt.
			if(IsFormBend)value=value.WithX(0); var mchange=value-mMappingPt;
			if(!_bound.IsEmpty)_bound+=mchange;
			if(!_boundAt0.IsEmpty)_boundAt0+=mchange;
			if(!_boundAt1.IsEmpty)_boundAt1+=mchange;
			if(!_foreBoundAt0.IsEmpty)_foreBoundAt0+=mchange;
			if(!_foreBoundAt1.IsEmpty)_foreBoundAt1+=mchange;
			mACB?.ResetPrepareAndExtract();
			mMappingPt=value;
			// Clearing StationGroups makes the setup redo station assignment.
			if(mSetup!=null)mSetup.StationGroups=null; // kludge to get setup to restart station assignment
			Dirty(EBStatus.MappingPtChanged,EBDirty.MappingPtChanged);
			// Each gauge clamps its stroke before pullback is checked, so the check sees the
			// clamped position.
			if(mGauges!=null){mGauges.ForEach(a=>{a.ClampStroke();});mGauges.ForEach(a=>{a.CheckPullback();});}
			if(!IsFirstOp)PrevOp.Dirty(EBDirty.Steps);if(!IsLastOp)NextOp.Dirty(EBDirty.Steps);
			IDirty(EBInput.MappingPt);
			(PrevStage as BCRegrip)?.IDirty(EBInput.MappingPt);(NextStage as BCRegrip)?.IDirty(EBInput.MappingPt);
			if(NextStage is BCDeposit)Tech.Cell.Deposits.ForEach(a=>{a.IDirty(EBInput.MappingPt);});
			PFire(EProp.MappingPt);}}
		#endregion

		/// <summary>The machine gauging path will be Z-then-X, else X-then-Z.</summary>
		public bool BGSideThenFront{get=>Settings.BGMovePath==Sheaf.EBGMovePath.ZthenX;set{if(value==BGSideThenFront)return;
			Settings.BGMovePath=value?Sheaf.EBGMovePath.ZthenX:Sheaf.EBGMovePath.XthenZ; Dirty(EBStatus.OldCrash,EBDirty.Steps);}}

		#region station number--(Setup)--NStation,NumStation

		/// <summary>
		/// Returns the station group holding the first punch mount. When several groups match, the
		/// first die mount narrows the choice, and no match yields 0.
		/// </summary>
		public int NStation{get{var punch=PunchMounts; if(punch.Length==0)return 0;
			var groups=mSetup.StationGroups.Where(a=>a.Contains(punch[0])).ToList();
			if(groups.Count>1 && DieMounts.Length>0)groups=mSetup.StationGroups.Where(a=>a.Contains(DieMounts[0])).ToList();
			return groups.Count != 0 ? mSetup.StationGroups.IndexOf(groups[0]) : 0;
		  }set => DoAssignSetup(null,value,true);}
		#endregion

		#region pre-bend internal
		/// <summary>
		/// Write-only: each flex gets a single phase split. The cached bend and pinch targets are
		/// set to NaN so they are recomputed with the new split.
		/// </summary>
		public double PrebendFraction{ set{
			Flexes.ForEach(a=>{a.PhaseSplits=new[]{value};});
			_bendTarget=_pinchTarget=NaN;
			Dirty(EBStatus.PrebendChanged, EBDirty.PrebendChanged);
			PFire(EProp.PrebendFraction);
		}}
		#endregion

		#region crashes - E3Env.Tables(die - physically loaded on machine), UserLookTable (function looking ahead), Footprint()

		/// <summary>
		/// Same weakest-link rule as DieMaxLoad, applied to the punch stack.
		/// </summary>
		public float PunchMaxLoad{get{
			var punch=PunchMounts;
			if(punch.IsBlank())return 0;
			return Setup.GetAdapterMounts(punch[0]).SConcat(punch[0]).Min(a=>a.Tool.MaxLoad);
		}}

		/// <summary>
		/// The signature is the sorted SequenceSign of the first value+1 ops. If the same set of
		/// bends comes before this op, only the icon is refreshed; otherwise the footprint, bounds,
		/// crash grid and gripper caches are reset.
		/// </summary>
		public int SeqNo{get=>mSeqNo;set{mSeqNo=value; _prebendIndex=0;
			var sign=string.Join(",",Tech.Ops.Take(value+1).Select(a=>a.SequenceSign).Sorted());
			// A change in op count forces a mismatch by setting the stored signature to "?".
			if(Owner.Ops.Count!=_cBendsInTech)_doneThusFar="?";
			if(sign==_doneThusFar){Dirty(EBDirty.RightIcon); return;}// same bends logically ahead as before
			_doneThusFar=sign; _cBendsInTech=Owner.Ops.Count; _selfCrashGrid=null; _footprint=null; _slimBound=DRange.Empty; mBoxHeight=NaN;
			mGripperArgs=null; Set(EFlags.GroundComputed,false);
			Dirty(EBStatus.SeqNoChanged, EBDirty.SeqNoChanged|(BGAdjusted?0:EBDirty.BGAdjusted));
		}}
		#endregion


		#region simex stuff - Setup,Ram

		/// <summary>
		/// Watchers are removed from the old setup before the swap and added to the new one, so
		/// mount changes only reach the current setup's handlers. An ACB is kept only for the laser
		/// system.
		/// </summary>
		public BendSetup Setup{get=>mSetup;set{if(mSetup==value)return;
			if(mSetup!=null){mSetup.Mounts.ForEach(a=>{a.PUnwatch(MountPropChanged);});
							 mSetup.Mounts.Changed-=OnSetupMountsChanged; mSetup.PUnwatch(SetupPropChanged);mSetup.StationGroups=null;}
			mSetup=value;
			if(mSetup!=null){mSetup.Mounts.Changed+=OnSetupMountsChanged; mSetup.Mounts.ForEach(a=>{a.PWatch(MountPropChanged);});
							 mSetup.PWatch(SetupPropChanged);mSetup.StationGroups=null;}
			if(mACB!=null&&mACB.System!=EACBSystem.Laser)mACB=null;
			Dirty(EBStatus.PunchCrash|EBStatus.PunchSpan|EBStatus.PunchDieCrash|EBStatus.SensorOnEdge|EBStatus.SensorsTooClose|EBStatus.PunchOverhang|EBStatus.DieCrash
				|EBStatus.DieSpan|EBStatus.FlangeTooNarrow|EBStatus.DieOverhang|EBStatus.RamCrash|EBStatus.BedCrash|EBStatus.ToolTooShort|EBStatus.BendGuardCrash
				|EBStatus.FloorCrash|EBStatus.FrameCrash|EBStatus.BGPunchCrash|EBStatus.BGDieCrash|EBStatus.BGDieWingCrash|EBStatus.ACBFlange|EBStatus.BGACBCrash
				|EBStatus.ACBCrash|EBStatus.ClampCrash|EBStatus.ToolNotClamped|EBStatus.AdapterGap,EBDirty.SetupChanged);PFire(EProp.Setup);}
		}

		public BendTech Tech => Owner;

		/// <summary>
		/// Compares only the Z-bend, large-radius and bumping flags; tools themselves are not
		/// compared here.
		/// </summary>
		public bool TrySharingTools(BendOp other){if(IsZBend!=other.IsZBend)return false;
			if(IsLargeR!=other.IsLargeR)return false;return IsBumping==other.IsBumping;}
		#endregion
	}
}
