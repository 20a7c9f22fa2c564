/*
 * Gradient shade choice for chart fills: light or dark.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum GradientShade
    {
        Light,
        Dark,
    }
}
