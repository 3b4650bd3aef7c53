using System.Collections.Generic;
using Inventor;

namespace PxInventor.Addin;

/// <summary>
/// A part as listed in the save windows: the part file, how many the job needs and the Fennoza raw
/// material chosen for it.
/// </summary>
public class PartInstance
{
    /// <summary>The part's full file name.</summary>
    public string InstanceName { get; set; }
    public bool IsSheetMetal { get; set; }
    public int Quantity { get; set; } = 1;
    /// <summary>The raw material chosen for the part; at first the material map's entry for the Inventor material.</summary>
    public string MappedPxMaterial { get; set; }
    public string Customer { get; set; } = "";
    public List<string> PxRawMaterials { get; set; } = new();
    public bool IsInstanceSelected { get; set; } = true;
    /// <summary>The Inventor part document the instance stands for.</summary>
    public PartDocument Document { get; set; }
}

/// <summary>
/// A part of an assembly; Quantity counts its occurrences, sub-assemblies included.
/// </summary>
public class AssemblyPartInstance : PartInstance
{
}

public enum PxPartType
{
    Part,
    SheetMetal
}
