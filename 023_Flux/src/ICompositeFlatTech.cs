using Aegis.API;
using Flux.API;
using System.Collections.Generic;

namespace Flux
{
  /// <summary>Shared interface for asset-level properties specific to composite and their configurations</summary>
  public interface ICompositeFlatTech
  {
    /// <summary>Total area of the parts</summary>
    double PartArea { get; }
    /// <summary>Area of each part relative to the total part area, indexed by part</summary>
    public Dictionary<Part, double> GetPartAreas()
    { var part2areaDict = new Dictionary<Part, double>();
      var partArea = PartArea;
      foreach (var placement in PartPlacements)
      { if (placement.OriginalTech.Dwg.Owner is Part part)
        { var absoluteArea = part.Dwg.Area / partArea;
          if (part2areaDict.TryGetValue(part, out var otherarea))
            part2areaDict[part] = otherarea + absoluteArea;
          else
            part2areaDict[part] = absoluteArea; } }
      return part2areaDict; }
    /// <summary>Number of parts in the combination</summary>
    int PartCount { get; }
    /// <summary>Placements of the parts in the combination</summary>
    List<FlatArranger.Placement> PartPlacements { get; }
  }
}
