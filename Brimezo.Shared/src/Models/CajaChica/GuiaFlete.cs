/*
 * Freight guide billed in dollars by a carrier (a supplier): converted to pesos at TipoCambio,
 * plus local parcel shipping, and paid through a petty-cash movement.
 */
using Brimezo.Shared.Models.ClienteModel;

namespace Brimezo.Shared.Models.CajaChica;

public class GuiaFlete
{
    public Guid GuiaFleteId { get; set; }
    public Guid InquilinoId { get; set; }
    public Guid ProveedorClienteId { get; set; }
    public string? NumeroGuia { get; set; }
    public DateTime? FechaEmbarque { get; set; }
    public decimal MontoUsd { get; set; }
    public decimal TipoCambio { get; set; }
    public decimal ConversionMxn { get; set; }
    public decimal EnvioPaqueteriaMxn { get; set; }
    public decimal TotalMxn { get; set; }
    public DateTime? FechaPago { get; set; }
    public bool Pagada { get; set; }
    public string? Notas { get; set; }
    public Guid? CajaChicaMovimientoId { get; set; }
    public DateTime FechaCreacion { get; set; }
    public string? CreadoPorUserId { get; set; }

    public virtual Cliente? Proveedor { get; set; }
    public virtual CajaChicaMovimiento? CajaChicaMovimiento { get; set; }
}
