namespace Flux.API {
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.IO;
	using System.Linq;

	///<summary>Represents a bend operation that you can add to the bend technology</summary>
	public class BendOp: BSimStage, INotifyPropertyChanged {
		/// <summary>
		/// Subscription is reference-counted: the first handler added starts watching the wrapped
		/// op and the last one removed stops it, so the add and remove counts must stay balanced.
		/// The lock guards only the delegate field; the counter is changed outside it.
		/// </summary>
		public event PropertyChangedEventHandler/*?*/ PropertyChanged {
			add {
				lock (_locker)
					mPropChanged += value;
				if (mcListeners++ == 0) Q.PWatch(OnOpPropChanged); }
			// Mirrors the add accessor: removing a handler drops the count, and reaching zero
			// unhooks OnOpPropChanged from the wrapped op.
			remove {
				lock (_locker)
					mPropChanged -= value;
				if (--mcListeners == 0) Q.PUnwatch(OnOpPropChanged); }
		}

		/// <summary>
		/// BumpIndex is -1 for an op outside a bump group, 0 for the first bump and BumpSteps for
		/// the last. Repeat is how many times this step is run.
		/// </summary>
		internal BendOp(Flux.BendOp op, BendTech/*?*/ a, int bumpIndex = -1, int repeat = 1): base(op) {
			var bumpOffset = 0.0;
			(Q, BumpIndex, Repeat) = (op, bumpIndex, repeat); //bumpIndex = -1 if Q is not part of a BG, 1st bump if 0, last bump if bumpStep
			// At least two gauge entries are always built, even when the op has fewer gauges;
			// extra slots reuse gauges through the modulo below, so a single gauge fills both
			// slots.
			mBGData = new BGDatum[Math.Max(op.Gauges.Length, 2)]; //we must ensure that we use all of our gauges
			// Each bump shifts the gauges back by an equal share of the flat width. Example:
			// FlatWidth 300 with 3 steps and bumpIndex 2 gives an offset of 200.
			if(bumpIndex != -1) bumpOffset = bumpIndex * op.FlatWidth / op.BumpSteps;
			for(var i = 0; i < mBGData.Length; ++i) {
				// The modulo divides by the gauge count, so an op with no gauges cannot reach this
				// loop safely.
				mBGData[i] = new BGDatum(op, i % op.Gauges.Length, -bumpOffset);
				// The first-fold pose starts the gauge (repeat-1) increments further back.
				// Example: FlatWidth 300, 3 steps, repeat 2 moves it -100 in Y.
				if(bumpIndex != -1) mBGData[i].Position1Sim = new Point3(mBGData[i].Position.Q + new Flux.Vector3(0, (repeat-1) * -op.FlatWidth / op.BumpSteps, 0)); //and also ensure that we generate a 1st fold pose
			}
		}
		/// <summary>
		/// With no tech, bumpIndex stays -1 and repeat stays 1, so the op is handled as a plain
		/// single bend.
		/// </summary>
		internal BendOp(Flux.BendOp op): this(op, null) { } //defaults will "do the right thing"

