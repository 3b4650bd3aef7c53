/*
 * Settings model serialized with Json.NET to a single "enabled" property; ToString returns the
 * indented JSON, and Equals compares only Enabled.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace Valdano.Analytics.AnalyticsSettings.Model
{
    public class TcSettingsModel
    {
        [Required]
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        public override string ToString()
        {
            return ToJson();
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        public bool Equals(TcSettingsModel other)
        {
            return other.Enabled == this.Enabled;
        }
    }
}
