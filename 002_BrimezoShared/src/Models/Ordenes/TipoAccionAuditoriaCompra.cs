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
    CambioEstadoFinanciero,
    RecalculoConciliacion = ConciliacionCalculada,
    AprobarConciliacion = ConciliacionAprobada,
    Aprobacion = ConciliacionAprobada,
    Rechazo = ConciliacionRechazada,
    GenerarCuentaPorPagar = CuentaPorPagarGenerada,
    RegistrarPago = PagoRegistrado,
    DevolucionProveedor = DevolucionProveedorRegistrada,
    Devolucion = DevolucionProveedorRegistrada,
    DecisionAceptada = DiferenciaAceptada,
    DecisionRechazada = DiferenciaRechazada
}
