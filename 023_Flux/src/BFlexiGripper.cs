/*
 * Models adjustable suction-cup grippers whose joints are driven by an argument array: ApplyArgs
 * writes args[i] into the joint named MechNames[i]. Cup positions, colliders and outer points all
 * come from taking a mechanism, applying the args, then reading transformed sockets or meshes.
 * Load records the wad:cell directory, which LoadProtoMech and GetMassProps later read, so it must
 * run first. BGripperM and BGripperS provide joint names, defaults, allowed cups and wrist-to-tip
 * transforms, and BGripperS.Configure picks a preset from the cell's box size.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux;

public abstract class BFlexiGripper : BCupGrip
{
   public readonly   string[] Prefixes;
   /// <summary>
   /// A one-entry cache for GetCupPos, keyed by a copy of the last args.
   /// </summary>
   double[]          _args = [];
   Point2[]          _cupPos = [];
   string?           _dirName;
   public abstract string[]
                  MechNames         {get;}

   /// <summary>
   /// Built once from the Base child's collider vertices; it throws if Base is absent.
   /// </summary>
   public override Polyhedron
                  ConvexHull
                  => _convexHull ??= 
                     new ConvexHullMaker(ProtoMech.FindChild("Base")!.Collider.Verts).Process(); 
   public void 
      GetOuterPoints(List<Point3f> pts, BCComponent comp)
   {
      // Writes the args into comp.Mech itself, not a clone, so the component's joints change as a
      // side effect.
      ApplyArgs(comp.Mech, comp.Args);
      pts.Clear();
      // The origin is always the first point; after it come the crash-mesh points of each CUP:
      // node, transformed by that node's Xfm.
      pts.Add(new Point3f(0, 0, 0));
      foreach (var mech in comp.Mech.EnumTree)
      {
         if (mech.Name.StartsWith("CUP:"))
         {
            pts.AddRange(mech.CrashMeshes
                             .SelectMany(a => a.Pts)
                             .Select(a => a * mech.Xfm));
         }
      }
   }
   protected static BFlexiGripper 
      Load(string dirname)
   {
      // The cast throws if the curl does not describe a BFlexiGripper.
      var o    = (BFlexiGripper)AuCurl.Load("wad:cell/" + dirname + "/item.curl");
      o._dirName     = dirname;
      o.IsStandard   = true;
      ApplyPriority(o);
      return o;
   }
   public void 
      ApplyArgs(Mechanism root, double[] args)
   {
      var mechNames  = MechNames;
      // Uses min(names, args) entries, so surplus values or names are ignored; for example, 12
      // args on a 9-joint gripper apply only the first 9. Joints that cannot be found are skipped.
      for (int i=0; i<System.Math.Min(mechNames.Length, args.Length); i++)
      {
         var   mech  = root.FindChild(mechNames[i]);
         if (mech != null)
            mech.JValue = args[i];
      }
   }
   public override Point2[]
                  GetCupPos(double[] args)
   {
      // Blank args return the unadjusted CupPos; repeated identical args return the cached array.
      if (args.IsBlank())
         return CupPos;
      if (_args.SequenceEqual(args))
         return _cupPos;
      _cupPos        = CupPos.ToArray();
      var   mech     = ProtoMech.Clone(null);
      ApplyArgs(mech, args);
      for (int i=0; i<_cupPos.Length; i++)
      {
         // Socket names are one-based (Cup1..), while the array is zero-based.
         var   cupname  = $"Cup{i+1}";
         var   mm       = mech.EnumTree.FirstOrDefault(a => a.Sockets?.ContainsKey(cupname) == true);
         _cupPos[i]     = (Point2)(mm!.Sockets[cupname]*mm.Xfm);
      }
      // Stores a copy so later edits to the caller's array cannot alter the cache key.
      _args          = args.ToArray();
      return _cupPos; 
   }
   protected 
      Mechanism LoadProtoMech(string darkColors)
   {
      var dir        = "wad:cell/" + _dirName;
      using var stm  = BA.OpenRead(dir + "/mechanism.curl");
      var mech       = Mechanism.LoadFrom(stm, dir);
      foreach(var mm in mech.EnumTree)
         mm.Color    = BCellTech.ClrGripper;
      // darkColors is a comma-separated list of child names; each must exist, or the assignment
      // throws.
      foreach(var name in darkColors.SplitCSV(','))
         mech.FindChild(name)!.Color    = BCellTech.ClrGripperDark;
      mech.IsFrozen  = true;
      return   mech; 
   }
   public override 
      IEnumerable<Collider>
                  GetCollider(IReadOnlyList<double> args, BGripConfig? config)
   {
      // Works on a clone with cups updated before the joints are set, so the shared prototype
      // stays untouched.
      var mech = ProtoMech.Clone(null);
      UpdateCups(null, mech, config);
      ApplyArgs(mech, args.ToArray());
      return new[] {mech.GetFullTreeCollider()};
   }
   /// <summary>
   /// Computed once per instance from massprops.mesh and reused for every args value.
   /// </summary>
   MassProps? _massProps;
   public override
   MassProps   GetMassProps(IReadOnlyList<double> args) // args not used; assume fixed shape
   {
      if (_massProps != null)
         return _massProps;
      var massProps     = FX.LoadPart(@"wad:cell/" + _dirName + @"/massprops.mesh")!;
      var massMeshes    = massProps.SurfaceModel.EnumMeshes().Select(a => a.ToCMesh()).ToList();
      var massMatrices  = BA.MakeArray(Matrix3.Identity, massMeshes.Count);
      var mp            = new MassProps(massMeshes, massMatrices, 1) { Mass = Weight };
      // Shifts the properties so the centre of mass lies at the origin.
      return _massProps = mp.Shifted(Geo.V3(-mp.CM.X, -mp.CM.Y, -mp.CM.Z));
   }
   public class Proxy  
   {
      public readonly BCComponent 
                     Comp;
      public Proxy(BCComponent comp)
      {
         Comp  = comp;
      }
   }
}

public class BGripperM : BFlexiGripper
{
   /// <summary>
   /// Lazily loaded shared instances, one per asset directory.
   /// </summary>
   public static BGripperM 
      BM60     => _bm60 ??= (BGripperM)Load("gripper-m");
   public static BGripperM 
      BM150    => _bm150 ??= (BGripperM)Load("gripper-m-150");
   public override IReadOnlyList<double> 
      DefaultArgs => _defaultArgs;
   /// <summary>
   /// Twelve values, in the same order as _mechNames.
   /// </summary>
   static readonly double[] _defaultArgs = [
                  -275,
                  -110, 
                  55,      220, 
                  155,   -155, 155, -155, 155, -155, 155, -155];

   static readonly string[] _mechNames = ["A", "B", "C", "D", "A1", "A2", "B1", "B2", "C1", "C2", "D1", "D2"];
   public override string[] MechNames         => _mechNames;

   public override IEnumerable<BSuctionCup>
                  PossibleCups         => new[] {"SAB60", "SAB80", "SAB100", "SAXM60", "SAXM80", "SAXM100", "SAXM115"}.Select(BSuctionCup.Get);
   static BGripperM? _bm60;
   static BGripperM? _bm150;
   public override 
   Mechanism   ProtoMech
   {
      get
      {
         return _protoMech ??= LoadProtoMech("A1,A2,B1,B2,C1,C2,D1,D2,Base");
      }
   }
   public override 
   Matrix3         WristToTip(BCComponent comp, IReadOnlyList<double> args)
   {
      // Offsets along Z by ZCup plus the DZCup of the owner's pickup config, which must be a
      // BCupGripConfig.
      var zcup    = ((BCupGripConfig)comp.Owner.Pickup!.GripConfig)!.DZCup;
      return Matrix3.Translation(0, 0, ZCup+zcup);
   }
}

public class BGripperS : BFlexiGripper
{
   public static BGripperS 
      BM60  => _bm60 ??= (BGripperS)Load("gripper-s");
   public static BGripperS 
      BM150 => _bm150 ??= (BGripperS)Load("gripper-s-150");
   public override IReadOnlyList<double> 
      DefaultArgs => _defaultArgs;
   static readonly string[] _mechNames = ["H", "S1", "S2", "S3", "S4", "T1", "T2", "T3", "T4"];
   public override Point2    Midpoint             => Geo.P2(0, 290.5);
   public override string[]  MechNames            => _mechNames;
   public override IEnumerable<BSuctionCup>
                             PossibleCups         => new[] {"SAB30", "SAB40", "SAXM30", "SAXM40", "SAXM50", "SAXM60"}.Select(BSuctionCup.Get);
   /// <summary>
   /// Each preset's eight values fill args[1..8] in Configure; args[0], joint H, is left as is.
   /// </summary>
   public static 
      Dictionary<string, int[]> Presets = new()
      {
         {"Large",   new int[8]
                  {   0,   0,   0,   0,   0,   0,   0,   0}},
         {"Small",   new int[8]
                  {  30,  30,  30,  30, 105, 105, 105, 105}},
         {"Wide",    new int[8]
                  { -40,  40, -40,  40,   5,  -5,   5,  -5}},
         {"HRow",    new int[8]
                  {  40, -40, -25,  25,-130, 130, -30,  30}},
         {"Size1",   new int[8]
                  { -10,  10, -10,  10,   0,   0,   0,   0}},
         {"Size2",   new int[8]
                  { -20,  20, -20,  20,   0,   0,   0,   0}},
         {"Size3",   new int[8]
                  { -30,  30, -30,  30,   0,   0,   0,   0}},
      };

   static readonly double[]      _defaultArgs 
      = new double[9];
   static BGripperS?    _bm60;
   static BGripperS?    _bm150;
   public override Mechanism
      ProtoMech
   {
      get
      {
         return _protoMech ??= LoadProtoMech("T1,T2,T3,T4,H");
      }
   }
   public override 
      Matrix3  WristToTip(BCComponent comp, IReadOnlyList<double> args)
   {
      var zcup    = ((BCupGripConfig)comp.Owner.Pickup!.GripConfig)!.DZCup;
      // A wrong-length args falls back to all zeros, which means no H rotation.
      if (args.Count != DefaultArgs.Count)  args = DefaultArgs;
      // Combines a Z rotation by args[0] degrees with a translation to Midpoint at cup height.
      return Matrix3.ZRotation(args[0].D2R())
          *  Matrix3.Translation(Midpoint.X, Midpoint.Y, ZCup+zcup);
   }
   public override
      float    GetPayload(BendCellSettings settings, BGripConfig? gconfig=null)
   {
      // Caps the payload at 6 regardless of the base value.
      return System.Math.Min(10-4, base.GetPayload(settings, gconfig));
   }
   public bool SelfColliding(IReadOnlyList<double> args, BGripConfig? config)     // when opened too much
   {  
      var mech    = ProtoMech.Clone(null);
      UpdateCups(null, mech, config);
      ApplyArgs(mech, args.ToArray());
      // Builds the colliders of T1..T4 on an adjusted clone; the loops test each of the six
      // distinct pairs once.
      var   cols  = IntExtensions.Generate(4).Select(a => mech.FindChild($"T{a+1}")).Select(a => a.GetFullTreeCollider(2)).ToList();
      for (int i=1; i<4; i++)
      for (int j=0; j<i; j++)
      {
         if (Collider.Crash(cols[i], cols[j]))
            return   true;
      }
      return false;
   }

   public static void
      Configure(BCellTech cell)
   {
      var pizzaBox   = cell.Computer.BaseSize;
      // The first entry whose both sides are met or exceeded by the box wins. For a box of
      // 300x200, Large (249x249) and Size1 (277x215) fail on Y, and Size2 (298x179) is chosen.
      var pizzaSizes = new Dictionary<(int cx, int cy), string>
      {
         {(120*2+8+1, 120*2+8+1), "Large"},
         {(277, 215),             "Size1"},
         {(298, 179),             "Size2"},
         {(312, 139),             "Size3"},
         {(320, 98),              "Wide"},
         {(156+109+2, 25+22+3),   "HRow"},
         {(148, 148),             "Small"},
      };
      foreach(var kvp in pizzaSizes) 
      {
         var sz = kvp.Key;
         if (pizzaBox.X >= sz.cx && pizzaBox.Y >= sz.cy)
         {
            var newSettings   = Presets[kvp.Value];
            // Copies the args, overwrites slots 1..8, then assigns the whole array back through
            // the Args setter; if no size matches, the args stay unchanged.
            var origArgs      = cell.GripperBC.Args.ToArray();
            for (int i=0; i<8; i++)
               origArgs[i+1]  = newSettings[i];
            cell.GripperBC.Args  = origArgs;
            break;
         }
      }
   }

}
