using CommandLine;

namespace Valdano.Installation.SoftwareManagement.Module
{
    using System;
    using System.Collections.Generic;

    using Valdano.Installation.Interfaces;
    using Valdano.Installation.Interfaces.Controllers;
    using Valdano.Installation.Log;
    using Valdano.Installation.SoftwareManagement.Module.ViewModels;

    /// <summary>
    /// The tc software management module.
    /// </summary>
    internal class TcSoftwareManagementModule : TiDefaultAppModule, TiAppModule
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private readonly TiLogger logger;

        /// <summary>
        /// The main window.
        /// </summary>
        private readonly TiMainWindowViewModel mainWindow;

        /// <summary>The ui thread.</summary>
        private readonly TiUiThread uiThread;

        /// <summary>
        /// Initializes a new instance of the <see cref="TcSoftwareManagementModule"/> class.
        /// </summary>
        /// <param name="logger">
        /// The logger.
        /// </param>
        /// <param name="uiThread">
        /// The ui thread.
        /// </param>
        /// <param name="mainWindow">
        /// The main window.
        /// </param>
        public TcSoftwareManagementModule(TiLogger logger, TiUiThread uiThread, TiMainWindowViewModel mainWindow)
        {
            this.logger = logger;
            this.uiThread = uiThread;
            this.mainWindow = mainWindow;
        }

        /// <summary>
        /// The run.
        /// </summary>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        public int Run()
        {
            // Blocks until the application shuts down and returns its exit code; the application
            // is created per call, and WPF allows only one per AppDomain.
            return new TcApp(this.mainWindow, this.uiThread).Run();
        }

        /// <summary>
        /// The get verbs.
        /// </summary>
        /// <returns>
        /// The <see cref="IEnumerable{T}"/>.
        /// </returns>
        public IEnumerable<Type> GetVerbs()
        {
            // The CommandLineParser verb types this module handles; "manage" maps to
            // TcSoftwareManagementOptions.
            return new[] { typeof(TcSoftwareManagementOptions) };
        }

        /// <summary>
        /// The run.
        /// </summary>
        /// <param name="options">
        /// The options.
        /// </param>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        public int Run(object options)
        {
            // The options carry no settings of their own, so they are ignored and every verb leads
            // to the same window.
            return this.Run();
        }
    }
}
