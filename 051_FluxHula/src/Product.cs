using System;

namespace Flux.Hula;

/// <summary>
///   A Product container object
/// </summary>
/// <seealso cref="Hoops.GetProduct" />
public class Product
{
    /// <summary>
    ///   Array of pointers to the child products of this <see cref="Product" />
    /// </summary>
    public nint[] Children;

    /// <summary>
    ///   A pointer to the Prototype of this <see cref="Product" />
    /// </summary>
    public nint Prototype;

    /// <summary>
    ///   A pointer to the <see cref="Product" />'s external reference.
    /// </summary>
    public nint External;

    /// <summary>
    ///   A pointer to the Part node of the prototype.  Use the HOOPS
    ///   Hoops.GetPart
    ///   function on this pointer to get a Part node container object
    /// </summary>
    public nint Part;

    /// <summary>
    ///   A pointer to the <see cref="Transform">xfm</see> object
    /// </summary>
    public nint Transform;

    /// <summary>
    ///   The Product's name.
    /// </summary>
    public string Name;
}
