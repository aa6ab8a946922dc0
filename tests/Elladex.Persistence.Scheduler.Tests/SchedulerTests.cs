/*
 * Runs enqueued calls end to end against Recorder. With the in-memory store, captured and computed
 * arguments and a record argument reach the service. A failing call runs once plus RetryCounts
 * times and then stops. The PostgreSQL store does the same through the database, and enqueueing
 * after the host has stopped throws. Each test starts its own host and reads the calls back with a
 * bounded wait.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Elladex.Persistence.Scheduler.Exceptions;
using Elladex.Persistence.Scheduler.Extensions;

namespace Elladex.Persistence.Scheduler.Tests;

public class SchedulerTests
{
    [Fact]
    public async Task InMemoryStoreRunsVoidAndAsyncCallsWithCapturedArguments()
    {
        Recorder recorder = new();
        using IHost host = Recorder.BuildHost(recorder, _ => { });
        await host.StartAsync();
        IPersistenceScheduler scheduler = host.Services.GetRequiredService<IPersistenceScheduler>();

        string name = "Alice";
        int count = 2;
        Payload payload = new("Bob", 7);
        // count + 1 is evaluated when the job is enqueued, so the service receives Alice:3.
        await scheduler.EnqueueAsync<Recorder>(service => service.Write(name, count + 1));
        await scheduler.EnqueueAsync<Recorder>(service => service.WriteAsync(payload));

        // NextCallsAsync sorts the calls, so the two jobs may finish in either order.
        Assert.Equal(["Alice:3", "Bob:7"], await recorder.NextCallsAsync(2));
        await host.StopAsync();
    }

    /// <summary>
    /// RetryCounts 2 gives one run plus two retries, 3 in all; null gives the single run with no
    /// retry.
    /// </summary>
    [Theory]
    [InlineData(2, 3)]
    [InlineData(null, 1)]
    public async Task FailingCallRunsOnceAndThenRetryCountsTimes(int? retryCounts, int runs)
    {
        Recorder recorder = new();
        using IHost host = Recorder.BuildHost(recorder, _ => { }, options =>
        {
            options.RetryCounts = retryCounts;
            options.WaitInterval = TimeSpan.FromMilliseconds(200);
        });
        await host.StartAsync();

        await host.Services.GetRequiredService<IPersistenceScheduler>().EnqueueAsync<Recorder>(service => service.Fail());

        Assert.Equal(Enumerable.Repeat("fail", runs), await recorder.NextCallsAsync(runs));
        // A second of silence after the expected runs shows that no further retry follows.
        Assert.True(await recorder.StaysQuietAsync(TimeSpan.FromSeconds(1)));
        await host.StopAsync();
    }

    [Fact]
    public async Task PostgresStoreRunsCallsAndRetriesThroughTheDatabase()
    {
        // Needs a reachable PostgreSQL; without the variable the test fails instead of being
        // skipped.
        string connectionString = Environment.GetEnvironmentVariable("ConnectionStrings__Quartz")
            ?? throw new InvalidOperationException("ConnectionStrings__Quartz is not set: run the tests with tests/run");
        Recorder recorder = new();
        using IHost host = Recorder.BuildHost(recorder, builder => builder.UseNpgsql(options =>
        {
            options.ConnectionString = connectionString;
            options.RetryCounts = 1;
            options.WaitInterval = TimeSpan.FromMilliseconds(300);
        }));
        await host.StartAsync();
        IPersistenceScheduler scheduler = host.Services.GetRequiredService<IPersistenceScheduler>();

        string name = "Carol";
        await scheduler.EnqueueAsync<Recorder>(service => service.Write(name, 1));
        await scheduler.EnqueueAsync<Recorder>(service => service.Fail());

        // RetryCounts 1 gives Fail two runs, and ordinal sorting puts Carol:1 before both.
        Assert.Equal(["Carol:1", "fail", "fail"], await recorder.NextCallsAsync(3));
        Assert.True(await recorder.StaysQuietAsync(TimeSpan.FromSeconds(2)));
        await host.StopAsync();
    }

    [Fact]
    public async Task EnqueueAfterTheHostHasStoppedThrows()
    {
        Recorder recorder = new();
        using IHost host = Recorder.BuildHost(recorder, _ => { });
        await host.StartAsync();
        await host.StopAsync();

        // Once the host has stopped, enqueueing throws SchedulerShutdownException.
        await Assert.ThrowsAsync<SchedulerShutdownException>(() =>
            host.Services.GetRequiredService<IPersistenceScheduler>().EnqueueAsync<Recorder>(service => service.Write("late", 0)));
    }
}
