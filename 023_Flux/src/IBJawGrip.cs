/*
 * Read-only jaw grip data: neck and jaw orientation, width, grip point, and mechanism.
 */
namespace Flux
{
    public interface IBJawGrip
    {
        bool IsNeckFixed { get; }

        bool IsJawAt0 { get; }

        bool IsJawAt180 { get; }

        float Width { get; }

        Point3 GripPt { get; }

        Mechanism ProtoMech { get; }
    }
}
