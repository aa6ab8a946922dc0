/*
 * Contract for deciding, after a job fails, whether and when it runs again.
 */
using Quartz;

namespace Elladex.Persistence.Scheduler.Recovery;

internal interface IJobRecovery
{
    Task RescheduleJobAsync(IJobExecutionContext context, string methodDescription, CancellationToken cancellationToken = default);
}
