using Valdano.Utilities.MVVM;

namespace Valdano.Installation.UpdateChecker.ViewInterfaces
{
    /// <summary>The update checker's main window.</summary>
    public interface TiMainWindow : TiView
    {
    }
}
