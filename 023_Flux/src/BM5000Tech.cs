/*
 * Models a five-axis robot (rail X plus A, B, C, D) in a bending cell. The constructor sets the
 * arm lengths and camera values for the two supported cell types. Forward and inverse kinematics
 * work in the Y-Z plane, with the rail as X. The coordinate-system list and the robot program text
 * are built lazily and cached until PrepareForCode clears them. The simulation mechanism is cloned
 * from a prototype that is cached per machine Id. Apply and CheckOvertravel read SimMech first so
 * that _simAxes and _limits exist before they are indexed.
 */
using static Flux.MathNames;
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using static System.Math;
using Flux.BNC;

namespace Flux
   {
   public class BM5000Tech : BCellTech
      {
      /// <summary>
      /// Home joint values in AxisNames order (X, A, B, C, D); axes A to C match the non-brake
      /// overarm pose (-25, 45, 70) that GetOverarmPose produces.
      /// </summary>
      ImmutableArray<double> _home = new double[] {  0, -25,  45, 70,  0 }.ToIArray();
      ImmutableArray<double> _homeN= new double[] {  0,  35, -90, 10,  0 }.ToIArray();
      #region Constructors and IToolCode

      /// <summary>
      /// Fills the arm lengths, rail Y range, image window, camera position and image height for
      /// the BM150 or BM60 cell; any other cell type throws BadCaseException before the squares are
      /// computed.
      /// </summary>
      public BM5000Tech( BendTech tech ) : base( tech )
         {
         var s = tech.Settings.Cell;
         switch (s.EBCell)
            {
            case Sheaf.EBendCell.BM150:
               A = 1065;
               B = 1680;
               C = 450;
               mRailDY = new( -1736, -2902 );
               // A window of -40..40 shifted by -50 in X spans X -90..-10 and Y -40..40.
               mXYImage = new Bound2( -40, -40, 40, 40 ).Translated( -50, 0 );
               mCameraPos = Geo.P3( -100, s.RobotPosY, s.RobotPosZ + 2520 );
               mZImage = 650;
               break;
            case Sheaf.EBendCell.BM60:
               A = 800;
               B = 1400;
               C = 377;
               mRailDY = new( -2492, -1326 );
               mXYImage = new Bound2( -40, -40, 40, 40 ).Translated( -25, 0 );
               mCameraPos = Geo.P3( -11, s.RobotPosY, s.RobotPosZ + 2000.7 );
               mZImage = 700;
               break;
            default:
               throw new BadCaseException( s.EBCell );
            }
         // The squares feed the cosine-rule terms in InverseK; for BM150, ASq = 1065 * 1065 =
         // 1134225.
         ASq = A * A;
         BSq = B * B;
         LoadConfig();
         }

      /// <summary>
      /// Leaves A, B, C, their squares and the cell-specific readonly values at zero.
      /// </summary>
      BM5000Tech()
         {
         }
      #endregion
      #region PostLoad

      /// <summary>
      /// Upgrades data saved by older builds after the base post-load. Below build 420 with a
      /// profile gripper, each op gets fresh gripper arguments and all robot and gripper checks are
      /// marked dirty. Below 514 with BGripperS, only the gripper-part check is marked dirty. Below
      /// 531, an alternating deposit plan re-staggers its first part.
      /// </summary>
      [PostLoad]
      void PostLoad( Dictionary<string, object?> dict )
         {
         base.PostLoad( dict );
         int buildNo = FXBuildNo;
         if (buildNo < 420 && Gripper is BProfileGrip)
            {
            foreach (BendOp op in Tech.Ops)
               {
               op.GripperArgs = new();
               op.Dirty(EBCStatus.RobotPart
                     |EBCStatus.RobotFrame
                     |EBCStatus.RobotTable
                     |EBCStatus.RobotRam
                     |EBCStatus.RobotPunch
                     |EBCStatus.RobotDie
                     |EBCStatus.RobotCell
                     |EBCStatus.RobotDispenser
                     |EBCStatus.RobotACBLaser

                     |EBCStatus.GripperPart
                     |EBCStatus.GripperFrame
                     |EBCStatus.GripperTable
                     |EBCStatus.GripperRam
                     |EBCStatus.GripperPunch
                     |EBCStatus.GripperDie
                     |EBCStatus.GripperCell
                     |EBCStatus.GripperFloor
                     |EBCStatus.GripperRobot
                     |EBCStatus.GripperDispenser
                     |EBCStatus.GripperACBLaser
                     |EBCStatus.GripperDepositSim
                     |EBCStatus.RobotRegrip
                     |EBCStatus.GripperRegrip
                     |EBCStatus.GripperFormCrash);
               }
            }
         if (buildNo < 514 && Gripper is BGripperS)
            {
            foreach (BendOp op in Tech.Ops)
               op.Dirty( EBCStatus.GripperPart );
            }
         if (buildNo < 531 && DPlan.IsAlternating)
            DPlan.FirstPart.AdjustStagger();
         }
      #endregion
      /// <summary>
      /// Drops the cached coordinate systems and robot code and empties the per-run lists, so the
      /// next reads rebuild them; both previous grip arguments become -1.
      /// </summary>
      public override void PrepareForCode()
         {
         base.PrepareForCode();
         _csList= null;
         _robotCode = null;
         _waypoints.Clear();
         _toolNumbers.Clear();
         _partCGs.Clear();
         _prevGripArgs[0] = _prevGripArgs[1] = -1;
         }
      public override void Apply( IReadOnlyList<double> axes )
         {
         // Reading SimMech builds the mechanism on first use, which creates _simAxes before the
         // loop indexes it.
         _ = SimMech;
         for (int i = 0; i < 5; i++)
            _simAxes![i].JValue = axes[i];
         }

      public override string AxisNames => "XABCD";

      /// <summary>
      /// Copies crash flags onto the scene and returns at once when there are no components. The
      /// gripper also turns red on a pickup self-crash, and floor components also turn red on a
      /// deposit crash. Only the first in-use dispenser receives the dispenser flag.
      /// </summary>
      public void PaintRed( BCrashState c )
         {
         if (Components.Count==0)
            return;

         if (GripperBC != null)
            GripperBC.IsColliding = c.Gripper | (Pickup?.ErrGripperSelfCrash ?? false);

         if (_simAxes!=null)
            for (int i = 0; i < 5; i++)
               _simAxes[i].IsColliding = c.Robot[i];

         for (int i = RegripStns.Length - 1; i >= 0; i--)
            RegripStns[i].IsColliding = c.Regrips[i];

         for (int i = 0; i < Components.Count; i++)
            if (Components[i].IsOnFloor)
               Components[i].IsColliding = c.Furniture[i] || Components[i].IsDepositCrash;

         var dispenser = Components.FirstOrDefault( a => a.IsInUse && a.Item is BDispenser );
         if (dispenser is not null)
            dispenser.IsColliding = c.Dispenser;
         }

      #region Cell related properties

      /// <summary>
      /// Fixed box joined with every component bound and with both rail ends measured from the NC X
      /// centre. For example, TrackMinX 0 and NCXCenter 1500 give a point at X -1200 after the 0.8
      /// scale.
      /// </summary>
      public override Bound3 Bound
         {
         get
            {
            Bound3 result = new( -2000, -1000, 0, 2000, 0, 1000 );
            result.Union( new Bound3( Components.Select( a => a.Bound ) ) );

            var s = Tech.Settings.Cell;
            var y = (s.TrackMinX - Tech.BMachine.NCXCenter) * 0.8;
            var y2 = (s.TrackMaxX - Tech.BMachine.NCXCenter) * 0.8;
            result.Union( new Point3( y, 0, 0 ) );
            result.Union( new Point3( y2, 0, 0 ) );
            return result.InflatedF( 0.8 );
            }
         }
      #endregion
      #region CoordSystems

      List<CoordSys>? _csList;
      const int BMBasis = 2;
      /// <summary>
      /// The 1-based number of the gripper coordinate system whose offset is the given tool
      /// centre point; the first gripper system when none matches.
      /// </summary>
      public override int GetTCSCoordSys(Point3 tcp)
         {
         var list = CoordSystems;
         for (int i = CSGripper - 1; i >= 0 && i < list.Count; i++)
            {
            var p = list[i].Pos;
            if (p.X.EQ(tcp.X, 0.01) && p.Y.EQ(tcp.Y, 0.01) && p.Z.EQ(tcp.Z, 0.01))
               return i + 1;
            }
         return CSGripper;
         }
      /// <summary>
      /// Builds the 1-based list once and caches it until PrepareForCode. The second argument is
      /// the number of the parent system, as the Stack entries pointing at CSArea1 = r.Count show:
      /// FlangeTCP hangs on BendMaster (3) and grippers hang on FlangeTCP (4). The last number
      /// separates instances of one kind.
      /// </summary>
      public List<CoordSys> CoordSystems
         {
         get
            {
            if (_csList is not null)
               return _csList;

            var s = Tech.Settings.Cell;
            Vector3 master = Geo.V3( 0, s.RobotPosY, s.RobotPosZ );
            List<CoordSys> r = new()
               {
               new (ECoordSys.World,             0, Vector3.Zero,     1),
               new (ECoordSys.BendMachine,       1, Vector3.Zero,     1),
               new (ECoordSys.BendMaster,        2, master,           1),
               new (ECoordSys.FlangeTCP,         3, Geo.V3(0,0,FlangeZ), 1),
               new (ECoordSys.Camera,            2, (Vector3)CameraPos,        1),
               new (ECoordSys.RegrippingStation, 2, Geo.V3(0,s.YRegripStn,0),1),
               new (ECoordSys.BendPart,          1, Vector3.Zero,     1),
               };
            double z = 0;
            // Cup must be projected on master CS (flange rotates around top of cup)
            if (Gripper is BCupGrip cupgrip)
               {
               // For a cup gripper, DZCup is the default height; it is replaced by the configured
               // first cup's height when that cup type resolves.
               z = cupgrip.DZCup;

               if (Pickup.GripConfig is BCupGripConfig config
                  && BSuctionCup.Get( config.CupType[0] ) is BSuctionCup cup )
                  z = cup.Height;
               }
            // Seven fixed entries come first, so the first gripper system is always number 8.
            CSGripper = r.Count + 1;
            switch (Gripper)
               {
               #region Profile Grip
               // Two systems at the slide ends: i = 0 uses YSlide.Max and i = 1 uses YSlide.Min.
               case BProfileGrip g:
                  for (int i = 0; i < 2; i++)
                     {
                     double y = (i.IsOdd() ? g.YSlide.Min : g.YSlide.Max);
                     r.Add( new( ECoordSys.Gripper, 4,
                        Geo.V3( 0, y, (z + g.ZCup).Round( 2 ) ), i + 1 ) );
                     }
                  break;
               #endregion
               #region BGripperS, BCupGrip, BJawGrip
               case BGripperS gs:
                  for (int i = 0; i < 2; i++)
                     r.Add( new( ECoordSys.Gripper, 4,
                        Geo.V3( 0, 0, ( z + gs.ZCup ).Round( 2 ) ),i+1) );
                  break;
               case BCupGrip gs:
                  r.Add( new( ECoordSys.Gripper, 4,
                     Geo.V3( 0, 0, ( z + gs.ZCup ).Round( 2 ) ), 1 ) );
                  break;
               // Up to four systems: even i at SledRange.Min and odd i at SledRange.Max. Entries 2
               // and 3, or all entries when the jaw sits at 180, are mirrored about NeckZ and
               // rotated 180; NeckZ 100 and GripPt.Z 60 give X 140.
               case BJawGrip jg:
                  for (int i = 0; i < 4; i++)
                     {
                     double y = ( i.IsOdd() ?  jg.SledRange.Max: jg.SledRange.Min );
                     double z1 = jg.GripPt.Y;
                     bool atBrake = i >= 2 || jg.IsJawAt180;
                     double x1 = atBrake ? (2 * jg.NeckZ - jg.GripPt.Z) : jg.GripPt.Z;
                     double a = atBrake ? 180 : 0;
                     r.Add( new( ECoordSys.Gripper, 4,
                        new( y,z1,x1 ), i + 1, new( a, 0, 270 ) ) );
                     // This break leaves the for loop, so a fixed neck yields only the first two
                     // jaw systems.
                     if (i==1 && jg.IsNeckFixed)
                        break;
                     }
                  break;
               #endregion
               }

            // Area origins add the NC X centre to X. A pickup item that is neither a pallet nor a
            // dispenser adds no area and leaves CSArea1 unchanged.
            double y0 = Tech.BMachine.NCXCenter;
            var pickup = Pickup;
            BCComponent area = pickup.Shelf!;
            switch (area.Item)
               {
               // The area origin is the transformed pallet floor's minimum corner, with Z =
               // RobotPosZ - ZAxisA + FloorHeight. The stack offset is the minimum corner of the
               // resting part outline relative to that origin, rounded to 0.1, and is shared by
               // the three stack entries.
               case IBPallet pal:
                  Bound2 palBnd = pal.Floor * area.Xfm;
                  r.Add( new( ECoordSys.Area, 2,
                     new( palBnd.XMin + y0, palBnd.YMin,
                        s.RobotPosZ-ZAxisA + pal.FloorHeight), 1 ) );
                  CSArea1 = r.Count;
                  Matrix3 xfm = pickup.PartRestXfm * area.Xfm;
                  var pLineOut = Tech.Model.OuterPline.Discretize(0.1, 0);
                  var pLineOutXfmd = pLineOut.Select( a => (Point2)(a * xfm) );
                  var pl = new Pline(pLineOutXfmd).Close();
                  var boundPart = pl.Bound;
                  Vector3 v = new( ( boundPart.XMin - palBnd.XMin ).Round( 1 ),
                     ( boundPart.YMin - palBnd.YMin ).Round( 1 ), 0 );
                  r.Add( new( ECoordSys.Stack, CSArea1, v, 1 ) );
                  r.Add( new( ECoordSys.StackSecure, CSArea1, v, 1 ) );
                  r.Add( new( ECoordSys.StackVisualization, CSArea1, v, 1 ) );
                  break;
               // The dispenser area uses its transformed footprint. The stack offset points at the
               // part-bin corner picked by Corner: (XMax, YMin) for MinXMinY and (XMin, YMax)
               // otherwise. Its Z is the lift plus the FSGA16 cup height, minus the area's first
               // cup height and the sheet thickness.
               case BDispenser dis:
                  var cup = BSuctionCup.Get( area.CupTypes.SafeGet(0) );
                  var liftCup = BSuctionCup.Get( "FSGA16" );
                  palBnd = new Bound2( 0, 0, dis.Size.X,dis.Size.Y ) * area.Xfm;
                  Vector3 v1 = new( ( palBnd.XMin + y0 ).Round( 1 ), palBnd.YMin.Round( 1 ), 
                     s.RobotPosZ-ZAxisA + dis.FloorHeight);
                  Bound2 bin = dis.PartBin;
                  Point3 corner = dis.Corner switch
                     {
                     ECorner.MinXMinY => new( bin.XMax, bin.YMin, 0 ),
                     _ => new( bin.XMin, bin.YMax, 0 )
                     };
                  corner *= area.Xfm;
                  Vector3 pv = new( ( corner.X - palBnd.XMin ).Round( 1 ),
                     ( corner.Y - palBnd.YMin ).Round( 1 ), 
                     ( dis.Lift + liftCup.Height - cup.Height).Round( 2 ) );
                  pv.Z -= Tech.Thickness;
                  r.Add( new( ECoordSys.Area, 2, v1, 1 ) );
                  CSArea1 = r.Count;
                  r.Add( new( ECoordSys.Stack, CSArea1, pv, 1 ) );
                  r.Add( new( ECoordSys.StackSecure, CSArea1, pv, 1 ) );
                  r.Add( new( ECoordSys.StackVisualization, CSArea1, pv, 1 ) );
                  break;
               }

            // Only the first deposit is used, and only when its shelf holds a pallet.
            var deposit = Deposits[0];
            area = deposit.Shelf;
            if (area.Item is BPallet pallet)
               {
               Bound2 palBnd = pallet.Floor * area.Xfm;
               Vector3 v = new( palBnd.XMin+y0, palBnd.YMin,
                  s.RobotPosZ-ZAxisA + pallet.FloorHeight);
               // On a conveyor, the Conveyor system's Y has the floor's YMin removed again. The
               // Area then hangs on the conveyor entry (r.Count just after the Add) and is offset
               // by the floor minimum.
               if (pallet.IsConveyor)
                  {
                  v.Y -= pallet.Floor.YMin;
                  r.Add( new( ECoordSys.Conveyor, 2, v, 1 ) );
                  r.Add( new( ECoordSys.Area, r.Count,
                     new( pallet.Floor.XMin, pallet.Floor.YMin, 0 ), 2 ) );
                  }
               else 
                  r.Add( new( ECoordSys.Area, 2, v, 2 ) );
               CSArea2 = r.Count;
               Matrix3 xfm = deposit.PartRestXfm * area.FloorCenterXfm;
               // The stack offset uses the folded crash mesh placed by the deposit rest transform
               // on the floor centre, relative to the pallet minimum.
               Bound3 boundPart = Tech.Model.FoldedCrashMesh.GetBound( xfm );
               v = new( ( boundPart.XMin - palBnd.XMin ).Round( 1 ),
                  ( boundPart.YMin - palBnd.YMin ).Round( 1 ), 0 );
               r.Add( new( ECoordSys.Stack, CSArea2, v, 2 ) );
               r.Add( new( ECoordSys.StackSecure, CSArea2, v, 2 ) );
               r.Add( new( ECoordSys.StackVisualization, CSArea2, v, 2 ) );
               }

            // The first component carrying a separator sheet adds area instance 3. Its stack
            // offset is the sheet's pick position minus half its rotated size, relative to the
            // pallet minimum: XMin 500, DX 900 and rotated width 400 give -500 + 700 = 200.
            if ((area=Components.FirstOrDefault(a=>a.HasSeparatorSheet )) is not null
               && area.Item is BPallet pallet2)
               {
               Bound2 palBnd = pallet2.Floor * area.Xfm;
               Vector3 v = new( palBnd.XMin+y0, palBnd.YMin,
                  s.RobotPosZ-ZAxisA + pallet2.FloorHeight);
               r.Add( new( ECoordSys.Area, 2, v, 3 ) );
               CSAreaSep = r.Count;
               var sepInfo = deposit.SeparatorInfo;
               Matrix3 xfm = deposit.SeparatorInfo.PickXfmInMCSpace(0);
               double xx = sepInfo.Sheet.Size.X;
               double yy = sepInfo.Sheet.Size.Y;
               var rot = new Size2( xx, yy ).Rotate( sepInfo.PickAngle );
               v = new( 
                  ( palBnd.XMin * -1 + ( xfm.DX - rot.X / 2 ) ).Round( 2 ),
                  ( palBnd.YMin * -1 + ( xfm.DY - rot.Y / 2 ) ).Round( 2 ),
                  0 );
               r.Add( new( ECoordSys.Stack, CSAreaSep, v, 3 ) );
               r.Add( new( ECoordSys.StackSecure, CSAreaSep, v, 3 ) );
               r.Add( new( ECoordSys.StackVisualization, CSAreaSep, v, 3 ) );
               }

            if (pickup.UseLightTable)
               {
               // First throws InvalidOperationException when a light table is requested but no
               // component is a backlight.
               var comp = Components.First( a => a.IsBacklight );
               Size3 size = ((BLightBox)comp.Item!).Size;
               Bound2 bndBox = new(0,0,size.X,size.Y); bndBox *= comp.Xfm;
               r.Add( new( ECoordSys.TransmittedLight, 2,
                  new( bndBox.XMin + y0, bndBox.YMin, s.RobotPosZ-ZAxisA + size.Z), 1 ) );
               }

            // One BendTool system per punch mount, numbered from 1 in mount order, placed at the
            // punch's left end. Z is the height of the first die overlapping it in X plus its
            // mount Z, minus 100, so it is 0 when no die overlaps.
            int toolNumber = 1;
            CSToolStn = r.Count + 1;
            var mounts = Tech.Setups[0].Mounts;
            foreach (BendMount stn in mounts.Where(a=>a.Tool is BPunch))
               {
               BendMount? part = mounts.FirstOrDefault( a => a.Tool is BDie
                                                             && a.XSpan.Overlaps( stn.XSpan ) );
               double zDie = ( part != null
                  ? part.Tool.Height + part.MountPt.Z
                  : 100 );
               r.Add( new( ECoordSys.BendTool, 2,
                  new( stn.MountPt.X - stn.Length / 2 + y0, 0, zDie - 100 ), toolNumber++ ) );
               }
            return _csList = r;
            }
         }

      /// <summary>
      /// These numbers are set only as a side effect of building CoordSystems and stay 0 or stale
      /// until it runs.
      /// </summary>
      public int CSGripper
         {
         get; private set;
         }
      public int CSArea1
         {
         get; private set;
         }
      public int CSArea2
         {
         get; private set;
         }
      public int CSAreaSep
         {
         get; private set;
         }
      public int CSToolStn
         {
         get; private set;
         }

      #endregion

      #region Robot related properties
      /// <summary>
      /// Zero marks the value as not yet computed, so a true result of 0 is recomputed on each
      /// read.
      /// </summary>
      double _elbowMinY;
      public double ElbowMinY
         {
         get
            {
            if (_elbowMinY==0)
               {
               // Drives AxisA of the crash mechanism to its maximum and leaves it there; the
               // lowest Y of its meshes in that pose is cached.
               var mech = CrashMech.FindChild( "AxisA" );
               mech.JValue = mech.JMax;
               var bound = Bound3.Empty;
               mech.Meshes!.ForEach( a => bound.Union(a.GetBound(mech.Xfm) ) );
               _elbowMinY = bound.YMin;
               }
            return _elbowMinY;
            }
         }
      public override int NAxes => 5;
      public override ImmutableArray<DRange> AxisLimits => _limits!.ToIArray();
      public override double Payload =>
         Tech.Settings.Cell.EBCell == Sheaf.EBendCell.BM150 ? 150 : 60;
      double _rBubble;
      /// <summary>
      /// Cached on first read as 810 for BM150 and 610 otherwise.
      /// </summary>
      public double RBubbleMax =>
         (_rBubble==0) ? _rBubble = Settings.EBCell == Sheaf.EBendCell.BM150 ? 810 : 610
            : _rBubble;
      string? _robotCode;
      /// <summary>
      /// The program is assembled in this order: each pickup, a PROGRAM_BENDING block holding the
      /// non-pre-deposit regrips and the bend ops in stage order, then each deposit, framed by "//"
      /// lines. The setter ignores its value, and any assignment clears the cached code and the
      /// waypoints.
      /// </summary>
      public override string RobotCode
         {
         get
            {
            if (_robotCode==null)
               {
               StringBuilder sb = new();
               Tech.Stages.OfType<BCPickup>().ForEach(a=>a.AppendCode(sb));

               sb.AppendLine( "//" );
               sb.AppendLine( "PROGRAM BENDING_001" );
               foreach (var state in Tech.Stages)
                  {
                  if (state is BCRegrip c && !c.PreDeposit)
                     c.AppendCode( sb );
                  if (state is BendOp op)
                     op.AppendCode( sb );
                  }
               sb.AppendLine( "END_PROGRAM" );
               Tech.Stages.OfType<BCDeposit>().ForEach(a=>a.AppendCode(sb));
               sb.AppendLine( "//" );
               _robotCode = sb.ToString();
               }
            return _robotCode!;
            }
         set
            {
            if (_robotCode != null)
               {
               _robotCode = null;
               _waypoints.Clear();
               }
            }
         }
      protected override bool HasRegripStns => true;
      public override ImmutableArray<BCPoint> Waypoints
         {
         get
            {
            // Reads RobotCode first so the code is generated before _waypoints is copied.
            _ = RobotCode;
            return _waypoints.ToIArray();
            }
         }

      /// <summary>
      /// Chains three planar links in Y-Z from a root set lazily at (RobotPosY, RobotPosZ + 100).
      /// The heading starts at 90 degrees plus A and adds B and C, stepping by A, B and C. With all
      /// joints at zero every link points straight up, so the wrist lies FlangeZ = A + B + C above
      /// the root. The result is written to the shared _cs, so each call overwrites the previous
      /// one.
      /// </summary>
      public override ref CoordSystem ForwardK( IReadOnlyList<double> axes )
         {
         if (_root.X == 0)
            {
            var s = Tech.Settings.Cell;
            _root = Geo.P2( s.RobotPosY, s.RobotPosZ + 100 );
            }
         double th =  PI / 2 + axes[1].D2R();
         Point2 elbow = _root.RadialMove( A, th );
         th += axes[2].D2R();
         Point2 wrist0 = elbow.RadialMove( B, th );
         th += axes[3].D2R();
         Point2 wrist = wrist0.RadialMove( C, th );
         // axisy is the final link direction in the Y-Z plane, and joint D rolls the frame's X
         // axis about it.
         Vector3 axisy = Geo.V3( 0, Cos( th ), Sin( th ) );
         var aXfm = Matrix3.Rotation( axisy, axes[4].D2R() );
         var axisx = Vector3.XAxis * aXfm;
         var axisz = (axisy * axisx).Normalized();
         _cs = new( Geo.P3( axes[0], wrist.X, wrist.Y ), axisx, axisz );
         return ref _cs;
         }
      CoordSystem _cs;
      Point2 _root;
      readonly DRange mRailDY;
      public override Point3 CameraPos => mCameraPos;
      public override double FlangeZ => A + B + C;

      public override ImmutableArray<double> Home => _home;
      public override ImmutableArray<double> HomeN => _homeN;

      /// <summary>
      /// Copies the reference pose and overrides only joints A to C. Toward the brake they are 25,
      /// -45 and 50, with C at -5 when unloading; otherwise -25, 45 and 70. X and D are kept.
      /// </summary>
      public override BRobotPose GetOverarmPose( BRobotPose refP, bool towardsBrake,
         bool unloading = false )
         {
         BRobotPose r = refP.Clone();
         double[] axes = [.. refP.Axes ];
         if (towardsBrake)
            {
            axes[1] = 25;
            axes[2] = -45;
            axes[3] = 50;
            if (unloading)
               axes[3] = -5;
            }
         else
            {
            axes[1] = -25;
            axes[2] = 45;
            axes[3] = 70;
            }
         r.Axes = axes;
         return r;
         }

      /// <summary>
      /// Returns No when no enabled jaw gripper carries CIFlags. Otherwise the part's X and Y sizes
      /// are compared as given, without sorting. For example, a 500 x 300 part weighing 2 with
      /// thickness 3 fails the Yes limits on X but passes the Manual limits.
      /// </summary>
      public override EJawGripUsage IsJawGripPart( Size2 partsize )
         {
         Part part = Tech.Owner!;
         if (BJawGrip.All.None( a => a.IsEnabled && (a.Flags&CIFlags)!=0))
            return EJawGripUsage.No;
         if (partsize.X < 300.1
            && partsize.Y < 210.1
            && part.Info.Weight < 1.51 
            && part.Thickness < 6.1)
            return EJawGripUsage.Yes;
         if (partsize.X < 1000.1
            && partsize.Y < 800.1
            && part.Info.Weight < 5.01 
            && part.Thickness < 8.1)
            return EJawGripUsage.Manual;
         return EJawGripUsage.No;
         }

      /// <summary>
      /// Sets an overtravel flag for each joint outside its limit. A NaN joint is also flagged and
      /// is overwritten with 0 in the caller's array.
      /// </summary>
      public override void CheckOvertravel( double[] axes, 
         bool[] overtravel )
         {
         _ = SimMech;
         for (int i = 0; i < 5; i++)
            {
            double v = axes[i];
            if (v.IsNaN())
               {
               axes[i] = 0;
               overtravel[i] = true;
               }
            else if (!_limits![i].Contains( v ))
               overtravel[i] = true;
            else
               overtravel[i] = false;
            }
         }
      /// <summary>
      /// Takes the wrist centre as the flange origin moved back by C along the tool Z and solves
      /// the two links A and B with the cosine rule. An unreachable point makes Acos return NaN,
      /// which CheckOvertravel then flags and zeroes.
      /// </summary>
      public override void InverseK( Matrix3 wrist, double xSeed, double[] axes,
         bool[] overtravel )
         {
         ref readonly Point2 RobotRoot = ref this._root;
         ref readonly double A = ref this.A;
         ref readonly double B = ref this.B;
         ref readonly double C = ref this.C;
         ref readonly double ASq = ref this.ASq;
         ref readonly double BSq = ref this.BSq;

         var s = Tech.Settings.Cell;
         if (_root.X == 0)
            {
            _root = Geo.P2( s.RobotPosY, s.RobotPosZ + 100 );
            }
         // Inverse K for elbow robot: effector is defined as center of spherical wrist
         // Can also be effector basepoint: offset C from flange by wrist*(0,0,C)
         Vector3 axisz = Vector3.ZAxis*wrist;
         Vector3 axisx = Vector3.XAxis*wrist;
         Point3 baseOffC = Point3.Zero*wrist+axisz*-C;
         Point2 wristBase = new( baseOffC.Y, baseOffC.Z );
         double rSqWrist = wristBase.DistToSq( RobotRoot );
         double rWrist =System.Math.Sqrt( rSqWrist );
         double beta   = Acos( (ASq + BSq - rSqWrist) / (2 * A * B) );
         double alpha  = Acos( ( ASq + rSqWrist - BSq ) / ( 2 * A * rWrist ) );
         double phi    = Atan2( wristBase.Y - RobotRoot.Y, wristBase.X - RobotRoot.X );
         if (wristBase.X>RobotRoot.X) // wrist right of axle: right hand
            alpha += phi;            // add phi to always get small alpha
         else
            {
            alpha = phi - alpha;     // subtract phi from small alpha
            beta = -beta;
            }
         // This equals the heading after joints A and B in ForwardK (PI/2 + (alpha - PI/2) + (beta
         // - PI)), so joint C = hWCS - elbow turns the last link onto the tool's Y-Z angle.
         double elbow = alpha - PI + beta;
         // angle of horizontal on WCS
         double hWCS = Atan2(axisz.Z,axisz.Y);
         // Angles to fit with RRS model. Note: robot seed cannot become useful
         if (axes == null || axes.Length != 5)
            axes = new double[5];
         axes[0] = baseOffC.X;
         axes[1] = R2D(Geo.NormalizeAngle( -(PI/2)+alpha ) );
         axes[2] = R2D(Geo.NormalizeAngle( -PI+beta ) );
         axes[3] = R2D(Geo.NormalizeAngle( hWCS-elbow ) );
         // Rolling by PI/2 - hWCS maps the tool's X axis into a frame where its angle from X gives
         // joint D.
         var roll0 = Matrix3.Rotation( Vector3.XAxis, PI / 2 - hWCS );
         var whandXinroll0 = axisx* roll0;
         axes[4] = R2D(Geo.NormalizeAngle(Atan2( whandXinroll0.Y, whandXinroll0.X )));
         CheckOvertravel( axes, overtravel );
         }
      Point3 mCameraPos;
      readonly double A, B, C;
      readonly double ASq, BSq;
      DRange[]? _limits;
      Mechanism[]? _simAxes;
      Mechanism? _simMech, _simRail;
      /// <summary>
      /// The prototype for each machine Id is loaded from the cell's mechanism resource, renamed
      /// with the Id and raised onto the robot base. Its rail geometry is stretched to
      /// TrackDisplaySpan, and the rail meshes are cleared. Each tech then works on its own clone.
      /// </summary>
      public override Mechanism SimMech
         {
         get
            {
            if (_simMech != null)
               return _simMech;

            var s = Tech.Settings.Cell;
            if (!_protoMech.TryGetValue( Tech.BMachine.Id, out var me ))
               {
               string path = $"cell:{s.EBCell}/";
               using (var stream = BA.OpenRead( $"{path}mechanism.curl" ))
                  me = Mechanism.LoadFrom( stream, path );
               me.Name += "_"+Tech.BMachine.Id;
               double dz = s.EBCell==Sheaf.EBendCell.BM150 ? 250 : 200;
               me.RootXfm = Matrix3.Translation( 0, s.RobotPosY,
                  s.RobotPosZ + 100 - dz );
               var spans = new DRange[] { s.TrackDisplaySpan };
               var rail = me.FindChild( "Rail" );
               var ext = (XExtrudedGeometry)rail.Geometry!;
               ext.Spans = spans;
               ext.Shift = Geo.V3( 0, ext.Shift.Y, ZAxisA-s.AxisAPosZ );
               ext = (XExtrudedGeometry)rail.CrashGeometry!;
               ext.Spans = spans;
               ext.Shift = Geo.V3( 0, ext.Shift.Y, ZAxisA-s.AxisAPosZ );
               rail.Meshes = rail.CrashMeshes = null;
               _protoMech.Add( Tech.BMachine.Id, me );
               }
            var mech = _simMech = me.Clone( null );
            _limits = new DRange[5];
            _simAxes = new Mechanism[5];
            mech.FindChild( "Camera" ).SelectionProxy = new BCameraProxy();
            foreach (char c in "XAB")
               mech.FindChild( $"Axis{c}" ).SelectionProxy = new BRobotStrategyProxy( this );
            mech.FindChild("AxisC").SelectionProxy = new BGripperProxy( this );
            _simRail = mech.FindChild( "Rail" );
            _simRail.SelectionProxy = new BRobotRailProxy();
            for (int i = 0; i < 5; i++)
               {
               double x = 0;
               _simAxes[i] = mech.FindChild( new string[]
                  {"AxisX","AxisA","AxisB","AxisC","AxisD"}[i] );
               // Rail limits come from the track range shifted by the negative NC X centre, so
               // they use the same X origin as the coordinate systems.
               if (i==0)
                  {
                  x = -Tech.BMachine.NCXCenter;
                  _simAxes[i].JMin=s.TrackMinX+x;
                  _simAxes[i].JMax=s.TrackMaxX+x;
                  }
               // An Extra entry such as "RobotAxis2" = "-90:120" overrides the limits (JMin -90,
               // JMax 120) only when it has two parts and the maximum exceeds the minimum by more
               // than 1; rail values also get the centre shift.
               float[] f = (Tech.BMachine.Extra.SafeGet($"RobotAxis{i + 1}") ?? "")
                  .Split( ':' )
                  .Select( a => a.ToFloat() ).ToArray();
               if (f.Length==2 && f[ 1 ] > f[ 0 ]+1 )
                  {
                  _simAxes[i].JMin=f[0]+x;
                  _simAxes[i].JMax=f[1]+x;
                  }
               _limits[i]= new(_simAxes[i].JMin, _simAxes[i].JMax );
               }
            _simAxes[3].SelectSubtree = true;
            return mech;
            }
         }
      /// <summary>
      /// Removes only the cached prototype; a SimMech clone that already exists is kept.
      /// </summary>
      public static new void Reload( string idMachine )
         => _protoMech.Remove(idMachine);
      public double WristRadius =>
         Settings.EBCell==Sheaf.EBendCell.BM150 ? 115 : 78;
      double _tableDY;
      /// <summary>
      /// Distance from the origin to the table's lowest Y, or to the die rail's when there is no
      /// table, rounded; zero triggers a recompute.
      /// </summary>
      public double TableDY
         {
         get
            {
            if (_tableDY==0)
               {
               var col = Tech.Crasher.Table??Tech.Crasher.DieRail;
               _tableDY = -col.GetBound().YMin.RoundN();
               }
            return _tableDY;
            }
         }

      #endregion
      #region Settings shadow

      public override DRange RailDY => mRailDY;
      /// <summary>
      /// Floor height above the axis A reference: the robot base Z plus 100, minus the axis A
      /// height.
      /// </summary>
      public override float ZFloor => Settings.RobotPosZ + 100 - Settings.AxisAPosZ;
      public override float ZImage => (float)mZImage;
      public override float ZAxisA => Settings.AxisAPosZ;
      readonly double mZImage;
      readonly Bound2 mXYImage;
      public override Bound2 XYImage => mXYImage;
      #endregion
      }
   }
