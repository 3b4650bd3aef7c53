/*
 * Small proxy classes wrap a BendTech, BCellTech or BendMount; several read and write the
 * selection flag of a named child mechanism on every access. BendAidDef builds one definition per
 * bend aid kind on first use and caches it, and clones a lazily loaded prototype mechanism for
 * each placed bend aid. Back gauge surface definitions compare themselves within tolerances, give
 * a pullback value, and build and cache their collision geometry on first access.
 */
using System;
using System.Linq;
using static Flux.Geo;

namespace Flux
{
    public class BGSelectProxy
    {
        public BGSelectProxy(BendTech tech, int nGauge)
        {
            Tech = tech;
            NBG = nGauge;
        }
        public readonly int NBG;
        /// <summary>
        /// NBG must be a valid index into FingerMechanisms; get and set both go straight to that
        /// finger.
        /// </summary>
        [Used]
        public bool IsSelected { get { return Tech.SimBGMinder.FingerMechanisms[NBG].IsSelected; } set { Tech.SimBGMinder.FingerMechanisms[NBG].IsSelected = value; } }
        public readonly BendTech Tech;
    }
    public class SSTableProxy
    {
        public SSTableProxy(BendTech tech)
        {
            Tech = tech;
        }
        public readonly BendTech Tech;
        /// <summary>
        /// The child is looked up by name on every get and set, with no null handling, so the
        /// mechanism must contain "SSTable".
        /// </summary>
        [Used]
        public bool IsSelected { get { return Tech.SimMechanism.FindChild("SSTable").IsSelected; } set { Tech.SimMechanism.FindChild("SSTable").IsSelected = value; } }
    }
    public class ACBSelectProxy
    {
        public ACBSelectProxy(BendTech tech, ELCBWhich which)
        {
            Tech = tech;
            Which = which;
        }
        public readonly BendTech Tech;
        public readonly ELCBWhich Which;
        /// <summary>
        /// Only the front laser decides the value: if "ACBLaserF" is absent, get returns false and
        /// set does nothing. When it is present, set also writes "ACBLaserR", which must then exist
        /// too.
        /// </summary>
        [Used]
        public bool IsSelected
        {
            get { return Tech.SimMechanism.FindChild("ACBLaserF")?.IsSelected ?? false; }
            set
            {
                var mech = Tech.SimMechanism.FindChild("ACBLaserF");
                if (mech != null)
                {
                    mech.IsSelected = value;
                    Tech.SimMechanism.FindChild("ACBLaserR").IsSelected = value;
                }
            }
        }
    }

    class BendTableProxy
    {
        public BendTableProxy(BendTech tech)
        {
            this.Tech = tech;
        }

        public readonly BendTech Tech;
    }

    class BRobotStrategyProxy
    {
        public BRobotStrategyProxy(BCellTech cell)
        {
            this.Cell = cell;
        }

        public readonly BCellTech Cell;
    }
    class BGripperProxy
    {
        public BGripperProxy(BCellTech cell)
        {
            this.Cell = cell;
        }

        public readonly BCellTech Cell;
    }
    public class SensorDiskProxy
    {
        public SensorDiskProxy(BendMount mount)
        {
            this.Mount = mount;
        }

        public readonly BendMount Mount;
    }

    public class BackGaugeDef
    {
        public BGSurfDef[] Surfaces;
        public Bound3 Stroke;
        public double GapToNext;

        public BackGaugeDef()
        {

        }
    }

    public class BendAidDef
    {
        [Used]
        private BendAidDef()
        {

        }
        /// <summary>
        /// Get uses each value as an array index and the name as a folder name; _Last sizes the
        /// array and must stay last, and NIL at 0 has no file.
        /// </summary>
        public enum EKind
        {
            NIL,
            B23_5085, B23_5170, B23_5320, TB8000_1500, TB8000_3000, TB8000_3000NT, TB8000_1000_B36,
            TB8000_3000N_B36,
            TB8000_2000N_B36,
            TB8000_2000NT,
            B23_5170_Long,
            Table,
            XYPinBleed, XYZRotate, ZYundercut, ZYundercutBleed,
            _Last,
        }

