/*
 * Creates Quartz job instances by resolving the job's type from the service provider it was given,
 * so job classes get their constructor dependencies injected; an unregistered type makes
 * resolution throw. When a job is returned, it is disposed only if it implements IDisposable.
 */
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Extensibility;

namespace Elladex.Persistence.Scheduler.Factories.QuartzJobFactory;

internal sealed class DefaultJobFactory : IJobFactory
{
    private readonly IServiceProvider _provider;

    public DefaultJobFactory(IServiceProvider provider)
    {
        _provider = provider;
    }

    public ValueTask<JobScope> CreateJob(TriggerFiredBundle bundle, IScheduler scheduler, CancellationToken cancellationToken = default)
    {
        IJob instance = (IJob)_provider.GetRequiredService(bundle.JobDetail.JobType.Type);
        return ValueTask.FromResult(new JobScope(instance));
    }

    public ValueTask ReturnJob(JobScope scope, CancellationToken cancellationToken = default)
    {
        (scope.Job as IDisposable)?.Dispose();
        return ValueTask.CompletedTask;
    }
}
