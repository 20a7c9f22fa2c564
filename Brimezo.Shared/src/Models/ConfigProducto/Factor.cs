/*
 * SAT tax factor (c_TipoFactor) of an Impuesto: a rate on the base, a fixed amount per unit, or
 * exempt.
 */
namespace Brimezo.Shared.Models.ConfigProducto;

public enum Factor
{
    Tasa,
    Cuota,
    Exento
}
