/*
 * What the restaurant screens read: the board of tables and tabs with their dish lines, the product
 * search, the kitchen, bar and checkout tickets, and the print requests and states of those tickets
 * on the local print agent.
 */
using Brimezo.Shared.Impresion;

namespace Brimezo.Shared.DTOs
{
    /// <summary>
    /// The board is a snapshot. Mesas and Cuentas are separate lists joined only through
    /// CuentaRestauranteDTO.MesaId. Both start empty rather than null when the JSON leaves them
    /// out, but an explicit null in the JSON still sets null.
    /// </summary>
    public class RestauranteTableroDTO
    {
        /// <summary>
        /// A DateTime does not enforce its Kind, so the Utc suffix holds only if whoever fills it
        /// sets a UTC value.
        /// </summary>
        public DateTime ConsultadoUtc { get; set; }
        public RestaurantePermisosDTO? Permisos { get; set; }
        public List<MesaRestauranteDTO> Mesas { get; set; } = new();
        public List<CuentaRestauranteDTO> Cuentas { get; set; } = new();
    }

    public class MesaRestauranteDTO
    {
        public Guid Id { get; set; }
        public string? Nombre { get; set; }
        public string? Salon { get; set; }
    }

    public class CuentaRestauranteDTO
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Points at a MesaRestauranteDTO.Id in the board's Mesas list. This type does not rule out
        /// several accounts sharing one MesaId.
        /// </summary>
        public Guid MesaId { get; set; }
        public string? Mesero { get; set; }
        public int Comensales { get; set; }
        /// <summary>
        /// A Guid, so two versions can only be compared for equality, not ordered as older or
        /// newer.
        /// </summary>
        public Guid Version { get; set; }
        public DateTime AbiertaUtc { get; set; }
        public DateTime? CerradaUtc { get; set; }
        /// <summary>
        /// Stored as sent; nothing in this class derives it from Lineas.
        /// </summary>
        public decimal Total { get; set; }
        public CobroRestauranteDTO? Cobro { get; set; }
        public List<LineaComandaDTO> Lineas { get; set; } = new();
    }

    public class LineaComandaDTO
    {
        public Guid Id { get; set; }
        public Guid ComandaId { get; set; }
        public string? Producto { get; set; }
        public int Cantidad { get; set; }
        public decimal Precio { get; set; }
        public string? Notas { get; set; }
        /// <summary>
        /// Estacion and Estado are enums defined elsewhere. A value missing from the JSON
        /// deserializes to the enum value 0.
        /// </summary>
        public EstacionRestaurante Estacion { get; set; }
        public EstadoLineaComanda Estado { get; set; }
        public Guid Version { get; set; }
        public DateTime EnviadaUtc { get; set; }
        public string? MotivoCancelacion { get; set; }
    }

    public class ProductoComandaDTO
    {
        public Guid Id { get; set; }
        public string? Nombre { get; set; }
        public decimal Precio { get; set; }
    }

    /// <summary>Ticket de cocina o barra (una ronda) o comprobante de caja (Tipo "Caja", con Cobro).</summary>
    public class TicketRestauranteDTO
    {
        public RestauranteIdentidadDTO? Identidad { get; set; }
        /// <summary>
        /// Plain string rather than an enum; this type does not tie its value to whether Cobro is
        /// set.
        /// </summary>
        public string? Tipo { get; set; }
        public Guid CuentaId { get; set; }
        public Guid? ComandaId { get; set; }
        public string? Mesa { get; set; }
        public string? Salon { get; set; }
        public int Comensales { get; set; }
        public string? Mesero { get; set; }
        public DateTime FechaUtc { get; set; }
        public DateTime ConsultadoUtc { get; set; }
        public CobroRestauranteDTO? Cobro { get; set; }
        /// <summary>
        /// Starts empty, so readers can iterate it without a null check unless a null was assigned.
        /// </summary>
        public List<LineaTicketRestauranteDTO> Lineas { get; set; } = new();
    }

    public class LineaTicketRestauranteDTO
    {
        public string? Producto { get; set; }
        public int Cantidad { get; set; }
        /// <summary>Solo en el comprobante de caja.</summary>
        public decimal? Importe { get; set; }
        public string? Notas { get; set; }
        public EstadoLineaComanda Estado { get; set; }
        public string? MotivoCancelacion { get; set; }
    }

    public class ImprimirTicketRestauranteRequest
    {
        /// <summary>Id de la operación; repetirla regresa el mismo trabajo.</summary>
        public Guid OperacionId { get; set; }
        /// <summary>
        /// Guid is a value type with no initializer here, so it reads Guid.Empty when omitted.
        /// </summary>
        public Guid AgenteId { get; set; }
        public string? Impresora { get; set; }
        /// <summary>58 u 80.</summary>
        public int AnchoMilimetros { get; set; } = 80;
        public bool Copia { get; set; }
    }

    public class EstadoImpresionRestauranteDTO
    {
        public Guid Id { get; set; }
        /// <summary>
        /// EstadoTrabajoImpresion comes from Brimezo.Shared.Impresion, the one namespace this file
        /// imports.
        /// </summary>
        public EstadoTrabajoImpresion Estado { get; set; }
        public DateTime CreadoUtc { get; set; }
        public DateTime? CompletadoUtc { get; set; }
        public string? Mensaje { get; set; }
    }

    public class ConsultarImpresoraRestauranteRequest
    {
        public string? Codigo { get; set; }
    }

    public class SolicitudImpresoraRestauranteDTO
    {
        public Guid Id { get; set; }
        public string? Equipo { get; set; }
        public string? Version { get; set; }
        public DateTime ExpiraUtc { get; set; }
    }

    public class VincularImpresoraRestauranteRequest
    {
        /// <summary>
        /// Links by SolicitudId to a SolicitudImpresoraRestauranteDTO.Id. The DTO only carries the
        /// value and does not check that it exists.
        /// </summary>
        public Guid SolicitudId { get; set; }
        public string? Codigo { get; set; }
        public string? Nombre { get; set; }
    }
}
