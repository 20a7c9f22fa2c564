/*
 * Pan, selection or zoom as the option that is automatically selected.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum AutoSelected
    {
        Pan,
        Selection,
        Zoom
    }
}
