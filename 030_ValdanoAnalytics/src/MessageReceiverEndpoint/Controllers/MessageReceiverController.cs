/*
 * Accepts product messages posted to api/message by Basic-authenticated callers, checks them and
 * stores them. ReceiveProductMessage runs its checks in a fixed order: analytics enabled, body
 * present, required fields, then content shape. Each failed check returns an error response that
 * is also logged. A message that passes is turned into an analytics message by the injected
 * factory and added to the injected storage. The only shared state read is the global TcSettings
 * enabled flag, and a settings-changed message gets through even while analytics is disabled.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Autofac.Integration.WebApi;
using System.Reflection;
using log4net;

using Valdano.Analytics.MessageModel;
using Valdano.Analytics.MessageStorage;
using Valdano.Analytics.MessageReceiverEndpoint.Models;
using Valdano.Analytics.MessageReceiverEndpoint.Authentication;
using Valdano.Analytics.AnalyticsSettings;

namespace Valdano.Analytics.MessageReceiverEndpoint.Controllers
{
    /// <summary>
    /// The authentication attribute sets the request principal from Basic credentials, and
    /// Authorize then rejects any request left without an authenticated principal.
    /// </summary>
    [TcIdentityBasicAuthentication]
    [Authorize]
    public class MessageReceiverController : ApiController
    {
        private static readonly ILog mLogger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly TiMessageStorage mMessageStorage;
        private TiAnalyticsMessageFactory mMessageFactory;

        /// <summary>
        /// Both dependencies come from the Autofac container built in TcMessageReceiverStartup.
        /// </summary>
        public MessageReceiverController(TiMessageStorage messageStorage, TiAnalyticsMessageFactory messageFactory)
        {
            mMessageStorage = messageStorage;
            mMessageFactory = messageFactory;
        }

        [Route("api/message")]
        [HttpPost]
        public HttpResponseMessage ReceiveProductMessage([FromBody] TcProductMessage message)
        {
            // The enabled check runs before the null check. IsMessageAllowed uses ?. on the
            // message, so a missing body while analytics is disabled gets 403, not 400.
            if(!IsMessageAllowed(message))
            {
                return CreateErrorResponseAndLog(HttpStatusCode.Forbidden, "Analytics is currently disabled. Can be enabled via POST /api/settings.");
            }

            if(message == null)
            {
                return CreateErrorResponseAndLog(HttpStatusCode.BadRequest, "Message in poor format or no message sent.");
            }
            // The check passes only when all four fields are non-null. Empty strings are accepted.
            if(!CheckMessageRequiredFields(message))
            {
                return CreateErrorResponseAndLog(HttpStatusCode.BadRequest, $"Message is missing required paramters. Incoming message: {message} {Environment.NewLine}Required parameters: 'application_name', 'application_instance', 'application_version', 'message_type'");
            }
            if(!CheckMessageContent(message))
            {
                return CreateErrorResponseAndLog(HttpStatusCode.BadRequest, $"Message content is not well-formed. It must be a Json Object or null. {Environment.NewLine}Incoming message: {message}");
            }

            mLogger.Debug($"Product Message received: {Environment.NewLine}{message}");

            // The factory runs only after every check has passed, so it never sees a null message
            // or null required fields.
            var analyticsMessage = mMessageFactory.GetAnalyticsMessage(message);

            mLogger.Debug($"Analysis Message created: {Environment.NewLine}{analyticsMessage}");

            mMessageStorage.AddMessage(analyticsMessage);

            mLogger.Debug($"Message stored to database: {Environment.NewLine}{analyticsMessage}");

            // Success is a 201 Created with no body.
            return Request.CreateResponse(HttpStatusCode.Created);
        }

        internal bool IsMessageAllowed(TcProductMessage message)
        {            
            // Example: with Enabled false, a message of type "analytics_settings_changed" returns
            // true and any other type returns false. With Enabled true, every message passes, null
            // included.
            if (!TcSettings.Settings.Enabled && message?.MessageType != "analytics_settings_changed")
            {                
                return false;
            }

            return true;
        }

        private bool CheckMessageRequiredFields(TcProductMessage message)
        {
            return message.ApplicationName != null && message.ApplicationVersion != null && message.ApplicationInstance != null && message.MessageType != null;
        }

        private bool CheckMessageContent(TcProductMessage message)
        {
            // An absent message_content is accepted as-is.
            if (message.MessageContent == null)
            {
                return true;
            }

            // has to be a Json object, i.e. of the form {"key": "value", "number": 27}
            if (!(message.MessageContent is Newtonsoft.Json.Linq.JObject))
            {
                return false;
            }

            return true;
        }

        HttpResponseMessage CreateErrorResponseAndLog(HttpStatusCode statusCode, string message)
        {
            // Every error response is logged at Debug level with the status name, the status and
            // the message text.
            mLogger.Debug($"HttpResponse created: {Enum.GetName(typeof(HttpStatusCode), statusCode)} ({statusCode}): ({message})");
            return this.Request.CreateErrorResponse(statusCode, message);
        }
    }
}
