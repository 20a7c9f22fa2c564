/*
 * Form of payment received for income; Efectivo is 0, the default.
 */
namespace Brimezo.Shared.Models.Nomina
{
    public enum FormaPagoIngreso
    {
        Efectivo,
        TarjetaCredito,
        TarjetaDebito,
        Clip,
        Transferencia
    }
}
