/*
 * Provides a base that builds an obstacle collider, a probe collider and a set of directional
 * probe colliders from its subclass, each on first use, and then caches them. The base tests a
 * transformed probe against the obstacle. The stance probe uses a funnel mesh of a given tilt as
 * its probe and eight pie slices as direction probes. When a stance collides, the probe sums the
 * directions of the colliding slices and rotates the stance about the negated sum. It then bisects
 * the rotation angle to find the smallest one that clears the obstacle.
 */
using System.Linq;
using System;
using System.Collections.Generic;

namespace Flux
{
    internal abstract class ObstacleCollisionBase
    {
        private Collider _obstruction;

        private Collider _sorCollider;
        private (Collider collider, Vector3 normal)[] _sorPieColliderInfos;

        protected abstract Collider GetObstacle();
        protected abstract Collider GetProbeCollider();
        protected abstract IEnumerable<(Collider collider, Vector3 normal)> GetDirectionProbeColliders();

        /// <summary>
        /// Only the obstacle is rebuilt on the next test; the probe and slice colliders stay cached
        /// for the object's lifetime.
        /// </summary>
        protected void RefreshObstacles() => _obstruction = null;

        protected bool HasCollision(Matrix3 sorXfm)
        {
            return Collider.Crash(Obstruction, new Collider(SorCollider, sorXfm), false);
        }

        protected IEnumerable<(Vector3 direction, bool isObstructed)> ComputeCollisionDirectionInfos(Matrix3 sorXfm)
        {
            foreach (var colliderInfo in SorPieColliderInfos)
            {
                var sorPie = new Collider(colliderInfo.collider, sorXfm);
                var isObstructed = Collider.Crash(Obstruction, sorPie, false);
                // The direction goes through the same matrix as its slice, so both are expressed
                // in one frame.
                yield return (colliderInfo.normal * sorXfm, isObstructed);
            }
        }

        private Collider Obstruction => _obstruction ?? (_obstruction = GetObstacle());
        private Collider SorCollider => _sorCollider ?? (_sorCollider = GetProbeCollider());
        /// <summary>
        /// ToArray runs the subclass iterator once, so the slice meshes are built a single time.
        /// </summary>
        private (Collider collider, Vector3 normal)[] SorPieColliderInfos => _sorPieColliderInfos ?? (_sorPieColliderInfos = GetDirectionProbeColliders().ToArray());
    }

    /// <summary>
    /// Defines a conical definition of allowable stance, within a range of polar tilt angle from vertical
    /// </summary>
    internal class StanceProximityProbe : ObstacleCollisionBase
    {
        public StanceProximityProbe(TrimTech tech, double proximityTilt)
        {
            Tech = tech;
            TiltProximity = proximityTilt;
        }

        public TrimTech Tech { get; }

        public double TiltProximity { get; }

        public bool IsObstructed(Stance s) => HasCollision(s.ComputeStanceXfm());

        /// <summary>
        /// If the stance is already clear, it is returned unchanged and tiltUsed stays NaN. If
        /// rotating by the default tilt D still collides, the result is null. Otherwise a halving
        /// step moves the angle up when blocked and down when clear, recording each clear stance.
        /// After D the next try is D/2, then 3D/4 or D/4, and so on. Each new clear angle is below
        /// the previous one, so the result is the smallest clear tilt tried. The loop stops after
        /// applying a step smaller than 0.1°.
        /// </summary>
        public Stance? ComputeProximitySafeStance(Stance s, out double tiltUsed)
        {
            tiltUsed = double.NaN;

            if (!IsObstructed(s))
                return s;

            var collisionDirection = ResolveCollisionDirection(s);

            var infeasibleStance = s;

            var feasibleTilt = TrimTech.DefaultAttitudeTilt;
            var twistedStance = ComputeTiltedStance(infeasibleStance, feasibleTilt, -collisionDirection);
            if (IsObstructed(twistedStance))
                return null;

            tiltUsed = TrimTech.DefaultAttitudeTilt;
            Stance? retStance = twistedStance;

            var twistAngle = feasibleTilt;
            var lenDelta = feasibleTilt / 2;

            while (true)
            {
                s = ComputeTiltedStance(infeasibleStance, twistAngle, -collisionDirection);
                var isObstructed = IsObstructed(s);

                if (isObstructed)
                {
                    twistAngle += lenDelta;
                }
                else
                {
                    tiltUsed = twistAngle;
                    retStance = s;
                    twistAngle -= lenDelta;
                }

                if (lenDelta < .1.DegToRad())
                    break;

                lenDelta /= 2;
            }

            return retStance;
        }

        private Vector3 ResolveCollisionDirection(Stance s)
        {
            var collisionVectors = ComputeCollisionDirectionInfos(s.ComputeStanceXfm())
              .Where(a => a.isObstructed)
              .Select(a => a.direction)
              .ToList();
            return Quick_SumCollisionVectors(collisionVectors);
        }

        /// <summary>
        /// Only the direction of the sum is kept; two colliding slices of equal-length directions
        /// 90° apart give their bisector.
        /// </summary>
        private static Vector3 Quick_SumCollisionVectors(IEnumerable<Vector3> collisionVectors)
        {
            return collisionVectors.Aggregate(Vector3.Zero, (acc, v) => acc + v).Normalized();
        }

        private static Stance ComputeTiltedStance(Stance s, double tilt, Vector3 tiltAxis)
        {
            var worldTiltAxis = s.Attitude * tiltAxis;
            var tiltXfm = Matrix3.Rotation(worldTiltAxis, tilt);
            return s.Reoriented(tiltXfm);
        }

        protected override Collider GetObstacle()
        {
            var colllider = Tech.JobCollider.Xformed(Tech.PartMountXfm);
            return colllider.Freeze();
        }

        protected override Collider GetProbeCollider()
        {
            // Uses the same 8 and 4 arguments as the pie-slice meshes below, so the funnel and the
            // slices are built from the same parameters.
            var mesh = SorMeshBuilder.CreateFunnelProximityMesh(Tech, TiltProximity, 8, 4);
            return new Collider(mesh).Freeze();
        }

        protected override IEnumerable<(Collider collider, Vector3 normal)> GetDirectionProbeColliders()
        {
            var direction = Vector3.XAxis;
            // Eight slices 45 degrees apart; the direction is rotated after each yield, so the
            // first slice gets the X axis.
            var rotStep = Matrix3.Rotation(EAxis.Z, 2 * Math.PI / 8);
            foreach (var pieMesh in SorMeshBuilder.CreatePiesliceMeshes(Tech, TiltProximity, 8, 4))
            {
                var collider = new Collider(pieMesh);
                var innerDirection = direction;
                direction = (direction * rotStep);
                yield return (collider, innerDirection);
            }
        }
    }
}
