using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PxInventor.Addin;

/// <summary>
/// Add-in state shared by the plugin and its buttons.
/// </summary>
public class SharedData
{
    public static SharedData It { get; } = new SharedData();

    /// <summary>The assembly name; it names the add-in's settings and its temp folder.</summary>
    public string AddinName { get; } = typeof(SharedData).Assembly.GetName().Name;

    /// <summary>
    /// One entry per icon type. No icon images ship with the add-in, so the buttons show text only.
    /// </summary>
    public Dictionary<IconType, PxIcon> PxIconDict { get; } =
        Enum.GetValues(typeof(IconType)).Cast<IconType>().ToDictionary(x => x, x => new PxIcon(x, null, null));

    public InventorData InventorData { get; set; }

    /// <summary>Inventor's main frame; the owner of the add-in's windows.</summary>
    public nint CurrentWindowHandle { get; set; }

    public Dradetor.API.CAD.Addin.AppSettings PxAppSettings { get; set; }

    /// <summary>Where part copies, .ppi files and job files are written before they go to Fennoza.</summary>
    public string TempFolder => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), AddinName)).FullName;

    /// <summary>The part instances confirmed in a save window; SavePartsToFennoza saves these.</summary>
    public List<PartInstance> SelectedInstances { get; set; } = new();
}
