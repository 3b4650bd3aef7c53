using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flux;

/// <summary>
/// Writes an enum as its Description attribute text, else its member name (as GripperTool sends
/// enums in forms), and reads either form back, or a number.
/// </summary>
public class CustomJsonStringEnumConverter : JsonConverterFactory
{
	public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

	public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
		=> (JsonConverter)Activator.CreateInstance(typeof(EnumConverter<>).MakeGenericType(typeToConvert));

	class EnumConverter<T> : JsonConverter<T> where T : struct, Enum
	{
		public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			if (reader.TokenType == JsonTokenType.Number)
				return (T)Enum.ToObject(typeof(T), reader.GetInt64());
			var text = reader.GetString();
			foreach (T value in Enum.GetValues(typeof(T)))
				if (GripperTool.GetEnumDescription(value).EqualsIC(text) || value.ToString().EqualsIC(text))
					return value;
			throw new JsonException($"'{text}' is not a value of {typeof(T).Name}");
		}

		public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
			=> writer.WriteStringValue(GripperTool.GetEnumDescription(value));
	}
}
