/*
 * A tenant's tool or asset that is lent to employees (HerramientaMovimiento). It can point at the
 * purchase order it was bought with; Estado says whether it is available, out, in repair or retired.
 */
using Brimezo.Shared.Models.Ordenes;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Proyectos
{
    public class Herramienta
    {
        [Key]
        public Guid HerramientaId { get; set; }
        public Guid InquilinoId { get; set; }
        [Required(ErrorMessage = "El campo {0} es requerido")]
        public string Nombre { get; set; }
        public string CodigoActivo { get; set; }
        public string Categoria { get; set; }
        public EstadoHerramienta Estado { get; set; }
        public decimal CostoReposicion { get; set; }
        public Guid? OrdenCompraId { get; set; }
        public DateTime? FechaCompra { get; set; }
        public decimal? CostoCompra { get; set; }
        public DateTime FechaAlta { get; set; }

        public virtual Orden OrdenCompra { get; set; }
        public virtual List<HerramientaMovimiento> Movimientos { get; set; } = new List<HerramientaMovimiento>();
    }
}