		/// <summary>
		/// SeqNo is zero-based; reports show the step counting from 1.
		/// </summary>
		[RepAttribute(EGTag.No, AutoInclude = true)] public int No { get { return Q.SeqNo + 1; } }
		///<summary>What is the center radius that we will generate code as?</summary>
		[RepAttribute(EGTag.ActualRadius)] public double ActualRadius { get { return Q.ActualRadius; } }
		///<summary>How far the front will move into the box</summary>
		[RepAttribute(EGTag.BendPoint)] public double BendPoint { get { var r = 0.0; return Q.GetBendTarget(1, Q.OnePoseSheet, out r, true); } }
		///<summary>Can the bend operation be processed?</summary>
		public bool CanProcess { get { return Q.CanProcess; } }
		///<summary>Is the bend a continuation of the previous bend op?</summary>
		public bool Continuation { get; set; }
		///<summary>Can we modify the prebend?</summary>
		public bool CanModifyPrebend { get { return !IsHem && !Q.IsZBend && Q != Q.Owner.LastOp; } }
		///<summary>The point (in web) where that hem angle transition takes place</summary>
		public float HemMutePoint { get { return Q.HemMutePoint; } set { Q.HemMutePoint = value; } }
		public bool LBAEnabled { get { return Q.BAPos[0].Enabled; } set { Q.BAPos[0].Enabled = value; } }
		public double LBALiftPos { get { return Q.BAPos[0].Z; } }
		public bool RBAEnabled { get { return Q.BAPos[1].Enabled; } set { Q.BAPos[1].Enabled = value; } }
		public double RBALiftPos { get { return Q.BAPos[1].Z; } }
		///<summary>How far the op centerline will move into the box</summary>
		[RepAttribute(EGTag.PinchPoint)] public double PinchPoint { get { var r = 0.0; return Q.GetBendTarget(0, Q.ZeroPoseSheet, out r, true); } }
		///<summary>The prebend angle. Between 180° and 0°</summary>
		public double PrebendAngle {
			// With one phase there is no prebend, so 0 is returned. Otherwise the prebend angle is
			// 180° less the part of the spine angle reached in the first phase.
			get {
				var f = Q.Flexes[0];
				return f.PhaseCount <= 1 ? 0 : (Math.PI - f.Spine.Angle*f.PhaseSplits[0]).R2D(); 
			} 
			set {
				// The setter takes degrees, as the getter returns them, and works in radians from
				// here on.
				value = value.D2R(); ///Principle of Least Surprise: parameter will be in the same units as the property
				var f = Q.Flexes[0];
				// Requests within 1e-3 rad of the current prebend change nothing and cause no
				// re-processing.
				if(PrebendAngle.D2R().EQ(value, 1e-3)) return;
				var prebendLimit = Math.PI;
				var bendLimit = Math.PI - f.Spine.Angle;
				// This maps the angle onto 0..1 between flat (180°) and the full bend. Example: a
				// 90° bend with a 135° request gives (135-180)/(90-180) = 0.5.
				var prebendFraction = (value - prebendLimit) / (bendLimit - prebendLimit);
				// Fractions outside 0.05..0.95 are dropped without any change. The negated test
				// also drops a NaN fraction.
				if(!(prebendFraction > .05 && prebendFraction < .95)) return; ///Somewhat arbitrary but typically interferes with pack operation (too close to the actual bend)
				// Every op that shares one of this op's flexes gets the same fraction, so grouped
				// bends keep one prebend.
				var co = new HashSet<Flux.BendOp>();
				foreach(var a in Q.Flexes) co.AddRange(from op in Q.Owner.Ops where op.Flexes.Contains(a) select op);
				co.ForEach(op => op.PrebendFraction = prebendFraction);
				// A prebend changes setup, depth and force for the whole sequence, so every op in
				// the tech is marked dirty (as a prebend change) and not only this one.
				Q.Owner.Ops.ForEach(op => op.Dirty(Flux.EBStatus.PrebendChanged, Flux.EBDirty.PrebendChanged));
				Owner.CodeDirty = true;
			}
		}
		public EHandlingFlip PartFlip { get { return (Flux.API.EHandlingFlip)Q.PartFlip; } }
		public bool Prebending {
			get { return Q.Flexes[0].PhaseCount > 1; }
			set {
				// Setting the value the op already has skips the add or remove and the re-tooling.
				if(value == Prebending) return;
				var tech = Q.Owner;
				if(value) tech.AddPreBend(Q);
				else tech.RemovePreBend(Q);
				// Tooling is redone with the sequence locked, so adding or removing the prebend
				// does not reorder the bends.
				tech.IsSequenceLocked = true;
				tech.Owner.DoBendTooling(Flux.EDoFlags.DepthEnableOnly);
			}
		}
		///<summary>Perform bumping on this bend?</summary>
		public bool IsBumping { get { return Q.IsBumping; }
			// Writing the current value changes nothing. Any real change locks bumping and the
			// sequence before the bump check is redone.
			set { if(Q.IsBumping == value) return;
				Q.IsBumping = value;
				Q.IsBumpingLocked = true;
				Q.Tech.IsSequenceLocked = true;
				Q.Tech.Owner.DoBendTooling(Flux.EDoFlags.BumpCheckOnly);
				Q.Tech.CodeDirty = true;
			}
		}
		///<summary>Actual number of steps, coming from gapping pass</summary>
		public int ActualBumpSteps { get { return Q.BumpSteps; } }
		///<summary>Safety IDs of the bend lines</summary>
		public int[] BendLineUIDs { get { return Q.Flexes.Select(a => a.BendlineUID).ToArray(); } }
		///<summary>Is this part of a group?</summary>
		public bool IsGroupBend { get { return Q.Flexes.Length > 1 && !Q.IsDoubleSheet; } }
		/// <summary>
		/// Returns -1 when this op's setup is not in the tech's setup list.
		/// </summary>
		public int SetupNo { get { return Tech.Q.Setups.IndexOf(Q.Setup); } }
		///<summary>The bend tech for this bend op</summary>
		public BendTech Owner { get { return new BendTech(Q.Owner); } }
		///<summary>The loaded position of the part on the sim table, before prebending</summary>
		public Point3 SSTablePos { get {return new Point3(Q.SSTablePos); } }
		///<summary>K-factor ow the plates in this op</summary>
		public double KFactor { get {return Q.KFactor;} set {Q.Flexes.ForEach(a => a.KFactor = value);} }
		///<summary>The inclusive angle of the finished part around this op. Output in degrees.</summary>
		[RepAttribute(EGTag.IntAngle, AutoInclude = true)] public double IntAngle { get { return 180 - ExtAngle; } }
		///<summary>The exclusive angle of the finished part around this op. Output in degrees.</summary>
		[RepAttribute(EGTag.ExtAngle)] public double ExtAngle { get { var a = Q.EndTurnAngle; if(BumpIndex == 0 || BumpIndex == Q.BumpSteps) a /= Q.BumpSteps * 2; else if(BumpIndex != -1) a /= Q.BumpSteps; return a.R2D().Round(3); } }
		///<summary>Bend length measured all the way across the machine</summary>
		[RepAttribute(EGTag.BendLength, AutoInclude = true)] public double BendLength { get { if(Owner.Q.IsHalfTandem) { var t = BendMachine.Get(Owner.Machine.Extra["TandemID"]); var span = new DRange(0, Owner.Machine.TableLength); var overlap = XSpans.Sum(a => a.Q.OverlapDist(span.Q)); return overlap.IsZero() ? Q.DeformingLength : overlap; } return Q.DeformingLength; } }
		/// <summary>
		/// Channels are reported only for the two ACB methods. Every other method, and a null
		/// channel list, gives the shared empty array.
		/// </summary>
		public int[] ACBChannels { get { return Method != "ACBIdentify" && Method != "ACBCorrected" || Q.ACB.Channels == null ? BA.NoInts : Q.ACB.Channels; } }
		///<summary>The input angle before the V-Blade contact. Outputs in degrees</summary>
		public double StartIntAngle { get {return (Math.PI - Q.StartTurnAngle).R2D(); } }
		/// <summary>
		/// On a half tandem only the share of the bend on this machine is kept. Example: 500 of
		/// 1000 deforming length halves the force.
		/// </summary>
		public double Length => BendLength;
		public double BendingForce { get { return Owner.Q.IsHalfTandem ? Q.BendingForce * (BendLength / Q.DeformingLength) /*get just the partial force*/: Q.BendingForce; } }
		///<summary>How many bumps there are</summary>
		public int BumpSteps { get { return Repeat; } }
		///<summary>Amount this BG will move each repeat</summary>
		[RepAttribute(EGTag.BGYIncrement)] public double BGYIncrement { get { return BumpIndex <= 0 || BumpIndex == Q.BumpSteps || Repeat == 1 ? 0 /*zero BGYIncrement for all steps but bump (and NOT on last pass)*/ : -Q.FlatWidth / Q.BumpSteps; } }
		/// <summary>
		/// Used only for hems, and 0 for anything else. It starts from the open height less twice
		/// the radius plus thickness, then takes off the tool heights.
		/// </summary>
		internal double SyrerelBendDepth { get {
			if (!Q.IsHem) return 0;
			var prime = Q.Owner.BMachine.OpenHeight - 2 * (Q.Radius + Q.Owner.Thickness);
			var isDel = false;
			if(Q.UsedDie is { } die) {
				// Spring-hem dies add their V-depth back here, so the punch offset below must not
				// be added a second time.
				isDel = die.IsSpringHemDie; //pre-detect this and avoid double-subtraction
				if(die.SplFlavor == Flux.BTool.ESplFlavor.Spring) prime -= die.SplParams[1];
				else prime -= die.Height; 
				if(isDel) prime += die.VDepth + die.SplParams[2];
			}
			if(Q.UsedPunch is { } punch) {
				prime -= punch.Height;
				if(punch.SplFlavor == Flux.BTool.ESplFlavor.Parallel || punch.SplFlavor == Flux.BTool.ESplFlavor.PermCollapse) {
					if(!isDel) prime += punch.SplParams[2];  //1st.op=0,but not a Del-Head 
				}
			}
			return prime;
		} }
		///<summary>Amount of deduction to use in this operation, output in millimeters</summary>
		[Rep(EGTag.Deduction, AutoInclude = true)] public double Deduction { get { return MungDeduction(Q.Deduction); } }
		///<summary>Amount of deduction to use in this operation for beldavex, output in millimeters</summary>
		public double DeductionBeldavex { get {
			var d = Q.DeductionBeldavex;
			// NaN means no separate value is set, so the ordinary deduction is used instead.
			return double.IsNaN(d) ? Deduction : MungDeduction(d); } }
		/// <summary>
		/// Shared by both deduction properties, so the same steel default, Z-bend doubling and bump
		/// halving apply to each.
		/// </summary>
		double MungDeduction(double d) {
			var tech = Q.Owner;
			// When the gap strategy is UseSteel, the first flex's deduction replaces the value
			// passed in.
			var isGBD = (tech.Owner.Info.IsSrc3D ? tech.Settings.BendGAP3D : tech.Settings.BendGAP2D) == Sheaf.EGAPStrategy.UseSteel;  
			if(isGBD) d = Q.Flexes[0].Deduction; //special case: if we are applying custom steel default for all, make sure we apply it even if not specified
			if(Q.IsZBend) d *= 2; //z-bends have their own schtick
			// The first and last bumps each carry half the deduction, since they share the bend
			// with the edge passes.
			if(BumpIndex == 0 || BumpIndex == Q.BumpSteps) d /= 2; //bumps share with edge bends
			return d; }
		///<summary>Returns current BG data</summary>
		[Rep(EGTag.BGData)] public BGDatum[]/*?*/ BGData { get {
			// This is built lazily in the same way as in the constructor, with at least two
			// entries and the same bump offsets, so both paths give matching data.
			if(mBGData == null) { //___while previously it allowed for 0, now we'll ensure that we always create at least 2 gauges
				var bumpOffset = 0.0;
				mBGData = new BGDatum[Math.Max(Q.Gauges.Length, 2)];
				if(BumpIndex != -1) bumpOffset = BumpIndex * Q.FlatWidth / Q.BumpSteps;
				for(var i = 0; i < mBGData.Length; ++i) {
					mBGData[i] = new BGDatum(Q, i % Q.Gauges.Length, -bumpOffset);
					if(BumpIndex != -1) mBGData[i].Position1Sim = new Point3(mBGData[i].Position.Q + new Flux.Vector3(0, (Repeat-1) * -Q.FlatWidth / Q.BumpSteps, 0));
				}
			}
			return mBGData; } }
		///<summary>Returns current Bend Aid Data</summary>
		[RepAttribute(EGTag.BAData)] public BADatum[]/*?*/ BAData { get {
			// Slot 0 is the left bend aid and 1 the right. A machine with neither gets an empty
			// array, not null.
			if(mBAData==null) {
				var m = Q.Owner.BMachine;
				var ll = new List<BADatum>(2); if(m.HasBendAidLeft) ll.Add(new BADatum(this, 0)); if(m.HasBendAidRight) ll.Add(new BADatum(this, 1));
				mBAData = ll.ToArray(); }
			return mBAData; } }
		///<summary>Can this bend be rotated ("flipped")</summary>
		public bool CanFlip { get { return Q.CanFlip && !Q.Owner.Robotic; } }
		///<summary>Can the flex be removed from a group?</summary>
		public bool CanUngroup { get { return Q.Flexes.Length > 1 && !Q.IsDoubleSheet; } }
		///<summary>Safe-flip the bend operation in place</summary>
		public bool IsFlipped { get { return Q.IsFlipped; } set {
			// When flipping is not allowed, or the value is unchanged, the call does nothing and
			// gives no error.
			if(!Q.CanFlip || Q.IsFlipped == value) return;
			Q.IsFlipped = value;
			// If auto-placing the gauges fails after the flip, the gauges are rested so the later
			// indicators are built in valid poses.
			if(!new BGPlacer(Q.Owner, false).AutoPlace(Q, -1)) //we can't do simple again because hre we actually don't want to touch our own gauges -- so instead do the .RestGauges() thing
				Q.RestGauges(); //resting the gauges will assure that everything is in place so downstream indicators will be constructed in the correct poses
		} }
		///<summary>Flip direction</summary>
		public bool IsMountain { get { return Q.Flexes[0].IsMountain; } }
		///<summary>How many bumps there are</summary>
		public int BumpStepCount { get { return Q.BumpSteps; } set {
			if(value == Q.BumpSteps) return;
			// Values outside 3..99 are clamped, so the stored count can differ from what was
			// asked. The equality check above compares the unclamped value.
			Q.BumpSteps = value.Clamp(3, 99);
			Q.Tech.CodeDirty = true; } }
		///<summary>Amount this bend op is translated by</summary>
		public Point3 MappingPt { get { return new Point3(XPosition, Q.MappingPt.Y, Q.MappingPt.Z); } }
		///<summary>Determines what type of operation this is -- useful when dealing with ACB and LCB, non-ACB devices can return "ACB-Machine" as well, so check IsACBEnabled on top of this</summary>
		public string Method { get { var k = Q.Kind; var r = k.ToString();
			// Only disk and laser ACB systems are split into identify, corrected or learned names,
			// with an LCB prefix when the laser is in use. Learning with a reference error falls
			// back to the plain kind name.
			if(Q.ACBSystem != Flux.EACBSystem.None) {
				if(Q.ACBSystem == Flux.EACBSystem.Disk || Q.ACBSystem == Flux.EACBSystem.Laser) {
					var laser = Q.UsingACBLaser;
					switch(Q.ACBMode) {
						case EACBMode.Identify: return laser ? "LCBIdentify" : "ACBIdentify";
						case EACBMode.Corrected: return laser ? "LCBCorrected" : "ACBCorrected";
						case EACBMode.Learned: if(!Q.ErrACBReference) return laser ? "LCBLearned" : "ACBLearned"; break; } } }
			return r; } }
		///<summary>Returns the ACB system installed with this machine</summary>
		public EACBSystem ACBSystem { get { return (Flux.API.EACBSystem)Q.ACBSystem; } }
		///<summary>Miscellaneous data field</summary>
		public Dictionary<string, object> MiscData { get { if(Q.MiscData == null) Q.MiscData = new Dictionary<string, object>(); return Q.MiscData; } }
		///<summary>Formatted description of method for the reports module. Takes the form of Method e.g., "ACB-Identify"</summary>
		[RepAttribute(EGTag.RepMethod, AutoInclude = true)] string RepMethod { get {
			var m = Method;
			return m == "ACBIdentify" ? "ACB-Identify" : m == "ACBCorrected" ? "ACB-Corrected" : m == "ACBLearned" ? "ACB-Learned" : Q.Kind.XL(); } }
		///<summary>Formatted description of system for the reports module</summary>
		[RepAttribute(EGTag.ACBSystem)] string RACBSystem { get { var t = ACBSystem; return t == EACBSystem.Disk ? (UsingWireless ? 755.XL() : 754.XL()) : t == EACBSystem.Laser ? 756.XL() : 3028.XL(); } }
		///<summary>An array of bend mounts belonging to this setup</summary>
		///<remarks>@languages Bend Mounts> *</remarks>
		public BendMount[] Mounts { get {
			// Spans are moved into setup coordinates so they can be tested for overlap against the
			// mount spans.
			var xSpans = Q.XSpans.Select(a => a.Translated(Q.MappingPt.X)).ToArray();
			var r = new List<BendMount>();
			foreach(var m in Setup.Mounts)
				if(xSpans.Any(a => a.Overlaps(m.Q.XSpan))) r.Add(m);
			return r.ToArray(); } }
		///<summary>Reference bend for the ACB</summary>
		[RepAttribute(EGTag.ACBRefBend)] public int ACBRefBend { get { return mACBRefBend; } set { mACBRefBend = value; } }
		///<summary>Springback reported by the ACB, 0 if none</summary>
		public double ACBSpringback { get { return Q.ACB?.SpringbackD ?? 0; } }
		///<summary>Picture of the bend operation for the reports module</summary>
		[RepAttribute(EGTag.Picture)] IPictureSource Picture { get { return mOpPicture ?? (mOpPicture = new BendOpPicture(this)); } }
		///<summary>Inclusive angle with a sign giving the flip direction</summary>
		[RepAttribute(EGTag.SignedAngle)] public string SignedAngle { get { return $"{(IsMountain ? '-' : '+')}{IntAngle}"; } }
		///<summary>Error, warning or OK state of the bend operation</summary>
		[RepAttribute(EGTag.BendOpState)] public string BendOpState { get {
			if(Q.ErrorCount > 0) return ES.Error.XL();
			if(Q.WarningCount > 0) return ES.Warning.XL();
			return 4293.XL(); } }
		///<summary>How the BG changes between steps</summary>
		[RepAttribute(EGTag.BGStepChange)] public string BGStepChange { get { return Q.Settings.BGTransition.XL(); } }
		///<summary>Short name of the die under this bend</summary>
		public string ShortDieName { get {
			var xSpans = Q.XSpans.Select(a => a.Translated(Q.MappingPt.X)).ToList();
			foreach(var m in Q.Setup.Mounts)
				if(!m.IsUpper && xSpans.Any(a => a.Overlaps(m.XSpan)) && m.Tool.Kind == Flux.BTool.EKind.Die) return m.Tool.ShortName;
			return ""; } }
		///<summary>Short name of the punch over this bend, followed by its stacked tools from the bottom up</summary>
		public string ShortPunchName { get {
			Flux.BTool/*?*/ punch = null;
			var stacked = new List<Flux.BendMount>();
			var xSpans = Q.XSpans.Select(a => a.Translated(Q.MappingPt.X)).ToList();
			foreach(var m in Q.Setup.Mounts)
				if(m.IsUpper && xSpans.Any(a => a.Overlaps(m.XSpan))) {
					// If several punches overlap, the last one found is the one named.
					if(m.Tool.Kind == Flux.BTool.EKind.Punch) punch = m.Tool;
					if(m.Tool.Kind is Flux.BTool.EKind.PunchHolder or Flux.BTool.EKind.DieHolder) stacked.Add(m);
				}
			if(punch == null) return "";
			var name = punch.ShortName;
			// Adapters are appended from the lowest mount Z upward.
			stacked.OrderBy(a => a.MountPt.Z).ForEach(a => name = name + "+" + a.Tool.ShortName);
			return name; } }
		///<summary>The setup this bend op is made in</summary>
		public BendSetup/*?*/ Setup { get {
			if(mSetup == null) {
				// A null setup is not cached, so a later read builds the wrapper once a setup
				// exists.
				if(Q.Setup is null) return null;
				mSetup = new BendSetup(Q.Setup); }
			return mSetup; }
			set {
				// The cache is cleared so the next read wraps the newly assigned setup. Assigning
				// null throws here.
				mSetup = null;
				Q.Setup = value.Q;
				Q.Owner.CodeDirty = true; } }
		public int SeqNo { get { return mSeqNo; } set { mSeqNo = value; } }
		public float SpringHemDZ { get { return Q.SpringHemDZ; } }
		///<summary>Full x-span of the bend in machine coordinates</summary>
		public DRange XSpan { get { return new DRange(Q.XFullSpan.Translated(Q.MappingPt.X + Q.Owner.BMachine.NCXCenter)); } }
		///<summary>X-spans of the bend in machine coordinates</summary>
		public DRange[] XSpans { get { return Q.XSpans.Select(a => new DRange(a.Translated(Q.MappingPt.X + Q.Owner.BMachine.NCXCenter))).ToArray(); } }
		///<summary>Position of the bend center along the machine</summary>
		[RepAttribute(EGTag.XPosition)] public double XPosition {
			// NCXCenter is added so the position is in machine NC coordinates, not part
			// coordinates.
			get { var center = Q.Owner.BMachine.NCXCenter; return Q.MappingPt.X + (Q.XFullSpan.Min + Q.XFullSpan.Max) / 2 + center; }
			// This is the inverse of the getter: Y and Z stay as they are and only the mapping X
			// is solved.
			set { var pt = Q.MappingPt; Q.MappingPt = Flux.Geo.P3(value - (Q.XFullSpan.Min + Q.XFullSpan.Max) / 2 - Q.Owner.BMachine.NCXCenter, pt.Y, pt.Z); } }
		///<summary>Position of the left end of the bend along the machine</summary>
		[RepAttribute(EGTag.LPosition)] public double LPosition { get { return Q.MappingPt.X + Q.XSpans[0].Min + Q.Owner.BMachine.NCXCenter; } }
		[RepAttribute(EGTag.YDepthInMachine)] public double YDepthInMachine { get { return Q.ZeroPoseSheet.Bound.YMax; } }
		public Bound3 FlatBound { get { return new Bound3(Q.ZeroPoseSheet.Bound); } }
		public E3Flex[] Flexes { get { return Q.Flexes.Select(f => new E3Flex(f)).ToArray(); } }
		public BendOpSettings Settings { get { return new BendOpSettings(Q.Settings); } }
		///<summary>int[] array containing the gauge numbers to use for the hold-downs [0``N-1]. Read-only. Max of 1 gauge per Hold Down</summary>
		public int[] DieMounts { get {
			var r = new List<int>(); foreach(var a in Q.DieMounts) foreach(var m in Setup.MountMap[a]) r.Add(Setup.Mounts.IndexOf(m));
			return r.ToArray(); } }
		public BDie/*?*/ Die { get {
			var f = Q.DieMounts.FirstOrDefault();
			return f == null ? null : new BDie((Flux.BDie) f.Tool); } }
		///<summary>Which axis does the robot move on in this bend</summary>
		internal ERobotTrack RobotTrack { get {
			// The robot wrist is compared between the open and closed poses. A movement under 0.01
			// counts as none, and one that is purely vertical counts as straight.
			var delta = Q.GetRobotPoseAtLie(1, null, false).WristPt - Q.GetRobotPoseAtLie(0, null, false).WristPt;
			if(delta.Length < .01) return ERobotTrack.None;
			else if(delta.X.IsZero(.01) && delta.Y.IsZero(.01)) return delta.Z > 0 ? ERobotTrack.StraightUp : ERobotTrack.StraightDown;
			return delta.Z > 0 ? ERobotTrack.SwingUp : ERobotTrack.SwingDown;
		} }
		///<summary>Outputs a STEP file corresponding to the mounts of the tooling. Leave this function empty in implementations that don't use SAT</summary>
		public string DieMountsSAT { get { return GetMountsSAT(false); } }
		///<summary>Outputs a STEP file corresponding to the supposed to be flat part as far as this bend-op is concerned</summary>
		public string FlatModelSAT { get {return GetModelSAT(Q.Owner, GetPoseAndXfm(false).Item1);}}
		///<summary>Coordinate system for the supposed to be flat part</summary>
		public Flux.CoordSystem FlatModelCS { get {return Flux.CoordSystem.World * GetPoseAndXfm(false).Item2;}}
		///<summary>Outputs a STEP file corresponding to the supposed to be flat part as far as this bend-op is concerned</summary>
		public string FoldedModelSAT { get { return GetModelSAT(Q.Owner, GetPoseAndXfm(true).Item1); } }
		///<summary>Coordinate system for the folded part</summary>
		public Flux.CoordSystem FoldedModelCS { get {return Flux.CoordSystem.World * GetPoseAndXfm(true).Item2;}}
		/// <summary>
		/// Picks the pose parameter t. For bumping, the first, middle and last bumps cover 0..h,
		/// h..1-h and 1-h..1, where h = 1/(2·steps). Example: 3 steps gives h = 1/6.
		/// </summary>
		private Tuple<PoseSheet, Flux.Matrix3> GetPoseAndXfm(bool folded, bool forBeldavex = false) {
			var t = folded ? 1 : 0.0; 
			if(IsBumping) { var lo = 0.0; var hi = 0.0; var h = 1.0 / (2 * ActualBumpSteps);
				switch(BumpIndex) { case 0: lo = 0; hi = h; break; case 1: lo = h; hi = 1 - h; break; default: lo = 1 - h; hi = 1; break; }
				t = folded ? hi : lo; }
			// For the fully folded pose with overbending on, t goes past 1 by the springback
			// fraction. Example: 0.05 springback on a 1.5 turn gives t of about 1.033.
			if(t.EQ(1) && Q.Tech.OverbendBNC) t = 1 + Q.Springback / Q.EndTurnAngle;
			var pose = Q.GetPoseSheet(t);
			var xfm = pose.XfmToMC;
			var bendTarget = 0.0; Q.GetBendTarget(t, pose, out bendTarget, false);
			// Only the flat Beldavex pose on a spring-hem die uses the spring-down phase.
			var phase = EBPhase.Bending; if(forBeldavex && t.EQ(0)) /// Beldavex programming . the 2-hit Del-Head
				if(Q.UsedDie?.IsSpringHemDie??false) phase = EBPhase.SpringDown; /// springdown so program sees a 'bend'
			xfm *= Flux.Matrix3.Translation(Q.GetSimPartShift((Flux.EBPhase)phase, t, bendTarget));
			//SPECIAL CASE: bumping must translate, then rotate at the last moment
			if(IsBumping && !t.EQ(0) && !t.EQ(1)) {
				if(folded) {
					var rad = Q.DieHeight + Q.Flexes[0].Radius + Q.Owner.Thickness;
					// A quarter of one step's turn is used here. Example: a 1.6 rad turn over 4
					// steps gives 0.1 rad.
					var fAng = Q.EndTurnAngle / (4 * ActualBumpSteps);
					xfm *= Flux.Matrix3.Rotation(Flux.Geo.P3(0, 0, rad), Flux.Geo.P3(100, 0, rad), fAng);
				}
				else {
					// Example: FlatWidth 300 over 3 steps moves the sheet -50 in Y.
					var offsetY = -Q.FlatWidth / (2 * ActualBumpSteps);
					xfm *= Flux.Matrix3.Translation(0, offsetY, 0);
				}
			}
			return Tuple.Create(pose, xfm); }
		
