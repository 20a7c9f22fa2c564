/*
 * Vertical alignment choices for chart text: bottom, middle or top.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum VerticalAlign
    {
        Bottom,
        Middle,
        Top
    }
}
