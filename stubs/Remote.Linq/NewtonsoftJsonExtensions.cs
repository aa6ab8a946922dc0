// Stands in for the Remote.Linq package, which the package registry here does not serve.
using Newtonsoft.Json.Linq;
using Remote.Linq.Expressions;

namespace Newtonsoft.Json;

/// <summary>
/// Sets up Newtonsoft.Json so that an argument's value comes back as the type it was written as.
/// </summary>
public static class NewtonsoftJsonExtensions
{
    public static JsonSerializerSettings ConfigureRemoteLinq(this JsonSerializerSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.Converters.Add(new ArgumentConverter());
        return settings;
    }

    /// <summary>
    /// Writes an argument as its type's name and its value, and reads the value back as that type.
    /// </summary>
    private sealed class ArgumentConverter : JsonConverter<Argument>
    {
        public override Argument ReadJson(JsonReader reader, Type objectType, Argument? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            JObject argument = JObject.Load(reader);
            string? type = argument.Value<string>("type");

            return new Argument
            {
                Type = type,
                Value = type is null ? null : argument["value"]!.ToObject(Type.GetType(type, throwOnError: true)!, serializer)
            };
        }

        public override void WriteJson(JsonWriter writer, Argument? value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("type");
            writer.WriteValue(value?.Type);
            writer.WritePropertyName("value");
            serializer.Serialize(writer, value?.Value);
            writer.WriteEndObject();
        }
    }
}
