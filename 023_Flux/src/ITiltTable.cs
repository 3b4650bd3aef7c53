/*
 * Tilt table geometry: the tilt angle, hinge point and alignment side.
 */
namespace Flux
{
    public interface ITiltTable
    {
        float TiltAngle { get; }

        Point3f TableHinge { get; }

        bool AlignRight { get; }
    }
}
