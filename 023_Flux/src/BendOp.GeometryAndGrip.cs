  /*
   * Derives per-bend geometry, tooling, force, backgauge and gripper values for one bend
   * operation, mostly from its flexes and the sheet posed at the start (zero pose) and end (one
   * pose) of bending. Many getters compute once into a NaN, empty, zero or null field and return
   * that field until it is reset; the Flexes setter resets a set of such caches. Force, radius and
   * deduction getters run CalculateStaples before reading their fields. The prebend setter and the
   * gripper checks write state back, marking this and related operations dirty.
   */
  using System;
  using System.Collections.Generic;
  using System.Collections.Immutable;
  using System.Linq;

  namespace Flux
  {
    public sealed partial class BendOp:ISheafSite
    {
      /// <summary>
      /// Null when there is no punch mount or the first mount's tool is not a BPunch.
      /// </summary>
      public BPunch UsedPunch => PunchMounts.FirstOrDefault()?.Tool as BPunch;
      public BDie UsedDie { get {
        // Only the first die mount is consulted; with none, or a non-BDie tool, the result is
        // null.
        var a=DieMounts.FirstOrDefault()?.Tool as BDie;  if(a==null) return null;
        // z1 ends up as the narrower V and z2 as the wider (a lone die with no Twin yields itself
        // twice), so a VNumber of 2 or -2 picks the wider V and any other value the narrower; e.g.
        // widths 24 and 16 with VNumber -2 give the 24 die.
        if(a.IsDoubleVDie) { var z1=a; var z2=a.Twin??a; if(z1.VWidth>z2.VWidth) BA.Swap(ref z1,ref z2);
          return Math.Abs(VNumber)!=2 ? z1 : z2;
        } return a;
      }}

      /// <summary>
      /// A missing die counts as width 100, so the width test then fails.
      /// </summary>
      public bool UsingSwivelHem => IsHem && Owner.BMachine.HasSwivelHemUnit && (UsedDie?.VWidth??100d)<40.1 && UsedPunch?.SplFlavor==BTool.ESplFlavor.SwivelHem;
      /// <summary>
      /// False when there is no setup or its mount list is null.
      /// </summary>
      public bool UsingSwivelTool => Owner.BMachine.HasSwivelToolUnit && mSetup?.Mounts is not null && mSetup.Mounts.Any(a => a.Tool.SplFlavor == BTool.ESplFlavor.SwivelUnit);
      public ACBSettings ACB {get => mACB; set=>mACB=value;}

      /// <summary>
      /// Hems skip CalculateStaples and return whatever mActualRadius already holds.
      /// </summary>
      public double ActualRadius {get{ if(!IsHem) CalculateStaples(); return mActualRadius;}}

      public bool UsingACBLaser => mACB?.System==EACBSystem.Laser;
      /// <summary>
      /// Unlike UsingACBLaser, which reads mACB directly, this and ACBMode run ComputeACBMode
      /// before reading.
      /// </summary>
      public EACBSystem ACBSystem {get{ComputeACBMode(); return mACB?.System??EACBSystem.None;}}
      public EACBMode   ACBMode   {get{ComputeACBMode(); return mACB?.Mode??EACBMode.None;}}

      /// <summary>
      /// The null check comes first, so ComputeACBMode runs only when settings exist.
      /// </summary>
      public bool ACBInsertDuringBending=>mACB!=null && ACBSystem==EACBSystem.Laser && ACB.IsLaserActive && ACB.PrepSchedule==ACBSettings.EPrepSchedule.Bending && ACB.PrepStrategy==ACBSettings.EPrepStrategy.None;

      public List<BendMount> AllMounts { get {
        List<BendMount> res=new List<BendMount>();
        // Spans are shifted by MappingPt.X before overlap tests against the setup mounts' X spans.
        // A new list is built on each read, and it is empty without a setup.
        var spans=XSpans.Select(a => a.Translated(MappingPt.X)).ToList();
        if(mSetup!=null) res.AddRange(mSetup.Mounts.Where(m=>spans.Any(a=>a.Overlaps(m.XSpan))));
        return res;
      }}
      /// <summary>
      /// Same formula as KFactor but using ActualRadius in place of Radius.
      /// </summary>
      public double ActualKFactor => Geo.GetKFactor(ActualRadius,EndTurnAngle,Owner.Thickness,Deduction,CustomDeduction);

      // Bit 0 for X<Min, bit 1 for X>Max.
      public int BGOverhangCode { get {
        int res=0; var sp=XFullSpan;
        // A gauge counts as overhanging only when more than 500 beyond the full span; e.g. span
        // 0..1000 with gauges at X -600 and 1600 gives code 3.
        if(mGauges!=null) foreach(var a in mGauges) { var x=a.Vec.X; if(x< sp.Min-500f) res|=1; if(x> sp.Max+500f) res|=2; }
        return res;
      }}

      public int BGTrajectorySteps { get {
        int res=0;
        // Result is the highest 1-based index among the first three retract steps that is non-zero
        // on any gauge; e.g. only Retract[1] set gives 2.
        if(mGauges!=null) foreach(var a in mGauges) for(int i=0;i<3;i++) if(!a.Retract[i].IsZero) res=Math.Max(res,i+1);
        return res;
      }}

      bool AnyRetraction => mGauges!=null && mGauges.Any(a => !a.Pullback.EQ(Vector3f.Zero));

      public float BendingForce { get { CalculateStaples();  return mBendingForce;}}
      public float LinearForce {get{
        // p stays 1 unless the owner's multiplier equals 1.3 and the bend is neither coining nor a
        // closed hem.
        var p=1d; if(mKind!=EBendKind.Coining && mKind!=EBendKind.ClosedHem && Owner.TBSForceMultiplier.EQ(1.3)) p=1.3; // Max force is usually estimated for 30 deg bending and used for coining. Force for coining (normal) is usually 30% more.
        // Force per metre of deforming length; e.g. force 100 over 2000 mm gives 50, or about 38.5
        // when p is 1.3.
        return (float)(BendingForce / (DeformingLength/1000)/p);
      }}

      public double BoxHeight {get{
        // Computed only while the field is NaN; the setter stores the value directly without
        // adjusting the safety method.
        if(mBoxHeight.IsNaN()) {
          mBoxHeight=GetBoxHeight();
          // Side effect: a box height over 0.1 turns the default Normal or NormalStop method into
          // its Near variant; any other default leaves the current method unchanged.
          Settings.BendSafetyMethod=Owner.BMachine.Settings.OpDefault.BendSafetyMethod switch {
            Sheaf.EBendSafety.Normal     => mBoxHeight>0.1 ? Sheaf.EBendSafety.NearNormal    : Sheaf.EBendSafety.Normal,
            Sheaf.EBendSafety.NormalStop => mBoxHeight>0.1 ? Sheaf.EBendSafety.NearNormalStop: Sheaf.EBendSafety.NormalStop,
            _ => Settings.BendSafetyMethod
          };
          // A non-default owner override replaces whatever the switch chose.
          if(Owner.Settings.BGModeOverride != default) Settings.BendSafetyMethod=Owner.Settings.BGModeOverride; // overrides until loaded
        }
        return mBoxHeight;
      } set => mBoxHeight=value;
      }

      public double GetBoxHeight() {
        var m=Owner.BMachine;
        var bw=m.BendGuardBeamWidth/2;
        // A machine with no guard beam width yields 0 at once.
        if(bw<0.001) return 0;
        var bb=Bound.InflatedL(20);
        var meshes=new List<Mesh3>();
        // Three vertical planes at Y = -bw, 0 and +bw, each spanning the XZ extent of the
        // operation's bound inflated by 20.
        for(int i= -1;i<=1;i++) { var y=bw*i; meshes.Add((new Polygon3(Geo.P3(bb.XMin,y,bb.ZMin,bb.XMax,y,bb.ZMin,bb.XMax,y,bb.ZMax,bb.XMin,y,bb.ZMax),Vector3.YAxis) as Surface).Mesh3);}
        var hull=new Collider(meshes);
        var hei=0d;
        var ps=ZeroPoseSheet;
        var chalk=new List<Point3f>();
        // Flexes and ground entities of the zero-pose sheet are skipped; each remaining entity's
        // collider is tested against the planes.
        for(int i=0;i<ps.Entries.Count;i++) { var e=ps.Entries[i]; if(e.Ent is E3Flex || IsGround(i)) continue;
          hull.GetChalk(e.GetCollider(ps.XfmToMC),chalk);
          // NaN Z values count as 0. The chalk list is cleared before the next entity is tested.
          foreach(var p in chalk) hei=Math.Max(p.Z.IsNaN()?0:p.Z,hei);
          chalk.Clear();
        }

        hei-=MappingPt.Z;
        // Heights below twice the sheet thickness count as no box; e.g. thickness 2 and height 3.2
        // give 0, while 7.3 gives 8 after the rounding below.
        if(hei<2*Owner.Thickness) hei=0;
        return(hei+.5).Round(0);
      }

      public bool CanFlip => !IsZBend && !(IsHem && Owner.BMachine.ECell.IsBM5000());

      public double MaxPullback {get {
        if(mMaxPullback.IsNaN()) {
          var mp=0d;
          var ps=ZeroPoseSheet;
          // First pass takes points of the entities on the non-fixed side (the side swaps when
          // flipped) that lie in front of and below the mapping point at pose 0.
          foreach(var e in ps.Entries) if((!IsFixed(e.Ent)^IsFlipped)) foreach(var p in e.OuterPoints) {
            var Y=(double)p.Y; var Z=p.Z-mMappingPt.Z;
            if(Y>0 && Z<0) mp=Math.Max(mp,Y*Y+Z*Z);
          }
          ps=OnePoseSheet;
          // Second pass takes points of the fixed side at pose 1 within Z <= 50, Y > 0 and Z > -Y,
          // i.e. above the 45 degree line below the mapping point.
          foreach(var e in ps.Entries) if((IsFixed(e.Ent)^IsFlipped)) foreach(var p in e.OuterPoints) {
            var Y=(double)p.Y; var Z=p.Z-mMappingPt.Z;
            // With at least two gauges, points nearer than the closer of the first two gauge Y
            // positions are ignored.
            if(mGauges!=null && mGauges.Length>=2 && Y<Math.Min(mGauges[0].Vec.Y,mGauges[1].Vec.Y)) continue; // BG jaw
            if(Z<=50 && Y>0 && Z>-Y) mp=Math.Max(mp,Y*Y+Z*Z);
          }
          // Distance of the farthest point plus one thickness; e.g. Y 30 and Z -40 give 50 +
          // thickness. The value is cached until mMaxPullback is NaN again.
          mMaxPullback=mp.MathSqrt()+Owner.Thickness;
        }
        return mMaxPullback;
      }}

      /// <summary>
      /// Both model-sink getters call GetBendTarget on each read, for pose 1 and for the springback
      /// lie pose respectively.
      /// </summary>
      public double ModelSinkAt1 { get { GetBendTarget(1,OnePoseSheet,out var modelSink,false); return modelSink;}}
      public double ModelSinkAtSBLie { get { GetBendTarget(SimSpringbackLie,GetPoseSheet(SimSpringbackLie),out var modelSink,false); return modelSink;}}
      public double BendTarget { get {
        // Pose 1 target is cached while _bendTarget is not NaN.
        if(!_bendTarget.IsNaN()) return _bendTarget;
        return _bendTarget=GetBendTarget(1,OnePoseSheet,out _,false);
      }}

      /// <summary>
      /// Union of every entry's bound at pose 0, rebuilt only while the cached bound is empty.
      /// </summary>
      public Bound3 BoundAt0 {get{ if(_boundAt0.IsEmpty)
            _boundAt0=new Bound3(ZeroPoseSheet.Entries.Select(a => a.Bound));
          return _boundAt0;}}

      public Bound3 ForeBoundAt0 {get {if(_foreBoundAt0.IsEmpty) {
        // Seeded with the point (0,0,DieHeight) so the die top is always inside the box.
        _foreBoundAt0=new Bound3(0,0,DieHeight,0,0,DieHeight);
        foreach(var e in ZeroPoseSheet.Entries) { if(e.Ent is E3Flex || e.Bound.YMax<0) continue; _foreBoundAt0.Union(e.OuterPoints.Where(a => a.Y>5)); } // 5mm clearance above 0, for weird objects like e.g. bendlines
      } return _foreBoundAt0;}}

      /// <summary>
      /// The Z the secondary support table rises to with its wagon at y: the lowest point of the
      /// fore part (flat and bent) over the table, kept within the table's Z stroke; the stroke
      /// minimum when no part of the sheet is over the table.
      /// </summary>
      public double GetSSTableZ(double y) {
        var cfg = Owner.BMachine.SSConfig;
        // The table's Y window is shifted by the wagon position y; z starts at MaxValue to detect
        // "nothing over the table".
        double ylo = cfg.TBound.YMin + y, yhi = cfg.TBound.YMax + y, z = double.MaxValue;
        foreach (var ps in new[] { ZeroPoseSheet, OnePoseSheet })
          foreach (var e in ps.Entries) {
            if (e.Ent is E3Flex) continue;
            foreach (var p in e.OuterPoints) if (p.Y >= ylo && p.Y <= yhi && p.Z < z) z = p.Z;
          }
        // Clamped into the stroke; e.g. stroke 50..300 with lowest point 20 gives 50.
        return z == double.MaxValue ? cfg.ZStroke.Min : Math.Min(Math.Max(z, cfg.ZStroke.Min), cfg.ZStroke.Max);
      }

      /// <summary>
      /// Same construction as ForeBoundAt0, using the pose 1 sheet.
      /// </summary>
      public Bound3 ForeBoundAt1 {get {if(_foreBoundAt1.IsEmpty) {
        _foreBoundAt1=new Bound3(0,0,DieHeight,0,0,DieHeight);
        foreach(var e in OnePoseSheet.Entries) { if(e.Ent is E3Flex || e.Bound.YMax<0) continue; _foreBoundAt1.Union(e.OuterPoints.Where(a => a.Y>5)); }
      } return _foreBoundAt1;}}

      public Bound3 BoundAt1 {get{ if(_boundAt1.IsEmpty)
            _boundAt1=new Bound3(OnePoseSheet.Entries.Select(a => a.Bound));
          return _boundAt1;}}

      // Get entire Bound MC.
      public Bound3 Bound {get {if(_bound.IsEmpty) { _bound=BoundAt0; _bound.Union(BoundAt1); } return _bound;}}

      /// <summary>
      /// Setting marks the owner's code dirty even when the text is unchanged.
      /// </summary>
      public string Comments {get => mComments; set {mComments=value; Owner.CodeDirty=true;}}

      /// <summary>
      /// Gaps between spans do not count; spans 0..300 and 500..800 give 600.
      /// </summary>
      public double DeformingLength => XSpans.Sum(a => a.Max-a.Min);
      /// <summary>
      /// Zero means unknown. The first die mount's top is preferred, then the setup's first die;
      /// otherwise 100 is stored, so later mounts are not consulted until the field is reset to 0.
      /// </summary>
      public double DieHeight {get {if(_dieHeight==0) { var m=DieMounts.FirstOrDefault(); if(m!=null) return _dieHeight=m.ZSpan.Max; if(mSetup!=null) { m=mSetup.Mounts.FirstOrDefault(a => a.Tool.Kind==BTool.EKind.Die); if(m!=null) return _dieHeight=m.ZSpan.Max; } _dieHeight=100; } return _dieHeight;}} // no real basis for the default

      // Returns a range in A images.
      public DRange DragStroke { get {
        var m=Owner.BMachine;
        var res=new DRange(-9999,9999);
        // Full X span of the bend shifted into machine X by the mapping point.
        var p1=XFullSpan.Translated(MappingPt.X);
        var table=new DRange(-m.TableLength/2-50,m.TableLength/2+50);
        // Table is padded by 50 on each side; e.g. length 3000 and span 100..900 give a range of
        // -1650..650.
        res.Min=table.Min-p1.Min; res.Max=table.Max-p1.Max;
        return res;
      }}

      /// <summary>
      /// DeductionBeldavex reads through this getter so that CalculateStaples has run first.
      /// </summary>
      public double Deduction {get {CalculateStaples();  return mDeduction;}}

      /// <summary>
      /// Reading Deduction runs CalculateStaples before mDeductionBeldavex is returned.
      /// </summary>
      public double DeductionBeldavex { get { var d=Deduction; return mDeductionBeldavex;}}
      public double KFactor => Geo.GetKFactor(Radius,EndTurnAngle,Owner.Thickness,Deduction,CustomDeduction);

      /// <summary>
      /// Taken from the first flex at its first phase only.
      /// </summary>
      public double EndTurnAngle  => Flexes[0].EndTurnAngle(Phases[0]);

      /// <summary>
      /// E.g. a turn angle of +/-pi/2 gives pi/2, and 0 gives pi (flat).
      /// </summary>
      public double IntAngle => Math.PI-Math.Abs(EndTurnAngle);

      // Derived from angle between flexes. Is signed, and in model units.
      // Also expressed as angle Pi-PrebendAngle, this is the supplemental angle.
      public double PrebendAngle {
        // A FlatBendSpine stores its own prebend; other multi-phase flexes scale the spine angle
        // by the first phase split; a single-phase flex reports 0.
        get { var a=Flexes[0]; return a.Spine is FlatBendSpine b ? Math.PI - b.PrebendAngle : a.PhaseCount>1 ? Math.PI-a.Spine.Angle*a.PhaseSplits[0] : 0; }
        set {
          var flexes=Flexes;
          var flex=flexes[0];
          // Changes under 0.001 rad are ignored.
          if(PrebendAngle.EQ(value,0.001)) return;
          var a=Math.PI; var b=Math.PI-flex.Spine.Angle; // a is fully straight, b is bent to top tool
          // t is the fraction of the way from straight to fully bent; e.g. spine angle pi/2 and
          // value 3pi/4 give t = 0.5.
          var t=(value-a)/(b-a);
          // Flat-bend spines take the angle directly; t is forced to 0.5 so the block below runs,
          // and a becomes the new value for the bendline.
          if(flex.Spine is FlatBendSpine fbSpine) { t=0.5; a=value; fbSpine.PrebendAngle=Math.PI-value; }
          // Robot and gripper punch validity is cleared for every change that passes the
          // tolerance, even when t falls outside the propagation range.
          mCValid&=~(EBCStatus.RobotPunch|EBCStatus.GripperPunch);
          // Only fractions strictly between 0.05 and 0.95 are applied; otherwise nothing else is
          // changed.
          if(t>0.05 && t<0.95) { // alter the spine and we alter all matched de/coining ops
            var ops=new HashSet<BendOp>();
            // Every operation sharing any of these flexes gets the same fraction, since they share
            // the spine.
            foreach(var f in flexes) ops.AddRange(Owner.Ops.Where(op => op.Flexes.Contains(f)));
            ops.ForEach(op => op.PrebendFraction=t);
            ops.ForEach(op => op.Dirty(EBCStatus.RobotPunch|EBCStatus.GripperPunch));
            Owner.Ops.ForEach(op => op.Dirty(EBStatus.PrebendChanged,EBDirty.PrebendChanged));
            // Later operations get backgauge flags up to and including the one whose Prebend is
            // this operation.
            foreach(var op in Tech.Ops.After(this)) {op.Dirty(EBStatus.BGMissing|EBStatus.BGCrash); if(op.Prebend==this) break;}
            // A flat-bend bendline keeps its sign with magnitude a; other kinds store a - value.
            if(flex.PairedBendline is { } bendline) { if(bendline.Kind==E2Bendline.EKind.FlatBend) bendline.PrebendAngle=Geo.Sign(bendline.PrebendAngle)*a; else bendline.PrebendAngle=a-value; }
            Owner.CodeDirty=true;
          }
        }
      }

      public double FlatWidth => _flexes[0].Spine.GetSpine(0).Perimeter;
      public E3Flex[] Flexes {get=>_flexes;
        set {
          // Phase splits are copied from the old flexes, cycling by index when the new array is
          // longer.
          if(_flexes != null) for(var i=0;i<value.Length;i++) value[i].PhaseSplits=_flexes[i%_flexes.Length].PhaseSplits;
          _flexes=value;
          // mPhases is rebuilt with its first entry repeated when the counts differ; this assumes
          // mPhases is non-empty.
          if(_flexes.Length != mPhases.Length) {var p=mPhases[0]; mPhases=new int[_flexes.Length]; for(var i=0;i<mPhases.Length;i++) mPhases[i]=p; } // wrong count due to upgrade ... set all the same.
          ComputeEntityFlags();
          if(IsBumping) foreach(var f in _flexes) { f.Kind=E3Flex.EKind.BumpBend; ((BumpBendSpine)f.Spine).HeadFirst=!IsFlipped;}
          // Pose sheets, colliders, planes and placer caches derived from the flexes are dropped
          // so they are rebuilt on next use.
          _zeroPoseSheet=_onePoseSheet=null; Set(EFlags.GroundComputed,false);
          _zbFlex0=_zbFlex1=null; _selfCrashGrid=null; _centPoses.Clear(); _sequenceSign=null;
          _radiusAt0=float.NaN;
          _flexColliders0=_flexColliders1=null; Dirty(EBDirty.XSpan);
          _baPlacer=null;
          _modelColliders=_bentFlexCollider=null; _modelNonAdjacentColliders=null;
          _adjacentPlanes=null; _flatFlexColliders=null;
          _userSidePlanes=null;
        }
      }

      /// <summary>
      /// The setter only stores the array in _flexUIDs; it does not change Flexes.
      /// </summary>
      [AuInclude] int[] FlexUIDs {get => _flexes.Select(a=>a.UID).ToArray(); set=>_flexUIDs=value;}

      public BGPos[] Gauges { get {
        // A count mismatch with the machine discards all existing gauge positions and rests fresh
        // ones.
        if(mGauges==null || mGauges.Length != Owner.BMachine.BGCount) { mGauges=new BGPos[Owner.BMachine.BGCount]; for(var i=0;i<mGauges.Length;i++) mGauges[i]=new BGPos(this,i); RestGauges(); }
        return mGauges;
      }}

      public bool CheckOrAdjustJawGripper(bool justCheck)
      {
        // Only jaw grippers with a fixed neck are handled; anything else reports false.
        if(!(Owner.Cell.Gripper is BJawGrip bJawGrip && bJawGrip.IsNeckFixed)) return false;

        // Cached gripper args are cleared even in check-only mode.
        GripperArgs=default;
        var (bWP0,bWP1)=GetPoses();
        // A tip more than 10 in front at pose 0 counts as wrong; outside check-only mode the
        // operation is flipped and poses recomputed.
        if(bWP0.TipCS.Org.Y>10)
        {
          if(justCheck) return true;
          DoFlip(false);
          (bWP0,bWP1)=GetPoses();
        }

        var cs0=bWP0.WristCS;
        var cs1=bWP1.WristCS;
        // Flipped when the averaged wrist Z axis over poses 0 and 1 points toward -Y by more than
        // 0.05.
        var badFlipped=(cs0.VecZ+cs1.VecZ).Normalized().Y<-0.05;
        if(badFlipped)
        {
          if(!justCheck) _gripperHoldXfm=GripperHoldXfmFlipped;
          return true;
        }
        return false;

        (BRobotPose bWP0,BRobotPose bWP1) GetPoses() => (new BRobotPose(this,EGripStage.Bending,0) { PartXfm=ZeroPoseSheet.XfmToMC}, new BRobotPose(this,EGripStage.Bending,1) { PartXfm=OnePoseSheet.XfmToMC });
      }

      public bool CheckOrAdjustGripper(bool justCheck = false) {
        // Non-cup grippers go to the jaw check.
        if(!(Owner.Cell.Gripper is BCupGrip bCupGrip)) return CheckOrAdjustJawGripper(justCheck);
        var res=false;

        (var cs0,var cs1)=GetBendingWristCSs();
        // guard against flipped grip, can happen after a flip before non-ground or due to autocheckor
        var badFlipped=(cs0.VecZ+cs1.VecZ).Normalized().Y<-0.05;
        if(badFlipped) {
          if(justCheck) return true;
          res=true;
          _gripperHoldXfm=GripperHoldXfmFlipped; mGripperArgs=null;
          cs0=GetBendingWristCSs().Item1;
        }

        // BGripperS grips stop after the flip check and report false even if a flip was applied.
        if(bCupGrip is BGripperS) return false;
        var bProfileGrip=bCupGrip is BProfileGrip;

        // check or adjust for crash downward
        if(cs0.VecZ.Z>.5) { // only when WVec.Z points upwards, more complicated when upside-down, will require nonground
          var y=Owner.Cell.WristMaxY;
          var xyDelta=Vector2.Zero;
          var cOffset=bCupGrip.IsOffset;
          if(GripSource?.GripConfig is BCupGripConfig bCupGripConfig) {
            cOffset=bCupGripConfig.IsOffset;
            xyDelta=bCupGrip.FPBound.Midpoint-bCupGripConfig.FPBound.Midpoint;
          }

          if(cOffset) {
            var cs=GripperHoldXfm.ToCS();
            var angle=-1; var minY=(double)int.MaxValue;
            // Tries quarter rotations in the order 0,2,1,3; the loop stops as soon as the wrist is
            // under the limit, keeping the last rotation applied.
            foreach(var i in new[]{0,2,1,3}) {
              if(cs0.Org.Y<y) { angle=-1; break; }
              if(justCheck) return true;
              res=true;
              SetRotatedGripperHold(i,cs,xyDelta);
              cs0=GetBendingWristCSs().Item1;
              if(minY>cs0.Org.Y) { minY=cs0.Org.Y; angle=i; }
            }
            // When no rotation got under the limit, the one giving the lowest wrist Y is
            // reapplied.
            if(angle!=-1) SetRotatedGripperHold(angle,cs,xyDelta);
          }
          // do rest where cup is below wrist
          if(cs0.Org.Y>y && Math.Abs(cs0.VecZ.Z)>0.5 && !bProfileGrip) {
            if(justCheck) return true;
            res=true;
            var bWP0=new BRobotPose(this,EGripStage.Bending,0) { PartXfm=ZeroPoseSheet.XfmToMC}; // we only work at 0
            Matrix3 hlnXfm;
            if(GripperPlane==(E3Thick)Owner.Model.Baseplane) hlnXfm=Owner.Model.ToHandleCS*bWP0.PartXfm;
            else hlnXfm=GripperPlane.ToHandleCS* ZeroPoseSheet[GripperPlane].Xfm*bWP0.PartXfm;
            var gripDir=PickClosestAxis(bWP0.TipToWrist,_gripperHoldXfm,hlnXfm,-Vector3.YAxis);
            // Shifts the hold by the overshoot plus 1 along the chosen axis; e.g. wrist Y 1210
            // with limit 1200 shifts by 11.
            var cadj=gripDir*(cs0.Org.Y-y+1);
            _gripperHoldXfm*=Matrix3.Translation(cadj); mGripperArgs=null;
          }
        }
        return res;
      }

      /// <summary>
      /// Taken from GripSource on first use and cached until SetGripperHoldXfm or an adjustment
      /// replaces it.
      /// </summary>
      public Matrix3 GripperHoldXfm => _gripperHoldXfm ?? (_gripperHoldXfm=GripSource.GripperHoldXfm);

      /// <summary>
      /// Also clears cached args so they are recomputed for the new hold.
      /// </summary>
      public void SetGripperHoldXfm(Matrix3 xfm,E3Plane plane) => (_gripperHoldXfm,_gripperPlane,mGripperArgs)=(xfm,plane,null);

      public E3Plane GripperPlane=> _gripperPlane??(_gripperPlane=GripSource.GripperPlane);

      public CoordSystem GripperCS0 => GripperPlane.HandleCS*ZeroPoseSheet[GripperPlane].XfmToMC;

      public IGripSource GripSource => this.GetGripSource(EBPhase.Nil);

      public Matrix3 GripperHoldXfmFlipped {
        get {
          var delta=Vector2.Zero;
          if(Owner.Cell.Gripper is BCupGrip bCupGrip1 && GripSource.GripConfig is BCupGripConfig bCupGripConfig)
            delta=bCupGrip1.FPBound.Midpoint-bCupGripConfig.FPBound.Midpoint;
          // The footprint offset between the cup and its config is removed before flipping and
          // reapplied after.
          var cs=GripperHoldXfm.ToCS(); cs*=Matrix3.Translation(-delta*cs); // to zero
          // Origin moves one sheet thickness along the grip Z axis.
          cs.Org+=cs.VecZ*Owner.Thickness; // remove flip to first touch
          cs.VecY=-cs.VecY; cs*=Matrix3.Translation(delta*cs);  // do flipping and always apply delta
          return cs; // revert to matrix
        }
      }

      public ImmutableArray<double> GripperArgs { get {
          // Computed by gripper type on first read and cached in mGripperArgs.
          mGripperArgs??=Owner.Cell?.Gripper switch
          {
            BJawGrip bJawGrip=> bJawGrip.GetArgs(this),
            BFingerGrip=> new[]{Owner.Cell.JawCloseAngle}, // e.g. Yaskawa spot
            BProfileGrip bProfileGrip => GetProfileGripperArgs(bProfileGrip),
            BFlexiGripper fDesc => GetFlexiGripperArgs(fDesc),
            _ => BA.NoDoubles
          };
          return mGripperArgs.ToIArray();
        }
        // Assigning default clears the cache without dirtying; any other value dirties steps and
        // crashes here and on the neighbouring stages.
        set { mGripperArgs=value.IsDefault?null:value.ToArray(); if(mGripperArgs!=null) {Dirty(EBDirty.Steps|EBDirty.Crashes); PrevStage?.Dirty(EBDirty.Steps|EBDirty.Crashes); NextStage?.Dirty(EBDirty.Steps|EBDirty.Crashes);}
        }}

      /// <summary>
      /// Cell args are used only when their count matches the gripper defaults; otherwise the
      /// defaults are copied.
      /// </summary>
      double[] GetFlexiGripperArgs(BFlexiGripper flexGrip) { var gripArgs=Owner.Cell.GripperBC==null || Owner.Cell.GripperBC.Args.Length!=flexGrip.DefaultArgs.Count ? flexGrip.DefaultArgs.ToArray() : Owner.Cell.GripperBC.Args.ToArray();
        if(flexGrip is BGripperS) gripArgs[0]=GripperSTurn ? 180 : 0;
        return gripArgs;
      }
      /// <summary>
      /// With a keep result, the slide is taken from the previous stage's first arg when that stage
      /// is a BendOp.
      /// </summary>
      double[] GetProfileGripperArgs(BProfileGrip profGrip) { var (slide,isKeep)=profGrip.GetSlide(GripperHoldXfm*Owner.Model.ToHandleCS*ZeroPoseSheet.XfmToMC); if(isKeep && PrevStage is BendOp bo) slide=bo.GripperArgs[0]; return new[]{slide}; }

      public BendOp GetGripperOp(EBPhase phase) { // which BendOp holds for a phase
        // Before bending the previous operation holds if this one regrips at clamp; after bending
        // the next one holds if it regrips post bend.
        if(!IsFirstOp && RegripAtClamp && phase.BeforeBending(this)) return PrevOp;
        if(!IsLastOp && NextOp.RegripPostBend && phase.AfterBending(this)) return NextOp;
        return this;
      }

      public bool IsBGPlanarEngaged { get {
        var sheet=Owner.Model.Entities;
        for(var i=0;i<Gauges.Length;i++) {
          // Indices outside the model's entity list are skipped.
          var idx=ComputeBGSurface(i).Item2;
          if(!idx.Between(0,sheet.Count-1)) continue; // happens in deserialization
          if(!(sheet[idx] is E3Plane pl)) continue;
          // True when a gauge's surface is a plane adjacent to any flex, on either its windward or
          // leeward side.
          if(Flexes.SelectMany(a => a.Windward.Concat(a.Leeward)).Contains(pl)) return true;
        }
        return false;
      }}

      public bool IsBGWellPlaced { get {
        // Operations without gauges only need no die crash; otherwise at least one gauge must be
        // engaged with no gauge crash.
        if(!NeedsGauges) return !ErrBGDieCrash;
        var noOfGauges=Gauges.Count(a => a.IsEngaged);
        if(noOfGauges == 0) return false;
        return !ErrBGorBGToolCrash;
      }}

      public bool IsHem => Kind is EBendKind.ClosedHem or EBendKind.OpenHem;
      public bool IsFlatBend => Kind==EBendKind.FlatBend;
      public bool IsFlatPreBend => Kind==EBendKind.FlatPrebend;
      /// <summary>
      /// A missing die counts as not flat.
      /// </summary>
      public bool IsHemAndUsingFlatDie => IsHem && (UsedDie?.IsFlatDie ?? false);

    } // class BendOp
  } // ns Flux
