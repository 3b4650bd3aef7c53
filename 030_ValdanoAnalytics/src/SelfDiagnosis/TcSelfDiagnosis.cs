using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using log4net;

using Valdano.Analytics.AnalyticsSettings;
using Valdano.Analytics.MessageModel;
using Valdano.Analytics.MessageSenderClient;
using Valdano.Analytics.Properties;

namespace Valdano.Analytics.SelfDiagnosis
{
    /// <summary>
    /// Reports the client's own state. A message goes to the local receiver endpoint like any product
    /// message, so it is queued and forwarded by the cyclic sender. When the local endpoint cannot be
    /// reached (not started yet, or already stopped), the message is made into an analytics message by
    /// the host's factory and posted straight to the cloud endpoint. Sending never throws: a failure is
    /// only logged, since diagnosis must not stop the client.
    /// </summary>
    public static class TcSelfDiagnosis
    {
        private static readonly ILog mLogger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string LocalEndpointMessageRoute = "api/message";
        // The credentials the local receiver endpoint accepts (TcIdentityBasicAuthenticationAttribute).
        private const string LocalEndpointUserName = "<analytics-user>";
        private const string LocalEndpointPassword = "<analytics-password>";

        public static TiAnalyticsMessageFactory AnalyticsMessageFactory { get; set; }
        public static string LocalClientEndpointBaseAddress { get; set; }
        public static string CloudEndpointBaseAddress { get; set; }
        public static string CloudEndpointRoute { get; set; }

        public static async Task SendMessage(TcSelfDiagnosisMessage message)
        {
            try
            {
                if (!string.IsNullOrEmpty(LocalClientEndpointBaseAddress))
                {
                    try
                    {
                        await SendToLocalEndpoint(message).ConfigureAwait(false);
                        return;
                    }
                    catch (HttpRequestException exception)
                    {
                        mLogger.Debug($"Local endpoint not reachable for self diagnosis message {message.MessageType}.", exception);
                    }
                }

                await SendToCloudEndpoint(message).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                mLogger.Warn($"Could not send self diagnosis message {message?.MessageType}.", exception);
            }
        }

        private static async Task SendToLocalEndpoint(TcSelfDiagnosisMessage message)
        {
            using (var client = CreateClient(Encoding.UTF8.GetBytes($"{LocalEndpointUserName}:{LocalEndpointPassword}")))
            {
                var content = new StringContent(message.ToJson(), Encoding.UTF8, "application/json");
                var response = await client.PostAsync(CombineUrl(LocalClientEndpointBaseAddress, LocalEndpointMessageRoute), content).ConfigureAwait(false);
                // The endpoint answered: a refusal (e.g. analytics disabled) is final.
                if (!response.IsSuccessStatusCode)
                {
                    mLogger.Warn($"Local endpoint refused self diagnosis message {message.MessageType}: {(int)response.StatusCode} {response.ReasonPhrase}");
                }
            }
        }

        private static async Task SendToCloudEndpoint(TcSelfDiagnosisMessage message)
        {
            if (AnalyticsMessageFactory == null || string.IsNullOrEmpty(CloudEndpointBaseAddress))
            {
                mLogger.Warn($"Self diagnosis message {message.MessageType} not sent: no endpoint known yet.");
                return;
            }

            // The same rule as the receiver endpoint: while analytics is disabled, only a settings change
            // is reported.
            if (!TcSettings.Settings.Enabled && message.MessageType != TcAnalyticsSettingsChangedSelfDiagnosisMessage.Type)
            {
                return;
            }

            var analyticsMessage = AnalyticsMessageFactory.GetAnalyticsMessage(message);
            using (var client = CreateClient(Encoding.ASCII.GetBytes(TcAnalyticsMessageDefines.AuthenticationPhrase)))
            {
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(TcAnalyticsMessageDefines.PostAcceptHeader));
                var response = await client.PostAsJsonAsync(CombineUrl(CloudEndpointBaseAddress, CloudEndpointRoute),
                                                             new List<TcAnalyticsMessage> { analyticsMessage }).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    mLogger.Warn($"Cloud endpoint refused self diagnosis message {message.MessageType}: {(int)response.StatusCode} {response.ReasonPhrase}");
                }
            }
        }

        private static HttpClient CreateClient(byte[] credentials)
        {
            var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(Settings.Default.MessageSenderTimeout) };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(TcAnalyticsMessageDefines.AuthenticationSchema, Convert.ToBase64String(credentials));
            return client;
        }

        private static string CombineUrl(string baseAddress, string route)
        {
            return baseAddress.TrimEnd('/') + "/" + (route ?? string.Empty).TrimStart('/');
        }
    }
}
