/*
 * One installment line of a CarritoContrato, with amounts derived from the unit prices with and
 * without taxes times Cantidad. For example, 100 without taxes, 116 with taxes and Cantidad 3 give
 * SubTotal 300 and Impuestos 48. Total is 348 when VerImporteConImpuestos is true and 300 when it
 * is false.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Ordenes
{
    public class ParcialidadesCarrito
    {
        [Key]
        public Guid ParcialidadesCarritoId { get; set; }
        public Guid ContratoenParcialidadesId { get; set; }
        public bool VerImporteConImpuestos { get; set; } = false;
        public int Cantidad { get; set; } = 0;
        public decimal ImporteSinImpuestos { get; set; } = 0.0M;
        public decimal ImporteConImpuestos { get; set; } = 0.0M;
        public decimal ImporteUnitario => (VerImporteConImpuestos) ? ImporteConImpuestos : ImporteSinImpuestos;
        public decimal Impuestos => (ImporteConImpuestos - ImporteSinImpuestos) * Cantidad;
        /// <summary>
        /// With VerImporteConImpuestos false, Total leaves taxes out.
        /// </summary>
        public decimal Total => (VerImporteConImpuestos) ? (ImporteConImpuestos * Cantidad) : (ImporteSinImpuestos * Cantidad);
        public decimal SubTotal => (ImporteSinImpuestos * Cantidad);
        public virtual CarritoContrato? CarritoContrato { get; set; }
        public virtual ContratoenParcialidades? ContratoenParcialidades { get; set; }
    }

}
