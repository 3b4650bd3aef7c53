/*
 * Wraps a caller's JSON payload in an envelope that identifies the sending application and posts
 * it to an analytics service. The constructor fills the name and version from the entry assembly
 * and sets a fresh GUID as the instance, and the properties let callers override these and set a
 * server hash. Send builds the envelope through CompleteMessage, serializes it without indentation
 * and uploads it to the service URI plus "/api/message". CompleteMessage can also be called on its
 * own to see exactly what Send would post.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Valdano.DradaRio.Cut.Iris.AnalyticsServer
{
    class TcAnalyticsServerConnection
    {
        string mServiceURI;
        string mFABServiceHostHash;
        string mAppName;
        string mAppVersion;
        string mAppInstance;

        /// <summary>
        /// The URI is stored unchanged and Send appends "/api/message" by plain concatenation, so a
        /// base ending in "/" produces "//api/message".
        /// </summary>
        public TcAnalyticsServerConnection(string serviceURI)
        {
            mServiceURI = serviceURI;

            // init application names
            var entry = System.Reflection.Assembly.GetEntryAssembly();
            mAppName = entry.GetName().Name;
            mAppVersion = entry.GetName().Version.ToString();
            // A new GUID per connection object, so each run that keeps the defaults reports a
            // distinct instance.
            mAppInstance = Guid.NewGuid().ToString();

        }
        public string ApplicationName
        {
            get
            {
                return mAppName;
            }
            set
            {
                mAppName = value;
            }
        }

        public string ApplicationVersion
        {
            get
            {
                return mAppVersion;
            }
            set
            {
                mAppVersion = value;
            }
        }

        public string ApplicationInstance
        {
            get
            {
                return mAppInstance;
            }
            set
            {
                mAppInstance = value;
            }
        }

        public string FABServiceHostHash
        {
            get
            {
                return mFABServiceHostHash;
            }
            set
            {
                mFABServiceHostHash = value;
            }
        }


        /// <summary>
        /// Synchronous; a failed upload throws out of UploadString to the caller. Either argument
        /// may be null, and CompleteMessage then leaves out that key.
        /// </summary>
        public void Send(JObject message, JArray messageArray)
        {

            using (WebClient _Client = new WebClient())
            {
                // Set encoding
                _Client.Encoding = Encoding.UTF8;

                // Set the content-type explicitly to json or the json is not stored properly in the analytics down the pipe
                _Client.Headers[HttpRequestHeader.ContentType] = "application/json";
                _Client.Credentials = new NetworkCredential("<analytics-user>", "<analytics-password>");

                // Prepare json content
                string _JsonContent = CompleteMessage(message, messageArray).ToString(Formatting.None);

                _Client.UploadString(mServiceURI + "/api/message", _JsonContent);
            }
        }

        /// <summary>
        /// Adds "fab_server" to the caller's own message object, so it changes the object passed
        /// in. Calling this twice with the same hash overwrites the key rather than duplicating it.
        /// With hash "ab12" and a null message, message_content becomes {"fab_server":"ab12"}, so
        /// it is present even without a payload.
        /// </summary>
        public JObject CompleteMessage(JObject message, JArray messageArray)
        {
            // Add hash value of the Fab server
            if (!String.IsNullOrEmpty(FABServiceHostHash))
            {
                if (message == null)
                {
                    message = new JObject();
                }
                message["fab_server"] = FABServiceHostHash;
            }

            JObject _Content = new JObject();
            _Content["application_name"] = ApplicationName;
            _Content["application_version"] = ApplicationVersion;
            _Content["application_instance"] = ApplicationInstance;
            _Content["message_type"] = "lst_content";
            // Keys for absent parts are left out instead of being written as null.
            if (message != null)
            {
                _Content["message_content"] = message;
            }
            if (messageArray != null)
            {
                _Content["message_content_array"] = messageArray;
            }

            return _Content;
        }
    }
}
