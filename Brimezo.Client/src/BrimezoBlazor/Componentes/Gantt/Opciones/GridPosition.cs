/*
 * Whether the chart grid is drawn behind or in front.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum GridPosition
    {
        Back,
        Front
    }
}
