namespace Flux.Hula;

/// <summary>
///   MiscCoordinateSystem container object
/// </summary>
/// <seealso cref="Hoops.GetMiscTransform" />
public class HCoordSystem
{
    /// <summary>
    ///   <see cref="Flux.Hula.Transform">Transform object</see> for this coordinate system
    /// </summary>
    public Transform Xfm;
}
