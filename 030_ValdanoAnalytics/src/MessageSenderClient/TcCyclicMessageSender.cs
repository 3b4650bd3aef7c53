using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;

using log4net;

using Valdano.Analytics.MessageModel;
using Valdano.Analytics.MessageStorage;
using Valdano.Analytics.Properties;
using Valdano.Analytics.SelfDiagnosis;

using Logger = log4net.LogManager;

namespace Valdano.Analytics.MessageSenderClient
{
    /// <summary>
    /// This class provides an cyclic sender which sends analytic messages
    /// saved in a local message storage to a given endpoint.
    /// Pay attention: This sender has no retry mechanism for a failed sending
    /// cycle. It will just try to send the messages again with the next cycle.
    /// </summary>
    internal class TcCyclicMessageSender : IDisposable
    {
        private static readonly ILog mLogger = Logger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly TcMessageHttpClient mMessageHttpClient;
        private readonly TcMessageStorage mStorage;
        /// <summary>
        /// This is System.Timers.Timer, so Elapsed runs on thread-pool threads.
        /// </summary>
        private Timer mCyclicSendTimer;
        private Task mMessageSenderTask;
        private readonly object mSendCycleLock = new object();

        public event EventHandler<string> StopRequestedFromSender;

        /// <summary>
        /// Creates an instance of TcCyclicMessageSender.
        /// </summary>
        /// <param name="uri">Absolute path to analytic message endpoint.</param>
        /// <param name="route">Absolute route on endpoint to post the analytic messages json.</param>
        /// <param name="storageFilePath">Absolute path to local storage file.</param>
        public TcCyclicMessageSender(string uri, string route, string storageFilePath)
        {
            this.mMessageHttpClient = new TcMessageHttpClient(uri, route);
            this.mStorage = new TcMessageStorage(storageFilePath);
            EnsureStrongCrypto();
        }

        /// <summary>
        /// Adds TLS 1.1 and 1.2 to the process-wide protocol set, which affects every
        /// ServicePointManager connection in the process. The |= keeps protocols that are already
        /// enabled.
        /// </summary>
        private static void EnsureStrongCrypto()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch (Exception e)
            {
                mLogger.Error("Could not set the security protocol to support TLS 1.1 and TLS 1.2", e);
            }
        }

        /// <summary>
        /// Releases all used resources of this instance.
        /// </summary>
        public void Dispose()
        {
            this.mCyclicSendTimer?.Stop();
            this.mCyclicSendTimer?.Dispose();
            // Waits at most one second for an in-flight send; a failed send is not rethrown here. A
            // send still running after that continues after disposal.
            this.mMessageSenderTask?.ContinueWith(t => { }).Wait(1000);
        }

        /// <summary>
        /// Initialize a cyclic timer with the specified interval.
        /// </summary>
        public void InitCyclicSendTimer()
        {
            // The old timer is stopped but its Elapsed handler is not removed. Calling this twice
            // leaves the first timer stopped rather than disposed.
            this.mCyclicSendTimer?.Stop();
            this.mCyclicSendTimer = new Timer
            {
                Enabled = true,
                Interval = Settings.Default.AnalysisMessageSendInterval
            };

            this.mCyclicSendTimer.Elapsed += this.CyclicSendTimerElapsed;
            mLogger.Debug($"Cyclic sender timer initialized. Sending messages every {this.mCyclicSendTimer.Interval} milliseconds.");
        }

        /// <summary>
        /// Sends a number of the specified analysis messages at once and
        /// updates the send interval.
        /// </summary>
        public void SendAnalysisMessages()
        {
            // Fetches at most AnalysisMessageSendLimit messages per cycle. Larger backlogs drain
            // over several cycles.
            var messages = this.mStorage.GetMessages(Settings.Default.AnalysisMessageSendLimit);
            if (messages.Any())
            {
                mLogger.Debug($"Trying to send {messages.Count} of {this.mStorage.GetMessageCount()} messages from storage.");
                this.mMessageSenderTask = this.SendAnalysisMessages(messages);
            }
        }

        /// <summary>
        /// Only HttpRequestException is handled here; it switches to the reduced interval and
        /// returns null. An AggregateException from the HTTP client, thrown when every proxy fails,
        /// passes through to the stored task.
        /// </summary>
        internal async Task<HttpResponseMessage> SendAnalysisMessages(List<TcAnalyticsMessage> messages)
        {
            HttpResponseMessage response;

            try
            {
                response = await this.mMessageHttpClient.SendAnalysisMessageAsync(messages);
            }
            catch (HttpRequestException x)
            {
                LogHttpRequestException(x);
                ReduceTimerInterval();
                return null;
            }

            this.HandleServerResponse(response, messages);
            return response;
        }

