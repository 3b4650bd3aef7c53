/*
 * Snapshots a BendTech's setups, ops, gauges and minimum machine needs so they can be reapplied to
 * a newly built tech. TrySetSequence has to run first: it clears the flags and binds each stored
 * Op to a matching BendOp through NewOp. ApplyFlipAndSkip, ApplySetup and ApplyGauging then write
 * into those bound ops. Each step that succeeds ORs its bit into Flags, so the caller can tell
 * which parts were restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Flux
{
  #region BendTechMemo

  /// <summary>
  /// A copy of the interesting aspects of a BendTech, in a form that survives
  /// after the BendTech has been deleted. Used to implement 'Undo'.
  /// </summary>
  public class BendTechMemo
  {
    #region Class EFlags

    /// <summary>
    /// Bits combine. TrySetSequence clears them all, and each Apply method adds its own bit.
    /// </summary>
    [Flags]
    public enum EFlags
    {
      Sequence       = 1,
      FlipState      = 2,
      Setup          = 4,
      Gauging        = 8,
      PartialGauging = 16
    }

    #endregion

    #region Class Mount

    private class Mount
    {
      #region Fields

      private BTool mTool;
      private Point3 mMountPt;
      private bool mFlipped;
      private List<BTool.Piece> mPieces;

      #endregion


      #region Constructor

      public
      Mount(BendMount m)
      {
        mTool   = m.Tool;
        mMountPt= m.MountPt;
        mFlipped= m.IsFlipped;
        // The piece list is copied, so later changes to the source mount's list do not reach the
        // memo.
        mPieces = new List<BTool.Piece>(m.Pieces);
      }

      #endregion


      #region Methods

      /// <summary>
      /// Builds a new BendMount under owner. With noACB set and a gauging piece present, it
      /// composes a no-gauging replacement one unit shorter. If that replacement's length does not
      /// equal the original, it returns null, and Setup.Clone and ApplySetup then give up.
      /// </summary>
      public BendMount
      Clone(BendSetup owner, bool noACB)
      {
        BendMount mount = new BendMount(owner, mTool, mPieces, mMountPt, mFlipped);

        if (noACB)
        {
          if (mPieces.Any(a => a.Kind == BTool.EPiece.Gauging))
          {
            BendMount comp = BendMount.Compose(mTool, owner, mount, mount.Length-1, 
              EMountFlags.NoGauging | EMountFlags.Longer | EMountFlags.CopyEars);

            if (!comp.Length.EQ(mount.Length))
              return null;

            comp.CopyPiecesTo(mount);
          }
        }

        return mount;
      }

      #endregion
    }

    #endregion

    #region Class Setup

    /// <summary>
    /// Contains interesting aspects of a BendSetup.
    /// </summary>
    private class Setup
    {
      #region Fields

      private List<Mount> mMounts;

      #endregion


      #region Constructor

      public
      Setup(BendSetup s)
      {
        mMounts = new List<Mount>(s.Mounts.Select(a => new Mount(a)));
      }

      #endregion


      #region Methods

      /// <summary>
      /// Create a copy of this setup.
      /// </summary>
      public BendSetup
      Clone(BendTech tech)
      {
        var mc = tech.BMachine;
        // True only when the machine has neither classic nor wireless ACB.
        var bNoACB = !mc.HasACBClassic && !mc.HasACBWireless;
        var setup  = new BendSetup(tech);

        foreach (var m in mMounts)
        {
          var mount = m.Clone(setup, bNoACB);

          // One mount that cannot be rebuilt discards the whole setup.
          if (mount == null)
            return null;

          setup.Mounts.Add(mount);
        }

        return setup;
      }

      #endregion
    }

    /// <summary>
    /// Contains interesting aspects of a Gauge.
    /// </summary>
    private class Gauge
    {
      #region Fields

      public  readonly Point3 Pt;
      public  readonly int    Surface;
      public  Vector3f[]      Retract;

      #endregion


      #region Constructor

      public
      Gauge(BGPos pos)
      {
        Pt      = (Point3)pos.Vec;
        Surface = pos.NSurface;
        Retract = pos.Retract;

        // A gauge that is not engaged keeps its surface and retraction but stores Point3.Nil as
        // its point.
        if (!pos.IsEngaged)
          Pt = Point3.Nil;
      }

      #endregion
    }

    /// <summary>
    /// Contains interesting aspects of a BendOp.
    /// </summary>
    private class Op
    {
      #region Fields

      public BendOp       NewOp;

      private int         mnSetup = -1;
      private Point3      mMappingPt;
      private bool        mFlipped;
      private bool        mSkipped;
      private List<Gauge> mGauges;
      private List<int>   mBendId;
      private List<int>   mPhases;

      #endregion


      #region Constructor

      public
      Op(BendOp op)
      {
        // Stored as an index because the old setup objects are replaced; ApplyMappingPt uses it to
        // pick from the new setup array.
        mnSetup    = op.Owner.Setups.IndexOf(op.Setup);
        mMappingPt = op.MappingPt;
        mFlipped   = op.IsFlipped;
        mSkipped   = op.IsSkipped;
        mGauges    = new List<Gauge>(op.Gauges.Select(a => new Gauge(a)));
        // Bendline UIDs and phases together form the key that FindMatch compares.
        mBendId    = new List<int>(op.Flexes.Select(a => a.BendlineUID));
        mPhases    = new List<int>(op.Phases);
      }

      #endregion


      #region Methods

      /// <summary>
      /// Returns true if either the skip or the flip value had to change; values already equal
      /// count as no change.
      /// </summary>
      public bool
      ApplyFlipAndSkip()
      {
        bool b = false;

        if (NewOp.IsSkipped != mSkipped)
        {
          NewOp.IsSkipped = mSkipped;
          b = true;
        }

        if (NewOp.IsFlipped != mFlipped)
        {
          NewOp.IsFlipped = mFlipped;
          b = true;
        }

        return b;
      }

      public void
      ApplyMappingPt(BendSetup[] setups)
      {
        // An index outside the new array, such as -1, leaves the op without a setup.
        if (mnSetup.Between(0, setups.Length-1))
          NewOp.Setup = setups[mnSetup];
        else
          NewOp.Setup = null;

        NewOp.MappingPt = mMappingPt;

        // When the restored setup and mapping point give a punch or die span error, DoAssignSetup
        // is called with null.
        if (NewOp.ErrPunchSpan || NewOp.ErrDieSpan)
          NewOp.DoAssignSetup(null);
      }

      /// <summary>
      /// Needs at least two stored gauges and uses only the first two. Surfaces are passed only
      /// when gauging is similar. A crash, stroke or missing-gauge error counts as failure, and any
      /// failure falls back to DoPositionGauges.
      /// </summary>
      public bool
      ApplyBG(BGPlacer bgp, bool similar)
      {
        int[] indices = null;

        if (mGauges.Count < 2)
          return false;

        if (similar) 
          indices = new[] { mGauges[0].Surface, mGauges[1].Surface };

        var pts = new[] {mGauges[0].Pt, mGauges[1].Pt};

        bool b = bgp.AutoPlace(NewOp, pts, indices);

        if (b)
        {
          // Retractions are copied only when the new op has more than one gauge, so indices 0 and
          // 1 exist.
          if (NewOp.Gauges.Length > 1)
          {
            for (int i = 0; i < 2; i++)
              NewOp.Gauges[i].SetRetraction(mGauges[i].Retract, false);
          }

          if (NewOp.ErrBGorBGToolCrash || NewOp.ErrBGStroke || NewOp.ErrBGMissing)
            b = false;
        }

        if (!b)
          NewOp.DoPositionGauges();

        return b;
      }

      /// <summary>
      /// Scans linearly and returns the first op whose bendline UID list and phase list both equal
      /// the stored ones, or null.
      /// </summary>
      public BendOp
      FindMatch(BendTech tech)
      {
        foreach (BendOp op in tech.Ops)
        {
          var id      = new List<int>(op.Flexes.Select(a => a.BendlineUID));
          var phases  = new List<int>(op.Phases);

          if (id.EQ(mBendId) && phases.EQ(mPhases))
            return op;
        }

        return null;
      }

      #endregion
    }

    #endregion

    #region Fields

    private EFlags        mFlags;
    private List<Setup>   mSetups;
    private List<Op>      mOps;
    
    /// MC type of the previous tech.
    private BendMachine   mMC0;

    /// Type of inventory table used by previous tech.
    private string mTL0;

    /// Minimum required open height. We're not interested in the actual machine settings,
    /// which will be copied from the previous tech at 'Undo' time. We want to know what
    /// the ops require, minimum.
    private double        mOpenHeight;

    /// Ditto table length.
    private double        mTableLength;

    /// Ditto IAxis
    private bool          mUsesIAxis;

    #endregion


    #region Constructor

    public
    BendTechMemo(BendTech tech)
    {
      mMC0      = tech.BMachine;

      // --------------------------------------
      // First, inventory everything of use to us.
      // --------------------------------------
      mSetups   = new List<Setup>(tech.Setups.Select(a => new Setup(a)));
      mOps      = new List<Op>(tech.Ops.Select(a => new Op(a)));

      // For example, punch 100 and die 60 need at least 172. MaxOrDefault covers a tech with no
      // ops.
      mOpenHeight   = tech.Ops.MaxOrDefault(a => a.PunchHeight + a.DieHeight + 12);
      mTableLength  = tech.Setups.MaxOrDefault(a => a.Bound.XSpan.Length);
      mUsesIAxis    = tech.Ops.Any(a => !a.IAxisPosition.IsZero());
      mTL0          = tech.Inventory.Name;
    }

    #endregion


    #region Properties

    /// <summary>
    /// Things that did work.
    /// </summary>
    public EFlags
    Flags
    {
      get { return mFlags; }
    }

    public bool
    HadACB
    {
      get { return mMC0.HasACBClassic || mMC0.HasACBLaser; }
    }

    public bool
    IsMCTandem
    {
      get { return mMC0.IsTandem; }
    }

    public bool
    NoSetups
    {
      get { return mSetups.Count == 0; }
    }

    #endregion


    #region Methods

    /// <summary>
    /// Try to restore the flip and skip state of each BendOp.
    /// </summary>
    public bool
    ApplyFlipAndSkip(BendTech tech)
    {
      bool b = false;

      foreach (var op in mOps)
      {
        b |= op.ApplyFlipAndSkip();
      }

      if (b)
        mFlags |= EFlags.FlipState;

      return b;
    }

    /// <summary>
    /// Try to figure where each BendOp would gauge.
    /// </summary>
    public void
    ApplyGauging(BendTech tech)
    {
      BendMachine mc = tech.BMachine;
      // Decides whether stored gauge surfaces can be reused on the new machine.
      bool b = mMC0.GaugingSimilarTo(mc);
      bool bOne   = false;
      // bAll starts from b, so when gauging is not similar, only PartialGauging can ever be set.
      bool bAll   = b;

      var bgp = new BGPlacer(tech);

      foreach (var op in mOps)
      {
        if (op.ApplyBG(bgp, b))
          bOne = true;

        else 
          bAll = false;
      }

      if (bAll)
        mFlags |= EFlags.Gauging;

      else if (bOne)
        mFlags |= EFlags.PartialGauging;
    }

    /// <summary>
    /// Try to create, from the inventory, setups similar to what is stored in this object.
    /// </summary>
    public bool
    ApplySetup(BendTech tech)
    {
      var mc        = tech.BMachine;
      // Every machine check below returns false before tech is touched.
      if (mc.OpenHeight < mOpenHeight)
        return false;

      // Allows 50 of slack: a stored 3100 passes on a 3050 table, but fails on 3040 because
      // 3040+50=3090 is less than 3100.
      if (mc.TableLength+50 < mTableLength)
        return false;

      if (!mMC0.PunchValency.EQ(mc.PunchValency))
        return false;

      if (!mMC0.DieValency.EQ(mc.DieValency))
        return false;

      if (mUsesIAxis && !mc.HasIAxis)
        return false;

      // The inventory table name must match the stored one under EqualsIC.
      if (!tech.Inventory.Name.EqualsIC(mTL0))
        return false;

      // NonNull drops failed clones, so a shorter array means at least one setup could not be
      // rebuilt. The tech's setups are replaced only after all have succeeded.
      var setups = mSetups.Select(a => a.Clone(tech)).NonNull().ToArray();
      if (setups.Length != mSetups.Count)
        return false;

      tech.Setups.Clear();
      tech.Setups.AddM(setups);

      foreach (var op in mOps)
      {
        op.ApplyMappingPt(setups);
      }

      mFlags |= EFlags.Setup;
      return true;
    }

    /// <summary>
    /// Try to decide which BendOp in the previous tech corresponds to which BendOp in the 
    /// newly parsed program.
    /// </summary>
    public List<BendOp>
    TrySetSequence(BendTech tech)
    {
      // Clears flags left over from any earlier restore attempt.
      mFlags = 0;

      // Matching needs the same number of ops on both sides.
      if (tech.Ops.Count != mOps.Count)
        return null;

      // Distinct removes a new op claimed by two stored ops. Since the count must still equal
      // tech.Ops.Count, nothing was dropped, so seq[i] is the match for mOps[i].
      var seq = mOps.Select(a => a.FindMatch(tech)).NonNull().Distinct().ToList();

      if (tech.Ops.Count != seq.Count)
        return null;

      for (int i = 0; i < mOps.Count; i++)
      {
        mOps[i].NewOp = seq[i];
      }

      mFlags |= EFlags.Sequence;
      return seq;
    }

    #endregion
  }

  #endregion
}
