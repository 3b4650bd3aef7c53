/*
 * Answers whether a wrist posture collides with the job. The base class builds the obstacle once
 * from the tech's job collider placed by the part-mount transform, and builds the probe from the
 * swivel proximity meshes. The posture's swivel-link transform, computed with the machine's wrist
 * offset, positions the probe.
 */
using System;
using System.Collections.Generic;

namespace Flux
{
    internal class PostureProximityProbe : ObstacleCollisionBase
    {
        public PostureProximityProbe(TrimTech tech)
        {
            this.Tech = tech;
        }

        public TrimTech Tech { get; }


        public bool IsObstructed(WristPosture posture) => HasCollision(posture.ComputeSwivelLinkXfm(Tech.TrimMachine.OffsetWristXform));

        protected override Collider GetObstacle()
        {
            // The base class caches this result, so it runs again only after RefreshObstacles
            // clears the cache.
            var colllider = Tech.JobCollider.Xformed(Tech.PartMountXfm);
            return colllider.Freeze();
        }

        protected override Collider GetProbeCollider()
        {
            return new Collider(Tech.TrimMachine.SwivelProximityMeshes).Freeze();
        }

        protected override IEnumerable<(Collider collider, Vector3 normal)> GetDirectionProbeColliders()
        {
            throw new NotImplementedException("Not quite relevant [because it's not amenable to fine adjustments]");
        }
    }
}
