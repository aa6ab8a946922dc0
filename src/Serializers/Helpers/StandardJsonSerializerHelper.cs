/*
 * Lazily builds shared System.Text.Json options for Remote.Linq expressions, with snake_case names
 * and relaxed escaping that leaves characters such as <, > and & unescaped. Racing threads may run
 * the factory twice, but all see the first published result.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Elladex.Persistence.Scheduler.Serializers.Helpers;

internal static class StandardJsonSerializerHelper
{
    private static readonly Lazy<JsonSerializerOptions> _lazy = new(InitDefaultSettings, LazyThreadSafetyMode.PublicationOnly);

    public static JsonSerializerOptions DefaultSerializerSettings => _lazy.Value;

    private static JsonSerializerOptions InitDefaultSettings()
    {
        JsonSerializerOptions defaultOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        return defaultOptions.ConfigureRemoteLinq();
    }
}