		///<summary>Outputs a Binary file corresponding to the part format as far as this bend-op is concerned</summary>
		public byte[] FlatModelSTL { get { return
			GetModelSTL(GetPoseAndXfm(false).Item1, $"Flux.STL.Bend{SeqNo}.A", SimplifyGraphics);}}
		///<summary>Coordinate system for Beldavex programming</summary>
		public Flux.CoordSystem BeldavexFlatModelCS { get { var r = Flux.CoordSystem.World * GetPoseAndXfm(false, true).Item2; r.Org += new Flux.Vector3(-(Q.MappingPt.X + Q.XFullSpan.Mid), 0, -DieHeight); return r;} }
		//BEND COORDS not DIE COORDS: model is looked at looking towards the back of the machine
		
		///<summary>Outputs a Binary file corresponding to the part format as far as this bend-op is concerned</summary>
		public byte[] FoldedModelSTL { get { return
			GetModelSTL(GetPoseAndXfm(true).Item1, $"Flux.STL.Bend{SeqNo}.A", SimplifyGraphics);}}
		///<summary>Coordinate system for Beldavex programming</summary>
		public Flux.CoordSystem BeldavexFoldedModelCS { get { var r = Flux.CoordSystem.World * GetPoseAndXfm(true, true).Item2; r.Org += new Flux.Vector3(-(Q.MappingPt.X + Q.XFullSpan.Mid), 0, -DieHeight); return r; } } 
		//BEND COORDS not DIE COORDS: model is looked at looking towards the back of the machine
		///<summary>Returns the x-axis coordinates of the force sensors. Indexed from 0</summary>
		internal double[] BeldavexSensorXPos { get { return Q.AllMounts.SelectMany(a => a.SensorXPos.Select(b => b + a.MountPt.X + Q.Owner.BMachine.NCXCenter)).Sorted().ToArray(); } }
		public bool UsingWireless { get { return Q.ACBSystem == Flux.EACBSystem.Disk && Q.AllMounts.SelectMany(a => a.Pieces).Any(b => b.WZGArt==26); } }
		bool SimplifyGraphics => Owner.Q.Settings.Outputs.BendNCPictureNoHoles;
		///<summary>Returns an array of <see cref="BendOp.Mounts"/> indices containing the upper tools in order of increasing x location. This valuse becomes invalid if punch gapping occurs after being taken</summary>
		public int[] PunchMounts { get {
			var r = new List<int>(); foreach(var a in Q.PunchMounts) foreach(var m in Setup.MountMap[a]) r.Add(Setup.Mounts.IndexOf(m));
			return r.ToArray(); } }
		internal Flux.CoordSystem GetEntityXfm(int index, double lie) { var p = lie.IsZero() ? Q.ZeroPoseSheet : Q.OnePoseSheet; return Flux.CoordSystem.World * p.Entries[index].XfmToMC; }
		internal double GetEntityLie(int index, double lie) { var p = lie.IsZero() ? Q.ZeroPoseSheet : Q.OnePoseSheet; return p.Entries[index].FlexLie; }
		///<summary>Outputs a STEP file corresponding to the mounts of the tooling. Leave this function empty in implementations that don't use SAT</summary>
		public string PunchMountsSAT { get { return GetMountsSAT(true); } }
		///<summary>Outputs an OBJ file corresponding to the mounts of the tooling</summary>
		internal string DieMountsOBJ { get { return GetMountsOBJ(false); } }
		///<summary>Outputs an OBJ file corresponding to the mounts of the tooling</summary>
		internal string PunchMountsOBJ { get { return GetMountsOBJ(true); } }
		///<summary>Outputs an OBJ file corresponding to the supposed to be flat part as far as this bend-op is concerned</summary>
		internal string FlatModelOBJ { get { return GetModelOBJ(Q.Owner, GetPoseAndXfm(false).Item1); } }
		///<summary>Outputs an OBJ file corresponding to the folded part as far as this bend-op is concerned</summary>
		internal string FoldedModelOBJ { get { return GetModelOBJ(Q.Owner, GetPoseAndXfm(true).Item1); } }

