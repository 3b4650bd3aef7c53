using System;
using System.Collections.Generic;

namespace Dradetor
{
  /// <summary>
  /// Materials and RawMaterial settings
  /// </summary>
  [Serializable]
  public class Materials
  {
    /// <summary>Last updated version</summary>
    public int Version = 1;

    /// <summary>Known Materials</summary>
    public List<Material> All;

    /// <summary>Revised list of metals for CAM scripts etc.</summary>
    public List<string> CAMMetals;

    /// <summary>
    /// Parameterless constructor for deserialization; All and CAMMetals stay null until loaded or
    /// filled in by Material.
    /// </summary>
    public Materials()
    {
    }
  }
}
