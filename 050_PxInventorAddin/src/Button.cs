using Inventor;

namespace PxInventor.Addin;

public abstract partial class Button
{
    private ButtonDefinition buttonDefinition;

    protected abstract ButtonDescriptionContainer GetButtonDescription();
    protected abstract void ButtonDefinition_OnExecute(NameValueMap context);

    /// <summary>
    /// Made on first use, once the derived constructor has set the fields its description reads.
    /// </summary>
    public ButtonDefinition ButtonDefinition => buttonDefinition ??= CreateButtonDefinition();

    protected Button(Application application)
    {
        Initialize(application);
    }
}
