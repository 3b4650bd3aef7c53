/*
 * Hosts the server as a Windows service and describes how the service is installed. FennozaService
 * passes OnStart and OnStop to Program.StartService and StopService, the same calls the console
 * run uses. ProjectInstaller is marked RunInstaller(true) so install tools find it, and it sets
 * the service to run as LocalSystem and start automatically.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace PServer
{
    public class FennozaService : ServiceBase
    {
        private IContainer components;

        public FennozaService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // The license check inside StartService can end the process during OnStart.
            Dradetor.Server.Program.StartService();
        }

        protected override void OnStop()
        {
            Dradetor.Server.Program.StopService();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            // FennozaService
            this.ServiceName = "FennozaServer";
        }
    }

    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller FennozaServiceProcessInstaller;
        private ServiceInstaller FennozaServiceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            FennozaServiceProcessInstaller = new ServiceProcessInstaller() {
                Account = ServiceAccount.LocalSystem,
                Password = null,
                Username = null,
            };

            FennozaServiceInstaller = new ServiceInstaller()
            {
                Description= "Fennoza Automation Server",
                DisplayName = "Fennoza Server",
                ServiceName = "FennozaServer",
                StartType = ServiceStartMode.Automatic,
            }; 

            this.Installers.AddRange(new Installer[] {
            this.FennozaServiceProcessInstaller,
            this.FennozaServiceInstaller});
        }

    }
}
