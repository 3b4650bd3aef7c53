using System.Collections.Immutable;
using System.Collections.Concurrent;
#nullable enable

namespace Flux
{
    /// <summary> Jaw type gripper for handling Bend items. </summary>
    public class BJawGrip : BGripper, IBJawGrip
    {
        /// <summary>
        /// Legacy gripper names mapped to current catalogue names; Get tries this only after an
        /// exact name match fails.
        /// </summary>
        static readonly Dictionary<string, string> sRemap = new()
        {
            ["LW B40 H30 L55.5"] = "B40 H30 L55.5"
        };

        readonly Point3 mGripPt = Point3.Zero;
        public DRange SledRange; // yaw range
        public float NeckZ;
        readonly float mWidth;
        readonly float mHeight;
        readonly float mLength;
        /// <summary>
        /// Three storage args in order: sled position, neck rotation in degrees, jaw close angle.
        /// GetCollider and WristToTip index them the same way.
        /// </summary>
        readonly double[] _args = new double[3];

        List<Mechanism>? _mechs;
        MassProps[]? _mp;
        static BJawGrip[]? _all;

        /// <summary>
        /// Mass properties of the prototype meshes with the gripper weight, shifted so the centre
        /// of mass is at the origin; computed once, as for the finger gripper.
        /// </summary>
        public override MassProps GetMassProps(IReadOnlyList<double> args)
        {
            if (_mp == null)
            {
                var meshes = new List<CMesh>(ProtoMech.Meshes);
                var fx = new List<Matrix3>();
                while (fx.Count < meshes.Count)
                    fx.Add(Matrix3.Identity);
                var mp = new MassProps(meshes, fx, 1.0) { Mass = Weight };
                _mp = new[] { mp.Shifted(Geo.V3(-mp.CM.X, -mp.CM.Y, -mp.CM.Z)) };
            }
            return _mp[0];
        }

        #region Properties āāāāāāāāāāāāāāāāāāāāāāā IBJawGrip āāāāāāāāāāāāāāāāāāā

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

        /// <summary> Return default args for storage animation </summary>
        public override System.Collections.Generic.IReadOnlyList<double> DefaultArgs => _args;

        /// <summary> Check forced rotation. </summary> 
        public double ForceRotation(double arg)
        {
            // A fixed neck overrides any requested rotation; JawAt0 is checked first, so an item
            // flagged both ways always reports 0.
            if (IsJawAt0)
                return 0;
            if (IsJawAt180)
                return 180;
            return arg;
        }

        /// <summary> Gripper payload given 10 bar pressure. </summary>
        public override float GetPayload(BendCellSettings settings, BGripConfig cfg)
        {
            return 10;
        }

        /// <summary> Check if this is a jaw at 0 gripper. </summary>
        public bool IsJawAt0 => 0 != (Flags & BCellItem.EFlags.JawAt0);

        /// <summary> Check if this is a jaw at 180 gripper. </summary>
        public bool IsJawAt180 => 0 != (Flags & BCellItem.EFlags.JawAt180);

        /// <summary> Some tools have their neck fixed to a particular side. </summary>
        public bool IsNeckFixed => 0 != (Flags & (EFlags.JawAt0 | EFlags.JawAt180));

        #endregion Properties āāāāāāāāāāāāāāāāāāāāāā End IBJawGrip āāāāāāāāāāāāāāāāāāā

