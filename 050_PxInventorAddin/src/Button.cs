using Inventor;

namespace PxInventor.Addin;

public abstract partial class Button
{
    private ButtonDefinition buttonDefinition;

    protected abstract ButtonDescriptionContainer GetButtonDescription();
    protected abstract void ButtonDefinition_OnExecute(NameValueMap context);

    public ButtonDefinition ButtonDefinition => buttonDefinition;

    /// <summary>
    /// Initialize runs before any derived constructor body, so derived fields are still unset while
    /// it runs.
    /// </summary>
    protected Button(Application application)
    {
        Initialize(application);
    }
}
