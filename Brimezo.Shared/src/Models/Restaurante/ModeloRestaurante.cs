/*
 * Table service of the restaurant: tables (MesaRestaurante), the open or closed tab of a table
 * (CuentaRestaurante), each round sent to kitchen or bar (ComandaRestaurante) with its dish lines
 * (LineaComanda, which freeze price and taxes when added), the event log that makes every write
 * idempotent (EventoRestaurante) and the charge that closes a tab (CobroRestaurante).
 * RestauranteModel maps them; Version GUIDs are renewed on every change.
 */
using Brimezo.Shared.DTOs;

namespace Brimezo.Shared.Models.Restaurante
{
    public class MesaRestaurante
    {
        public Guid Id { get; set; }
        public Guid InquilinoId { get; set; }
        public string Nombre { get; set; }
        public string Salon { get; set; }
    }

    public class CuentaRestaurante
    {
        public Guid Id { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid MesaId { get; set; }
        public string MeseroId { get; set; }
        public int Comensales { get; set; }
        public DateTime AbiertaUtc { get; set; }
        public DateTime? CerradaUtc { get; set; }
        public Guid Version { get; set; }

        public MesaRestaurante Mesa { get; set; }
        public List<ComandaRestaurante> Comandas { get; set; } = new();
    }

    public class ComandaRestaurante
    {
        public Guid Id { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid CuentaId { get; set; }
        public DateTime EnviadaUtc { get; set; }
        public string UsuarioId { get; set; }

        public CuentaRestaurante Cuenta { get; set; }
        public List<LineaComanda> Lineas { get; set; } = new();
    }

    public class LineaComanda
    {
        public Guid Id { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid ComandaId { get; set; }
        public Guid ProductoId { get; set; }
        public string Producto { get; set; }
        /// <summary>Precio de venta con impuestos al momento de pedirlo.</summary>
        public decimal Precio { get; set; }
        /// <summary>Base unitaria sin impuestos congelada; nula en comandas anteriores al cobro.</summary>
        public decimal? PrecioBase { get; set; }
        public decimal? ImporteImpuestos { get; set; }
        /// <summary>Lista de ArticuloCarritoImpuesto congelada, en JSON.</summary>
        public string? ImpuestosJson { get; set; }
        public int Cantidad { get; set; }
        public EstacionRestaurante Estacion { get; set; }
        public string? Notas { get; set; }
        public EstadoLineaComanda Estado { get; set; }
        public string? MotivoCancelacion { get; set; }
        public Guid Version { get; set; }

        public ComandaRestaurante Comanda { get; set; }
    }

    /// <summary>
    /// Una operación registrada; Id es el id de operación que manda el cliente, así que repetirla no
    /// escribe dos veces.
    /// </summary>
    public class EventoRestaurante
    {
        public Guid Id { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid EntidadId { get; set; }
        public string Tipo { get; set; }
        public string UsuarioId { get; set; }
        public string SolicitudHash { get; set; }
        public string DatosJson { get; set; }
        public DateTime CreadoUtc { get; set; }
    }

    /// <summary>El cobro de un servicio: la venta y el pago que generó y lo recibido.</summary>
    public class CobroRestaurante : CobroRestauranteDTO
    {
        public Guid Id { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid CuentaId { get; set; }
        public string UsuarioId { get; set; }
    }
}