		#region /// INTERFACE METHODS 
		///<summary>Automatically place the BG to the parameters of the bend operation. Return value indicates success</summary>
		public bool AutoPlaceBG(int option=0) {
			var p = new BGPlacer(Q.Owner, false);
			if(!p.AutoPlace(Q, option)) return false;
			Q.Owner.CodeDirty = true;
			return true;
		}
		///<summary>Automatically place the BG datum to the parameters of the bend operation. Return value indicates success</summary>
		public bool AutoPlaceOneBG(int gauge, int surface) {
			var p = new BGPlacer(Q.Owner, false);
			return p.AutoPlaceOne(Q, gauge, surface);
		}
		///<summary>Returns all plausible surfaces that a datum gauge can go</summary>
		public int[] GetPossibleBGSurfaces(int nbg) {
			var p = new BGPlacer(Q.Owner, false);
			return p.GetBGSurfaces(Q, nbg);
		}
		///<summary>Generate an image of the bend setup</summary>
		///<param name="lie">0 for zero-pose, non-zero is closed pose</param>
		///<param name="mask">Flags specifying what to show in the view</param>
		///<param name="xRot">X angle rotation in degrees</param>
		///<param name="zRot">Z angle rotation in degrees</param>
		public Figure GetImage(int cx, int cy, double lie, Color32 bgrd, int xRot, int zRot, BendTech.EView mask) {
			var tech = Tech.Q;
			// The Thumbnailing flag is set only for the lifetime of this block.
			using(new PropMemo(tech, "Thumbnailing", true)) {
				SFrame frame;
				var n = Tech.Q.Stages.IndexOf(Q);
				if(lie.IsZero()) frame = new SFrame(Q, Flux.EBPhase.PartInsert, 0);
				else frame = new SFrame(Q, Flux.EBPhase.Bending, lie);
				tech.Frame = frame;
				//update mask-relevant visibilities
				var s = Tech.Q.Settings.View;
				// The view flags are changed for the render and set back to true afterwards, not
				// to the values they had before.
				s.ShowBCellComponents = (mask & BendTech.EView.CellComponents) != 0;
				s.ShowBPallets = (mask & BendTech.EView.Pallets) != 0;
				var v = Tech.Q.APIVModel;
				var w = v.GetChildVM(0); //don't actually need it
				var z = new BendViewSettings(new SheafHolder()){ ShowBACBLaser = EShading.Solid, ShowBendAid = EShading.Solid };
				BendTech.ApplyView(z, mask);
				var b = v.SetVisibility(z);
				var q = new Flux.Scene(v, b) { BgrdColor = bgrd.Q, Viewpoint = new Flux.Viewpoint(xRot, zRot), Antialias = false };
				var output = Flux.Lux.RenderToFigure(q, Flux.Geo.P2N(cx, cy), true);
				// The tech's own visibility is restored before returning, so the thumbnail
				// settings do not stay in the interactive view.
				v.SetVisibility(tech.Settings.View);
				s.ShowBCellComponents = s.ShowBPallets = true;
				return new Figure(output); } }

