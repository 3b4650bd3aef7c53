#nullable enable

namespace Flux
{
    /// <summary> Jaw type gripper for handling Bend items. </summary>
    public class BFingerGrip : BGripper, IBJawGrip
    {
        readonly Point3 mGripPt = Point3.Zero;
        readonly float mWidth;
        readonly float mHeight;
        readonly float mLength;
        /// <summary>
        /// A single arg: the moving finger joint value.
        /// </summary>
        readonly double[] _args = new double[1];

        List<Mechanism>? _mechs;
        MassProps? _mp;
        Matrix3? _wristToTip;
        static BFingerGrip[]? _all;

        #region Properties āāāāāāāāāāāāāāāāāāāāāāā IBJawGrip āāāāāāāāāāāāāāāāāāāāā

        /// <summary> A point between the jaws at the center of the finger movement. 
        /// BAT Setup tools brings the bend to have the bend reference point coincide
        /// with this point. </summary>
        public Point3 GripPt => mGripPt;

        /// <summary> Configured total jaw width. BStorageSetup uses this width to determine 
        /// secure clearance vs grip point. </summary>
        public float Width => mWidth;

        /// <summary> Configured grip point to neck height. Grip point is returned by
        /// GetGripXfm for PickupSetup animation. Height does not otherwise affect the PickupSetup animation
        /// and is half of the height difference between the pallet and grip clamp points. </summary>
        public float Height => mHeight;

        /// <summary> Configured part bend clearance. BStorageSetup uses this length to determine 
        /// secure clearance vs grip point. </summary>
        public float Length => mLength;

        // JAW GRIPPERS ONLY (WIP movement etc)
        public bool IsJawAt0 => false;
        public bool IsJawAt180 => false;
        public bool IsNeckFixed => false;
        public override IReadOnlyList<double> DefaultArgs => _args;

        #endregion Properties āāāāāāāāāāāāāāāāāāāāāā End IBJawGrip āāāāāāāāāāāāāāāāāāā

        // Gripper payload given 10 bar pressure
        public override float GetPayload(BendCellSettings settings, BGripConfig cfg) => 10;

        // Check material. 
        public (bool Wall, bool Corner, bool Narrow) CheckMaterial(BendOp op, IGripSource source, bool dumpDwg = false)
        => (false, false, false);

        public override IEnumerable<Collider> GetCollider(IReadOnlyList<double> args, BGripConfig config)
        {
            if (_mechs == null)
            {
                var root = ProtoMech.Clone();
                _mechs = new[] { "Moving", "Fixed" }
                    .Select(a => root.FindChild(a))
                    .ToList();
                _mechs.Add(root);
            }
            // Only the Moving joint is driven; the list order Moving, Fixed, root must match this
            // index.
            if (args.Count >= 1)
            {
                _mechs[0].JValue = args[0];
            }
            return _mechs.Select(a => a.Collider).ToArray();
        }

        public override MassProps GetMassProps(IReadOnlyList<double> args)
        {
            if (_mp == null)
            {
                // Collect the meshes, each with an identity transform.
                var meshes = new List<CMesh>();
                var fx = new List<Matrix3>();
                meshes.AddRange(ProtoMech.Meshes);
                // Every mesh gets an identity transform, so the mass props use the prototype's own
                // coordinates.
                while (fx.Count < meshes.Count)
                    fx.Add(Matrix3.Identity);

                // Center the mass props at the center of mass.
                var mp = new MassProps(meshes, fx, 1.0)
                {
                    Mass = Weight,
                };
                // Stored shifted so the centre of mass is at the origin, e.g. CM (10,0,5) is moved
                // by (-10,0,-5). Cached, so args do not affect it.
                _mp = mp.Shifted(Geo.V3(-mp.CM.X, -mp.CM.Y, -mp.CM.Z));
            }
            return _mp;
        }


        // Tool flange transform given arguments (WIP matrix)
        public override Matrix3 WristToTip(BCComponent comp, IReadOnlyList<double> args) =>
            _wristToTip ??= Matrix3.Rotation(EAxis.YAxis, Math.PI / 2) * Matrix3.Rotation(EAxis.XAxis, Math.PI / 2) *
                Matrix3.Translation(GripPt.X, GripPt.Y, GripPt.Z);

        public static IEnumerable<BFingerGrip> All
        {
            get
            {
                if (_all == null)
                {
                    // Finger grippers occupy item ids 4501 to 4599.
                    _all = BCellItem.AllIds
                        .Where(a => a.Between(4501, 4599))
                        .Select(BCellItem.GetImp)
                        .OfType<BFingerGrip>()
                        .ToArray();

                    if (BA.ExistsRead("bgrip:priority.csv"))
                        _all.ForEach(ApplyPriority);
                }
                return _all;
            }
        }

        public static void Flush()
        {
            _all = null;
        }

        public static BFingerGrip? Get(string name)
        {
            return All.FirstOrDefault(a => a.Name.EqualsIC(name));
        }
    }
}
