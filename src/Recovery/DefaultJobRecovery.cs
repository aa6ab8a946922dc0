using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Quartz;
using Elladex.Persistence.Scheduler.Options;

namespace Elladex.Persistence.Scheduler.Recovery;

/// <summary>
/// Reschedules a failed job after WaitInterval, counting attempts in the job's data map.
/// </summary>
internal sealed class DefaultJobRecovery : IJobRecovery
{
    private readonly ILogger<DefaultJobRecovery> _logger;
    private readonly IOptions<PersistenceSchedulerOptions> _options;

    public DefaultJobRecovery(ILogger<DefaultJobRecovery> logger, IOptions<PersistenceSchedulerOptions> options)
    {
        _logger = logger;
        _options = options;
    }
    /// <summary>
    /// The counter lives in JobDataMap and persists between runs only because the job types carry
    /// PersistJobDataAfterExecution.
    /// </summary>
    public Task RescheduleJobAsync(IJobExecutionContext context, string methodDescription, CancellationToken cancellationToken = default)
    {
        // Если Retry, не нужно, выходим
        if (!_options.Value.RetryCounts.HasValue)
        {
            // A null RetryCounts turns retrying off, so a failure is only logged by the job.
            return Task.CompletedTask;
        }

        // Получаем кол-во попыток
        int countRetry = context.JobDetail.JobDataMap.TryGetValue("RetryCounts", out object? value) ? Convert.ToInt32(value) : 0;

        // Если достигли лимита попыток восстановления, игнорим
        if (countRetry >= _options.Value.RetryCounts.Value)
        {
            _logger.LogError($"Исчерпано кол-во попыток перезапуска для задачи `{methodDescription}`. Кол-во попыток: `{_options.Value.RetryCounts}`");
            // Once the stored counter reaches RetryCounts, the job is left without a new
            // trigger.
            return Task.CompletedTask;
        }

        // Запоминаем кол-во попыток
        context.JobDetail.JobDataMap["RetryCounts"] = ++countRetry;

        // Создаем триггер на TimeWindow и ставим в общую группу, чтобы уходило в AdoJobStore
        ITrigger trigger = TriggerBuilder.Create().WithIdentity(Guid.NewGuid().ToString("N"), "FailTriggerGroup")
                                                  .StartAt(DateTimeOffset.UtcNow.Add(_options.Value.WaitInterval))
                                                  .Build();

        _logger.LogInformation($"Попытка запланировать задачу `{methodDescription}` через заданный интервал `{_options.Value.WaitInterval}`.");

        // Replacing the trigger that just fired keeps the job to a single pending retry trigger.
        return context.Scheduler.RescheduleJob(context.Trigger.Key, trigger, cancellationToken).AsTask();
    }
}
