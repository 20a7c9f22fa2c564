/*
 * Request and result for cancelling a comprobante.
 */
using System;

namespace Brimezo.Shared.DTOs;

public class CancelarCFDIDTO
{
    public Guid ComprobanteId { get; set; }
    /// <summary>
    /// Motivo is a plain int and FolioSustitucion is optional; nothing here checks them.
    /// </summary>
    public int Motivo { get; set; }
    public Guid? FolioSustitucion { get; set; }
    public bool Pruebas { get; set; }

    // Campos que usan los controladores del servidor.
    public Guid FacturaId { get; set; }
    public string? MotivoCancelacion { get; set; }
    public bool PreferirSatAutoritativo { get; set; }
}

public class CancelarCFDIResultadoDTO
{
    public Guid ComprobanteId { get; set; }
    public bool SolicitudAceptada { get; set; }
    public bool Cancelada { get; set; }
    public string? CodigoSat { get; set; }
    public string? EstadoSat { get; set; }
    public string? EstadoCancelacion { get; set; }
    public string? Mensaje { get; set; }
    /// <summary>
    /// The two Json properties carry the request (its passwords and private key masked) and the
    /// raw response text as strings.
    /// </summary>
    public string? JsonEnviadoMultifacturas { get; set; }
    public string? JsonRecibidoMultifacturas { get; set; }

    // Campos que usan los controladores del servidor.
    public bool Exito { get; set; }
    public Guid Uuid { get; set; }
    public string? MotivoCancelacion { get; set; }
    public DateTime? FechaCancelacion { get; set; }
    public bool Vencida { get; set; }
}
