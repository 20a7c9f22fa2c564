/*
 * One row of the client portal's order list, with money amounts already worked out so the page
 * only shows them.
 */
using System;

namespace Brimezo.Shared.DTOs
{
    // Una fila del listado de órdenes del portal del cliente.
    public class PortalOrdenResumenDTO
    {
        public Guid OrdenId { get; set; }
        public int Folio { get; set; }
        public DateTime? Fecha { get; set; }
        public string? Estado { get; set; }
        public string? FacturaFolio { get; set; }
        public decimal Total { get; set; }
        public decimal Pagado { get; set; }
        /// <summary>
        /// Stored, not computed here: Total 500 and Pagado 200 should arrive as Pendiente 300.
        /// </summary>
        public decimal Pendiente { get; set; } // Total - Pagado
    }
}
