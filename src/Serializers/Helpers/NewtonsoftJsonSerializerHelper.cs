/*
 * Lazily builds one shared Newtonsoft.Json settings object set up for Remote.Linq; under a race
 * several may be built, but all callers get the first one published.
 */
using Newtonsoft.Json;

namespace Elladex.Persistence.Scheduler.Serializers.Helpers;

internal static class NewtonsoftJsonSerializerHelper
{
    private static readonly Lazy<JsonSerializerSettings> _lazy = new(InitDefaultSettings, LazyThreadSafetyMode.PublicationOnly);

    public static JsonSerializerSettings DefaultSerializerSettings => _lazy.Value;

    private static JsonSerializerSettings InitDefaultSettings()
    {
        return new JsonSerializerSettings().ConfigureRemoteLinq();
    }
}
