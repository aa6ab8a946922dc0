/*
 * Scheduler settings checked at startup. RetryCounts may be null, meaning no retries, but
 * otherwise must be positive, and BatchMaxCount must be positive. BatchTimeWindow is in
 * milliseconds and WaitInterval is the delay before a retry.
 */
using System.ComponentModel.DataAnnotations;

namespace Elladex.Persistence.Scheduler.Options;

public class PersistenceSchedulerOptions : IValidatableObject
{
    public int? RetryCounts { get; set; }

    public int BatchMaxCount { get; set; } = 1;

    public int BatchTimeWindow { get; set; }

    public TimeSpan WaitInterval { get; set; } = TimeSpan.FromSeconds(5);

    public virtual IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (RetryCounts is { } retry && retry <= 0)
        {
            yield return new ValidationResult("Входное значение `RetryCounts` должно быть больше чем `0`");
        }

        if (BatchMaxCount <= 0)
        {
            yield return new ValidationResult("Входное значение `BatchMaxCount` должно быть больше чем `0`");
        }
    }
}
