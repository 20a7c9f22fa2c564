/*
 * Tenant-scoped profit value for each pairing of a price-type concept and a specialty concept,
 * both pointing at Concepto rows.
 */
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Shared.Models.ConfigProducto;

public class MatrizdeUtilidades
{
    public Guid MatrizdeUtilidadesId { get; set; }
    public Guid InquilinoId { get; set; }
    public decimal Utilidad { get; set; }
    public Guid TipoPrecioId { get; set; }
    public Guid TipoEspecialidadId { get; set; }

    public virtual Concepto TipoPrecio { get; set; }
    public virtual Concepto TipoEspecialidad { get; set; }
}
