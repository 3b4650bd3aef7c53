using System;
using System.Windows;

namespace Dradetor.Monitor
{
    /// <summary>
    /// The tray monitor's application object and start. What this station does comes from the INI's
    /// [Options] SyncMode (bit 2: Flux config sync station, bit 4: MetaCAM config sync station) and from
    /// whether engines are configured and licensed here.
    /// </summary>
    internal class App : Application
    {
        static int SyncMode => PX.Ini.SetSection("Options").GetN("SyncMode", 0);

        internal static bool CanSyncFlux => (SyncMode & 2) > 0;

        internal static bool CanSyncMCAM => (SyncMode & 4) > 0;

        internal static bool SyncStation => CanSyncFlux || CanSyncMCAM;

        internal static bool CanRunEngine => Lic.Engine;

        [STAThread]
        static void Main()
        {
            BA.AppName = Consts.PXMonitor;
            new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
            Program.InitLibs(null);
            Program.Run(new MainWindow());
        }
    }
}
