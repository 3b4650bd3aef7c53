/*
 * Header values for TcMessageHttpClient: the phrase is ASCII-encoded and Base64-encoded into a
 * Basic Authorization header, and Accept comes from application settings.
 */
using Valdano.Analytics.Properties;

namespace Valdano.Analytics.MessageSenderClient
{
    internal class TcAnalyticsMessageDefines
    {
        internal static string AuthenticationPhrase { get; set; } = "analyticsclient:YOUR_PASSWORD";
        internal static string AuthenticationSchema { get; set; } = "Basic";
        internal static string PostAcceptHeader { get; set; } = Settings.Default.AnalysisMessageEndpointMessageAcceptHeader;
    }
}
