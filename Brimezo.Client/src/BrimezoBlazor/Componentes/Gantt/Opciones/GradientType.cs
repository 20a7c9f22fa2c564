/*
 * Gradient directions: horizontal, vertical, and two diagonal variants.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum GradientType
    {
        Horizontal,
        Vertical,
        Diagonal1,
        Diagonal2
    }
}
