namespace Flux
{
    internal partial class SamplableArc3
    {
        /// <summary>Distance from the center to the start point a.</summary>
        public double Radius => (mA - mCenter).Length;

        /// <summary>
        /// Point at fraction lie (0..1) of the arc from a, turning the same way as the stride
        /// samples.
        /// </summary>
        public Point3 GetLiePoint(double lie)
        {
            var v1 = mA - mCenter;
            var axis = v1.Normalized() * (mThru - mCenter).Normalized();
            return mCenter + v1 * Matrix3.Rotation(axis, lie * Span);
        }
    }
}
