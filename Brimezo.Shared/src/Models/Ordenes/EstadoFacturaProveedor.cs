/*
 * Supplier invoice status, from registration through reconciliation to payment.
 */
namespace Brimezo.Shared.Models.Ordenes;

public enum EstadoFacturaProveedor
{
    Registrada,
    EnConciliacion,
    Aprobada,
    Rechazada,
    Pagada,
    Anulada
}
