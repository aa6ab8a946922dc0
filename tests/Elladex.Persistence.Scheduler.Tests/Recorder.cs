using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Elladex.Persistence.Scheduler.Builders.Options;
using Elladex.Persistence.Scheduler.Extensions;
using Elladex.Persistence.Scheduler.Options;

namespace Elladex.Persistence.Scheduler.Tests;

/// <summary>
/// An argument of a caller's own class, to be carried through the job's data.
/// </summary>
public sealed record Payload(string Name, int Count);

/// <summary>
/// The tests' own service: each call it receives is written to a channel that a test reads with a bounded wait.
/// </summary>
public sealed class Recorder
{
    private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(30);
    private readonly Channel<string> _calls = Channel.CreateUnbounded<string>();

    public void Write(string name, int count) => _calls.Writer.TryWrite($"{name}:{count}");

    public async Task WriteAsync(Payload payload)
    {
        await Task.Yield();
        _calls.Writer.TryWrite($"{payload.Name}:{payload.Count}");
    }

    public void Fail()
    {
        _calls.Writer.TryWrite("fail");
        throw new InvalidOperationException("always fails");
    }

    public async Task<List<string>> NextCallsAsync(int count)
    {
        List<string> calls = [];
        while (calls.Count < count)
        {
            calls.Add(await _calls.Reader.ReadAsync().AsTask().WaitAsync(_timeout));
        }

        calls.Sort(StringComparer.Ordinal);
        return calls;
    }

    /// <summary>
    /// True when no call arrives within the given time.
    /// </summary>
    public async Task<bool> StaysQuietAsync(TimeSpan time)
    {
        await Task.Delay(time);
        return !_calls.Reader.TryPeek(out _);
    }

    public static IHost BuildHost(Recorder recorder, Action<QuartzOptionBuilder> store, Action<PersistenceSchedulerOptions>? options = null)
    {
        HostApplicationBuilder builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
        builder.Services.AddLogging().AddSingleton(recorder);
        builder.Services.Configure(options ?? (_ => { }));
        builder.Services.AddQuartzScheduler(store);
        return builder.Build();
    }
}
