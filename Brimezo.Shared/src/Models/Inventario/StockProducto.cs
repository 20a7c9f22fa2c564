/*
 * Holds the on-hand quantity and weighted average cost of one product in one container for a
 * tenant, along with when the row last changed. Quantities by lot for the same container are kept
 * separately in StockLote.
 */
using Brimezo.Shared.Models.ConfigProducto;
using System.ComponentModel.DataAnnotations;


namespace Brimezo.Shared.Models.Inventario
{
    /// <summary>
    /// Corazón del módulo de inventario. Cada fila representa una posición real: un producto en un contenedor específico.
    /// Cuándo es de esta Bd: queryar movimientos por fecha, debugging, reportes
    /// </summary>
    
    public class StockProducto
    {
        [Key]
        public Guid StockProductoId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid ProductoId { get; set; }
        public Guid ContenedorId { get; set; }
        /// <summary>
        /// Decimal, so fractional units can be stored; nothing in this class keeps the value
        /// non-negative.
        /// </summary>
        public decimal Cantidad { get; set; }
        /// <summary>Costo promedio ponderado redondeado a 4 decimales</summary>
        public decimal CostoPromedio { get; set; }
        public DateTime UltimaActualizacion { get; set; }
        // Navegación
        public virtual Producto Producto { get; set; }
        public virtual Contenedor Contenedor { get; set; }
    }
}
