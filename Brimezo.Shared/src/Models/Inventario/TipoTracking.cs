/*
 * How an item is tracked: None (0), by lot, by serial, or both.
 */
namespace Brimezo.Shared.Models.Inventario;

public enum TipoTracking
{
    None,

    Lote,

    Serial,

    LoteYSerial
}
