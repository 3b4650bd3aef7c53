/*
 * Wraps System.Text.Json with fixed options: reading matches property names regardless of case,
 * and writing emits indented camel-case names that reading accepts back.
 */
using System.Text.Json;

namespace OrbiterServer.Utils
{

    public static class SerializerExtensions
    {
        public static TClass DeserializeProperly<TClass>(this string jsonString)
        {
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // Returns default, such as null for a reference type, when the text is the JSON
            // literal null.
            return JsonSerializer.Deserialize<TClass>(jsonString, options);
        }

        public static string SerializeProperly<TClass>(this TClass dict)
        {
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true
            };
            return JsonSerializer.Serialize(dict, options);
        }

    }

}
