/*
 * Drives the 3D simulation view of a press-brake bend setup. It builds a tree of child view
 * models: the posed part, the machine mechanism, punch and die mount groups, and the optional
 * clamp, laser-trace, cell, test and grip views. Update reads the current simulation step and
 * frame lie from the BendTech and pushes them into mechanism joint values and group transforms.
 * Property watchers on the op, the setup mounts and the scene either rebuild parts of that tree or
 * request another Update. Cached positions are reset to NaN whenever the whole state must be
 * pushed again.
 */
using System.Collections.Generic;
using System.Linq;
using static Flux.EProp;

namespace Flux {
  /// <summary>
  /// Registered as the BendTech's SimVM, and as an IModifySink it re-runs Update whenever it is
  /// notified of a modification.
  /// </summary>
  public class BendTechVM : VModel, IModifySink {
    PoseSheet          mPoseSheet;
    BC7000TestVM   mTestVM;
    Point3             mSSPosition;
    BendSetup          mSetup;
    BendOp             mOp;
    /// <summary>
    /// Allocated once in SimOp with one slot per backgauge, then replaced by the array that
    /// stage.GaugePos returns on each Update.
    /// </summary>
    Point3[]           mGaugePos;
    /// <summary>
    /// Stage that last received collision colours; Update passes true to BendOp.SetCollisionColors
    /// only when the current stage differs from this one.
    /// </summary>
    IBSimStage         mLastStageColored;
    /// <summary>
    /// Last full wing angle sent to the wing dies; it starts at 0.
    /// </summary>
    double             mWingAngle;

    readonly BendTech mTech;
    readonly BGMinder mBGMinder;

    /// <summary>
    /// Stays null until GatherChildren runs, which GetChildVM triggers on its first call.
    /// </summary>
    List<VModel>      mChildren;
    GroupVModel       mModel;
    Entity3VM[]       mEntVMs;
    XfmVModel         mPartSim;
    Mechanism         mRamMech;
    Mechanism         mGuard;
    Mechanism         mIAxisMech;
    Mechanism         mHAxisMech;
    Mechanism         mBedMech;
    Mechanism         mACBFront;
    Mechanism         mACBBack;
    Mechanism         mACBFront2;
    Mechanism         mACBBack2;
    Mechanism         mACBRail;
    Mechanism         mBodyMech;
    /// <summary>
    /// Indexed [aid, axis]; Update maps axis 0, 1 and 2 to the X, Z and Y of that aid's position.
    /// </summary>
    Mechanism[,]      mBendAid;
    Mechanism         mSSWagon;
    Mechanism         mSSTable;
    Mechanism         mSwivelHem;
    Mechanism         mSwivelUnit;
    CableChainMechanism  mACBChainF;
    CableChainMechanism  mACBChainR;

    /// <summary>
    /// Reset to NaN, together with the ram and I-axis caches, by a forced Update and by assigning a
    /// new SimOp.
    /// </summary>
    double            mBendLie = double.NaN;
    /// <summary>
    /// Derived in RedoACBMounts as Tool.Height minus MountPt.Z of a sensor punch, and subtracted
    /// from the ram position when ACB disks move.
    /// </summary>
    double            mPunchHeight;
    ClampGroupVM      mClampVM;
    XfmVModel         mPunchesVM;
    XfmVModel         mDiesVM;
    ACBLaserTraceVM   mLaserTrace;
    BCellVM           mCellVM;

    List<BendMountVM> mWingDieMounts;
    List<BendMountVM> mSpringDieMounts;
    List<BendMountVM> mHemHolderMounts;
    /// <summary>
    /// Pairs a punch mount VM that has a SensorPair with the first die whose XSpan overlaps it;
    /// null until the first such pair is found.
    /// </summary>
    List<(BendMountVM,BendMount)> mACBMounts;

    /// <summary>
    /// Starts at -1 rather than NaN and is not reset by a forced Update; it is cleared when the
    /// I-axis position changes so the hem table offset is pushed again.
    /// </summary>
    double            mHAxisPosition = -1;
    double            mIAxisPosition = double.NaN;
    /// <summary>
    /// Flat list of punch and die mount VMs, kept in step with the children of both groups.
    /// </summary>
    List<BendMountVM> mMountVMs = new List<BendMountVM>();
    bool              mDieVisible = true;
    bool              mPunchVisible = true;
    double            mRamPosition = double.NaN;
    bool              mToolmasterVisible = true;
    /// <summary>
    /// Shared by UpdateSpringHemDies and UpdatePneumaticHemHolders as the last spring offset
    /// pushed; it starts at 100.
    /// </summary>
    double            mzSpring = 100;

