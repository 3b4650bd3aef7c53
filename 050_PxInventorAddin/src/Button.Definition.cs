using System.Drawing;
using Inventor;
using Application = Inventor.Application;

namespace PxInventor.Addin;

public abstract partial class Button
{
    private Application mApplication;

    private void Initialize(Application application)
    {
        mApplication = application;
    }

    /// <summary>
    /// Adds the button's command to Inventor from its description and routes a click to
    /// ButtonDefinition_OnExecute.
    /// </summary>
    private ButtonDefinition CreateButtonDefinition()
    {
        var desc = GetButtonDescription();
        var icons = desc as IconButtonDescriptorContainer;
        var definition = mApplication.CommandManager.ControlDefinitions.AddButtonDefinition(
            desc.DisplayName, desc.InternalName, desc.CommandType, desc.ClientId, desc.Description, desc.Tooltip,
            PictureDisp.From(icons?.StandardIcon), PictureDisp.From(icons?.LargeIcon), desc.ButtonDisplayType);
        definition.OnExecute += ButtonDefinition_OnExecute;
        return definition;
    }

    /// <summary>
    /// Inventor takes button icons as OLE pictures (IPictureDisp).
    /// </summary>
    private sealed class PictureDisp : System.Windows.Forms.AxHost
    {
        private PictureDisp() : base("") { }

        public static object From(Image image) => image == null ? null : GetIPictureDispFromPicture(image);
    }
}
