/*
 * Account level in the account hierarchy: Titulo (0), Mayor, then Auxiliar.
 */
namespace Brimezo.Shared.Models.CuentasparaBancos
{
    public enum NiveldeCuenta
    {
        Titulo,
        Mayor,
        Auxiliar
    }
}
