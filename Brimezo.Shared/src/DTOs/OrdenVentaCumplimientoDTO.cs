/*
 * Carries sales-order fulfilment: the result of accepting an order with any reservation
 * shortfalls, a shipment request with carrier details and per-line quantities, the lines still
 * pending shipment, a shipment result and summary, incidents and fulfilment events. Shortfall,
 * pending and shippable quantities are derived from the requested, reserved and shipped amounts on
 * each read.
 */
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Shared.DTOs;

public class FaltanteReservaOrdenDTO
{
    public Guid ArticuloCarritoId { get; set; }
    public Guid ProductoId { get; set; }
    public string? ProductoNombre { get; set; }
    public decimal CantidadSolicitada { get; set; }
    public decimal CantidadReservada { get; set; }
    /// <summary>
    /// Not clamped: requested 10 and reserved 7 gives 3, while reserved 12 gives -2.
    /// </summary>
    public decimal CantidadFaltante => CantidadSolicitada - CantidadReservada;
}

public class AceptarOrdenResultadoDTO
{
    public Guid OrdenId { get; set; }
    public int FolioOrden { get; set; }
    public EstadoCumplimientoOrden EstadoCumplimiento { get; set; }
    public DateTime? FechaEntregaPrometida { get; set; }
    /// <summary>
    /// ReservaCompleta and Faltantes are set separately by the producer; nothing here derives one
    /// from the other.
    /// </summary>
    public bool ReservaCompleta { get; set; }
    public bool RequiereEnvio { get; set; }
    public List<FaltanteReservaOrdenDTO> Faltantes { get; set; } = [];
}

public class EmbarcarOrdenDTO
{
    public string? Transportista { get; set; }
    public string? NumeroGuia { get; set; }
    public string? Servicio { get; set; }
    public decimal? Peso { get; set; }
    public string? Notas { get; set; }
    public Guid? ArchivoEtiquetaId { get; set; }
    /// <summary>
    /// Each line pairs an ArticuloCarritoId with a Cantidad to ship.
    /// </summary>
    public List<EmbarcarOrdenLineaDTO> Lineas { get; set; } = [];
}

public class EmbarcarOrdenLineaDTO
{
    public Guid ArticuloCarritoId { get; set; }
    public decimal Cantidad { get; set; }
}

public class LineaPendienteEnvioOrdenDTO
{
    public Guid ArticuloCarritoId { get; set; }
    public Guid ProductoId { get; set; }
    public string? ProductoNombre { get; set; }
    public decimal CantidadOrdenada { get; set; }
    public decimal CantidadEnviada { get; set; }
    public decimal CantidadReservada { get; set; }
    /// <summary>
    /// Floors at zero: ordered 10 and shipped 12 gives 0 rather than -2.
    /// </summary>
    public decimal CantidadPendiente => Math.Max(0, CantidadOrdenada - CantidadEnviada);
    /// <summary>
    /// Shippable now is the smaller of what is still pending and what is reserved: ordered 10,
    /// shipped 4 and reserved 5 gives min(6, 5) = 5.
    /// </summary>
    public decimal CantidadDisponibleParaEnvio => Math.Min(CantidadPendiente, CantidadReservada);
    /// <summary>
    /// CantidadAEnviar is settable and separate from the derived quantities; nothing here limits it
    /// to CantidadDisponibleParaEnvio.
    /// </summary>
    public decimal CantidadAEnviar { get; set; }

    // Campos que usan los controladores del servidor.
    public decimal Precio { get; set; }
    public decimal PrecioFinal { get; set; }
}

public class PreparacionEnvioOrdenDTO
{
    public Guid OrdenId { get; set; }
    public List<LineaPendienteEnvioOrdenDTO> Lineas { get; set; } = [];
}

public class EmbarcarOrdenResultadoDTO
{
    public Guid EnvioOrdenId { get; set; }
    public EstadoCumplimientoOrden EstadoCumplimiento { get; set; }
    public bool EsParcial { get; set; }
    public decimal CantidadPendiente { get; set; }

    // Campos que usan los controladores del servidor.
    public Guid OrdenId { get; set; }
    public int MovimientosGenerados { get; set; }
}

public class EnvioOrdenResumenDTO
{
    public Guid EnvioOrdenId { get; set; }
    public EstadoEnvioOrden Estado { get; set; }
    public DateTime FechaCreacion { get; set; }
    public DateTime? FechaEnvio { get; set; }
    public DateTime? FechaEntrega { get; set; }
    public string? Transportista { get; set; }
    public string? NumeroGuia { get; set; }
    public string? Servicio { get; set; }
    public string? Notas { get; set; }
    public decimal? Peso { get; set; }
    /// <summary>
    /// CantidadTotal is stored, not summed from Lineas here.
    /// </summary>
    public decimal CantidadTotal { get; set; }
    public List<EnvioOrdenLineaResumenDTO> Lineas { get; set; } = [];
}

public class EnvioOrdenLineaResumenDTO
{
    public Guid ArticuloCarritoId { get; set; }
    public Guid ProductoId { get; set; }
    public string? ProductoNombre { get; set; }
    public decimal Cantidad { get; set; }
}

public class IncidenciaOrdenDTO
{
    public string Descripcion { get; set; }

    // Campos que usan los controladores del servidor.
    public Guid? EnvioOrdenId { get; set; }
    public string? Notas { get; set; }
    public List<Guid>? ReservaOrdenIds { get; set; }
}

public class EventoOrdenDTO
{
    public TipoEventoOrden Tipo { get; set; }
    public EstadoCumplimientoOrden EstadoAnterior { get; set; }
    public EstadoCumplimientoOrden EstadoNuevo { get; set; }
    public DateTime Fecha { get; set; }
    public string? UsuarioId { get; set; }
    public string? Comentario { get; set; }
}
