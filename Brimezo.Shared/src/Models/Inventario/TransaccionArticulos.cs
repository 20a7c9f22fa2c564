/*
 * Records one stock movement as a header and its lines. TransaccionArticulos holds the tenant,
 * folio, date, operation type and optional links to an order, shipment, delivery, warehouses and
 * containers. Each DetalleDeTransaccionArticulos names a product, an optional lot or serial and a
 * cart item, and points back to its header through TransaccionArticulosId.
 */
using System;
using System.Collections.Generic;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Shared.Models.Inventario
{
    public class TransaccionArticulos
    {
        public Guid TransaccionArticulosId { get; set; }
        public Guid InquilinoId { get; set; }
        public int Folio { get; set; }
        public DateTime Fecha { get; set; }
        public TipoDeOperacion TipoDeOperacion { get; set; }
        public string? UsuarioId { get; set; }
        public string? Comentarios { get; set; }
        /// <summary>
        /// Cancellation is a flag on the header, and nothing in this class changes the detail rows
        /// when it is set.
        /// </summary>
        public bool Cancelada { get; set; }

        // Idempotencia de una operacion autoritativa.
        public Guid? IdempotencyKey { get; set; }
        public Guid? OrdenId { get; set; }
        public Guid? EnvioOrdenId { get; set; }
        public Guid? AlmacenId { get; set; }
        /// <summary>
        /// A second foreign key with the Destino suffix lets one header name both a source and a
        /// destination warehouse; ContenedorDestinoId repeats the pattern for containers.
        /// </summary>
        public Guid? AlmacenDestinoId { get; set; }
        public Guid? ContenedorId { get; set; }
        public Guid? ContenedorDestinoId { get; set; }
        public Guid? EntregaId { get; set; }

        public virtual Entrega? Entrega { get; set; }

        public virtual Orden? Orden { get; set; }
        public virtual EnvioOrden? EnvioOrden { get; set; }
        public virtual Almacen? Almacen { get; set; }
        public virtual Almacen? AlmacenDestino { get; set; }
        public virtual Contenedor? Contenedor { get; set; }
        public virtual Contenedor? ContenedorDestino { get; set; }
        public virtual RecepcionMetadata? RecepcionMetadata { get; set; }
        public virtual DevolucionProveedorMetadata? DevolucionProveedorMetadata { get; set; }
        /// <summary>
        /// FacturasProveedor starts as an empty list, but this list starts as null, so code that
        /// walks the lines must check for null first.
        /// </summary>
        public virtual List<DetalleDeTransaccionArticulos>? DetalleDeTransaccionArticulos { get; set; }
        public virtual List<FacturaProveedorRecepcion> FacturasProveedor { get; set; } = new();
    }

    public class DetalleDeTransaccionArticulos
    {
        public Guid DetalleDeTransaccionArticulosId { get; set; }
        public DateTime? Fecha { get; set; }
        public decimal Cantidad { get; set; }
        public decimal CostoUnitario { get; set; }
        public Guid ProductoId { get; set; }
        public Guid? LoteSerialId { get; set; }
        public Guid? ArticuloId { get; set; }
        /// <summary>
        /// This key is required, so a line cannot be saved without a header, while the line's own
        /// Fecha is optional.
        /// </summary>
        public Guid TransaccionArticulosId { get; set; }

        public virtual TransaccionArticulos? TransaccionArticulos { get; set; }
        public virtual Producto? Producto { get; set; }
        public virtual LoteSerial? LoteSerial { get; set; }
        public virtual ArticuloCarrito? Articulo { get; set; }
    }
}