		///<summary>Returns false if the ops are not sequential or do not take part in a Z-Bend</summary>
		public bool MakesZBendWith(BendOp other) { return Q.MakesZBendWith(other.Q, Q.Owner.MaxZBendGap, 0.6108, false); }
		#endregion
		#region /// PRIVATE IMPLEMENTATIONS
		static readonly object _locker = new object();
		private PropertyChangedEventHandler/*?*/ mPropChanged;
		private int mcListeners;
		private BGDatum[]/*?*/ mBGData;
		private BADatum[]/*?*/ mBAData;
		private int mACBRefBend;
		private BendOpPicture/*?*/ mOpPicture;
		private BendSetup/*?*/ mSetup;
		private int mSeqNo;
		internal int BumpIndex;
		internal int Repeat;
		internal readonly Flux.BendOp Q;
		internal enum ERobotTrack { StraightUp, StraightDown, SwingUp, SwingDown, None }
		private string GetMountsSAT(bool iUpper) {
			using(var sw = new StringWriter())
				{ new SATWriter(GetMountsSurfaces(iUpper)).Write(sw); return sw.ToString(); } }
		private string GetMountsOBJ(bool iUpper){
			var surfs = GetMountsSurfaces(iUpper);
			var m = new Flux.Model3();
			surfs.ForEach(s => m.Add(s));
			return m.ExportOBJ(); }
		private List<Surface> GetMountsSurfaces(bool iUpper) {
			var surfs = new List<Surface>();
			foreach(var m in Q.Setup.Mounts)
				if(m.IsUpper == iUpper) {
					// Tools that have flipped pieces are exported per segment, so each piece keeps
					// its own orientation.
					if(m.Pieces.Any(a => a.IsFlipped)) {
						var mounts = m.GetSegmentMounts(true);
						mounts.ForEach(a => a.ExportSurfaces(surfs));
					} else
						m.ExportSurfaces(surfs);
				}
			return surfs; }
		public static byte[] GetModelSTL(PoseSheet pose, string name, bool simplifyGraphics) {
			var points = new List<Flux.Point3>();
			foreach(var pose2 in pose.Entries) {
				var xfm = pose2.Xfm;
				IReadOnlyList<Flux.Point3>/*?*/ tris;
				switch(pose2.Ent) { 
				case Flux.E3Flex f: tris = f.GetSTLFaces(pose2.FlexLie); break;
				case Flux.E3Plane {IsShimPlane:false} p: tris = p.GetSTLFaces(simplifyGraphics); break;
				default: tris = null; break; } 
				if(tris != null) points.AddRange(from a in tris select a * xfm); }
			//with explosion-prone STL file generation we have run into huge file sizes in the meantime, so combat this with welding
			var sh = new STLHealer(points);
			return sh.Output(name);
		}
		private static string GetModelSAT(Flux.BendTech tech, PoseSheet pose) {
			var (surfaces, models) = GetModelSurfacesAndModels(tech, pose);
			SATWriter sw = new SATWriter(surfaces);
			foreach(var m in models) sw.Add(m.Q);
			using(var sout = new StringWriter()) { sw.Write(sout); return sout.ToString(); } }
		
