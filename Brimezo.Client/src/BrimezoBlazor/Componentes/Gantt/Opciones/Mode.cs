/*
 * Color mode choice for charts: dark or light.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum Mode
    {
        Dark,
        Light
    }
}
