namespace Flux;

/// <summary> Methods unique to meshes that are axis-aligned. </summary>
internal interface IAlignedMeshSlicer
{
    /// <summary>
    /// Cuts at a coordinate along X or Y; the list, if non-null, collects intersection points for
    /// debugging.
    /// </summary>
    IEnumerable<Pline> GetSection(float at, bool alongX, List<Point2f>? dbgIntersectionSegPts);
}