		private static string GetModelOBJ(Flux.BendTech tech, PoseSheet pose) {
			var (surfaces, models) = GetModelSurfacesAndModels(tech, pose);
			var m = new Flux.Model3();
			surfaces.ForEach(s => m.Add(s));
			models.ForEach(a => m.Entities.Add(new Flux.E3Mesh(a.Q)));
			return m.ExportOBJ(); }
		private static Tuple<List<Surface>, List<Mesh3>> GetModelSurfacesAndModels(Flux.BendTech tech, PoseSheet pose) {
			var surfaces = new List<Surface>();
			var models = new List<Mesh3>();
			foreach(var pose2 in pose.Entries) {
				switch(pose2.Ent) {
					case Flux.E3Plane e: e.ExportSurfaces(surfaces, pose[e].Xfm, tech); break;
					case Flux.E3Flex f: {
							var xfm = pose[f.Leeward].Xfm; var pureSpine = pose2.FlexLie.IsZero();
							// A flex with a single trim posed to a lie can produce a zero-length
							// mesh, so straight line shapes are exported as pure spine surfaces
							// instead.
							if(!pureSpine && f.Trims.Count() == 1) { //if we have 1 trim and are posed to a lie, then it's 'zero-length' and will possibly blow up GeoF mesh op
								if(pose2.FlexLie.EQ(1) || f.Spine is Flux.AirBendSpine) { var t = f.Trims.First().ShapeDesc.Id; if(t == ShapeId.LineCircle || t == ShapeId.LineLine) pureSpine = true; } }
							if(pureSpine) f.ExportSurfaces(surfaces, xfm, pose2.FlexLie);
							else {
								var m = f.GetMesh(pose2.FlexLie).Clone();
								m.Xform(xfm);
								models.Add(Mesh3.Wrap(m));
							}
							break;
						}
				}
			}
			return Tuple.Create(surfaces, models); }
		#endregion
		private void OnOpPropChanged(object/*?*/ sender, EProp prop) {
			// Nothing is raised when no handler is attached.
			if(mPropChanged == null) return;
			mPropChanged(this, new PropertyChangedEventArgs(prop.ToString())); }

