using Dradetor;
using System.Collections.Generic;
using static Dradetor.UI;

namespace Dradetor.API.CAD;

public class CADPart
{
  public string       FileName               { get; set; }
  public string       MaterialName           { get; set; }
  public string       ActiveConfiguration    { get; set; }
  public double       PartThickness          { get; set; }
  public List<string> PartConfigurations     { get; set; }
  public bool         IsSheetMetalPart       { get; set; }
  public int          Quantity               { get; set; }
  public string       Revision               { get; set; }
  public string       Customer               { get; set; }

  public static bool IsFilenameValid(string name) => PX.IsFilenameValid(name, false);
  public static string SanitizeFilename(string filename) => PX.SanitizeFilename(filename);
}

public class AssyInfo
{
  public int Components;
  public int UniqueParts;
  public int PartsInAssembly;
  /// <summary>
  /// Defaults to 1 so TotalParts equals PartsInAssembly unless set otherwise.
  /// </summary>
  public int AssemblyCount         = 1;
  
  /// <summary>
  /// Counts every part, repeats included; e.g. 5 parts in the assembly with AssemblyCount 3 gives
  /// 15, whatever UniqueParts holds.
  /// </summary>
  public int TotalParts => PartsInAssembly * AssemblyCount;
}
