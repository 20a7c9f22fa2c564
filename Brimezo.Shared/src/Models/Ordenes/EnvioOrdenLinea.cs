/*
 * A quantity of one cart line (product, container and lot) that left in an EnvioOrden.
 */
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Inventario;

namespace Brimezo.Shared.Models.Ordenes
{
    /// <summary>
    /// ArticuloCarritoId, ProductoId and ContenedorId are required keys, while LoteSerialId and
    /// PackingOrdenId may stay null.
    /// </summary>
    public class EnvioOrdenLinea
    {
        public Guid EnvioOrdenLineaId { get; set; }
        public Guid EnvioOrdenId { get; set; }
        public Guid ArticuloCarritoId { get; set; }
        public Guid ProductoId { get; set; }
        public Guid ContenedorId { get; set; }
        public Guid? LoteSerialId { get; set; }
        /// <summary>
        /// A bare key with no navigation property here, unlike the other references.
        /// </summary>
        public Guid? PackingOrdenId { get; set; }
        /// <summary>
        /// A decimal, so fractional units can be stored; nothing here bounds it by the cart line's
        /// quantity.
        /// </summary>
        public decimal Cantidad { get; set; }

        public virtual EnvioOrden? EnvioOrden { get; set; }
        public virtual ArticuloCarrito? ArticuloCarrito { get; set; }
        public virtual Producto? Producto { get; set; }
        public virtual Contenedor? Contenedor { get; set; }
        public virtual LoteSerial? LoteSerial { get; set; }
    }
}
