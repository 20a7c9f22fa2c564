/*
 * Zoom axes for a chart: X only, both X and Y, or Y only.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum ZoomType
    {
        X,
        Xy,
        Y
    }
}
