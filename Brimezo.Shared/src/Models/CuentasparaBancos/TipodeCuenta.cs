/*
 * Splits accounts into balance-sheet and results kinds; Balance is 0.
 */
namespace Brimezo.Shared.Models.CuentasparaBancos
{
    public enum TipodeCuenta
    {
        Balance,
        Resultados
    }
}