        /// <summary> Determines graspability. Wall items are found by 
        /// observing grip features such as: open area central to the part footprint; 
        /// OR open area outbound to a part normal. The important thing is that Wall 
        /// items are grippable whereas non-wall items are not because of a blockage 
        /// in their interior. Presumably the user threw the switch on the part because
        /// of such a blockage. The dumpDwg argument creates a dwg. </summary> 
        public (bool Wall, bool Corner, bool Narrow) CheckMaterial(BendOp op,
            IGripSource source, bool dumpDwg = false)
        {
            var holdXfm = source.GripperHoldXfm;
            var footprint = op.GetFootprint(source.GripperPlane);
            var plines = footprint.ClosedPlines.Select(a => a.Pline).ToList();
            var outers = plines.Where(a => a.IsOuter).ToList();
            var holes = plines.Where(a => !a.IsOuter).ToList();
            // Grip centre plus four corner probes inset 5 from the jaw ends, e.g. Width 60 gives
            // probes 25 along X and 5 along Y from the centre.
            var cen = Point3.Zero * holdXfm;
            var xadj = Vector3.XAxis * holdXfm * (Width / 2 - 5);
            var yadj = Vector3.YAxis * holdXfm * 5;
            var gripArea = new Point3[]
                { cen, cen + xadj + yadj, cen - xadj + yadj, cen - xadj - yadj, cen + xadj - yadj }
                .Select(a => (Point2)a)
                .ToList();

            if (dumpDwg)
            {
                var db = new DwgBuilder();
                db.Add(plines);
                db.Add(new Pline(gripArea).Close(), Color32.Blue);
                db.Edit();
            }

            // Wall: no gripper body in the center of the part. 
            bool gripMid = outers.None(o => o.QContains((Point2)cen));

            // Corner: no gripper body on the corners of the part. 
            bool gripEdge = !gripMid && gripArea.Any(pt => outers.None(o => o.QContains(pt)));

            // Narrow part: no gripper body in the proximal area.
            bool gripNarrow = false;
            // Narrow is only tested when both Wall and Corner are false; extra probes are added at
            // edge midpoints, then corners scaled to 0.66 and 0.33 of the first offsets.
            if (!gripMid && !gripEdge)
            {
                gripArea.AddRange(
                    new Point3[] { cen + xadj, cen + yadj, cen - xadj, cen - yadj }
                    .Select(a => (Point2)a)
                    );
                xadj *= 0.66;
                yadj *= 0.66;
                gripArea.AddRange(
                    new Point3[] { cen + xadj + yadj, cen - xadj + yadj, cen - xadj - yadj, cen + xadj - yadj }
                    .Select(a => (Point2)a)
                );
                xadj *= 0.5;
                yadj *= 0.5;
                gripArea.AddRange(
                    new Point3[] { cen + xadj + yadj, cen - xadj + yadj, cen - xadj - yadj, cen + xadj - yadj }
                    .Select(a => (Point2)a)
                );
                // Narrow is true when any probe falls inside a hole of the footprint.
                gripNarrow = gripArea.Any(pt => holes.Any(h => h.QContains(pt)));
            }

            return (gripMid, gripEdge, gripNarrow);
        }

        /// <summary> AABB.</summary>
        public override IEnumerable<Collider> GetCollider(IReadOnlyList<double> args, BGripConfig config)
        {
            // Mechanisms are cloned once and reused, so colliders returned by an earlier call
            // change when later args move the joints.
            if (_mechs == null)
            {
                var root = ProtoMech.Clone();
                _mechs = new[] { "Slide", "Neck", "Moving", "Fixed" }
                    .Select(a => root.FindChild(a))
                    .ToList();
                _mechs.Add(root);
            }
            // With fewer than three args the joints keep their last values. The first three
            // entries must stay Slide, Neck, Moving in that order to match args.
            if (args.Count >= 3)
            {
                for (int i = 0; i < 3; ++i)
                    _mechs[i].JValue = args[i];
            }
            return _mechs.Select(a => a.Collider).ToArray();
        }

        /// <summary> Arguments for pickup. Called when RegripAtClamp is true. </summary>
        public double[] GetArgsForClamp(BendOp op)
        {
            var prevOp = op.PrevOp;
            var table = op.GetPoseSheet(0);           // s2p on tool indexer up
            // Falls back to the model base plane when the previous op has no gripper plane.
            var plane = prevOp.GripperPlane ?? op.Owner.Model.Baseplane;
            var tipCs = ((prevOp.GripperHoldXfm * plane.ToHandleCS) *
                table[plane].Xfm * table.XfmToMC).ToCS();
            var args = new double[3];

            // Orientation: X+ is down, X- is up 
            bool isDown = tipCs.VecZ.Z < 0;
            if (isDown)
                args[1] = 180;
            args[1] = ForceRotation(args[1]);

            // Sled extent
            var signX = tipCs.VecY.X;
            // A fixed neck reverses the sled sense in the orientation it does not natively face,
            // so the sign is flipped there.
            if (IsJawAt0 && isDown || IsJawAt180 && !isDown)
                signX = -signX;
            // When the tip Y axis has no world X component the sled direction is undecided, so the
            // previous op's sled position is kept.
            if (signX.IsZero(0.01))
                args[0] = prevOp.GripperArgs[0]; // same sled
            else
                args[0] = signX < 0 ? SledRange.Min : SledRange.Max;

            return args;
        }

