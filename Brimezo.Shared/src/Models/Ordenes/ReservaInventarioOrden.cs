/*
 * Stock reserved for one cart line of an Orden in a container (and lot). It stays Activa until it
 * is consumed by a shipment or released.
 */
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Inventario;

namespace Brimezo.Shared.Models.Ordenes
{
    public class ReservaInventarioOrden
    {
        public Guid ReservaInventarioOrdenId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid OrdenId { get; set; }
        public Guid ArticuloCarritoId { get; set; }
        public Guid ProductoId { get; set; }
        public Guid ContenedorId { get; set; }
        public Guid? LoteSerialId { get; set; }
        public decimal Cantidad { get; set; }
        public EstadoReservaInventario Estado { get; set; }
        public DateTime FechaReserva { get; set; }
        public DateTime? FechaLiberacion { get; set; }
        public string? UsuarioId { get; set; }

        public virtual Orden? Orden { get; set; }
        public virtual ArticuloCarrito? ArticuloCarrito { get; set; }
        public virtual Producto? Producto { get; set; }
        public virtual Contenedor? Contenedor { get; set; }
        public virtual LoteSerial? LoteSerial { get; set; }
    }
}
