/*
 * Accounting side a payment affects: debe (debit, 0) or haber (credit, 1).
 */
namespace Brimezo.Shared.Models.Ordenes
{
    public enum EfectoDelPago
    {
        debe,
        haber
    }
}
