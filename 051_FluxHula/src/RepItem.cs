using System;

namespace Flux.Hula;

/// <summary>
///   A container object for a 3DGM repitembase object.
/// </summary>
/// <seealso cref="Product" />
/// <seealso cref="Hoops.GetRepItem" />
/// <seealso cref="Hoops.GetRepItemSet" />
public class RepItem
{
    /// <summary>
    /// The numeric values track native type codes, so they must not be renumbered. Error = 1 sits
    /// apart from the contiguous range 231 to 241.
    /// </summary>
    public enum ERepItem
    {
        Error = 1,
        Base = 231,
        BRepModel = 232,
        Curve = 233,
        Direction = 234,
        ConstructionPlane = 235,
        PointSet = 236,
        PolyBRepModel = 237,
        PolyWire = 238,
        Set = 239,
        CoordSystem = 240,
        CoordSystemItem = 241,
        // Names of the upper-case API
        BREP = BRepModel, BREP_MODEL = BRepModel, SET = Set, REP_ITEM_SET = Set, TSET = PolyBRepModel,
        CURVE = Curve, TESS = PolyWire, GRID = PointSet,
    }

    /// <summary>
    ///   The type of node represented in this <see cref="RepItem" />
    /// </summary>
    public ERepItem Type;

    /// <summary>
    ///   A pointer to the HOOPS 3DGM repitem. May be used for future HOOPS 3DGM API levels.
    /// </summary>
    public nint This;

    /// <summary>
    ///   A pointer to the repitem's coordinate system
    /// </summary>
    public nint CoordSystem;

    /// <summary>
    ///   A pointer to the geometry's tessbase
    /// </summary>
    public nint TessBase;
}