    /// <summary>
    /// Looks up the machine parts by name. FindMech substitutes Mechanism.Dummy for any name it
    /// cannot find, so later JValue writes need no null check except on the two cable chains.
    /// </summary>
    public BendTechVM(BendTech bt) : base(bt) {
      var bmach    = (mTech = bt).BMachine;
      mTech.SimVM  = this;
      mBGMinder    = mTech.SimBGMinder;

                   mRamMech    = FindMech("Beam");
                   mIAxisMech  = FindMech("DieRail");
                   mHAxisMech  = FindMech("HemTable");
                   mBedMech    = FindMech("DieBed");
                   mGuard      = FindMech("BendGuard");
                   mBodyMech   = FindMech("Frame");

                   mACBFront   = FindMech("ACBLaserF");
                   mACBBack    = FindMech("ACBLaserR");
                   mACBRail    = FindMech("ACBLaserRail");
                   mACBFront2  = FindMech("ACBLaserF2");
                   mACBBack2   = FindMech("ACBLaserR2");
                   // These can be null because the as-cast yields null for any result that is not
                   // a CableChainMechanism.
                   mACBChainF  = FindMech("ACBChainF") as CableChainMechanism;
                   mACBChainR  = FindMech("ACBChainR") as CableChainMechanism;

                   mSSTable  = FindMech("SSTable");
                   mSSWagon  = FindMech("SSWagon");

                   mSwivelHem  = FindMech("SwivelHem");
                   mSwivelUnit = FindMech("SwivelUnit");

      // On machines with table variants, the bed shows the variant chosen in the settings, and
      // selecting it is routed through a proxy.
      if (bmach.HasTableVariants) {
        mBedMech.NVariant       = (int)mTech.Settings.BTablePosition;
        mBedMech.SelectionProxy = new BendTableProxy(mTech);
      }

      // GetBendAidMechs may return null. Otherwise each aid shares one proxy across its up to
      // three axis mechanisms.
      mBendAid  = mTech.GetBendAidMechs(mTech.SimMechanism);
      if (mBendAid != null) {
        for (int i=0; i<bmach.BACount; ++i) {
          var proxy = new BendAidProxy(mTech,i);
          for (int k=0; k<3; ++k)
            if (mBendAid[i,k] != null)
              mBendAid[i,k].SelectionProxy = proxy;
        }
      }

      mTech.Redraw();
    }

    /// <summary>
    /// Copies crash flags onto mechanisms. One Table flag marks the bed, I-axis rail and ACB rail,
    /// and one ACBLaser flag marks both lasers and chains. Bend-aid flags are flat: aid i, axis k
    /// reads index i*3+k, so aid 1, axis 2 reads index 5.
    /// </summary>
    public void PaintRed(BCrashState c) {
      mBodyMech.IsColliding = c.Body;
      mRamMech.IsColliding = c.Ram;
      mSwivelHem.IsColliding = c.SwivelUnit;
      mBedMech.IsColliding = c.Table;
      mIAxisMech.IsColliding = c.Table;
      mACBRail.IsColliding = c.Table;
      mACBBack.IsColliding = mACBFront.IsColliding = c.ACBLaser;
      if (mACBChainF != null) {
        mACBChainF.IsColliding = mACBChainR.IsColliding = c.ACBLaser;
      }
      mGuard.IsColliding = c.Guard;
      mSSTable.IsColliding = mSSWagon.IsColliding = c.SSTable;
      if (mBendAid != null) {
        for (int i=0; i<2; ++i) {
          for (int k=0; k<3; ++k) {
            Mechanism m = mBendAid[i,k];
            if (m != null) {
              m.IsColliding = c.BendAid[i*3 + k];
            }
          }
        }
      }
    }

  //============================================================================
  // VModel Overrides
  //============================================================================

    protected override void OnShow() {   
      // Every subscription made here is undone in OnHide, so the two methods must stay symmetric.
      Hub.Watch(this, mTech.RepaintFlag);
      if (mOp != null) {
        mOp.PWatch(OnPropChanged);
      }
      if (mSetup != null) {
        mSetup.Mounts.Changed += OnMountsChanged;
        mSetup.Mounts.ForEach(a => a.PWatch(OnMountPropChanged));
      }
      Scene.PWatch(OnPropChanged);
    }

    protected override void OnHide() {
      if (mSetup != null) {
        mSetup.Mounts.ForEach(a => a.PUnwatch(OnMountPropChanged));
        mSetup.Mounts.Changed -= OnMountsChanged;
      }
      if (mOp != null) {
        mOp.PUnwatch(OnPropChanged);
      }
      Hub.Unwatch(this);
      Scene.PUnwatch(OnPropChanged);
    }

