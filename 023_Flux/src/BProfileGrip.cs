using System.Collections.Immutable;
using System.Collections.Concurrent;
#nullable enable

namespace Flux
{
    /// <summary> Profile gripper item. </summary>
    public class BProfileGrip : BCupGrip
    {
        public DRange YSlide; // Y Range for sled in profile gripper

        Collider[]? _colls;
        MassProps[]? _mp;

        // By default unextended.
        public override IReadOnlyList<double> DefaultArgs =>
            new double[] { YSlide.Min };

        // Tool flange transform given arguments (WIP)
        public override Matrix3 WristToTip(BCComponent comp, IReadOnlyList<double> args)
        {
            if (args == null || args.Count == 0)
                args = DefaultArgs;
            // Assumes the owner's pickup config is a cup grip config; any other type throws.
            var dz = ((BCupGripConfig)comp.Owner.Pickup.GripConfig).DZCup;
            return Matrix3.Translation(0, args[0], ZCup + dz); // +dz moves cups away from wrist
        }

        // AABB ignores Arm Z.
        public override System.Collections.Generic.IEnumerable<Collider> GetCollider(
            IReadOnlyList<double> args, BGripConfig config)
        {
            _colls ??= new Collider[]
            {
                ProtoMech.Collider,
                ProtoMech.FindChild("Slide").GetFullTreeCollider()
            };
            // Only the slide collider moves with args[0], along Y; args must hold at least one
            // value.
            return new[] { _colls[0], _colls[1].Xformed(0, args[0], 0) };
        }

        /// <summary> Decides sled extension and whether we want to account for flipping
        /// by forcing a sled extension. </summary>
        public (double y, bool force) GetSlide(Matrix3 wristXfm)
        {
            var cs = wristXfm.ToCS();
            var yx = cs.VecX.X;
            // Takes the maximum slide when the wrist X axis points along world +X, or when the
            // tool faces down, but not both.
            var flip = (yx > 0.01) ^ (cs.VecZ.Z < -0.01); // z- is down
            // Forcing applies when the wrist X axis is nearly perpendicular to world X, with |X|
            // under 0.1, so the flip test is unreliable.
            var force = Math.Abs(yx) < 0.1;
            return ((flip ? YSlide.Max : YSlide.Min), force);
        }

        /// <summary> Create this mechanism using its mesh and setup files.</summary>
        public override Mechanism ProtoMech
        {
            get
            {
                if (_protoMech == null)
                {
                    using var file = BA.OpenRead(@"wad:cell/profilegrip/mechanism.curl");
                    _protoMech = Mechanism.LoadFrom(file, "wad:cell/profilegrip/");
                    foreach (var mb in _protoMech.EnumTree)
                        mb.Color = BCellTech.ClrGripper;
                    _protoMech.IsFrozen = true;
                }
                return _protoMech;
            }
        }

        static BProfileGrip? sIt;
        public static BProfileGrip It
        {
            get
            {
                if (sIt == null)
                {
                    using var file = BA.OpenRead(@"wad:cell/profilegrip/item.curl");
                    sIt = (BProfileGrip)AuCurl.Load(file);
                    ApplyPriority(sIt);
                    // Testing always enables the profile gripper, whatever the priority file says.
                    if (BA.Testing)
                        sIt.IsEnabled = true;
                }
                return sIt;
            }
        }
    }
}
