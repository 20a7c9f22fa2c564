/*
 * Whether an Impuesto's rate is fixed (the rate takes ValorMaximo) or may move within a range.
 */
namespace Brimezo.Shared.Models.ConfigProducto;

public enum RangoOFijo
{
    Fijo,
    Rango
}
