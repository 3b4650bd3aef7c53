/*
 * Registers the service's installers and, once installation finishes, starts the installed
 * service, so it runs without a manual start or a reboot.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Valdano.Analytics.Service
{
    [RunInstaller(true)]
    public partial class TcAnalyticsInstaller : Installer
    {
        public TcAnalyticsInstaller()
        {
            InitializeComponent();
            AfterInstall += OnAfterInstall;
        }

        private void OnAfterInstall(object sender, InstallEventArgs installEventArgs)
        {
            // Looks up the service by the installer's own service name.
            using (ServiceController controller = new ServiceController(TcServiceInstaller.ServiceName))
            {
                controller.Start();
            }
        }
    }
}
