/*
 * Holds the service collection and one store callback that AddQuartzScheduler applies; without
 * UseStore the in-memory store is used.
 */
using Microsoft.Extensions.DependencyInjection;
using Quartz;

namespace Elladex.Persistence.Scheduler.Builders.Options;

public class QuartzOptionBuilder
{
    public QuartzOptionBuilder(IServiceCollection serviceCollection)
    {
        ServiceCollection = serviceCollection;
    }

    public IServiceCollection ServiceCollection { get; }

    internal Action<IQuartzBuilder>? StoreConfigurator { get; private set; }

    public QuartzOptionBuilder UseStore(Action<IQuartzBuilder> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        // A later call replaces the earlier callback, so the last store chosen wins.
        StoreConfigurator = configure;
        return this;
    }
}
