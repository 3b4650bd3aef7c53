/*
 * Defines the button that opens the factory settings dialog. Plugin puts it on the Misc panel of
 * all three tabs, including the tab shown when no document is open.
 */
using Inventor;
using Dradetor.API;
using Application = Inventor.Application;

namespace PxInventor.Addin;

public class FactorySettingsButton : Button
{
    private readonly string mAddinId;
    private readonly string mFeatureName;

    public FactorySettingsButton(Application application, string addinId)
        : base(application)
    {
        // This id ties the definition to this add-in as its client.
        mAddinId = addinId;
        mFeatureName = "Factory Settings";
    }

    protected override ButtonDescriptionContainer GetButtonDescription()
    {
        // The lookup runs when ButtonDefinition is first read, which Plugin does right after
        // construction.
        PxIcon pxIcon = SharedData.It.PxIconDict[IconType.FACTORY_SETTINGS_BTN];

        // The internal name becomes "FactorySettingsButton", and the other texts repeat the
        // feature name.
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
    /// Opens the factory settings dialog from the Dradetor API.
    /// </summary>
    protected override void ButtonDefinition_OnExecute(NameValueMap context)
    {
        Factory.RunSettingsDlg();
    }

}
