/*
 * Tenant-scoped category with a required name, a level, an active flag and SubId, linked to
 * products and product types through join rows.
 */
using System.ComponentModel.DataAnnotations;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Shared.Models.ConfigProducto;

public class Categoria
{
    public Guid CategoriaId { get; set; }
    [Required(ErrorMessage = "El campo {0} es requerido")]
    public string Nombre { get; set; }
    public int Nivel { get; set; }
    public bool Activo { get; set; }
    public Guid SubId { get; set; }
    public Guid InquilinoId { get; set; }
    /// <summary>
    /// Unlike the lists in TipodeProducto, this one starts null until it is loaded or assigned.
    /// </summary>
    public virtual List<CategoriaProducto> CategoriaProducto { get; set; }
    public virtual List<CategoriaTipodeProducto>? CategoriaTipodeProducto { get; set; }
}
