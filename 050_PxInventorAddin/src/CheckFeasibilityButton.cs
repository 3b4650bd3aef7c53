/*
 * Defines a ribbon button whose description comes from the shared icon table and whose command
 * shows its feature name in a message box.
 */
using System.Windows;
using Inventor;
using Application = Inventor.Application;

namespace PxInventor.Addin;

public class CheckFeasibilityButton : Button
{
    private readonly string mAddinId;
    private readonly string mFeatureName;

    public CheckFeasibilityButton(Application application, string addinId)
        : base(application)
    {
        mAddinId = addinId;
        mFeatureName = "Check Feasibility";
    }

    protected override ButtonDescriptionContainer GetButtonDescription()
    {
        // This runs when Plugin first reads ButtonDefinition, so the icon entry must be in place
        // by then.
        PxIcon pxIcon = SharedData.It.PxIconDict[IconType.CHECK_FEASIBILITY_BTN];

        // The fields are the same as in the other buttons; only the icon key, the feature name and
        // the class name used as internal name differ.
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
        MessageBox.Show(mFeatureName);
    }

}