        public readonly EKind Kind;
        public readonly DRange DieHeight = new DRange("50:200");
        public readonly DRange DieV = new DRange("7:60");
        public readonly DRange XExtent = new DRange(-197.5, 197.5);
        public readonly float MaxAngle = 78;
        public readonly float Payload = 100;
        public readonly float Speed = 45;
        public readonly Bound2 Table = new Bound2(-100, -1000, 100, -300);

        public readonly bool CanStopAtReturn;
        public readonly bool AdvancedControl;
        public readonly bool CanChangeForwardSpeed = true;

        private Mechanism _protoMech;
        /// <summary>
        /// The prototype loads once per definition and each call returns a clone. For example,
        /// index 2 yields children "BA2Carriage", "BA2Table", "BA2Plate" and root "BendAid2".
        /// </summary>
        public Mechanism LoadMech(int index, double dz)
        {
            if (_protoMech == null)
            {
                var folder = $"wad:core/bend/bendaids/{Kind}";
                using (var str = BA.OpenRead(folder + "/mechanism.curl"))
                    _protoMech = Mechanism.LoadFrom(str, folder);
            }
            var mech = _protoMech.Clone();
            for (var i = 0; i < 3; i++)
            {
                var part = new[] { "Carriage", "Table", "Plate" }[i];
                var m = mech.FindChild(part);
                // Only the carriage (i == 0) is shifted, and a zero dz skips the shift.
                if (i == 0 && !DoubleExtensions.IsZero(dz))
                    m.ShiftModel(new Vector3(0, 0, dz));
                m.Name = $"BA{index}{part}";
            }
            mech.Name = $"BendAid{index}";
            return mech;
        }

        private static BendAidDef[] _all;
        /// <summary>
        /// On the first call every kind from 1 to _Last - 1 is loaded from its bendaid.curl; NIL
        /// gets a default-constructed definition.
        /// </summary>
        public static BendAidDef Get(EKind kind)
        {
            if (_all == null)
            {
                _all = new BendAidDef[(int)EKind._Last];
                _all[(int)EKind.NIL] = new BendAidDef();
                for (var i = 1; i < _all.Length; i++)
                {
                    var kk = (EKind)i;
                    var file = $"wad:core/bend/bendaids/{kk}/bendaid.curl";
                    _all[i] = (BendAidDef)AuCurl.Load(file);
                }
            }
            return _all[(int)kind];
        }
    }

    public abstract class BGSurfDef
    {
        public bool Support;
        public double DZ;

        [Used]
        public int UIIndex;

        [Used]
        public int NCIndex;
        /// <summary>
        /// DZ matches within 1; subclasses add their own fields and call this last.
        /// </summary>
        public virtual bool Same(BGSurfDef a) { return Support == a.Support && DZ.EQ(a.DZ, 1); }
        public abstract double SwingPullback { get; }
        public abstract Collider Collider { get; }
    }
    public class FlatBGSurfDef : BGSurfDef
    {
        public Point3 Cen;
        public double DX;

        /// <summary>
        /// A surface of a different subclass never matches; Cen and DX use the same tolerance of 1.
        /// </summary>
        public override bool Same(BGSurfDef other)
        {
            var a = other as FlatBGSurfDef;
            if (a == null)
                return false;
            return Cen.EQ(a.Cen, 1) && DX.EQ(a.DX, 1) && base.Same(other);
        }

        public override double SwingPullback { get { return Cen.Y; } }
        private Collider _collider;
        public override Collider Collider
        {
            get
            {
                // Builds a box DX wide centred on Cen in X, 10 deep from Cen.Y and DZ tall. For
                // example, Cen (0,0,0), DX 20, DZ 5 gives X -10..10, Y 0..10, Z 0..5. The box is
                // cached, so later edits to Cen, DX or DZ don't rebuild it.
                if (_collider == null)
                {
                    var p1 = Cen.Move(-DX / 2, 0, 0);
                    var p2 = p1.Move(DX, 0, DZ);
                    var p3 = p1.Move(0, 10, 0);
                    var b1 = new Bound3(new[] { (Point3f)p1, (Point3f)p2, (Point3f)p3 });
                    var g = new CuboidGeometry(b1);
                    _collider = new Collider(g.GetMeshes("", true)[0], null);
                }
                return _collider;
            }
        }
    }
    public class FingerBGSurfDef : BGSurfDef
    {
        public Point3 Cen1;
        public double Rad1;
        public double SAng1;
        public double EAng1;
        public Point2 Cen2;
        public double Rad2;
        public double SAng2;
        public double EAng2;

