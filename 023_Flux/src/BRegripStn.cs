/*
 * Describes a regrip station whose arms are each driven by a packed argument list of 3n values,
 * where n is YPins.Length: n angles, then n strokes, then n states. GetArm, UpdateArm and
 * SanitizeArgs read and write that layout, while GetArmPos and GetYCenter turn it into plan
 * positions. ApplyArgs pushes the same values onto a mechanism built by ProtoMech, finding parts
 * by the names ProtoMech gives them. Stations load once from a curl file into a static cache, and
 * each station's mechanism is built once and then frozen.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using static Flux.Mechanism;

namespace Flux
{
    public class BRegripStn : BCellItem
    {
        /// <summary>
        /// Curl resource that All reads on first access.
        /// </summary>
        private readonly static string CurlFile = "cellitem:Regrip/regrips.curl";

        /// <summary>
        /// Cache for All, filled on first use and never reset here.
        /// </summary>
        private static BRegripStn[]? _all;

        private ImmutableArray<string> _defaultCupTypes;

        public bool Right;

        /// <summary>
        /// Y offsets of the arm pins, one per arm; its length is the n used to index every argument
        /// list.
        /// </summary>
        public float[]? YPins;

        /// <summary>
        /// Travel range of each arm's translate joint; also the stroke clamp in GetArm and the
        /// geometry offset in ProtoMech.
        /// </summary>
        public DRange ArmStroke;

        public float ZCup;

        public string? CupType;

        public Point3 InstallPt;

        public float Payload;

        public float TPickup;

        public float TReleaseNoVacuum;

        public float TReleaseNoStop;

        public string? FrameGeom;

        public string? ShoulderGeom;

        public string? ArmGeom;

        public Point3 NichePt;

        public float NicheAngle;

        public (int Angle, int Grid, int State) GetArm(IReadOnlyList<double> args, int arm)
        {
            // An out-of-range arm index falls back to arm 0 rather than throwing.
            int n = YPins.Length;
            if (arm >= n) arm = 0;
            if (args.Count != n * 3)
            {
                // A list of the wrong length yields state 2, which GetArmPos treats as a hidden
                // arm.
                Debug.Suspicious(49);
                return (0, 0, 2);
            }
            int angle = args[arm].Round(5).RoundN();
            // Maps stored angles to station angles, mirrored for left-hand stations; a stored 0
            // gives 90 when Right and 270 otherwise.
            if (Right)
                angle = (450 + angle) % 360;
            else
                angle = (630 - angle) % 360;
            // Stroke becomes a 0..10 grid step above 250; a stroke of 300 gives (300 - 250) / 10 =
            // 5, before and after the ArmStroke clamp.
            int grid = ((args[arm + n].Clamp(ArmStroke) - 250) / 10).RoundN()
                .Clamp(0, 10);
            int state = args[arm + n * 2].RoundN().Clamp(0, 2);
            return (angle, grid, state);
        }

        /// <summary>
        /// Inverse of GetArm: the Right formula (angle + 630) % 360 undoes (450 + angle) % 360, so
        /// 90 maps back to 0, and grid 5 becomes stroke 300. comp.Args must already hold 3n values,
        /// and the list is copied and reassigned rather than edited in place.
        /// </summary>
        public void UpdateArm(CellComponent comp, int arm, int angle, int grid, int state)
        {
            int n = YPins.Length;
            if (arm >= n) arm = 0;
            var args = comp.Args.ToList();
            args[arm] = Right ? (angle + 630) % 360 : (630 - angle) % 360;
            args[arm + n] = grid.Clamp(0, 10) * 10 + 250;
            args[arm + 2 * n] = state;
            comp.Args = args.ToArray();
        }

        /// <summary>
        /// Hidden arms (state 2) return Point2.Nil; otherwise the point starts at the pin's Y and
        /// moves grid * 10 + 250 along direction 270 - angle degrees.
        /// </summary>
        public Point2 GetArmPos(IReadOnlyList<double> args, int arm)
        {
            var (angle, grid, state) = GetArm(args, arm);
            if (state == 2)
                return Point2.Nil;
            else
                return Geo.P2(0, InstallPt.Y + YPins[arm])
                    .RadialMove(grid * 10 + 250, (270 - angle).D2R());
        }

        /// <summary>
        /// Upgrades a 2n list (angles, strokes) to the 3n layout; any other length is returned
        /// unchanged. A negative stroke marks a hidden arm (state 2) and is made positive, and
        /// every other arm gets state 1. Array.Resize allocates a new array, so the caller's array
        /// keeps its values.
        /// </summary>
        public double[] SanitizeArgs(double[] args)
        {
            int n = YPins.Length;
            if (args.Length != 2 * n)
                return args;
            Array.Resize(ref args, 3 * n);
            for (int i = 0; i < n; i++)
            {
                int state = 1;
                if (args[i + n] < 0)
                {
                    state = 2;
                    args[i + n] = -args[i + n];
                }
                args[i + n * 2] = state;
            }
            return args;
        }

        /// <summary>
        /// Cup top height: the component's first cup type, or the station's own CupType when that
        /// name is not found, plus install Z and cup offset; comp.CupTypes must hold at least one
        /// entry.
        /// </summary>
        public double GetZTop(BCComponent comp) =>
            (BSuctionCup.Get(comp.CupTypes[0]) ?? BSuctionCup.SafeGet(CupType)).Height + InstallPt.Z + ZCup;

        /// <summary>
        /// Returns the Y of the middle visible arm in pin order, taking the lower middle for even
        /// counts (4 visible gives index 1). With no visible arms, the middle pin's Y plus install
        /// Y is used.
        /// </summary>
        public double GetYCenter(double[] args)
        {
            List<Point2> pos = new();
            for (int i = 0; i < YPins.Length; i ++)
            {
                Point2 p = GetArmPos(args, i);
                if (!p.IsNil)
                    pos.Add(p);
            }
            if (pos.Count == 0) return YPins[YPins.Length / 2] + InstallPt.Y;
            int middle = Math.Max((pos.Count - 1) / 2, 0);
            return pos[middle].Y;
        }

        /// <summary>
        /// Lists shorter than 3n are ignored. Each Shoulder{i} must have its arm as first child and
        /// the arm its cup as first child, matching ProtoMech.
        /// </summary>
        public void ApplyArgs(Mechanism root, double[] args)
        {
            if (args.Length < YPins.Length * 3)
                return;
            for (int i = 0, n = YPins.Length; i < n; i++)
            {
                int state = args[i + n * 2].RoundN();
                double theta = args[i];
                double phi = args[i + n];
                var shoulder = root.FindChild("Shoulder" + (i + 1));
                var arm = shoulder.Children[0];
                var cup = arm.Children[0];
                // State 0 draws the arm diffuse, other states inherit the root's shading, and
                // state 2 also hides it and leaves its joints untouched.
                shoulder.Shading = arm.Shading = cup.Shading =
                    (state == 0 ? EShading.Diffuse : root.Shading);
                shoulder.IsVisible = arm.IsVisible = cup.IsVisible = (state != 2);
                if (state != 2)
                {
                    // Right-hand stations mirror the shoulder rotation about 180 degrees.
                    shoulder.JValue = Right ? 180 - theta : theta;
                    arm.JValue = phi;
                }
            }
        }

        /// <summary>
        /// Every arm starts at angle 0 and minimum stroke; the first arm is hidden (state 2) and
        /// the rest get state 1.
        /// </summary>
        public override IReadOnlyList<double> DefaultArgs
        {
            get
            {
                int n = YPins.Length;
                var min = ArmStroke.Min;
                List<double> args = new();
                for (int i = 0; i < n; i ++)
                    args.Add(0);
                for (int i = 0; i < n; i ++)
                    args.Add(min);
                for (int i = 0; i < n; i ++)
                    args.Add(i > 0 ? 1 : 2);
                return args;
            }
        }

        public static BRegripStn? Get(int id) =>
            All.FirstOrDefault(a => a.Id == id);

        public static BRegripStn? Get(string name) =>
            All.FirstOrDefault(a => a.Name == name);

        /// <summary>
        /// Falls back to the first loaded station when the id is unknown.
        /// </summary>
        public static BRegripStn SafeGet(int id) =>
            Get(id) ?? All[0];

        public override Mechanism ProtoMech
        {
            get
            {
                // Crash meshes use the same model name with a ".c" before ".mesh".
                FileGeometry Make(
                    string nm, bool crash, Vector3 vec)
                {
                    string path = $"cellitem:Regrip/Models/{nm}" +
                        (crash ? ".c" : "") + ".mesh";
                    return new FileGeometry(path, vec);
                }

                if (_protoMech == null)
                {
                    var root = new Mechanism
                    {
                        Name = "REGRIP:" + Name,
                        Color = BCellTech.ClrRegripStn,
                        Geometry = Make(FrameGeom!, false, Vector3.Zero),
                        CrashGeometry = Make(FrameGeom!, true, Vector3.Zero),
                        Sockets = new Dictionary<string, Point3>()
                    };
                    // Each pin i gets socket Pin{i}, a shoulder that rotates about Z and connects
                    // to it, and an arm that slides along X over ArmStroke. The arm carries socket
                    // Cup{i} at the minimum stroke and ZCup height, where a clone of the station
                    // cup's mechanism is attached.
                    for (int i = 1; i <= YPins.Length; i++)
                    {
                        root.Sockets[$"Pin{i}"] = Geo.P3(0, YPins[i - 1], 0);
                        var shoulder = new Mechanism
                        {
                            Name = $"Shoulder{i}",
                            Color = BCellTech.ClrRegripStn,
                            Geometry = Make(ShoulderGeom!, false, Vector3.Zero),
                            CrashGeometry = Make(ShoulderGeom!, true, Vector3.Zero),
                            JMin = -360,
                            JMax = 360,
                            Joint = EJoint.Rotate,
                            JVector = Geo.V3(0, 0, 1),
                            ConnectTo = $"Pin{i}"
                        };
                        root.AddChild(shoulder);
                        var arm = new Mechanism
                        {
                            Name = $"Arm{i}",
                            Color = BCellTech.ClrRegripStn,
                            Geometry = Make(ArmGeom!, false, Geo.V3(ArmStroke.Min, 0, 0)),
                            CrashGeometry = Make(ArmGeom!, true, Geo.V3(ArmStroke.Min, 0, 0)),
                            Sockets = new Dictionary<string, Point3>(),
                            JMin = ArmStroke.Min,
                            JMax = ArmStroke.Max,
                            JAsDrawn = ArmStroke.Min,
                            Joint = EJoint.Translate,
                            JVector = Geo.V3(1, 0, 0),
                            JValue = ArmStroke.Min
                        };
                        arm.Sockets[$"Cup{i}"] = Geo.P3(ArmStroke.Min, 0, ZCup);
                        shoulder.AddChild(arm);
                        var cup = BSuctionCup.SafeGet(CupType).
                            ProtoMech.Clone(arm);
                        cup.Color = BCellTech.ClrRegripStn;
                        cup.ConnectTo = $"Cup{i}";
                        arm.AddChild(cup);
                    }
                    // Built once per station and frozen; ApplyArgs relies on the Shoulder{i} names
                    // set here.
                    _protoMech = root;
                    _protoMech.IsFrozen = true;
                }
                return _protoMech;
            }
        }

        public static BRegripStn[] All => _all ??= (
            AuCurl.Load(BA.OpenRead(CurlFile)) as BRegripStn[])!;

        public class Proxy
        {
            public readonly BCellTech Cell;

            public Proxy(BCellTech cell)
            {
                Cell = cell;
            }
        }
    }
}
