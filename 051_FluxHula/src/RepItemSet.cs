using System;

namespace Flux.Hula;

/// <summary>
///   A container for <see cref="RepItem">RepItems</see>
/// </summary>
/// <seealso cref="Part.RepItems" />
/// <seealso cref="Hoops.GetRepItemSet" />
public class RepItemSet
{
    /// <summary>
    ///   Array of <see cref="RepItem">repitems</see>
    /// </summary>
    public nint[] RepItems;
}
