namespace Valdano.Installation.SoftwareManagement.Module
{
    using System.Threading;
    using System.Windows;

    using Valdano.Installation.Interfaces;
    using Valdano.Utilities.MVVM;

    /// <summary>
    /// The tc application.
    /// </summary>
    internal class TcApp : Application
    {
        /// <summary>The ui thread.</summary>
        private readonly TiUiThread uiThread;

        /// <summary>
        /// Initializes a new instance of the <see cref="TcApp"/> class.
        /// </summary>
        /// <param name="mainWindowViewModel">
        /// The main window view model.
        /// </param>
        /// <param name="uiThread">
        /// The ui thread.
        /// </param>
        public TcApp(TiViewModel mainWindowViewModel, TiUiThread uiThread)
        {
            // The process ends when the main window closes, even if a progress window is still
            // open.
            this.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Null when the view model's view is not a Window, so no main window is shown and
            // OnMainWindowClose has nothing to close on.
            this.MainWindow = mainWindowViewModel.BaseView as Window;
            this.uiThread = uiThread;
        }

        /// <summary>
        /// The on startup.
        /// </summary>
        /// <param name="e">
        /// The e.
        /// </param>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Captured here rather than in the constructor because the WPF dispatcher context is
            // installed on this thread only once Run has started; other code posts UI work through
            // this value.
            this.uiThread.UiThread = SynchronizationContext.Current;
            this.MainWindow?.Show();
            base.OnStartup(e);
        }
    }
}
