/*
 * Posts a batch of analytics messages as JSON to one route on a fixed base address, trying each
 * known proxy in turn. The public SendAnalysisMessageAsync walks Proxies in order and stops at the
 * first attempt that returns any HTTP response, whatever its status. That proxy is moved to the
 * front for later calls, and the configuration is reported once. If every attempt throws, the
 * collected exceptions are thrown together as an AggregateException.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using log4net;
using Valdano.Analytics.MessageModel;
using Valdano.Analytics.Properties;
using Logger = log4net.LogManager;

namespace Valdano.Analytics.MessageSenderClient
{
    internal class TcMessageHttpClient
    {
        private static readonly ILog mLogger = Logger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public TcMessageHttpClient(string uri, string route)
        {
            BaseAddress = new Uri(uri);
            AnalysisMessageRoute = route;
            // The proxy list is resolved once per instance, with the direct connection first.
            Proxies = TcProxyProvider.GetProxies();
        }

        public Uri BaseAddress { get; }
        public string AnalysisMessageRoute { get; }

        internal List<TcProxy> Proxies { get; set; }

        public async Task<HttpResponseMessage> SendAnalysisMessageAsync(IList<TcAnalyticsMessage> messages)
        {
            var exceptions = new List<Exception>();
            TcProxy usedProxy = null;
            var validProxyConfig = false;
            HttpResponseMessage response = null;
            // Later entries are passed over once one succeeds; with an empty list nothing is tried
            // and the AggregateException holds no inner exceptions.
            foreach (var proxy in Proxies)
            {
                if (!validProxyConfig)
                {
                    try
                    {
                        response = await this.SendAnalysisMessageAsync(messages, proxy.Value);
                        usedProxy = proxy;
                        validProxyConfig = true;
                    }
                    catch (Exception x)
                    {
                        mLogger.Debug(string.Format("Error sending messages using proxy: {0} - {1}", proxy.Source, proxy.Value), x);
                        // Tags each failure with the proxy it used, so the aggregate shows which
                        // source failed.
                        x.Data.Add("Used proxy type", proxy.Source);
                        x.Data.Add("Used proxy value", proxy.Value);
                        exceptions.Add(x);
                    }
                }
            }

            if (validProxyConfig)
            {
                Proxies = TcProxyProvider.SortProxies(Proxies, usedProxy);
                TcProxyProvider.ReportProxyConfiguration(Proxies);
                return response;
            }

            throw new AggregateException(String.Format("Sending {0} messages failed.", messages.Count), exceptions);
        }

        private async Task<HttpResponseMessage> SendAnalysisMessageAsync(IList<TcAnalyticsMessage> messages, string proxyUrl)
        {
            // A new handler and client per attempt keep each proxy choice separate; a null or
            // empty proxyUrl leaves the handler's default proxy settings in place.
            var handler = new HttpClientHandler();

            // check if proxy is specified
            if (!string.IsNullOrEmpty(proxyUrl))
            {
                var proxy = new WebProxy
                {
                    Address = new Uri(proxyUrl)
                };
                handler.Proxy = proxy;
            }

            using (var client = new HttpClient(handler))
            {
                try
                {
                    client.BaseAddress = BaseAddress;
                    client.Timeout = TimeSpan.FromMilliseconds(Settings.Default.MessageSenderTimeout);

                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(TcAnalyticsMessageDefines.PostAcceptHeader));

                    var authenticationPhrase = Convert.ToBase64String(Encoding.ASCII.GetBytes(TcAnalyticsMessageDefines.AuthenticationPhrase));
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(TcAnalyticsMessageDefines.AuthenticationSchema, authenticationPhrase);

                    // Plain string concatenation, so the base address and route must agree on the
                    // slash between them.
                    var requestUri = client.BaseAddress + AnalysisMessageRoute;
                    // Awaited inside the using block so the client is disposed only after the
                    // response has arrived.
                    return await client.PostAsJsonAsync(requestUri, messages).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    mLogger.Debug(string.Format("Error on sending a {0} messages package.", messages.Count), e);
                    throw;
                }
            }
        }
    }
}
