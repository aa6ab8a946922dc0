/*
 * Builds a host with the scheduler, keeping jobs in PostgreSQL when a Quartz connection string is
 * set and in memory otherwise. It starts the host, enqueues two greeting jobs for each argument
 * that doesn't start with --, and runs until shutdown.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Elladex.Persistence.Scheduler;
using Elladex.Persistence.Scheduler.Example;
using Elladex.Persistence.Scheduler.Extensions;
using Elladex.Persistence.Scheduler.Options;

HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);

// `--Scheduler:RetryCounts=2` turns retries on for the in-memory store.
builder.Services.Configure<PersistenceSchedulerOptions>(builder.Configuration.GetSection("Scheduler"));
builder.Services.AddSingleton<Greeter>();
builder.Services.AddQuartzScheduler(scheduler =>
{
    // With ConnectionStrings__Quartz set, jobs are kept in PostgreSQL; otherwise in memory.
    if (!string.IsNullOrWhiteSpace(builder.Configuration.GetConnectionString("Quartz")))
    {
        // The whole Scheduler section is bound first, and ConnectionString is then overwritten, so
        // a ConnectionString key inside that section has no effect.
        scheduler.UseNpgsql<IConfiguration>((options, configuration) =>
        {
            configuration.GetSection("Scheduler").Bind(options);
            options.ConnectionString = configuration.GetConnectionString("Quartz")!;
        });
    }
});

using IHost host = builder.Build();
await host.StartAsync();

IPersistenceScheduler persistenceScheduler = host.Services.GetRequiredService<IPersistenceScheduler>();
// Only arguments starting with -- are skipped, so a switch value given as a separate argument
// (--Scheduler:RetryCounts 2) is also enqueued as a name.
foreach (string name in args.Where(argument => !argument.StartsWith("--")))
{
    await persistenceScheduler.EnqueueAsync<Greeter>(greeter => greeter.Greet(name));
    await persistenceScheduler.EnqueueAsync<Greeter>(greeter => greeter.GreetAsync(name));
}

// Runs until Ctrl+C.
await host.WaitForShutdownAsync();
