/*
 * Runs a stored call of a void service method. The job data holds a serialized Remote.Linq lambda
 * under MethodName, which is deserialized, compiled and invoked on a TService resolved from a
 * fresh scope. If the call throws, the error is logged and IJobRecovery decides whether to
 * schedule another attempt.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;
using Remote.Linq;
using Elladex.Persistence.Scheduler.Recovery;
using Elladex.Persistence.Scheduler.Serializers;
using Elladex.Persistence.Scheduler.Utilities;

namespace Elladex.Persistence.Scheduler.Jobs;

/// <summary>
/// Persisting job data keeps the retry counter that recovery writes between runs, and the same job
/// never runs concurrently.
/// </summary>
[PersistJobDataAfterExecution, DisallowConcurrentExecution]
internal sealed class ActionJob<TService> : IJob where TService : notnull
{
    private readonly IJobRecovery _recovery;
    private readonly ISerializer _serializer;
    private readonly IServiceProvider _provider;
    private readonly ILogger<ActionJob<TService>> _logger;

    public ActionJob(ISerializer serializer,
                     IJobRecovery recovery,
                     IServiceProvider provider,
                     ILogger<ActionJob<TService>> logger)
    {
        _logger = logger;
        _recovery = recovery;
        _provider = provider;
        _serializer = serializer;
    }
    public ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken = default)
    {
        string serializedExpression = context.JobDetail.JobDataMap.GetString("MethodName")!;

        Remote.Linq.Expressions.LambdaExpression methodCall = _serializer.Deserialize<Remote.Linq.Expressions.LambdaExpression>(serializedExpression)!;

        // If the lambda is not an Action<TService>, the cast yields null and the job completes
        // without calling anything.
        System.Linq.Expressions.Expression<Action<TService>>? method = methodCall.ToLinqExpression() as System.Linq.Expressions.Expression<Action<TService>>;

        using IServiceScope scope = _provider.CreateScope();

        try
        {
            // Only the compile and the call sit inside the try, so errors while reading or
            // deserializing the job data propagate to Quartz without recovery.
            method?.Compile().Invoke(scope.ServiceProvider.GetRequiredService<TService>());
        }
        catch (Exception e)
        {
            string methodDescription = $"{typeof(TService).Name}.{ExpressionInfoHelper.GetMemberName(method!)}";

            _logger.LogError(e, $"Фоновая задача `{methodDescription}` завершилась с ошибкой.");

            return new ValueTask(_recovery.RescheduleJobAsync(context, methodDescription, cancellationToken));
        }

        return ValueTask.CompletedTask;
    }
}