    /// <summary>
    /// The order of the Add calls fixes the indices that GetChildVM returns, with PartSim at 0. The
    /// forced Update at the end assigns SimOp and Setup, which fills the punch and die groups
    /// created here.
    /// </summary>
    void GatherChildren() {
      mChildren = new List<VModel>();
      mPoseSheet = new PoseSheet(mTech.Model, PoseSheet.ETech.Bend, false);
      mEntVMs = mPoseSheet.Entries.Select(Entity3VM.Make).ToArray();

      // The group object is kept for the life of this VM; a model change only swaps its children,
      // so PartSim's transform keeps applying.
      mModel = new GroupVModel("Model+Ops", mEntVMs);
      mPartSim = new XfmVModel("PartSim", Matrix3.Identity, mModel);
      mChildren.Add(mPartSim);

      if (mTech.BMachine != null) {
        BendMachine.UpdateVisibility(mTech.Settings.View, mTech.SimMechanism, mTech.BMachine, mTech.Cell);
        var test = MechanismVM.Make(mTech.SimMechanism);
        mChildren.Add(test);
      }

      if (mTech.BMachine.HasPunchClamps) {
        mClampVM = new ClampGroupVM(mTech.BMachine) { 
          IsVisible = mTech.Settings.View.ShowBClamps.On(),
        };
        mChildren.Add(mClampVM);
      }

      var punchChildren = new List<VModel>();
      var dieChildren   = new List<VModel>();
      // The punch group's transform is later moved along Z by RamPosition, and the die group's
      // transform is moved by IAxisPosition and HAxisPosition.
      mPunchesVM = new XfmVModel("Punches", Matrix3.Translation(0,0,0), new GroupVModel("Punches", punchChildren));
      mDiesVM    = new XfmVModel("Dies",    Matrix3.Identity,           new GroupVModel("Dies",    dieChildren));
      mChildren.Add(mPunchesVM);
      mChildren.Add(mDiesVM);

      if (mTech.BMachine.HasACBLaser) {
        mChildren.Add(mLaserTrace = new ACBLaserTraceVM());
      }

      if (mTech.Robotic) {
        mChildren.Add(mCellVM = new BCellTechVM(mTech.Cell));
      }

      if (Debug.ShowBendCrash) {
        mChildren.Add(new ModelVM(mTech.Crasher.RenderDebugModel(mTech.Frame), false));
      }

      if (mTech.BMachine.Id.IsFlexCell()) {
        mChildren.Add(new FlexCellGripVM(mTech));
      }

      // The workpiece shading from the view settings is applied to every entity VM in the model
      // group.
      var shading = mTech.Settings.View.ShowBWorkpiece;
      foreach (var entVM in mModel.Children.OfType<Entity3VM>()) 
        entVM.Shading = shading;

      if (mTech.BMachine.IsCell7000 && mTech.BMachine.ECell==Sheaf.EBendCell.CELL7000)
        mChildren.Add(mTestVM = new BC7000TestVM(mTech));

      Update(iForce: true);
    }

    /// <summary>
    /// Routes property changes from the op, the scene and the hub to rebuilds, visibility changes
    /// or Updates.
    /// </summary>
    protected override void OnPropChanged(object ent, EProp prop) {
      switch (prop) {
        // Rebuilds the pose sheet and entity VMs inside the existing group. Nothing happens before
        // GatherChildren has created mModel.
        case EProp.Model:
          if (mModel != null) {
            mModel.FlushChildren();
            mPoseSheet = new PoseSheet(mTech.Model, PoseSheet.ETech.Bend, false);
            mEntVMs = mPoseSheet.Entries.Select(Entity3VM.Make).ToArray();
            foreach (var entVM in mEntVMs) 
              mModel.AddChild(entVM);
            Update(iForce: true);
          }
        break;
        // A new part resets the frame, refits the scene bound and drops the setup. On clamp
        // machines the Setup setter turns the null into a fresh BendSetup.
        case EProp.Part:
          mTech.Frame = default;
          Scene.Bound3 = mTech.Bound;
          Setup = null;
          Update(iForce: true);
        break;
        case EProp.Repaint:
          Update();
        break;
        // Every op is marked dirty for the table-variant change before the bed's variant index is
        // updated.
        case TableVariant:
          mTech.Ops.ForEach(a => a.Dirty(EBStatus.OK, EBDirty.TableVariant));
          mBedMech.NVariant = (int)mTech.Settings.BTablePosition;
          mTech.Redraw();
        break;
        case EProp.BendTool:
          BendMachine.BendToolsChanged();
        break;
        // Rotates the Z and X axes by the view quaternion. The punch side is hidden when EQ(1)
        // holds for the rotated Z axis's Z component, the die side when EQ(-1) holds, and the
        // Toolmaster when EQ(1) holds for the rotated X axis's Z component.
        case CurrentView: 
          var quat = Matrix3.Rotation(Scene.Viewpoint.Quaternion);
          var vDir = Vector3.ZAxis * quat;
          var vDir2 = Vector3.XAxis * quat;
          PunchVisible = ! (vDir.Z).EQ(1);
          DieVisible   = ! (vDir.Z).EQ(-1);
          ToolmasterVisible   = ! (vDir2.Z).EQ(1);
        break;
        case ShowMachine: 
        case ShowFrame: 
        case ShowRam: 
        case ShowTable: 
        case ShowThumb: 
        case ShowACBLaser: 
        case ShowACBChain: 
        case ShowBackgauge: 
        case ShowGuard: 
        case ShowClamps: 
        case ShowSSTable: 
        case ShowPunch: 
        case ShowToolmaster:
        case ShowMachineGauge:
        case ShowMachineKeyGauge:
        case ShowThumbGauge:
        case ShowThumbKeyGauge:
        case ShowMachineBendAid:
        case ShowThumbBendAid:
        case ShowBendSwivel:
          // All the Show* toggles share one path, which also refits the scene bound to the value
          // that SetVisibility returns.
          var @set = mTech.Settings.View;
          Scene.Bound3 = SetVisibility(@set);
        break;

        case EProp.BendAid:
        case DynamicACBSize:
        case ShowACB:
        case RobotToolDepth:
          // The forced Update is handed to BA.Post as a callback instead of running inline.
          mLaserTrace?.Redraw();
          BA.Post(() => Update(iForce: true));
        break;
      }
    }

