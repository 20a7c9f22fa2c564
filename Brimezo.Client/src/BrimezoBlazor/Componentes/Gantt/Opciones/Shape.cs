/*
 * Flat or rounded shape choice for chart elements.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum Shape
    {
        Flat,
        Rounded
    }
}
