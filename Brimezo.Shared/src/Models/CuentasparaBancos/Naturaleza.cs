/*
 * Account nature, debit or credit, with Ninguna at 0 for unset.
 */
namespace Brimezo.Shared.Models.CuentasparaBancos
{
    public enum Naturaleza
    {
        Ninguna,
        Deudora,
        Acreedora,
        Orden
    }
}
