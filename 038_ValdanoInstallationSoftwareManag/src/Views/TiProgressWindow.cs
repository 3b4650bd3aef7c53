/*
 * Progress window view contract: the shared view interface plus showing and hiding.
 */
using System.Windows;
using Valdano.Installation.SoftwareManagement.Module.ViewModels;
using Valdano.Utilities.MVVM;

namespace Valdano.Installation.SoftwareManagement.Module.Views
{
  public interface TiProgressWindow: TiView
  {
  void Show();
  void Hide();
  }
}
