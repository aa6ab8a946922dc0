using System.Linq.Expressions;

namespace Elladex.Persistence.Scheduler;

/// <summary>
/// Enqueues a call on the caller's service as a background job that runs once, as soon as it can.
/// </summary>
public interface IPersistenceScheduler
{
    Task EnqueueAsync<TService>(Expression<Action<TService>> method, CancellationToken cancellationToken = default) where TService : notnull;

    Task EnqueueAsync<TService>(Expression<Func<TService, Task>> method, CancellationToken cancellationToken = default) where TService : notnull;
}
