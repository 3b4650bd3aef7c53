/*
 * Defines the JSON shape of a nest request (parts, machine configurations, sheets and project
 * settings) plus helpers that read and write such JSON and map numeric priority and orientation
 * codes. ParseJson turns a request file into the NestRequest tree, and the program then reads
 * Machines.MachineConfigurations from it. ToJSONString goes the other way. The remaining helpers
 * are pure value mappings with no shared state.
 */
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALNOLIO.Schema
{
    /// <summary>
    /// Root of the request. Each property name matches its JSON key exactly, and System.Text.Json
    /// matching is case-sensitive by default, so a key in other casing leaves the property null.
    /// </summary>
    public class NestRequest
    {
        [JsonPropertyName("SymbolParts")]
        public SymbolPart[] SymbolParts { get; set; }

        [JsonPropertyName("Id")]
        public string Id { get; set; }

        [JsonPropertyName("RadanProjectPath")]
        public string RadanProjectPath { get; set; }

        [JsonPropertyName("RadanProject")]
        public RadanProject RadanProject { get; set; }

        [JsonPropertyName("Sheets")]
        public Sheets Sheets { get; set; }

        [JsonPropertyName("Machines")]
        public Machines Machines { get; set; }
    }

    public class Machines
    {
        [JsonPropertyName("MachineConfigurations")]
        public MachineConfiguration[] MachineConfigurations { get; set; }
    }

    /// <summary>
    /// One target machine at one thickness, with the strategy names to produce output for; the
    /// program gives each strategy its own output folder.
    /// </summary>
    public class MachineConfiguration
    {
        [JsonPropertyName("Machine")]
        public string Machine { get; set; }

        [JsonPropertyName("Thickness")]
        public double Thickness { get; set; }

        [JsonPropertyName("Strategies")]
        public string[] Strategies { get; set; }
    }

    public class RadanProject
    {
        [JsonPropertyName("ProjectNestNameTemplate")]
        public string ProjectNestNameTemplate { get; set; }

        [JsonPropertyName("JobName")]
        public string JobName { get; set; }

        [JsonPropertyName("FirstNestNumber")]
        public int FirstNestNumber { get; set; }

        /// <summary>
        /// Typed as object, so the deserializer keeps whatever JSON is here as a JsonElement rather
        /// than a typed value.
        /// </summary>
        [JsonPropertyName("RemnantUseFolder")]
        public object RemnantUseFolder { get; set; }

        [JsonPropertyName("MatchMat")]
        public string MatchMat { get; set; }

        [JsonPropertyName("LocalFolders")]
        public object LocalFolders { get; set; }

        [JsonPropertyName("RadanSchedule")]
        public RadanSchedule RadanSchedule { get; set; }
    }

    public class RadanSchedule
    {
        /// <summary>
        /// Free-form string pairs; a JSON number or object as a value here makes deserialization
        /// throw.
        /// </summary>
        [JsonPropertyName("JobDetails")]
        public Dictionary<string, string> JobDetails { get; set; }
    }

    public class Sheets
    {
        [JsonPropertyName("ProjectSheets")]
        public ProjectSheet[] ProjectSheets { get; set; }
    }

    public class ProjectSheet
    {
        [JsonPropertyName("Material")]
        public string Material { get; set; }

        [JsonPropertyName("Quantity")]
        public int Quantity { get; set; }

        [JsonPropertyName("Thickness")]
        public double Thickness { get; set; }

        [JsonPropertyName("Strategy")]
        public string Strategy { get; set; }

        [JsonPropertyName("Length")]
        public double Length { get; set; }

        [JsonPropertyName("Width")]
        public double Width { get; set; }

        [JsonPropertyName("Unit")]
        public string Unit { get; set; }

        [JsonPropertyName("Priority")]
        public int Priority { get; set; }
    }

    public class SymbolPart
    {
        [JsonPropertyName("Id")]
        public string Id { get; set; }

        [JsonPropertyName("SymbolPath")]
        public string SymbolPath { get; set; }

        [JsonPropertyName("CustomColour")]
        public int CustomColour { get; set; }

        [JsonPropertyName("Quantity")]
        public int Quantity { get; set; }

        [JsonPropertyName("Extra")]
        public int Extra { get; set; }

        [JsonPropertyName("NestOrientationPermitted")]
        public int NestOrientationPermitted { get; set; }

        [JsonPropertyName("Priority")]
        public int Priority { get; set; }
    }

    public static class Ext
    {
        /// <summary>
        /// Buckets the priority: below 3 is Urgent, 3–4 High, 5–8 Normal, 9 and above Low. For
        /// example, 4 gives "High", 9 gives "Low", and any negative value gives "Urgent".
        /// </summary>
        public static string GetPXPriority(this int priority)
        {
            if (priority < 3)
                return "Urgent";
            if (priority < 5)
                return "High";
            return priority < 9 ? "Normal" : "Low";
        }

        /// <summary>
        /// Maps an orientation code to an ERotationConstraints value as int. Codes 2 and 3 both
        /// give 361, and 4 or any unlisted code gives 0 (Free).
        /// </summary>
        public static int ToFluxRoation(this int value)
        {
            return value switch
            {
                1 => (int)ERotationConstraints.D360,
                2 => (int)ERotationConstraints.D360Offset,
                3 => (int)ERotationConstraints.D360Offset,
                5 => (int)ERotationConstraints.D180,
                6 => (int)ERotationConstraints.D180Offset,
                7 => (int)ERotationConstraints.D90,
                _ => (int)ERotationConstraints.Free,
            };
        }

        public static T ParseJson<T>(this String content)
        {
            // AllowReadingFromString lets quoted numbers fill numeric properties, so
            // "Quantity":"5" reads as 5. Malformed JSON or a type mismatch throws JsonException.
            var opt = new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowReadingFromString };
            return JsonSerializer.Deserialize<T>(content, opt);
        }
        
        public static string ToJSONString<T>(this T data)
        {
            var opt = new JsonSerializerOptions { 
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, 
                WriteIndented = true
            };
            return JsonSerializer.Serialize<T>(data, options: opt);
        }
    }

    /// <summary>
    /// Each offset member is one above its plain counterpart (180/181, 360/361), which keeps every
    /// code distinct.
    /// </summary>
    public enum ERotationConstraints
    {
        Free = 0,
        D90 = 90,
        D180 = 180,
        D180Offset = 181,
        D360 = 360,
        D360Offset = 361
    }
}
