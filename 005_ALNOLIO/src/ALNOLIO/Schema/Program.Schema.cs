/*
 * Holds the classes that System.Text.Json fills from a nest request, with each JSON key fixed by
 * JsonPropertyName. PreImport reads only SymbolParts, Id, Sheets and Machines. The Ext helpers
 * parse the request, serialize data back to JSON, and turn the request's numeric priority and
 * orientation into the values written to the CSV.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALNOLIO.Schema;

/// <summary>
/// Properties marked default! are still null when their key is missing, so callers must check them;
/// Sheets and Machines are declared nullable.
/// </summary>
public class NestRequest
{
    [JsonPropertyName("SymbolParts")]
    public SymbolPart[] SymbolParts { get; set; } = default!;

    [JsonPropertyName("Id")]
    public string Id { get; set; } = default!;

    [JsonPropertyName("RadanProjectPath")]
    public string RadanProjectPath { get; set; } = default!;

    [JsonPropertyName("RadanProject")]
    public RadanProject RadanProject { get; set; } = default!;

    [JsonPropertyName("Sheets")]
    public Sheets? Sheets { get; set; } 

    [JsonPropertyName("Machines")]
    public Machines? Machines { get; set; }
}

public class Machines
{
    [JsonPropertyName("MachineConfigurations")]
    public MachineConfiguration[] MachineConfigurations { get; set; } = default!;
}

/// <summary>
/// Pairs one machine and one sheet thickness with the strategy names allowed for it.
/// </summary>
public class MachineConfiguration
{
    [JsonPropertyName("Machine")]
    public string Machine { get; set; } = default!;

    [JsonPropertyName("Thickness")]
    public double Thickness { get; set; } = default!;

    [JsonPropertyName("Strategies")]
    public string[] Strategies { get; set; } = default!;
}

public class RadanProject
{
    [JsonPropertyName("ProjectNestNameTemplate")]
    public string ProjectNestNameTemplate { get; set; } = default!;

    [JsonPropertyName("JobName")]
    public string JobName { get; set; } = default!;

    [JsonPropertyName("FirstNestNumber")]
    public int FirstNestNumber { get; set; } = default!;

    /// <summary>
    /// Declared as object, so the deserializer stores whatever JSON value appears as a JsonElement.
    /// </summary>
    [JsonPropertyName("RemnantUseFolder")]
    public object RemnantUseFolder { get; set; } = default!;

    [JsonPropertyName("MatchMat")]
    public string MatchMat { get; set; } = default!;

    [JsonPropertyName("LocalFolders")]
    public object LocalFolders { get; set; } = default!;

    [JsonPropertyName("RadanSchedule")]
    public RadanSchedule RadanSchedule { get; set; } = default!;
}

public class RadanSchedule
{
    /// <summary>
    /// Keys and values are taken from the JSON as they are.
    /// </summary>
    [JsonPropertyName("JobDetails")]
    public Dictionary<string, string> JobDetails { get; set; } = default!;
}

public class Sheets
{
    [JsonPropertyName("ProjectSheets")]
    public ProjectSheet[]? ProjectSheets { get; set; }
}
#region extension
public static class Ext
{
    /// <summary>
    /// Ranges: below 3 (including 0 and negative values) is Urgent, 3–4 is High, 5–8 is Normal, and
    /// 9 or more is Low. For example, 4 gives "High".
    /// </summary>
    public static string GetPXPriority(this int priority)
        => priority switch
        {
            var p when (p < 3) => "Urgent",
            var p when (p < 5) => "High",
            var p when (p < 9) => "Normal",
            _ => "Low"
        };

    // Map with values from Radan API doc
    public static int ToFluxRoation(this int value)
    {
        // Values 4, 0 and any other unlisted value map to Free. The result is the enum's number,
        // so input 6 returns 181 and input 5 returns 180.
        ERotationConstraints rotation = value switch
        {
            1 => ERotationConstraints.D360,
            2 => ERotationConstraints.D360Offset,
            3 => ERotationConstraints.D360Offset,
            5 => ERotationConstraints.D180,
            6 => ERotationConstraints.D180Offset,
            7 => ERotationConstraints.D90,
            _ => ERotationConstraints.Free
        };
        return (int)(rotation);
    }

    public static T? ParseJson<T>(this string content)
    {
        // New options are built on each call; they let a quoted number such as "5" fill an int
        // property. Malformed JSON throws, and the literal null returns null.
        var options = new JsonSerializerOptions()
        {
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };
        return JsonSerializer.Deserialize<T>(content, options);
    }

    public static string ToJSONString<T>(this T data)
    {
        // Relaxed escaping leaves characters such as '&' and '+' as they are in the output, which
        // is indented.
        var options = new JsonSerializerOptions()
        {
            // Use serializer to escape URL for HTML
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            WriteIndented = true
        };
        return JsonSerializer.Serialize(data, options);
    }
}

/// <summary>
/// Each value is the rotation in degrees, so casting to int gives the degrees directly; an Offset
/// variant is one more than its base.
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
#endregion
