/*
 * Decides where and how finished parts are put down: it picks a pallet or shelf, computes drop
 * poses for each deposit pattern, and settles parts onto the floor, a wall, a separator or each
 * other. Collision searches, mostly binary searches on a Collider, do the settling. Initialize is
 * the main entry: it resets the plan, chooses a pallet through AddPallet, builds one or two plan
 * parts from ComputeDropCS and then refines them. The cached shelf (mShelf) is shared by most
 * methods through Shelf and Pallet, and PalletChanged clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
  public class BDepositExpert
  {
    // Attributes.
    private BCComponent    mShelf;
    /// <summary>
    /// Key in the owner's settings dictionary. Its value "1" makes Initialize choose the Simple
    /// pattern for jaw grippers instead of Manual.
    /// </summary>
    public const string    JAWDROPSIMPLE = "JAWDROPSIMPLE";
    private readonly Polyhedron   mHull;
    private readonly Collider     mColl;
    private readonly PoseSheet    mSheet;
    private readonly BendTech     mTech;
    private readonly BCellTech    mCell;
    private readonly BDepositPlan mPlan;
    private readonly Model3       mModel;
    /// <summary>
    /// String settings from the tech owner, such as DROPPALLET, DROPPALLETPOS, SEPARATOR and
    /// PARTCONVEYOR. GetB treats only the exact value "1" as true.
    /// </summary>
    private readonly Dictionary<string, string> mDict;

    /// <summary>
    /// Takes these references from the cell once. If the cell later gets a different tech, model or
    /// plan object, this instance keeps the old ones.
    /// </summary>
    public BDepositExpert(BCellTech cell)
    {
      mCell  = cell                            ;
      mTech  = mCell.Tech                      ;
      mModel = mTech.Model                     ;
      mHull  = mModel.ConvexHull               ;
      mSheet = mTech.LastOp.OnePoseSheet       ;
      mDict  = mTech.Owner.Info.Dict           ;
      mPlan  = mCell.DPlan                     ;
      mColl  = mModel.FoldedMeshCollider       ;
    }
    /// <summary>
    /// Lists each deposit pattern with an enable flag and a numeric reason code. l holds the
    /// model's three bounding-box sizes in Sorted order, and the Weave and Basket tests read its
    /// last two entries.
    /// </summary>
    public IEnumerable<(EBDeposit pattern, bool enable, int reason)> Patterns
    {
      get
      {
        var    j    = mCell.UsingJawGripper              ;
        var    u    = mModel.Bound.Size                  ;
        var    l    = new[] { u.X, u.Y, u.Z }.Sorted().ToList() ;
        var    list = new List<(EBDeposit pattern, bool ok, int reason)>() ;
        void f(EBDeposit pattern, bool enable, int reason) => list.Add((pattern, enable, reason)) ;

        f(EBDeposit.Simple           , true                 , 4260) ;
        // Weave is left out entirely for jaw grippers. Otherwise it is enabled only when l[2]
        // exceeds 1.75 × l[1]. For example, l[1] = 400 needs l[2] > 700.
        if (!j) f(EBDeposit.Weave           , l[2] > l[1] * 1.75f, 4734) ;
                f(EBDeposit.Alternating     , !j                 , 4260) ;
                f(EBDeposit.AlternatingBatch, !j                 , 4260) ;
                // Basket is enabled only when both of the two last sorted sizes are under 500.
                f(EBDeposit.Basket          , l[2] < 500 && l[1] < 500, 4261) ;
                f(EBDeposit.Conveyor        , true                 , 4260) ;
                f(EBDeposit.Inclined        , !j                 , 4260) ;
                f(EBDeposit.InclinedPair    , !j                 , 4260) ;
                f(EBDeposit.Manual          , !j                 , 4260) ;

        return list ;
      }
    }
    /// <summary>
    /// Returns the deposit shelf, reusing a component when one fits. The order is: the first
    /// deposit's current shelf, then a non-pickup component holding a size-filtered pallet, then a
    /// config deposit component, then any non-pickup component with a usable pallet. Only when none
    /// of these match does it create and place a new pallet component. force, if given, narrows
    /// every candidate list to that pallet.
    /// </summary>
    public BCComponent AddPallet(IBPallet force = null)
    {
      // all ignores the size check (GetPallets(false)), while bigEnough keeps only pallets whose
      // floor fits the part, unless none fit. CanUse drops pallets of the wrong kind for the plan.
      var all      = GetPallets(false).Where(item => CanUse(item as BPallet) && (force == null || force == item)).Cast<BPallet>().ToArray() ;
      var bigEnough= GetPallets(true ) .Where(item => CanUse(item as BPallet) && (force == null || force == item)).Cast<BPallet>().ToArray() ;
      var    same   = mCell.Deposits.SafeGet(0)?.Shelf ;
      if (all.Contains(same?.Item)) return SetPallet(same) ;
      var    fore   = mCell.Components.FirstOrDefault(a => !a.ForPickup && bigEnough.Contains(a.Item)) ;
      if (fore != null) return SetPallet(fore) ;
      var    prio   = mCell.Components.FirstOrDefault(a => a.ForDeposit && a != null && a.IsFromConfig && !a.ForPickup && all.Contains(a.Item)) ;
      if (prio != null) return SetPallet(prio) ;
      var    othe   = mCell.Components.FirstOrDefault(a => !a.ForPickup && all.Contains(a.Item)) ;
      if (othe != null) return SetPallet(othe) ;

      // Optional pallet name from settings. It only breaks ties in the inclined and general cases.
      var    prefer = mDict.SafeGet("DROPPALLET") ;
      BPallet pallet ;
      // First() and aa[0] need at least one matching pallet. On an empty sequence they throw.
      if (mPlan.IsBasket)
        pallet      = BStorage.All.OfType<BPallet>().First(a => a.IsBasket) ;
      else if (mPlan.IsConveyor)
        pallet      = BStorage.All.OfType<BPallet>().First(a => a.IsConveyor) ;
      else if (mPlan.IsInclined)
      {
        var  aa     = BStorage.All.OfType<BPallet>().Where(a => a.Inclined).ToArray() ;
        pallet      = aa.FirstOrDefault(b => b.Name.EqualsIC(prefer)) ?? aa[0] ;
      }
      else
      {
        // Size-filtered pallets excluding Id 2011 and any name containing "AGV". The preferred
        // name wins, otherwise the smallest-area entry that GetPallets put first.
        var  aa     = GetPallets(true).Except(a => a.Id == 2011 || a.Name.Contains("AGV")).ToArray() ;
        pallet      = aa.FirstOrDefault(b => b.Name.EqualsIC(prefer)) ?? aa[0] ;
      }
      if (force != null) pallet = (BPallet)force ;
      // Default spot is 200 beyond the pallet's depth from the rail's minimum Y. For example,
      // RailDY.Min = 0 and Size.Y = 1200 give Y = -1400, and a jaw gripper moves it to -1800.
      var    pos   = new Point3(100, mCell.RailDY.Min - pallet.Size.Y - 200, (float)mCell.ZFloor);
      if (mCell.UsingJawGripper) pos.Y -= 400;

      // A non-blank DROPPALLETPOS replaces the computed position with a parsed 2D point at floor
      // height.
      var    pp    = mDict.SafeGet("DROPPALLETPOS") ;
      if (!pp.IsBlank()) pos = new Point2(pp).ToPoint3(mCell.ZFloor) ;

      var    comp  = new BCComponent(mCell, pallet, new CoordSystem(pos));
      comp.ForDeposit = true;
      mCell.Components.Add(comp);
      comp.ShiftToAvoidCollision();

      return SetPallet(comp);

      // Makes comp the only ForDeposit component and drops the previous non-config deposit
      // component. mShelf must be set before AddSeparatorShelf runs, because that method reads
      // Shelf, and an unset cache would send Shelf back into AddPallet.
      BCComponent SetPallet(BCComponent comp)
      {
        var    dept = mCell.Components.FirstOrDefault(a => a.ForDeposit) ;
        if (dept != null && dept != comp && !dept.IsFromConfig) mCell.Components.Remove(dept);
        mCell.Components.ForEach(a => a.ForDeposit = a == comp) ;
        mShelf        = comp ;
        pallet        = mShelf.Item as BPallet ;
        AddSeparatorShelf(mPlan.UsesSeparator) ;
        return comp ;
      }
    }
    /// <summary>
    /// A pallet counts only if its kind matches the plan kind (basket, conveyor or inclined). Plain
    /// plans need CouldDeposit instead.
    /// </summary>
    private bool CanUse(BPallet pallet)
    {
      if (pallet == null) return false ;
      if (mPlan.IsBasket)   return pallet.IsBasket ;
      if (mPlan.IsConveyor) return pallet.IsConveyor ;
      if (mPlan.IsInclined) return pallet.Inclined ;
      return pallet.CouldDeposit ;
    }
    /// <summary>
    /// Keeps the separator-sheet component in step with add. With false it removes any existing one
    /// and returns null. With true it returns the existing one, or builds a new one beside the
    /// shelf.
    /// </summary>
    public BCComponent AddSeparatorShelf(bool add)
    {
      var    exist  = mCell.Components.FirstOrDefault(a => a.HasSeparatorSheet);
      if (!add) { mCell.Components.Remove(exist) ; return null ; }
      if (exist != null) return exist ;

      var    xshelf = this.Shelf;
      var    pallet = this.Pallet;
      var    shelf  = xshelf ;
      var    xfm    = shelf.Xfm.ToCS() ;
      // Offsets along X by the pallet's length plus 100, using Size.Y when the shelf is turned
      // 90°. For example, Size.X = 1200 unturned gives +1300.
      var    offs   = shelf.IsTurned90 ? pallet.Size.Y : pallet.Size.X ;
      xfm         += new Vector3(offs + 100, 0, 0);
      var    sheet  = pallet;

      // An immovable pallet cannot hold the sheet. The movable pallet whose floor area is closest
      // takes its place and is turned 90° when its long floor axis differs.
      if (pallet.IsImmovable)
      {
        sheet = BStorage.All.OfType<BPallet>().Where(a => !a.IsImmovable).OrderBy(a => Math.Abs(a.Floor.Area - Pallet.Floor.Area)).First() ;
        // Checking difference in X, Y dimension because tholder is square, so uxdt doesn't work.
        var    extapos = pallet.Floor.Size.X > pallet.Floor.Size.Y ;
        var    extbpos = sheet.Floor.Size.X > sheet.Floor.Size.Y ;
        if (extapos != extbpos) xfm *= Matrix3.ZRotation(xfm.Org, Math.PI / 2) ;
      }
      exist       = new BCComponent(mCell, sheet, xfm);
      exist.HasSeparatorSheet = true;
      // For the immovable case, the new component is pushed along X until its minimum X sits 100
      // past the shelf's maximum X.
      if (pallet.IsImmovable) { var a = Shelf.Bound; var b = exist.Bound ; exist.Xfm *= Matrix3.Translation(a.XMax - b.XMin + 100, 0, 0) ; }
      mCell.Components.Add(exist);

      return exist;
    }
    /// <summary>
    /// Tests whether posTop resting on posBot is stable. It drops the top part tilted by 1° about
    /// +Y, -Y, +X and -X, each both in place and with a 3×thickness slide. Any of the 8 probes
    /// settling more than 0.25 below the reference height means unstable.
    /// </summary>
    public bool CheckStability(CoordSystem posBot, CoordSystem posTop)
    {
      var     angl  = 1.D2R();
      // Slide distance for the second probe of each tilt. For example, thickness 2 gives 6.
      var     thic  = mTech.Thickness * 3d ;
			var     eps   = 0.25 ;
      var     zref  = DropOnTop(posBot, posTop, mPlan.IsAlternating).Org.Z;
      for (var i = 0; i != 4; ++i)
      {
        var a     = i == 0 ? Matrix3.Rotation(EAxis.Y,  angl) : 
                    i == 1 ? Matrix3.Rotation(EAxis.Y, -angl) :
                    i == 2 ? Matrix3.Rotation(EAxis.X,  angl) :
                             Matrix3.Rotation(EAxis.X, -angl);
        var     r     = DropOnTop(posBot, posTop * a).Org.Z;
				if (r < zref - eps) return false ;
        var b     = i == 0 ? Matrix3.Rotation(EAxis.Y,  angl) * Matrix3.Translation(thic, 0 , 0   ) : 
                    i == 1 ? Matrix3.Rotation(EAxis.Y, -angl) * Matrix3.Translation(-thic, 0, 0   ) : 
                    i == 2 ? Matrix3.Rotation(EAxis.X, -angl) * Matrix3.Translation(0, thic , 0   ) : 
                             Matrix3.Rotation(EAxis.X,  angl) * Matrix3.Translation(0, -thic, 0   ) ;
                 r     = DropOnTop(posBot, posTop * b).Org.Z;
				if (r < zref - eps) return false ;
      }
      return true;
    }
    /// <summary>
    /// Builds the gripper pose at deposit time and sends it to the pattern-specific drop
    /// computation. When a regrip is given, the regrip's retake pose is used and marked as holding.
    /// Otherwise the last grip stage of the last operation is used.
    /// </summary>
    public CoordSystem ComputeDropCS(bool rotate, BCRegrip regrip = null)
    {
      BRobotPose pose ;
      if (regrip != null)
      {
        pose = new BRegripStepComputer(regrip).PRetake.Clone();
        pose.Holding = true ;
      }
      else
      {
        pose      = new BRobotPose(mTech.LastOp, EGripStage.Last, 1);
        pose.PartXfm  = mTech.LastOp.OnePoseSheet.XfmToMC;
      }

      // Weave reuses the standard drop with the rotate flag XORed with the shelf's 90° turn and
      // the pallet's tall-narrow flag. For example, turned = true with the other two false
      // rotates. Simple uses the jaw drop only with a jaw gripper, and every remaining pattern
      // uses the standard drop.
      return
          mCell.DPlan.Pattern == EBDeposit.Inclined ||
          mCell.DPlan.Pattern == EBDeposit.InclinedPair      ? ComputeInclinedDrop  (pose, rotate                 )
        : mCell.DPlan.Pattern == EBDeposit.Basket            ? ComputeBasketDrop    (pose                         )
        : mCell.DPlan.Pattern == EBDeposit.Conveyor          ? ComputeConveyorDrop  (pose                         )
        : mCell.DPlan.Pattern == EBDeposit.Weave             ? ComputeStandardDrop  (pose, 
                                                               (Shelf.IsTurned90 ^ ((BPallet)Shelf.Item).IsTallNarrow) ^ rotate)
        : mCell.DPlan.Pattern == EBDeposit.Simple                   
                && mCell.UsingJawGripper                     ? ComputeJawDrop       (pose                         )
        : ComputeStandardDrop(pose, rotate);
    }
    /// <summary>
    /// Record additional spacing needed for two-part deposits as compared to vmodel.
    /// </summary>
    public Vector3 ComputeTouchingPitch()
    {
      // Takes the maximum of the per-part touching distances, then with two or more parts raises
      // the stacking component by the height each part gains when dropped on the other.
      var     plan  = mCell.DPlan ;
      var     zero  = Vector3.Zero;
      var     xadj  = 0d;
      var     yadj  = 0d;
      var     zadj  = 0d;
      var     fp    = plan.FirstPart;
      var     sp    = plan.SecondPart;
			var     len   = plan.Parts.Count;

      // Only ever increases the vector. Inclined plans measure the rise along Y and the others
      // along Z.
      Vector3 AdjustVec3(Vector3 vec, Point3 end, Point3 start)
      {
        if (plan.IsInclined) vec.Y = Math.Max(vec.Y, end.Y - start.Y);
        else                 vec.Z = Math.Max(vec.Z, end.Z - start.Z);
        return vec ;
      }
      // In alternating plans each part's stagger is combined with the other part's. Batch plans
      // also add the other part's total intra-stagger.
      var alter = plan.IsAlternating || plan.IsAlternatingBatch ;
			foreach (var p in plan.Parts)
      {
        var s   = p.Stagger ;
        var ip1 = p == plan.FirstPart;

        var prt = ip1 ? plan.SecondPart : plan.FirstPart ;
        if (alter)
        {
          s     = p.Stagger + prt.Stagger ;
          if (plan.IsAlternatingBatch) 
            s  += prt.TotalIntraStagger ;
        }

        var v   = GetTouchingPitch(p.RestCS, s);
        // Batch plans subtract the other part's intra-pitch from the vertical touching distance.
        if (plan.IsAlternatingBatch) v.Z -= prt.TotalIntraPitch ;
				xadj    = Math.Max(xadj, v.X);
				yadj    = Math.Max(yadj, v.Y);
				zadj    = Math.Max(zadj, v.Z);
        // A frozen rest position needs at least the part's own X and Y footprint as spacing.
        if (p.FreezeRest)
        {
          var sz = p.UnitBound.Size ;
          xadj  = Math.Max(xadj, sz.X) ;
          yadj  = Math.Max(yadj, sz.Y) ;
        }
      }
      zero = new Vector3(xadj, yadj, zadj) ;
      if (len > 1)
      {
        var c0 = plan.Parts[0].RestCS;
        var c1 = plan.Parts[1].RestCS;
        if (plan.IsWeave)
        {
          // Weave layers are offset by half the width of the woven row. For example, unit Y = 100,
          // gap = 20 and WeaveN = 3 give (120 × 2)/2 = 120.
          var  wth  = (plan.FirstPart.UnitBound.Size.Y + plan.WeaveGap) * (plan.WeaveN - 1) / 2 ;
          c0       += new Vector3(0, wth, 0) ;
          c1       += new Vector3(wth, 0, 0) ;
        }
        // c0b keeps the weave offset but not the stagger, so the reverse drop below starts from
        // the unstaggered first part.
        var c0b     = c0 ;
        if (alter)
        {
          c0       += (fp.Stagger + sp.Stagger).ToVector3() ;
        }
        var     d0  = DropOnTop(c1, c0, alter) ;
                zero= AdjustVec3(zero, d0.Org, c0.Org) ;

        var c1x     = c1 ;
        if (alter)       c1x += (fp.Stagger + sp.Stagger).ToVector3();
        if (plan.IsAlternatingBatch) c1x += fp.TotalIntraStagger.ToVector3();

        var d0x     = DropOnTop(c0b, c1x, alter) ;
        if (plan.IsAlternatingBatch) d0x = d0x.WithZ(d0x.Org.Z - fp.TotalIntraPitch) ;
        zero        = AdjustVec3(zero, d0x.Org, c1.Org) ;
      }
      return zero ;

    }
    /// <summary>
    /// Rests the part on its convex hull under gravity. It finds the hull point furthest down in
    /// dropCS's frame and tips the part about that point by the angle between the
    /// centre-of-mass-to-rest vector and straight down. It then centres the hull's XY bound on the
    /// origin and puts its lowest point at Z = 0. The returned Vector2 is the XY shift that was
    /// applied.
    /// </summary>
    public (CoordSystem xfm, Vector2 shift) DropToFloor(CoordSystem dropCS)
    {
      var     result = dropCS ;
      var     xfmR  = Matrix3.To(ref result) ;
      var     dir   = -Vector3.ZAxis * xfmR.GetInverse();
      var     cm    = (Point3)mModel.MassProps.CM;
      var     rest  = mHull.GetRest(cm, dir);

      cm  = cm * xfmR;
      rest= rest * xfmR;
      var     grav = cm.Move(0, 0, -rest.DistTo(cm));
      var     ang  = (rest - cm).AngleTo(grav - cm);
      var     axis = ((rest-cm) * (grav-cm)).Normalized();
      xfmR = Matrix3.Rotation(rest, rest + axis, ang);

      result *= xfmR;

      var     hullBound  = mHull.GetBound(ref result) ;
      var     diff  = new Vector2(-hullBound.Midpoint.X, -hullBound.Midpoint.Y);
      result      += Geo.V3(diff.X, diff.Y, -hullBound.ZMin) ;

      return (result, diff) ;
    }
    public CoordSystem DropToWall(CoordSystem dropCS, Vector2 shift)
    {
      var     shelf = this.Pallet;
      var     midp  = shelf.Floor.Midpoint;
      // Moves the shelf collider so the floor midpoint is at the XY origin and the floor top is at
      // Z = 0, matching the frame of the drop pose.
      var     shif1 = Matrix3.Translation(-new Vector3(midp.X, midp.Y, shelf.FloorHeight)) ;
      var     comp  = this.Shelf.GetCollider(shif1)[0];

      var     xfm   = Matrix3.To(ref dropCS) * Matrix3.Translation(shift.X, shift.Y, 0);
      // First lowers the part along -Z by at most the floor height until it meets the shelf.
      var     step  = Collider.BinarySearch(comp, mColl, xfm, -Vector3.ZAxis, shelf.FloorHeight, 0.05, 0.2);
      xfm          *= step ;
      dropCS       += step;

      var     floorRotation  = Matrix3.Rotation(EAxis.X, shelf.FloorTilt.D2R() * (this.Shelf.IsSouth ? 1 : -1));
      var     temp  = shelf.Floor.Height / 2f ;
      var     partBound  = new Collider(mColl, xfm).GetBound() ;
      // Then slides along the tilted floor so the part's Y extent ends 1 inside the floor
      // half-height, towards the back side given by IsSouth. For example, half-height 400 and YMin
      // = -100 give a shift of -299.
      var     diff  = this.Shelf.IsSouth ? -temp - partBound.YMin + 1 : temp - partBound.YMax - 1;
      var     step2 = new Vector3(0, diff, 0) * floorRotation;
      xfm          *= step2 ;
      dropCS       += step2 ;

      // With a tilted back wall, a last search moves the part towards the wall by at most its own
      // Y size. Only dropCS takes this step.
      if (shelf.BackWallTilt > 0)
      {
        var     dir     = (this.Shelf.IsSouth ? -Vector3.YAxis : Vector3.YAxis) * floorRotation;
        var     step3   = Collider.BinarySearch(comp, mColl, xfm, dir, partBound.Size.Y, 0.05, 0.2) ;
        dropCS          += step3 ;
      }
      return dropCS ;
    }
    /// <summary>
    /// Bisects a Z offset in ±(part height + 1) for where the part stops touching the shelf
    /// collider. A crash raises the lower bound. For example, a height of 50 starts at ±51 with the
    /// first probe at 0, and the 0.01 cutoff stops after 14 halvings.
    /// </summary>
    public CoordSystem DropToPallet(CoordSystem dropCS, Vector2 shift)
    {
      var     shelf = this.Pallet;
      var     midp  = shelf.Floor.Midpoint;
      var     shif1 = Matrix3.Translation(-new Vector3(midp.X, midp.Y, shelf.FloorHeight)) ;
      var     comp  = this.Shelf.GetCollider(shif1)[0];
      var     xfm   = Matrix3.To(ref dropCS) * Matrix3.Translation(shift.X, shift.Y, 0);
      var    bounds = new Collider(mColl, xfm).GetBound();
      double begm   = -bounds.Size.Z - 1;
      var    endm   = -begm;
      var    l      = 0d;
      for (int i = 0; i != 20; ++i)
      {
        l          = (begm+endm) / 2;
        var      trs= Matrix3.Translation(0, 0, l);
        var      ch2= new Collider(mColl, xfm * trs) ;
        if (Collider.Crash(comp, ch2, false))
          begm     = l ;
        else
          endm     = l ;

        if (endm - begm < 0.01) break;
      }

      return dropCS + Geo.V3(0, 0, l);
    }
    /// <summary>
    /// Finds where the part at posTop comes to rest when lowered onto the part at posBot.
    /// </summary>
    /// <param name="posBot">The position of the lower part.</param>
    /// <param name="posTop">The position of the upper part.</param>
    /// <returns>The upper position shifted in Z so that it rests on the lower part.</returns>
    public CoordSystem DropOnTop(CoordSystem posBot, CoordSystem posTop, bool touchGrippingPlanes = false, double floor = 0)
    {
      var     inclin   = 0d ;
      // On an inclined plan, both poses are turned by 90° minus the floor tilt, so stacking along
      // the sloped floor becomes a Z search. The result is turned back at the end.
      if (mCell.DPlan.IsInclined && !posBot.EQ(posTop))
      {
        var     shelf  = this.Shelf.Item as BPallet;
        var     tilt   = (double?)shelf?.FloorTilt.D2R() ?? 0 ;
        inclin        = ((Math.PI/2) - tilt) * (Shelf.IsSouth ? 1 : -1) ;
        var     rx     = Matrix3.Rotation(EAxis.X, inclin) ;
        posBot        *= rx;
        posTop        *= rx;
      }
      var     xfmBot    = Matrix3.To(ref posBot);
      var     xfmTop    = Matrix3.To(ref posTop);
      var     collBot   = new Collider(mColl, xfmBot) ;
      var     bndBot    = collBot.GetBound()   ;
      var     bndTop    = new Collider(mColl, xfmTop).GetBound() ;
      // The search range for the Z shift runs from the top part's base level with the bottom's
      // base up to 1 above the bottom's top. For example, a bottom at Z 0..10 and a top ZMin of 0
      // give 0..11.
      double  loErr     = bndBot.ZMin - bndTop.ZMin ;
      double  hiErr     = bndBot.ZMax - bndTop.ZMin + 1 ;
      var     result    = 0d ;
      var     ptCrashes = bndBot.ZMin.RoundN() < 0 ;
      var     floorRests= !floor.IsZero();
      if (touchGrippingPlanes && (ptCrashes || floorRests)) loErr = Math.Min(posBot.Org.Z - posTop.Org.Z, loErr) ; // If tip is below the line between grip points, it must crash.

      // A non-zero floor also sets a minimum on the lower bound.
      if (floorRests) loErr     = Math.Max(loErr, floor) ;

      // If the top part still crashes just below the bottom's highest point, it is placed directly
      // on that point and no bisection runs.
      var     collTop   = new Collider(mColl, xfmTop * Matrix3.Translation(0, 0, hiErr - 1 - 0.01)) ;
      if (Collider.Crash(collBot, collTop, false)) result = hiErr - 1 ;
      else
        for (var i = 0; i != 20; ++i)
        {
          result        = (loErr + hiErr) / 2 ;
          var trs       = xfmTop * Matrix3.Translation(0, 0, result) ;
          var collTop2  = new Collider(mColl, trs);
          if (Collider.Crash(collBot, collTop2, false)) loErr = result ;  
          else                                hiErr = result ;

          if (hiErr - loErr < 0.01) break;
        }            

      var     shifted = posTop + Geo.V3(0, 0, result) ;
      if (mCell.DPlan.IsInclined && !posBot.EQ(posTop))
        shifted    *= Matrix3.Rotation(EAxis.X, -inclin) ;
      return shifted ;
    }
    /// <summary>
    /// Lowers a separator sheet onto the bottom-layer items (Matrix.Z == 0) of one deposit and
    /// returns dropCS moved by the found offset. At least one bottom-layer item must exist, because
    /// the search range comes from hulls[0].
    /// </summary>
    public CoordSystem DropSeparatorOnPart(BCDeposit deposit, BSeparator sheet, CoordSystem dropCS)
    {
      var     dpart = mPlan.Parts[deposit.NDeposit];
      var     hulls = new List<Collider>();
      var     shift = mPlan.GetShift0(dpart.StartCorner, deposit.NDeposit) ;
      foreach (var item in mPlan.Enum().Where(a => a.NDeposit == deposit.NDeposit))
        if (item.Matrix.Z == 0)
          hulls.Add(new Collider(mColl, Matrix3.To(dpart.RestCS + shift + item.Shift))) ;

      double  yaw ;
      Vector3 shif2 ;
      if (deposit.SeparatorInfo.Mode == BSeparatorInfo.EMode.ByLayer)
      {
        var   fsize = ((BPallet)deposit.Shelf.Item).Floor.Size ;
        // ^ binds looser than >, so this is IsTurned90 XOR (floor Y > floor X). ByLayer sheets
        // follow the pallet floor, while other modes undo the part's yaw and use the first item's
        // shift.
        yaw         = deposit.Shelf.IsTurned90 ^ fsize.Y > fsize.X ? 90 : 0 ;
        shif2       = (Vector3)mPlan.StackShift ;
      }
      else
      {
        yaw         = -dpart.DYaw ;
        shif2       = shift + mPlan.Enum().First().Shift ;
      }
      var     xfm   = Matrix3.To(dropCS) * Matrix3.ZRotation(yaw.D2R()) * Matrix3.Translation(shif2) ;
      var     cent  = Collider.BinarySearch(hulls, new Collider(sheet.Mesh), xfm, -Vector3.ZAxis, hulls[0].GetBound().ZSpan.Length + 1, 0.001, 0) ;
      return dropCS + cent ;
    }
    /// <summary>
    /// Returns the height at which a part settles on a separator sheet lying on its deposit. With
    /// no deposit it returns part height + 3. Otherwise it starts the part at part height + sheet
    /// thickness + 1 above the rest pose and searches down against the lower parts plus the sheet.
    /// </summary>
    public double DropPart2OnSeparator(BDepositPlan.Part dpart, BCDeposit deposit)
    {
      var     hull  = mPlan.Hull ;
      var     htop  = hull.GetBound(dpart.RestCS).Size.Z ;

      if (deposit == null) return htop + 3 ;

      var     sinfo = deposit.SeparatorInfo;
      var     sheet = sinfo.Sheet;
      var     pos2  = sinfo.RestPos;
      var     sthi  = sinfo.Sheet.Thickness ;
      var     step  = dpart.Stagger ;
      htop         += sthi + 1 ;

      var     hulls = new List<Collider>();
      var     shift = mPlan.GetShift0(dpart.StartCorner, deposit.NDeposit) ;
      foreach (var item in mPlan.Enum().Where(a => a.NDeposit == deposit.NDeposit))
        if (item.Matrix.Z == 0)
          hulls.Add(new Collider(mColl, Matrix3.To(dpart.RestCS + shift + item.Shift))) ;

      double  yaw ;
      Vector3 shif2 ;
      if (deposit.SeparatorInfo.Mode == BSeparatorInfo.EMode.ByLayer)
      {
        var   fsize = ((BPallet)deposit.Shelf.Item).Floor.Size ;
        yaw         = deposit.Shelf.IsTurned90 ^ fsize.Y > fsize.X ? 90 : 0 ;
        shif2       = (Vector3)mPlan.StackShift ;
      }
      else
      {
        yaw         = -dpart.DYaw ;
        shif2       = shift + mPlan.Enum().First().Shift ;
      }
      var     xfm2  = Matrix3.To(pos2) * Matrix3.ZRotation(yaw.D2R()) * Matrix3.Translation(shif2) ;
      hulls.Add(new Collider(sheet.Mesh, xfm2));

      var     cent  = shift + Geo.V3(step.X, step.Y, htop) ;
      var     xfm   = Matrix3.To(dpart.RestCS + cent);
      var     cent2 = Collider.BinarySearch(hulls, mColl, xfm, -Vector3.ZAxis, hull.GetBound(dpart.RestCS).Size.Z, -htop, 0.001, 0) ;
      // Subtracts the distance moved from the start height. For example, height 40 and thickness 2
      // start at 43, and a 1.5 drop returns 41.5.
      return htop - cent2.Length ;
    }
    /// <summary>
    /// Maps a deposit to the plan part at the same list index. Both the drop and the rest pose get
    /// the start-corner shift. Unknown deposits yield identity matrices and no regrip.
    /// </summary>
    public (Matrix3 dxfm, Matrix3 rest, bool regripNeeded) GetDropAndRest(BCDeposit deposit)
    {
      var     dpart  = mPlan.Parts.SafeGet(mCell.Deposits.IndexOf(deposit)) ;
      if (dpart == null) return (Matrix3.Identity, Matrix3.Identity, false) ;
      
      var     part1  = mPlan.GetShift0(dpart.StartCorner, dpart.Index) ;
      var     dtemp  = dpart.DropCS + part1 ;
      var     dxfm   = Matrix3.To(dtemp) ;
      var     rtemp  = dpart.RestCS + part1 ;
      var     rest   = Matrix3.To(rtemp);
      return (dxfm, rest, dpart.UseRegrip) ;
    }
    private IEnumerable<BPallet> GetPallets(bool filter, bool ignoreSize = false)
    {
      var     flag  = mCell.CIFlags;
      // Keeps pallets that share a flag bit with the cell and match the plan kind exactly.
      // Immovable ones are kept only if a non-pickup component already holds them. The list is
      // ordered by footprint, smallest first.
      var     plate = BStorage.All.OfType<BPallet>().Where(a => (a.Flags & flag) != 0 && mPlan.IsBasket == a.IsBasket && mPlan.IsConveyor == a.IsConveyor && mPlan.IsInclined == a.Inclined && !(a.IsImmovable && !mCell.Components.Any(c => c.Item == a && !c.ForPickup))).OrderBy(a => a.Size.X * a.Size.Y).ToList() ;
      var     crash = mModel.FoldedCrashMesh.Bound ;
      var     size  = new Size2(crash.XMax - crash.XMin, crash.YMax - crash.YMin) ;
      // Both sides are compared after BA.Sort orders each pair, with 1 of tolerance. For example,
      // a 1210×790 part does not fit a 1200×800 floor. Inclined plans check only the part's first
      // sorted side against the floor's X size.
      bool    fits(Bound2 floor, Size2 part)
      {
        var    (x1, y1)      = part ;
        var    (x2, y2)      = floor.Size ;
        BA.Sort(ref x1, ref y1) ;
        if (mPlan.IsInclined) return x1 <= x2 + 1 ;
        BA.Sort(ref x2, ref y2) ;
        return x1 <= x2 + 1 && y1 <= y2 + 1 ;
      }
      var     f     = plate.Where(a => ignoreSize || fits(a.Floor, size)).ToList();
      // When nothing fits, the full list comes back largest-floor-first whatever filter says.
      if (f.Count == 0) plate = plate.OrderByDescending(a => a.Floor.Area).ToList() ;
      return f.Count == 0 || !filter ? plate : f ;
    }
    public IBPallet[] GetIPallets(bool filter, bool ignoreSize = false)
    {
      return GetPallets(filter, ignoreSize).Cast<IBPallet>().ToArray();
    }

    /// <summary>
    /// Rebuilds the deposit plan. It optionally resets the pattern from settings, picks the pallet,
    /// creates one or two parts with drop poses, refines them and builds the deposits.
    /// BuildDeposits must yield at least one deposit for the return to work.
    /// </summary>
    public BCComponent Initialize(bool resetPattern, IBPallet force = null)
    {
      var     plan  = mCell.DPlan ;
      plan.FlushParts() ;
      mCell.CellDepositCrash = null ;
      if (resetPattern)
      {
        // Later settings override earlier ones: DROPINCLINED wins over PARTCONVEYOR, which wins
        // over the jaw choice.
        if (mCell.UsingJawGripper)   plan.Pattern = GetB(JAWDROPSIMPLE) ? EBDeposit.Simple : EBDeposit.Manual ;
        if (GetB("PARTCONVEYOR"))     plan.Pattern = EBDeposit.Conveyor ;
        if (GetB("DROPINCLINED"))     plan.Pattern = EBDeposit.Inclined ;
      }
      AddPallet(force);
      var     retake = false ;
      var     retak2 = false ;
      // Existing regrips for flipped parts are reused only when the pattern is kept unchanged.
      // They are read before Deposits.Clear, which would otherwise lose them.
      if (!resetPattern && plan.Pattern == plan.OldPattern) 
      {
        retake     = mCell.Deposits.Count > 0 && mCell.Deposits[0].PartFlipped;
        retak2     = mCell.Deposits.Count > 1 && mCell.Deposits[1].PartFlipped;
      }
      var     regrip1= retake ? mCell.Deposits[0].Regrip : null ;
      var     regrip2= retak2 ? mCell.Deposits[1].Regrip : null ;
      mCell.Deposits.Clear() ;
      if (!retake && !retak2) mCell.Regrips.RemoveIf(a => a.PreDeposit) ;
      var     cs     = ComputeDropCS(false, regrip1);
      var     part   = new BDepositPlan.Part(plan, cs, -1) { UseRegrip = retake };
      if (resetPattern && GetB("SEPARATOR")) part.Separator = true ;
      plan.Parts.Add(part);
      if (plan.TwoParts)
      {
        if (plan.IsInclined)
          cs    = ComputeDropCS(true,  regrip2);
        else if (retake != retak2)
          cs    = ComputeDropCS(false, regrip2);
        else
        {
          // The second part copies the first, turned about its origin: 180° for long parts (X >
          // Y/2 and X > 1200, not weave), 90° otherwise. For example, 1500×1000 turns 180°.
          var  (x, y, _) = part.UnitBound.Size ;
          var   angle    = x > y/2 && x > 1200 && !plan.IsWeave ? Math.PI : Math.PI/2 ;
          cs    = cs * Matrix3.ZRotation(cs.Org, angle);     
        }
        plan.Parts.Add(new BDepositPlan.Part(plan, cs, -1) { UseRegrip = retak2 });
      }
      
      RefineDeposits(resetPattern) ;
      plan.BuildDeposits();
      return mCell.Deposits[0].Shelf;
    }
    /// <summary>
    /// Improves simple plans. An unstable single part gets a settling stagger. A reset unstable
    /// plan tries a part turned 180° as a second part and keeps it only if that makes the plan
    /// stable.
    /// </summary>
    private void RefineDeposits(bool resetPattern)
    {
      var     plan  = mCell.DPlan;
      var     item  = plan.Parts[0];
      
      if (plan is { IsSimple: true, Stable: false })
      {
        var     dc    = plan.Parts[0];
        dc.Stagger    = NudgeToSettle(dc.RestCS, dc.RestCS);
      }

      var     regrip = item.Deposit?.Regrip ;
      if (resetPattern && plan != null && !plan.Stable && plan.IsSimple)
      {
        var     cs    = mCell.DepositExpert.ComputeDropCS(false, regrip) * Matrix3.ZRotation(Math.PI);
        plan.SecondPart = new BDepositPlan.Part(plan, cs, -1);
        if (!plan.Stable)
          plan.SecondPart = null;
        
        else return ;
      }
      
      // For stable multi-layer simple plans without a separator, it tries a second orientation on
      // mid-sized footprints (both sides under 1199, aspect 0.49 to 2.01).
      if (resetPattern && plan != null && plan.Stable && plan.IsSimple && plan.Qty.Z > 1 && !plan.UsesSeparator)
      {
        // Tentative second part.
        const double f = 5 ;
        var     size  = mHull.GetBound(Matrix3.To(item.RestCS)).Size ;
        var     isMar = size.X < 1199 - 0  && size.Y < 1199 - 0 ;
        var     ratio = (size.X / size.Y).Between(0.49, 2.01) ;
        if (isMar && ratio)
        {
          var   zeroZ = plan.VTouch.Z;
          var   cs    = mCell.DepositExpert.ComputeDropCS(true, regrip) ;
          plan.SecondPart = new BDepositPlan.Part(plan, cs, -1);
          // The trial is dropped if the vertical pitch reaches at least twice the old one minus 5.
          // For example, an old Z of 10 rejects anything from 15 up.
          if (plan.VTouch.Z >= zeroZ * 2 - f || !plan.Stable) 
            plan.SecondPart = null;
        }
      }
    }

    /// <summary>
    /// Greedy search. Each round tries 5-unit XY steps from the current shift and keeps the one
    /// that lowers the drop height by more than 1 the most, until no step helps. Shifts longer than
    /// a quarter of the part's bound diagonal are discarded as zero, for example beyond 100 for a
    /// diagonal of 400.
    /// </summary>
    public Vector2 NudgeToSettle(CoordSystem posBot, CoordSystem posTop)
    {
      var     shift     = Vector3.Zero ;
      var     height    = DropOnTop(posBot, posTop).Org.Z ;
      bool    PickBestDir()
      {
        var     ht    = height - 1 ;
        var     dir   = -1 ;
        var     shif2 = Vector3.Zero ;
        for (int i = 0 ; i != 4 ; ++ i)
        {
          if (Forbidden(i)) continue ;

          var     vec   = shift + Step(i) ;
          var     b     = DropOnTop(posBot, posTop + vec).Org.Z ;
          if (b < ht) { dir  = i; ht = b; shif2= vec; }
        }
        if (dir != -1) { height = ht ; shift = shif2 ; return true ; }
        return false ;
      }
      // Blocks stepping back in a direction once the shift has gone past 1 the other way, so the
      // search cannot oscillate.
      bool    Forbidden(int dir)
      {
        return                          dir == 0 ? shift.X < -1
        : dir == 1 ? shift.X > +1
        : dir == 2 ? shift.Y < -1
        :            shift.Y > +1;
      }

      do {} while (PickBestDir()) ;
      return shift.Length > mColl.GetBound().Diagonal / 4 ? Vector2.Zero : (Vector2)shift ;
    }
    /// <summary>
    /// Records a pitch for each part whose drop-to-rest rotation is about the X axis and between 1°
    /// and 30°. The sign of the axis's X gives the pitch's sign. It returns true if any part got
    /// one, and it skips baskets, inclined plans and jaw grippers.
    /// </summary>
    public bool PitchForGentlerDrop()
    {
      var     result= false ;
      foreach (var part in mPlan.Parts)
      {
        if (!mPlan.IsBasket && !mPlan.IsInclined && !mCell.UsingJawGripper)
        {
          var     quat  = Matrix3.Between(part.DropCS, part.RestCS).ToQuaternion() ;
          var     axis  = quat.Axis;
          var     ang   = Math.Abs(quat.Angle.R2D());
          if (axis.AlignedTo(Vector3.XAxis) && ang.Between(1, 30)) { part.DPitch = ang * Math.Sign(axis.X) ; result = true ; }
        }
      }
      return result ;
    }
    public void RedoRegrips(BDepositPlan.Part part)
    {
      // Without regrip needs, all pre-deposit regrips are removed. A part that needs one but has
      // none gets a new deposit regrip.
      if (!mPlan.NeedsRegrips)
        mCell.Regrips.RemoveIf(a => a.PreDeposit) ;
        
      else if (part.UseRegrip && part.Deposit.RegripId == -1)
      {
        var     xop      = mCell.Tech.Ops.Final() ;
        var     toEnd    = new BCRegrip(xop, BCRegrip.EFlavor.Deposit, xop.GripperHoldXfmFlipped.ToCS(), xop.GripperPlane) ;
        var     oldIndex = mCell.Regrips.Where(a => a.PreDeposit).ToList() ;
        var     newIndex = mCell.Regrips.Count ;
        var     wasIndex = mCell.Deposits.IndexOf(part.Deposit) ;
        // Inserts the new regrip before the first pre-deposit regrip whose deposit comes after
        // this part's deposit. Otherwise it goes after the last one seen, which keeps regrips in
        // deposit order.
        for (int i = 0; i != oldIndex.Count; ++i)
        {
          var     d_item = oldIndex[i] ;
          var     r_item = mCell.Regrips.IndexOf(d_item) ;
          var     d_isin = mCell.Deposits.IndexOf(a => a.RegripId == d_item.UID) ;
          if (d_isin > wasIndex) { newIndex = r_item; break; }
          newIndex     = r_item + 1 ;
        }
        mCell.Regrips.Insert(newIndex, toEnd);
        part.Deposit.RegripId = toEnd.UID ;
        new BCellRefiner(mCell, null).DoRefineRegrips(false) ;
      }
      else mTech.ResetStages();
      
      // DYaw is read before the canonical drop pose is assigned and written back after it.
      var     dropCS    = mCell.DepositExpert.ComputeDropCS(false, part.Deposit.Regrip);
      var     yaw       = part.DYaw;
      part.CanonicalDropCS = dropCS ;
      part.DYaw            = yaw ;
    }
    public void Recompute(string what)
    {
    }

    /// <summary>
    /// Drops the cached shelf so the next Shelf read resolves it again, and clears every part's
    /// canonical drop pose.
    /// </summary>
    public void PalletChanged()
    {
      mShelf = null;
      mPlan.Parts.ForEach(a => a.CanonicalDropCS = CoordSystem.Nil) ;
    }
    private CoordSystem ComputeStandardDrop(BRobotPose pose, bool rotate90)
    {
      return GetDanglingPose(pose, rotate90) ;
    }
    private CoordSystem ComputeConveyorDrop(BRobotPose pose)
    {
      var     cs    = ComputeStandardDrop(pose, false) ;
      // Conveyor drops are the standard pose, turned 90° about their own origin when the shelf is
      // turned.
      if (Shelf.IsTurned90) cs *= Matrix3.ZRotation(cs.Org, Math.PI / 2) ;
      return cs ;
    }
    private CoordSystem ComputeBasketDrop(BRobotPose pose)
    {
      // Fixed drop orientations as Z, Y and X angles in degrees. South shelves, non-jaw grippers
      // and IsCell7000 override them in that order.
      var     rx    = -80 ;
      var     rz    = 180 ;
      var     ry    = 0 ;
      if (Shelf.IsSouth) { rx = 80 ; rz = 0 ; }
      if (!mCell.UsingJawGripper) rx = 180 ;
      if (mCell.IsCell7000) { rx = 180 ; rz = 0 ; ry = -20 ; }
      pose = pose.WithWCS(CoordSystem.World * Matrix3.Rotation(EAxis.Z, rz.D2R()) * Matrix3.Rotation(EAxis.Y, ry.D2R()) * Matrix3.Rotation(EAxis.X, rx.D2R())) ;
      return pose.ModelCS.ToCS() ;
    }
    private CoordSystem ComputeInclinedDrop(BRobotPose pose, bool rotate)
    {
      var     op    = mTech.LastOp ;
      var     wrist = pose.WristVec ;
      var     back  = 5d ;
      var     shelf = Shelf.Item as BPallet ;
      // The backward lean is 5°, or the back-wall tilt + 1 when that tilt exceeds 1.
      if (shelf != null && shelf.BackWallTilt > 1) back = shelf.BackWallTilt + 1 ;
      // Turns the pose about X so the wrist leans 90° plus back from its current YZ direction,
      // with the sign set by IsSouth. For example, a wrist along +Z on a south shelf with back 5
      // gives 95°.
      var     ang   = Math.Atan2(wrist.Y, wrist.Z).R2D() + (90 + back) * (Shelf.IsSouth ? 1 : -1) ;
      pose          = pose.XRotated(ang) ;
      var     (x, y, _) = op.BoundAt0.Size ;
      if (x > y)  pose = pose.LocalZRotated(Math.PI / 2) ;
      if (rotate) pose = pose.LocalZRotated(Math.PI) ;
      var     cs    = pose.ModelCS.ToCS() ;
      var     bound = mHull.GetBound(pose.ModelCS) ;
      // Centres the hull bound on XY and sets its lowest point to Z = 0.
      return cs + Geo.V3(-bound.Midpoint.X, -bound.Midpoint.Y, -bound.ZMin) ;
    }
    private CoordSystem ComputeJawDrop(BRobotPose pose)
    {
      pose.WristCS  = new CoordSystem(Point3.Zero, Vector3.XAxis, -Vector3.YAxis) ;
      var     colls = mCell.Gripper.GetCollider(pose.GripperArgs, mCell.Pickup.GripConfig) ;
      var     grip  = new Bound3(colls.Select(a => a.Xformed(pose.WristXfm)).NonNull().Select(a => a.GetBound())) ;
      var     part  = pose.GetPartBound(mSheet) ;
      var     down  = pose.TipCS.VecZ.Z < 0 ;
      // If the gripper reaches below the part, the wrist is tilted 15° with a sign set by IsSouth,
      // flipped when the tip points down.
      if (grip.ZMin < part.ZMin)
      {
        var   tilt  = Shelf.IsSouth ? -15 : 15 ;
        if (down) tilt = -tilt ;
        pose.WristCS = new CoordSystem(Point3.Zero, Vector3.XAxis, -Vector3.YAxis.Rotate(EAxis.X, tilt.D2R())) ;
      }
      if (down) pose.WristCS *= Matrix3.Rotation(EAxis.Y, Math.PI) ;
      if (pose.ArmTowardsMachine ^ !Shelf.IsSouth) pose.WristCS *= Matrix3.ZRotation(pose.WristPt, Math.PI) ;
      return pose.ModelCS.ToCS() ;
    }
    private bool GetB(string name)
    {
      return "1" == mDict.SafeGet(name) ;
    }
    /// <summary>
    /// Aligns the part's outline box with the pallet floor and picks the yaw nearer to DAxis. Its
    /// rotate90 flag XORs with the shelf turn, and floors more than 100 longer in Y add 90°.
    /// </summary>
    private CoordSystem GetDanglingPose(BRobotPose pose, bool rotate90)
    {
      var     daxis = pose.DAxis.D2R() ;
      pose.WristCS  = new CoordSystem(Point3.Zero, Vector3.XAxis, -Vector3.YAxis) ;
      var     outer = pose.EnumOuter(mSheet).Select(a => (Point2)a).ToList() ;
      var     obb   = new OBBComputer(outer).OBB ;
      var     angle = obb.ShapeDesc.Angle ;
      var     floor = Pallet.Floor.Size ;
      if (Shelf.IsTurned90 ^ rotate90) BA.Swap(ref floor.X, ref floor.Y) ;
      if (floor.Y > floor.X + 100) angle += Math.PI / 2 ;
      var     yaw1  = -angle ;
      var     yaw2  = -(angle + Math.PI) ;
      // The larger cosine means the smaller angular gap. For example, angle 0 and DAxis 170° pick
      // yaw2 = -180°.
      if (Math.Cos(yaw2 - daxis) > Math.Cos(yaw1 - daxis)) yaw1 = yaw2 ;
      pose.WristCS *= Matrix3.ZRotation(pose.WristPt, yaw1) ;
      return pose.ModelCS.ToCS() ;
    }
    /// <summary>
    /// Finds, per axis, how far a copy of the part at rest must move before it no longer crashes
    /// into the original. Only the Z search adds the stagger offset.
    /// </summary>
    private Vector3 GetTouchingPitch(CoordSystem rest, Vector2 stagger)
    {
      var     xfmA  = Matrix3.To(ref rest) ;
      var     collA = new Collider(mColl, xfmA) ;
      // Bisects between min and max for at most 20 rounds or until the gap is under 0.01, and
      // returns the last probe.
      double  Hunt(double min, double max, Vector3 vec, Vector3 stag)
      {
        var   mid   = (min + max) / 2 ;
        for (int i = 0; i != 20; ++i)
        {
          mid       = (min + max) / 2 ;
          var coll  = new Collider(mColl, xfmA * Matrix3.Translation(vec * mid + stag)) ;
          if (Collider.Crash(collA, coll, false)) min = mid ;
          else                                    max = mid ;

          if (max - min < 0.01) break ;
        }
        return mid ;
      }
      var     size  = collA.GetBound().Size ;
      var     x     = Hunt(0, size.X + 1, Vector3.XAxis, Vector3.Zero) ;
      var     y     = Hunt(0, size.Y + 1, Vector3.YAxis, Vector3.Zero) ;
      var     z     = Hunt(0, size.Z + 1, Vector3.ZAxis, (Vector3)stagger) ;
      return new Vector3(x, y, z) ;
    }
    private BPallet Pallet => (BPallet)Shelf.Item ;

    public BCComponent Shelf
    {
      // Resolution order: cached value, then the first deposit's shelf, then a new or reused
      // pallet from AddPallet, which also sets the cache.
      get => mShelf ??= mCell.Deposits.SafeGet(0)?.Shelf ?? AddPallet() ;
      set => mShelf = value ;
    }
    /// <summary>
    /// Indexes 0 to 3 map to +X, -X, +Y and -Y steps of 5, matching the order Forbidden checks.
    /// </summary>
    private static Vector3 Step(int dir)
    {
      return dir == 0 ? new Vector3( 5,  0, 0)
           : dir == 1 ? new Vector3(-5,  0, 0)
           : dir == 2 ? new Vector3( 0,  5, 0)
           :            new Vector3( 0, -5, 0) ;
    }
  }
}
