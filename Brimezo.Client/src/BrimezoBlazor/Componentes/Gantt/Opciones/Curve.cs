/*
 * Line drawing styles for chart series: smooth, stepped or straight.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum Curve
    {
        Smooth,
        Stepline,
        Straight
    }
}
