/*
 * Runs the analytics scheduler as a Windows service under the service control manager.
 */
using System.ServiceProcess;

namespace Valdano.Analytics.Service
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase[] servicesToRun;
            servicesToRun = new ServiceBase[]
            {
                new TcAnalyticsScheduler()
            };

            // Blocks until the service has stopped.
            ServiceBase.Run(servicesToRun);
        }
    }
}
