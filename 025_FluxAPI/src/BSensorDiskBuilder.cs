/*
 * Copies its fields into a new Flux.BSensorDisk and returns it wrapped.
 */
using Flux;

namespace Flux.API;

//
// Builder classes for creating sensor disk components.
//

public class BSensorDiskBuilder
{
  public string? Name;
  public string? OrderNo;
  /// <summary>
  /// Must be set before Create, because Create reads Shape.Q.
  /// </summary>
  public Pline Shape = null!;

  public BSensorDisk Create()
  {
    var p = new Flux.BSensorDisk()
    {
      Name = Name,
      OrderNo = OrderNo,
      Shape = Shape.Q,
    };
    return BSensorDisk.Wrap(p)!;
  }
}
