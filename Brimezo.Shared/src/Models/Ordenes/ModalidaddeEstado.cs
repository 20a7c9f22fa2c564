/*
 * Kind of document an order record is: open order, recurring or one-off sale and purchase orders,
 * or a quote.
 */
namespace Brimezo.Shared.Models.Ordenes
{
    public enum ModalidaddeEstado
    {
        OrdenAbierta,
        //Ordenes
        OrdenDeVentaRecurrente,
        OrdenDeCompraRecurrente,
        OrdenDeVenta,
        OrdenDeCompra,
        //Cotizaciones
        CotizacionVenta,
        CotizacionCompra,
        CompraEntregaCliente
    }
}
