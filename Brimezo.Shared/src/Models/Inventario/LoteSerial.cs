/*
 * Tracks either a lot or a single serial number of a product for a tenant. It records the required
 * code, optional expiry, entry date, frozen unit cost and current state, plus the container where
 * it was last seen and the transaction that brought it in. Per-container quantities of a lot live
 * in StockLote rows that point back to this record.
 */
using Brimezo.Shared.Models.ConfigProducto;
using System;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Inventario
{
    public class LoteSerial
    {
        [Key]
        public Guid LoteSerialId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid ProductoId { get; set; }
        public TipoTracking Tipo { get; set; }
        /// <summary>Número de lote (típico en medicina) o número de serie único por artículo</summary>
        [Required]
        public string Codigo { get; set; }
        public DateTime? FechaCaducidad { get; set; }
        public DateTime FechaIngreso { get; set; }
        /// <summary>Costo unitario congelado (solo contexto FIFO, en general el PPP es fuente de verdad)</summary>
        public decimal CostoUnitario { get; set; }
        /// <summary>Último contenedor conocido del lote, null si está baja/apartado/vendido</summary>
        public Guid? ContenedorActualId { get; set; }
        public EstadoSerial EstadoSerial { get; set; }
        /// <summary>
        /// Optional link to the TransaccionArticulos that first brought this lot or serial into
        /// stock.
        /// </summary>
        public Guid? TransaccionOrigenId { get; set; }
        public virtual Producto Producto { get; set; }
        public virtual Shared.Models.Inventario.Contenedor ContenedorActual { get; set; }
        public virtual TransaccionArticulos TransaccionOrigen { get; set; }
    }
}
