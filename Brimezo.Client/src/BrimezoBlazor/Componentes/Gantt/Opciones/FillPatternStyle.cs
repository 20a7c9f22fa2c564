/*
 * Pattern styles for a patterned fill: lines, squares or circles.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum FillPatternStyle
    {
        VerticalLines,
        HorizontalLines,
        SlantedLines,
        Squares,
        Circles
    }
}
