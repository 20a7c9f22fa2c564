/*
 * EF Core command interceptor that observes every reader, non-query and scalar execution and every
 * failure, in both the sync and async variants. All of them funnel into Record. Record compares
 * the duration EF reports with SlowDatabaseCommandMilliseconds and forwards the measurement to
 * PerformanceMetrics with the current HttpContext, so the command can be credited to the request
 * in progress. It also logs a warning for slow successful commands. Each override returns the
 * result it was given unchanged, so interception only measures and never alters execution.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Options;
using System.Data.Common;

namespace Brimezo.Server.Services.Observability;

public sealed class DatabasePerformanceInterceptor : DbCommandInterceptor
{
    private readonly PerformanceMetrics _metrics;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<DatabasePerformanceInterceptor> _logger;
    private readonly PerformanceMonitoringOptions _options;

    public DatabasePerformanceInterceptor(PerformanceMetrics metrics,
        IHttpContextAccessor httpContextAccessor,
        ILogger<DatabasePerformanceInterceptor> logger,
        IOptions<PerformanceMonitoringOptions> options)
    {
        _metrics = metrics;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
        _options = options.Value;
    }

    public override DbDataReader ReaderExecuted(DbCommand command,
        CommandExecutedEventData eventData, DbDataReader result)
    {
        Record("reader", eventData.Duration, failed: false);
        return result;
    }

    public override ValueTask<DbDataReader> ReaderExecutedAsync(DbCommand command,
        CommandExecutedEventData eventData, DbDataReader result,
        CancellationToken cancellationToken = default)
    {
        Record("reader", eventData.Duration, failed: false);
        // The result is wrapped synchronously, and nothing is awaited on the async path.
        return new ValueTask<DbDataReader>(result);
    }

    public override int NonQueryExecuted(DbCommand command, CommandExecutedEventData eventData,
        int result)
    {
        Record("nonquery", eventData.Duration, failed: false);
        return result;
    }

    public override ValueTask<int> NonQueryExecutedAsync(DbCommand command,
        CommandExecutedEventData eventData, int result,
        CancellationToken cancellationToken = default)
    {
        Record("nonquery", eventData.Duration, failed: false);
        return new ValueTask<int>(result);
    }

    public override object? ScalarExecuted(DbCommand command, CommandExecutedEventData eventData,
        object? result)
    {
        Record("scalar", eventData.Duration, failed: false);
        return result;
    }

    public override ValueTask<object?> ScalarExecutedAsync(DbCommand command,
        CommandExecutedEventData eventData, object? result,
        CancellationToken cancellationToken = default)
    {
        Record("scalar", eventData.Duration, failed: false);
        return new ValueTask<object?>(result);
    }

    public override void CommandFailed(DbCommand command, CommandErrorEventData eventData)
        => Record("failed", eventData.Duration, failed: true);

    public override Task CommandFailedAsync(DbCommand command, CommandErrorEventData eventData,
        CancellationToken cancellationToken = default)
    {
        Record("failed", eventData.Duration, failed: true);
        return Task.CompletedTask;
    }

    private void Record(string operation, TimeSpan duration, bool failed)
    {
        // The threshold is inclusive: with 500 configured, a command taking exactly 500 ms counts
        // as slow, and a threshold of zero marks every command slow.
        var slow = duration.TotalMilliseconds >= _options.SlowDatabaseCommandMilliseconds;
        // Outside a request, for example in a Hangfire job, this is null; the command then counts
        // only toward global totals, and the trace ID is logged as null.
        var httpContext = _httpContextAccessor.HttpContext;
        _metrics.RecordDatabaseCommand(operation, duration, failed, slow, httpContext);
        // Failed commands can still be counted as slow in metrics, but only successful ones
        // produce the warning.
        if (slow && !failed)
            _logger.LogWarning(
                "Comando SQL lento ({Operacion}): {DuracionMs:F1} ms, trace {TraceId}",
                operation, duration.TotalMilliseconds, httpContext?.TraceIdentifier);
    }
}
