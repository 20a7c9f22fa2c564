namespace Brimezo.Server.Services.Observability;

/// <summary>Umbrales de la sección <c>PerformanceMonitoring</c> de la configuración.</summary>
public sealed class PerformanceMonitoringOptions
{
    /// <summary>Un comando SQL que tarda esto o más cuenta como lento y se registra.</summary>
    public double SlowDatabaseCommandMilliseconds { get; set; } = 500;

    /// <summary>Una solicitud HTTP que tarda esto o más cuenta como lenta.</summary>
    public double SlowRequestMilliseconds { get; set; } = 2000;
}
