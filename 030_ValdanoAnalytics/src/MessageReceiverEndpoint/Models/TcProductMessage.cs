/*
 * Holds the JSON body of a posted product message. It has four string fields mapped to snake_case
 * JSON names and an optional free-form JSON content token. ToString gives indented JSON, so the
 * log lines written by the controller show the message in its serialized form.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;

namespace Valdano.Analytics.MessageReceiverEndpoint.Models
{
    public class TcProductMessage
    {
        [Required]
        [JsonProperty(PropertyName = "application_name")]
        public string ApplicationName { get; set; }

        [Required]
        [JsonProperty(PropertyName = "application_version")]
        public string ApplicationVersion { get; set; }

        [Required]
        [JsonProperty(PropertyName = "application_instance")]
        public string ApplicationInstance { get; set; }

        [Required]
        [JsonProperty(PropertyName = "message_type")]
        public string MessageType { get; set; }

        /// <summary>
        /// DefaultValueHandling.Ignore leaves message_content out of the serialized text whenever
        /// it is null.
        /// </summary>
        [JsonProperty(PropertyName = "message_content", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public JToken MessageContent { get; set; }
        
        public override string ToString() { return ToJson(); }
        public string ToJson() { return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented); }
    }
}
