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
    Anulada,
    Cancelada = Anulada,
    ConDiferencias = EnConciliacion,
    PorPagar = Aprobada,
    Confirmada = Aprobada,
    Contabilizada = Aprobada,
    Cerrada = Pagada
}
