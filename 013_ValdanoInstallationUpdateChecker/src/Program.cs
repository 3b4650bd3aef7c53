namespace Valdano.Installation.UpdateChecker
{
    using System;
    using System.IO;
    using Valdano.Installation.Application;
    using Valdano.Installation.Component;
    using Valdano.Installation.Configuration;
    using Valdano.Installation.Log;
    using Valdano.Installation.UpdateChecker.ViewModels;
    using Valdano.Installation.UpdateChecker.Views;

    /// <summary>
    /// The update checker: looks for updates in the sources, shows them and installs them on
    /// request. The exit code is the update state.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            var logFile = Path.Combine(Path.Combine(TcDataDirectoryPathService.GetInstance().GetDataDirectory(true), "Logs"), "UpdateChecker.log");
            var container = new TcContainer();
            container.BindInstance<TiLogger>(new TcLogger(logFile));
            TcComponentModule.Register(container);
            ServiceControlManager.TcServiceControlManager.Bind(container);

            var checker = container.Create<TcUpdateChecker>();
            var options = checker.GetOptions(args);
            if (options == null)
            {
                return (int)TeUpdateState.Failed;
            }

            checker.CheckUpdateSources(checker.CollectUpdateSources(options));

            var viewModel = new TcMainWindowViewModel(new TcMainWindow(), checker, container.Get<TiLogger>())
            {
                ContinueUpdate = options.ContinueUpdate,
                ResumeUpdate = options.ResumeUpdate,
            };
            viewModel.ShowDialog();
            return (int)checker.UpdateState;
        }
    }
}
