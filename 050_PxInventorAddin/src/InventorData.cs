using Inventor;
using Application = Inventor.Application;

namespace PxInventor.Addin;

/// <summary>
/// The Inventor objects the buttons work with: the application the add-in was loaded into and the
/// translator add-in that writes the part copies sent to Fennoza.
/// </summary>
public class InventorData
{
    public InventorData(Application application, TranslatorAddIn translatorAddIn)
    {
        AddinApplication = application;
        TranslatorAddIn = translatorAddIn;
    }

    public Application AddinApplication { get; }
    public TranslatorAddIn TranslatorAddIn { get; }
}
