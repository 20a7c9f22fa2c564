/*
 * A saved report of the report builder: its name, kind and layout (JSON).
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Reporteador;

public class ReporteGenericoDB
{
    [Key]
    public Guid ReporteGenericoDBId { get; set; }
    public Guid InquilinoId { get; set; }
    public string Nombre { get; set; }
    public TipoReporte TipoReporte { get; set; }
    public string Definicion { get; set; }
}
