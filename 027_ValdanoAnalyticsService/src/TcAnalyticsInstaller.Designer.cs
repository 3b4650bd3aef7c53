namespace Valdano.Analytics.Service
{
    public partial class TcAnalyticsInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        private System.ServiceProcess.ServiceProcessInstaller TcServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller TcServiceInstaller;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer
        /// </summary>
        private void InitializeComponent()
        {
            TcServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            TcServiceInstaller = new System.ServiceProcess.ServiceInstaller();

            // serviceProcessInstaller
            //
            TcServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalService;
            TcServiceProcessInstaller.Password = null;
            TcServiceProcessInstaller.Username = null;

            // serviceInstaller
            //
            TcServiceInstaller.DisplayName = "ValdanoAnalytics";
            TcServiceInstaller.ServiceName = "ValdanoAnalytics";
            TcServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            // ProjectInstaller
            //
            Installers.AddRange(new System.Configuration.Install.Installer[]
            {
                TcServiceProcessInstaller,
                TcServiceInstaller
            });
        }

        #endregion
    }
}