    /// <summary>
    /// Punch and die mounts both use the ShowBPunch shading. The return value is mTech.Bound, which
    /// callers assign to Scene.Bound3.
    /// </summary>
    public Bound3 SetVisibility(BendViewSettings @set) {
      BendMachine.UpdateVisibility(@set, mTech.SimMechanism, mTech.BMachine, mTech.Cell);

      if (mClampVM != null) {
        var shading = @set.ShowBClamps;
        mClampVM.IsVisible = shading.On();
        mClampVM.Shading = shading;
      }

      var punchShading = @set.ShowBPunch;
      // The casts rely on each XfmVModel wrapping a GroupVModel as child 0, as GatherChildren
      // builds them.
      var punchVM = ((GroupVModel)mPunchesVM.GetChildVM(0));
      var dieVM = ((GroupVModel)mDiesVM.GetChildVM(0));
      foreach (BendMountVM mountVM in punchVM.Children.Concat(dieVM.Children).OfType<BendMountVM>()) 
        mountVM.Shading = punchShading;

      var workpieceShading = @set.ShowBWorkpiece;
      foreach (var entVM in mModel.Children.OfType<Entity3VM>()) 
        entVM.Shading = workpieceShading;

      Update();
      return mTech.Bound;
    }

    /// <summary>
    /// A frame stage outside 0 to Stages.Length-1 is reset to default; with 5 stages, a frame at
    /// stage 5 is reset.
    /// </summary>
    void IModifySink.Modified(object obj) {
      if (!((double)mTech.Frame.Stage).Between(0, mTech.Stages.Length-1))
        mTech.Frame = default;

      Update();
    }

    /// <summary>
    /// Builds the children lazily on first access. Any index at or past the count yields null.
    /// </summary>
    public override VModel GetChildVM(int n) {
      if (mChildren == null)
        GatherChildren();
      return n >= mChildren.Count ? null : mChildren[n];
    }

  //============================================================================
  // Public Properties
  //============================================================================
    public BCellVM CellVM => mCellVM;

    /// <summary>
    /// The setter writes the same matrix into the BendTech and the PartSim transform, so mPartSim
    /// must already exist.
    /// </summary>
    public Matrix3 PartSimXfm { 
      get => mTech.PartSimXfm;
      set => mTech.PartSimXfm = mPartSim.Xfm = value; 
    }

    /// <summary>
    /// A new lie value fetches the op's pose sheet and copies it into the displayed one, so mOp
    /// must be set first. Update does this by assigning SimOp beforehand.
    /// </summary>
    public double BendLie { 
      get => mBendLie;
      set {
        if (BA.Set(ref mBendLie, value))
          PoseSheet = mOp.GetPoseSheet(value);
      }
    }

    /// <summary>
    /// Only lower (non-IsUpper) mounts are affected.
    /// </summary>
    bool DieVisible { 
      set {
        if (BA.Set(ref mDieVisible, value) && mSetup != null)
          mSetup.Mounts.Where(a => !a.IsUpper).ForEach(a => a.IsVisible = value);
      }
    }

    /// <summary>
    /// The die group's transform combines the current I-axis value as Y with this value as Z. For
    /// example, I = 40 and H = 15 give Translation(0, 40, 15).
    /// </summary>
    double HAxisPosition { 
      set {
        if (BA.Set(ref mHAxisPosition, value) && mHAxisMech != null) {
          mHAxisMech.JValue = value;
          if (mDiesVM != null)
            mDiesVM.Xfm = Matrix3.Translation(0, mIAxisPosition, value);
        }
      }
    }

    double IAxisPosition { 
      set {
        if (BA.Set(ref mIAxisPosition, value)) {
          if (mDiesVM != null)
            mDiesVM.Xfm = Matrix3.Translation(0, value, 0);
          mHAxisPosition = double.NaN;
          mIAxisMech.JValue = value;
        }
      }
    }

