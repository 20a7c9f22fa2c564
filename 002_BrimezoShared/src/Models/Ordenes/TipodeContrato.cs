/*
 * Contract type: payroll, service, or credit.
 */
namespace Brimezo.Shared.Models.Ordenes
{
    public enum TipodeContrato
    {
        Nomina,
        Servicio,
        Crédito
    }
}
