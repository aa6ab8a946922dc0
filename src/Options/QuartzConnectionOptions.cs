/*
 * Connection settings for the PostgreSQL store, inheriting the scheduler settings so batch and
 * retry values are set in one place. Validation adds to the base errors: the string must be
 * present, parse as an Npgsql string, set No Reset On Close=true and state a maximum pool size.
 */
using Npgsql;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;

namespace Elladex.Persistence.Scheduler.Options;

public class QuartzConnectionOptions : PersistenceSchedulerOptions
{
    // No Reset On Close=true нужен из-за пулера: Npgsql при каждом Close шлет DISCARD ALL, а Odyssey это
    // не пропускает и рвет соединение. Maximum Pool Size задает клиентский предел, он не должен быть больше
    // лимита роли в пулере.
    private static readonly string[] _poolSizeKeywords = ["Maximum Pool Size", "MaxPoolSize", "Max Pool Size"];

    public string ConnectionString { get; set; }

    public int MisfireThreshold { get; set; } = 60000;

    /// <summary>
    /// Batches larger than one trigger need the store lock: BatchMaxCount 1 gives false, 3 gives
    /// true.
    /// </summary>
    internal bool WithinLock => BatchMaxCount > 1;

    public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        List<ValidationResult> errors = [.. base.Validate(validationContext)];

        if (string.IsNullOrWhiteSpace(ConnectionString))
        {
            errors.Add(new ValidationResult("Входное значение `ConnectionString` не может быть null или пустым"));
        }

        // An empty string gets a single error and skips parsing, so it never also reports a parse
        // error.
        if (!string.IsNullOrWhiteSpace(ConnectionString))
        {
            ValidateConnectionString(errors);
        }

        return errors;
    }

    private void ValidateConnectionString(List<ValidationResult> errors)
    {
        NpgsqlConnectionStringBuilder builder;

        try
        {
            builder = new NpgsqlConnectionStringBuilder(ConnectionString);
        }
        catch (ArgumentException ex)
        {
            errors.Add(new ValidationResult($"Значение `ConnectionString` не разобрано: {ex.Message}"));
            // After a parse failure the remaining checks are skipped, since there is no builder to
            // inspect.
            return;
        }

        if (!builder.NoResetOnClose)
        {
            errors.Add(new ValidationResult("Значение `ConnectionString` должно содержать `No Reset On Close=true`: иначе Npgsql шлёт `DISCARD ALL`, который пулер Odyssey не пропускает"));
        }

        // A plain builder holds only the keys written in the string, looked up case-insensitively,
        // so this requires the limit to be stated rather than left at its default.
        DbConnectionStringBuilder raw = new() { ConnectionString = ConnectionString };

        if (!_poolSizeKeywords.Any(raw.ContainsKey))
        {
            errors.Add(new ValidationResult("Значение `ConnectionString` должно содержать `Maximum Pool Size`: клиентский предел соединений не должен превышать лимит роли в пулере"));
        }
    }
}