    /// <summary>
    /// An insert watches the mount and adds a VM to the punch or die group chosen by IsUpper. A
    /// remove unwatches it and drops its VM from both the group and mMountVMs. Either way, all four
    /// derived mount lists are rebuilt.
    /// </summary>
    void OnMountsChanged(object sender, AListEventArgs e) {
      var mount = mSetup.Mounts[e.Index];
      var groupVM = ((GroupVModel)(mount.IsUpper?mPunchesVM:mDiesVM).GetChildVM(0));
      switch (e.Action) {
      case AListAction.Insert: 
        mount.PWatch(OnMountPropChanged);
        var mvm = new BendMountVM(mount) { Shading = mTech.Settings.View.ShowBPunch };
        groupVM.AddChild(mvm);
        mMountVMs.Add(mvm);
      break; case AListAction.Remove: 
        mount.PUnwatch(OnMountPropChanged);
        mMountVMs.Remove((BendMountVM)groupVM.RemoveByObj(mount));
      break;
      }
      RedoACBMounts();
      RedoWingDieMounts();
      RedoSpringDieMounts();
      RedoPneumaticHemHolderMounts();
    }

    /// <summary>
    /// Only a length change is handled, because ACB pairing depends on XSpan overlap.
    /// </summary>
    void OnMountPropChanged(object sender, EProp prop) {
      if (prop == EProp.Length) {
        RedoACBMounts();
      }
    }

    /// <summary>
    /// Copies transforms and meshes entry by entry into the existing entries that the entity VMs
    /// were built from, instead of replacing mPoseSheet. The loop runs over the new sheet's entry
    /// count.
    /// </summary>
    PoseSheet PoseSheet { 
      set {
        for (int i=0; i<value.Entries.Count; ++i) {
          var ent = mPoseSheet.Entries[i];
          var ent2 = value.Entries[i];
          ent.Xfm = ent2.Xfm;
          ent.Mesh = ent2.Mesh;
        }
      }
    }
    /// <summary>
    /// Hides or shows the upper mounts together with the frame, beam and bend-guard pieces. Show
    /// renders Inactive whenever the punch side is hidden or the part is absent on this machine.
    /// </summary>
    bool PunchVisible { 
      set {
        if (mPunchVisible == value)
          return;
        mPunchVisible = value;
        var @set = mTech.Settings.View;
        mSetup?.Mounts.Where(a => a.IsUpper).ForEach(a => a.IsVisible = value);
        var (mech, bm) = (mTech.SimMechanism, mTech.BMachine);

        void Show(string name, bool condition, EShading shading) => 
          mech.UpdateVisibility(name, mPunchVisible & condition ? shading : EShading.Inactive);
        Show("Frame", true, @set.ShowBMachineFrame);
        Show("Beam", true, @set.ShowBRam);
        Show("BendGuard", bm.HasBendGuard, @set.ShowBendGuard);
        Show("BendGuardCover", bm.HasBendGuard, @set.ShowBendGuard);
      }
    }

    /// <summary>
    /// Moves the punch group, the clamps and the ram joint. It then updates tool-specific mounts
    /// for the current step phase and lie, which requires mOp to be set.
    /// </summary>
    public double RamPosition {
      get => mRamPosition; 
      set {
        if (BA.Set(ref mRamPosition, value)) {
          var phase   = mTech.SimStep.Phase;
          var lie     = mTech.Frame.Lie;
          if (mPunchesVM != null)
            mPunchesVM.Xfm = Matrix3.Translation(0, 0, value);
          if (mClampVM != null)
            mClampVM.RamPosition = value;
          mRamMech.JValue = value;

          // Wing dies and ACB disks move only on non-hem ops and only in the phases their
          // predicates accept. Spring dies and hem holders are updated in every phase.
          if (!mWingDieMounts.IsBlank() && !mOp.IsHem && phase.IsWingDieMovingPhase()) 
            UpdateWingDies(phase, lie);
          if (!mSpringDieMounts.IsBlank()) 
            UpdateSpringHemDies(phase, lie);
          if (!mHemHolderMounts.IsBlank()) 
            UpdatePneumaticHemHolders(phase, lie);
          if (!mACBMounts.IsBlank() && !mOp.IsHem && phase.IsACBMovingPhase()) 
            UpdateACBDisks();
        }
      }
    }

    /// <summary>
    /// Y drives the wagon and Z drives the table; X is not used.
    /// </summary>
    Point3 SSPosition { 
      set {
        if (!FX.Set(ref mSSPosition, value))
          return;
        mSSWagon.JValue = value.Y;
        mSSTable.JValue = value.Z;
      }
    }

    /// <summary>
    /// The list is cleared in place, not set back to null. mPunchHeight is overwritten on every
    /// match, so the last paired sensor mount determines it.
    /// </summary>
    void RedoACBMounts() {
      mACBMounts?.Clear();
      foreach (var vm in mMountVMs) {
        BendMount mount = vm.Mount;
        if (mount.SensorPair != null) {
          var die = mSetup.Mounts.Where(a => a.Tool.Kind == BTool.EKind.Die).FirstOrDefault(a => a.XSpan.Overlaps(mount.XSpan));
          if (die != null) {
            (mACBMounts ?? (mACBMounts = new List<(BendMountVM, BendMount)>())).Add((vm, die));
            mPunchHeight = -mount.MountPt.Z + mount.Tool.Height;
          }
        }
      }
    }