        private void HandleServerResponse(HttpResponseMessage response, List<TcAnalyticsMessage> messages)
        {
            mLogger.Debug($"Received http response: {response}");

            // Status handling: 2xx deletes and restores the normal interval. 410 asks the host to
            // stop. 400 retries each message alone and then deletes all of them. Any other status
            // keeps the messages and switches to the reduced interval.
            if (response.IsSuccessStatusCode)
            {
                HandleServerResponseSuccess(response, messages);
            }
            else if (response.StatusCode == HttpStatusCode.Gone)
            {
                HandleServerResponseGone(response);
            }
            else if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                HandleServerResponseClientError(response, messages);
            }
            else
            {
                HandleServerResponseError(response);
            }
        }

        private void HandleServerResponseSuccess(HttpResponseMessage response, List<TcAnalyticsMessage> messages)
        {
            if (mLogger.IsDebugEnabled)
            {
                mLogger.Debug($"Successfully sent {messages.Count} messages. Removing them from local storage.{Environment.NewLine}Server response: {response}{Environment.NewLine}Response content:{response.Content.ReadAsStringAsync().Result}");
            }
            else
            {
                mLogger.Info($"Successfully sent {messages.Count} messages. Removing them from local storage.");
            }

            this.RemoveMessagesFromStorage(messages);
            this.RecoverTimerInterval();
        }

        /// <summary>
        /// After a 400 the batch is split to count the failing messages. Every message in the batch
        /// is deleted afterwards whether it succeeded or not, so a bad message cannot block the
        /// queue.
        /// </summary>
        private void HandleServerResponseClientError(HttpResponseMessage response, List<TcAnalyticsMessage> messages)
        {
            if (mLogger.IsDebugEnabled)
            {
                mLogger.Error($"{response.StatusCode} trying to send messages: {response}{Environment.NewLine}Response content: {response.Content.ReadAsStringAsync().Result}{Environment.NewLine}Trying to send them one-on-one.");
            }
            else
            {
                mLogger.Error("Could nt send messages as collection. Trying to send them one-on-one.");
            }

            var numberOfProblematicMessages = 0;
            foreach (var message in messages)
            {
                try
                {
                    // Blocks on the async send. If this throws, response keeps its previous value
                    // and the status check below reads that value.
                    response = this.mMessageHttpClient.SendAnalysisMessageAsync(new List<TcAnalyticsMessage> { message }).Result;
                }
                catch (HttpRequestException x)
                {
                    LogHttpRequestException(x);
                }

                if (!response.IsSuccessStatusCode)
                {
                    numberOfProblematicMessages++;
                    mLogger.Debug($"Could not send message: {message.ToJson()}");
                }
            }

            mLogger.Warn($"Found {numberOfProblematicMessages} problematic messages from a total of {messages.Count} messages. These messages could not be sent and will be deleted.");
            this.RemoveMessagesFromStorage(messages);
        }

        private void HandleServerResponseError(HttpResponseMessage response)
        {
            if (mLogger.IsDebugEnabled)
            {
                mLogger.Error($"{response.StatusCode} trying to send messages: {response}{Environment.NewLine}Response content: {response.Content.ReadAsStringAsync().Result}");
            }
            else
            {
                mLogger.Error($"{response.StatusCode} trying to send messages. Reducing interval and trying again later.");
            }

            ReduceTimerInterval();
        }

        private void HandleServerResponseGone(HttpResponseMessage response)
        {
            mLogger.Fatal($"Collecting server endpoint gone. Requesting service shutdown. {response}");
            this.StopRequestedFromSender?.Invoke(this, "Sender requested stop because ressource is gone.");
        }

        private static void LogHttpRequestException(HttpRequestException exception)
        {
            Exception baseException = exception;
            while (baseException.InnerException != null)
            {
                baseException = baseException.InnerException;
            }

            if (!mLogger.IsDebugEnabled)
            {
                mLogger.Error($"{baseException.GetType()} trying to send messages: {baseException.Message}");
            }
            else
            {
                mLogger.Error($"{exception.GetType()} trying to send messages", exception);
            }
        }

        /// <summary>
        /// Set the send interval to the reduced send interval.
        /// Happens when we hit an error.
        /// </summary>
        private void ReduceTimerInterval()
        {
            this.SetTimerInterval(Settings.Default.AnalysisMessageReducedSendInterval);
        }

        /// <summary>
        /// Set the send interval to the default send interval.
        /// Happens after successfully sending messages to endpoint.
        /// </summary>
        private void RecoverTimerInterval()
        {
            this.SetTimerInterval(Settings.Default.AnalysisMessageSendInterval);
        }

        /// <summary>
        /// The interval is a double, so a 0.1 tolerance decides equality. Setting an unchanged
        /// value is skipped, which avoids restarting the timer and logging needlessly.
        /// </summary>
        private void SetTimerInterval(int interval)
        {
            if (this.mCyclicSendTimer != null && Math.Abs(this.mCyclicSendTimer.Interval - interval) > 0.1)
            {
                this.mCyclicSendTimer.Interval = interval;
                mLogger.Debug($"Setting timer interval to {this.mCyclicSendTimer.Interval}ms");
            }
        }

        private void CyclicSendTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Overlap guard: a cycle is skipped while the previous task has not completed. An async
            // task waiting on I/O reports WaitingForActivation, so completion is checked instead.
            lock (this.mSendCycleLock)
            {
                if (this.mMessageSenderTask != null && !this.mMessageSenderTask.IsCompleted)
                {
                    mLogger.Warn("Aborted sending cycle because sender is still busy from previous sending cycle.");
                    return;
                }

                this.SendAnalysisMessages();
            }
        }

        /// <summary>
        /// A count mismatch means some messages were already gone or failed to delete. The mismatch
        /// is reported once through self diagnosis and blocks until that send completes.
        /// </summary>
        private void RemoveMessagesFromStorage(List<TcAnalyticsMessage> messages)
        {
            var numberOfDeletedMessages = this.mStorage.RemoveMessages(messages);

            if (numberOfDeletedMessages != messages.Count)
            {
                mLogger.Warn($"Tried to delete {messages.Count} messages but deleted {numberOfDeletedMessages} messages!");
                TcSelfDiagnosis.SendMessage(new TcMessagesNotDeletedDiagnosisMessage(messages.Count, numberOfDeletedMessages)).Wait();
            }
        }
    }
}
