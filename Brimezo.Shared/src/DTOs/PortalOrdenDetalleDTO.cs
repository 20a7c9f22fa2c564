/*
 * Full view of one client-portal order, with dates, state, invoice folio, money totals and its
 * lines as PortalOrdenLineaDTO items. All amounts are plain stored values; nothing here adds them
 * up or checks them against each other.
 */
using System;
using System.Collections.Generic;

namespace Brimezo.Shared.DTOs
{
    // Detalle de una orden del portal del cliente.
    public class PortalOrdenDetalleDTO
    {
        public Guid OrdenId { get; set; }
        public int Folio { get; set; }
        public DateTime? Fecha { get; set; }
        public DateTime? FechaEnvio { get; set; }
        public DateTime? FechaEntregaReal { get; set; }
        public string? Estado { get; set; }
        public string? FacturaFolio { get; set; }
        public string? Comentario { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Impuestos { get; set; }
        public decimal CostodeEnvio { get; set; }
        public decimal Total { get; set; }
        public decimal Pagado { get; set; }
        public decimal Pendiente { get; set; }   // Total - Pagado
        /// <summary>
        /// Starts as an empty list, so a detail built without lines still has a list to iterate.
        /// </summary>
        public List<PortalOrdenLineaDTO> Articulos { get; set; } = new();
    }

    // Una línea de la orden del portal.
    public class PortalOrdenLineaDTO
    {
        public int NumeroDeLinea { get; set; }
        public string? Descripcion { get; set; }
        public string? Especificacion { get; set; }
        public int Cantidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        /// <summary>
        /// Stored separately from Cantidad and PrecioUnitario; it is not derived from them here.
        /// </summary>
        public decimal Importe { get; set; }
    }
}