        public override bool Same(BGSurfDef other)
        {
            var a = other as FingerBGSurfDef;
            if (a == null)
                return false;
            // Centres and radii match within 1, angles within 5; Cen2 is two-dimensional, so only
            // its X and Y are compared.
            return Cen1.EQ(a.Cen1, 1) && Rad1.EQ(a.Rad1, 1) && SAng1.EQ(a.SAng1, 5) && EAng1.EQ(a.EAng1, 5) &&
                        Cen2.EQ(a.Cen2, 1) && Rad2.EQ(a.Rad2, 1) && SAng2.EQ(a.SAng2, 5) && EAng2.EQ(a.EAng2, 5) &&
                        base.Same(other);
        }

        /// <summary>
        /// Takes the larger of the two lowest Y points of the arcs: Cen1.Y 30, Rad1 10 gives 20;
        /// Cen2.Y 25, Rad2 3 gives 22; the result is 22.
        /// </summary>
        public override double SwingPullback { get { return Math.Max(Cen1.Y - Rad1, Cen2.Y - Rad2); } }

        private double _CenToCenDist = 0;

        /// <summary>
        /// Planar distance between the centres. Zero marks "not yet computed", so coincident
        /// centres are recomputed on every read.
        /// </summary>
        public double CenToCenDist
        {
            get
            {
                if (_CenToCenDist == 0)
                    _CenToCenDist = ((Point2)Cen1).DistTo(Cen2);
                return _CenToCenDist;
            }
        }

        private Collider _collider;
        public override Collider Collider
        {
            get
            {
                if (_collider == null)
                {
                    // Each arc runs from the start angle through the mid angle to the end angle
                    // (degrees converted to radians) and is swept from Cen1.Z up by DZ into a
                    // cylinder patch.
                    var Ang = DoubleExtensions.D2R(SAng1);
                    var EA = DoubleExtensions.D2R(EAng1);
                    var rr = Rad1;
                    var yy = Cen1.Z;
                    var ny = yy + DZ;
                    var oc = (Point2)Cen1;
                    var p1 = oc.RadialMove(rr, Ang);
                    var p2 = oc.RadialMove(rr, EA);
                    var p3 = oc.RadialMove(rr, (EA + Ang) / 2);
                    var a1 = new Arc3(P3(p1.X, p1.Y, yy), P3(p3.X, p3.Y, yy), P3(p3.X, p3.Y, yy), P3(p2.X, p2.Y, yy));
                    var a2 = new Arc3(P3(p1.X, p1.Y, ny), P3(p3.X, p3.Y, ny), P3(p3.X, p3.Y, ny), P3(p2.X, p2.Y, ny));
                    var m1 = ((Surface)new Cylinder(a1, a2)).GetFastMesh(0.1);

                    // The second arc reuses the heights yy and ny from Cen1, because Cen2 carries
                    // no Z.
                    Ang = DoubleExtensions.D2R(SAng2);
                    EA = DoubleExtensions.D2R(EAng2);
                    rr = Rad2;
                    oc = Cen2;
                    p1 = oc.RadialMove(rr, Ang);
                    p2 = oc.RadialMove(rr, EA);
                    p3 = oc.RadialMove(rr, (EA + Ang) / 2);
                    a1 = new Arc3(P3(p1.X, p1.Y, yy), P3(p3.X, p3.Y, yy), P3(p3.X, p3.Y, yy), P3(p2.X, p2.Y, yy));
                    a2 = new Arc3(P3(p1.X, p1.Y, ny), P3(p3.X, p3.Y, ny), P3(p3.X, p3.Y, ny), P3(p2.X, p2.Y, ny));
                    var m2 = ((Surface)new Cylinder(a1, a2)).GetFastMesh(0.1);
                    // Both patches go into one collider, which stays cached like the flat
                    // surface's.
                    _collider = new Collider(new[] { m1, m2 });
                }
                return _collider;
            }
        }
    }
}
