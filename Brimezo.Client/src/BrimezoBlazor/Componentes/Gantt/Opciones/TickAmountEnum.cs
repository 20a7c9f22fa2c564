/*
 * Enum with a single tick-amount option named DataPoints.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum TickAmountEnum
    {
        DataPoints
    }
}
