/*
 * Exception type derived from BaseQuartzException that carries only a message and an optional
 * inner exception, with no extra data.
 */
namespace Elladex.Persistence.Scheduler.Exceptions;

public sealed class SchedulerShutdownException : BaseQuartzException
{
    public SchedulerShutdownException() { }
    public SchedulerShutdownException(string message) : base(message) { }
    public SchedulerShutdownException(string message, Exception innerException) : base(message, innerException) { }
}
