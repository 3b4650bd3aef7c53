/*
 * Contract for a view model tied to a progress window: callers push progress values and text into
 * it, and show or hide it.
 */
using Valdano.Installation.SoftwareManagement.Module.Properties;
using Valdano.Installation.SoftwareManagement.Module.Views;
using Valdano.Utilities.MVVM;

namespace Valdano.Installation.SoftwareManagement.Module.ViewModels
{
  public interface TiProgressWindowViewModel : TiViewModel<Views.TiProgressWindow>
  {
  /// <summary>
  /// Set-only, so callers cannot read progress back.
  /// </summary>
  int ProgressCurrent { set; }
  int ProgressMax { set; }
  string ProgressMessage {set;}
  string PackageInfo {set;}
  string WindowTitle {get;set;}

  void Show ();
  void Hide ();
  }

}
