/*
 * Stroke end styles for chart lines: butt, round or square.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum LineCap
    {
        Butt,
        Round,
        Square
    }
}
