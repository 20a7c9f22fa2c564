/*
 * How an item is tracked: None (0), by lot, by serial, or both.
 */
namespace Brimezo.Shared.Models.Inventario;

public enum TipoTracking
{
    None,

    Lote,

    Serial,

    LoteYSerial,
    Ninguno = None,
    SIN_SEGUIMIENTO = None,
    SIN_TRACKING = None,
    Serie = Serial,
    SERIE = Serial,
    SERIE_COMPLETO = Serial,
    Ambos = LoteYSerial,
    LoteYSerie = LoteYSerial
}
