/*
 * Declares four incident origins, numbered 0 to 3 in declaration order.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt
{
    public enum IncidentSource
    {
        Internal,
        Customer,
        ThridParty,
        Integration
    }
}
