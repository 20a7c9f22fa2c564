/*
 * Performance snapshot covering DesdeUtc to GeneradoUtc. It holds one set of counters for
 * requests, one for database commands and a per-route breakdown, all sharing the same metric
 * shape.
 */
namespace Brimezo.Shared.DTOs.Monitor
{
    public class RendimientoDTO
    {
        public DateTime DesdeUtc { get; set; }
        public DateTime GeneradoUtc { get; set; }
        public MetricaRendimientoDTO Solicitudes { get; set; } = default!;
        public MetricaRendimientoDTO ComandosBaseDatos { get; set; } = default!;
        public List<RendimientoRutaDTO> Rutas { get; set; } = default!;
    }

    /// <summary>
    /// Counts of calls, failures and slow calls, with average and maximum duration in milliseconds.
    /// </summary>
    public class MetricaRendimientoDTO
    {
        public long Cantidad { get; set; }
        public long Fallidas { get; set; }
        public long Lentas { get; set; }
        public double PromedioMs { get; set; }
        public double MaximoMs { get; set; }
    }

    /// <summary>
    /// Reuses the base counters for one route and adds its HTTP method, its path and the average
    /// database command count and time.
    /// </summary>
    public class RendimientoRutaDTO : MetricaRendimientoDTO
    {
        public string Metodo { get; set; } = default!;
        public string Ruta { get; set; } = default!;
        public double PromedioComandosBaseDatos { get; set; }
        public double PromedioBaseDatosMs { get; set; }
    }
}
