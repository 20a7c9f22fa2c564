/*
 * Request to stamp an invoice for an order, or the payment receipt (complemento de pago) of one of
 * its payments when PagoId is given: who is billed, what is billed and how far the request got.
 */
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Shared.Models.CFDI
{
    public class Factura
    {
        public Factura()
        {
        }

        public Factura(Cliente cliente, Cliente receptor, Carrito carrito, bool complementoPago)
        {
            Cliente = cliente;
            Receptor = receptor;
            Carrito = carrito;
            ComplementoPago = complementoPago;
        }

        public Guid FacturaId { get; set; }
        public Guid OrdenId { get; set; }
        public Guid? PagoId { get; set; }
        public bool ComplementoPago { get; set; }
        public EstadoFacturacion Estatus { get; set; }
        public string? Comentarios { get; set; }
        public bool Pagada { get; set; }

        public Cliente? Cliente { get; set; }
        public Cliente? Receptor { get; set; }
        public Carrito? Carrito { get; set; }
        public Orden? Orden { get; set; }
    }
}
