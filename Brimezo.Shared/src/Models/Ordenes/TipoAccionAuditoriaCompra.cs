/*
 * Audit-trail action on a purchase: invoice, reconciliation, differences, payables, payments,
 * returns, and incidents.
 */
namespace Brimezo.Shared.Models.Ordenes;

public enum TipoAccionAuditoriaCompra
{
    FacturaRegistrada,
    ConciliacionCalculada,
    DiferenciaAceptada,
    DiferenciaRechazada,
    ConciliacionAprobada,
    ConciliacionRechazada,
    CuentaPorPagarGenerada,
    PagoRegistrado,
    DevolucionProveedorRegistrada,
    IncidenciaRegistrada,
    CambioEstadoFinanciero
}
