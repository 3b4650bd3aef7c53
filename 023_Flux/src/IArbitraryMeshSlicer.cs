/*
 * Cuts a mesh with any plane, yielding the section as polylines.
 */
namespace Flux;

internal interface IArbitraryMeshSlicer
{
    IEnumerable<Pline> GetSection(PlaneDef plane);
}
