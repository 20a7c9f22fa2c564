/*
 * Side of the chart on which the legend is placed.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum LegendPosition
    {
        Bottom,
        Left,
        Right,
        Top
    }
}
