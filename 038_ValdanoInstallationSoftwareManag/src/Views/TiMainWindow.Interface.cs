/*
 * Main window view contract: the shared view interface plus the WPF Loaded event.
 */
using System.Windows;
using Valdano.Installation.SoftwareManagement.Module.ViewModels;
using Valdano.Utilities.MVVM;

namespace Valdano.Installation.SoftwareManagement.Module.Views
{
  public interface TiMainWindow : TiView
  {
  event RoutedEventHandler Loaded;
  }
}
