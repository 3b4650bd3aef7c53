/*
 * Starts and stops the analytics service. Start logs the version and client id, then points the
 * static self-diagnosis at the factory and both endpoints. It goes on to initialize settings,
 * check the storage file, set up housekeeping, start the receiver endpoint and start the cyclic
 * sender. Last, it hooks unhandled exceptions and sends a heartbeat, waiting for it. Stop disposes
 * the sender, the receiver, the settings endpoint and housekeeping in that order, and null-checks
 * each.
 */
using System;
using System.Reflection;
using log4net;

using Valdano.Analytics.MessageModel;
using Valdano.Analytics.MessageReceiverEndpoint;
using Valdano.Analytics.MessageReceiverEndpoint.Models;
using Valdano.Analytics.MessageReceiverEndpoint.Controllers;
using Valdano.Analytics.MessageSenderClient;
using Valdano.Analytics.MessageHousekeeping;
using Valdano.Analytics.MessageStorage;
using Valdano.Analytics.SelfDiagnosis;
using Valdano.Analytics.AnalyticsSettings;

namespace Valdano.Analytics
{
    public class TcAnalytics
    {
        private static readonly ILog mLogger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        internal IDisposable mReceiverEndpoint;
        internal IDisposable mSettingsEndpoint;
        internal TcCyclicMessageSender mSenderInstance;
        internal TcMessageHousekeeping mHousekeeping;

        public TcAnalytics()
        {
        }

        public void Start(TiAnalyticsMessageFactory messageFactory,
                          string messageReceiverEndpointUrl,
                          string messageSenderEndpointUrl,
                          string messageSenderRoute,
                          string storageFilePath)
        {
            var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            // The first read of ClientId loads, or creates and persists, the id in both file and
            // registry.
            var clientId = TcAnalyticsClientId.ClientId;
            mLogger.Info($"VALDANO Analytics v.{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build} started. Client id {clientId}.");

            // Self-diagnosis is set up first because EnsureDatabaseIntegrity sends a diagnosis
            // message when the storage file is unreadable.
            TcSelfDiagnosis.AnalyticsMessageFactory = messageFactory;
            TcSelfDiagnosis.LocalClientEndpointBaseAddress = messageReceiverEndpointUrl;
            TcSelfDiagnosis.CloudEndpointBaseAddress = messageSenderEndpointUrl;
            TcSelfDiagnosis.CloudEndpointRoute = messageSenderRoute;

            TcSettings.Initialize();

            // The integrity check runs before housekeeping, the endpoint or the sender open the
            // file, so a bad file has already been moved aside.
            TcMessageStorage.EnsureDatabaseIntegrity(storageFilePath);
            mHousekeeping = new TcMessageHousekeeping(storageFilePath);
            mHousekeeping.DropOldMessages();
            mHousekeeping.InitCyclicHousekeeping();

            mReceiverEndpoint = TcMessageReceiverStartup.StartEndpoint(messageFactory, messageReceiverEndpointUrl,
                                                                       storageFilePath);

            mSenderInstance = new TcCyclicMessageSender(messageSenderEndpointUrl, messageSenderRoute, storageFilePath);
            mSenderInstance.InitCyclicSendTimer();
            // Re-raises the sender's stop request to this class's subscribers. With no subscriber,
            // nothing happens.
            mSenderInstance.StopRequestedFromSender += (sender, reason) => StopRequested?.Invoke(sender, reason);

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Wait makes Start return only after the heartbeat send has finished.
            TcSelfDiagnosis.SendMessage(new TcHeartBeatSelfDiagnosisMessage()).Wait();
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Wait keeps the handler from returning before the exception report's send task
            // completes.
            TcSelfDiagnosis.SendMessage(new TcExceptionSelfDiagnosisMessage((Exception) e.ExceptionObject)).Wait();
        }

        /// <summary>
        /// The endpoints, housekeeping and the cyclic sender are disposed here.
        /// </summary>
        public void Stop()
        {
            // Each field is null-checked, so Stop called before Start disposes nothing and only
            // logs.
            mSenderInstance?.Dispose();
            mReceiverEndpoint?.Dispose();
            mSettingsEndpoint?.Dispose();
            mHousekeeping?.Dispose();

            mLogger.Info("VALDANO Analytics stopped");
        }

        public event EventHandler<String> StopRequested;
    }
}
