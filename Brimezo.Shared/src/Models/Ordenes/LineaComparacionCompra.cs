/*
 * One product of a purchase compared across the order, the goods received and the supplier
 * invoices: quantities, unit prices, taxes and totals of each side. MotorConciliacionCompra reads
 * these lines to detect the differences.
 */
namespace Brimezo.Shared.Models.Ordenes
{
    public class LineaComparacionCompra
    {
        public Guid ProductoId { get; set; }
        public string? Producto { get; set; }
        public decimal CantidadOrdenada { get; set; }
        public decimal CantidadRecibida { get; set; }
        public decimal CantidadFacturada { get; set; }
        public decimal PrecioOrdenado { get; set; }
        public decimal PrecioRecibido { get; set; }
        public decimal PrecioFacturado { get; set; }
        public decimal ImpuestoOrdenado { get; set; }
        public decimal ImpuestoFacturado { get; set; }
        public decimal TotalOrdenado { get; set; }
        public decimal TotalRecibido { get; set; }
        public decimal TotalFacturado { get; set; }
    }
}
