namespace Brimezo.Server.Services.Observability;

/// <summary>
/// Trabajo de base de datos de una solicitud en curso (lo guarda
/// <see cref="PerformanceMetrics.BeginRequest"/> en HttpContext.Items). Los comandos de una misma
/// solicitud pueden registrarse desde varios hilos, por eso se suma con Interlocked.
/// </summary>
public sealed class RequestPerformanceState
{
    private long _commandCount;
    private long _failedCount;
    private long _totalDurationTicks;

    public void RecordDatabaseCommand(TimeSpan duration, bool failed)
    {
        Interlocked.Increment(ref _commandCount);
        if (failed) Interlocked.Increment(ref _failedCount);
        Interlocked.Add(ref _totalDurationTicks, duration.Ticks);
    }

    public RequestDatabaseSnapshot Snapshot() => new(
        Interlocked.Read(ref _commandCount),
        Interlocked.Read(ref _failedCount),
        Interlocked.Read(ref _totalDurationTicks));
}

public readonly record struct RequestDatabaseSnapshot(long CommandCount, long FailedCount, long TotalDurationTicks);
