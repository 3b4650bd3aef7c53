/*
 * Defines the assembly save command. It opens a dialog listing the active assembly's part
 * instances along with the repository's raw material names. On OK it saves the parts, scales their
 * quantities by the units to produce, and optionally writes and imports a CSV job of the
 * sheet-metal parts. It then saves and closes the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Inventor;
using Dradetor;
using Dradetor.API;
using Dradetor.API.CAD;
using Application = Inventor.Application;
using File = System.IO.File;
using Path = System.IO.Path;

namespace PxInventor.Addin;

public class SaveAssemblyButton : Button
{
    private readonly string mAddinId;
    private string mFeatureName;

    public SaveAssemblyButton(Application application, string addinId)
        : base(application)
    {
        mAddinId = addinId;
        mFeatureName = "Save to Fennoza";
    }

    protected override ButtonDescriptionContainer GetButtonDescription()
    {
        PxIcon pxIcon = SharedData.It.PxIconDict[IconType.SAVE_PARTS_BTN];

        return new IconButtonDescriptorContainer
        {
            ButtonDisplayType = ButtonDisplayEnum.kDisplayTextInLearningMode,
            CommandType = CommandTypesEnum.kEditMaskCmdType,
            Description = mFeatureName,
            InternalName = GetType().Name,
            DisplayName = mFeatureName,
            ClientId = mAddinId,
            Tooltip = mFeatureName,
            StandardIcon = pxIcon.StandardIcon,
            LargeIcon = pxIcon.LargeIcon
        };
    }

    protected override void ButtonDefinition_OnExecute(NameValueMap context)
    {
        // Settings are re-read from the add-in on each run instead of relying on the copy stored
        // during Activate.
        SharedData.It.PxAppSettings = Dradetor.API.CAD.Addin.It.Settings;

        var activeDoc = SharedData.It.InventorData.AddinApplication.ActiveDocument;
        if (activeDoc is AssemblyDocument assmDoc)
        {
            var mmap = SharedData.It.PxAppSettings.MaterialMap;

            // Every part instance gets the same list of raw material names for the dialog to
            // offer.
            var rawMaterialList = Repo.AllRawMaterials.Select(x => x.Name).ToList();
            var assmparts = activeDoc.GetAssemblyParts();
            assmparts.ForEach(x => x.PxRawMaterials = rawMaterialList);

            var windowsData = new RunDialogDTO
            {
                WindowName = "SaveToAssembly",
                WindowData = new SaveToAssemblyDTO
                {
                    AssemblyPartInstances = assmparts
                },
                WindowHandle = SharedData.It.CurrentWindowHandle
            };

            var response = SaveToAssemblyWindow.RunDialog(windowsData);
            
            // When the dialog is cancelled, nothing is saved, changed or closed.
            if (response.OkClicked)
            {
                // The parts are saved first, and then quantities are multiplied by UnitsToProduce,
                // so the job rows use the scaled counts. For example, 4 per assembly times 5 units
                // gives 20.
                activeDoc.SavePartsToFennoza(true);
                // Update assembly job items
                assmparts.ForEach(x => x.Quantity *= response.UnitsToProduce);

                if (response.MakeAssemblyJob == true)
                {
                    SaveAssemblyAsJob(assmparts, SharedData.It.TempFolder, assmDoc.DisplayName);
                }
                
                activeDoc.Save();
                activeDoc.Close();
            }
        }
        else
        {
            MessageBox.Show("Not an Assembly Document");
        }
    }
    
    private void SaveAssemblyAsJob(List<AssemblyPartInstance> assmparts, string tmpDir, string fileName)
    {
        try
        {
            StringBuilder sbFile = new StringBuilder();
            sbFile.AppendLine("Partname, Quantity, DueDate, Priority, RawMaterial, Customer");

            var now = DateTime.Today;
            // The due date is three days after today, written as MM/dd/yyyy, where "/" takes the
            // current culture's date separator.
            var dueDate = now.AddDays(3);          
            // Records short names already seen, so only the first instance with a given file name
            // can add a row.
            var partCounter = new Dictionary<string, bool>();

            foreach (var item in assmparts)
            {
                if (item.InstanceName != null)
                {
                    var shortPartName = Path.GetFileName(item.InstanceName);
                    if (!partCounter.ContainsKey(shortPartName))
                    {
                        // The name is recorded before the sheet-metal test, so a later sheet-metal
                        // instance with the same short name is skipped even when the first was not
                        // sheet metal.
                        partCounter.Add(shortPartName, true);
                        if (item.IsSheetMetal)
                        {
                            sbFile.AppendLine($"\"{item.InstanceName}\", " +
                                              $"{item.Quantity}, {dueDate:MM/dd/yyyy}, " +
                                              "Normal, " +
                                              $"\"{item.MappedPxMaterial}\", " +
                                              $"\"{item.Customer}\"");
                        }
                    }
                }
            }

            // For the display name "Frame.iam", the job file is "Frame.iam.csv" in the temp
            // folder. The import overwrites an existing job.
            var jobFile = Path.Combine(tmpDir, fileName) + ".csv";
            File.WriteAllText(jobFile, sbFile.ToString());
            Repo.ImportJob(jobFile, EImportJob.OVERWRITE);
        }
        catch
        {
        }
    }
}