    /// <summary>
    /// Replaces the clamp VM with a new instance appended at the end of mChildren, fills it from
    /// the current setup and restores the ram position, so mSetup must be set first.
    /// </summary>
    void RedoClamp() {
      mClampVM.Removed(this);
      mChildren.Remove(mClampVM);
      mChildren.Add(mClampVM = new ClampGroupVM(mTech.BMachine));
      mClampVM.IsVisible = mTech.Settings.View.ShowBClamps.On();
      ChildAdded();
      mClampVM.PopulateVMs(mSetup);
      mClampVM.RamPosition = RamPosition;
    }

    void RedoPneumaticHemHolderMounts() {
      // Also picks up mounts whose adapter mounts carry a pneumatic hem holder, so one mount can
      // appear in the list twice.
      mHemHolderMounts = mMountVMs.Where(vm => vm.Mount.Tool.IsPneumaticHemHolder).ToList();
      mHemHolderMounts.AddRange(mMountVMs.Where(vm => mSetup.GetAdapterMounts(vm.Mount).Any(a => a.Tool.IsPneumaticHemHolder)));
    }

    void RedoSpringDieMounts() {
      mSpringDieMounts = mMountVMs.Where(vm => vm.Mount.Tool.IsSpringHemDie).ToList();
    }

    void RedoWingDieMounts() {
      mWingDieMounts = mMountVMs.Where(vm => vm.Mount.Tool.IsWingDie).ToList();
    }

    BendSetup Setup { 
      set {
        // On clamp machines a null setup is replaced by a new BendSetup.
        if (value == null && mTech.BMachine.HasPunchClamps)
          value = new BendSetup(mTech);
        if (mSetup == value)
          return;

        BHub.ClearSelection();
        // The Setup setter can run before any child was requested, so it builds the tree itself
        // when needed.
        if (mDiesVM == null)
          GatherChildren();
        var dieVM  = ((GroupVModel)mDiesVM.GetChildVM(0));
        var punVM  = ((GroupVModel)mPunchesVM.GetChildVM(0));

        mMountVMs.Clear();
        // The old setup's watchers and mount VMs are removed before the new setup is attached.
        if (mSetup != null) {
          if (mTech.BMachine.HasPunchClamps)
            mSetup.PUnwatch(UpdatePunchClamps);
          mSetup.Mounts.Changed -= OnMountsChanged;
          mSetup.Mounts.ForEach(a => a.PUnwatch(OnMountPropChanged));
          dieVM.FlushChildren();
          punVM.FlushChildren();
        }

        if ((mSetup = value) != null) {
          foreach (BendMount mount in mSetup.Mounts) {
            var mvm  = new BendMountVM(mount);
            (mount.IsUpper ? punVM : dieVM).AddChild(mvm);
            mvm.Shading = mTech.Settings.View.ShowBPunch;
            mMountVMs.Add(mvm);
            mount.PWatch(OnMountPropChanged);

          }
          // The new setup is hooked the same way OnShow hooks it. Clamp machines also rebuild the
          // clamp VM from it.
          mSetup.Mounts.Changed += OnMountsChanged;
          if (mTech.BMachine.HasPunchClamps) {
            mSetup.PWatch(UpdatePunchClamps);
            RedoClamp();
          }
        }

        RedoACBMounts();
        RedoWingDieMounts();
        RedoSpringDieMounts();
        RedoPneumaticHemHolderMounts();
      }
    }

    /// <summary>
    /// Moves the property watcher to the new op and adopts its setup. It then clears the ram,
    /// I-axis and lie caches so the next Update pushes every value again.
    /// </summary>
    BendOp SimOp { 
      set {
        if (mOp == value) return; 
        mOp?.PUnwatch(OnPropChanged);
        Setup = (mOp = value).Setup;
        mOp.PWatch(OnPropChanged);

        mGaugePos = mGaugePos ?? new Point3[mOp.Owner.BMachine.BGCount];
        mBendLie = mRamPosition = mIAxisPosition = double.NaN;
        if (mSwivelHem != null)
          mSwivelHem.NVariant = mOp.UsingSwivelHem ? 1 : 0;

      }
    }

    /// <summary>
    /// The Toolmaster uses the frame shading when visible and present on the machine, otherwise
    /// Inactive.
    /// </summary>
    bool ToolmasterVisible {
      set {
        if (mToolmasterVisible == value)
          return;
        mToolmasterVisible = value;
        var (set, bm, mech) = (mTech.Settings.View, mTech.BMachine, mTech.SimMechanism);
        mech.UpdateVisibility("Toolmaster", value && bm.HasToolmaster ? set.ShowBMachineFrame : EShading.Inactive );

      }
    }

