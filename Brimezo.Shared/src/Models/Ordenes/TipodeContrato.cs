/*
 * Contract type: payroll, service, credit, or a customer contract paid in monthly payments or in
 * instalments.
 */
namespace Brimezo.Shared.Models.Ordenes
{
    public enum TipodeContrato
    {
        Nomina,
        Servicio,
        Credito,
        Mensualidad,
        Parcialidades
    }
}
