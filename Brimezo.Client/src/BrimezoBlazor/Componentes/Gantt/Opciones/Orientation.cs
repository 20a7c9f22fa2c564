/*
 * Horizontal or vertical direction choice for chart options.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum Orientation
    {
        Horizontal,
        Vertical
    }
}
