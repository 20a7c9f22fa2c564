/*
 * Inventory reservation state: active, consumed, or released.
 */
namespace Brimezo.Shared.Models.Ordenes;

public enum EstadoReservaInventario
{
    Activa,
    Consumida,
    Liberada
}
