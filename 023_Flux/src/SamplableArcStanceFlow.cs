using System.Collections.Generic;

namespace Flux
{
    /// <summary>
    /// Stance Intent implicitly contains position and attitude.
    /// The spatial interpolation is defined by Arc, while the attitude's interpolation is revolved around Arc's normal
    /// </summary>
    internal class SamplableArcStanceFlow
    {
        private readonly Vector3 mVec;
        private readonly Vector3 mVec2;
        private readonly SamplableArc3 mArc;

        /// <summary>
        /// Position follows the arc through thru while attitude is blended separately, from a to b.
        /// </summary>
        public SamplableArcStanceFlow(Stance a, Stance b, Point3 thru, Point3 center)
        {
            mVec = a.Attitude;
            mVec2 = b.Attitude;
            mArc = new SamplableArc3(a.Position, b.Position, thru, center);
        }

        public double Length => mArc.Length;

        /// <summary>
        /// lie is the fraction 0..1 of the arc; position and attitude use the same fraction.
        /// </summary>
        public Stance GetLieStance(double lie)
        {
            var interpPos = mArc.GetLiePoint(lie);
            var interpOrient = TrimUtil.Slerp(mVec, mVec2, lie);
            return new Stance(interpPos, interpOrient);
        }

        // stride offsets
        public IEnumerable<Stance> GetStrideStances(double stride)
        {
            (var actualStride, int strideCount) = TrimUtil.ComputeActualStride(Length, stride);

            var lie = 0.0;
            // Fraction advanced per sample, so strideCount + 1 stances start at lie 0.
            var deltaLie = actualStride / Length;

            for (int i = 0; i <= strideCount; i++)
            {
                yield return GetLieStance(lie);
                lie += deltaLie;
            }
        }
    }
}