  //============================================================================
  // Public Functions
  //============================================================================
    public void Update(bool iForce = false) {
      if (iForce)
        mIAxisPosition = mRamPosition = mBendLie = double.NaN;

      var stage = mTech.SimStep;
      var lie = mTech.Frame.Lie;

      // Order matters!!  BendLie must refresh pose sheet. 
      // Modifies pose sheet entity positions
      Setup = (SimOp = mTech.SimOp).Setup;
      BendLie = stage.BendLie(lie);   
      var partXfm = stage.PartXfm(lie);
      // The cell VM may adjust the part transform by reference before it is applied.
      mCellVM?.Update(ref partXfm);
      PartSimXfm = partXfm;
      RamPosition = stage.RamPos(lie);        // Updates clamps
      IAxisPosition = stage.IAxisPos(lie);
      HAxisPosition = stage.HAxisPos(lie);
      SSPosition = stage.SSTablePos(lie);

      if (mSwivelUnit != null)
        mSwivelUnit.NVariant = mOp.UsingSwivelTool ? 1 : 0;

      mBGMinder.Set(mGaugePos = stage.GaugePos(lie));
      var @set  = mTech.Settings.View;
      if (mBendAid != null) {
        Point3[] pts = stage.BendAidPos(lie);
        for (int i=0; i<mBendAid.GetLength(0); ++i) {
          Point3 pt = pts[i];
          for (int k=0; k<3; ++k) {
            var mech = mBendAid[i,k];
            if (mech != null)
              mech.JValue = k==0 ? pt.X : k==1 ? pt.Z : pt.Y;
          }
        }
        // This writes back to the view settings, switching bend-aid display to Alpha when the op
        // enables bend aid but the display is off.
        if (!@set.ShowBendAid.On() && mOp.IsBAEnabled)
          @set.ShowBendAid = EShading.Alpha;
      }
         
      // Both lasers start at the park position. On laser ops with a stage position, they follow pf
      // instead, and on tandem machines the back laser copies the front. Example: park 500 and
      // shift 20 give JValue 520.
      if (!mACBFront.IsEmpty) {
        double[] pf = null;
        double simXShift = mTech.BMachine.ACBLaser.GetXSimShift(ELCBWhich.Front);
        double parkFrontX = mTech.BMachine.ACBLaser.ParkPosition;
        double parkBackX = parkFrontX;
        bool multiZoneLaser = mTech.BMachine.IsTandem;

        if (mOp.ACBSystem == EACBSystem.Laser) {
          pf = stage.ACBLaserPos(lie);
          if (pf != null) {
            parkFrontX = pf[0];
            parkBackX  = multiZoneLaser ? parkFrontX : pf[1];
          }
        }

        mACBFront.JValue = parkFrontX + simXShift;
        mACBBack.JValue  = parkBackX + simXShift;
        if (mACBChainF != null) {
          // The chains are offset by half the table length: X = 500 on a 3000 table gives 2000.
          mACBChainF.XPosition = parkFrontX + mTech.BMachine.TableLength/2;
        }
        if (mACBChainR != null) {
          mACBChainR.XPosition = parkBackX + mTech.BMachine.TableLength/2;
        }
        // The second tandem pair defaults to the negated park position, or takes pf[1] when the
        // stage supplies positions.
        if (mTech.BMachine.IsTandem) {
          double simXShift2 = mTech.BMachine.ACBLaser.GetXSimShift(ELCBWhich.Front2);
          parkFrontX = parkBackX = -mTech.BMachine.ACBLaser.ParkPosition;
          if (pf != null) {
            parkFrontX = parkBackX = pf[1];
          }
          mACBFront2.JValue = parkFrontX + simXShift2;
          mACBBack2.JValue  = parkBackX + simXShift2;
        }
      }

      mLaserTrace?.SetFrame(stage, lie);
      if (mSetup != null && mGuard != null) {
        mGuard.JValue = mSetup.PunchHeight;
      }

      // Collision colouring and the debug crash model are skipped while thumbnailing.
      if (!mTech.Thumbnailing) {
        switch (mTech.SimStage) {
          case BendOp     op : op.SetCollisionColors(stage.Phase, lie, mTech.SimStage!=mLastStageColored); break;
          case BCStage bs    : bs.SetCollisionColors(); break;
        }
        mLastStageColored = mTech.SimStage;

        if (Debug.ShowBendCrash)
          mTech.Crasher.RenderDebugModel(mTech.Frame);
      }

      mTestVM?.Update();
    }

    /// <summary>
    /// Each paired disk receives the ram position minus mPunchHeight together with its overlapping
    /// die.
    /// </summary>
    void UpdateACBDisks() =>
        mACBMounts.ForEach(a => a.Item1.UpdateACBDisk(a.Item2, mRamPosition - mPunchHeight));

