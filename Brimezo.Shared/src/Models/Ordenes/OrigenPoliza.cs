/*
 * Source that produced a journal entry, manual or from an automated process; Manual is 0.
 */
namespace Brimezo.Shared.Models.Ordenes;

public enum OrigenPoliza
{
    Manual,
    ConciliacionBancaria,
    MemorandumOrden,
    DevengoFactura,
    AplicacionAnticipo,
    PagoCliente,
    ReclasificacionIVA,
    Reverso,
    Apertura,
    GastoFactura,
    GastoPago,
    GastoPeriodo,
    InteresPago,
    Respaldo
}
