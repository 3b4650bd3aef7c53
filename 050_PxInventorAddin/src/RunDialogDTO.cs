using System.Collections.Generic;

namespace PxInventor.Addin;

/// <summary>
/// What a save window is opened with: its name, its data (SaveToPartDTO or SaveToAssemblyDTO) and
/// the owner window.
/// </summary>
public class RunDialogDTO
{
    public string WindowName { get; set; }
    public object WindowData { get; set; }
    public nint WindowHandle { get; set; }
}

public class SaveToPartDTO
{
    public string PartName { get; set; }
    public List<string> PxRawMaterials { get; set; }
    /// <summary>The Fennoza material the part's Inventor material maps to; null when unmapped.</summary>
    public string MappedMaterial { get; set; }
    public List<PartInstance> PartInstances { get; set; }
    public bool ShouldSaveAllConfig { get; set; }
    public PxPartType PartType { get; set; }
}

public class SaveToAssemblyDTO
{
    public List<AssemblyPartInstance> AssemblyPartInstances { get; set; }
}

/// <summary>
/// What a save window returns: whether OK closed it, the listed instances as edited, and for an
/// assembly the number of assemblies to produce and whether to make a job of it.
/// </summary>
public class RunDialogResponseDTO
{
    public bool OkClicked { get; set; }
    public List<PartInstance> PartInstances { get; set; }
    public int UnitsToProduce { get; set; } = 1;
    public bool? MakeAssemblyJob { get; set; }
}
