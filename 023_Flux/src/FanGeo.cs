using System.Collections.Generic;

namespace Flux
{
    /// <summary>Stride sampling of straight fan moves.</summary>
    internal static class FanGeo
    {
        /// <summary>
        /// Stances every stride along the line a to b (same offsets as the other stride samplers),
        /// attitude interpolated by the fraction of length.
        /// </summary>
        public static IEnumerable<Stance> GetLineStrideStances(Stance a, Stance b, double stride)
        {
            double length = a.Position.DistTo(b.Position);
            foreach (var offset in TrimUtil.ComputeStrideOffsets(length, stride))
                yield return Stance.Along(a, b, length == 0 ? 0 : offset / length);
        }

        /// <summary>The plane moved by xfm: a point of it and its normal are transformed.</summary>
        public static PlaneDef TransformedAttitudePlane(PlaneDef plane, Matrix3 xfm) =>
            new(plane.Snap(new Point3()) * xfm, plane.Normal * xfm);
    }
}
