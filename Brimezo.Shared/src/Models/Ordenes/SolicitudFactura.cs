/*
 * Tracks a request to issue an electronic invoice for an Orden, with its status, error message and
 * log lines. SolicitudFacturaRequest carries the fields a caller supplies to start one, and
 * SolicitudReemisionCFDIRequest carries only a ComprobanteId.
 */
namespace Brimezo.Shared.Models.Ordenes;

public class SolicitudFactura
{
    public Guid SolicitudFacturaId { get; set; }
    public Guid OrdenId { get; set; }
    public string? UserId { get; set; }

    public bool Pruebas { get; set; }

    public string? UsoCfdi { get; set; }
    public Guid? SustituyeComprobanteId { get; set; }

    public EstadoFacturacion Estatus { get; set; }
    public string? MensajeError { get; set; }

    public DateTime FechaCreacion { get; set; }
    public DateTime? FechaActualizacion { get; set; }
    /// <summary>
    /// Starts as an empty list, so log lines can be appended without first checking for null.
    /// </summary>
    public List<string> Logs { get; set; } = [];
}

public class SolicitudFacturaRequest
{
    public Guid OrdenId { get; set; }
    public bool Pruebas { get; set; }

    public string? UsoCfdi { get; set; }
    public Guid? SustituyeComprobanteId { get; set; }
}

public class SolicitudReemisionCFDIRequest
{
    public Guid ComprobanteId { get; set; }
}