		#region GH
		public void Ungroup() {
			if(!CanUngroup) return;
			var tech = Q.Owner; var setup = Q.Setup;
			var u = tech.Ungroup(Q);
			// The tooling is redone and the simulation op moved only when the ungroup actually
			// produced ops. Each new op keeps the original setup.
			if(u.Count>0) {
				u.ForEach(a => a.Setup = setup);
				tech.Owner.DoBendTooling(Flux.EDoFlags.DepthClamping);
				tech.SimOp = u[0];
			}
		}
		#endregion
		internal static BendOp/*?*/ Wrap(Flux.BendOp/*?*/ q) { return q == null ? null : new BendOp(q); }
		public override string ToString() {
			return Q.ToString();
		}
		/// <summary>
		/// Equality and the hash go by the wrapped op, so two wrappers of one op compare equal.
		/// </summary>
		public override int GetHashCode() {
			return Q.GetHashCode();
		}
		public override bool Equals(object obj) {
			var other = obj as BendOp;
			return other != null && other.Q.Equals(Q); ;
		}
		internal ACBSettings/*?*/ ACB { get { return ACBSettings.Wrap(Q.ACB); } set { Q.ACB = value?.Q; } }
		public BendAidPos[] BAPos { get { return Q.BAPos.Select(BendAidPos.Wrap).ToArray(); } }
		public float BendSpeed { get { return Q.BendSpeed; } set { Q.BendSpeed = value; } }
		public bool BGSideThenFront { get { return Q.BGSideThenFront; } }
		public EBGTransition BGTransition { get { return (Flux.API.EBGTransition)Q.BGTransition; } set { Q.BGTransition = (Flux.Sheaf.EBGTransition)value; } }
		[RepAttribute(EGTag.BoxHeight)] public double BoxHeight { get { return Q.BoxHeight; } set { Q.BoxHeight = value; } }
		[RepAttribute(EGTag.Comments)] public string Comments { get { return Q.Comments; } set { Q.Comments = value; } }
		public bool CustomDeduction { get { return Q.CustomDeduction; } }
		[RepAttribute(EGTag.DieHeight)] public double DieHeight { get { return Q.DieHeight; } }
		public string DieHolderHint { get { return Q.DieHolderHint; } set { Q.DieHolderHint = value; } }
		public bool DINDeduction { get { return Q.DINDeduction; } }
		public double EndTurnAngle { get { return Q.EndTurnAngle; } }
		public int ErrorCount { get { return Q.ErrorCount; } }
		[RepAttribute(EGTag.FlatWidth)] public double FlatWidth { get { return Q.FlatWidth; } }
		[RepAttribute(EGTag.IAxisPosition)] public double IAxisPosition { get { return Q.IAxisPosition; } set { Q.IAxisPosition = value; } }
		public bool InsertBeforeBG { get { return Q.InsertBeforeBG; } }
		public bool IsAirBend { get { return Q.IsAirBend; } }
		public bool IsCoining { get { return Q.IsCoining; } }
		public bool IsDoubleSheet { get { return Q.IsDoubleSheet; } }
		public bool IsFlatBend { get { return Q.IsFlatBend; } }
		public bool IsFlatPreBend { get { return Q.IsFlatPreBend; } }
		public bool IsFormBend { get { return Q.IsFormBend; } }
		public bool IsHem { get { return Q.IsHem; } }
		public bool IsHemPrebend { get { return Q.IsHemPrebend; } }
		public bool IsLargeR { get { return Q.IsLargeR; } }
		public bool IsLeafHem { get { return Q.IsLeafHem; } }
		public bool IsPrebend { get { return Q.IsPrebend; } }
		public bool IsSelected { get { return Q.IsSelected; } set { Q.IsSelected = value; } }
		public bool IsSkipped { get { return Q.IsSkipped; } set { Q.IsSkipped = value; } }
		public bool IsZBend { get { return Q.IsZBend; } }
		public bool IsZBendAirBend { get { return Q.IsZBendAirBend; } }
		public bool IsZBendCoining { get { return Q.IsZBendCoining; } }
		public bool IsZBendRotated { get { return Q.IsZBendRotated; } }
		public bool IsZBendTagged { get { return Q.IsZBendTagged; } }
		public EBendKind Kind { get { return (Flux.API.EBendKind)Q.Kind; } }
		public double MutePosition { get { return Q.MutePosition; } set { Q.MutePosition = value; } }
		public int NStation { get { return Q.NStation; } set { Q.NStation = value; } }
		public float OpenStroke { get { return Q.OpenStroke; } set { Q.OpenStroke = value; } }
		public float OpenStrokeTr { get { return Q.OpenStrokeTr; } set { Q.OpenStrokeTr = value; } }
		public bool PartMovesDuringForming { get { return Q.PartMovesDuringForming; } }
		[RepAttribute(EGTag.PunchHeight)] public double PunchHeight { get { return Q.PunchHeight; } }
		public string PunchHolderHint { get { return Q.PunchHolderHint; } set { Q.PunchHolderHint = value; } }
		[RepAttribute(EGTag.Radius)] public double Radius { get { return Q.Radius; } }
		internal BRouting/*?*/ Routing { get { return BRouting.Wrap(Q.Routing); } set { Q.Routing = value?.Q; } }
		public string SequenceSign { get { return Q.SequenceSign; } }
		[RepAttribute(EGTag.Springback)] public float Springback { get { return Q.Springback; } }
		public double StartTurnAngle { get { return Q.StartTurnAngle; } }
		public string SuggestedDie { get { return Q.SuggestedDie; } set { Q.SuggestedDie = value; } }
		public string SuggestedPunch { get { return Q.SuggestedPunch; } set { Q.SuggestedPunch = value; } }
		public int UID { get { return Q.UID; } }
		public BDie/*?*/ UsedDie { get { return BDie.Wrap(Q.UsedDie); } }
		public BPunch/*?*/ UsedPunch { get { return BPunch.Wrap(Q.UsedPunch); } }
		public bool UsingSwivelHem { get { return Q.UsingSwivelHem; } }
		public bool UsingSwivelTool { get { return Q.UsingSwivelTool; } }
		public int WarningCount { get { return Q.WarningCount; } }
		public bool GetCMFValue(int index) { return Q.GetCMFValue(index); }
	}
}
