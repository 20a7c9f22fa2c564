/*
 * Tenant-scoped product type with a required name, linked to categories through
 * CategoriaTipodeProducto rows.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Configuraciones;

public class TipodeProducto
{
    public Guid TipodeProductoId { get; set; }
    [Required(ErrorMessage = "El campo Nombre es requerido")]
    public string Nombre { get; set; }
    public Guid InquilinoId { get; set; }
    /// <summary>
    /// Initialized empty, so new category links can be added directly.
    /// </summary>
    public virtual List<CategoriaTipodeProducto> CategoriaTipodeProducto { get; set; } = new List<CategoriaTipodeProducto>();
}
