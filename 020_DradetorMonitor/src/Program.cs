using System.Windows;

namespace Dradetor.Monitor
{
    /// <summary>
    /// Starts the Fennoza libraries and the WPF loop for the hosts of this assembly: the tray monitor
    /// (App.Main), the Flux repository plug-in (PXPlugin) and the MetaCAM add-in's host window.
    /// </summary>
    public static class Program
    {
        /// <summary>Binds the base library (its static set-up runs on first use).</summary>
        public static void Init() => BA.Init();

        /// <summary>Initializes the core and UI libraries; the window, when given, becomes the main window.</summary>
        public static void InitLibs(Window win)
        {
            Init();
            PX.Init(false, false, false);
            UI.Init(win);
        }

        /// <summary>
        /// Runs the WPF loop on the calling (STA) thread with the given window as main window; returns
        /// when that window is closed.
        /// </summary>
        public static void Run(Window win)
        {
            InitLibs(win);
            var app = Application.Current ?? new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            UI.App = app;
            app.Run(win);
        }
    }
}
