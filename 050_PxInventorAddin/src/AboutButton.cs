/*
 * Defines the ribbon button that opens the add-in's about window, using the shared icon table and
 * the client id that Plugin passes in.
 */
using Inventor;
using Dradetor.API.WPF;
using Application = Inventor.Application;

namespace PxInventor.Addin;

public class AboutButton : Button
{
    private readonly string mAddinId;
    private readonly string mFeatureName;
    
    public AboutButton(Application application, string addinId)
        : base(application)
    {
        mAddinId = addinId;
        mFeatureName = "About Fennoza";
    }

    protected override ButtonDescriptionContainer GetButtonDescription()
    {
        PxIcon pxIcon = SharedData.It.PxIconDict[IconType.ABOUT_BTN];

        // The internal name is the class name, "AboutButton", so each button class gets its own.
        // Display name, description and tooltip all reuse the feature name.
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
        // Opens the about window from the WPF library; the command context is not used.
        AddinAboutWin.Run();
    }

}
