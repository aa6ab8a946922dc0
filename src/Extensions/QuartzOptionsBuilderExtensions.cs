/*
 * Extension methods that switch the scheduler to a PostgreSQL job store. Each UseNpgsql overload
 * checks its arguments, registers QuartzConnectionOptions with the caller's setup (which may take
 * one or two container services), then installs the store callback on the builder. PostConfigure
 * copies the validated connection options into AdoJobStoreOptions and PersistenceSchedulerOptions,
 * so the batch and retry values given here drive both the store and job recovery. A second
 * UseNpgsql call adds another Configure step and replaces the store callback.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Quartz;
using Elladex.Persistence.Scheduler.Builders.Options;
using Elladex.Persistence.Scheduler.Options;

namespace Elladex.Persistence.Scheduler.Extensions;

public static class QuartzOptionsBuilderExtensions
{
    public static void UseNpgsql(this QuartzOptionBuilder builder,
                            Action<QuartzConnectionOptions> configure)
    {
        ThrowIfOptionsAreNull(builder, configure);
        RegisterOptions(builder, options => options.Configure(configure));
        UseNpgsqlStore(builder);
    }

    public static void UseNpgsql<TDependency>(this QuartzOptionBuilder builder,
                            Action<QuartzConnectionOptions, TDependency> configure)
                            where TDependency : class
    {
        // The dependencies are resolved from the container when the options are built, and they
        // must be classes, as OptionsBuilder.Configure requires.
        ThrowIfOptionsAreNull(builder, configure);
        RegisterOptions(builder, options => options.Configure(configure));
        UseNpgsqlStore(builder);
    }

    public static void UseNpgsql<TDep1, TDep2>(this QuartzOptionBuilder builder,
                            Action<QuartzConnectionOptions, TDep1, TDep2> configure)
                            where TDep1 : class
                            where TDep2 : class
    {
        ThrowIfOptionsAreNull(builder, configure);
        RegisterOptions(builder, options => options.Configure(configure));
        UseNpgsqlStore(builder);
    }

    private static void RegisterOptions(QuartzOptionBuilder builder,
                                        Func<OptionsBuilder<QuartzConnectionOptions>, OptionsBuilder<QuartzConnectionOptions>> configure)
    {
        // Validation runs the IValidatableObject checks of QuartzConnectionOptions, and
        // ValidateOnStart makes an invalid connection string or batch value stop host startup
        // instead of failing on first use.
        configure(builder.ServiceCollection.AddOptions<QuartzConnectionOptions>())
                            .ValidateDataAnnotations()
                            .ValidateOnStart();

        // Настройки AdoJobStore
        builder.ServiceCollection.AddOptions<AdoJobStoreOptions>()
                                    .PostConfigure<IOptions<QuartzConnectionOptions>>((store, connection) =>
                                    {
                                        // The threshold is given in milliseconds, so the default
                                        // 60000 becomes one minute.
                                        store.MisfireThreshold = TimeSpan.FromMilliseconds(connection.Value.MisfireThreshold);

                                        // Любой Batch больше чем 1 будет требовать лок
                                        store.AcquireTriggersWithinLock = connection.Value.WithinLock;
                                    });

        // Настройки Подключения
        builder.ServiceCollection.AddOptions<PersistenceSchedulerOptions>()
                                    .PostConfigure<IOptions<QuartzConnectionOptions>>((scheduler, connection) =>
                                    {
                                        // Настройка внутренней обертки
                                        scheduler.RetryCounts = connection.Value.RetryCounts;
                                        // PostConfigure runs after every Configure step, so these
                                        // copies see the final values; for example, BatchMaxCount
                                        // 4 arrives here as 4 and later becomes MaxBatchSize 4.
                                        scheduler.BatchMaxCount = connection.Value.BatchMaxCount;
                                        scheduler.BatchTimeWindow = connection.Value.BatchTimeWindow;
                                        scheduler.WaitInterval = connection.Value.WaitInterval;
                                    });
    }

    private static void UseNpgsqlStore(QuartzOptionBuilder builder)
    {
        builder.UseStore(quartz =>
        {
            quartz.UsePersistentStore(store =>
            {
                store.UsePostgres(source =>
                {
                    // The options are read only when Quartz builds the data source, so the
                    // validated, fully configured connection string is used rather than a value
                    // captured at registration.
                    source.DataSourceFactory = provider =>
                    {
                        QuartzConnectionOptions quartzConnectionOptions = provider.GetRequiredService<IOptions<QuartzConnectionOptions>>().Value;
                        return Npgsql.NpgsqlDataSource.Create(quartzConnectionOptions.ConnectionString);
                    };
                });

                // Job data maps are stored with the System.Text.Json serializer.
                store.UseSystemTextJsonSerializer();

                // Некластерный вариант необходимо отключить
                store.UseClustering();

                // Позволити Quartz Создавать структуру таблиц
                store.ProvisionSchema();
            });
        });
    }

    private static void ThrowIfOptionsAreNull<TBuilder, TConfigure>(TBuilder builder, TConfigure configure)
    {
        // EqualityComparer's default lets one generic check serve any argument type; for delegates
        // and class builders the default is null, so this is a null check.
        if (EqualityComparer<TBuilder>.Default.Equals(builder, default))
        {
            throw new ArgumentNullException("Входное значение `builder` не может быть null или пустым");
        }

        if (EqualityComparer<TConfigure>.Default.Equals(configure, default))
        {
            throw new ArgumentNullException("Входное значение `configure` не может быть null или пустым");
        }
    }
}
