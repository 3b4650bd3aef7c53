namespace Reportable
{
    /// <summary>
    /// Report tags of the bend setup values (back gauge datum, sensor) that carry no numeric tag.
    /// </summary>
    public enum KEY
    {
        X,
        Y,
        Z,
        V,
        Retraction,
        SensorXPos,
    }
}

namespace RBD
{
}

namespace Flux.UI
{
}
