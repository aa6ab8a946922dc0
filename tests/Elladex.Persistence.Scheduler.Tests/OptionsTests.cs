/*
 * Checks the rules on the PostgreSQL connection options. A host whose connection string lacks No
 * Reset On Close=true fails to start. Each invalid value gives exactly one validation error with a
 * known message fragment. Values given through UseNpgsql reach the Quartz scheduler, ADO job store
 * and persistence options.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Quartz;
using Elladex.Persistence.Scheduler.Extensions;
using Elladex.Persistence.Scheduler.Options;

namespace Elladex.Persistence.Scheduler.Tests;

public class OptionsTests
{
    /// <summary>
    /// Has both No Reset On Close=true and Maximum Pool Size, so rows that reuse it can break one
    /// other rule at a time.
    /// </summary>
    private const string ValidConnectionString = "Host=127.0.0.1;No Reset On Close=true;Maximum Pool Size=5";

    [Fact]
    public async Task StartFailsWithoutNoResetOnClose()
    {
        using IHost host = Recorder.BuildHost(new Recorder(), builder => builder.UseNpgsql(options =>
            options.ConnectionString = "Host=127.0.0.1;Maximum Pool Size=5"));

        // Options whose PostConfigure reads the connection options fail with them, so several
        // validation errors come wrapped in one AggregateException.
        Exception error = await Assert.ThrowsAnyAsync<Exception>(() => host.StartAsync());
        // A single failure may arrive unwrapped, so it is put in a one-item sequence and the same
        // check runs on every error.
        IEnumerable<Exception> errors = error is AggregateException aggregate ? aggregate.InnerExceptions : [error];
        Assert.All(errors, inner => Assert.Contains("No Reset On Close=true", Assert.IsType<OptionsValidationException>(inner).Message));
    }

    /// <summary>
    /// Each row breaks one rule and names a fragment of its single message, and the last row
    /// expects none. RetryCounts 0 fails while 1 and null pass, BatchMaxCount 0 fails, and an
    /// unparsable string gives only the parse error.
    /// </summary>
    [Theory]
    [InlineData(" ", null, 1, "`ConnectionString` не может")]
    [InlineData("Host=127.0.0.1;Unknown Key=1", null, 1, "не разобрано")]
    [InlineData("Host=127.0.0.1;No Reset On Close=true", null, 1, "`Maximum Pool Size`")]
    [InlineData(ValidConnectionString, 0, 1, "`RetryCounts`")]
    [InlineData(ValidConnectionString, null, 0, "`BatchMaxCount`")]
    [InlineData(ValidConnectionString, 1, 1, null)]
    public void ConnectionOptionsRules(string connectionString, int? retryCounts, int batchMaxCount, string? error)
    {
        QuartzConnectionOptions options = new() { ConnectionString = connectionString, RetryCounts = retryCounts, BatchMaxCount = batchMaxCount };

        // Validate is called directly, without a host, so only the object's own rules run.
        List<ValidationResult> errors = [.. options.Validate(new ValidationContext(options))];

        if (error is null)
        {
            Assert.Empty(errors);
        }
        else
        {
            Assert.Contains(error, Assert.Single(errors).ErrorMessage);
        }
    }

    [Fact]
    public void UseNpgsqlValuesReachQuartz()
    {
        using IHost host = Recorder.BuildHost(new Recorder(), builder => builder.UseNpgsql(options =>
        {
            options.ConnectionString = ValidConnectionString;
            options.BatchMaxCount = 4;
            options.BatchTimeWindow = 500;
            options.MisfireThreshold = 30000;
            options.RetryCounts = 3;
            options.WaitInterval = TimeSpan.FromSeconds(2);
        }));

        QuartzSchedulerOptions scheduler = host.Services.GetRequiredService<IOptions<QuartzSchedulerOptions>>().Value;
        AdoJobStoreOptions store = host.Services.GetRequiredService<IOptions<AdoJobStoreOptions>>().Value;
        PersistenceSchedulerOptions persistence = host.Services.GetRequiredService<IOptions<PersistenceSchedulerOptions>>().Value;

        // BatchMaxCount 4 becomes MaxBatchSize 4, and BatchTimeWindow 500 becomes a 500 ms
        // fire-ahead window.
        Assert.Equal((4, TimeSpan.FromMilliseconds(500)), (scheduler.MaxBatchSize, scheduler.BatchTriggerAcquisitionFireAheadTimeWindow));
        // MisfireThreshold 30000 arrives as 30 seconds, and AcquireTriggersWithinLock comes out
        // true though the test never sets it.
        Assert.Equal((TimeSpan.FromSeconds(30), true), (store.MisfireThreshold, store.AcquireTriggersWithinLock));
        // The persistence options keep the same values in their own units.
        Assert.Equal((3, 4, 500, TimeSpan.FromSeconds(2)), (persistence.RetryCounts, persistence.BatchMaxCount, persistence.BatchTimeWindow, persistence.WaitInterval));
    }
}
