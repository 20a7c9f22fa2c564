/*
 * Payment method or adjustment applied to an order, including credit notes and bonuses; Abono is
 * 0.
 */
namespace Brimezo.Shared.Models.Ordenes
{
    public enum ModalidaddePago
    {
        Abono,
        Efectivo,
        Cheque,
        Transferencia,
        TarjetaDebito,
        TarjetaCredito,
        MonederoElectronico,
        NotadeCredito,
        Bonificacion,
        NotaSobrelaVenta,
        Otro,
        Pago,
        Credito
    }
}
