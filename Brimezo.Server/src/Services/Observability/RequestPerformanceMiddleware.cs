using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

namespace Brimezo.Server.Services.Observability;

/// <summary>
/// Mide cada solicitud: abre su estado antes de ejecutar el resto del pipeline (para que los
/// comandos SQL se le acrediten) y al terminar la registra bajo su plantilla de ruta, no la ruta
/// literal, para que los ids no creen una entrada por solicitud. Va después de UseRouting.
/// </summary>
public sealed class RequestPerformanceMiddleware
{
    private readonly RequestDelegate _next;
    private readonly PerformanceMetrics _metrics;
    private readonly PerformanceMonitoringOptions _options;

    public RequestPerformanceMiddleware(RequestDelegate next, PerformanceMetrics metrics,
        IOptions<PerformanceMonitoringOptions> options)
    {
        _next = next;
        _metrics = metrics;
        _options = options.Value;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var state = _metrics.BeginRequest(context);
        var inicio = Stopwatch.GetTimestamp();
        var statusCode = StatusCodes.Status500InternalServerError;
        try
        {
            await _next(context);
            statusCode = context.Response.StatusCode;
        }
        finally
        {
            var duration = Stopwatch.GetElapsedTime(inicio);
            var route = (context.GetEndpoint() as RouteEndpoint)?.RoutePattern.RawText;
            _metrics.RecordRequest(context.Request.Method, route, statusCode, duration, state,
                duration.TotalMilliseconds >= _options.SlowRequestMilliseconds);
        }
    }
}
