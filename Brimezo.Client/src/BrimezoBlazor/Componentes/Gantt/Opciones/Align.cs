/*
 * Horizontal alignment choices for chart options: center, left or right.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum Align
    {
        Center,
        Left,
        Right
    }
}