    /// <summary>
    /// Only Count changes are handled. A different clamp count rebuilds the clamp VM, and an equal
    /// count only moves the clamps to the setup's positions.
    /// </summary>
    void UpdatePunchClamps(object sender, EProp prop) {
      switch (prop) {
        case Count: if (mTech.BMachine.HasPunchClamps) {
          if (mSetup.ClampCount != mClampVM.Count) {
            RedoClamp();
          } else {
            mClampVM.UpdateXPosition(mSetup.ClampPos);
          }
        } break;
      }
    }

    /// <summary>
    /// For hem ops, zSmall is 2*(Radius + Thickness); for example, radius 1 and thickness 2 give 6.
    /// Otherwise zSmall is 0. Each phase then selects zSmall, dzBig, 0 or a lie-based blend of two
    /// of them.
    /// </summary>
    void UpdatePneumaticHemHolders(EBPhase phase, double lie) {
      bool isHem = mOp.IsHem;
      float dzBig = mOp.PneumaticHemDZ;
      bool bigFirst = isHem;

      double zSmall = 0;
      if (bigFirst) {
        zSmall += 2 * (mOp.Radius + mOp.Tech.Thickness);
      }

      double zSpring;
      switch(phase) {
        case EBPhase.PartInsert:
          zSpring = bigFirst ? dzBig : zSmall;
        break;
        case EBPhase.PartRotate: zSpring = bigFirst ? 0 : lie.Along(zSmall, dzBig); break;

        case EBPhase.Bending:
          zSpring = bigFirst ? lie.Along(dzBig, zSmall) : zSmall;
        break;
        case EBPhase.OverBending: zSpring = zSmall; break;
        case EBPhase.Decompress: zSpring = zSmall; break;
        case EBPhase.PressHold: zSpring = zSmall; break;
        case EBPhase.UpRelease: zSpring = bigFirst ? lie.Along(zSmall, dzBig) : zSmall; break;
        case EBPhase.UpOpen:
          zSpring = bigFirst ? lie.Along(dzBig, 0) : zSmall;
        break;
        case EBPhase.PartExtract: zSpring = bigFirst ? 0 : zSmall; break;
        default: zSpring = bigFirst ? dzBig : zSmall; break;
      }

      // mzSpring is shared with the spring hem dies, so a value stored by one method can match a
      // value requested by the other.
      if (BA.Set(ref mzSpring, zSpring)) {
        mHemHolderMounts.ForEach(a => a.UpdateHemHolder(zSpring));
      } 
    }

    /// <summary>
    /// The spring offset is -SpringHemDZ, raised on hem ops by 2*(Radius + Thickness); for example,
    /// 10, 1 and 2 give -4. Phases outside the switch restore zNormal, which is 0.
    /// </summary>
    void UpdateSpringHemDies(EBPhase phase, double lie) {
      double zNormal = 0;
      double zSpring = -mOp.SpringHemDZ;
      if (mOp.IsHem) {
        zSpring += 2 * (mOp.Radius + mOp.Tech.Thickness);
      }
      double z;
      switch(phase) {
        case EBPhase.Bending: z = mOp.IsHem ? lie.Along(zNormal, zSpring) : zSpring;      break;
        case EBPhase.SpringDown: z = lie.Along(zNormal, zSpring); break;
        case EBPhase.OverBending: z = zSpring; break;
        case EBPhase.Decompress: z = zSpring; break;
        case EBPhase.PressHold: z = zSpring; break;
        case EBPhase.UpRelease: z = lie.Along(zSpring, zNormal); break;
        default: z = zNormal; break;
      }
      if (BA.Set(ref mzSpring, z)) {
        mSpringDieMounts.ForEach(a => a.UpdateSpringDie(z));
      } 
    }

    /// <summary>
    /// UpOpen blends from the end-turn angle only when the op has no UpRelease step. Phases outside
    /// the three named ones use mBendLie between the start and end angles. Each mount receives half
    /// the angle, and nothing is pushed unless the angle differs from the last one by the EQ test.
    /// </summary>
    void UpdateWingDies(EBPhase phase, double lie) {
      double angle = phase == EBPhase.PartInsert ? lie.Along(0, mOp.StartTurnAngle) :
          phase == EBPhase.UpRelease ? lie.Along(mOp.EndTurnAngle, 0) : 
          phase == EBPhase.UpOpen ? ((mOp[EBPhase.UpRelease] == null) ? lie.Along(mOp.EndTurnAngle, 0) : 0) : 
          mBendLie.Along(mOp.StartTurnAngle, mOp.EndTurnAngle); 

      if (!angle.EQ(mWingAngle)) {
        foreach (var vm in mWingDieMounts) {
          vm.UpdateWingDie(angle/2);
        }
        mWingAngle = angle;
      }
    }

  //============================================================================
  // Helper functions
  //============================================================================
    Mechanism     FindMech(string name) => mTech.SimMechanism.FindChild(name) ?? Mechanism.Dummy;
  }
}
