/*
 * One petty-cash movement: a funding, an expense (who, what, cost centre, days/week worked, fuel
 * or not) or an adjustment. Monto is stored with four decimals.
 */
namespace Brimezo.Shared.Models.CajaChica;

public class CajaChicaMovimiento
{
    public Guid CajaChicaMovimientoId { get; set; }
    public Guid InquilinoId { get; set; }
    public TipoMovimientoCaja Tipo { get; set; }
    public DateTime FechaPago { get; set; }
    public string? Persona { get; set; }
    public string? Concepto { get; set; }
    public Guid? CentroCostosId { get; set; }
    public int? Dias { get; set; }
    public string? Semana { get; set; }
    public bool EsGasolina { get; set; }
    public decimal Monto { get; set; }
    public string? Comentario { get; set; }
    public string? OrigenImportacion { get; set; }
    public DateTime FechaCreacion { get; set; }
    public string? CreadoPorUserId { get; set; }

    public virtual CentroCostos? CentroCostos { get; set; }
}
