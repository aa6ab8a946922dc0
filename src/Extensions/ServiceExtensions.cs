/*
 * Registers the scheduler. It lets the caller pick a store, validates PersistenceSchedulerOptions
 * at startup, maps its batch settings into Quartz scheduler options, and configures Quartz with
 * the library's job factory as a hosted service. The jobs, the serializer, recovery and the
 * scheduler facade are then added as singletons.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Quartz;
using Elladex.Persistence.Scheduler.Builders.Options;
using Elladex.Persistence.Scheduler.Factories.QuartzJobFactory;
using Elladex.Persistence.Scheduler.Jobs;
using Elladex.Persistence.Scheduler.Options;
using Elladex.Persistence.Scheduler.Recovery;
using Elladex.Persistence.Scheduler.Serializers;
using Elladex.Persistence.Scheduler.Serializers.JsonSerializes;

namespace Elladex.Persistence.Scheduler.Extensions;

public static class ServiceExtensions
{
    public static IServiceCollection AddQuartzScheduler(this IServiceCollection services)
    {
        // An empty setup leaves StoreConfigurator null, so this overload always uses the in-memory
        // store with default options.
        return services.AddQuartzScheduler(_ => { });
    }

    public static IServiceCollection AddQuartzScheduler(this IServiceCollection services, 
                                                        Action<QuartzOptionBuilder> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        QuartzOptionBuilder builder = new(services);

        // The caller's setup runs before AddQuartz, so StoreConfigurator is already set when the
        // Quartz callback reads it.
        configure(builder);

        services.AddOptions<PersistenceSchedulerOptions>()
                .ValidateDataAnnotations()
                .ValidateOnStart();

        services.AddOptions<QuartzSchedulerOptions>()
                .PostConfigure<IOptions<PersistenceSchedulerOptions>>((scheduler, options) =>
                {
                    // Without UseNpgsql the default BatchMaxCount of 1 applies, so at most one
                    // trigger is acquired per batch.
                    scheduler.MaxBatchSize = options.Value.BatchMaxCount;
                    // BatchTimeWindow is in milliseconds. For example, 500 gives 0.5 s.
                    scheduler.BatchTriggerAcquisitionFireAheadTimeWindow = TimeSpan.FromMilliseconds(options.Value.BatchTimeWindow);
                });

        services.AddQuartz(quartz =>
        {
            quartz.UseJobFactory<DefaultJobFactory>();

            if (builder.StoreConfigurator is null)
            {
                quartz.UseInMemoryStore();
            }
            else
            {
                builder.StoreConfigurator(quartz);
            }
        });

        services.AddQuartzHostedService(options =>
        {
            // Host shutdown waits for running jobs to finish instead of interrupting them.
            options.WaitForJobsToComplete = true;
        });

        return CommonServices(services);
    }

    private static IServiceCollection CommonServices(IServiceCollection services)
    {
        // TryAdd keeps any ISerializer or IJobRecovery the application registered before this
        // call.
        services.TryAddSingleton<ISerializer, StandardJsonSerializer>();
        services.TryAddSingleton<IJobRecovery, DefaultJobRecovery>();

        // Constrained Open Generics https://learn.microsoft.com/ru-ru/dotnet/csharp/programming-guide/generics/constraints-on-type-parameters
        services.TryAddSingleton(typeof(ActionJob<>));
        // Open generic registrations let DefaultJobFactory resolve a closed job type for whatever
        // service a job targets, without registering each one.
        services.TryAddSingleton(typeof(FuncTaskJob<>));

        return services.AddSingleton<IPersistenceScheduler, DefaultPersistenceScheduler>();
    }
}
