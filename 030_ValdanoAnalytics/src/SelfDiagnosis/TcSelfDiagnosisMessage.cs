using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

using Valdano.Analytics.AnalyticsSettings.Model;
using Valdano.Analytics.MessageModel;
using Valdano.Analytics.MessageReceiverEndpoint.Models;
using Valdano.Analytics.MessageSenderClient;

namespace Valdano.Analytics.SelfDiagnosis
{
    /// <summary>
    /// A product message sent by the analytics client about itself. All messages of one process share
    /// one application instance id.
    /// </summary>
    public abstract class TcSelfDiagnosisMessage : TcProductMessage
    {
        public const string SelfDiagnosisApplicationName = "VALDANO Analytics";
        private static readonly string sApplicationInstance = Guid.NewGuid().ToString();

        protected TcSelfDiagnosisMessage(string messageType, JObject messageContent)
        {
            ApplicationName = SelfDiagnosisApplicationName;
            ApplicationVersion = TcAnalyticsMessageFactory.AnalyticsClientVersion;
            ApplicationInstance = sApplicationInstance;
            MessageType = messageType;
            MessageContent = messageContent;
        }
    }

    /// <summary>
    /// Sent once the client has started; names the endpoints it works with.
    /// </summary>
    public class TcHeartBeatSelfDiagnosisMessage : TcSelfDiagnosisMessage
    {
        public TcHeartBeatSelfDiagnosisMessage()
            : base("self_diagnosis_heartbeat", new JObject
            {
                ["local_endpoint"] = TcSelfDiagnosis.LocalClientEndpointBaseAddress,
                ["cloud_endpoint"] = TcSelfDiagnosis.CloudEndpointBaseAddress,
            })
        {
        }
    }

    public class TcExceptionSelfDiagnosisMessage : TcSelfDiagnosisMessage
    {
        public TcExceptionSelfDiagnosisMessage(Exception exception)
            : base("self_diagnosis_exception", new JObject
            {
                ["exception_type"] = exception?.GetType().FullName,
                ["exception_message"] = exception?.Message,
                ["stack_trace"] = exception?.ToString(),
            })
        {
        }
    }

    /// <summary>
    /// Its message type passes the receiver endpoint even while analytics is disabled.
    /// </summary>
    public class TcAnalyticsSettingsChangedSelfDiagnosisMessage : TcSelfDiagnosisMessage
    {
        public const string Type = "analytics_settings_changed";

        public TcAnalyticsSettingsChangedSelfDiagnosisMessage(TcSettingsModel settings)
            : base(Type, JObject.FromObject(settings))
        {
        }
    }

    public class TcMessagesNotDeletedDiagnosisMessage : TcSelfDiagnosisMessage
    {
        public TcMessagesNotDeletedDiagnosisMessage(int messagesToDelete, int messagesDeleted)
            : base("self_diagnosis_messages_not_deleted", new JObject
            {
                ["messages_to_delete"] = messagesToDelete,
                ["messages_deleted"] = messagesDeleted,
            })
        {
        }
    }

    public class TcProxyConfigurationSelfDiagnosisMessage : TcSelfDiagnosisMessage
    {
        public TcProxyConfigurationSelfDiagnosisMessage(List<TcProxy> proxies)
            : base("self_diagnosis_proxy_configuration", new JObject
            {
                ["proxies"] = new JArray(proxies.Select(proxy => new JObject
                {
                    ["source"] = proxy.Source,
                    ["value"] = proxy.Value,
                })),
            })
        {
        }
    }
}
