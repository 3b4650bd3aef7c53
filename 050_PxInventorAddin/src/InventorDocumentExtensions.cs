using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Inventor;
using Dradetor.API;
using Path = System.IO.Path;
using Document = Inventor.Document;

namespace PxInventor.Addin;

/// <summary>
/// What the buttons read from Inventor documents, and the save of parts to Fennoza: a copy of each
/// part written by the translator add-in, beside it a .ppi file with raw material and thickness,
/// then both added to the Fennoza database.
/// </summary>
public static class InventorDocumentExtensions
{
    private const string SheetMetalSubType = "{9C464203-9BAE-11D3-8BAD-0060B0CE6BB4}";
    private const string UserDefinedProperties = "Inventor User Defined Properties";
    /// <summary>The file type of the part copies, written by the translator add-in.</summary>
    private const string CopyExtension = ".igs";

    public static PxPartType GetPartType(this PartDocument part) =>
        part.SubType == SheetMetalSubType ? PxPartType.SheetMetal : PxPartType.Part;

    /// <summary>
    /// The document's custom properties as "Custom:name:value", the form the options dialog maps
    /// Fennoza fields to.
    /// </summary>
    public static List<string> GetProps(this Document doc) =>
        CustomProperties(doc).Select(p => $"Custom:{p.Name}:{p.Value}").ToList();

    /// <summary>
    /// The part document as the one instance to save.
    /// </summary>
    public static List<PartInstance> GetParts(this Document doc) =>
        new() { NewInstance<PartInstance>((PartDocument)doc, 1) };

    /// <summary>
    /// One entry per part file of the assembly, sub-assemblies included, in the order first met;
    /// Quantity counts the part's occurrences. Suppressed occurrences are left out.
    /// </summary>
    public static List<AssemblyPartInstance> GetAssemblyParts(this Document doc)
    {
        var parts = new List<(PartDocument Part, int Count)>();
        CountParts(((AssemblyDocument)doc).ComponentDefinition.Occurrences, parts);
        return parts.Select(x => NewInstance<AssemblyPartInstance>(x.Part, x.Count)).ToList();
    }

    /// <summary>
    /// Saves SharedData.SelectedInstances to Fennoza, each part file once. From an assembly only
    /// sheet-metal parts are saved.
    /// </summary>
    public static void SavePartsToFennoza(this Document doc, bool isAssembly)
    {
        var shr = SharedData.It;
        var app = shr.InventorData.AddinApplication;
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var inst in shr.SelectedInstances)
        {
            if ((isAssembly && !inst.IsSheetMetal) || !done.Add(inst.InstanceName))
                continue;

            var part = inst.Document;
            var copy = Path.Combine(shr.TempFolder, Path.GetFileNameWithoutExtension(part.FullFileName) + CopyExtension);
            var context = app.TransientObjects.CreateTranslationContext();
            context.Type = IOMechanismEnum.kFileBrowseIOMechanism;
            var medium = app.TransientObjects.CreateDataMedium();
            medium.FileName = copy;
            shr.InventorData.TranslatorAddIn.SaveCopyAs(part, context, app.TransientObjects.CreateNameValueMap(), medium);

            new PPI
            {
                FileName = Path.GetFileName(copy),
                MaterialName = part.ActiveMaterial.DisplayName,
                RawMaterialName = inst.MappedPxMaterial,
                Thickness = inst.IsSheetMetal ? ThicknessMm(part) : 0
            }.SavePartPPI(shr.TempFolder);

            Repo.AddParts(new[] { copy });
        }
    }

    /// <summary>Inventor keeps lengths in centimetres; Fennoza takes millimetres.</summary>
    private static float ThicknessMm(PartDocument part) =>
        (float)(Convert.ToDouble(((SheetMetalComponentDefinition)part.ComponentDefinition).Thickness.Value) * 10);

    private static void CountParts(IEnumerable occurrences, List<(PartDocument Part, int Count)> parts)
    {
        foreach (ComponentOccurrence occ in occurrences)
        {
            if (occ.Suppressed)
                continue;
            if (occ.DefinitionDocumentType == DocumentTypeEnum.kAssemblyDocumentObject)
            {
                CountParts(occ.SubOccurrences, parts);
                continue;
            }
            var part = (PartDocument)occ.Definition.Document;
            int i = parts.FindIndex(x => string.Equals(x.Part.FullFileName, part.FullFileName, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
                parts.Add((part, 1));
            else
                parts[i] = (part, parts[i].Count + 1);
        }
    }

    private static T NewInstance<T>(PartDocument part, int quantity) where T : PartInstance, new()
    {
        var settings = SharedData.It.PxAppSettings;
        settings.MaterialMap.TryGetValue(part.ActiveMaterial.DisplayName, out var pxMaterial);
        return new T
        {
            InstanceName = part.FullFileName,
            IsSheetMetal = part.GetPartType() == PxPartType.SheetMetal,
            Quantity = quantity,
            MappedPxMaterial = pxMaterial,
            Customer = GetCustomer(part, settings.CustomFields),
            Document = part
        };
    }

    /// <summary>
    /// The options map the Fennoza field Customer to a custom property as "name:value"; the part's
    /// value of that property, or "" when unmapped or absent.
    /// </summary>
    private static string GetCustomer(Document doc, Dictionary<string, string> fieldMap)
    {
        if (fieldMap == null || !fieldMap.TryGetValue("Customer", out var map))
            return "";
        var name = map.Split(':')[0];
        return Convert.ToString(CustomProperties(doc).FirstOrDefault(p => p.Name == name)?.Value) ?? "";
    }

    private static IEnumerable<Property> CustomProperties(Document doc) =>
        doc.PropertySets[UserDefinedProperties].Cast<Property>();
}
