/*
 * Wraps an internal cut-layout group and exposes its part placements as LayInsert objects.
 */
namespace Flux.API
{
  public class CLGroup : IStepCollection
  {
    internal readonly Flux.CLGroup Q2;

    internal CLGroup(Flux.CLGroup clg) : base(clg) => Q2 = clg;

    public IEnumerable<LayInsert> PartInserts => Q2.PartPlacements.Select(a => new LayInsert(a));
  }
}
