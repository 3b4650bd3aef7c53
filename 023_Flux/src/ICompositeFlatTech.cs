using System.Collections.Generic;

namespace Flux
{
  /// <summary>Shared interface for asset-level properties specific to composite and their configurations</summary>
  public interface ICompositeFlatTech
  {
    /// <summary>Total area of the parts</summary>
    double PartArea { get; }
    /// <summary>Number of parts in the combination</summary>
    int PartCount { get; }
    /// <summary>Placements of the parts in the combination</summary>
    List<FlatArranger.Placement> PartPlacements { get; }
  }

  /// <summary>The shared computations over <see cref="ICompositeFlatTech"/>.</summary>
  public static class CompositeFlatTech
  {
      /// <summary>Area of each part relative to the total part area, indexed by part</summary>
      public static Dictionary<Part, double> GetPartAreas(this ICompositeFlatTech tech)
      { var part2areaDict = new Dictionary<Part, double>();
        var partArea = tech.PartArea;
        foreach (var placement in tech.PartPlacements)
        { if (placement.OriginalTech.Dwg.Owner is Part part)
          { var absoluteArea = part.Dwg.Area / partArea;
            if (part2areaDict.TryGetValue(part, out var otherarea))
              part2areaDict[part] = otherarea + absoluteArea;
            else
              part2areaDict[part] = absoluteArea; } }
        return part2areaDict; }
  }
}
