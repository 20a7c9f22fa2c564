/*
 * Kind of petty-cash movement: money put into the box, an expense paid from it, or a correction.
 */
namespace Brimezo.Shared.Models.CajaChica;

public enum TipoMovimientoCaja
{
    Fondeo,
    Gasto,
    Ajuste
}