        /// <summary> Gripper arguments for pickup and corresponding depositions. </summary>
        public double[] GetArgs(BendOp op)
        {
            // Orientation: X+ is down, X- is up 
            if (op.RegripAtClamp)
            {
                // Clamp regrip takes orientation and sled from the previous op; only the jaw close
                // angle is added here.
                var ags = GetArgsForClamp(op);
                ags[2] = op.Owner.Cell.JawCloseAngle;
                return ags;
            }
            var args = new double[3];
            args[2] = op.Owner.Cell.JawCloseAngle;
            var tipCsby0 = GetTipCS(op, 0);
            var tipCsby1 = GetTipCS(op, 1);
            var tipCsby05 = GetTipCS(op, 0.5);
            if (tipCsby0.VecZ.Z < 0)
                args[1] = 180;
            args[1] = ForceRotation(args[1]);

            // Sled direction is only used to get exceptional
            // case out of the bend where the part can not hit the bend unless the
            // sled appears to cross its own path. Use the bounds of the sled range
            // and see if the exception can be remedied.
            args[0] = SledRange.Min;
            var op1 = op;
            var op2 = op;
            // Searches outward from this op, one step forward and one back, until an op gives a
            // definite sled direction; if none does, the sled stays at its minimum.
            for (var i = 0; i < op.Tech.Ops.Count; ++i)
            {
                if ((i == 0 || !op.IsFirstOp) && GetSled(op2, args) || !op.IsLastOp && GetSled(op1, args))
                    break;
                // op1 and op2 step one op further each pass and stop at the last and first ops.
                if (!op1.IsLastOp)
                    op1 = op1.NextOp;
                if (!op2.IsFirstOp)
                    op2 = op2.PrevOp;
                continue;

                bool GetSled(BendOp op1, double[] args1)
                {
                    var tipCs = GetTipCS(op1);
                    var signX = tipCs.VecY.X;

                    if (signX.IsZero(0.01))
                        return false; // also stop searching if not consistently parallel to world Y.
                    args1[0] = signX < 0 ? SledRange.Min : SledRange.Max;
                    return true;
                }
            }

            // Check for flip. Check before and after rotation to rule out alternate sled directions. 
            var tip0 = new Point2(tipCsby0.Org.Y, tipCsby0.Org.Z);
            var tip1 = new Point2(tipCsby1.Org.Y, tipCsby1.Org.Z);
            var tip05 = new Point2(tipCsby05.Org.Y, tipCsby05.Org.Z);
            var cen = Geo.Get3PCircleCenter(tip0, tip05, tip1);
            // The tip path is sampled at lie 0, 0.5 and 1. A midpoint below the circle centre
            // means the part flips during the bend, so rotation is mirrored and the sled negated.
            if (tip05.Y < cen.Y - 0.01)
            {
                args[1] = ForceRotation(180 - args[1]);
                if (!tipCsby0.VecY.X.IsZero(0.01))
                    args[0] = -args[0];
            }

            return args;

            CoordSystem GetTipCS(BendOp p, double lie = 0)
            {
                var sheet = p.GetPoseSheet(lie);
                var plane = p.GripperPlane ?? p.Owner.Model.Baseplane;
                return ((p.GripperHoldXfm * plane.ToHandleCS) *
                    sheet[plane].Xfm * sheet.XfmToMC).ToCS();
            }
        }

        public override Matrix3 WristToTip(BCComponent comp, IReadOnlyList<double> args)
        {
            // Null args fall back to the defaults, which are all zero.
            args ??= DefaultArgs;
            var fx1 = Matrix3.Rotation(EAxis.ZAxis, Math.PI);
            var v1 = ForceRotation(args[1]).D2R();
            var fx2 = Matrix3.Rotation(Geo.P3(args[0], 0, NeckZ), Geo.P3(args[0], 100, NeckZ), v1);
            var fx3 = Matrix3.Translation(args[0], GripPt.Y, GripPt.Z);
            // Order matters: neck rotation about an axis parallel to Y at height NeckZ, then the
            // sled and grip offset, then a half turn about Z.
            return fx1 * fx3 * fx2;
        }

        public static IEnumerable<BJawGrip> All
        {
            get
            {
                if (_all == null)
                {
                    // Jaw grippers occupy item ids 1501 to 1599. The result is cached until Flush.
                    _all = BCellItem.AllIds
                        .Where(a => a.Between(1501, 1599))
                        .Select(BCellItem.GetImp)
                        .OfType<BJawGrip>()
                        .ToArray();

                    if (BA.ExistsRead("bgrip:priority.csv"))
                         _all.ForEach(ApplyPriority);
                    else
                        _all.ForEach(g => g.IsEnabled = (g.Id >= 1512) ^ BA.Testing);
                }
                return _all;
            }
        }

        public static void Flush()
        {
            _all = null;
        }

        public static BJawGrip? Get(string name)
        {
            var it = All.FirstOrDefault(a => a.Name.EqualsIC(name));
            if (it == null && sRemap.TryGetValue(name, out var newname))
                it = All.FirstOrDefault(a => a.Name.EqualsIC(newname));
            if (it == null)
            {
                // Last attempt: match on the cleaned-up form of the name.
                name = CleanupName(name);
                it = All.FirstOrDefault(a => a.Name.EqualsIC(name));
            }
            return it;
        }
    }
}
