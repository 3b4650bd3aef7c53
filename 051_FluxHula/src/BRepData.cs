using System;

namespace Flux.Hula;
/// <summary>
///     container for the brep data if wanted
/// </summary>
public class BRepData
{
    /// <summary>
    /// Connex array if return_connexes was set to <c>true</c> when calling the GetBRepData function from the Hoops Class
    /// </summary>
    public nint[] Connexes;
}
