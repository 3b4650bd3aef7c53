/*
 * Defines the part save command. For an active part document it opens a dialog with the part's
 * instances, the raw material names and the material mapped from the part's active material. On
 * OK, if at least one instance is selected, it stores the selection in SharedData, saves the
 * parts, and then saves and closes the document.
 */
using System.Linq;
using System.Windows;
using Inventor;
using Dradetor;
using Dradetor.API;
using Dradetor.API.CAD;
using Application = Inventor.Application;

namespace PxInventor.Addin;

public class SavePartButton : Button
{
    private readonly string mAddinId;
    private readonly string mFeatureName;

    public SavePartButton(Application application, string addinId)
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
        SharedData.It.PxAppSettings = Dradetor.API.CAD.Addin.It.Settings;

        var activeDoc = SharedData.It.InventorData.AddinApplication.ActiveDocument;
        if (activeDoc is PartDocument form)
        {
            var settings = SharedData.It.PxAppSettings;
            // When the active material's display name has no entry in the map, matl keeps its
            // default value and is passed to the dialog as is.
            settings.MaterialMap.TryGetValue(form.ActiveMaterial.DisplayName, out var matl);
            var rawMaterialList = Repo.AllRawMaterials.Select(x => x.Name).ToList();
            var partInstances = activeDoc.GetParts();
            // The same raw material list goes to every instance and to the dialog data.
            partInstances.ForEach(x => x.PxRawMaterials = rawMaterialList);

            var windowsData = new RunDialogDTO
            {
                WindowName = "SaveToFennoza",
                WindowData = new SaveToPartDTO
                {
                    PartName = form.DisplayName ?? "",
                    PxRawMaterials = rawMaterialList,
                    MappedMaterial = matl,
                    PartInstances = partInstances,
                    ShouldSaveAllConfig = settings.MiscSettings.DoSaveAllPartConfigurations,
                    PartType = form.GetPartType(),
                },
                WindowHandle = SharedData.It.CurrentWindowHandle
            };

            var response = SaveToPartWindow.RunDialog(windowsData);
            
            if (response.OkClicked)
            {
                // The selection goes into SharedData before the save call, replacing any earlier
                // selection.
                SharedData.It.SelectedInstances = response.PartInstances.Where(x => x.IsInstanceSelected == true).ToList();
                // With no instance selected, nothing is saved and the document stays open.
                if (SharedData.It.SelectedInstances.Count > 0)
                {
                    activeDoc.SavePartsToFennoza(false);
                    activeDoc.Save();
                    activeDoc.Close();
                }
            }
        }
        else
        {
            // Any other document type, or no document, only shows this message.
            MessageBox.Show("Not a Part Document");
        }
    }

}
