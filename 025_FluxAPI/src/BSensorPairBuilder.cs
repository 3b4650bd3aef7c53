using System;
using System.Linq;
using Flux;

namespace Flux.API;

//
// Builder classes for creating sensor pair components.
//

public class BSensorPairBuilder
{
  public string? Disk1;
  public string? Disk2;
  public string? Name;
  public short WzgArt;
  public BSensorPair.Range[]? Ranges;
  public BSensorPair.FlangeLen[]? Flanges;

  public BSensorPair Create()
  {
    var p = new Flux.BSensorPair()
    {
      Disk1 = Disk1,
      Disk2 = Disk2,
      Name = Name,
      WzgArt = WzgArt,
      Ranges = Ranges?.Select(a => a.Q).ToArray(),
    };
    // Flanges may be null.
    // Ranges may be null.
    Flanges?.ForEach(a => p.AddFlangeLen(a.Q));
    return BSensorPair.Wrap(p)!;
  }
}
