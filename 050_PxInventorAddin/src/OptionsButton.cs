/*
 * Defines the options button. It gathers the display names of the assets in the active material
 * library and the active document's properties, then hands both to the options dialog.
 */
using System.Collections.Generic;
using Inventor;
using Dradetor.API.CAD;
using Dradetor.API.WPF;
using Application = Inventor.Application;

namespace PxInventor.Addin;

public class OptionsButton : Button
{
    private readonly string mAddinId;
    private readonly string mFeatureName;
    
    public OptionsButton(Application application, string addinId)
        : base(application)
    {
        mAddinId = addinId;
        mFeatureName = "Options";
    }

    protected override ButtonDescriptionContainer GetButtonDescription()
    {
        PxIcon pxIcon = SharedData.It.PxIconDict[IconType.OPTIONS_BTN];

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

    /// <summary>
    /// Plugin adds this button only to the part and assembly Misc panels, so an active document is
    /// expected when it runs.
    /// </summary>
    protected override void ButtonDefinition_OnExecute(NameValueMap context)
    {
        var app = SharedData.It.InventorData.AddinApplication;
        var materialLibrary = app.ActiveMaterialLibrary;

        var materialNames = new List<string>();
        // Asset display names are collected in library order, and an empty library gives an empty
        // list.
        foreach (MaterialAsset x in materialLibrary.MaterialAssets)
        {
            materialNames.Add(x.DisplayName);
        }
        
        var props = app.ActiveDocument.GetProps();

        // AppName was set from the shared add-in name during Activate.
        AddinOptionsDlg.Run(Dradetor.API.CAD.Addin.AppName, materialNames, props);
    }

}
