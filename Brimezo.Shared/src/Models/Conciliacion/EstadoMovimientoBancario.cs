/*
 * Reconciliation state of a bank statement line: waiting, classified by a rule to an account,
 * matched to a payment, ignored with a reason, or already posted to the ledger.
 */
namespace Brimezo.Shared.Models.Conciliacion;

public enum EstadoMovimientoBancario
{
    Pendiente,
    Clasificado,
    Conciliado,
    Ignorado,
    Contabilizado
}
