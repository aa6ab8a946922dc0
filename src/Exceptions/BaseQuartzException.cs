/*
 * Common base for the scheduler's exceptions, so callers can catch all of them with one catch
 * clause.
 */
namespace Elladex.Persistence.Scheduler.Exceptions;

public class BaseQuartzException : Exception
{
    public BaseQuartzException() { }
    public BaseQuartzException(string message) : base(message) { }
    public BaseQuartzException(string message, Exception innerException) : base(message, innerException) { }
}
