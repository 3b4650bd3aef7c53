/*
 * Abstract base for analytics messages, serialized by Json.NET with the snake_case names from the
 * JsonProperty attributes. Id and MessageTimestampInternal are left out of the JSON, and the
 * timestamp is sent only as text computed from MessageTimestampInternal.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Valdano.Analytics.MessageModel
{
    public abstract class TcAnalyticsMessage
    {
        [JsonIgnore]
        public int Id { get; set; }

        [Required]
        [JsonProperty("application_name")]
        public string ApplicationName { get; set; }

        [Required]
        [JsonProperty("application_version")]
        public string ApplicationVersion { get; set; }

        [Required]
        [JsonProperty("application_instance")]
        public string ApplicationInstance { get; set; }

        [Required]
        [JsonProperty("message_type")]
        public string MessageType { get; set; }

        /// <summary>
        /// Not marked Required, so a message may carry no content.
        /// </summary>
        [JsonProperty("message_content")]
        public JObject MessageContent { get; set; }

        [Required]
        [JsonProperty("analytics_client_version")]
        public string AnalyticsClientVersion { get; set; }

        [Required]
        [JsonProperty("analytics_client_id")]
        public string AnalyticsClientId { get; set; }

        [Required]
        [JsonProperty("os_version")]
        public string OsVersion { get; set; }

        [Required]
        [JsonProperty("os_language")]
        public string OsLanguage { get; set; }

        /// <summary>
        /// Read-only and computed on each serialization; the "o" round-trip pattern keeps
        /// fractional seconds and the kind information, so a UTC value ends in Z.
        /// </summary>
        [Required]
        [JsonProperty("message_timestamp")]
        public string MessageTimestamp => MessageTimestampInternal.ToString("o"); // ISO 8601 Format

        [JsonIgnore]
        public DateTime MessageTimestampInternal { get; set; }

        public override string ToString()
        {
            return ToJson();
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
