/*
 * Implements ISerializer with System.Text.Json and the shared Remote.Linq-aware options, so every
 * instance uses the same settings; Deserialize returns null for the JSON literal null.
 */
using Elladex.Persistence.Scheduler.Serializers.Helpers;
using System.Text.Json;

namespace Elladex.Persistence.Scheduler.Serializers.JsonSerializes;

internal sealed class StandardJsonSerializer : ISerializer
{
    private readonly JsonSerializerOptions _settings = StandardJsonSerializerHelper.DefaultSerializerSettings;
    public string Serialize<TInput>(TInput value)
    {
        return JsonSerializer.Serialize(value, _settings);
    }

    public TResult? Deserialize<TResult>(string value)
    {
        return JsonSerializer.Deserialize<TResult>(value, _settings);
    }
}
