/*
 * Models conveyor equipment: a flip conveyor and a tilt conveyor that expose a tiltable table and
 * also act as pallet surfaces, a plain belt with a test for whether two placed belts line up, and
 * a pallet conveyor whose static helpers relate placed pallets to conveyors. For pallet conveyors,
 * CheckAlignment merges two docking points into one wider lane. GetLaneWidth picks that merged
 * width or a single conveyor's width, and GetPossiblePallets filters stored pallets by it.
 * CreatePalletOnTop first finds any pallet already sitting on the conveyors, then places a new one
 * at the docking point. Pallet/conveyor overlap tests shrink both footprints with InflatedL(-50),
 * so merely touching edges do not count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Flux;

public class BFlipConveyor : BEquipment, IConveyorBelt, ITiltTable, IBPallet
{
   /// <summary>
   /// Lazy caches for FrameCenter and TableCenter, where Point3.Nil means "not yet computed"; once
   /// filled they keep their value even if FrameHinge changes later.
   /// </summary>
   private Point3      _frameCenter = Point3.Nil;
   private Point3      _tableCenter = Point3.Nil;
   public Point3f      FrameHinge                                                               ;
   /// <summary>
   /// Y offset given to every cup mesh when ProtoMech adds the cups under the Frame child.
   /// </summary>
   public float        FrameFaceY                                                               ;
   public override IReadOnlyList<double>
                       DefaultArgs              => sDefaultArgs;
   /// <summary>
   /// Two zero arguments.
   /// </summary>
   static readonly double[]   sDefaultArgs = new double[2];
   readonly Point3f    mTableHinge  = new Point3f(0, 0, 0);
   readonly Bound3     mTableSize   = Bound3.Empty;
   float               mTiltAngle   = 25;
   /// <summary>
   /// Cup positions in frame space, where X maps to mesh X and Y maps to mesh Z; each entry becomes
   /// one Cup{i} child in ProtoMech.
   /// </summary>
   readonly Point2[]   mCups;
   public override Mechanism
                       ProtoMech
   {
      get
      {
         if (_protoMech == null)
         {
            var   mech  = base.ProtoMech;
            // The base prototype is frozen, so it must be unfrozen before recoloring and adding
            // children, and it is refrozen before caching.
            mech.IsFrozen  = false;
            var   
               frame = mech.FindChild(@"Frame");
            // Dims every node to 70% of the equipment color; the root is set afterwards, so it
            // ends up with the full color even if EnumTree visits it.
            mech.EnumTree.ForEach(a =>
            {
               a.Color        = BCellTech.ClrEquipment*0.7;
            });
            mech.Color           = BCellTech.ClrEquipment;
            for (int i=0; i<mCups.Length; i++)
            {
               var   offset   = Geo.V3(mCups[i].X, FrameFaceY, mCups[i].Y);
               // Cups are named from Cup0, use the shared Cup.mesh moved to the offset, and are
               // excluded from collision checks.
               frame.AddChild(new Mechanism()
                  {
                     Name        = $"Cup{i}",
                     Geometry    = new FileGeometry("Cup.mesh", offset),
                     SkipCollisions= true,
                     Color       = Color32.Green
                  });
            }
            mech.IsFrozen  = true;
            _protoMech     = mech;
         } 
         return   _protoMech;
      }
   }
   public Point3       FrameCenter
   {
      get
      {
         if (_frameCenter.IsNil)
         {
            // Worked example: FrameHinge (0,100,200) and TableSize.ZMax 800 give (0, 100+800-200+6
            // = 706, 956+200 = 1156).
            _frameCenter   = Geo.P3(
                                       FrameHinge.X, 
                                       FrameHinge.Y + TableSize.ZMax - FrameHinge.Z + 6,
                                       956+ FrameHinge.Z);
         }
         return   _frameCenter;
      }
   }
   public Point3       TableCenter
   {
      get
      {
         if ((_tableCenter.IsNil))
         {
            // The X comes from the frame hinge, the Y is 956 behind the hinge, and the Z is the
            // table top.
            _tableCenter   = Geo.P3(   FrameHinge.X, FrameHinge.Y - 956, TableSize.ZMax);
         }
         return   _tableCenter;
      }
   }
   /// <summary>
   /// Corner at max X and min Y, at table-top height.
   /// </summary>
   public Point3       TableCorner
      => Geo.P3(TableSize.XMax, TableSize.YMin, TableSize.ZMax);
   public float        CupHeight
      => 30;
   public Point3f      TableHinge            => mTableHinge;   
   public Bound3       TableSize             => mTableSize;
   public float        TiltAngle             => mTiltAngle;
   string      IBPallet.Name                 => Name;
   /// <summary>
   /// XY footprint of the table, used as the pallet floor; FloorHeight is its top Z.
   /// </summary>
   public Bound2       Floor
      => new Bound2(TableSize.XMin, TableSize.YMin, TableSize.XMax, TableSize.YMax);
   public float        FloorHeight
      => TableSize.ZMax;
   public bool         CouldPickup
      => true;
   Size3       IBPallet.Size                => Size;
}

public class BTiltConveyor :  BEquipment, IConveyorBelt, ITiltTable, IBPallet
{
   public override IReadOnlyList<double>
   DefaultArgs              => sDefaultArgs;
   static readonly double[]   sDefaultArgs = new double[1];
   public Point3       TableCenter
      => Geo.P3(TableSize.Midpoint.X, TableSize.Midpoint.Y, TableSize.ZMax);
   /// <summary>
   /// Picks the right (max X) or left (min X) edge depending on AlignRight, always at min Y and
   /// table top.
   /// </summary>
   public Point3       TableCorner
          => Geo.P3(AlignRight ? TableSize.XMax : TableSize.XMin, TableSize.YMin, TableSize.ZMax);
   readonly Point3f    mTableHinge = new Point3f(0, 0, 0);
   readonly Bound3     mTableSize  = Bound3.Empty;
   float               mTiltAngle  = 25;
   public Point3f      TableHinge            => mTableHinge;  
   public Bound3       TableSize             => mTableSize;
   public float        TiltAngle             => mTiltAngle;
   string      IBPallet.Name                 => Name;
   public Bound2       Floor
      => new Bound2(TableSize.XMin, TableSize.YMin, TableSize.XMax, TableSize.YMax);
   public float        FloorHeight
      => TableSize.ZMax;
   public bool         CouldPickup
      => true;
   Size3       IBPallet.Size                => Size;
}

public class BConveyor : BEquipment, IConveyorBelt
{
   /// <summary>
   /// True only when both items are belts, their world-transformed table tops differ by at most 10
   /// in Z, and the boxes intersect after each is grown by InflatedL(200), so a small gap between
   /// belts still counts as aligned.
   /// </summary>
   public static bool Aligned(CellComponent comp1, CellComponent comp2)
   {
      if (comp1.Item is not IConveyorBelt belt1 || comp2.Item is not IConveyorBelt belt2)
         return false;
      var bound1  = new Bound3(belt1.TableSize.Hull, comp1.Xfm);
      var bound2  = new Bound3(belt2.TableSize.Hull, comp2.Xfm);
      return bound1.ZMax.EQ(bound2.ZMax, 10)
         &&  bound1.InflatedL(200).Intersects(bound2.InflatedL(200));
   }
   readonly Bound3     mTableSize  = Bound3.Empty;
   public Point3       TableCenter
      => Geo.P3(TableSize.Midpoint.X, TableSize.Midpoint.Y, TableSize.ZMax);
   public Bound3       TableSize             => mTableSize;
}

public class BPalletConveyor : BEquipment
{
   /// <summary>
   /// Defaults that init accessors can replace when the object is initialized.
   /// </summary>
   readonly Point3f  mDockPoint  = new Point3f(475, 4120, 100);
   readonly float    mLaneWidth  = 822;
   public Point3f    DockPoint
   {
      get   => mDockPoint;
      init  => mDockPoint = value;
   }
   public float      LaneWidth
   {
      get   => mLaneWidth;
      init  => mLaneWidth = value;
   }
   /// <summary>
   /// Example with the defaults: DockPoint (475,4120) and LaneWidth 822 give (-4120, -(475+411)) =
   /// (-4120, -886).
   /// </summary>
   public Point2f    MeasuringPoint
      => new Point2f(-DockPoint.Y, -(DockPoint.X + LaneWidth/2));
   bool mWaypointWithHeight   = true;
   public bool       WaypointWithHeight
   {
      get   => mWaypointWithHeight;
      set   => mWaypointWithHeight = value;
   }
   /// <summary>
   /// Merges exactly two conveyors with the same heading, which must be a multiple of 90. It
   /// succeeds only if their world dock points, rotated back by -heading, share Y and Z within
   /// 0.001 and lie at most 1620 apart. It then returns the midpoint and the first lane width plus
   /// the distance; for example, 822 and 800 apart gives 1622. Every other case returns (Nil, 0).
   /// </summary>
   public static (Point3, double)
      CheckAlignment(IReadOnlyList<BCComponent> conveyors)
   {
      if (conveyors.Count == 2
      && conveyors.Select(a => a.NHeading).AllSame())
      {
         var heading = conveyors[0].NHeading;
         if (heading % 90 == 0) // only matters when dealing with pallets, which only come at 90 degrees
         {
            var dockpts = conveyors.Select(a => (Point3)((BPalletConveyor)a.Item).DockPoint * a.Xfm).ToList();
            var xfmedpts= dockpts.Select(a => a.Rotate(EAxis.Z, -heading.D2R())).ToList();
            if (xfmedpts[0].Y.EQ(xfmedpts[1].Y, 0.001)  // both docking points are in the same lane
            &&  xfmedpts[0].Z.EQ(xfmedpts[1].Z, 0.001)) // assume same height
            {
               var midpoint= dockpts[0].Midpoint(dockpts[1]);
               var distBtwn= dockpts[0].DistTo(dockpts[1]);
               var maxWidth= 1620.0;
               if (distBtwn <= maxWidth)
                  return (midpoint, ((BPalletConveyor)conveyors[0].Item).LaneWidth + distBtwn);
            }
         }
      }
      return (Point3.Nil, 0);
   }
   public static double 
      GetLaneWidth(IReadOnlyList<BCComponent> conveyors)
   {
      // Because CheckAlignment requires exactly two conveyors, three or more yield 0 here.
      if (conveyors.Count >= 2)
         return CheckAlignment(conveyors).Item2;
      if (conveyors.Count >= 1)
         return ((BPalletConveyor)conveyors[0].Item).LaneWidth;
      return 0;
   }
   public static List<BPallet>
      GetPossiblePallets(double laneWidth)
   {
      var   rv    = new List<BPallet>();
      var   allp  = BStorage.All.OfType<BPallet>();
      foreach (var pallet in allp)
      {
         if (IsPlaceable(pallet))
         {
            var sz= pallet.Floor.Size;
            // Accepts a side from half the lane up to the lane width; the +0.01 slack lets a side
            // exactly equal to laneWidth pass. For lane 822, sides from 411 to 822 qualify.
            var ra   = new DRange(laneWidth/2, laneWidth+0.01);
            var wm   = ra.Contains(sz.X);
            // AGV pallets may only match with their X side; all others may match with either side.
            if (!pallet.Name.Contains(@"AGV"))
               wm|=     ra.Contains(sz.Y);
            if (wm)
            {
               rv.Add(pallet);
            }
         }
      }
      return rv;
   }
   /// <summary>
   /// A null or non-pallet item returns false through the type pattern; inclined, conveyor,
   /// TBC7030, legacy, id 2027 and flagged pallets are rejected.
   /// </summary>
   private static bool IsPlaceable(BCellItem item)
   {
      if (item is not BPallet pal)
         return false;
      if (  pal.Inclined
      ||    pal.IsConveyor
      ||    pal.IsTBC7030
      ||    pal.IsLegacy)
         return false;
      if (  pal.Id == 2027 // weird thing that shouldn't even exist
         )
         return false;
      if ((pal.Flags & (BCellItem.EFlags.PalletConveyor | BCellItem.EFlags.StopaCart)) != 0)
         return false;
      return true;
   }
   public static BCComponent? 
      GetPalletOnTop(BCComponent conveyor)
   {
      if (conveyor.Item is not BPalletConveyor) // can't be a pallet conveyor? -> no pallet on conveyor
         return null;
      // The Bound2 cast drops Z, so only the footprints are compared, each shrunk by 50.
      var   cibounds = (Bound2)conveyor.Bound.InflatedL(-50);
      // Returns the first placeable overlap in Owner.Components order; further pallets on the same
      // conveyor are ignored.
      foreach (var c in conveyor.Owner.Components)
      {
         if (conveyor==c)
            continue;
         if (IsPlaceable(c.Item))
         {
            var pibounds= (Bound2)c.Bound.InflatedL(-50);
            if (pibounds.Intersects(cibounds))
            {
               return c;
            }
         }
      }
      return null;
   }
   /// <summary>
   /// Inverse of GetPalletOnTop: gathers every pallet conveyor whose shrunk footprint overlaps the
   /// pallet's, and returns an empty list for non-placeable items.
   /// </summary>
   public static IReadOnlyList<BCComponent>
      GetConveyorsUnderneath(BCComponent pallet)
   {
      var rv      = new List<BCComponent>();
      if (!IsPlaceable(pallet.Item))
         return rv;
      var pibounds= (Bound2)pallet.Bound.InflatedL(-50);
      foreach (var c in pallet.Owner.Components)
      {
         if (c.Item is BPalletConveyor)
         {
            var cibounds   = (Bound2)c.Bound.InflatedL(-50);
            if (pibounds.Intersects(cibounds))
            {
               rv.Add(c);
            }
         }
      }
      return rv;
   }
   public static (BCComponent? previousPallet, BCComponent? newPallet) 
      CreatePalletOnTop(IReadOnlyList<BCComponent> conveyors, BPallet? pallet)
   {
      BCComponent? prev = null;
      // When several conveyors carry pallets, the last one found wins.
      foreach (var conv in conveyors)
      {     // find any pallet currently on top of the conveyor(s)
         var pallMaybe  = GetPalletOnTop(conv);
         if (pallMaybe != null)
            prev           = pallMaybe;
      }
      // A null pallet only reports the existing pallet; a non-null pallet requires at least one
      // conveyor, since conveyors[0] is read.
      if (pallet == null)
         return (prev, null);
      var   main  = conveyors[0];
      Point3   worldDockPt;
      double   laneWidth;
      if (conveyors.Count == 2)
      {
         (worldDockPt, laneWidth)
            = CheckAlignment(conveyors);
      }
      else
      {
         var conveyor   = (BPalletConveyor)main.Item;
         worldDockPt    = (Point3)(conveyor.DockPoint*main.Xfm);
         laneWidth      = conveyor.LaneWidth;
      }
      var palsx   = pallet.Size.X;
      var palsy   = pallet.Size.Y;
      var longSide= palsx;
      var heading = 0;
      var xoffset = palsy;
      // Picks the orientation so that the side placed across the lane fits. For a normal 1200x800
      // pallet in an 822 lane, 1200 does not fit, so heading becomes 90 and xoffset 1200.
      // Tall-narrow pallets test their Y side instead.
      if (pallet.IsTallNarrow)
      {
         if (palsy < laneWidth)
         {
            xoffset  = longSide;
            heading  = 90;
         }
         else
         {
            xoffset  = palsy;
            heading  = 0;
         }
      }
      else if (longSide < laneWidth)
      {
         xoffset  = palsy;
         heading  = 0;
      }
      else
      {
         xoffset  = longSide;
         heading  = 90;
      }
      // The centre sits half of xoffset from the dock point, along the direction given by the
      // conveyor heading minus 90; for xoffset 1200 that is 600 out from the dock point.
      var rv   = new BCComponent(main.Owner, pallet, CoordSystem.World)
      {
         NHeading = main.NHeading + heading,
         Center   = worldDockPt + (Vector3)(Vector3f)Geo.V3(xoffset/2, 0, 0).Rotate(EAxis.Z, (main.NHeading-90).D2R())
      };
      return (prev, rv);
   }
}
