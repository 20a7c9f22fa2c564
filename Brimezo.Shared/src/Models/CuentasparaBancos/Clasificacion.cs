/*
 * Account classification, with Ninguna at 0 as the unset value.
 */
namespace Brimezo.Shared.Models.CuentasparaBancos
{
    public enum Clasificacion
    {
        Ninguna,
        Activo,
        Pasivo,
        Ingresos,
        Egresos,
        Orden
    }
}
