/*
 * Turns a lambda call on a service into a one-shot Quartz job. Each public overload picks the job
 * class from the lambda's shape, and both go through ScheduleAsync. That method fetches the
 * scheduler, refuses one that is shutting down or shut down, and converts the lambda to its
 * Remote.Linq form before serializing it. It then schedules the job with a trigger of its own.
 */
using System.Linq.Expressions;
using Quartz;
using Remote.Linq;
using Elladex.Persistence.Scheduler.Exceptions;
using Elladex.Persistence.Scheduler.Jobs;
using Elladex.Persistence.Scheduler.Serializers;

namespace Elladex.Persistence.Scheduler;

/// <summary>
/// Serializes the call into the job's data under "MethodName" and schedules the job to start now.
/// </summary>
internal sealed class DefaultPersistenceScheduler : IPersistenceScheduler
{
    private const string ShutdownMessage = "Планировщик остановлен: задача не может быть поставлена в очередь";

    private readonly ISchedulerFactory _schedulerFactory;
    private readonly ISerializer _serializer;

    public DefaultPersistenceScheduler(ISchedulerFactory schedulerFactory, ISerializer serializer)
    {
        _schedulerFactory = schedulerFactory;
        _serializer = serializer;
    }

    public Task EnqueueAsync<TService>(Expression<Action<TService>> method, CancellationToken cancellationToken = default) where TService : notnull
    {
        return ScheduleAsync<ActionJob<TService>>(method, cancellationToken);
    }

    public Task EnqueueAsync<TService>(Expression<Func<TService, Task>> method, CancellationToken cancellationToken = default) where TService : notnull
    {
        return ScheduleAsync<FuncTaskJob<TService>>(method, cancellationToken);
    }

    /// <summary>
    /// TJob is ActionJob for void calls and FuncTaskJob for Task-returning calls. The serialized
    /// string must match what that job class expects.
    /// </summary>
    private async Task ScheduleAsync<TJob>(LambdaExpression method, CancellationToken cancellationToken) where TJob : IJob
    {
        ArgumentNullException.ThrowIfNull(method);

        IScheduler scheduler;

        try
        {
            // Quartz 4's factory throws instead of handing back a scheduler that has been shut down.
            scheduler = await _schedulerFactory.GetScheduler(cancellationToken);
        }
        catch (SchedulerException e)
        {
            // Wrapping the Quartz error lets callers catch one exception type for both shutdown
            // paths, while the inner exception keeps the cause.
            throw new SchedulerShutdownException(ShutdownMessage, e);
        }

        // A scheduler that is built but not yet started still takes the job and runs it once started.
        if (scheduler.Status is SchedulerStatus.ShuttingDown or SchedulerStatus.Shutdown)
        {
            throw new SchedulerShutdownException(ShutdownMessage);
        }

        string methodCall = _serializer.Serialize(method.ToRemoteLinqExpression());

        // Each enqueue gets a fresh GUID in "N" format (32 hex digits, no dashes), so two
        // identical calls still become two separate jobs rather than clashing on identity.
        IJobDetail job = JobBuilder.Create<TJob>()
                                   .WithIdentity(Guid.NewGuid().ToString("N"))
                                   .UsingJobData("MethodName", methodCall)
                                   .Build();

        // The trigger gets its own GUID, separate from the job's.
        ITrigger trigger = TriggerBuilder.Create()
                                         .WithIdentity(Guid.NewGuid().ToString("N"))
                                         .StartNow()
                                         .Build();

        await scheduler.ScheduleJob(job, trigger, cancellationToken: cancellationToken);
    }
}
