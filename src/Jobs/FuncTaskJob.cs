/*
 * Asynchronous counterpart of ActionJob: the stored lambda must be a Func<TService, Task>. The
 * returned task is awaited inside the try, so faults raised after its first await are also logged
 * and handed to IJobRecovery.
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
/// Job data persists between runs so the retry counter survives, and one job never runs in parallel
/// with itself.
/// </summary>
[PersistJobDataAfterExecution, DisallowConcurrentExecution]
internal sealed class FuncTaskJob<TService> : IJob where TService : notnull
{
    private readonly IJobRecovery _recovery;
    private readonly ISerializer _serializer;
    private readonly IServiceProvider _provider;
    private readonly ILogger<FuncTaskJob<TService>> _logger;

    public FuncTaskJob(ISerializer serializer,
                       IJobRecovery recovery,
                       IServiceProvider provider,
                       ILogger<FuncTaskJob<TService>> logger)
    {
        _logger = logger;
        _provider = provider;
        _recovery = recovery;
        _serializer = serializer;
    }
    public async ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken = default)
    {
        string serializedExpression = context.JobDetail.JobDataMap.GetString("MethodName")!;

        Remote.Linq.Expressions.LambdaExpression methodCall = _serializer.Deserialize<Remote.Linq.Expressions.LambdaExpression>(serializedExpression)!;

        System.Linq.Expressions.Expression<Func<TService, Task>>? method = methodCall.ToLinqExpression() as System.Linq.Expressions.Expression<Func<TService, Task>>;

        using IServiceScope scope = _provider.CreateScope();

        try
        {
            // The scope stays alive until the awaited task completes, because it is disposed only
            // when Execute returns.
            await method?.Compile().Invoke(scope.ServiceProvider.GetRequiredService<TService>())!;
        }
        catch (Exception e)
        {
            string methodDescription = $"{typeof(TService).Name}.{ExpressionInfoHelper.GetMemberName(method!)}";

            _logger.LogError(e, $"Фоновая задача `{methodDescription}` завершилась с ошибкой.");

            // Awaiting recovery keeps the job running until the new trigger is stored or the retry
            // limit is logged.
            await _recovery.RescheduleJobAsync(context, methodDescription, cancellationToken);
        }
    }
}
