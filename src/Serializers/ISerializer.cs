/*
 * String serialization that the jobs use to read stored method calls back.
 */
namespace Elladex.Persistence.Scheduler.Serializers;

internal interface ISerializer
{
    string Serialize<TInput>(TInput value);

    TResult? Deserialize<TResult>(string value);
}
