namespace Valdano.Installation.SoftwareManagement.Module
{
    using Valdano.Installation.Application;
    using Valdano.Installation.Interfaces;
    using Valdano.Installation.Interfaces.Controllers;
    using Valdano.Installation.SoftwareManagement.Module.ViewModels;
    using Valdano.Installation.SoftwareManagement.Module.Views;

    /// <summary>
    /// Binds the module, its windows and view models in the host's container (after the
    /// installer's services, see TcComponentModule), with the stand-in service control manager.
    /// The host runs the module for the verb "manage" through TiAppModule.
    /// </summary>
    public static class TcSoftwareManagementBindings
    {
        public static TcContainer Register(TcContainer container)
        {
            if (!container.IsBound(typeof(TiUiThread)))
            {
                container.Bind<TiUiThread, TcUiThread>(true);
            }

            ServiceControlManager.TcServiceControlManager.Bind(container);
            return container
                .BindFactory(TcSoftwareManagementSettings.Create)
                .Bind<TiMainWindow, TcMainWindow>(true)
                .Bind<TiProgressWindow, TcProgressWindow>(true)
                .Bind<TiProgressWindowViewModel, TcProgressWindowViewModel>(true)
                .Bind<TiMainWindowViewModel, TcMainWindowViewModel>(true)
                .Bind<TiAppModule, TcSoftwareManagementModule>(true)
                .Bind<TiDefaultAppModule, TcSoftwareManagementModule>(true);
        }
    }
}
