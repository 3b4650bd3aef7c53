/*
 * Hosts the desktop analytics engine inside a Windows service. OnStart starts the engine and
 * OnStop stops it. The engine can also end the service itself through its StopRequested event.
 * Start failures are written to the Application event log and then stop the service.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using Valdano.Analytics.Desktop;

namespace Valdano.Analytics.Service
{
    public partial class TcAnalyticsScheduler : ServiceBase
    {
        private readonly TcAnalyticsDesktop mAnalytics;

        public TcAnalyticsScheduler()
        {
            InitializeComponent();
            mAnalytics = new TcAnalyticsDesktop();
            // Calling Stop here makes ServiceBase run OnStop, which then stops the engine.
            mAnalytics.StopRequested += AnalyticsOnStopRequested;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // The service argument --useSelnonoMock sends to the mocked collector instead of the real one.
                mAnalytics.Start(Array.IndexOf(args, "--useSelnonoMock") >= 0);
            }
            catch (Exception e)
            {
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "Application";
                    eventLog.WriteEntry($"Exception when starting service: {e.Message}, inner exception: {e.InnerException}, inner exception message: {e.InnerException?.Message}", EventLogEntryType.Error);
                }

                // The exception has been swallowed, so without this call the service would keep
                // running with no analytics.
                Stop();
            }
        }

        protected override void OnStop()
        {
            mAnalytics.Stop();
        }

        private void AnalyticsOnStopRequested(object sender, string eventArgs)
        {
            Stop();
        }
    }
}
