/*
 * Keeps two views of performance: System.Diagnostics.Metrics counters and histograms for external
 * listeners, and lock-free in-process accumulators that Snapshot turns into DTOs. BeginRequest
 * stores a per-request state in HttpContext.Items. RecordDatabaseCommand finds that state through
 * CurrentRequest to tally the request's database work. RecordRequest reads the state at the end
 * and adds it to the route's totals. BeginRequest must therefore run before a request's commands,
 * and RecordRequest after them. Totals accumulate from when this instance was created.
 */
using Microsoft.AspNetCore.Http;
using Brimezo.Shared.DTOs.Monitor;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace Brimezo.Server.Services.Observability;

public sealed class PerformanceMetrics
{
    public const string MeterName = "Brimezo.Server.Performance";
    private const string RequestStateKey = "Brimezo.Performance.RequestState";

    /// <summary>
    /// The meter and instruments are static and shared by every instance, while the accumulators
    /// below belong to each instance.
    /// </summary>
    private static readonly Meter Meter = new(MeterName, "1.0.0");
    private static readonly Counter<long> RequestCounter = Meter.CreateCounter<long>(
        "brimezo.server.requests", unit: "{request}");
    private static readonly Histogram<double> RequestDuration = Meter.CreateHistogram<double>(
        "brimezo.server.request.duration", unit: "ms");
    private static readonly Counter<long> DatabaseCommandCounter = Meter.CreateCounter<long>(
        "brimezo.database.commands", unit: "{command}");
    private static readonly Histogram<double> DatabaseCommandDuration = Meter.CreateHistogram<double>(
        "brimezo.database.command.duration", unit: "ms");

    private readonly DateTime _startedUtc = DateTime.UtcNow;
    private readonly MetricAccumulator _requests = new();
    private readonly MetricAccumulator _databaseCommands = new();
    /// <summary>
    /// One accumulator per method and route pair; entries are never removed, so the map grows with
    /// the number of distinct routes seen.
    /// </summary>
    private readonly ConcurrentDictionary<RouteMetricKey, RouteMetricAccumulator> _routes = new();

    public RequestPerformanceState BeginRequest(HttpContext context)
    {
        var state = new RequestPerformanceState();
        // Any earlier state stored on the same context is replaced.
        context.Items[RequestStateKey] = state;
        return state;
    }

    /// <summary>
    /// This returns null for a null context, a missing key or a value of another type.
    /// </summary>
    public RequestPerformanceState? CurrentRequest(HttpContext? context)
        => context?.Items.TryGetValue(RequestStateKey, out var value) == true
            ? value as RequestPerformanceState
            : null;

    public void RecordRequest(string method, string route, int statusCode, TimeSpan duration,
        RequestPerformanceState? state, bool slow)
    {
        // Methods are upper-cased so that "get" and "GET" share one route key; blank inputs fall
        // into fixed placeholder buckets.
        method = string.IsNullOrWhiteSpace(method) ? "UNKNOWN" : method.ToUpperInvariant();
        route = string.IsNullOrWhiteSpace(route) ? "(sin ruta)" : route;
        // Only 5xx responses count as failed, so 4xx responses do not.
        var failed = statusCode >= StatusCodes.Status500InternalServerError;
        // Without request state, the default snapshot supplies zero commands and zero database
        // time.
        var databaseSnapshot = state?.Snapshot() ?? default;

        _requests.Record(duration, failed, slow);
        // GetOrAdd may build a spare accumulator under contention, but only one is stored and
        // recorded into.
        _routes.GetOrAdd(new RouteMetricKey(method, route), _ => new RouteMetricAccumulator())
            .Record(duration, failed, slow, databaseSnapshot.CommandCount,
                databaseSnapshot.TotalDurationTicks);

        var tags = new TagList
        {
            { "http.request.method", method },
            { "http.route", route },
            { "http.response.status_code", statusCode }
        };
        RequestCounter.Add(1, tags);
        RequestDuration.Record(duration.TotalMilliseconds, tags);
    }

    public void RecordDatabaseCommand(string operation, TimeSpan duration, bool failed,
        bool slow, HttpContext? httpContext)
    {
        operation = string.IsNullOrWhiteSpace(operation) ? "unknown" : operation;
        _databaseCommands.Record(duration, failed, slow);
        // The command is credited to a request only when BeginRequest ran for the current context.
        CurrentRequest(httpContext)?.RecordDatabaseCommand(duration, failed);

        var tags = new TagList
        {
            { "db.system.name", "mssql" },
            { "db.operation.name", operation }
        };
        // The error.type tag is present only on failures, so successful commands carry two tags.
        if (failed) tags.Add("error.type", "database_command");
        DatabaseCommandCounter.Add(1, tags);
        DatabaseCommandDuration.Record(duration.TotalMilliseconds, tags);
    }

