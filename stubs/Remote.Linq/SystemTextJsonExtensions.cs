// Stands in for the Remote.Linq package, which the package registry here does not serve.
using System.Text.Json.Serialization;
using Remote.Linq.Expressions;

namespace System.Text.Json;

/// <summary>
/// Sets up System.Text.Json so that an argument's value comes back as the type it was written as.
/// </summary>
public static class SystemTextJsonExtensions
{
    public static JsonSerializerOptions ConfigureRemoteLinq(this JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Converters.Add(new ArgumentConverter());
        return options;
    }

    /// <summary>
    /// Writes an argument as its type's name and its value, and reads the value back as that type.
    /// </summary>
    private sealed class ArgumentConverter : JsonConverter<Argument>
    {
        public override Argument Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using JsonDocument document = JsonDocument.ParseValue(ref reader);
            string? type = document.RootElement.GetProperty("type").GetString();

            return new Argument
            {
                Type = type,
                Value = type is null ? null : document.RootElement.GetProperty("value").Deserialize(Type.GetType(type, throwOnError: true)!, options)
            };
        }

        public override void Write(Utf8JsonWriter writer, Argument value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteString("type", value.Type);
            writer.WritePropertyName("value");
            JsonSerializer.Serialize(writer, value.Value, value.Value?.GetType() ?? typeof(object), options);
            writer.WriteEndObject();
        }
    }
}