    public RendimientoDTO Snapshot()
    {
        return new RendimientoDTO
        {
            DesdeUtc = _startedUtc,
            GeneradoUtc = DateTime.UtcNow,
            Solicitudes = _requests.Snapshot(),
            ComandosBaseDatos = _databaseCommands.Snapshot(),
            Rutas = _routes
                .Select(x => x.Value.Snapshot(x.Key.Method, x.Key.Route))
                .OrderByDescending(x => x.PromedioMs)
                .ThenByDescending(x => x.Cantidad)
                .ToList()
        };
    }

    /// <summary>
    /// Compare-and-swap loop that raises target only while candidate is larger. Example: target 10,
    /// candidate 15, and another thread writes 20 meanwhile; the swap sees 20, and the loop stops
    /// because 15 &lt; 20.
    /// </summary>
    private static void UpdateMaximum(ref long target, long candidate)
    {
        var original = Interlocked.Read(ref target);
        while (candidate > original)
        {
            var observed = Interlocked.CompareExchange(ref target, candidate, original);
            if (observed == original) break;
            original = observed;
        }
    }

    /// <summary>
    /// Rounds to two decimals; for example, 12345 ticks is 1.2345 ms, which becomes 1.23.
    /// </summary>
    private static double Milliseconds(long ticks)
        => Math.Round(TimeSpan.FromTicks(ticks).TotalMilliseconds, 2);

    private readonly record struct RouteMetricKey(string Method, string Route);

    private class MetricAccumulator
    {
        /// <summary>
        /// These are fields rather than properties so they can be passed by ref to Interlocked, and
        /// they are protected so the route subclass shares them.
        /// </summary>
        protected long Count;
        protected long Failed;
        protected long Slow;
        protected long TotalDurationTicks;
        protected long MaximumDurationTicks;

        public void Record(TimeSpan duration, bool failed, bool slow)
        {
            Interlocked.Increment(ref Count);
            if (failed) Interlocked.Increment(ref Failed);
            if (slow) Interlocked.Increment(ref Slow);
            Interlocked.Add(ref TotalDurationTicks, duration.Ticks);
            UpdateMaximum(ref MaximumDurationTicks, duration.Ticks);
        }

        public MetricaRendimientoDTO Snapshot()
        {
            // Each counter is read separately, so under load one snapshot can mix values from
            // slightly different moments.
            var count = Interlocked.Read(ref Count);
            var total = Interlocked.Read(ref TotalDurationTicks);
            return new MetricaRendimientoDTO
            {
                Cantidad = count,
                Fallidas = Interlocked.Read(ref Failed),
                Lentas = Interlocked.Read(ref Slow),
                PromedioMs = Milliseconds(count == 0 ? 0 : total / count),
                MaximoMs = Milliseconds(Interlocked.Read(ref MaximumDurationTicks))
            };
        }
    }

    private sealed class RouteMetricAccumulator : MetricAccumulator
    {
        private long _databaseCommandCount;
        private long _databaseDurationTicks;

        public void Record(TimeSpan duration, bool failed, bool slow,
            long databaseCommandCount, long databaseDurationTicks)
        {
            // This calls the three-argument base Record, so route totals stay consistent with the
            // shared counters.
            Record(duration, failed, slow);
            Interlocked.Add(ref _databaseCommandCount, databaseCommandCount);
            Interlocked.Add(ref _databaseDurationTicks, databaseDurationTicks);
        }

        public RendimientoRutaDTO Snapshot(string method, string route)
        {
            var metric = Snapshot();
            var count = metric.Cantidad;
            return new RendimientoRutaDTO
            {
                Metodo = method,
                Ruta = route,
                Cantidad = count,
                Fallidas = metric.Fallidas,
                Lentas = metric.Lentas,
                PromedioMs = metric.PromedioMs,
                MaximoMs = metric.MaximoMs,
                PromedioComandosBaseDatos = count == 0
                    ? 0
                    : Math.Round(Interlocked.Read(ref _databaseCommandCount) / (double)count, 2),
                PromedioBaseDatosMs = count == 0
                    ? 0
                    : Milliseconds(Interlocked.Read(ref _databaseDurationTicks) / count)
            };
        }
    }
}
